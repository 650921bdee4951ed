// Stand-in for the Unity engine's colliders: BoxCollider and CapsuleCollider laid out in their
// transform's frame (turned, and scaled by its lossyScale), with the ray and closest-point tests
// that Physics builds on; Ray and RaycastHit.
namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin;
        /// <summary>
        /// Unlike Unity, where setting Ray.direction normalizes it, this stub keeps whatever is
        /// stored in this field after construction, and Cast assumes a unit direction.
        /// </summary>
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The body it moves with: the Rigidbody on its GameObject or the nearest parent.
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            float distance;
            Vector3 normal;
            if (!Cast(ray.origin, ray.direction, out distance, out normal) || distance > maxDistance)
            {
                return false;
            }
            hitInfo.point = ray.origin + ray.direction * distance;
            hitInfo.normal = normal;
            hitInfo.distance = distance;
            hitInfo.collider = this;
            return true;
        }

        // A point inside gives itself back, as in Unity.
        public abstract Vector3 ClosestPoint(Vector3 position);

        // The first entry of a ray with a unit direction; a ray starting inside does not hit,
        // as in Unity.
        internal abstract bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);

        internal static float[] Axes(Vector3 v)
        {
            return new[] { v.x, v.y, v.z };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }

        // The box in world space: its centre, its turn and its half extents.
        void Frame(out Vector3 middle, out Quaternion turn, out float[] half)
        {
            Vector3 scale = transform.lossyScale;
            middle = transform.TransformPoint(center);
            turn = transform.rotation;
            half = new[] { Mathf.Abs(size.x * scale.x) * 0.5f, Mathf.Abs(size.y * scale.y) * 0.5f, Mathf.Abs(size.z * scale.z) * 0.5f };
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 middle;
            Quaternion turn;
            float[] h;
            Frame(out middle, out turn, out h);
            Vector3 q = Quaternion.Inverse(turn) * (position - middle);
            return middle + turn * new Vector3(Mathf.Clamp(q.x, -h[0], h[0]), Mathf.Clamp(q.y, -h[1], h[1]), Mathf.Clamp(q.z, -h[2], h[2]));
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 middle;
            Quaternion turn;
            float[] h;
            Frame(out middle, out turn, out h);
            Quaternion back = Quaternion.Inverse(turn);
            float[] o = Axes(back * (origin - middle)), d = Axes(back * direction);
            float near = float.NegativeInfinity, far = float.PositiveInfinity, side = 0f;
            int face = 0;
            distance = 0f;
            normal = Vector3.zero;
            // The slabs between each pair of faces; the last one entered is the face hit.
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (Mathf.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float a = (-h[i] - o[i]) / d[i], b = (h[i] - o[i]) / d[i];
                if (a > b)
                {
                    float swap = a; a = b; b = swap;
                }
                if (a > near)
                {
                    near = a;
                    face = i;
                    side = d[i] > 0f ? -1f : 1f;
                }
                far = Mathf.Min(far, b);
            }
            if (near > far || near < 0f)
            {
                return false;
            }
            float[] n = new float[3];
            n[face] = side;
            distance = near;
            normal = turn * new Vector3(n[0], n[1], n[2]);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        // The axis it runs along: 0 x, 1 y, 2 z.
        public int direction { get; set; } = 1;

        // The capsule in world space: the ends of its core segment and its radius.
        void Core(out Vector3 a, out Vector3 b, out float r)
        {
            float[] scale = Axes(transform.lossyScale);
            float along = Mathf.Abs(scale[direction]);
            float across = Mathf.Max(Mathf.Abs(scale[(direction + 1) % 3]), Mathf.Abs(scale[(direction + 2) % 3]));
            r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            float[] unit = new float[3];
            unit[direction] = 1f;
            Vector3 axis = transform.rotation * new Vector3(unit[0], unit[1], unit[2]);
            Vector3 middle = transform.TransformPoint(center);
            a = middle - axis * half;
            b = middle + axis * half;
        }

        static Vector3 OnCore(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length = ab.sqrMagnitude;
            return length < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 a, b;
            float r;
            Core(out a, out b, out r);
            Vector3 core = OnCore(position, a, b), off = position - core;
            return off.magnitude <= r ? position : core + off.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 a, b;
            float r;
            Core(out a, out b, out r);
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((origin - OnCore(origin, a, b)).magnitude <= r)
            {
                return false;
            }
            // The side: the ray against the endless cylinder, kept between the ends of the core.
            Vector3 ab = b - a, ao = origin - a;
            float length = ab.sqrMagnitude;
            if (length > 1e-12f)
            {
                Vector3 dp = direction - ab * (Vector3.Dot(direction, ab) / length);
                Vector3 op = ao - ab * (Vector3.Dot(ao, ab) / length);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(dp, op), h = qb * qb - qa * (op.sqrMagnitude - r * r);
                if (qa > 1e-12f && h >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(h)) / qa, k = Vector3.Dot(ao + direction * t, ab) / length;
                    if (t >= 0f && k >= 0f && k <= 1f) distance = t;
                }
            }
            // The two end spheres.
            foreach (Vector3 end in new[] { a, b })
            {
                Vector3 oc = origin - end;
                float qb = Vector3.Dot(direction, oc), h = qb * qb - (oc.sqrMagnitude - r * r);
                if (h >= 0f && -qb - Mathf.Sqrt(h) >= 0f)
                {
                    distance = Mathf.Min(distance, -qb - Mathf.Sqrt(h));
                }
            }
            if (float.IsPositiveInfinity(distance))
            {
                return false;
            }
            Vector3 point = origin + direction * distance;
            normal = (point - OnCore(point, a, b)).normalized;
            return true;
        }
    }
}
