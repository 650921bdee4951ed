/*
 * Drives the rider's body through a procedural descent from a mount. A caller first prepares a
 * route with PrepareGround or PrepareLox, then calls Play with the seated hip position. Play
 * starts only when no descent is running, the hip reading is valid, the rig is ready and the rig
 * can be claimed; otherwise it discards the preparation. While the clock t is non-negative, Update
 * advances it, pins the player at the landing point and keeps the mount's AI held. Pose runs from
 * Update or LateUpdate and chooses a recorded lox clip with a ballistic flight, a keyed ground
 * clip, or a short crouch-to-stand fallback. Finish runs at clip end, on interruption or on
 * disable, and restores bones and releases the mount and the rig.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimPhysics.MotionData.Mount;

namespace ValheimPhysics.Motion {
    // Dismount animation: crouch until 0.30 s, upright until 0.65 s, ending at 0.95 s.
    internal sealed class Dismounter : MonoBehaviour {
        private Player player;
        private Body body;
        /// <summary>
        /// Playback clock, advanced by Update. A negative value means idle, since IsActive tests t
        /// &gt;= 0; Play sets it to 0 and Finish sets it back to -1.
        /// </summary>
        private float t = -1f;

        /// <summary>
        /// Fallback-pose timing in seconds of t. Pose blends squat to upright between Crouch and
        /// Standing and fades out between Standing and End. Update also stops at End when no ground
        /// route is prepared.
        /// </summary>
        private const float Crouch = 0.30f;
        private const float Standing = 0.65f;
        private const float End = 0.95f;

        /// <summary>
        /// Six limb directions per pose, in the player's space. Pose uses entry i/2 for limb
        /// indices 0–9, so each pair of limbs shares one vector, and entry 5 for limb 10.
        /// </summary>
        private static readonly Vector3[] Squat = {
            new Vector3(0.25f, -0.75f, 0.6f), new Vector3(0.10f, -0.4f, 0.9f),
            new Vector3(0.12f, -0.2f, 0.97f), new Vector3(0.05f, -0.96f, -0.27f),
            new Vector3(0.0f, -0.25f, 0.97f), new Vector3(0.0f, 0.95f, 0.3f)
        };
        private static readonly Vector3[] Upright = {
            new Vector3(0.15f, -0.98f, 0.05f), new Vector3(0.1f, -0.97f, 0.2f),
            new Vector3(0.06f, -1.0f, 0.03f), new Vector3(0.04f, -1.0f, -0.03f),
            new Vector3(0.0f, -0.3f, 0.95f), new Vector3(0.0f, 1.0f, 0.05f)
        };
        /// <summary>
        /// Torso up direction at the deepest crouch, which the fallback pose slerps toward straight
        /// up as it rises.
        /// </summary>
        private static readonly Vector3 SquatTorso = new Vector3(0f, 0.92f, 0.38f);

        private bool IsActive { get { return t >= 0f; } }

        /// <summary>
        /// Accessor for Character's private m_body field, used to move the player's rigidbody and
        /// stop it alongside the transform.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        // Displacement of the visual written by the last pose.
        internal Vector3 Offset { get; private set; }

        /// <summary>
        /// World hip position passed to Play. The fallback pose measures seatedOffset from it, and
        /// Play derives seatedLocal from it.
        /// </summary>
        private Vector3 before;
        private Vector3 seatedOffset; // Measured once at the first frame: seated hips relative
                                      // to the rig's hips, in the player's space.
        private bool measured;

        /// <summary>
        /// +1 or -1, taken from CameraSide. It mirrors the keys, selects the foot and hand indices,
        /// and places probes on that side of the mount.
        /// </summary>
        private float sideSign = 1f;
        // Time at which the clip's height curve reaches full height; -1 if none.
        private float landing = -1f;

        /// <summary>
        /// True once PrepareGround or PrepareLox has found a landing point. Play, Update, Pose and
        /// DismountCamera all branch on it.
        /// </summary>
        private bool groundReady;
        private Vector3 stirrupW;     // Saddle stirrup in the same frame as the ground support.
        private Vector3 groundW;

        private Vector3 saddleCam;    // Camera start when no seat is known
        private Vector3 saddlePos;    // Player position when the descent was prepared
        private Vector3 seatedLocal;  // Seated hips in the saddle frame
        /// <summary>
        /// Scratch buffer holding the eleven limb directions. SampleFull or the fallback pose fills
        /// it, and it is passed to body.Write each frame.
        /// </summary>
        private readonly Vector3[] dirs = new Vector3[11];

        private Quaternion saddleRot; // Yaw of the rider when the descent was prepared
        private Quaternion endRot;    // Final yaw after the descent
        /// <summary>
        /// Length of the ground descent in t. The lox route uses its retimed last frame, no clip
        /// gives 3.33 s, and otherwise it is the clip's duration capped at 0.6 s past landing.
        /// Example: Duration 4 with landing 2.5 gives min(4, 3.1) = 3.1 s. With no landing found,
        /// the cap equals the duration.
        /// </summary>
        private float GroundDuration {
            get { return loxReady ? loxTimes[loxTimes.Length - 1] :
                groundClip == null ? 3.33f : Mathf.Min(groundClip.Duration,
                    (landing > 0f ? landing : groundClip.Duration) + 0.6f); }
        }
        private Climber climber;
        /// <summary>
        /// Saddle attach point. Where it is missing, the poses and the camera use saddlePos and
        /// saddleCam instead.
        /// </summary>
        private Transform seat;
        private MonsterAI mountAI;
        private Character mountChar;
        private Frozen freeze;
        /// <summary>
        /// Side distance of the landing, measured only for Askvin mounts and 0 otherwise. A
        /// positive value replaces Climber.WidthAt in GroundPose's clearance.
        /// </summary>
        private float skinWidth;
        private Dismount groundClip;
        private SkinnedMeshRenderer saddleRenderer;
        private SaddleNoRein saddleR;
        /// <summary>
        /// Key rows read by SampleFull and by the final-yaw step. With no clip chosen, the built-in
        /// Poses.FullDismount table is used.
        /// </summary>
        private float[][] GroundKeys {
            get { return groundClip == null ? Poses.FullDismount : groundClip.Keys; }
        }
        /// <summary>
        /// Horizontal progress (x and z) of the hips from seat to ground at time x. HeightCurve
        /// gives the vertical progress, and both fall back to Poses tables when no clip is chosen.
        /// </summary>
        private float SideCurve(float x) {
            return groundClip == null ? Body.Curve(Poses.DismountSideCurve, x)
                                      : Body.Curve(groundClip.CurveX, x);
        }
        /// <summary>
        /// Vertical progress, shared by the hips and the camera. PrepareGround treats the first key
        /// at 0.98 or more as the landing.
        /// </summary>
        private float HeightCurve(float x) {
            return groundClip == null ? Body.Curve(Poses.DismountCurve, x)
                                      : Body.Curve(groundClip.CurveY, x);
        }

        private void Awake() {
            player = GetComponent<Player>();
            body = new Body(player);
        }

        // World-space hip position, or NaN when the rig is not ready.
        internal Vector3 HipNow() {
            return body.Ready && body.hips ? body.hips.position
                                           : new Vector3(float.NaN, 0f, 0f);
        }

        // seatedHip is the world-space hip position recorded while still seated.
        internal void Play(Vector3 seatedHip) {
            // Refusal path: a running descent, a missing hip reading, an unready rig or a failed
            // claim clears both route flags and hands back the mount freeze. A later Play
            // therefore cannot reuse this preparation.
            if (IsActive || float.IsNaN(seatedHip.x) || !body.Ready || !body.Claim(this)) {
                groundReady = false;
                loxReady = false;
                if (freeze != null) { freeze.GiveBack(); freeze = null; }
                return;
            }
            before = seatedHip;
            measured = false;
            t = 0f;
            // Seated hips in the yaw-only saddle frame set by PrepareGround. GroundPose starts its
            // hip lane here.
            seatedLocal = Quaternion.Inverse(saddleRot) * (before - saddlePos);
            // Place transform and rigidbody at the ground target.
            if (groundReady) {
                // The root jumps to the landing point and final yaw at once. The poses then shift
                // the visual back toward the saddle and fade that shift out as the clip ends.
                // Zeroing the velocity stops physics from carrying the root away.
                transform.position = groundW;
                transform.rotation = endRot;
                Rigidbody rb = fBody(player);
                if (rb) {
                    rb.position = groundW;
                    rb.linearVelocity = Vector3.zero;
                }
            }
        }

        // Camera target in world space while the descent plays.
        internal bool DismountCamera(out Vector3 target) {
            target = Vector3.zero;
            // Returns false when idle or when only the fallback pose runs, leaving target at zero.
            if (!IsActive || !groundReady) { return false; }
            // Eye height above the landing point.
            Vector3 at = groundW + Vector3.up * 1.6f;
            if (loxReady) {
                // The lox camera follows the clip's head path at the retimed frame. It blends to
                // eye height over the landing during the last 0.30 s.
                target = Vector3.Lerp(LoxPoint(loxClip.Heads, LoxFrame), at,
                    Body.Smooth(GroundDuration - 0.30f, GroundDuration, t));
                return true;
            }
            // Other routes move the camera on the same height curve as the hips. It starts one
            // metre above the seat, or at saddleCam when no seat transform exists.
            float d = HeightCurve(t);
            Vector3 from = seat ? seat.position + Vector3.up : saddleCam;
            target = Vector3.Lerp(from, at, d);
            return true;
        }

        // Call before Play().
        internal void PrepareGround(Sadle saddle) {
            loxReady = false;
            groundReady = false;
            Climber climb = GetComponent<Climber>();
            if (!climb) { return; }
            sideSign = CameraSide();

            // Floor below a probe beside the mount, in local space.
            float saddleGround = -2f;
            // The probe sits 1.8 m to the chosen side and 1.5 m up. The ray reaches 12 m down and
            // ignores triggers.
            Vector3 probe = transform.TransformPoint(
                new Vector3(sideSign * 1.8f, 1.5f, 0.1f));
            RaycastHit h;
            int mask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
            if (Physics.Raycast(probe, Vector3.down, out h, 12f, mask,
                    QueryTriggerInteraction.Ignore)) {
                saddleGround = transform.InverseTransformPoint(h.point).y;
            } else if (ZoneSystem.instance &&
                       ZoneSystem.instance.GetGroundHeight(probe, out float ground)) {
                // The zone system's ground height in the probe column, converted to a local
                // height.
                saddleGround = transform.InverseTransformPoint(
                    new Vector3(probe.x, ground, probe.z)).y;
            }
            // Climber turns the floor height into a stirrup foot point and a ground support point,
            // both local to this transform.
            climb.DismountSupports(saddle, sideSign, saddleGround,
                out Vector3 foot, out Vector3 support);
            stirrupW = transform.TransformPoint(foot);
            groundW = transform.TransformPoint(support);
            // Snaps the support to geometry found within 2.5 m above and 3.5 m below it. Without a
            // hit, the computed point stands.
            if (Physics.Raycast(groundW + Vector3.up * 2.5f, Vector3.down, out h,
                    6f, mask, QueryTriggerInteraction.Ignore)) {
                groundW = h.point;
            }
            // Yaw only, so slopes do not roll the frame.
            saddleRot = YawOnly(transform.rotation);
            saddlePos = transform.position;   // the keys start at (0,0,0) in this frame
            climber = climb;
            // Pick the clip by the drop from saddle to ground.
            float drop = saddlePos.y - groundW.y;
            // Drop under 2.2 m picks Low, over 3.45 m picks Lox, and over 2.6 m picks Moose. A
            // drop from 2.2 m to 2.6 m picks none, which selects the built-in tables. Example: a
            // 3.0 m drop picks Moose. A missing name also yields null.
            groundClip = drop < 2.2f ? DismountByName("Low")
                       : drop > 3.45f ? DismountByName("Lox")
                       : drop > 2.6f ? DismountByName("Moose")
                       : null;
            // A clip named for this mount replaces the drop-based pick. If that name matches no
            // clip, groundClip becomes null.
            string clipName = MountClips.ClipForMount(saddle.GetCharacter(), false);
            if (clipName != null) { groundClip = DismountByName(clipName); }
            // Askvin: land beside the measured body width instead.
            skinWidth = 0f;
            // When FootOnBody finds a point on the mount, the landing moves 0.45 m beyond that
            // side distance less 0.06 m. Example: |x| 1.0 gives skinWidth 0.94 and a landing at x
            // ±1.39 before the snap.
            if (groundClip != null && groundClip.Name == "Askvin" &&
                Climber.FootOnBody(saddle.GetCharacter(), transform.position,
                    transform.rotation, saddleGround + 0.9f, sideSign, -0.4f, 0.4f,
                    out Vector3 onBody)) {
                skinWidth = Mathf.Abs(onBody.x) - 0.06f;
                groundW = transform.TransformPoint(
                    new Vector3(sideSign * (skinWidth + 0.45f), saddleGround, 0.1f));
                if (Physics.Raycast(groundW + Vector3.up * 2.5f, Vector3.down, out h,
                        6f, mask, QueryTriggerInteraction.Ignore)) {
                    groundW = h.point;
                }
            }
            // Where the clip's height curve comes back up to full height.
            landing = -1f;
            if (groundClip != null) {
                // Stays -1 when no key reaches 0.98, and a key at time 0 also counts as none.
                // GroundDuration then caps at the full clip duration.
                foreach (float[] k in groundClip.CurveY) {
                    if (k[1] >= 0.98f) { landing = k[0]; break; }
                }
            }
            seat = saddle.m_attachPoint;
            // Saddle mesh, used to find hand holds.
            saddleRenderer = saddle.GetComponent<SkinnedMeshRenderer>();
            if (!saddleRenderer) {
                saddleRenderer = saddle.GetComponentInChildren<SkinnedMeshRenderer>();
            }
            // Hoop data is read only when a mesh exists; SideHoop treats null as no hoop.
            saddleR = saddleRenderer && saddleRenderer.sharedMesh
                ? SaddleNoRein.Read(saddleRenderer.sharedMesh) : null;
            Character mount = saddle.GetCharacter();
            mountAI = mount ? mount.GetComponent<MonsterAI>() : null;
            mountChar = mount;
            // Hold the mount's AI still during the descent.
            if (freeze != null) { freeze.GiveBack(); }   // defensive against leaked objects
            // Each preparation takes a new freeze; Play's refusal path, Finish and OnDisable hand
            // it back.
            freeze = new Frozen(mount);
            // Final yaw: the last key's forward direction, snapped to 90 degrees.
            saddleCam = transform.position + Vector3.up;   // the camera anchors here
            float[] last = GroundKeys[GroundKeys.Length - 1];
            Vector3 dir = new Vector3(last[4] * sideSign, 0f, last[6]);
            // Example: a forward of x 0.8, z 0.3 gives about 69°, which is 0.77 quarter turns and
            // rounds to 90°. The x component is mirrored first for a negative side.
            float rot = Mathf.Round(Mathf.Atan2(dir.x, dir.z)
                                    * Mathf.Rad2Deg / 90f) * 90f;
            endRot = saddleRot * Quaternion.Euler(0f, rot, 0f);
            groundReady = true;
        }

        // +1 when the camera is on the player's right, else -1.
        private float CameraSide() {
            if (!GameCamera.instance) { return 1f; }
            Vector3 off = GameCamera.instance.transform.position - transform.position;
            // A camera exactly in the player's forward plane counts as the positive side.
            return Vector3.Dot(off, transform.right) >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// First clip in Dismounts.All with exactly this name, or null.
        /// </summary>
        private static Dismount DismountByName(string n) {
            foreach (Dismount m in Dismounts.All) {
                if (m.Name == n) { return m; }
            }
            return null;
        }

        /// <summary>
        /// Keeps only the heading. A forward vector pointing straight up or down has no heading and
        /// gives identity.
        /// </summary>
        private static Quaternion YawOnly(Quaternion q) {
            Vector3 f = q * Vector3.forward;
            f.y = 0f;
            return f.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(f.normalized, Vector3.up)
                : Quaternion.identity;
        }

        // Interpolate the ground keys at the given time.
        private void SampleFull(float time, out Vector3 U, out Vector3 F) {
            float[][] k = GroundKeys;
            int j = 0;
            while (j < k.Length - 2 && time > k[j + 1][0]) { j++; }
            float[] a = k[j], b = k[j + 1];
            float f = Mathf.Clamp01((time - a[0]) / Mathf.Max(1e-4f, b[0] - a[0]));
            U = Vector3.Slerp(new Vector3(a[1], a[2], a[3]).normalized,
                              new Vector3(b[1], b[2], b[3]).normalized, f);
            F = Vector3.Slerp(new Vector3(a[4], a[5], a[6]).normalized,
                              new Vector3(b[4], b[5], b[6]).normalized, f);
            for (int i = 0; i < 11; i++) {
                Vector3 p = new Vector3(a[7 + i * 3], a[8 + i * 3], a[9 + i * 3]);
                Vector3 q = new Vector3(b[7 + i * 3], b[8 + i * 3], b[9 + i * 3]);
                dirs[i] = Vector3.Slerp(p.normalized, q.normalized, f);
            }
            if (sideSign < 0f) {
                // Mirror in x and swap each left/right pair; the last direction is symmetric.
                U.x = -U.x; F.x = -F.x;
                for (int i = 0; i < 10; i += 2) {
                    Vector3 tmp = dirs[i]; dirs[i] = dirs[i + 1]; dirs[i + 1] = tmp;
                }
            }
        }

        // Pose for the descent to the ground.
        private void GroundPose() {
            Transform visual = body.visual;
            float land = GroundDuration;
            float d = 1f - Body.Smooth(land - 0.30f, land, t);
            // Sampling is clamped at the end time, so the keys hold their last row during the
            // fade.
            SampleFull(Mathf.Min(t, land), out Vector3 U, out Vector3 F);
            // Straighten up toward the end of the clip.
            float guardLift = Body.Smooth(land - 1.0f, land - 0.6f, t);
            U = Vector3.Slerp(U, Vector3.up, guardLift);
            F = Vector3.Slerp(F, new Vector3(F.x, 0f, F.z).normalized, guardLift);
            // Resets the visual and restores the rig before writing, so this frame's edits do not
            // stack on the previous frame's.
            visual.localRotation = Quaternion.identity;
            visual.localPosition = Vector3.zero;
            body.RestoreBase();
            // The frame tracks the live seat transform when there is one, so a moving mount
            // carries the early descent with it.
            Vector3 at = seat ? seat.position : saddlePos;
            Quaternion spin = seat ? YawOnly(seat.rotation) : saddleRot;
            visual.rotation = Quaternion.Slerp(transform.rotation,
                spin * Quaternion.LookRotation(F, U), d);
            // Write all eleven limb directions.
            body.Write(dirs, d, 0.8f);
            // Hips follow the clip's side and height curves from the seated hips to the
            // ground target, in the saddle frame.
            int foot = sideSign > 0f ? 7 : 6;
            Vector3 hips = body.hips.position;
            Vector3 footPos = body.segChild[foot].position;
            Quaternion invSpin = Quaternion.Inverse(spin);
            Vector3 start = seatedLocal;
            // Goal for the hips: the landing point in the saddle frame, 0.95 m above the ground.
            Vector3 end = invSpin * (groundW - at) + Vector3.up * 0.95f;
            float side = SideCurve(t);
            float lift = HeightCurve(t);
            // Example: side 0.5 and lift 0.2 put the hips halfway across in x and z but only a
            // fifth of the way down.
            Vector3 lane = new Vector3(Mathf.Lerp(start.x, end.x, side),
                                       Mathf.Lerp(start.y, end.y, lift),
                                       Mathf.Lerp(start.z, end.z, side));
            // Keep the hips outside the mount's width.
            if (climber) {
                // Clearance is skinWidth plus 0.2 m when measured. Otherwise it is the Climber's
                // width over a band from 0.2 m below to 0.9 m above the hips, plus 0.35 m. Hips
                // nearer than this are pushed out, fully once lift reaches 0.25; at lift 0 they
                // stay at the seat.
                float width = skinWidth > 0f
                    ? skinWidth + 0.2f
                    : climber.WidthAt(lane.y - 0.2f, lane.y + 0.9f) + 0.35f;
                float near = lane.x * sideSign;
                if (near < width && lift > 0f) {
                    lane.x = sideSign * Mathf.Lerp(near, width,
                        Body.Smooth(0f, 0.25f, lift));
                }
            }
            // Displacement that puts the hips on the lane. It is applied to the visual, never to
            // the root.
            Vector3 want = at + spin * lane - hips;
            // Near the end, move the foot onto the ground target.
            want = Vector3.Lerp(want, groundW - footPos,
                Body.Smooth(land - 0.93f, land - 0.53f, t));
            // Keep this call's placement in Offset.
            Vector3 previous = visual.position;
            visual.position += want * d;
            Offset = visual.position - previous;
            // Hands grip the saddle or the mount only for the fallback clip.
            float climb = groundClip != null ? 0f
                : Body.Smooth(0.15f, 0.50f, t) * (1f - Body.Smooth(2.1f, 2.6f, t)) * 0.6f * d;
            if (climb > 0f && climber) {
                // Hand index 0 on the positive side and 1 otherwise. The other hand reaches across
                // from the opposite side toward the near side between 1.2 s and 1.8 s.
                int sideHand = sideSign > 0f ? 0 : 1;
                int footHand = 1 - sideHand;
                // A saddle hoop, or the mount's surface beside the seat.
                if (SideHoop(at, spin, out Vector3 stirrup) ||
                    climber.OnSurfaceOf(at + spin * new Vector3(
                        sideSign * 0.30f, -0.05f, -0.1f), out stirrup)) {
                    Grip(sideHand, Lowered(stirrup, at), climb);
                }
                float reach = Mathf.Lerp(-sideSign * 0.2f, sideSign * 0.25f,
                    Body.Smooth(1.2f, 1.8f, t));
                if (climber.OnSurfaceOf(at + spin * new Vector3(reach, 0f, 0.30f),
                        out Vector3 ramp)) {
                    Grip(footHand, Lowered(ramp, at), climb);
                }
            }
            body.RecordWritten();
        }

        /// <summary>
        /// Caps a grip point at 0.1 m above the seat height, so hands stay below that line over the
        /// saddle.
        /// </summary>
        private static Vector3 Lowered(Vector3 q, Vector3 seat) {
            if (q.y > seat.y + 0.1f) { q.y = seat.y + 0.1f; }
            return q;
        }
        /// <summary>
        /// Picks a saddle hoop for the side hand. Of the hoops saddleR finds, it takes the one
        /// further along the sideSign direction, or the only one found. It fails without hoop data,
        /// with fewer bones than the bind data, or when the pick lies 0.15 m or less outward from
        /// the seat.
        /// </summary>
        private bool SideHoop(Vector3 sp, Quaternion sr, out Vector3 c) {
            c = Vector3.zero;
            if (saddleR == null || !saddleRenderer ||
                saddleRenderer.bones == null ||
                saddleRenderer.bones.Length < saddleR.Bind.Length) { return false; }
            bool hr = saddleR.Hoop(0, saddleRenderer.bones, out Vector3 r);
            bool hl = saddleR.Hoop(1, saddleRenderer.bones, out Vector3 l);
            if (!hr && !hl) { return false; }
            Vector3 face = sr * Vector3.right * sideSign;
            c = !hl || (hr && Vector3.Dot(r - sp, face) >= Vector3.Dot(l - sp, face)) ? r : l;
            return Vector3.Dot(c - sp, face) > 0.15f;
        }
        /// <summary>
        /// Two-bone reach for hand k, using segment k, segment k+2 and that segment's child. The
        /// bend hint points down and toward +x for k 0 or -x for k 1. The target is pulled 6 cm
        /// back along the current b-to-end direction. Zero weight or a missing bone skips the
        /// reach.
        /// </summary>
        private void Grip(int k, Vector3 target, float w) {
            Transform a = body.seg[k], b = body.seg[k + 2], e = body.segChild[k + 2];
            if (!a || !b || !e || w <= 0f) { return; }
            Vector3 bend = -body.visual.up + body.visual.right * (k == 0 ? 0.5f : -0.5f);
            Body.TwoBone(a, b, e, target - (e.position - b.position).normalized * 0.06f,
                bend, w);
        }

        /// <summary>
        /// True only for a mount whose prefab name is Lox.
        /// </summary>
        internal static bool Lox(Character mount) {
            return mount && Utils.GetPrefabName(mount.gameObject) == "Lox";
        }

        // Find the clip's bones under the hips; cached while all of them are alive.
        private bool BindLox() {
            if (loxBones != null && System.Array.TrueForAll(
                    loxBones, bone => bone)) { return true; }
            // Searches inactive children too. The first bone with each name wins, and one missing
            // name fails the bind.
            Transform[] all = body.hips.GetComponentsInChildren<Transform>(true);
            Transform[] mapped = new Transform[loxClip.Names.Length];
            for (int i = 0; i < mapped.Length; i++) {
                int g = i;
                mapped[i] = System.Array.Find(all, bone => bone.name == loxClip.Names[g]);
                if (!mapped[i]) { return false; }
            }
            loxBones = mapped;
            loxBase = new Quaternion[mapped.Length];
            loxLast = new Quaternion[mapped.Length];
            return true;
        }

        // Checks whether the lox clip fits here and prepares it; false skips it.
        internal bool PrepareLox(Character mount, Vector3 seatedHip) {
            if (IsActive) { return false; }
            loxReady = groundReady = false;
            sideSign = CameraSide();
            try {
                // Each side's clip loads once into a static cache. A failed load is not stored, so
                // it is tried again next time. A missing resource throws from the BinaryReader
                // constructor and lands in the catch.
                loxClip = sideSign > 0f
                    ? rightLoxClip ?? (rightLoxClip = new LoxClip("LoxDismount.bin"))
                    : leftLoxClip ?? (leftLoxClip = new LoxClip("LoxDismountLeft.bin"));
            } catch (Exception e) {
                Debug.LogWarning("[Physics] Lox dismount unavailable: " + e.Message);
                return false;
            }
            if (!BindLox() || player.IsDead() || player.InWater()) { return false; }

            // Anchor the clip at the seated hips with the current yaw.
            saddleRot = YawOnly(transform.rotation);
            // The origin is chosen so that clip hip frame 0 maps onto seatedHip under the current
            // yaw.
            loxOrigin = seatedHip - saddleRot * loxClip.Hips[0];
            int last = loxClip.Times.Length - 1;
            Vector3 end = loxOrigin + saddleRot * loxClip.Hips[last];
            // The landing is searched at origin height beneath the clip's last hip position. It
            // must lie within 0.25 m of that height.
            end.y = loxOrigin.y;
            if (!TryLoxGround(end, out groundW) ||
                Mathf.Abs(groundW.y - loxOrigin.y) > 0.25f) {
                return SkipLox("ground height or slope");
            }
            // Positive when the ground is higher than the clip's origin. LoxPoint adds it after
            // landing, and PrepareLoxFlight subtracts it from the fall.
            loxGroundOffset = groundW.y - loxOrigin.y;
            if (!PrepareLoxFlight()) { return SkipLox("invalid fall trajectory"); }
            // Each contact point needs flat ground within 6 cm of the landing height.
            foreach (Vector3 c in loxClip.Contacts) {
                if (!TryLoxGround(loxOrigin + saddleRot * c, out Vector3 g) ||
                    Mathf.Abs(g.y - groundW.y) > 0.06f) {
                    return SkipLox("uneven ground under the hand or feet");
                }
            }
            // Water may have no collider.
            if (Floating.GetLiquidLevel(groundW, 1f, LiquidType.Water) > groundW.y + 0.02f) {
                return SkipLox("landing in water");
            }
            // A 0.34 m capsule from 0.43 m to 1.45 m above the landing. Hits on this player's own
            // hierarchy are ignored.
            foreach (Collider hit in Physics.OverlapCapsule(groundW + Vector3.up * 0.43f,
                    groundW + Vector3.up * 1.45f, 0.34f, LoxObstacles,
                    QueryTriggerInteraction.Ignore)) {
                if (!hit.transform.IsChildOf(transform)) { return SkipLox("landing occupied"); }
            }
            // Paths are swept along the retimed flight arc, so PrepareLoxFlight has to run before
            // this.
            if (!CheckLoxPath(loxClip.Hips, 0.23f) || !CheckLoxPath(loxClip.Heads, 0.18f)) {
                return SkipLox("path obstructed");
            }
            // The descent ends turned -90° times sideSign from the saddle yaw.
            endRot = saddleRot * Quaternion.Euler(0f, -90f * sideSign, 0f);
            mountChar = mount;
            freeze = new Frozen(mount);
            groundReady = loxReady = true;
            Debug.Log(sideSign > 0f ? "[Physics] Playing lox dismount (right)." :
                "[Physics] Playing lox dismount (left).");
            return true;
        }

        /// <summary>
        /// Accepts flat ground only. A downward ray runs from 0.5 m above to 0.6 m below the target
        /// on the terrain layers, and a hit is rejected when its normal's y is under 0.96.
        /// </summary>
        private static bool TryLoxGround(Vector3 target, out Vector3 ground) {
            ground = Vector3.zero;
            if (!Physics.Raycast(target + Vector3.up * 0.5f, Vector3.down,
                    out RaycastHit hit, 1.1f, LoxTerrain, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.96f) { return false; }
            ground = hit.point;
            return true;
        }

        private static bool SkipLox(string reason) {
            Debug.Log("[Physics] Lox dismount skipped: " + reason + ".");
            return false;
        }

        /// <summary>
        /// Replaces the clip's airborne frames with a fall under the scene's gravity. The hips
        /// leave with upward speed LoxVerticalImpulse and drop height metres, so the flight time
        /// solves v·T − g·T²/2 = −height. Example: g 9.81, v 0.67 and height 1.0 give (0.67 +
        /// √20.07)/9.81 ≈ 0.53 s. Frames between takeoff and landing are spread evenly over that
        /// time, and later frames keep their original spacing after it.
        /// </summary>
        private bool PrepareLoxFlight() {
            loxGravity = -Physics.gravity.y;
            int first = loxClip.Takeoff;
            int last = loxClip.Landing;
            // Hip fall from the takeoff frame to the landing frame, reduced when the ground is
            // higher than the origin. A result of zero or less cancels the lox route.
            float height = loxClip.Hips[first].y - loxClip.Hips[last].y - loxGroundOffset;
            if (loxGravity <= 0f || height <= 0f) { return false; }

            loxFlightTime = (LoxVerticalImpulse +
                Mathf.Sqrt(LoxVerticalImpulse * LoxVerticalImpulse +
                    2f * loxGravity * height)) / loxGravity;
            float[] source = loxClip.Times;
            if (loxTimes == null) { loxTimes = new float[source.Length]; }
            // Frames up to takeoff keep the clip's own times.
            System.Array.Copy(source, loxTimes, source.Length);
            float flightStart = source[first];
            float flightEnd = flightStart + loxFlightTime;
            for (int f = first + 1; f <= last; f++) {
                loxTimes[f] = Mathf.Lerp(flightStart, flightEnd,
                    (float) (f - first) / (last - first));
            }
            for (int f = last + 1; f < loxTimes.Length; f++) {
                loxTimes[f] = flightEnd + (source[f] - source[last]);
            }
            return true;
        }

        /// <summary>
        /// Tests the first frame's world position, then sweeps a sphere of the given radius from
        /// frame to frame along the path LoxPoint gives. Any hit on the terrain layers fails the
        /// check.
        /// </summary>
        private bool CheckLoxPath(Vector3[] points, float radius) {
            Vector3 previous = LoxPoint(points, 0f);
            if (Physics.CheckSphere(previous, radius, LoxTerrain,
                    QueryTriggerInteraction.Ignore)) { return false; }
            for (int f = 1; f < points.Length; f++) {
                Vector3 point = LoxPoint(points, f);
                Vector3 move = point - previous;
                if (move.sqrMagnitude > 0f && Physics.SphereCast(previous, radius,
                        move.normalized, out RaycastHit hit, move.magnitude,
                        LoxTerrain, QueryTriggerInteraction.Ignore)) { return false; }
                previous = point;
            }
            return true;
        }

        /// <summary>
        /// Fractional frame index for the current t in the retimed times. Example: with times 0,
        /// 0.1, 0.2 and t 0.15 the search misses, its complement gives next 2, and the frame is
        /// 1.5. An exact hit returns its index, and times past the end clamp to the last frame.
        /// </summary>
        private float LoxFrame {
            get {
                int i = System.Array.BinarySearch(loxTimes, t);
                if (i >= 0) { return i; }
                int next = ~i;
                if (next >= loxTimes.Length) { return loxTimes.Length - 1; }
                int previous = next - 1;
                return previous + Mathf.InverseLerp(loxTimes[previous], loxTimes[next], t);
            }
        }

        /// <summary>
        /// World position of a fractional frame of points, either hips or heads. After landing the
        /// clip point is raised by the ground offset. During flight the clip's hip is replaced by
        /// the ballistic hip, straight across in x and z and parabolic in height, and the same
        /// correction moves the point, so heads ride the same arc.
        /// </summary>
        private Vector3 LoxPoint(Vector3[] points, float frame) {
            int previous = (int) frame;
            int next = Mathf.Min(previous + 1, points.Length - 1);
            Vector3 local = Vector3.Lerp(points[previous], points[next], frame - previous);
            int takeoff = loxClip.Takeoff;
            int landing = loxClip.Landing;
            if (frame >= landing) {
                local.y += loxGroundOffset;
            } else if (frame > takeoff) {
                float travel = (frame - takeoff) / (landing - takeoff);
                float time = loxFlightTime * travel;
                Vector3[] hips = loxClip.Hips;
                Vector3 sourceHip = Vector3.Lerp(hips[takeoff], hips[landing], travel);
                sourceHip.y = hips[takeoff].y + LoxVerticalImpulse * time -
                    0.5f * loxGravity * time * time;
                local += sourceHip - Vector3.Lerp(hips[previous], hips[next],
                    frame - previous);
            }
            return loxOrigin + saddleRot * local;
        }
        /// <summary>
        /// Undoes the last bone write only where a bone still holds exactly the rotation written
        /// here. A bone that changed since then was driven elsewhere, and its new value becomes the
        /// base to return to.
        /// </summary>
        private void RestoreLox() {
            for (int i = 0; i < loxBones.Length; i++) {
                Transform b = loxBones[i];
                if (!b) { continue; }
                // Restore only bones still holding the last write; otherwise take the new base.
                if (loxWritten && b.localRotation == loxLast[i]) {
                    b.localRotation = loxBase[i];
                } else {
                    loxBase[i] = b.localRotation;
                }
            }
            loxWritten = false;
        }

        /// <summary>
        /// Applies the lox clip. Bones turn toward their recorded rotations, ramping in over the
        /// first 0.16 s, and the visual shifts so the hips sit on the retimed path. Both effects
        /// fade out over the last 0.25 s.
        /// </summary>
        private void PoseLox() {
            float frame = LoxFrame;
            int first = (int) frame;
            int next = Mathf.Min(first + 1, loxClip.Times.Length - 1);
            float turn = Body.Smooth(0f, 0.16f, t);
            // Fade out over the last 0.25 s.
            float hold = Body.Smooth(GroundDuration - 0.25f, GroundDuration, t);
            float d = 1f - hold;

            Transform visual = body.visual;
            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;
            RestoreLox();

            Vector3 world = LoxPoint(loxClip.Hips, frame);
            // The shift applied to the visual this frame, scaled by the fade.
            Offset = (world - body.hips.position) * d;
            visual.position = visual.position + Offset;
            for (int i = 0; i < loxBones.Length; i++) {
                Transform b = loxBones[i];
                Quaternion modelSpace = Quaternion.Slerp(
                    loxClip.Rotations[first, i], loxClip.Rotations[next, i],
                    frame - first);
                // Recorded rotations are in the clip's model space, so only the saddle yaw is
                // applied to reach world space.
                Quaternion target = saddleRot * modelSpace;
                b.rotation = Quaternion.Slerp(b.rotation, target, turn * d);
                // Stored as a local rotation so RestoreLox can tell whether anything else has
                // touched the bone since.
                loxLast[i] = b.localRotation;
            }
            loxWritten = true;
        }

        private void Update() {
            if (!IsActive) { return; }
            float delta = Time.deltaTime;
            if (delta > 0f) {
                // Lox time runs in real seconds. Other routes run at the ClimbSpeed setting,
                // floored at 0.1, so a zero or negative setting still ends the clip. Example:
                // setting 2 finishes a 3.33 s no-clip route in about 1.7 s.
                t += delta * (loxReady ? 1f : Mathf.Max(0.1f, MotionSettings.ClimbSpeed.Value));
            }

            // Stop when the clip ends or the rider is interrupted.
            if (t >= (groundReady ? GroundDuration : End) || player.IsAttached() ||
                player.IsDead() ||
                (loxReady && (!mountChar || mountChar.IsDead() ||
                    player.InWater() || player.IsStaggering()))) {
                Finish();
                return;
            }
            // While a route runs, the root is pinned at the landing every frame and the poses move
            // only the visual.
            if (groundReady) {
                // Hold the player at the landing point.
                transform.position = groundW;
                Rigidbody rb = fBody(player);
                if (rb) { rb.linearVelocity = Vector3.zero; }
                // Keep the mount's AI held.
                if (freeze != null) { freeze.Keep(); }
            }
            // body.PoseInUpdate decides whether posing happens here or in LateUpdate.
            if (body.PoseInUpdate) { Pose(); }
        }

        // Pose here when not posing in Update.
        private void LateUpdate() {
            if (IsActive && !body.PoseInUpdate) { Pose(); }
        }

        /// <summary>
        /// Acts only while active, so repeated calls do nothing. Bones written by the lox clip are
        /// restored before the rig is given back and unclaimed.
        /// </summary>
        private void Finish() {
            if (!IsActive) { return; }
            if (loxReady) { RestoreLox(); }
            loxReady = false;
            t = -1f;
            groundReady = false;
            // Release the mount's AI.
            if (freeze != null) { freeze.GiveBack(); freeze = null; }
            Offset = Vector3.zero;
            body.GiveBack();
            body.Unclaim(this);
        }

        private void OnDisable() {
            Finish();
            // Finish returns early when inactive; release the mount anyway.
            if (freeze != null) { freeze.GiveBack(); freeze = null; }
        }

        /// <summary>
        /// Dispatches to the lox or ground pose. With neither prepared, it plays the short
        /// fallback, crouching and then standing up in place.
        /// </summary>
        private void Pose() {
            if (!body.Ready) { return; }
            if (loxReady) { PoseLox(); return; }
            if (groundReady) { GroundPose(); return; }
            Transform visual = body.visual;
            // d fades the pose in over 0.15 s and out from Standing to End. u moves from squat to
            // upright between Crouch and Standing.
            float d = Body.Smooth(0f, 0.15f, t) * (1f - Body.Smooth(Standing, End, t));
            float u = Body.Smooth(Crouch, Standing, t);

            for (int i = 0; i < 11; i++) {
                // Example: limbs 6 and 7 both take entry 3, and limb 10 takes entry 5.
                int z = i == 10 ? 5 : i / 2;
                dirs[i] = Vector3.Slerp(Squat[z].normalized, Upright[z].normalized, u);
            }
            Vector3 F = Vector3.Slerp(SquatTorso.normalized, Vector3.up, u);
            visual.localRotation = Quaternion.identity;
            visual.localPosition = Vector3.zero;
            body.RestoreBase();
            // The first hips reading, in a frame that does not move with the visual
            if (!measured && body.hips) {
                // Measured after RestoreBase, so it compares the seated hips with the rig's
                // unposed hips.
                seatedOffset = transform.InverseTransformVector(before - body.hips.position);
                measured = true;
            }
            // Up becomes F and forward becomes right × F, so the torso tilts only about the
            // player's x axis.
            visual.localRotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.LookRotation(Vector3.Cross(Vector3.right, F), F), d);
            body.Write(dirs, d, 0.8f);

            // Lowest foot height in the player's space after the write. At full weight,
            // standPelvis raises the visual by that much so the lower foot rests at the root's
            // height.
            float lowest = Mathf.Min(LocalPoint(body.segChild[6]).y, LocalPoint(body.segChild[7]).y);
            Vector3 standPelvis = new Vector3(0f, -lowest, 0f);
            // The hips start at the measured seated offset and reach standing height between 0.05
            // s and Crouch.
            Vector3 want = Vector3.Lerp(seatedOffset, standPelvis, Body.Smooth(0.05f, Crouch, t));
            // Keep this call's placement in Offset.
            Vector3 previous = visual.position;
            visual.position += transform.TransformVector(want * d);
            Offset = visual.position - previous;
            body.RecordWritten();
        }

        /// <summary>
        /// Position in the player's space, or the origin for a missing bone.
        /// </summary>
        private Vector3 LocalPoint(Transform b) {
            return b ? transform.InverseTransformPoint(b.position) : Vector3.zero;
        }

        /// <summary>
        /// Upward launch speed of the hips at takeoff, in m/s, for the retimed lox flight.
        /// </summary>
        private const float LoxVerticalImpulse = 0.67f;
        /// <summary>
        /// Loaded once per side and shared by every Dismounter.
        /// </summary>
        private static LoxClip rightLoxClip, leftLoxClip;
        private LoxClip loxClip;
        /// <summary>
        /// loxWritten tells RestoreLox whether loxLast holds a bone write made here.
        /// </summary>
        private bool loxReady, loxWritten;
        private Vector3 loxOrigin;
        private float loxGroundOffset, loxGravity, loxFlightTime;
        private float[] loxTimes;
        private Transform[] loxBones;
        private Quaternion[] loxBase, loxLast;
        /// <summary>
        /// Layers the lox checks treat as solid. LoxObstacles adds the character layers, which only
        /// the landing-volume test uses.
        /// </summary>
        private static readonly int LoxTerrain = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static readonly int LoxObstacles = LoxTerrain | LayerMask.GetMask(
            "character", "character_net", "character_noenv");
        /// <summary>
        /// Recorded lox dismount read from an embedded binary resource with little-endian fields.
        /// The layout is a header tag, then frame and bone counts, takeoff and landing frame
        /// indices, five contact points and byte-length-prefixed ASCII bone names. Each frame then
        /// holds a time, a hip point, a head point and one quaternion per bone.
        /// </summary>
        private sealed class LoxClip {
            internal readonly string[] Names;
            internal readonly float[] Times;
            internal readonly Vector3[] Hips, Heads, Contacts;
            internal readonly Quaternion[,] Rotations;
            internal readonly int Takeoff, Landing;

            internal LoxClip(string resourceName) {
                using (System.IO.Stream s = typeof(Dismounter).Assembly
                        .GetManifestResourceStream(resourceName))
                using (System.IO.BinaryReader r = new System.IO.BinaryReader(s)) {
                    // A wrong tag or a length mismatch throws InvalidDataException, which
                    // PrepareLox catches and logs.
                    if (r.ReadInt32() != 0x31584F4C) {
                        throw new System.IO.InvalidDataException("Invalid lox dismount resource.");
                    }
                    int frames = r.ReadInt32(), bones = r.ReadInt32();
                    Takeoff = r.ReadInt32(); Landing = r.ReadInt32();
                    Contacts = new Vector3[5];
                    for (int i = 0; i < Contacts.Length; i++) { Contacts[i] = ReadPoint(r); }
                    Names = new string[bones];
                    for (int i = 0; i < bones; i++) {
                        Names[i] = System.Text.Encoding.ASCII.GetString(
                            r.ReadBytes(r.ReadByte()));
                    }
                    Times = new float[frames];
                    Hips = new Vector3[frames];
                    Heads = new Vector3[frames];
                    Rotations = new Quaternion[frames, bones];
                    for (int f = 0; f < frames; f++) {
                        Times[f] = r.ReadSingle();
                        Hips[f] = ReadPoint(r);
                        Heads[f] = ReadPoint(r);
                        for (int b = 0; b < bones; b++) {
                            // Quaternions are stored as x, y, z, w and normalized on read.
                            Rotations[f, b] = new Quaternion(r.ReadSingle(), r.ReadSingle(),
                                r.ReadSingle(), r.ReadSingle()).normalized;
                        }
                    }
                    // The stream must end exactly after the last frame, so counts that disagree
                    // with the data size are rejected.
                    if (s.Position != s.Length) {
                        throw new System.IO.InvalidDataException(
                            "Invalid lox dismount resource length.");
                    }
                }
            }

            static Vector3 ReadPoint(System.IO.BinaryReader reader) {
                return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
        }
    }
}
