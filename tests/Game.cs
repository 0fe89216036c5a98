using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Soltaza.Accessibility.Tests
{
    /// <summary>
    /// Starts the plug-in the way the host does (loader stand-in, then frames) in the game folder
    /// the build lays out beside the tests, and removes every file a run wrote when disposed.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string BepInExRoot = Path.Combine(Root, "BepInEx");
        internal static readonly string PluginDir = Path.Combine(BepInExRoot, "plugins");
        private static readonly string[] Written = {
            Path.Combine(BepInExRoot, "LogOutput.log"), Path.Combine(BepInExRoot, "Soltaza.Accessibility.bootstrap.log"),
            Path.Combine(PluginDir, "accessibility.xml"), Path.Combine(PluginDir, "speech-probe.xml"), Path.Combine(PluginDir, "ui-settings.xml"),
            Path.Combine(PluginDir, "investigation-labels.xml"),
        };
        private readonly string _speech = Path.GetTempFileName();
        private bool _quit;

        internal Game(int frames = 1)
        {
            setenv("SOLTAZA_TOLK_OUTPUT", _speech, 1);
            Chainloader.Start(Path.Combine(Root, "SOLTAZA.exe"));
            Frames(frames);
        }

        // The rule tests call the plug-in's own classes: they resolve to the copy the loader loads from BepInEx/plugins.
        [ModuleInitializer]
        internal static void ResolveFromPlugins()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string path = Path.Combine(PluginDir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }

        internal static void WritePluginFile(string name, string text) { File.WriteAllText(Path.Combine(PluginDir, name), text); }

        internal void Frames(int count) { for (int i = 0; i < count; i++) StandInPlayer.Frame(); }

        /// <summary>Holds the keys down together for one frame, then releases them and runs one more frame.</summary>
        internal void Tap(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) StandInPlayer.Press(key);
            Frames(1);
            foreach (KeyCode key in keys) StandInPlayer.Release(key);
            Frames(1);
        }

        /// <summary>A new GameObject holding one component of the type (Awake runs).</summary>
        internal static T Add<T>() where T : Component { return new GameObject(typeof(T).Name).AddComponent<T>(); }

        /// <summary>Sets a field of any access on the object (or, given a Type, a static field) or its base types.</summary>
        internal static void Set(object target, string field, object value) { Field(target, field).SetValue(target as Type == null ? target : null, value); }

        internal static object Get(object target, string field) { return Field(target, field).GetValue(target as Type == null ? target : null); }

        /// <summary>Calls a method of any access by name (not overloaded) on the object, or a static one given a Type.</summary>
        internal static object Call(object target, string method, params object[] args)
        {
            for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, Any | BindingFlags.DeclaredOnly);
                if (m != null) return m.Invoke(target as Type == null ? target : null, args);
            }
            throw new MissingMethodException(method);
        }

        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static FieldInfo Field(object target, string name)
        {
            for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(name);
        }

        /// <summary>Lines that reached the Tolk stand-in, as "interrupt flag TAB text".</summary>
        internal List<string> Spoken() { return File.Exists(_speech) ? File.ReadAllLines(_speech).ToList() : new List<string>(); }

        /// <summary>The lines spoken since <paramref name="seen"/> lines, which it then counts too.</summary>
        internal List<string> Said(ref int seen)
        {
            List<string> all = Spoken();
            List<string> fresh = all.Skip(seen).ToList();
            seen = all.Count;
            return fresh;
        }

        internal string Log() { string path = Path.Combine(BepInExRoot, "LogOutput.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; }

        internal void Quit() { if (!_quit) { _quit = true; StandInPlayer.Quit(); } }

        public void Dispose()
        {
            Quit();
            StandInPlayer.Reset();
            unsetenv("SOLTAZA_TOLK_OUTPUT");
            File.Delete(_speech);
            Clean();
        }

        // The Tolk stand-in reads its output file with getenv, which Mono's managed environment does not reach.
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")] private static extern int unsetenv(string name);

        private static void Clean() { foreach (string path in Written) File.Delete(path); }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's module initializer marker, which net48 does not define.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
