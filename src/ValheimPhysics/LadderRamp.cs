/*
 * Builds, for each known stair or ladder piece, one invisible sloped box collider that rests on
 * the nose edges of the piece's flat tread colliders, and steers how the local player touches it.
 * Ensure is reached from the Piece Awake postfix and from the AutoJumpLedge trigger prefix. It
 * measures treads through TreadNose, fits a line through Safety.TryNoseRamp, and stores the
 * surface and its RampData in the static ramps dictionary keyed by instance id. Failed fits are
 * cached in rejectedUntil for two seconds. Tick runs OneWay and purges dead entries, while the
 * walking patches hold the player still or keep them on the surface, and any exception in a patch
 * tears every ramp down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPhysics
{
    /// <summary>Builds an invisible surface for the vanilla tread/ledge colliders on existing ladders, so stepping across steps and in and out of the ladder is smooth.</summary>
    internal static class LadderRamp
    {
        /// <summary>
        /// Marks generated surfaces: IsRampCollider matches on it, and TreadNose skips it so a ramp
        /// is never measured as a tread on a later rebuild.
        /// </summary>
        private const string ObjectName = "Renritix_Physics_LadderRamp";
        /// <summary>
        /// Final collider width, used for every ramp; the measured tread width only sets HalfTread.
        /// </summary>
        private const float Width = 1.3f;
        /// <summary>
        /// World-space height above which a box is treated as a post or panel rather than a step.
        /// </summary>
        private const float MaxTreadHeight = 1f;
        private const float Thickness = 0.08f;
        /// <summary>
        /// Keyed by Piece instance id; a destroyed surface tests false, so Ensure rebuilds it and
        /// Tick drops the entry.
        /// </summary>
        private static readonly Dictionary<int, GameObject> ramps = new Dictionary<int, GameObject>();
        /// <summary>
        /// Unscaled time until which Ensure returns false for a piece without measuring it again.
        /// </summary>
        private static readonly Dictionary<int, float> rejectedUntil = new Dictionary<int, float>();
        /// <summary>
        /// Reused buffer so dead keys can be removed after enumerating ramps rather than during it.
        /// </summary>
        private static readonly List<int> stale = new List<int>();
        private static float nextCleanup;
        /// <summary>
        /// Cached capsule of the local player, fetched again when the Player object changes or the
        /// cache is destroyed.
        /// </summary>
        private static Collider playerCollider;
        private static Player playerOf;

        /// <summary>
        /// Returns true when a live ramp already exists or one was just built; StairTriggerPatch
        /// uses true to skip the vanilla trigger.
        /// </summary>
        internal static bool Ensure(Piece ladder, Vector3 ladderForward)
        {
            if (!ladder || !PhysicsPlugin.StairReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.SmoothStairClimb.Value) return false;
            int id = ladder.GetInstanceID();
            GameObject existing;
            if (ramps.TryGetValue(id, out existing) && existing) return true;
            float rejected;
            if (rejectedUntil.TryGetValue(id, out rejected) && Time.unscaledTime < rejected) return false;
            if (!Safety.KnownStair(Utils.GetPrefabName(ladder.gameObject))) return false;

            // Keeps only the horizontal part of the ledge direction; under about 0.1 horizontal
            // length it is too steep to use and the piece is rejected.
            Vector3 forward = new Vector3(ladderForward.x, 0f, ladderForward.z);
            if (forward.sqrMagnitude < 0.01f) return Reject(id);
            forward.Normalize();
            // Up crossed with forward gives a horizontal axis perpendicular to forward, so
            // forward, right and up are orthonormal.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            // nose and tops are parallel arrays per tread, holding its nearest extent along
            // forward and its top-face height.
            List<float> nose = new List<float>(), tops = new List<float>();
            List<Tread> profile = new List<Tread>();
            float sideSum = 0f;
            foreach (Collider collider in ladder.GetComponentsInChildren<Collider>(true))
            {
                float a, t, s, f, h;
                // Non-box colliders become null through "as" and fail TreadNose's first check.
                if (!TreadNose(collider as BoxCollider, forward, right, out a, out t, out s, out f, out h)) continue;
                nose.Add(a); tops.Add(t); sideSum += s;
                profile.Add(new Tread { Near = a, Far = f, Top = t, Side = s, Half = h });
            }
            float clearance = PhysicsPlugin.Value(PhysicsPlugin.RampClearance, 0.05f, 0.03f, 0.1f);
            float slope, intercept, near, far, top0, top1;
            if (!Safety.TryNoseRamp(nose.ToArray(), tops.ToArray(), ladder.transform.position.y, clearance, out slope, out intercept, out near, out far, out top0, out top1)) return Reject(id);

            float side = sideSum / nose.Count, width = 0f;
            foreach (Tread tread in profile) width = Mathf.Max(width, tread.Half * 2f);
            // The widest tread is clamped to 0.8..1.3 and halved into HalfTread for OneWay's
            // lateral band. For example, 0.6 becomes 0.4, and 2.0 becomes 0.65.
            width = Mathf.Clamp(width, 0.8f, Width); float halfTread = width * 0.5f; width = Width;
            // These two are perpendicular for any slope. "upSlope" runs up the ramp (one unit
            // forward, slope units up) and becomes the box's length axis. "normal" is the surface
            // normal and the thickness axis.
            Vector3 upSlope = (forward + Vector3.up * slope).normalized, normal = (Vector3.up - forward * slope).normalized;
            // Positions were measured as dot products with forward, right and up, so scaling those
            // orthonormal axes by the midpoints rebuilds the world-space center.
            Vector3 center = forward * ((near + far) * 0.5f) + right * side + Vector3.up * ((top0 + top1) * 0.5f);
            // Slope length from the fitted end points; near 0, far 2, top0 0 and top1 1.5 give
            // 2.5.
            float length = Mathf.Sqrt((far - near) * (far - near) + (top1 - top0) * (top1 - top0));

            GameObject surface = new GameObject(ObjectName);
            // Not shown in the hierarchy and not saved with the scene, so DestroyAll and ladder
            // destruction are what remove it.
            surface.hideFlags = HideFlags.HideAndDontSave;
            int blocker = LayerMask.NameToLayer("blocker");
            // HugDescent raycasts only the "blocker" layer, so a ramp on the fallback layer is not
            // found there.
            surface.layer = blocker >= 0 ? blocker : ladder.gameObject.layer;
            // Lowered by half of Thickness (0.08) along the normal, so the box's top face lies on
            // the fitted line.
            surface.transform.position = center - normal * 0.04f;
            // Local z follows upSlope and local y follows normal, which matches the (width,
            // Thickness, length) size below.
            surface.transform.rotation = Quaternion.LookRotation(upSlope, normal);
            // World pose is kept while parenting, so the ramp moves and dies with the ladder.
            surface.transform.SetParent(ladder.transform, true);
            surface.AddComponent<BoxCollider>().size = new Vector3(width, Thickness, length);
            RampData data = surface.AddComponent<RampData>();
            data.Forward = forward;
            data.Right = right;
            data.Side = side;
            data.HalfTread = halfTread;
            data.Slope = slope;
            data.Intercept = intercept;
            data.Treads = profile;

            ramps[id] = surface;
            rejectedUntil.Remove(id);
            return true;
        }

        /// <summary>
        /// Projects the four corners of the box face that points world-up: along is the smallest
        /// forward extent, far the largest, and top the highest corner.
        /// </summary>
        private static bool TreadNose(BoxCollider box, Vector3 forward, Vector3 right, out float along, out float top, out float side, out float far, out float halfWidth)
        {
            along = top = side = far = halfWidth = 0f;
            if (!box || box.isTrigger || box.gameObject.name == ObjectName) return false;
            Transform transform = box.transform;
            float flat = Vector3.Dot(transform.up, Vector3.up);
            // The box's up axis must be within about 5.7 degrees of vertical, either way up.
            if (Mathf.Abs(flat) < 0.995f) return false;
            float actualHeight = Mathf.Abs(box.size.y * transform.lossyScale.y);
            if (actualHeight < 0.02f || actualHeight > MaxTreadHeight) return false; // posts/rails/tall panels are not steps
            // When the box is upside down (flat < 0), its local -y face is the one facing up.
            float faceY = (flat > 0f ? 0.5f : -0.5f) * box.size.y;
            along = float.MaxValue; far = float.MinValue; top = float.MinValue;
            float minSide = float.MaxValue, maxSide = float.MinValue;
            for (int xi = -1; xi <= 1; xi += 2)
                for (int zi = -1; zi <= 1; zi += 2)
                {
                    Vector3 p = transform.TransformPoint(box.center + new Vector3(xi * 0.5f * box.size.x, faceY, zi * 0.5f * box.size.z));
                    along = Mathf.Min(along, Vector3.Dot(p, forward));
                    far = Mathf.Max(far, Vector3.Dot(p, forward));
                    top = Mathf.Max(top, p.y);
                    float lateral = Vector3.Dot(p, right);
                    minSide = Mathf.Min(minSide, lateral); maxSide = Mathf.Max(maxSide, lateral);
                }
            // Lateral offset is taken from the box center, not from the corner spread.
            side = Vector3.Dot(transform.TransformPoint(box.center), right);
            halfWidth = (maxSide - minSide) * 0.5f;
            return Safety.Finite(along) && Safety.Finite(top) && Safety.Finite(side);
        }

        private static bool Reject(int id)
        {
            rejectedUntil[id] = Time.unscaledTime + 2f;
            return false;
        }

        internal static bool IsRampCollider(Collider collider)
        {
            return collider && collider.gameObject.name == ObjectName;
        }

        /// <summary>
        /// Collision with a ramp is ignored while a point 0.25 above the feet is more than 0.15
        /// below its surface plane, or more than HalfTread + 0.15 sideways from the tread line.
        /// This lets the player pass through from underneath or from the side. Ramps whose origin
        /// is farther than 6 m (36 squared) away keep their last setting.
        /// </summary>
        private static void OneWay()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            if (player != playerOf || !playerCollider) { playerOf = player; playerCollider = player.GetComponent<CapsuleCollider>(); }
            if (!playerCollider) return;
            Vector3 p = player.transform.position + Vector3.up * 0.25f;
            foreach (GameObject surface in ramps.Values)
            {
                if (!surface) continue;
                Transform own = surface.transform;
                Vector3 delta = p - own.position;
                if (delta.sqrMagnitude > 36f) continue;
                Collider rampCollider = surface.GetComponent<Collider>();
                if (!rampCollider) continue;
                RampData data = surface.GetComponent<RampData>();
                // own.up is the ramp normal set through LookRotation.
                bool ignore = Vector3.Dot(delta, own.up) < -0.15f; // signed, so deep underneath still ignores
                if (data && Mathf.Abs(Vector3.Dot(p, data.Right) - data.Side) > data.HalfTread + 0.15f) ignore = true;
                Physics.IgnoreCollision(playerCollider, rampCollider, ignore);
            }
        }

        /// <summary>
        /// Turning the options off removes every ramp; otherwise the purge of dead entries runs at
        /// most once per unscaled second.
        /// </summary>
        internal static void Tick()
        {
            if (!PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.SmoothStairClimb.Value) { DestroyAll(); return; }
            OneWay();
            if (Time.unscaledTime < nextCleanup) return;
            nextCleanup = Time.unscaledTime + 1f;
            stale.Clear();
            foreach (KeyValuePair<int, GameObject> pair in ramps)
                if (!pair.Value) stale.Add(pair.Key);
            foreach (int id in stale) ramps.Remove(id);
        }

        internal static void DestroyAll()
        {
            // Destroy is deferred to the end of the frame, so deactivating first stops the
            // collider from acting at once.
            foreach (GameObject surface in ramps.Values) if (surface) { surface.SetActive(false); UnityEngine.Object.Destroy(surface); }
            ramps.Clear();
            // Clearing rejections lets every piece try again right after the feature is turned
            // back on.
            rejectedUntil.Clear();
            stale.Clear();
            nextCleanup = 0f;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(AutoJumpLedge), "OnTriggerStay")]
    internal static class StairTriggerPatch
    {
        /// <summary>
        /// Returning false skips the vanilla OnTriggerStay, so the auto-jump does not fire for the
        /// local player on a piece that has a ramp.
        /// </summary>
        private static bool Prefix(AutoJumpLedge __instance, Collider __0)
        {
            if (!PhysicsPlugin.StairReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.SmoothStairClimb.Value) return true;
            try
            {
                Character character = __0 ? __0.GetComponent<Character>() : null;
                if (!character || character != Player.m_localPlayer) return true;
                Piece piece = __instance.GetComponentInParent<Piece>();
                if (!piece || !Safety.KnownStair(Utils.GetPrefabName(piece.gameObject))) return true;
                return !LadderRamp.Ensure(piece, __instance.transform.forward);
            }
            catch (Exception exception)
            {
                LadderRamp.DestroyAll();
                PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stairs", exception);
                return true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Piece), "Awake")]
    internal static class StairPiecePatch
    {
        /// <summary>
        /// Builds a ramp as soon as a known stair piece with a valid ZNetView wakes, using the
        /// forward of its first AutoJumpLedge, including inactive ones.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            if (!PhysicsPlugin.StairReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.SmoothStairClimb.Value || !__instance) return;
            try
            {
                if (!Safety.KnownStair(Utils.GetPrefabName(__instance.gameObject))) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view && view.IsValid())
                {
                    AutoJumpLedge ledge = __instance.GetComponentInChildren<AutoJumpLedge>(true);
                    if (ledge) LadderRamp.Ensure(__instance, ledge.transform.forward);
                }
            }
            catch (Exception exception) { LadderRamp.DestroyAll(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stairs", exception); }
        }
    }

    /// <summary>Raises the slide angle on the generated surface so the local player does not slide on it.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "GetSlideAngle")]
    internal static class StairSlidePatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Only while the local player's last ground collider is a ramp, the slide angle is
            // raised to at least 55 degrees.
            if (PhysicsPlugin.StairReady && __instance == Player.m_localPlayer && LadderRamp.IsRampCollider(__instance.GetLastGroundCollider())) __result = Mathf.Max(__result, 55f);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class StairHoldPatch
    {
        private static bool OnRamp(Character c)
        {
            return c.IsOnGround() && LadderRamp.IsRampCollider(c.GetLastGroundCollider()) && !c.IsDead() && !c.IsAttached() && !c.InDodge() && !c.IsKnockedBack() && !c.IsStaggering();
        }

        /// <summary>
        /// Zero means not yet computed; if no "blocker" layer exists, GetMask returns 0 and is
        /// looked up on every call.
        /// </summary>
        private static int rampMask;

        // While moving down the generated surface, keep the vertical velocity no higher than the
        // ramp slope allows, so the player follows the surface instead of hopping off it.
        private static void HugDescent(Character c)
        {
            if (c.GetMoveDir().sqrMagnitude < 0.01f || c.IsDead() || c.IsAttached() || c.InDodge() || c.IsKnockedBack() || c.IsStaggering()) return;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (!rb || rb.isKinematic) return;
            Vector3 velocity = rb.linearVelocity;
            if (velocity.y > 0.5f) return;
            if (rampMask == 0) rampMask = LayerMask.GetMask("blocker");
            Vector3 p = c.transform.position;
            // The ray starts 0.6 above the feet and reaches 0.7 below them; hits more than 0.02
            // above the feet are not treated as ground beneath.
            if (!Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 1.3f, rampMask, QueryTriggerInteraction.Ignore) || hit.point.y > p.y + 0.02f || !LadderRamp.IsRampCollider(hit.collider)) return;
            RampData data = hit.collider.GetComponent<RampData>();
            if (data)
            {
                float alongMoving = Vector3.Dot(velocity, data.Forward);
                // For horizontal speed alongMoving against Forward, the surface falls alongMoving
                // * Slope per second. With Slope 1.2 and alongMoving -2, y is capped at -2.4.
                if (alongMoving < -0.3f && velocity.y > alongMoving * data.Slope)
                {
                    velocity.y = alongMoving * data.Slope;
                    rb.linearVelocity = velocity;
                }
            }
        }

        /// <summary>
        /// Grounded on a ramp with input, vanilla walking runs unchanged; with no input, velocity
        /// is zeroed. Otherwise, such as when airborne or grounded on another collider, HugDescent
        /// may pull the player down along the ramp.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (!PhysicsPlugin.StairReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.SmoothStairClimb.Value || __instance != Player.m_localPlayer) return;
            try
            {
                if (OnRamp(__instance))
                {
                    if (__instance.GetMoveDir().sqrMagnitude >= 0.01f) return;
                    // No input: stop on the surface.
                    Rigidbody rb = __instance.GetComponent<Rigidbody>(); if (rb && !rb.isKinematic) rb.linearVelocity = Vector3.zero;
                    return;
                }
                HugDescent(__instance);
            }
            catch (Exception exception) { LadderRamp.DestroyAll(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stairs", exception); }
        }

        /// <summary>With no input on the generated surface, gravity is switched off so the player stays in place.</summary>
        private static void Postfix(Character __instance)
        {
            if (!PhysicsPlugin.StairReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.SmoothStairClimb.Value || __instance != Player.m_localPlayer) return;
            try
            {
                if (OnRamp(__instance) && __instance.GetMoveDir().sqrMagnitude < 0.01f)
                {
                    Rigidbody rb = __instance.GetComponent<Rigidbody>(); if (rb && !rb.isKinematic) rb.useGravity = false;
                }
            }
            catch (Exception exception) { LadderRamp.DestroyAll(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stairs", exception); }
        }
    }
}
