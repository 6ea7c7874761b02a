// Stand-in for the Unity engine: the transform hierarchy with local and world position, rotation
// and scale, and RectTransform computing its rect from anchors, pivot, size and position.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;
        internal Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int i) { return m_children[i]; }
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
        /// <summary>
        /// A transform with no parent gives 0 here, whereas Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() { return m_parent == null ? 0 : m_parent.m_children.IndexOf(this); }
        public void SetSiblingIndex(int i)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(i, 0, m_parent.m_children.Count), this);
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        // A path of child names separated by '/'.
        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>
        /// This stub does not check whether p is this transform or one of its descendants, so such
        /// a call builds a loop in the hierarchy. Unity refuses to make that change.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }

        public virtual Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_localRotation * Vector3.Scale(m_localScale, p) + localPosition;
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_localRotation) * (p - localPosition);
            return new Vector3(v.x / m_localScale.x, v.y / m_localScale.y, v.z / m_localScale.z);
        }

        internal void CopyTo(Transform t)
        {
            t.m_localPosition = m_localPosition;
            t.m_localRotation = m_localRotation;
            t.m_localScale = m_localScale;
            var r = this as RectTransform;
            if (r != null) r.CopyRect((RectTransform)t);
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 anchorMin { get { return m_anchorMin; } set { m_anchorMin = value; } }
        public Vector2 anchorMax { get { return m_anchorMax; } set { m_anchorMax = value; } }

        Rect ParentRect()
        {
            var p = parent as RectTransform;
            return p == null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
        }

        // The rect in the transform's own space, around its pivot.
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect();
                Vector2 size = new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x) + sizeDelta.x,
                                           pr.height * (m_anchorMax.y - m_anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the pivot sits in the parent's space for an anchoredPosition of zero.
        Vector2 AnchorPoint()
        {
            Rect pr = ParentRect();
            return new Vector2(pr.x + pr.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * pivot.x),
                               pr.y + pr.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * pivot.y));
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorPoint(); return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, m_localPosition.z); }
            set { Vector2 a = AnchorPoint(); anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); m_localPosition.z = value.z; }
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal void CopyRect(RectTransform t)
        {
            t.m_anchorMin = m_anchorMin;
            t.m_anchorMax = m_anchorMax;
            t.pivot = pivot;
            t.sizeDelta = sizeDelta;
            t.anchoredPosition = anchoredPosition;
        }
    }
}
