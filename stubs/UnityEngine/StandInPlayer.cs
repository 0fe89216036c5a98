// Stand-in driver for the Unity engine's player loop. NOT part of real Unity: the stand-in host and the tests call it
// to run frames, press keys, change focus, quit, and read the sounds AudioSource was asked to play.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();   // creation order
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();

        /// <summary>What AudioSource was asked for: "play:&lt;clip&gt;" (+ "+loop"), "oneshot:&lt;clip&gt;", "stop:&lt;clip&gt;".</summary>
        public static readonly List<string> Sounds = new List<string>();

        /// <summary>One frame: time advances 1/60 s, key state updates, Update on live behaviours, then one coroutine step each.</summary>
        public static void Frame()
        {
            Time.frames++;
            Input.down.Clear();
            Input.up.Clear();
            foreach (var k in new List<KeyCode>(released))
                if (!pressed.Contains(k)) { released.Remove(k); if (Input.held.Remove(k)) Input.up.Add(k); }
            foreach (var k in pressed) if (Input.held.Add(k)) Input.down.Add(k);
            pressed.Clear();

            foreach (var b in behaviours.ToArray())
            {
                if (b.destroyed || !b.enabled || !b.onEnabled) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); if (b.destroyed || !b.onEnabled) continue; }
                Send(b, "Update");
            }
            foreach (var c in coroutines.ToArray())
                if (c.Ready) c.Step();
        }

        /// <summary>The key is held from the next Frame() on (GetKeyDown in that frame).</summary>
        public static void Press(KeyCode key) { pressed.Add(key); }
        /// <summary>The key is up from the next Frame() on (GetKeyUp in that frame).</summary>
        public static void Release(KeyCode key) { released.Add(key); }
        public static void ReleaseAll() { pressed.Clear(); released.UnionWith(Input.held); }
        public static void MouseButton(int button, bool down) { if (down) Press(KeyCode.Mouse0 + button); else Release(KeyCode.Mouse0 + button); }

        /// <summary>Sets Application.isFocused and sends OnApplicationFocus(bool) to every live behaviour.</summary>
        public static void Focus(bool focused)
        {
            Application.isFocused = focused;
            foreach (var b in behaviours.ToArray()) if (b.onEnabled) Send(b, "OnApplicationFocus", focused);
        }

        /// <summary>OnApplicationQuit to every live behaviour, then every GameObject is destroyed (OnDestroy).</summary>
        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (b.onEnabled) Send(b, "OnApplicationQuit");
            DestroyAll();
        }

        /// <summary>For tests: destroys every object (OnDestroy sent), clears keys, sounds and coroutines; focus true. Time keeps counting.</summary>
        public static void Reset()
        {
            DestroyAll();
            foreach (var c in coroutines.ToArray()) c.Stop();
            behaviours.Clear();
            pressed.Clear(); released.Clear();
            Input.held.Clear(); Input.down.Clear(); Input.up.Clear();
            Sounds.Clear();
            Application.isFocused = true;
            RenderTexture.active = null;
        }

        /// <summary>Sets Application.dataPath the way the player does: &lt;folder of the executable&gt;/&lt;name&gt;_Data.</summary>
        public static void SetExecutable(string executablePath)
        {
            Application.dataPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executablePath),
                System.IO.Path.GetFileNameWithoutExtension(executablePath) + "_Data");
        }

        static void DestroyAll()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && (object)g.transform.parentT == null) Object.Destroy(g);
            foreach (var g in objects.ToArray()) Object.Destroy(g);
            objects.Clear();
        }

        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        // Sends a Unity message: a method of that name on the runtime type or a base class, any access, no parameters
        // unless an argument is given. Exceptions are written to the console like Unity's log.
        internal static void Send(MonoBehaviour target, string name, params object[] args)
        {
            var type = target.GetType();
            string key = type.AssemblyQualifiedName + ":" + name;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                var sig = Array.ConvertAll(args, a => a.GetType());
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, sig, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        internal static void Report(Exception e) { Console.Error.WriteLine(e); }
    }
}
