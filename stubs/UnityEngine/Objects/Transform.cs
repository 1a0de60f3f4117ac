// Stand-in for the engine: Transform, a real parent/child hierarchy with local and world placement.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, where
        /// Unity throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        /// <summary>Local to world: the parents' placements composed, outermost first.</summary>
        private Matrix4x4 LocalToWorld =>
            _parent == null ? Local : _parent.LocalToWorld * Local;

        private Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);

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

        /// <summary>The scales along the chain multiplied, as a plain product (exact without rotated, unevenly scaled parents).</summary>
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (_parent == null) return s;
                var p = _parent.lossyScale;
                return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            }
        }

        /// <summary>World rotation as angles in degrees (0..360), applied z, then x, then y.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                var q = rotation;
                var right = q * new Vector3(1f, 0f, 0f);
                var up = q * new Vector3(0f, 1f, 0f);
                var forward = q * new Vector3(0f, 0f, 1f);
                double x = System.Math.Asin(System.Math.Clamp(-forward.y, -1f, 1f));
                double y = System.Math.Atan2(forward.x, forward.z);
                double z = System.Math.Atan2(right.y, up.y);
                return new Vector3(Degrees(x), Degrees(y), Degrees(z));
            }
        }

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        public Vector3 TransformPoint(Vector3 position) => LocalToWorld.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(Vector3 position) => LocalToWorld.inverse.MultiplyPoint3x4(position);

        public void Rotate(float xAngle, float yAngle, float zAngle) =>
            localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>With worldPositionStays the object keeps its place in the world; without it, its local values.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;   // a destroyed parent counts as none
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            DetachFromParent();
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var p = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Ratio(scale.x, p.x), Ratio(scale.y, p.y), Ratio(scale.z, p.z));
            }
            gameObject.SyncTree();
        }

        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        /// <summary>A transform goes only with its GameObject.</summary>
        internal override void DestroyNow() { }

        private static float Degrees(double radians)
        {
            double d = radians * 180.0 / System.Math.PI % 360.0;
            return (float)((d + 360.0) % 360.0);
        }

        private static float Ratio(float a, float b) => b == 0f ? 0f : a / b;
    }
}
