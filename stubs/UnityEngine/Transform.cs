// Stand-in for the Unity engine (UnityEngine.dll): Transform hierarchy (plain TRS math) and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NoClone] internal Transform parentT;
        [NoClone] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
        /// <summary>
        /// A transform with no parent is left where it is, while Unity moves it to the end of the
        /// scene's root objects.
        /// </summary>
        public void SetAsLastSibling() { if ((object)parentT != null) { parentT.children.Remove(this); parentT.children.Add(this); } }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; (object)t != null; t = t.parentT) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!Alive(p)) p = null;
            if ((object)p != null && p.IsChildOf(this)) throw new InvalidOperationException("cannot parent a transform to its own child");
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            if ((object)parentT != null) parentT.children.Remove(this);
            parentT = p;
            if ((object)p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = (object)p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Refresh();
        }

        // Sends the messages the active state of this subtree now calls for.
        internal void Refresh()
        {
            foreach (var c in go.comps.ToArray()) { var mb = c as MonoBehaviour; if ((object)mb != null) mb.Refresh(); }
            foreach (var ch in children.ToArray()) ch.Refresh();
        }

        static float Div(float a, float b) { return b == 0 ? 0 : a / b; }

        public Vector3 position
        {
            get { return (object)parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = (object)parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return (object)parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = (object)parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return (object)parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale); } }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return (object)parentT == null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = (object)parentT == null ? p : parentT.InverseTransformPoint(p);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
    }

    public partial class RectTransform : Transform
    {
        Vector2 anchorMinV = new Vector2(0.5f, 0.5f), anchorMaxV = new Vector2(0.5f, 0.5f), pivotV = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        // Where anchoredPosition (0,0) lies in the parent's space: the anchor point interpolated by the pivot.
        Vector2 AnchorReference()
        {
            var pr = parentT as RectTransform;
            var r = (object)pr != null ? pr.rect : new Rect(0, 0, 0, 0);
            return new Vector2(r.x + r.width * (anchorMinV.x + (anchorMaxV.x - anchorMinV.x) * pivotV.x),
                               r.y + r.height * (anchorMinV.y + (anchorMaxV.y - anchorMinV.y) * pivotV.y));
        }

        public Vector2 anchoredPosition
        {
            get { var a = AnchorReference(); return new Vector2(localPosition.x - a.x, localPosition.y - a.y); }
            set { var a = AnchorReference(); localPosition = new Vector3(value.x + a.x, value.y + a.y, localPosition.z); }
        }
        public Vector2 anchorMin { get { return anchorMinV; } set { var p = anchoredPosition; anchorMinV = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get { return anchorMaxV; } set { var p = anchoredPosition; anchorMaxV = value; anchoredPosition = p; } }
        public Vector2 pivot { get { return pivotV; } set { var p = anchoredPosition; pivotV = value; anchoredPosition = p; } }

        public Rect rect
        {
            get
            {
                var pr = parentT as RectTransform;
                var ps = (object)pr != null ? pr.rect.size : Vector2.zero;
                float w = sizeDelta.x + ps.x * (anchorMaxV.x - anchorMinV.x), h = sizeDelta.y + ps.y * (anchorMaxV.y - anchorMinV.y);
                return new Rect(-pivotV.x * w, -pivotV.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivotV); }
            set
            {
                var off = value - offsetMin;
                sizeDelta -= off;
                anchoredPosition += Vector2.Scale(off, Vector2.one - pivotV);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivotV); }
            set
            {
                var off = value - offsetMax;
                sizeDelta += off;
                anchoredPosition += Vector2.Scale(off, pivotV);
            }
        }

        // Corners in world space: bottom-left, top-left, top-right, bottom-right (Unity's order).
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            var r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }
}
