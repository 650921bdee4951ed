using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>A saddle mesh read once: its bind poses and the rein hoops on each side.</summary>
    internal sealed class SaddleNoRein
    {
        internal Matrix4x4[] Bind = new Matrix4x4[0];

        internal static SaddleNoRein Halt(Mesh mesh)
        {
            return null;
        }

        /// <summary>The current world position of the right (0) or left (1) hoop; false where there is none.</summary>
        internal bool Hoop(int side, Transform[] bones, out Vector3 world)
        {
            world = Vector3.zero;
            return false;
        }
    }
}
