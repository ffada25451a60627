// Stand-in for the Unity engine: colliders, rigidbodies and ray casts (a plain box test over live colliders).
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public partial class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                var lb = LocalBox();
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// AddForce changes this at once, while Unity applies forces at the next physics step.
        /// </summary>
        public Vector3 velocity;
        // A unit mass: an impulse or velocity change adds at once, a force or acceleration over one step.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
            => velocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? force : force * Time.fixedDeltaTime;
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics
    {
        // The nearest enabled collider on an active object of the mask whose box the ray enters.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var b = c.bounds;
                // tmin starts at 0, so a ray whose origin is inside a box hits it at distance 0.
                // Unity's Raycast skips colliders that contain the origin. The test uses the
                // collider's world-aligned box, not its shape.
                float tmin = 0f, tmax = maxDistance;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(dir[i]) < 1E-08f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) miss = true; continue; }
                    float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) miss = true;
                }
                if (miss || (found && tmin >= hitInfo.distance)) continue;
                var n = Vector3.zero;
                if (axis >= 0) n[axis] = dir[axis] > 0f ? -1f : 1f;
                hitInfo = new RaycastHit { point = origin + dir * tmin, normal = n, distance = tmin, collider = c };
                found = true;
            }
            return found;
        }
    }
}
