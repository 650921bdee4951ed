// Stand-in for the Unity engine's Rigidbody: a body's velocities, flags and constraints, its pose
// being its transform's. The frame loop (Loop) moves the non-kinematic ones each fixed step;
// there is no collision response.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        // In radians per second, about the world axes.
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        // The centre of mass is taken at the transform's position.
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - position);
        }

        // One fixed step: gravity, the constraints, then the move and the turn.
        internal void Integrate(float dt)
        {
            if (isKinematic)
            {
                return;
            }
            Vector3 v = linearVelocity;
            if (useGravity)
            {
                v += Physics.gravity * dt;
            }
            linearVelocity = v = Free(v, RigidbodyConstraints.FreezePositionX);
            Vector3 w = angularVelocity = Free(angularVelocity, RigidbodyConstraints.FreezeRotationX);
            position += v * dt;
            if (w.sqrMagnitude > 0f)
            {
                rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rotation;
            }
        }

        // x is the flag of the X axis; the flags of Y and Z follow it.
        Vector3 Free(Vector3 v, RigidbodyConstraints x)
        {
            int flags = (int)constraints, flag = (int)x;
            if ((flags & flag) != 0) v.x = 0f;
            if ((flags & flag * 2) != 0) v.y = 0f;
            if ((flags & flag * 4) != 0) v.z = 0f;
            return v;
        }
    }
}
