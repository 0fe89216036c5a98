// Stand-in for the Unity engine (UnityEngine.dll): Object with Unity's "destroyed equals null", Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Engine bookkeeping fields that Instantiate does not copy.
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoCloneAttribute : Attribute { }

    internal sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
        public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
    }

    public partial class Object
    {
        static int lastId;
        [NoClone] internal int id = ++lastId;
        [NoClone] internal bool destroyed;
        [NoClone] internal string objName = "";

        public string name
        {
            get { var c = this as Component; return (object)c != null && (object)c.go != null ? c.go.objName : objName; }
            set { var c = this as Component; if ((object)c != null && (object)c.go != null) c.go.objName = value; else objName = value; }
        }

        public int GetInstanceID() { return id; }
        public override int GetHashCode() { return id; }
        public override bool Equals(object other) { var o = other as Object; return (object)o != null ? this == o : other == null && !Alive(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool Alive(Object o) { return (object)o != null && !o.destroyed; }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Destroys at once, unlike Unity, where Destroy takes effect only after the current Update
        /// loop and only DestroyImmediate acts right away; here both calls do the same.
        /// </summary>
        public static void Destroy(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj) { Destroy(obj); }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var comp = original as Component;
            var go = original as GameObject ?? ((object)comp != null ? comp.go : null);
            if ((object)go == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++lastId;
                copy.objName = original.objName + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<object, object>(RefEq.Instance);
            var clone = CloneTree(go, map);
            clone.objName = go.objName + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            clone.transform.SetParent(parent, worldPositionStays);
            return (object)comp != null ? (T)map[comp] : (T)(Object)clone;
        }

        // Creates the GameObjects and components (no messages yet) and records original -> clone.
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.transform is RectTransform ? typeof(RectTransform) : null, src.objName);
            dst.selfActive = src.selfActive;
            map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            CopyFields(st, dt, map);
            map[st] = dt;
            foreach (var c in src.comps)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.Attach(n);
                map[c] = n;
            }
            foreach (var child in st.children)
            {
                var cc = CloneTree(child.go, map);
                cc.transform.parentT = dt;
                dt.children.Add(cc.transform);
            }
            return dst;
        }

        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();
        static List<FieldInfo> Fields(Type type)
        {
            List<FieldInfo> list;
            if (fieldCache.TryGetValue(type, out list)) return list;
            list = new List<FieldInfo>();
            for (var t = type; (object)t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NoCloneAttribute), false)) list.Add(f);
            fieldCache[type] = list;
            return list;
        }

        /// <summary>
        /// Sets every instance field, private ones without SerializeField included, and leaves
        /// plain class instances and arrays or lists of non-Object types shared with the original;
        /// Unity's Instantiate copies only serialized fields and gives the clone its own copies of
        /// serializable class instances.
        /// </summary>
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            object m;
            if (map.TryGetValue(v, out m)) return m;
            var type = v.GetType();
            if (type.IsArray && typeof(Object).IsAssignableFrom(type.GetElementType()))
            {
                var a = (Array)((Array)v).Clone();
                for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]))
            {
                var l = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) l.Add(Remap(e, map));
                return l;
            }
            return v;
        }
    }
}
