// Stand-in for the Unity engine: Transform and RectTransform, the hierarchy and its world-space values.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lpos;
        internal Quaternion lrot = Quaternion.identity;
        internal Vector3 lscale = Vector3.one;

        public virtual Vector3 localPosition { get => lpos; set => lpos = value; }
        public Quaternion localRotation { get => lrot; set => lrot = value; }
        public Vector3 localScale { get => lscale; set => lscale = value; }

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? lrot : parentT.rotation * lrot;
            set => lrot = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// <summary>
        /// The scales are multiplied axis by axis, ignoring any rotation in between; Unity derives
        /// lossyScale from the full world matrix, so under a rotated, unevenly scaled parent the
        /// two give different values.
        /// </summary>
        public Vector3 lossyScale => parentT is null ? lscale : Vector3.Scale(parentT.lossyScale, lscale);
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get => parentT; set => SetParent(value, true); }

        /// <summary>
        /// Walks a copy of the children taken when enumeration starts, so reparenting children
        /// inside a foreach skips none; Unity's enumerator reads the children by index as it goes,
        /// so such changes shift what it visits.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) is null) return null;
            return t;
        }

        internal List<Transform> Siblings => parentT is null ? roots : parentT.children;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            for (var t = parent; t is not null; t = t.parentT)
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Cannot make '" + name + "' a child of itself or of one of its children.");
                    return;
                }
            Place(parent, worldPositionStays);
            go.Refresh();
        }

        // Moves this transform under the parent (null: the scene root) without running any messages.
        internal void Place(Transform parent, bool keepWorld)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            Siblings.Remove(this);
            parentT = parent;
            Siblings.Add(this);
            if (!keepWorld) return;
            rotation = rot;
            position = pos;
            localScale = parent is null ? scale : Divide(scale, parent.lossyScale);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) lrot = lrot * turn;
            else rotation = turn * rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + lrot * Vector3.Scale(lscale, point);
            return parentT is null ? p : parentT.TransformPoint(p);
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = parentT is null ? point : parentT.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(lrot) * (p - localPosition), lscale);
        }

        static Vector3 Divide(Vector3 a, Vector3 b)
            => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += change * (Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += change * pivot;
            }
        }

        // A parent that is not a RectTransform counts as a zero-size rect at its origin.
        Rect ParentRect => parentT is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var size = ParentRect.size * (anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the pivot sits in the parent rect when anchoredPosition is zero.
        Vector2 AnchorPoint()
        {
            var parentRect = ParentRect;
            return parentRect.min + (anchorMin + (anchorMax - anchorMin) * pivot) * parentRect.size;
        }

        public override Vector3 localPosition
        {
            get
            {
                var p = AnchorPoint() + anchoredPosition;
                return new Vector3(p.x, p.y, lpos.z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorPoint();
                lpos = new Vector3(0f, 0f, value.z);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRect.size;
            var delta = sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = delta;
        }

        public void GetWorldCorners(Vector3[] fourCorners)
        {
            if (fourCorners == null || fourCorners.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            var r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
