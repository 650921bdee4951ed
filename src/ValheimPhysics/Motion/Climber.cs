using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Climb = ValheimPhysics.MotionData.Mount.Climb;
using Climbs = ValheimPhysics.MotionData.Mount.Climbs;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// The player climbs onto the mount seat by seat. The reach for the stirrup and the
    /// weight going onto it are two different beats of the motion, so the reach is
    /// measured where the step form finishes and the weight goes up with the animation,
    /// not before it.
    /// </summary>
    internal sealed class Climber : MonoBehaviour
    {
        /// <summary>
        /// Field defaults only. Play picks the climb and sets every field that Pose reads, and t
        /// below zero means no climb is running.
        /// </summary>
        Climb climb = Climbs.All[0];
        float t = -1f;
        float s = 1f;                       // side: +1 left
        readonly Vector3[] dirs = new Vector3[11];
        readonly Vector3[] handFingers = new Vector3[2];
        readonly Vector3[] handSide = new Vector3[2];
        Vector3 seatedHead = new Vector3(0, 0.7f, 0);
        bool noStirrup;
        Player player;
        Body body;
        Character mount;
        Frozen freeze;
        Transform attach;
        Vector3 p0, ground, stirrup, detour;
        bool goAround;
        bool hasHand;

        const float StepY = 0.2f;
        Collider[] mountColliders = new Collider[0];
        float[] profile = new float[0];     // body half-width of a horizontal slice, 20 cm apart
        float profileY0;                    // height of profile[0] in avatar coordinates
        readonly Vector3[] footUp = new Vector3[2];   // torso-up projected on the sole plane
        bool stepsOnBody;
        bool swapLegs;
        Vector3 outerFoot0;                 // outside foot before the stirrup foot steps up

        /// <summary>
        /// The fade into the seated pose starts here. Example: Finish 3.0 and Duration 3.5 give
        /// min(3.6, 3.2) = 3.2, so the blend always leaves at least 0.3 s before the end.
        /// </summary>
        float SitTime { get { return Mathf.Min(climb.Finish + 0.6f, climb.Duration - 0.3f); } }
        float StartAt { get { return climb.StartTime; } }

        internal bool Climbing { get { return t >= 0f; } }

        void Awake()
        {
            player = GetComponent<Player>();
            body = new Body(player);
        }

        internal void Play(Sadle saddle, Vector3 pre)
        {
            // Only one climb runs at a time. The body must also be ready and free of other
            // claimants, or nothing is set up.
            if (Climbing || !body.Ready || !body.Claim(this)) return;
            attach = saddle.m_attachPoint;
            mount = saddle.GetCharacter();
            // Any mount still frozen from an earlier climb is released before the new one is
            // frozen.
            if (freeze != null) freeze.GiveBack();
            freeze = new Frozen(mount);

            // p0 is the start point in the player's own frame, which is already attached at the
            // seat. A start below the seat gives a negative p0.y, and its x sign picks the side.
            p0 = transform.InverseTransformPoint(pre);
            s = p0.x < 0f ? -1f : 1f;
            // MeasureBody reads p0 and s, so both must be set before this call.
            MeasureBody(saddle, 0.1f);
            float y0 = p0.y;
            stirrup = StirrupOnBelly(y0);

            // The foot stops on the leg. With no leg to read it keeps out of the belly.
            float footOut = Mathf.Max(Mathf.Abs(stirrup.x) + 0.6f, Width(y0, y0 + 1.8f) + 0.45f);
            // Example: with a stirrup 0.5 out and a widest slice of 0.9 over the first 1.8 m,
            // footOut is max(1.1, 1.35) = 1.35.
            ground = new Vector3(s * footOut, y0, 0.1f);
            Vector3 step = new Vector3(p0.x - ground.x, 0f, p0.z - ground.z);
            if (step.magnitude > 2.0f)       // the start is too far out for the reach
            {
                // A start 3 m from the foothold is pulled in to 2 m along the same line, so the
                // near foot never stretches further than that.
                step = step.normalized * 2.0f;
                p0 = new Vector3(ground.x + step.x, y0, ground.z + step.z);
            }

            // The foot first lifts clear of the leg on its own side, then comes in past it.
            // Stepping on across the body passes through the mesh; several of the mounts
            // here have no collider at all, so that could not be left to the physics.
            goAround = Mathf.Abs(p0.x) < Mathf.Abs(ground.x) - 0.1f &&
                       Mathf.Abs(p0.z - ground.z) > 0.4f;
            // The detour sits level with the foothold's x at the start's z. The foot goes there
            // first, then slides along the flank.
            detour = new Vector3(ground.x, y0, p0.z);

            // rise is the seat's height above the start point.
            float rise = -p0.y;
            float best = float.MaxValue;
            foreach (var c in Climbs.All)
            {
                // The nearest climb is picked by ratio, not by difference, and both sides are
                // floored at 0.3. Example: a rise of 1.5 scores |ln 0.8| = 0.22 against a 1.2
                // climb and |ln 1.33| = 0.29 against a 2.0 climb, so 1.2 wins.
                float d = Mathf.Abs(Mathf.Log(Mathf.Max(0.3f, c.Rise) /
                                              Mathf.Max(0.3f, rise)));
                if (d < best) { best = d; climb = c; }
            }

            // Below the Lox's height the medium climb is used instead.
            if (rise <= 3.45f && climb.Name == "Lox")
                foreach (var c in Climbs.All)
                    if (c.Name == "Medium") climb = c;

            // A creature the catalogue names gets its own climb. A creature the
            // catalogue does not name keeps the step form that fits its rise.
            string kind = MountClips.ClipForMount(mount, true);
            // This runs after the Lox check, so a catalogue match overrides both the rise pick and
            // that fallback. With no break, the last matching entry in Climbs.All wins.
            if (kind != null)
                foreach (var c in Climbs.All)
                    if (c.Name == kind) climb = c;
            // These climbs have no stirrup beat. The far foot stays planted on the ground, and the
            // stirrup target is ignored in Pose.
            noStirrup = climb.Name == "Lox" || climb.Name == "Askvin" || climb.Name == "Tall" || climb.Name == "Huge";
            if (climb.Name == "Askvin")
            {
                // The foothold is read on the body at hip height, close to the saddle,
                // rather than out at his side.
                Vector3 rungR;
                if (FootOnBody(mount, transform.position, transform.rotation, y0 + 0.9f, s,
                               -0.4f, 0.4f, out rungR))
                {
                    // The foothold sits 0.55 m outside the body point found at hip height. The
                    // straight path is then used, with no detour.
                    ground = new Vector3(s * (Mathf.Abs(rungR.x) + 0.55f), y0, 0.1f);
                    detour = new Vector3(ground.x, y0, p0.z);
                    goAround = false;
                }
                Vector3 pull = new Vector3(p0.x - ground.x, 0f, p0.z - ground.z);
                if (pull.magnitude < 0.8f)
                {
                    // Already standing by the body: no reset, the foot steps the last
                    // stretch and the hip swings down over it.
                    ground = new Vector3(p0.x, y0, p0.z);
                    detour = ground;
                }
            }
            stepsOnBody = false;
            outerFoot0 = Vector3.zero;
            // These climbs lead with the other leg, so the near and far legs and the key limbs
            // swap in Sample and Pose.
            swapLegs = climb.Name == "Shoulder" || climb.Name == "Moose" || climb.Name == "Askvin";
            if (climb.Name == "Shoulder" || climb.Name == "Moose")
            {
                // The foot steps onto the shoulder, not onto the belly under it: the
                // stirrup is the skin that is already there, and the ground is moved
                // level with it.
                Vector3 onBody;
                if (FootOnBody(y0 + 1.2f, out onBody))
                {
                    stirrup = onBody;
                    stepsOnBody = true;
                    // The ground target moves along z to 10 cm behind the body foothold. The reach
                    // clamp and the detour test are then redone against the new spot.
                    ground = new Vector3(ground.x, y0, onBody.z - 0.1f);
                    Vector3 again = new Vector3(p0.x - ground.x, 0f, p0.z - ground.z);
                    if (again.magnitude > 2.0f)
                    {
                        again = again.normalized * 2.0f;
                        p0 = new Vector3(ground.x + again.x, y0, ground.z + again.z);
                    }
                    goAround = Mathf.Abs(p0.x) < Mathf.Abs(ground.x) - 0.1f &&
                               Mathf.Abs(p0.z - ground.z) > 0.4f;
                    detour = new Vector3(ground.x, y0, p0.z);
                }
            }

            // When the player already stands at the foothold the foot has nowhere to go.
            Vector3 gap = new Vector3(p0.x - ground.x, 0f, p0.z - ground.z);
            // Within 45 cm the foothold becomes the start point itself, so the near foot does not
            // shuffle a few centimetres.
            if (gap.magnitude < 0.45f)
            {
                ground = new Vector3(p0.x, y0, p0.z);
                goAround = false;
                detour = ground;
            }
            // t set to zero starts the climb. Update and LateUpdate only pose while t >= 0.
            t = 0f;
        }

        internal bool OnSurfaceOf(Vector3 p, out Vector3 q) { return OnSurface(p, out q); }

        bool OnSurface(Vector3 p, out Vector3 q)
        {
            // From above first. Nearest point works for lumps, but on a thin collider
            // around a slim volume the nearest point can be on the side nobody steps to.
            // A ray from above finds the surface the foot actually lands on.
            q = p;
            bool any = false;
            float top = float.MinValue;
            // The ray starts 2 m above p and runs 4 m, so it finds surfaces within 2 m above or
            // below p.
            Ray down = new Ray(p + Vector3.up * 2.0f, Vector3.down);
            foreach (var c in mountColliders)
            {
                RaycastHit h;
                if (c == null || !c.Raycast(down, out h, 4f)) continue;
                // The highest hit wins. The point is lifted 4 cm along the surface normal so the
                // sole rests on the skin rather than in it.
                if (h.point.y > top) { top = h.point.y; q = h.point + h.normal * 0.04f; any = true; }
            }
            if (any) return true;

            float best = float.MaxValue;
            foreach (var c in mountColliders)
            {
                if (c == null) continue;
                Vector3 cp = c.ClosestPoint(p);
                float d = (cp - p).sqrMagnitude;
                if (d < best) { best = d; q = cp; any = true; }
            }
            // False only when there are no colliders. Then q stays p.
            return any;
        }

        void Grip(int k, Vector3 target, float w)
        {
            Transform a = body.seg[k], b = body.seg[k + 2], c = body.segChild[k + 2];
            if (a == null || b == null || c == null || w <= 0f) return;
            Vector3 side = body.visual.right * (k == 0 ? 0.6f : -0.6f);
            // Example: a target at shoulder height gives 0.5. A target 20 cm above gives 1, which
            // points the elbow down. A target 20 cm below gives 0, which points it back.
            float high = Mathf.Clamp01((target.y - a.position.y) / 0.4f + 0.5f);
            Vector3 elbow = side + Vector3.Lerp(-body.visual.forward * 0.8f, -body.visual.up, high);
            // The hand bone is aimed 6 cm short of the target along its own direction, so the
            // palm, not the wrist, meets the target.
            Vector3 hold = target - (c.position - b.position).normalized * 0.06f;
            Body.TwoBone(a, b, c, hold, elbow, w);
        }

        void BraceOnPose(int k, float w)
        {
            Transform a = body.seg[k], b = body.seg[k + 2], tip = body.segChild[k + 2];
            if (a == null || b == null || tip == null || w <= 0f) return;

            Vector3 hand = tip.position;
            Vector3 on = hand;
            float best = float.MaxValue;
            foreach (var c in mountColliders)
            {
                if (c == null) continue;
                Vector3 cp = c.ClosestPoint(hand);
                float d = (cp - hand).sqrMagnitude;
                if (d < best) { best = d; on = cp; }
            }
            // With no usable colliders the hand is left as the animation placed it.
            if (best == float.MaxValue) return;

            float dist = Mathf.Sqrt(best);
            // ClosestPoint returns the query point itself when it lies inside a collider. A hand
            // already inside stays where it is.
            if (dist < 0.0001f) on = hand;

            // the farther the hand is from the body, the less it is pulled onto it
            float here = 1f - Body.Smooth(0.25f, 0.5f, dist);
            if (here <= 0f) return;

            Vector3 mid = (a.position + hand) * 0.5f;
            Vector3 elbow = b.position - mid;
            if (elbow.sqrMagnitude < 1e-6f) elbow = body.visual.right * (k == 0 ? 1f : -1f);
            Vector3 toward = (hand - on).sqrMagnitude > 1e-8f ? (hand - on).normalized : (hand - mid).normalized;
            // The target is 3 cm out from the surface toward the hand, so the hand rests on the
            // surface rather than sinking into it.
            Body.TwoBone(a, b, tip, on + toward * 0.03f, elbow.normalized, w * here);
        }

        void MeasureBody(Sadle saddle, float z)
        {
            Character ch = saddle.GetCharacter();
            Collider[] all = ch != null ? ch.GetComponentsInChildren<Collider>() : new Collider[0];
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            var keep = new List<Collider>();
            foreach (var c in all)
                if (c != null && c.enabled && !c.isTrigger && c.gameObject.layer != nonsolid) keep.Add(c);
            mountColliders = keep.ToArray();
            profileY0 = p0.y;
            int rungs = Mathf.Clamp(
                Mathf.CeilToInt((1.2f - p0.y) / StepY) + 1, 1, 60);
            profile = new float[rungs];
            for (int i = 0; i < rungs; i++)
            {
                float y = profileY0 + i * StepY;
                float w = 0f;
                // The probe point is 8 m out on the player's side. The nearest collider point from
                // it is the body's outermost skin on that side.
                Vector3 probe = transform.TransformPoint(new Vector3(s * 8f, y, z));
                foreach (var c in all)
                {
                    if (c == null || !c.enabled || c.isTrigger || c.gameObject.layer == nonsolid) continue;
                    Vector3 cp = transform.InverseTransformPoint(c.ClosestPoint(probe));
                    // Only points within 0.35 m of the slice height count. A slice nothing reaches
                    // keeps width 0.
                    if (Mathf.Abs(cp.y - y) < StepY * 1.75f && cp.x * s > w) w = cp.x * s;
                }
                profile[i] = w;
            }
        }

        void GripAt(int k, Vector3 target, float w)
        {
            Vector3 side = body.visual.right * (k == 0 ? 1f : -1f);
            GripAt(k, target, w, (side + Vector3.down * 0.6f).normalized);
        }

        void GripAt(int k, Vector3 target, float w, Vector3 elbow)
        {
            Transform a = body.seg[k], b = body.seg[k + 2], c = body.segChild[k + 2];
            if (a == null || b == null || c == null || w <= 0f) return;
            Body.TwoBone(a, b, c, target, elbow, w);
        }

        Vector3 HangingElbow(int k)
        {
            float side = (k == 0 ? 1f : -1f) * s;
            return transform.TransformDirection(new Vector3(s * 0.6f, -0.8f, side * 0.4f)).normalized;
        }

        bool FootOnBody(float y, out Vector3 e)
        {
            return FootOnBody(mount, transform.position, transform.rotation, y, s, out e);
        }

        internal static bool FootOnBody(Character mount, Vector3 qPos, Quaternion qRot,
            float y, float s, out Vector3 e)
        { return FootOnBody(mount, qPos, qRot, y, s, StepY, 2.2f, out e); }

        internal static bool FootOnBody(Character mount, Vector3 qPos, Quaternion qRot,
            float y, float s, float zMin, float zMax, out Vector3 e)
        {
            e = Vector3.zero;
            bool any = false;
            float best = float.MinValue;
            // For a null mount the result is false, with e left at zero.
            if (mount == null) return false;

            // a point test against colliders misses the concave inside of a
            // stretched hide; every hide vertex that stands within reach is a candidate
            Mesh tmp = new Mesh();
            Quaternion inv = Quaternion.Inverse(qRot);
            foreach (var r in mount.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (r == null || !r.enabled || r.sharedMesh == null) continue;
                if (r.GetComponent<Sadle>() != null) continue;
                // the saddle lies on the skin across his ribs; it is skipped named or not
                if (r.name.ToLowerInvariant().Contains("sad")) continue;
                r.BakeMesh(tmp, false);
                Matrix4x4 m = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                foreach (var v in tmp.vertices)
                {
                    Vector3 q = inv * (m.MultiplyPoint3x4(v) - qPos);
                    // Only vertices within 12 cm of height y, on side s and inside the z window
                    // are kept. The default overload's window is 0.2 to 2.2 m forward.
                    if (Mathf.Abs(q.y - y) > 0.12f) continue;
                    if (q.x * s <= 0f) continue;
                    if (q.z < zMin || q.z > zMax) continue;
                    // Example: x 0.6 at z 0.4 scores 0.5, and x 0.55 at z 0 scores 0.55 and wins.
                    // Each metre further forward costs a quarter metre of reach.
                    float signed = q.x * s - q.z * 0.25f;
                    // among what stands at his height, the point furthest out and
                    // furthest back wins
                    if (signed > best) { best = signed; e = q; any = true; }
                }
            }
            UnityEngine.Object.Destroy(tmp);
            if (any)
                e.x += s * 0.06f;   // just off his side, not into it
            return any;
        }

        Vector3 StirrupOnBelly(float y0)
        {
            // The stirrup sits at the lowest height where the body stands out more than
            // six tenths as far as its widest slice, kept below the seat.
            float top = 0f;
            // If every slice is 0, top is 0 and the first slice already qualifies. The stirrup
            // then falls to the lowest allowed height, y0 + 0.45.
            for (int i = 0; i < profile.Length; i++)
                if (profile[i] > top) top = profile[i];
            float y = y0 + 0.45f;
            for (int i = 0; i < profile.Length; i++)
                if (profile[i] >= top * 0.6f) { y = profileY0 + i * StepY; break; }
            // The height is kept between 0.45 m above the start and 0.4 m below the seat. If those
            // cross, the lower bound wins.
            float yi = Mathf.Clamp(y + 0.1f, y0 + 0.45f, Mathf.Max(y0 + 0.45f, StirrupMaxY));
            // The stirrup stands 10 cm outside the widest slice from 10 cm below to 30 cm above
            // it.
            return new Vector3(s * (Width(yi - 0.1f, yi + 0.3f) + 0.1f), yi, 0f);
        }

        internal float WidthAt(float a, float b) { return Width(a, b); }

        const float StirrupMaxY = -0.4f;   // highest the stirrup target may sit

        float Width(float a, float b)
        {
            float best = 0f;
            for (int i = 0; i < profile.Length; i++)
            {
                float y = profileY0 + i * StepY;
                // The range is widened by one slice each way so narrow ranges still catch a slice.
                // With no slice in range, the width is 0.
                if (y >= a - StepY && y <= b + StepY && profile[i] > best) best = profile[i];
            }
            return best;
        }

        internal void DismountSupports(Sadle saddle, float sideSign, float y0,
            out Vector3 stirrupR, out Vector3 groundR)
        {
            // This sets s, p0, the colliders and the profile of this instance, the same fields
            // Play fills for a climb.
            s = sideSign;
            p0 = new Vector3(0f, y0, 0f);
            MeasureBody(saddle, 0.1f);
            stirrupR = StirrupOnBelly(y0);
            float footOut = Mathf.Max(Mathf.Abs(stirrupR.x) + 0.6f, Width(y0, y0 + 1.8f) + 0.45f);
            // These are the same foothold rules as Play, from a start straight under the seat.
            groundR = new Vector3(s * footOut, y0, 0.1f);
        }

        void Update()
        {
            if (!Climbing) return;

            float dt = Time.deltaTime;
            // ClimbSpeed is floored at 0.1, so the climb always advances. HangSpeed only applies
            // to Standard between 1 and 1.9 s and never slows it below normal.
            if (dt > 0f) t += dt * Mathf.Max(0.1f, MotionSettings.ClimbSpeed.Value) *
                ((climb.Name == "Standard" && t >= 1f && t < 1.9f)
                 ? Mathf.Max(1f, MotionSettings.HangSpeed.Value) : 1f);

            // done, dismounted, moved to another seat or dead
            if (t >= climb.Duration || !player.IsAttached() || player.GetAttachPoint() != attach ||
                player.IsDead())
            { Finish(); return; }

            if (freeze != null) freeze.Keep();
            // Posing runs in exactly one of Update or LateUpdate, chosen by body.PoseInUpdate.
            if (body.PoseInUpdate) Pose();
        }

        void LateUpdate() { if (Climbing && !body.PoseInUpdate) Pose(); }

        internal void Stop() { Finish(); }

        void Finish()
        {
            if (!Climbing) return;
            // t is cleared first, so a second call, for example from OnDisable after Stop, returns
            // at once.
            t = -1f;
            if (freeze != null) { freeze.GiveBack(); freeze = null; }
            body.GiveBack();
            body.Unclaim(this);
        }

        void OnDisable() { Finish(); }

        void Sample(float time, out Vector3 U, out Vector3 F)
        {
            // Keys are strictly increasing: place by a scan, not an estimate
            float[][] ks = climb.Keys;
            int j = 0;
            while (j < ks.Length - 2 && time > ks[j + 1][0]) j++;
            float[] k0 = ks[j], k1 = ks[j + 1];
            // f is clamped, so times before the first key or after the last hold the end pose.
            float f = Mathf.Clamp01((time - k0[0]) / Mathf.Max(1e-4f, k1[0] - k0[0]));
            U = Vector3.Slerp(new Vector3(k0[1], k0[2], k0[3]).normalized,
                              new Vector3(k1[1], k1[2], k1[3]).normalized, f);
            F = Vector3.Slerp(new Vector3(k0[4], k0[5], k0[6]).normalized,
                              new Vector3(k1[4], k1[5], k1[6]).normalized, f);
            // Each key holds time, up, forward, 11 limb directions from index 7 to 39, and
            // optionally two hands of six numbers from index 40.
            for (int q = 0; q < 11; q++)
            {
                Vector3 a = new Vector3(k0[7 + q * 3], k0[8 + q * 3], k0[9 + q * 3]);
                Vector3 b = new Vector3(k1[7 + q * 3], k1[8 + q * 3], k1[9 + q * 3]);
                dirs[q] = Vector3.Slerp(a.normalized, b.normalized, f);
            }
            // Hand directions follow the limb directions only in keys that carry them.
            hasHand = k0.Length >= 40 + 12 && k1.Length >= 40 + 12;
            if (hasHand)
                for (int i = 0; i < 2; i++)
                {
                    int at = 40 + i * 6;
                    handFingers[i] = Vector3.Slerp(
                        new Vector3(k0[at], k0[at + 1], k0[at + 2]),
                        new Vector3(k1[at], k1[at + 1], k1[at + 2]), f);
                    handSide[i] = Vector3.Slerp(
                        new Vector3(k0[at + 3], k0[at + 4], k0[at + 5]),
                        new Vector3(k1[at + 3], k1[at + 4], k1[at + 5]), f);
                }
            // A climb authored for the other side is mirrored. x is negated, and the five
            // left/right limb pairs swap, while direction 10 is left as is.
            if (s * climb.Side < 0f)
            {
                if (hasHand)
                {
                    // Mirrored to the other side, the hands swap and their curl and
                    // thumb lie the other way round.
                    for (int i = 0; i < 2; i++) { handFingers[i].x = -handFingers[i].x; handSide[i].x = -handSide[i].x; }
                    (handFingers[0], handFingers[1]) = (handFingers[1], handFingers[0]);
                    (handSide[0], handSide[1]) = (handSide[1], handSide[0]);
                }
                U.x = -U.x; F.x = -F.x;
                // The five left/right limb pairs are swapped, and direction 10 stays where it is.
                for (int q = 0; q < 10; q += 2)
                {
                    Vector3 b = dirs[q]; dirs[q] = dirs[q + 1]; dirs[q + 1] = b;
                }
            }
            // Some climbs lead with the other leg, so the limbs swap.
            if (swapLegs)
            {
                // This swap is applied after the mirror, so a mirrored swapped climb ends with its
                // pairs back in place but x still negated.
                for (int q = 0; q < 10; q += 2)
                {
                    Vector3 b = dirs[q]; dirs[q] = dirs[q + 1]; dirs[q + 1] = b;
                }
                if (hasHand)
                {
                    // The hands swap with the limbs, their curl and thumb mirrored with them.
                    for (int i = 0; i < 2; i++) { handFingers[i].x = -handFingers[i].x; handSide[i].x = -handSide[i].x; }
                    (handFingers[0], handFingers[1]) = (handFingers[1], handFingers[0]);
                    (handSide[0], handSide[1]) = (handSide[1], handSide[0]);
                }
            }
        }

        Vector3 L(Transform t) { return t != null ? transform.InverseTransformPoint(t.position) : Vector3.zero; }

        internal Vector3 OffsetCamera()
        {
            Vector3 seated = seatedHead + Vector3.up * 0.3f;
            // Standing head height is taken as 1.65 m above the start point, and seated head
            // height as the head plus 0.3 m.
            Vector3 standing = new Vector3(seated.x, p0.y + 1.65f, seated.z);      // upright, on his own foot
            float c = Body.Curve(climb.Curve, t);
            return transform.TransformVector(Vector3.Lerp(standing, seated, c));
        }

        void Reach(int k, Vector3 target, float w)
        {
            Transform a = body.seg[k], b = body.seg[k + 2], c = body.segChild[k + 2];
            if (a == null || b == null || c == null) return;
            // Both bones point straight at the target, with no bend.
            Body.Aim(a, b, target - a.position, w);
            Body.Aim(b, c, target - b.position, w);
        }

        void SoleOnFlank(int k, Vector3 outward, float w)
        {
            // The sole is set flat on the surface, toes pointing where he faces.
            OrientFoot(k, outward, Vector3.ProjectOnPlane(transform.forward, outward), w);
        }

        void OrientFoot(int k, Vector3 outward, Vector3 tipTarget, float w)
        {
            Transform f = body.seg[k + 4], t = body.segChild[k + 4];
            if (f == null || t == null || w <= 0f) return;

            Vector3 cur = t.position - f.position;
            // footUp is indexed by k - 4, so k must be the thigh index 4 or 5. An unmeasured foot
            // has a zero sole and is left alone.
            Vector3 sole = f.rotation * footUp[k - 4];
            tipTarget = Vector3.ProjectOnPlane(tipTarget, outward);
            if (cur.sqrMagnitude < 1e-6f || tipTarget.sqrMagnitude < 1e-6f ||
                sole.sqrMagnitude < 1e-6f) return;

            // The foot's current toe and sole frame is turned onto the target toe and outward
            // frame. Only a share w of that turn is applied.
            Quaternion swing = Quaternion.LookRotation(tipTarget, outward) *
                               Quaternion.Inverse(Quaternion.LookRotation(cur, sole));
            f.rotation = Quaternion.Slerp(Quaternion.identity, swing, Mathf.Clamp01(w)) * f.rotation;
        }

        void FootStraight(int k, float w)
        {
            Transform f = body.seg[k + 4], t = body.segChild[k + 4];
            if (f == null || t == null || w <= 0f) return;
            OrientFoot(k, Vector3.up, t.position - f.position, w);
        }

        void MeasureFeet()
        {
            for (int i = 0; i < 2; i++)
            {
                Transform s = body.seg[6 + i], r = body.seg[8 + i], t = body.segChild[8 + i];
                if (s == null || r == null || t == null) continue;
                // Up is the direction to the shin, with the toe axis removed. It is stored in the
                // foot's local frame so the sole normal can be rebuilt whatever the foot's pose.
                Vector3 up = Vector3.ProjectOnPlane(s.position - r.position, t.position - r.position);
                if (up.sqrMagnitude > 1e-8f) footUp[i] = Quaternion.Inverse(r.rotation) * up.normalized;
            }
        }

        void FootAt(int k, Vector3 target, float w)
        {
            FootAt(k, target, w, body.visual.forward);
        }

        void FootAt(int k, Vector3 target, float w, Vector3 pole)
        {
            Transform a = body.seg[k], b = body.seg[k + 2], c = body.segChild[k + 2];
            if (a == null || b == null || c == null || w <= 0f) return;

            float A = Vector3.Distance(a.position, b.position);
            float C = Vector3.Distance(b.position, c.position);
            Vector3 hip = a.position;
            Vector3 to = target - hip;
            // Distance is kept between 5 cm and just under full leg length, so the knee never
            // locks straight or divides by zero.
            float d = Mathf.Clamp(to.magnitude, 0.05f, A + C - 0.001f);
            Vector3 u = to.normalized;
            // Law of cosines. Example: thigh and shin of 0.45 and a 0.6 reach put the knee 0.3
            // along the line and 0.335 off it.
            float px = (A * A - C * C + d * d) / (2f * d);
            float py = Mathf.Sqrt(Mathf.Max(0f, A * A - px * px));
            Vector3 p = Vector3.Cross(u, body.visual.right);
            if (p.sqrMagnitude < 1e-6f) p = pole - u * Vector3.Dot(pole, u);
            // The knee bends in the plane across the body's right axis, on the pole's side. The
            // pole is used directly only when the leg lies along that axis.
            if (Vector3.Dot(p, pole) < 0f) p = -p;
            p.Normalize();
            Vector3 knee = hip + u * px + p * py;
            Body.Aim(a, b, knee - hip, w);
            Body.Aim(b, c, target - b.position, w);
        }

        void Pose()
        {
            if (!body.Ready) return;
            Transform v = body.visual;

            // Full weight until SitTime, then fading to 0 at Duration, so the end of the climb
            // hands over to the game's seated pose.
            float f = t < SitTime ? 1f : 1f - Body.Smooth(SitTime, climb.Duration, t);

            Vector3 U, F;
            Sample(t, out U, out F);

            // near is the leg on the player's side, 6 or 7, and far is the other. swapLegs flips
            // which one that is.
            int near = (s > 0f) != swapLegs ? 6 : 7;
            int far = 13 - near;

            // the poses do not keep between frames, so the base these offsets are
            // added to is gone unless he is put back first

            v.localRotation = Quaternion.identity;
            v.localPosition = Vector3.zero;
            body.RestoreBase();

            // Foot axes are measured in the opening frames, or whenever they have not been
            // measured yet.
            if (t < 0.05f || footUp[0] == Vector3.zero) MeasureFeet();

            Vector3 hips = L(body.hips);
            if (body.head != null) seatedHead = L(body.head);
            Quaternion seated = Quaternion.Slerp(Quaternion.LookRotation(F, U),
                                                 Quaternion.identity, Body.Smooth(
                Mathf.Lerp(StartAt, climb.Finish, 0.5f), SitTime, t));
            if (stepsOnBody)
            {
                // climbing onto the body he first faces the mount's side, and only
                // then squares up with the climb
                Vector3 faced = seated * Vector3.forward;
                faced.y = 0f;
                if (faced.sqrMagnitude > 1e-6f)
                    seated = Quaternion.Slerp(
                        Quaternion.FromToRotation(faced.normalized, new Vector3(-s, 0, 0)),
                        Quaternion.identity, Body.Smooth(StartAt, StartAt + 0.5f, t)) * seated;
            }
            v.localRotation = Quaternion.Slerp(Quaternion.identity, seated, f);
            body.Write(dirs, f, 0.8f);

            // The body is moved so the near foot lands on the ground target, then the far
            // foot on the stirrup, and at last the hips onto the seat.
            Vector3 nearTip = L(body.segChild[near]);
            Vector3 farTip = L(body.segChild[far]);
            Vector3 hipsNow = L(body.hips);
            // p0 is where the step was measured, not where the feet began.
            float half = Mathf.Clamp(StartAt * 0.6f, 0.25f, 0.5f);
            Vector3 land = !goAround
                ? Vector3.Lerp(p0, ground, Body.Smooth(0f, half, t))
                : (t < half * 0.5f)
                    ? Vector3.Lerp(p0, detour, Body.Smooth(0f, half * 0.5f, t))
                    : Vector3.Lerp(detour, ground, Body.Smooth(half * 0.5f, half, t));
            Vector3 want = land - nearTip;
            if (!noStirrup)
                want = Vector3.Lerp(want, stirrup - farTip,
                    Body.Smooth(Mathf.Max(half, StartAt - 0.7f),
                                Mathf.Max(half + 0.1f, StartAt - 0.25f), t));
            want = Vector3.Lerp(want, hips - hipsNow, Body.Curve(climb.Curve, t));
            // Until the hips are over the saddle they are kept outside the barrel.
            float sat = 1f - Body.Smooth(Mathf.Lerp(StartAt, climb.Finish, 0.5f),
                                         climb.Finish, t);
            if (sat > 0f)
            {
                // What stands in the way is read where the hips are going.
                float yH = hipsNow.y + want.y;
                // The barrel is the widest slice from 0.2 below to 0.9 above where the hips are
                // headed, plus 0.3 m.
                float barrel = Width(yH - StepY, yH + 0.9f) + 0.3f;
                float hipsOut = (hipsNow.x + want.x) * s;
                if (hipsOut < barrel) want.x += s * (barrel - hipsOut) * sat;
            }
            // and the body stays level with the foothold along the mount at first
            if (stepsOnBody && !noStirrup)
            {
                float hold = 1f - Body.Smooth(StartAt, StartAt + 0.4f, t);
                want.z = Mathf.Lerp(want.z, stirrup.z - 0.1f - hipsNow.z, hold);
            }
            float last = climb.Finish - 0.6f;
            float settle = Mathf.Min(SitTime, climb.Finish + 0.3f);
            float lift = 0f;
            if (stepsOnBody && !noStirrup && t > last && t < settle)
            {
                lift = Body.Smooth(last, settle, t);
                // Within that window the body rises up to 0.5 m on a sine arc, peaking halfway, to
                // clear the body on the way to the seat.
                want.y += 0.5f * Mathf.Sin(lift * Mathf.PI);
            }
            v.position += transform.TransformVector(want * f);

            Vector3 seatUp = transform.up;
            // On a tilted mount the body is turned back toward world up while climbing. The hips
            // are then moved back to where they stood, so the lean does not slide them.
            if (Vector3.Angle(seatUp, Vector3.up) > 2f && body.hips != null)
            {
                float lieBack = (1f - Body.Curve(climb.Curve, t)) * f;
                Vector3 kept = body.hips.position;
                v.rotation = Quaternion.Slerp(Quaternion.identity,
                    Quaternion.FromToRotation(seatUp, Vector3.up), lieBack) * v.rotation;
                v.position += kept - body.hips.position;
            }

            // The far foot comes up and steps onto the stirrup.
            float reach = Body.Smooth(Mathf.Max(0.2f, StartAt - 1.2f),
                                      Mathf.Max(0.4f, StartAt - 0.8f), t)
                        * (1f - Body.Smooth(StartAt, StartAt + 0.4f, t)) * f;
            if (stepsOnBody && !noStirrup)
            {
                const float COME = 0.1f;                // feet come in together at first
                float go = Mathf.Max(0.65f, StartAt - 0.45f);
                float fwd = Body.Smooth(COME, go, t);
                // The foot lifts from beside the ground target and comes over onto the body.
                Vector3 rungL = new Vector3(ground.x - s * 0.25f, ground.y, stirrup.z);
                Vector3 farSide = stirrup + new Vector3(s * 0.16f, 0.04f, 0f);
                float over = Body.Smooth(0f, 0.6f, fwd);
                float inward = Body.Smooth(0.45f, 1f, fwd);
                Vector3 reachHold = new Vector3(
                    Mathf.Lerp(rungL.x, farSide.x, inward),
                    Mathf.Lerp(rungL.y, farSide.y + 0.1f, over) - 0.1f * Body.Smooth(0.8f, 1f, fwd),
                    Mathf.Lerp(rungL.z, farSide.z, over));
                float come = Body.Smooth(0f, 0.12f, t) * (1f - Body.Smooth(StartAt, StartAt + 0.4f, t)) * f;
                // The foot steps up on the mount, not toward it: sole flat on the skin.
                FootAt(far - 2, transform.TransformPoint(reachHold), come,
                       (Vector3.up + body.visual.forward * 0.4f).normalized);
                FootStraight(far - 2, come);
                OrientFoot(far - 2, Vector3.up, -transform.right * s, come * fwd);
                // The outer foot stays where it stood, on the ground. It is read in the opening
                // frames, or on the first posed frame when that comes later.
                if (t < 0.05f || outerFoot0 == Vector3.zero) outerFoot0 = L(body.segChild[near]);
                float across = (1f - Body.Smooth(StartAt, StartAt + 0.3f, t)) * f;
                FootAt(near - 2, transform.TransformPoint(
                    new Vector3(outerFoot0.x, ground.y, outerFoot0.z)), across);
                FootStraight(near - 2, across);
            }
            else if (reach > 0f && !noStirrup)
                FootAt(far - 2, transform.TransformPoint(stirrup), reach);

            // With no stirrup the foot keeps to the ground in front of the flank.
            if (noStirrup)
            {
                float plant = Body.Smooth(0f, 0.2f, t) *
                    (1f - Body.Smooth(StartAt - 0.1f, StartAt + 0.25f, t)) * f;
                // The planted far foot is set 0.3 m off the foothold along the mount, in front or
                // behind depending on the leg.
                float inner = (far == 6 ? 1f : -1f) * s;
                if (plant > 0f)
                    FootAt(far - 2,
                        transform.TransformPoint(ground + new Vector3(-s * 0.1f, 0f, inner * 0.3f)),
                        plant);
            }

            // The arms brace on the mount, resting on it the way a hand rests on a surface.
            float brace = Body.Smooth(Mathf.Max(0.2f, StartAt - 1.0f),
                                      Mathf.Max(0.4f, StartAt - 0.5f), t)
                        * (1f - Body.Smooth(climb.Finish - 0.35f, climb.Finish + 0.05f, t)) * 0.6f * f;
            if (brace > 0f && mountColliders.Length > 0)
                for (int k = 0; k < 2; k++)
                    BraceOnPose(k, brace);

            if (hasHand)
            {
                // The hands follow the directions the keys give them, in the body's frame.
                Vector3 e = v.right, u = v.up, fw = v.forward;
                for (int i = 0; i < 2; i++)
                    body.OrientHand(i, e * handFingers[i].x + u * handFingers[i].y + fw * handFingers[i].z,
                                       e * handSide[i].x + u * handSide[i].y + fw * handSide[i].z, f);
            }

            // Written last, after every bone change of this frame.
            body.RecordWritten();
        }
    }
}
