using System.Collections.Generic;
using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// A saddle mesh read once: its bind poses and the rein hoops on each side. A side's hoop is
    /// its foremost vertex (x above 0 right, below 0 left, in the mesh's frame), carried by the
    /// bone it lies nearest to in the bind pose.
    /// </summary>
    internal sealed class SaddleNoRein
    {
        private static readonly Dictionary<Mesh, SaddleNoRein> read = new Dictionary<Mesh, SaddleNoRein>();

        internal Matrix4x4[] Bind = new Matrix4x4[0];
        // Per side: the hoop's bone (-1 for none) and the hoop in that bone's frame.
        private readonly int[] bone = { -1, -1 };
        private readonly Vector3[] onBone = new Vector3[2];

        internal static SaddleNoRein Read(Mesh mesh)
        {
            SaddleNoRein saddle;
            if (read.TryGetValue(mesh, out saddle)) return saddle;
            saddle = new SaddleNoRein { Bind = mesh.bindposes };
            Vector3[] v = mesh.vertices;
            int[] front = { -1, -1 };
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i].x == 0f) continue;
                int side = v[i].x > 0f ? 0 : 1;
                if (front[side] < 0 || v[i].z > v[front[side]].z) front[side] = i;
            }
            for (int side = 0; side < 2; side++)
            {
                float nearest = float.MaxValue;
                for (int b = 0; front[side] >= 0 && b < saddle.Bind.Length; b++)
                {
                    Vector3 p = saddle.Bind[b].MultiplyPoint3x4(v[front[side]]);
                    if (p.sqrMagnitude < nearest) { nearest = p.sqrMagnitude; saddle.bone[side] = b; saddle.onBone[side] = p; }
                }
            }
            read[mesh] = saddle;
            return saddle;
        }

        /// <summary>The current world position of the right (0) or left (1) hoop; false where there is none.</summary>
        internal bool Hoop(int side, Transform[] bones, out Vector3 world)
        {
            world = Vector3.zero;
            int b = bone[side];
            if (b < 0 || bones == null || b >= bones.Length || !bones[b]) return false;
            world = bones[b].TransformPoint(onBone[side]);
            return true;
        }
    }
}
