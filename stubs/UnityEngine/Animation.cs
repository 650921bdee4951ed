// Stand-in for the Unity engine's animation and skinning members the plug-in names: an Animator
// holding a humanoid bone map (set by the host with SetBoneTransform), its speed, update mode and
// foot IK goals (the frame loop starts each goal at its foot bone's pose with no weight before
// OnAnimatorIK, as the animation would; what is set then is kept until the next frame); Mesh; and
// a SkinnedMeshRenderer that poses its mesh by its bones. Nothing plays clips.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode
    {
        Normal,
        AnimatePhysics
    }

    public enum AvatarIKGoal
    {
        LeftFoot,
        RightFoot
    }

    public enum HumanBodyBones
    {
        Hips,
        LeftUpperLeg,
        RightUpperLeg,
        LeftLowerLeg,
        RightLowerLeg,
        LeftFoot,
        RightFoot,
        Spine,
        Neck,
        Head,
        LeftUpperArm,
        RightUpperArm,
        LeftLowerArm,
        RightLowerArm,
        LeftHand,
        RightHand,
        LeftToes,
        RightToes,
        LeftIndexProximal,
        LeftMiddleProximal,
        LeftLittleProximal,
        RightIndexProximal,
        RightMiddleProximal,
        RightLittleProximal
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> skeleton = new Dictionary<HumanBodyBones, Transform>();
        readonly Vector3[] ikPosition = new Vector3[2];
        readonly Quaternion[] ikRotation = { Quaternion.identity, Quaternion.identity };
        readonly float[] ikPositionWeight = new float[2], ikRotationWeight = new float[2];

        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }

        // An animator given a bone map is a humanoid.
        public bool isHuman { get { return skeleton.Count > 0; } }

        // The host's way to lay out the humanoid skeleton.
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone)
        {
            skeleton[humanBoneId] = bone;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            Transform bone;
            return skeleton.TryGetValue(humanBoneId, out bone) ? bone : null;
        }

        public Vector3 GetIKPosition(AvatarIKGoal goal) { return ikPosition[(int)goal]; }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { ikPosition[(int)goal] = goalPosition; }
        public Quaternion GetIKRotation(AvatarIKGoal goal) { return ikRotation[(int)goal]; }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { ikRotation[(int)goal] = goalRotation; }
        public float GetIKPositionWeight(AvatarIKGoal goal) { return ikPositionWeight[(int)goal]; }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { ikPositionWeight[(int)goal] = Mathf.Clamp01(value); }
        public float GetIKRotationWeight(AvatarIKGoal goal) { return ikRotationWeight[(int)goal]; }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { ikRotationWeight[(int)goal] = Mathf.Clamp01(value); }

        // Before each IK pass: a goal whose foot bone is mapped starts at that bone's pose, and
        // every weight at 0.
        internal void StartIK()
        {
            for (int i = 0; i < 2; i++)
            {
                Transform foot = GetBoneTransform(i == 0 ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
                if (foot)
                {
                    ikPosition[i] = foot.position;
                    ikRotation[i] = foot.rotation;
                }
                ikPositionWeight[i] = ikRotationWeight[i] = 0f;
            }
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        // Per bone: from the mesh's frame to the bone's frame at bind time.
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        // Poses sharedMesh into mesh, in this renderer's frame (its scale left out unless
        // useScale). Each vertex moves with the one bone it lies nearest to in the bind pose; a
        // mesh without bones keeps its shape.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (!sharedMesh)
            {
                return;
            }
            Vector3[] source = sharedMesh.vertices;
            Matrix4x4[] bind = sharedMesh.bindposes;
            Vector3[] baked = new Vector3[source.Length];
            Quaternion back = Quaternion.Inverse(transform.rotation);
            for (int i = 0; i < source.Length; i++)
            {
                Vector3 world = transform.TransformPoint(source[i]);
                float nearest = float.MaxValue;
                for (int b = 0; b < bones.Length && b < bind.Length; b++)
                {
                    Vector3 onBone = bind[b].MultiplyPoint3x4(source[i]);
                    if (bones[b] && onBone.sqrMagnitude < nearest)
                    {
                        nearest = onBone.sqrMagnitude;
                        world = bones[b].TransformPoint(onBone);
                    }
                }
                baked[i] = useScale ? transform.InverseTransformPoint(world) : back * (world - transform.position);
            }
            mesh.vertices = baked;
        }
    }
}
