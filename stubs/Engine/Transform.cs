// Stand-in for the engine's transform hierarchy: local and world position, rotation and scale,
// Find by path, IsChildOf. Written from the plug-in's callers.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parent_;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parent_; set => SetParent(value, true); }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform root => parent_ == null ? this : parent_.root;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            this.position = position; this.rotation = rotation;
            var parentScale = p ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }
        public Matrix4x4 localToWorldMatrix => (parent_ ? parent_.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent_ ? parent_.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = parent_ ? parent_.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parent_ ? parent_.rotation * localRotation : localRotation;
            set => localRotation = parent_ ? Quaternion.Inverse(parent_.rotation) * value : value;
        }
        public Vector3 lossyScale
        {
            get { var p = parent_ ? parent_.lossyScale : Vector3.one; return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z); }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation) { localPosition = position; localRotation = rotation; }
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent_) if (t == other) return true; return false; }
        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in node.children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                node = next;
            }
            return node;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// In this stub these are plain fields. In Unity, offsetMin and offsetMax are worked out
        /// from anchoredPosition, sizeDelta and pivot, and setting them writes back to those
        /// values. Here the fields stay independent, and none of them moves position.
        /// </summary>
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta, pivot = new Vector2(.5f, .5f), offsetMin, offsetMax;
    }
}
