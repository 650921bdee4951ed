using System;
using HarmonyLib;
using UnityEngine;
using Poses = ValheimPhysics.MotionData.Dive.Poses;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// A jump whose arc comes down in deep water becomes a headfirst dive: a short step, the
    /// leap with the body pitching over, then the pose under water fading back to the game's.
    /// </summary>
    internal sealed class Diver : MonoBehaviour
    {
        /// <summary>
        /// t is the time since the jump, below zero when no dive runs. lift is when the feet
        /// leave the ground (after the step) and entry when the water is reached, -1 before.
        /// </summary>
        float t = -1f;
        float lift;
        float entry = -1f;
        bool stepping;
        readonly Vector3[] dirs = new Vector3[11];
        Player player;
        Body body;

        internal static readonly AccessTools.FieldRef<Character, Rigidbody> fBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly int Solid = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        const float MaxFlight = 5f;         // seconds of arc followed before giving up

        internal bool Diving { get { return t >= 0f; } }

        void Awake()
        {
            player = GetComponent<Player>();
            body = new Body(player);
        }

        /// <summary>
        /// Called after the game's jump left the ground; before is the velocity the body had
        /// on the ground. With RunUpStep the arc starts one step further on, where the feet will
        /// leave, and the jump is taken back until the step is done.
        /// </summary>
        internal void Play(Vector3 before)
        {
            Rigidbody rb = fBody(player);
            bool step = MotionSettings.Step.Value;
            Vector3 vel = rb.linearVelocity;
            Vector3 from = transform.position + (step ? new Vector3(vel.x, 0f, vel.z) * Poses.Takeoff : Vector3.zero);
            if (Diving || !Deep(from, vel) || !body.Ready || !body.Claim(this)) return;
            if (step) rb.linearVelocity = before;
            stepping = step;
            lift = step ? Poses.Takeoff : 0f;
            entry = -1f;
            t = 0f;
        }

        /// <summary>
        /// Follows the arc from feet at vel, a fixed step at a time. It must meet the water before
        /// anything solid, at least MinHeight below the feet; from there until it is MinDepth
        /// under the surface, the ground under each point must lie at least MinDepth down.
        /// Example: from 5 m above a sea 2 m deep, at the default 2 and 2.2, the jump stays a jump.
        /// </summary>
        internal static bool Deep(Vector3 feet, Vector3 vel)
        {
            float dt = Time.fixedDeltaTime;
            float height = MotionSettings.MinHeight.Value, depth = MotionSettings.MinDepth.Value;
            bool wet = false;
            Vector3 p = feet;
            RaycastHit hit;
            for (float s = 0f; s < MaxFlight; s += dt)
            {
                vel += Physics.gravity * dt;
                Vector3 next = p + vel * dt;
                float level = Floating.GetLiquidLevel(next);
                if (!wet)
                {
                    // landing on a deck, a rock or the shore first is a plain jump
                    Vector3 move = next - p;
                    if (Physics.Raycast(p, move, out hit, move.magnitude, Solid, QueryTriggerInteraction.Ignore)) return false;
                    if (next.y > level) { p = next; continue; }
                    if (feet.y - level < height) return false;
                    wet = true;
                }
                if (Physics.Raycast(new Vector3(next.x, level, next.z), Vector3.down, out hit, depth, Solid,
                        QueryTriggerInteraction.Ignore)) return false;
                if (next.y <= level - depth) return true;
                p = next;
            }
            return false;
        }

        void Update()
        {
            if (!Diving) return;
            float dt = Time.deltaTime;
            if (dt > 0f) t += dt;
            // the step is done: the feet leave now, through the game's own jump
            if (stepping && t >= lift)
            {
                stepping = false;
                player.Jump();
            }
            if (entry < 0f && t > lift && player.InWater()) entry = t;

            // done, landed, seated or dead
            if ((entry >= 0f && t - entry >= Poses.WaterEndB) || (t > lift && player.IsOnGround()) ||
                player.IsAttached() || player.IsDead())
            { Finish(); return; }
            if (body.PoseInUpdate) Pose();
        }

        void LateUpdate() { if (Diving && !body.PoseInUpdate) Pose(); }

        void Finish()
        {
            if (!Diving) return;
            t = -1f;
            stepping = false;
            body.GiveBack();
            body.Unclaim(this);
        }

        void OnDisable() { Finish(); }

        /// <summary>
        /// Leap runs from the moment the feet leave, so the step holds its first row; past its
        /// last row the fall is held at FallPitch. Submerged runs from the entry, fading out
        /// between WaterEndA and WaterEndB, the visual sunk ExtraSink under the body meanwhile.
        /// </summary>
        void Pose()
        {
            if (!body.Ready) return;
            Transform v = body.visual;
            bool wet = entry >= 0f;
            float[][] rows = wet ? Poses.Submerged : Poses.Leap;
            float x = wet ? t - entry : t - lift;
            float f = wet ? 1f - Body.Smooth(Poses.WaterEndA, Poses.WaterEndB, x) : 1f;
            float pitch = !wet && x > rows[rows.Length - 1][0] ? Poses.FallPitch : Body.Curve(rows, x);
            Sample(rows, x);

            v.localRotation = Quaternion.identity;
            v.localPosition = Vector3.zero;
            body.RestoreBase();
            // The body turns about the hips, not the feet.
            Vector3 kept = body.hips ? body.hips.position : v.position;
            v.localRotation = Quaternion.AngleAxis(pitch * f, Vector3.right);
            if (body.hips) v.position += kept - body.hips.position;
            if (wet) v.position += Vector3.down * (MotionSettings.ExtraSink.Value * f);
            body.Write(dirs, f, 0.8f);
            body.RecordWritten();
        }

        /// <summary>The 11 limb directions at time x, between the rows around it, held past either end.</summary>
        void Sample(float[][] rows, float x)
        {
            int j = 0;
            while (j < rows.Length - 2 && x > rows[j + 1][0]) j++;
            float[] a = rows[j], b = rows[j + 1];
            float f = Mathf.Clamp01((x - a[0]) / Mathf.Max(1e-4f, b[0] - a[0]));
            for (int i = 0; i < 11; i++)
            {
                dirs[i] = Vector3.Slerp(new Vector3(a[2 + i * 3], a[3 + i * 3], a[4 + i * 3]).normalized,
                                        new Vector3(b[2 + i * 3], b[3 + i * 3], b[4 + i * 3]).normalized, f);
            }
        }
    }

    /// <summary>
    /// The local player's jump: the velocity before it is kept first of all, and once every other
    /// patch has given back what it took, the dive is weighed on the velocity the jump left.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class DiveJumpPatch
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Character __instance, out Vector3 __state)
        {
            // NaN in x marks a jump that is no dive's business.
            __state = new Vector3(float.NaN, 0f, 0f);
            if (!PhysicsPlugin.MotionReady || __instance != Player.m_localPlayer || !__instance.IsOnGround()) return;
            MotionModule.Equip(Player.m_localPlayer);
            Rigidbody rb = Diver.fBody(__instance);
            if (rb) __state = rb.linearVelocity;
        }

        [HarmonyPriority(Priority.Last)]
        static void Finalizer(Character __instance, Vector3 __state, Exception __exception)
        {
            // Still on the ground means the game refused the jump.
            if (float.IsNaN(__state.x) || __exception != null || __instance.IsOnGround() ||
                !MotionSettings.DiveEnabled.Value) return;
            try
            {
                Diver diver = __instance.GetComponent<Diver>();
                if (diver) diver.Play(__state);
            }
            catch (Exception ex) { PhysicsPlugin.Fail(ref PhysicsPlugin.MotionReady, "animations", ex); }
        }
    }
}
