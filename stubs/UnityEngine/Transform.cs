// Stand-in for the engine's Transform, RectTransform and RectTransformUtility (UnityEngine): only what the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        // Objects without a parent, in scene order.
        internal static readonly List<Transform> s_roots = new List<Transform>();

        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            // Throws ArgumentOutOfRangeException in this stub, unlike Unity, which throws a
            // UnityException with this message.
            if (index < 0 || index >= m_children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_children[index];
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToArray().GetEnumerator();
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.m_gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent != null && parent.IsChildOf(this)) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            SetParentInternal(parent);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                SetWorldScale(worldScale);
            }
            if (m_gameObject != null) m_gameObject.RefreshSubtree();
        }

        internal void SetParentInternal(Transform parent)
        {
            DetachFromParent();
            if (parent == null)
            {
                s_roots.Add(this);
            }
            else
            {
                RemoveRef(s_roots, this);
                m_parent = parent;
                parent.m_children.Add(this);
            }
        }

        internal void DetachFromParent()
        {
            if (m_parent != null)
            {
                RemoveRef(m_parent.m_children, this);
                m_parent = null;
            }
            RemoveRef(s_roots, this);
        }

        List<Transform> Siblings()
        {
            return m_parent != null ? m_parent.m_children : s_roots;
        }

        public int GetSiblingIndex()
        {
            return Math.Max(0, IndexOfRef(Siblings(), this));
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = Siblings();
            if (!RemoveRef(list, this)) return;
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        // A RectTransform takes the place of a plain Transform on its object.
        internal void TakeOver(Transform old)
        {
            m_localPosition = old.m_localPosition;
            m_localRotation = old.m_localRotation;
            m_localScale = old.m_localScale;
            m_parent = old.m_parent;
            if (m_parent != null)
            {
                int i = IndexOfRef(m_parent.m_children, old);
                m_parent.m_children[i] = this;
            }
            else
            {
                int i = IndexOfRef(s_roots, old);
                if (i >= 0) s_roots[i] = this;
                else s_roots.Add(this);
            }
            foreach (Transform child in old.m_children)
            {
                child.m_parent = this;
                m_children.Add(child);
            }
            old.m_children.Clear();
            old.m_parent = null;
            OnTakeOver();
        }

        internal virtual void OnTakeOver()
        {
        }

        internal virtual void CopyLocalValuesFrom(Transform source)
        {
            m_localPosition = source.m_localPosition;
            m_localRotation = source.m_localRotation;
            m_localScale = source.m_localScale;
        }

        // ---- local and world values ----

        internal virtual Vector3 GetLocalPosition()
        {
            return m_localPosition;
        }

        internal virtual void SetLocalPosition(Vector3 value)
        {
            m_localPosition = value;
        }

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value.Normalized(); }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation; }
            set { m_localRotation = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).Normalized(); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_localScale;
                // Local scales are multiplied axis by axis with no regard to rotation in this
                // stub; Unity derives lossyScale from the world matrix, so the two differ under
                // rotated parents that are scaled unevenly.
                for (Transform t = m_parent; t != null; t = t.m_parent) s = Vector3.Scale(s, t.m_localScale);
                return s;
            }
        }

        internal void SetWorldScale(Vector3 worldScale)
        {
            Vector3 parentScale = m_parent != null ? m_parent.lossyScale : Vector3.one;
            m_localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
        }

        static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + m_localRotation * Vector3.Scale(m_localScale, point);
            return m_parent != null ? m_parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(point) : point;
            p = Quaternion.Inverse(m_localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_parent != null ? m_parent.InverseTransformVector(vector) : vector;
            v = Quaternion.Inverse(m_localRotation) * v;
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(dir);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_anchoredPosition;
        Vector2 m_sizeDelta = new Vector2(100f, 100f);

        internal RectTransform()
        {
        }

        internal override void OnTakeOver()
        {
            m_anchoredPosition = new Vector2(m_localPosition.x, m_localPosition.y);
        }

        internal override void CopyLocalValuesFrom(Transform source)
        {
            base.CopyLocalValuesFrom(source);
            RectTransform rt = source as RectTransform;
            if (rt == null) return;
            m_anchorMin = rt.m_anchorMin;
            m_anchorMax = rt.m_anchorMax;
            m_pivot = rt.m_pivot;
            m_anchoredPosition = rt.m_anchoredPosition;
            m_sizeDelta = rt.m_sizeDelta;
        }

        public Vector2 anchorMin
        {
            get { return m_anchorMin; }
            set { m_anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_anchorMax; }
            set { m_anchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return m_pivot; }
            set { m_pivot = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_anchoredPosition; }
            set { m_anchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_sizeDelta; }
            set { m_sizeDelta = value; }
        }

        public Vector2 offsetMin
        {
            get { return m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        // The overlay canvas at the root covers the screen.
        bool IsScreenRoot
        {
            get
            {
                if (m_parent is RectTransform) return false;
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay;
            }
        }

        Vector2 Size
        {
            get
            {
                RectTransform parentRect = m_parent as RectTransform;
                if (parentRect != null)
                {
                    Vector2 parentSize = parentRect.rect.size;
                    return Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                }
                if (IsScreenRoot)
                {
                    return new Vector2(Div(Screen.width, m_localScale.x), Div(Screen.height, m_localScale.y));
                }
                return m_sizeDelta;
            }
        }

        static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            RectTransform parentRect = m_parent as RectTransform;
            if (parentRect != null)
            {
                Rect pr = parentRect.rect;
                Vector2 anchor = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
                Vector2 p = pr.min + Vector2.Scale(pr.size, anchor) + m_anchoredPosition;
                return new Vector3(p.x, p.y, m_localPosition.z);
            }
            if (IsScreenRoot)
            {
                return new Vector3(Screen.width * m_pivot.x, Screen.height * m_pivot.y, m_localPosition.z);
            }
            return new Vector3(m_anchoredPosition.x, m_anchoredPosition.y, m_localPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector3 current = GetLocalPosition();
            m_anchoredPosition += new Vector2(value.x - current.x, value.y - current.y);
            m_localPosition = new Vector3(m_localPosition.x, m_localPosition.y, value.z);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null or short array is ignored silently in this stub, unlike Unity, which logs an
            // error.
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            RectTransform parentRect = m_parent as RectTransform;
            Vector2 parentSize = parentRect != null ? parentRect.rect.size : Vector2.zero;
            if (axis == Axis.Horizontal) m_sizeDelta.x = size - parentSize.x * (m_anchorMax.x - m_anchorMin.x);
            else m_sizeDelta.y = size - parentSize.y * (m_anchorMax.y - m_anchorMin.y);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// The camera is ignored in this stub and the screen point is used as a world point, as for
        /// an overlay canvas; with a camera, Unity casts a ray onto the rectangle's plane and can
        /// return false, but here the result is true for any non-null rect.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
