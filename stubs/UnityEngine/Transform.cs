// Stand-in for the engine's Transform and RectTransform: a real hierarchy of local position,
// rotation and scale, with world values worked out through the parents.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p is not null && p.destroyed) p = null;
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject != null && !gameObject.destroyed && wasActive != gameObject.activeInHierarchy)
                Engine.ActiveChanged(gameObject, !wasActive);
        }

        private static float Div(float a, float b) => Mathf.Abs(b) > 1e-9f ? a / b : a;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Scales are multiplied axis by axis, so under a rotated parent with uneven scale this can
        /// differ from Unity's lossyScale, which is read from the world matrix; TransformPoint,
        /// InverseTransformPoint and SetParent all build on this value.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * v;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public void Rotate(Vector3 eulers) => localRotation *= Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndBelow(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in Children.ToArray())
                foreach (Transform t in c.SelfAndBelow(includeInactive)) yield return t;
        }

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (Transform c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}
