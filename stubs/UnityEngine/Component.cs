// Stand-in for the Unity engine (UnityEngine.dll): Component, Behaviour, MonoBehaviour and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NoClone] internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return (object)go != null ? go.transform : null; } }

        /// <summary>
        /// Still works after this component is destroyed, by searching its object; Unity throws
        /// MissingReferenceException when a member of a destroyed component is used.
        /// </summary>
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>() { return go.GetComponentsInParent<T>(); }

        internal override void DestroyNow()
        {
            if (this is Transform && (object)go != null && !go.destroyed) { Console.Error.WriteLine("Can't destroy Transform component of '" + go.objName + "'."); return; }
            destroyed = true;
            var mb = this as MonoBehaviour;
            if ((object)mb != null)
            {
                mb.Refresh();
                if (mb.awoken) StandInPlayer.Send(mb, "OnDestroy");
                StandInPlayer.behaviours.Remove(mb);
            }
            if ((object)go != null && !go.destroyed) go.comps.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get { return on; }
            set { if (on == value) return; on = value; var mb = this as MonoBehaviour; if ((object)mb != null) mb.Refresh(); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NoClone] internal bool awoken, started, onEnabled;
        [NoClone] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Sends Awake / OnEnable / OnDisable as the active and enabled state requires; stops coroutines when inactive.
        internal void Refresh()
        {
            bool active = !destroyed && (object)go != null && go.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                StandInPlayer.Send(this, "Awake");
                active = !destroyed && go.activeInHierarchy;
            }
            bool want = active && enabled;
            if (want != onEnabled)
            {
                onEnabled = want;
                StandInPlayer.Send(this, want ? "OnEnable" : "OnDisable");
            }
            if (!active) StopAllCoroutines();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || (object)go == null || !go.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            StandInPlayer.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }
    }

    public class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int startFrame;
        internal float resumeAt;
        internal Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
            startFrame = Time.frameCount;
        }

        internal bool Ready
        {
            get { return !done && startFrame != Time.frameCount && (waitFor == null || waitFor.done) && Time.time + 1e-4f >= resumeAt; }
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            owner.coroutines.Remove(this);
            StandInPlayer.coroutines.Remove(this);
        }

        // Runs the routine up to its next yield (nested enumerators run inside the same step).
        internal void Step()
        {
            waitFor = null;
            while (!done && stack.Count > 0)
            {
                var it = stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { StandInPlayer.Report(e); Stop(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var y = it.Current;
                var nested = y as IEnumerator;
                if (nested != null) { stack.Push(nested); continue; }
                var other = y as Coroutine;
                if (other != null) { if (!other.done) waitFor = other; return; }
                var wait = y as WaitForSeconds;
                if (wait != null) resumeAt = Time.time + wait.seconds;
                return;
            }
            if (!done) Stop();
        }
    }
}
