// Stand-in for the Unity engine (UnityEngine.dll): GameObject with its components and active state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NoClone] internal readonly List<Component> comps = new List<Component>();
        [NoClone] internal bool selfActive = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(null, name) { }
        public GameObject(string name, params Type[] components)
            : this(Array.Exists(components ?? Type.EmptyTypes, NeedsRect) ? typeof(RectTransform) : null, name)
        {
            foreach (var t in components ?? Type.EmptyTypes) AddComponent(t);
        }

        internal GameObject(Type transformType, string name)
        {
            objName = name;
            Attach(transformType == typeof(RectTransform) ? new RectTransform() : new Transform());
            StandInPlayer.objects.Add(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            comps.Add(c);
            var mb = c as MonoBehaviour;
            if ((object)mb != null) StandInPlayer.behaviours.Add(mb);
        }

        static bool NeedsRect(Type t)
        {
            return typeof(RectTransform).IsAssignableFrom(t) || typeof(UI.Graphic).IsAssignableFrom(t)
                || typeof(Canvas).IsAssignableFrom(t) || typeof(UI.CanvasScaler).IsAssignableFrom(t);
        }

        public Transform transform { get { return (Transform)comps[0]; } }
        public bool activeSelf { get { return selfActive; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !selfActive) return false;
                var p = transform.parentT;
                return (object)p == null || p.go.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // Does nothing on a destroyed object, where Unity throws MissingReferenceException
            // when a destroyed GameObject is used.
            if (selfActive == value || destroyed) return;
            selfActive = value;
            transform.Refresh();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (NeedsRect(type) && !(transform is RectTransform)) UseRectTransform();
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            var mb = c as MonoBehaviour;
            if ((object)mb != null) mb.Refresh();
            return c;
        }

        // Replaces the plain Transform by a RectTransform (Unity does this for UI components).
        void UseRectTransform()
        {
            var old = transform;
            var rt = new RectTransform();
            rt.go = this;
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            rt.parentT = old.parentT;
            if ((object)old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            foreach (var ch in rt.children) ch.parentT = rt;
            comps[0] = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (c is T && !c.destroyed) return (T)(object)c;
            return default(T);
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in comps) if (c is T && !c.destroyed) l.Add((T)(object)c);
            return l.ToArray();
        }

        // Like Unity without includeInactive: only objects active in the hierarchy are searched.
        public T GetComponentInChildren<T>()
        {
            var a = GetComponentsInChildren<T>();
            return a.Length > 0 ? a[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>()
        {
            var l = new List<T>();
            Collect(transform, l);
            return l.ToArray();
        }
        static void Collect<T>(Transform t, List<T> l)
        {
            if (!t.go.activeInHierarchy) return;
            foreach (var c in t.go.comps) if (c is T && !c.destroyed) l.Add((T)(object)c);
            foreach (var ch in t.children) Collect(ch, l);
        }

        public T GetComponentInParent<T>()
        {
            var a = GetComponentsInParent<T>();
            return a.Length > 0 ? a[0] : default(T);
        }
        public T[] GetComponentsInParent<T>()
        {
            var l = new List<T>();
            for (var t = transform; (object)t != null; t = t.parentT)
                if (t.go.activeInHierarchy)
                    foreach (var c in t.go.comps) if (c is T && !c.destroyed) l.Add((T)(object)c);
            return l.ToArray();
        }

        internal override void DestroyNow()
        {
            var t = transform;
            if ((object)t.parentT != null) { t.parentT.children.Remove(t); t.parentT = null; }
            var all = new List<GameObject>();
            Subtree(t, all);
            foreach (var g in all) g.destroyed = true;   // inactive in hierarchy from now on
            foreach (var g in all)
                foreach (var c in g.comps.ToArray()) { var mb = c as MonoBehaviour; if ((object)mb != null) mb.Refresh(); }
            foreach (var g in all)
            {
                foreach (var c in g.comps.ToArray()) c.DestroyNow();
                StandInPlayer.objects.Remove(g);
            }
        }

        static void Subtree(Transform t, List<GameObject> all)
        {
            all.Add(t.go);
            foreach (var ch in t.children.ToArray()) Subtree(ch, all);
        }
    }
}
