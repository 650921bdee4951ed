/*
 * Poses a player's visual model by rotating its bones toward given directions, then applies joint
 * caps and a per-second rotation limit. Find runs lazily through Ready and builds a bone table:
 * eleven parent/child segments, three finger bones per hand, and a list of distinct tracked bones
 * whose rotations are saved. A frame of posing calls RestoreBase, lets Write, Aim, TwoBone and
 * OrientHand move the bones, then calls RecordWritten, which limits and stores the result.
 * GiveBack puts the model back. A static owner map keyed by the player's instance id lets only one
 * claimer pose a player at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// The visual body of a player: the visual model, the bone table, the rotations written
    /// to it and the joint limits applied after each write.
    /// </summary>
    internal sealed class Body
    {
        public readonly Player player;
        /// <summary>
        /// Read from the Character's m_visual field; left null when it is missing or is the
        /// player's own transform.
        /// </summary>
        public Transform visual;
        public Transform hips, spine, neck, head;
        public Animator anim;
        /// <summary>
        /// Per tracked bone, the rotation the animation gave it before the builders wrote; indices
        /// follow touched.
        /// </summary>
        private Quaternion[] baseRot;
        /// <summary>
        /// Per tracked bone, the limited rotation stored at the last RecordWritten. It is the start
        /// point for the speed limit and the value RestoreBase compares against.
        /// </summary>
        private Quaternion[] wroteRot;
        /// <summary>
        /// True once wroteRot holds a recorded pose; RestoreBase and the speed limit only trust
        /// wroteRot when this is set.
        /// </summary>
        private bool wrote;

        /// <summary>
        /// Static, so every Body for the same player shares one entry; a new Body still sees an
        /// earlier claim.
        /// </summary>
        private static readonly Dictionary<int, object> owners = new Dictionary<int, object>();
        private static readonly AccessTools.FieldRef<Character, UnityEngine.GameObject> fVisual =
            AccessTools.FieldRefAccess<Character, UnityEngine.GameObject>("m_visual");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        /// <summary>
        /// Set at the start of Find, so the bone search runs once per Body even if nothing was
        /// found.
        /// </summary>
        private bool ok;

        // the hard caps on the joint angles, in degrees
        private const float ElbowMax = 150f;
        private const float KneeMax = 155f;
        private const float WristMax = 75f;
        /// <summary>
        /// The ankle is clamped from both sides, unlike the elbow, knee and wrist, which are only
        /// capped from above.
        /// </summary>
        private const float AnkleMin = 10f;
        private const float AnkleMax = 93f;

        // the speed limit, degrees moved per second, over what the builders just wrote
        private const float LimbSpeed = 900f;
        private const float SpineSpeed = 350f;
        private const float NeckSpeed = 450f;

        /// <summary>
        /// seg[i] is the bone that turns, and segChild[i] is the bone whose position gives its
        /// direction. Even entries 0 to 8 are right-side bones and odd ones are left: upper arm,
        /// forearm, thigh, shin, foot. Entry 10 is neck to head.
        /// </summary>
        public readonly Transform[] seg = new Transform[11];
        public readonly Transform[] segChild = new Transform[11];
        /// <summary>
        /// Middle, index and little proximal bones, [0] right and [1] left; OrientHand measures the
        /// palm from them.
        /// </summary>
        public readonly Transform[] finger = new Transform[2];
        public readonly Transform[] indexFinger = new Transform[2];
        public readonly Transform[] pinky = new Transform[2];
        /// <summary>
        /// Spine plus each distinct non-null seg bone. Shared transforms such as the forearm, which
        /// is both segChild[0] and seg[2], appear only once.
        /// </summary>
        private readonly List<Transform> touched = new List<Transform>();
        /// <summary>
        /// Negative means nothing has been recorded yet.
        /// </summary>
        private float lastRecord = -1f;

        public Body(Player p) { player = p; }

        /// <summary>
        /// Succeeds when no one holds the player or the same owner claims again; fails only for a
        /// different non-null owner.
        /// </summary>
        public bool Claim(object who)
        {
            object current;
            int id = player.GetInstanceID();
            if (owners.TryGetValue(id, out current) && current != null && current != who)
            {
                return false;
            }
            owners[id] = who;
            return true;
        }

        /// <summary>
        /// Only the current owner releases; calls from anyone else are ignored.
        /// </summary>
        public void Unclaim(object who)
        {
            object current;
            int id = player.GetInstanceID();
            if (owners.TryGetValue(id, out current) && current == who)
            {
                owners.Remove(id);
            }
        }

        public static void UnclaimAll()
        {
            owners.Clear();
        }

        /// <summary>
        /// False until a visual exists and at least one bone was found to track.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (!ok) { Find(); }
                return visual != null && touched.Count > 0;
            }
        }

        private void Find()
        {
            ok = true;
            GameObject gameObject = fVisual(player);
            visual = gameObject ? gameObject.transform : null;
            // the visual must be a child model, not the player's own transform
            if (visual == player.transform)
            {
                visual = null;
            }
            // The first Animator under the player; Bone needs it set before the bone lookups.
            anim = player.GetComponentInChildren<Animator>();
            hips = Bone(HumanBodyBones.Hips, "Hips");
            spine = Bone(HumanBodyBones.Spine, "Spine");
            neck = Bone(HumanBodyBones.Neck, "Neck");
            head = Bone(HumanBodyBones.Head, "Head");
            seg[0] = Bone(HumanBodyBones.RightUpperArm, "RightArm");
            segChild[0] = Bone(HumanBodyBones.RightLowerArm, "RightForeArm");
            seg[1] = Bone(HumanBodyBones.LeftUpperArm, "LeftArm");
            segChild[1] = Bone(HumanBodyBones.LeftLowerArm, "LeftForeArm");
            // The forearm ends the upper-arm segment and also starts the forearm segment, so the
            // chain shares transforms; the legs do the same at 115, 117, 119 and 121.
            seg[2] = segChild[0];
            segChild[2] = Bone(HumanBodyBones.RightHand, "RightHand");
            seg[3] = segChild[1];
            segChild[3] = Bone(HumanBodyBones.LeftHand, "LeftHand");
            seg[4] = Bone(HumanBodyBones.RightUpperLeg, "RightUpLeg");
            segChild[4] = Bone(HumanBodyBones.RightLowerLeg, "RightLeg");
            seg[5] = Bone(HumanBodyBones.LeftUpperLeg, "LeftUpLeg");
            segChild[5] = Bone(HumanBodyBones.LeftLowerLeg, "LeftLeg");
            seg[6] = segChild[4];
            segChild[6] = Bone(HumanBodyBones.RightFoot, "RightFoot");
            seg[7] = segChild[5];
            segChild[7] = Bone(HumanBodyBones.LeftFoot, "LeftFoot");
            seg[8] = segChild[6];
            segChild[8] = Bone(HumanBodyBones.RightToes, "RightToeBase");
            seg[9] = segChild[7];
            segChild[9] = Bone(HumanBodyBones.LeftToes, "LeftToeBase");
            seg[10] = neck;
            segChild[10] = head;
            finger[0] = Bone(HumanBodyBones.RightMiddleProximal, "RightHandMiddle1");
            indexFinger[0] = Bone(HumanBodyBones.RightIndexProximal, "RightHandIndex1");
            pinky[0] = Bone(HumanBodyBones.RightLittleProximal, "RightHandPinky1");
            finger[1] = Bone(HumanBodyBones.LeftMiddleProximal, "LeftHandMiddle1");
            indexFinger[1] = Bone(HumanBodyBones.LeftIndexProximal, "LeftHandIndex1");
            pinky[1] = Bone(HumanBodyBones.LeftLittleProximal, "LeftHandPinky1");
            touched.Clear();
            if (spine) { touched.Add(spine); }
            for (int i = 0; i < 11; i++)
            {
                if (seg[i] && !touched.Contains(seg[i])) { touched.Add(seg[i]); }
            }
            // Both arrays are sized to touched. wrote is reset so RestoreBase cannot write
            // rotations that belong to an older bone list.
            baseRot = new Quaternion[touched.Count];
            wroteRot = new Quaternion[touched.Count];
            wrote = false;
        }

        /// <summary>
        /// Prefers the humanoid mapping; if the Animator is not human or the mapping gives null,
        /// takes the first child with this exact name, inactive ones included. Returns null when
        /// neither finds it, and callers skip null bones.
        /// </summary>
        private Transform Bone(HumanBodyBones hb, string name)
        {
            Transform t = null;
            if (anim && anim.isHuman) { t = anim.GetBoneTransform(hb); }
            if (!t)
            {
                foreach (Transform c in player.GetComponentsInChildren<Transform>(true))
                {
                    if (c.name == name) { t = c; break; }
                }
            }
            return t;
        }

        /// <summary>
        /// True when there is no Animator or it updates in the physics step.
        /// </summary>
        public bool PoseInUpdate { get { return anim == null || anim.updateMode == AnimatorUpdateMode.AnimatePhysics; } }

        public void RestoreBase()
        {
            for (int i = 0; i < touched.Count; i++)
            {
                Transform t = touched[i];
                if (!t) { continue; }
                // A rotation that differs from the last write means the animation moved the bone
                // since, so it becomes the new base. An unchanged bone still holds the written
                // pose and gets its saved base back.
                if (!wrote || t.localRotation != wroteRot[i]) { baseRot[i] = t.localRotation; }
                else { t.localRotation = baseRot[i]; }
            }
        }

        public void RecordWritten()
        {
            // Limits run before storing, so wroteRot holds the capped pose that the next frame's
            // speed limit and RestoreBase start from.
            ApplyLimits();
            for (int i = 0; i < touched.Count; i++)
            {
                if (touched[i]) { wroteRot[i] = touched[i].localRotation; }
            }
            wrote = true;
            lastRecord = Time.time;
        }

        /// <summary>
        /// The hard joint caps, then the speed limit over everything the builders just wrote:
        /// a bone can only move so many degrees a second away from the rotation last written.
        /// When the gap since the last record is too large, the speed limit is skipped.
        /// </summary>
        private void ApplyLimits()
        {
            if (!visual)
            {
                return;
            }
            // For rl 0 (right) and 1 (left): the elbow from upper arm, forearm and hand; the knee;
            // the wrist from forearm, hand and middle finger; the ankle from shin, foot and toe.
            for (int rl = 0; rl < 2; rl++) { HingeCap(seg[rl], seg[rl + 2], segChild[rl + 2], ElbowMax); Knee(seg[rl + 4], seg[rl + 6], segChild[rl + 6]); HingeCap(seg[rl + 2], segChild[rl + 2], finger[rl], WristMax); Ankle(seg[rl + 6], segChild[rl + 6], segChild[rl + 8]); }

            if (!wrote || lastRecord < 0f)
            {
                return;
            }
            float gap = Time.time - lastRecord;
            // For example, a 0.02 s gap lets a limb move 18°; a 0.2 s gap skips the limit so a
            // stale pose does not hold the bones back.
            if (gap <= 0f || gap > 0.1f)
            {
                return;
            }
            for (int i = 0; i < touched.Count; i++)
            {
                Transform t = touched[i];
                if (!t) { continue; }
                float speed = t == spine ? SpineSpeed : t == neck ? NeckSpeed : LimbSpeed;
                float moved = Quaternion.Angle(wroteRot[i], t.localRotation);
                float allowed = speed * gap;
                if (moved > allowed)
                {
                    // If a bone moved 30° with 15° allowed, it slerps halfway back, leaving
                    // exactly 15° from the last write.
                    t.localRotation = Quaternion.Slerp(wroteRot[i], t.localRotation, allowed / moved);
                }
            }
        }

        /// <summary>
        /// Measures the bend between directions a→b and b→c. Above max, it rotates b about their
        /// cross axis by the excess, turning b→c toward a→b. An angle of 170° with max 150° turns b
        /// by 20°.
        /// </summary>
        private static void HingeCap(Transform a, Transform b, Transform c, float max)
        {
            if (!a || !b || !c)
            {
                return;
            }
            Vector3 u = b.position - a.position, v = c.position - b.position;
            if (u.sqrMagnitude < 1e-8f || v.sqrMagnitude < 1e-8f)
            {
                return;
            }
            float ang = Vector3.Angle(u, v);
            if (ang <= max)
            {
                return;
            }
            Vector3 axis = Vector3.Cross(v, u);
            // With max at 75° or more, this only triggers when the segments point almost opposite
            // each other.
            if (axis.sqrMagnitude < 1e-10f)
            {
                return;
            }
            b.rotation = Quaternion.AngleAxis(ang - max, axis) * b.rotation;
        }

        /// <summary>
        /// After the 155° cap, it checks which way the knee bends. cross is perpendicular to the
        /// thigh and the visual's right axis; its length is under 0.5 when the thigh lies within
        /// 30° of that axis, and the check is skipped.
        /// </summary>
        private void Knee(Transform thigh, Transform shin, Transform foot)
        {
            if (!thigh || !shin || !foot)
            {
                return;
            }
            HingeCap(thigh, shin, foot, KneeMax);
            Vector3 thighDir = (shin.position - thigh.position).normalized;
            Vector3 shinVec = foot.position - shin.position;
            Vector3 cross = -Vector3.Cross(thighDir, visual.right);
            if (cross.sqrMagnitude < 0.25f || shinVec.sqrMagnitude < 1e-8f)
            {
                return;
            }
            cross.Normalize();
            Vector3 bend = shinVec - thighDir * Vector3.Dot(shinVec, thighDir);
            // A bend under 17% of the shin length means the leg is nearly straight, so its side is
            // left alone.
            if (bend.magnitude < shinVec.magnitude * 0.17f)
            {
                return;
            }
            // Only a bend at least 120° away from cross counts as bent the wrong way.
            if (Vector3.Dot(bend.normalized, cross) > -0.5f)
            {
                return;
            }
            // Cross is perpendicular to the thigh, so this reflects shinVec through the plane normal to
            // cross.
            Vector3 mirrored = shinVec - 2f * Vector3.Dot(bend, cross) * cross;
            Aim(shin, foot, mirrored, 1f);
        }

        /// <summary>
        /// Clamps the shin-to-foot angle into 10°–93°. ang − target is positive when the angle is
        /// too wide and negative when too small. An angle of 100° turns the foot 7°; an angle of 5°
        /// turns it by −5°, which opens the angle to 10°.
        /// </summary>
        private static void Ankle(Transform shin, Transform foot, Transform toe)
        {
            if (!shin || !foot || !toe)
            {
                return;
            }
            Vector3 u = foot.position - shin.position;
            Vector3 v = toe.position - foot.position;
            if (u.sqrMagnitude < 1e-8f || v.sqrMagnitude < 1e-8f)
            {
                return;
            }
            float ang = Vector3.Angle(u, v);
            float target = ang > AnkleMax ? AnkleMax : (ang < AnkleMin ? AnkleMin : ang);
            if (target == ang)
            {
                return;
            }
            Vector3 axis = Vector3.Cross(v, u);
            if (axis.sqrMagnitude < 1e-10f)
            {
                return;
            }
            foot.rotation = Quaternion.AngleAxis(ang - target, axis) * foot.rotation;
        }

        /// <summary>We no longer pose the bones, let the Animator put the visual back to the idle.</summary>
        public void GiveBack()
        {
            // Zeroes the model's local offset and turn relative to its parent.
            if (visual)
            {
                visual.localRotation = Quaternion.identity;
                visual.localPosition = Vector3.zero;
            }
            if (wrote) // put back only what the animation did not move since
            {
                RestoreBase();
                wrote = false;
            }
        }

        /// <summary>Aims each segment along its direction, given in the visual's right, up and forward axes.</summary>
        public void Write(Vector3[] dirs, float f, float backbone)
        {
            Vector3 up = visual.up;
            Vector3 forward = visual.forward;
            Vector3 right = visual.right;
            Aim(spine, neck, up, f * backbone);
            for (int i = 0; i < 11; i++)
            {
                Vector3 local = dirs[i];
                float xSign = i == 10 ? 0f : (i % 2 == 0 ? 1f : -1f);
                Vector3 dir = right * (local.x * xSign) + up * local.y + forward * local.z;
                Aim(seg[i], segChild[i], dir, i == 10 ? f * 0.7f : f);
            }
        }

        /// <summary>
        /// k is 0 for right and 1 for left. The wanted palm normal is fingers × sideSign. The first
        /// pass twists the forearm about the forearm-to-hand line by 60% of the angle. The second
        /// pass re-measures and turns the hand about its middle-finger direction by the full
        /// remaining angle. A degenerate projection stops both passes.
        /// </summary>
        public void OrientHand(int k, Vector3 fingers, Vector3 sideSign, float w)
        {
            Transform forearm = seg[k + 2]; // RightForeArm / LeftForeArm, the wrist
            Transform hand = segChild[k + 2]; // RightHand / LeftHand
            if (!forearm || !hand || !finger[k] || !indexFinger[k] || !pinky[k] || w <= 0f)
            {
                return;
            }
            Vector3 wanted = Vector3.Cross(fingers, sideSign);
            for (int j = 0; j < 2; j++)
            {
                Vector3 toMiddle = (finger[k].position - hand.position).normalized;
                Vector3 pinkyToIndex = indexFinger[k].position - pinky[k].position;
                Vector3 axis = j == 0 ? (hand.position - forearm.position).normalized : toMiddle;
                // The palm normal is the middle-finger direction crossed with the pinky-to-index
                // span, flattened onto the twist axis.
                Vector3 palm = Vector3.ProjectOnPlane(Vector3.Cross(toMiddle, pinkyToIndex), axis);
                Vector3 wantedFlat = Vector3.ProjectOnPlane(wanted, axis);
                if (axis.sqrMagnitude < 1e-8f || palm.sqrMagnitude < 1e-8f || wantedFlat.sqrMagnitude < 1e-8f)
                {
                    return;
                }
                float angle = Vector3.SignedAngle(palm, wantedFlat, axis) * Mathf.Clamp01(w);
                Transform bone = j == 0 ? forearm : hand;
                bone.rotation = Quaternion.AngleAxis(j == 0 ? angle * 0.6f : angle, axis) * bone.rotation;
            }
        }

        /// <summary>
        /// Turns the bone in world space so the direction to its child moves fraction w toward dir;
        /// w is clamped to 1. For w 0.5 and directions 90° apart, the child ends 45° from dir.
        /// Children follow, since the world rotation is pre-multiplied.
        /// </summary>
        public static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            if (!bone || !child || w <= 0f)
            {
                return;
            }
            Vector3 toChild = child.position - bone.position;
            if (toChild.sqrMagnitude < 1e-8f || dir.sqrMagnitude < 1e-8f)
            {
                return;
            }
            Vector3 aimed = Vector3.Slerp(toChild.normalized, dir.normalized, Mathf.Clamp01(w));
            bone.rotation = Quaternion.FromToRotation(toChild, aimed) * bone.rotation;
        }

        /// <summary>
        /// a, b and c are the root, middle and end bones. With both lengths 0.3, reach is clamped
        /// to 0.39–0.599, so a target 0.2 away is not reached. At reach 0.39, elbowAlong is 0.195
        /// and elbowHeight about 0.228.
        /// </summary>
        public static void TwoBone(Transform a, Transform b, Transform c, Vector3 target, Vector3 bend, float w)
        {
            if (!a || !b || !c || w <= 0f)
            {
                return;
            }
            float upperLength = Vector3.Distance(a.position, b.position);
            float lowerLength = Vector3.Distance(b.position, c.position);
            Vector3 toTarget = target - a.position;
            float reach = Mathf.Clamp(toTarget.magnitude, (upperLength + lowerLength) * 0.65f, upperLength + lowerLength - 0.001f);
            Vector3 reachDir = toTarget.normalized;
            // By the law of cosines, elbowAlong is the elbow's distance along the reach and elbowHeight its
            // height off the reach line. The elbow is placed toward bend; a bend parallel to the
            // reach leaves it on the line.
            float elbowAlong = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
            float elbowHeight = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - elbowAlong * elbowAlong));
            Vector3 bendDir = (bend - reachDir * Vector3.Dot(bend, reachDir)).normalized;
            Vector3 elbow = a.position + reachDir * elbowAlong + bendDir * elbowHeight;
            Vector3 upperDir = (b.position - a.position).normalized;
            Vector3 elbowDir = (elbow - a.position).normalized;
            // When the upper bone and the wanted elbow direction are far apart (dot below 0.3,
            // full at −0.4), a pre-aim through a direction leaning toward bend first swings the
            // limb around on the bend side.
            float swing = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, -0.4f, Vector3.Dot(upperDir, elbowDir)));
            if (swing > 0f)
            {
                Aim(a, b, (upperDir + elbowDir + bendDir * 0.8f).normalized, w * swing);
            }
            Aim(a, b, elbow - a.position, w);
            Aim(b, c, target - b.position, w);
        }

        /// <summary>
        /// Rows must rise by their first entry; each row gives an x and a value, and any further
        /// entries are ignored. Null or empty returns 0. Beyond either end, the nearest row's value
        /// is returned. For {{0,10},{1,30}} at x 0.25, the result is 15.
        /// </summary>
        public static float Curve(float[][] c, float x)
        {
            if (c == null || c.Length == 0)
            {
                return 0f;
            }
            if (x <= c[0][0])
            {
                return c[0][1];
            }
            for (int i = 1; i < c.Length; i++)
            {
                if (x <= c[i][0])
                {
                    float t = (x - c[i - 1][0]) / Mathf.Max(1e-05f, c[i][0] - c[i - 1][0]);
                    return Mathf.Lerp(c[i - 1][1], c[i][1], t);
                }
            }
            return c[c.Length - 1][1];
        }

        /// <summary>
        /// Stops the mount's AI movement and zeroes a non-kinematic body's velocity, only for the
        /// moment it is called.
        /// </summary>
        public static void Lock(Character mount)
        {
            if (!mount)
            {
                return;
            }
            MonsterAI ai = mount.GetComponent<MonsterAI>();
            if (ai)
            {
                ai.StopMoving();
            }
            Rigidbody rigidbody = fBody(mount);
            if (rigidbody && !rigidbody.isKinematic)
            {
                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Maps x from a..b onto 0..1, clamped, then smoothsteps. For example, Smooth(0, 4, 1)
        /// gives t 0.25 and returns 0.15625.
        /// </summary>
        public static float Smooth(float a, float b, float x)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - a) / (b - a)));
        }
    }
}
