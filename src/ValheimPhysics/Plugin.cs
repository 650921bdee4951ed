/*
 * Loads a BepInEx plugin that binds every setting and then patches the game in separate feature
 * groups. Each group has a ready flag, and any failure turns that flag off for the session so the
 * group falls back to vanilla behavior. The boat group keeps a record for each character of the
 * ship deck it last touched. While that character is airborne, it keeps adding the ship's later
 * horizontal speed changes, fading them out after a set time. The camera group reuses that record
 * to follow the player's real position above a deck. Deck jumps are made deck-relative by taking
 * the deck velocity off the body before the game's Jump and giving it back afterwards.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimPhysics.Motion;

namespace ValheimPhysics
{
    [BepInPlugin("com.renritix.physics", "Physics", "1.1.4")]
    [BepInProcess("valheim.exe")]
    public sealed class PhysicsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Awake; Fail and every patch log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static so that Harmony patch classes, which have no plugin instance, can read the
        /// current settings.
        /// </summary>
        internal static ConfigEntry<bool> EnabledMod, PlayersOnly, ShipCameraFix, DeckGrip, DeckJump, SmoothStairClimb, StairFeet, MountFooting, CreatureDeckHold, CreatureStayAboard, ClaimAboard;
        internal static ConfigEntry<float> Strength, DeckGripLimit, MaxAirSeconds, FadeSeconds, MountSlideAngle, RampClearance;
        /// <summary>
        /// Each flag is set true just before its group patches, and Fail sets it back to false.
        /// Patches check their flag first, so a failed group stops acting while its patches stay
        /// installed.
        /// </summary>
        internal static bool BoatReady, StairReady, CameraReady, MountReady, ShipCreatureReady, MotionReady;
        private Harmony harmony;

        /// <summary>
        /// Plain boolean setting with no range.
        /// </summary>
        private ConfigEntry<bool> Bind(string section, string name, bool value, string description)
        {
            return Config.Bind(section, name, value, description);
        }

        /// <summary>
        /// Float setting whose ConfigDescription carries an AcceptableValueRange, so the config
        /// manager keeps values in [min, max].
        /// </summary>
        private ConfigEntry<float> Bind(
            string section,
            string name,
            float value,
            float min,
            float max,
            string description)
        {
            return Config.Bind(section, name, value, new ConfigDescription(
                description,
                new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Binds settings first so that every patch finds its ConfigEntry non-null, then starts
        /// each feature group inside its own try block. One group failing does not stop the later
        /// groups from starting.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            EnabledMod = Bind("General", "Enabled", true, "Enable corrections. No hotkeys or wall climbing.");
            PlayersOnly = Bind("General", "PlayersOnly", false, "Limit ship inertia correction to players.");
            ShipCameraFix = Bind("General", "ShipCameraFix", true,
                "Follow the player's actual position while jumping above a ship, instead of vanilla's lagging camera.");
            Strength = Bind("Tuning", "Strength", 1f, 0f, 1f,
                "Fraction of ship-frame velocity changes carried into airborne movement.");
            DeckGrip = Bind("Tuning", "DeckGrip", true,
                "Cap the idle deck spring of the ship owner. Players only; passengers keep vanilla repositioning.");
            DeckGripLimit = Bind("Tuning", "DeckGripLimit", 2f, 0.5f, 40f,
                "Maximum idle deck spring speed for the ship owner, in m/s. Vanilla pulls at 10 m/s per meter of offset.");
            DeckJump = Bind("Tuning", "DeckJump", true,
                "Jump relative to the deck, so ship speed, deck tilt and waves do not change jump height.");
            MaxAirSeconds = Bind("Tuning", "MaxAirSeconds", 3f, 0.5f, 3f,
                "Airborne carry duration before fading, in seconds.");
            FadeSeconds = Bind("Tuning", "FadeSeconds", 1f, 0f, 1f,
                "Airborne carry fade after MaxAirSeconds, in seconds.");
            SmoothStairClimb = Bind("Stairs", "SmoothStairClimb", true,
                "Cover supported vanilla ladders with an invisible walking ramp laid just over their tread noses, and hold the player still on it when idle.");
            StairFeet = Bind("Stairs", "StairFeet", true,
                "On the ramps, carry the character model along the line of the treads and step its feet from tread to tread. Visual only.");
            RampClearance = Bind("Stairs", "RampGap", 0.05f, 0.03f, 0.1f,
                "Gap between the invisible ramp and the tread noses, in meters. The body must not touch the noses: closer than 0.03 the character snags on them at low speed. The model and feet are placed on the real treads regardless of this value.");
            MountFooting = Bind("Mounts", "MountFooting", true,
                "Use configured slide threshold for ridden creatures.");
            MountSlideAngle = Bind("Mounts", "MountSlideAngle", 85f, 38f, 90f,
                "Ridden slide threshold. Gameplay setting, not a guarantee of collision or dismount safety on steep terrain. Vanilla is 45.");
            CreatureDeckHold = Bind("Ship creatures", "CreatureDeckHold", true,
                "Tamed creatures and mounts (ridden or not) standing still on a ship stay locked to their deck spot, also on the ship owner's machine. Vanilla only does this for passengers.");
            CreatureStayAboard = Bind("Ship creatures", "CreatureStayAboard", true,
                "Tamed creatures with no one to follow stop wandering while standing on a ship, and a 'stay' order moves along with the ship instead of pointing at a fixed spot in the sea.");
            MotionSettings.DiveEnabled = Bind("Diving", "HeadfirstDive", true,
                "Dive headfirst when a jump is going to land in deep water.");
            MotionSettings.MinHeight = Bind("Diving", "MinHeight", 2f, 0.5f, 20f,
                "Meters above the water needed for a jump to become a dive.");
            MotionSettings.MinDepth = Bind("Diving", "MinDepth", 2.2f, 0.5f, 10f,
                "Meters of water depth required along the whole entry path. Shallower water gives a normal jump.");
            MotionSettings.Step = Bind("Diving", "RunUpStep", true,
                "Take a short step before leaving the ground.");
            MotionSettings.ExtraSink = Bind("Diving", "ExtraSink", 0.6f, 0f, 2f,
                "Extra meters the body sinks when entering the water. Visual only.");
            MotionSettings.ClimbEnabled = Bind("Mount animations", "ClimbAnimation", true,
                "Climb into the saddle of the lox, askvin and moose with an animation instead of appearing seated. "
                + "Each mount has its own climb, mirrored by side.");
            MotionSettings.DismountEnabled = Bind("Mount animations", "DismountAnimation", true,
                "Animate getting off the saddle instead of appearing on foot.");
            MotionSettings.DismountToGround = Bind("Mount animations", "DismountToGround", true,
                "Climb down to the ground beside the mount. Off: stand up where the game places you (on the lox, on its back).");
            MotionSettings.HandsOnReins = Bind("Mount animations", "HandsOnReins", true,
                "While riding, the saddle reins run to the rider's hands. Visual only.");
            MotionSettings.ClimbSpeed = Bind("Mount animations", "ClimbSpeed", 1f, 0.5f, 3f,
                "Playback speed of the climb and dismount animations.");
            MotionSettings.HangSpeed = Bind("Mount animations", "HangSpeed", 2f, 1f, 4f,
                "Speed multiplier for the part of the standard climb where the rider hangs from the stirrup.");
            MotionSettings.MountSlow = Bind("Mount animations", "MountAnimSpeed", 0.3f, 0f, 1f,
                "While climbing or dismounting, the mount is held in place and its animation runs at this fraction of normal speed (0 = frozen).");
            ClaimAboard = Bind("Ship creatures", "ClaimAboard", true,
                "While you are aboard, your game takes over (network ownership) the tamed creatures standing on your ship that nobody rides, so these fixes also cover animals run by players without this mod. Creatures already run by another player with this mod are left alone.");
            harmony = new Harmony("com.renritix.physics");
            try
            {
                // Access.Init runs before any boat patch is installed, because every boat and
                // camera patch reads character fields through it. An exception here lands in this
                // catch and turns off the boat group.
                Access.Init();
                BoatReady = true;
                harmony.PatchAll(typeof(BoatPatch));
                harmony.PatchAll(typeof(BoatAirPatch));
                harmony.PatchAll(typeof(BoatJumpPatch));
            }
            catch (Exception ex) { Fail(ref BoatReady, "boat initialization", ex); }
            try
            {
                // Flag goes up before patching so that Fail can lower it again if PatchAll or
                // StairStride.Init throws.
                StairReady = true;
                harmony.PatchAll(typeof(StairTriggerPatch));
                harmony.PatchAll(typeof(StairPiecePatch));
                harmony.PatchAll(typeof(StairSlidePatch));
                harmony.PatchAll(typeof(StairHoldPatch));
                StairStride.Init();
                harmony.PatchAll(typeof(StairStrideIKPatch));
                harmony.PatchAll(typeof(StairStrideCameraPatch));
                harmony.PatchAll(typeof(StairStrideCollisionPatch));
            }
            catch (Exception ex) { Fail(ref StairReady, "stairs initialization", ex); }
            try
            {
                // CameraPatch calls Access.Body and BoatPatch.CameraOnDeck, so without the boat
                // group's Access fields it cannot work and is failed on purpose.
                if (!BoatReady) throw new InvalidOperationException("Character access unavailable");
                CameraPatch.Init();
                CameraReady = true;
                harmony.PatchAll(typeof(CameraPatch));
            }
            catch (Exception ex) { Fail(ref CameraReady, "camera initialization", ex); }
            try { MountReady = true; harmony.PatchAll(typeof(MountPatch)); }
            catch (Exception ex) { Fail(ref MountReady, "mount initialization", ex); }
            try
            {
                ShipCreatures.Init();
                ShipCreatureReady = true;
                harmony.PatchAll(typeof(CreatureDeckPatch));
                harmony.PatchAll(typeof(CreatureIdlePatch));
            }
            catch (Exception ex) { Fail(ref ShipCreatureReady, "ship creatures initialization", ex); }
            try
            {
                MotionReady = true;
                // The motion module installs its own patches on this shared Harmony instance, so
                // UnpatchSelf in OnDestroy removes them too.
                MotionModule.Init(harmony);
            }
            catch (Exception ex) { Fail(ref MotionReady, "animations initialization", ex); }
            // Changing any of these five settings throws away all runtime state, so no record
            // built under the old values outlives the change.
            EnabledMod.SettingChanged += Reset; PlayersOnly.SettingChanged += Reset;
            SmoothStairClimb.SettingChanged += Reset; RampClearance.SettingChanged += Reset; StairFeet.SettingChanged += Reset;
            Logger.LogInfo("Physics 1.1.0: boat=" + BoatReady + ", stairs=" + StairReady + ", camera=" + CameraReady + ", mount=" + MountReady + ", shipCreatures=" + ShipCreatureReady + ", animations=" + MotionReady);
        }

        /// <summary>
        /// Per-frame work. ShipCreatures.Tick is guarded: if it throws, its state is cleared and
        /// that group is disabled instead of throwing again every frame.
        /// </summary>
        private void Update()
        {
            if (StairReady)
            {
                LadderRamp.Tick();
            }
            if (ShipCreatureReady)
            {
                try { ShipCreatures.Tick(); }
                catch (Exception ex) { ShipCreatures.Clear(); Fail(ref ShipCreatureReady, "ship creatures", ex); }
            }
        }

        /// <summary>
        /// Stair foot placement runs on the physics step and is given the fixed step length. On
        /// failure it clears its state and disables the whole stairs group.
        /// </summary>
        private void FixedUpdate()
        {
            if (!StairReady)
            {
                return;
            }
            try { StairStride.Step(Time.fixedDeltaTime); }
            catch (Exception ex) { StairStride.Clear(); Fail(ref StairReady, "stair feet", ex); }
        }

        /// <summary>
        /// Signature matches the SettingChanged event handler. Also called directly with nulls from
        /// OnDestroy. Rebuilding or destroying each subsystem's stored state is enough; no patch is
        /// removed.
        /// </summary>
        private void Reset(object sender, EventArgs args)
        {
            BoatPatch.Clear();
            ShipCreatures.Clear();
            LadderRamp.DestroyAll();
            StairStride.Clear();
        }

        /// <summary>
        /// Null checks cover a plugin destroyed before Awake bound the settings.
        /// </summary>
        private void OnDestroy()
        {
            if (EnabledMod != null) EnabledMod.SettingChanged -= Reset;
            if (PlayersOnly != null) PlayersOnly.SettingChanged -= Reset;
            if (SmoothStairClimb != null) SmoothStairClimb.SettingChanged -= Reset;
            if (RampClearance != null) RampClearance.SettingChanged -= Reset;
            if (StairFeet != null) StairFeet.SettingChanged -= Reset;
            // Patches are removed before the state is reset, so no patch can rebuild state after
            // the Reset below.
            harmony?.UnpatchSelf();
            if (MotionReady) MotionModule.Shutdown();
            Reset(null, null);
        }

        /// <summary>
        /// Lowers the caller's ready flag by reference and logs the feature name with the exception
        /// type and message. The flag stays down for the rest of the session.
        /// </summary>
        internal static void Fail(ref bool ready, string feature, Exception ex)
        {
            ready = false;
            Log.LogError("Physics disabled " + feature + " for this session; vanilla fallback. "
                + ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>
        /// Reads a float setting through Safety.Bounded with a fallback and range. Callers pass the
        /// same default and range used when binding the setting.
        /// </summary>
        internal static float Value(ConfigEntry<float> setting, float fallback, float min, float max)
        {
            return Safety.Bounded(setting.Value, fallback, min, max);
        }

        /// <summary>
        /// A vector counts as finite only if all three components pass Safety.Finite.
        /// </summary>
        internal static bool Finite(Vector3 v)
        {
            return Safety.Finite(v.x) && Safety.Finite(v.y) && Safety.Finite(v.z);
        }
    }

    /// <summary>
    /// Holds delegates for private Character members, looked up by name once in Init. Reads and
    /// writes through the field refs go straight to the character's own fields.
    /// </summary>
    internal static class Access
    {
        /// <summary>
        /// Body is the character's own rigidbody. AttachBody is the rigidbody the game last
        /// attached the character to, compared with the deck body in GripDeck.
        /// </summary>
        internal static AccessTools.FieldRef<Character, Rigidbody> Body, AttachBody;
        internal static AccessTools.FieldRef<Character, ZNetView> View;
        internal static AccessTools.FieldRef<Character, Vector3> AttachPos;
        internal static AccessTools.FieldRef<Character, float> GroundTouch, GroundTimer;
        internal static Func<Character, bool> SwimDepth;

        internal static void Init()
        {
            Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
            AttachBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastAttachBody");
            View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
            AttachPos = AccessTools.FieldRefAccess<Character, Vector3>("m_lastAttachPos");
            GroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
            GroundTimer = AccessTools.FieldRefAccess<Character, float>("m_groundForceTimer");
            SwimDepth = AccessTools.MethodDelegate<Func<Character, bool>>(
                AccessTools.Method(typeof(Character), "InLiquidSwimDepth"));
        }

        /// <summary>
        /// Rejects characters the mod must not move: dead, teleporting, attached, swimming or at
        /// swim depth, debug flying or in the intro. It also rejects all characters while the mod
        /// is disabled.
        /// </summary>
        internal static bool Valid(Character c)
        {
            if (!c || !PhysicsPlugin.EnabledMod.Value || c.IsDead() || c.IsTeleporting() || c.IsAttached() ||
                c.IsSwimming() || SwimDepth(c) || c.IsDebugFlying() || c.InIntro()) return false;
            ZNetView view = View(c);
            // Only the machine that owns the character's network view changes its velocity, and
            // only when its rigidbody exists and is not kinematic.
            return view && view.IsValid() && view.IsOwner() && Body(c) && !Body(c).isKinematic;
        }
    }

    /// <summary>
    /// Per-character record of the last deck contact, filled by BoatPatch.Prefix and read by the
    /// airborne carry and the camera.
    /// </summary>
    internal sealed class DeckState
    {
        internal Ship Ship;
        internal Rigidbody Body;
        internal Collider Deck;
        internal ZNetView ShipView;
        /// <summary>
        /// Ship's network owner at contact time, or 0 if its view was invalid. GetAirState drops
        /// the record once the current owner differs.
        /// </summary>
        internal long Owner;
        /// <summary>
        /// Horizontal ship point velocity from the latest sample. CarryAirborne adds the change
        /// since this sample to the body.
        /// </summary>
        internal Vector3 FrameVelocity;
        /// <summary>
        /// Horizontal velocity the character carries from the ship. It starts as the frame velocity
        /// at contact and grows with each push applied in the air.
        /// </summary>
        internal Vector3 CarriedVelocity;
        /// <summary>
        /// Contact position in the ship body's local space, turned back into world space to track
        /// that deck spot as the ship moves.
        /// </summary>
        internal Vector3 LocalPoint;
        /// <summary>
        /// Time.time of the last recorded contact. Elapsed time from here drives the fade.
        /// </summary>
        internal float ContactTime;
    }

    /// <summary>
    /// The deck velocity BoatJumpPatch took off the body before Jump, given back after it.
    /// </summary>
    internal struct JumpFrame
    {
        internal Rigidbody Body;
        internal Vector3 Velocity;
    }

    /// <summary>
    /// Patches the game's ground force step. The prefix records deck contact and can shorten the
    /// idle deck spring; the postfix adds the carried ship velocity while airborne.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyGroundForce")]
    internal static class BoatPatch
    {
        /// <summary>
        /// Weak table, so records do not keep destroyed characters alive. Clear replaces it rather
        /// than emptying it.
        /// </summary>
        private static ConditionalWeakTable<Character, DeckState> states = new ConditionalWeakTable<Character, DeckState>();
        /// <summary>
        /// Shared hit buffer for OverDeck; a ray hitting more than 32 colliders only reports the
        /// first 32.
        /// </summary>
        private static readonly RaycastHit[] deckHits = new RaycastHit[32];
        /// <summary>
        /// Limit in meters on the deck-spring offset GripDeck will adjust, and on the vertical deck
        /// speed used for jumps.
        /// </summary>
        private const float MaxDeckHeave = 4f;

        internal static void Clear() { states = new ConditionalWeakTable<Character, DeckState>(); }

        /// <summary>
        /// Cheap first filter: players always pass, and other characters only while inside a ship
        /// volume. When a non-player fails, its record is dropped here.
        /// </summary>
        internal static bool Nearby(Character c)
        {
            if (!c) return false;
            if (c.IsPlayer() || c.InNumShipVolumes > 0) return true;
            states.Remove(c);
            return false;
        }

        /// <summary>
        /// Valid character, not knocked back, and a player when PlayersOnly is on.
        /// </summary>
        internal static bool Eligible(Character c)
        {
            return Access.Valid(c) && (!PhysicsPlugin.PlayersOnly.Value || c.IsPlayer()) && !c.IsKnockedBack();
        }

        /// <summary>
        /// Refreshes the deck record only while the character is on the ground on the ship it
        /// stands on. Airborne calls return early and keep the record for the carry.
        /// </summary>
        static void Prefix(Character __instance, Vector3 targetVel)
        {
            if (!PhysicsPlugin.BoatReady || !Nearby(__instance)) return;
            try
            {
                if (!Eligible(__instance)) { states.Remove(__instance); return; }
                Ship ship = __instance.GetStandingOnShip();
                if (!__instance.IsOnGround()) return;
                if (!ship) { states.Remove(__instance); return; }
                // Returns without refreshing unless the ground-touch field is at most 0.001, so
                // the record keeps the values it already holds.
                if (Access.GroundTouch(__instance) > 0.001f) return;
                Collider deck = __instance.GetLastGroundCollider();
                Rigidbody body = deck ? deck.attachedRigidbody : null;
                // The collider under the feet must belong to the same ship's rigidbody; otherwise
                // the contact is not with this deck and the record goes.
                if (!body || body.GetComponent<Ship>() != ship) { states.Remove(__instance); return; }
                Vector3 position = __instance.transform.position;
                Vector3 frame = body.GetPointVelocity(position); frame.y = 0f;
                // A horizontal deck speed above 20 m/s, or any non-finite value, is rejected and
                // discards the record.
                if (!PhysicsPlugin.Finite(frame) || frame.magnitude > 20f || !PhysicsPlugin.Finite(position)) { states.Remove(__instance); return; }
                DeckState state = states.GetOrCreateValue(__instance);
                state.Ship = ship; state.Body = body; state.Deck = deck;
                state.FrameVelocity = frame; state.CarriedVelocity = frame;
                // Store the spot in ship-local space so it moves with the hull, letting later code
                // find the same deck point even after the ship has turned or moved.
                state.LocalPoint = body.transform.InverseTransformPoint(position);
                state.ContactTime = Time.time; state.ShipView = ship.GetComponent<ZNetView>();
                state.Owner = state.ShipView && state.ShipView.IsValid() ? state.ShipView.GetZDO().GetOwner() : 0;
                GripDeck(__instance, ship, body, targetVel);
            }
            catch (Exception ex) { Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.BoatReady, "boat", ex); }
        }

        /// <summary>
        /// Shortens the idle deck spring for a standing player on the ship this machine owns. It
        /// moves the stored attach point closer to the body, so the game's spring sees a smaller
        /// offset and pulls less hard.
        /// </summary>
        private static void GripDeck(Character c, Ship ship, Rigidbody body, Vector3 targetVel)
        {
            if (!PhysicsPlugin.DeckGrip.Value || !c.IsPlayer() || targetVel.magnitude > 0.01f ||
                Access.AttachBody(c) != body || !ship.IsOwner()) return;
            Rigidbody rb = Access.Body(c);
            Vector3 anchor = body.transform.TransformPoint(Access.AttachPos(c));
            Vector3 pull = anchor - rb.position;
            // A gap of MaxDeckHeave meters or more, or a non-finite one, is left to vanilla.
            if (!PhysicsPlugin.Finite(pull) || pull.magnitude >= MaxDeckHeave) return;
            pull.y = 0f;
            // Only the horizontal gap is scaled. If GripScale returns 0.25 for a 1 m gap, the new
            // attach point sits 0.25 m from the body toward the old one.
            float scale = Safety.GripScale(pull.magnitude, PhysicsPlugin.Value(PhysicsPlugin.DeckGripLimit, 2f, 0.5f, 40f));
            if (scale >= 1f) return;
            // Height stays at the old anchor, so only the sideways pull is reduced.
            Vector3 desired = rb.position + pull * scale; desired.y = anchor.y;
            Access.AttachPos(c) = body.transform.InverseTransformPoint(desired);
        }

        /// <summary>
        /// Adds the carried ship velocity, scaled by the fade, to the velocity the game just
        /// computed. This happens only while airborne and while the ground force timer is not
        /// positive.
        /// </summary>
        static void Postfix(Character __instance, ref Vector3 vel)
        {
            if (!PhysicsPlugin.BoatReady || !Nearby(__instance)) return;
            try
            {
                DeckState state; float fade;
                if (GetAirState(__instance, out state, out fade) && !__instance.IsOnGround() &&
                    !(Access.GroundTimer(__instance) > 0f))
                {
                    Vector3 next = vel + state.CarriedVelocity * fade;
                    if (PhysicsPlugin.Finite(next)) vel = next;
                }
            }
            catch (Exception ex) { Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.BoatReady, "boat", ex); }
        }

        /// <summary>
        /// Decides whether a stored record still applies and returns its fade. On each failed check
        /// the record is removed, so later calls find nothing.
        /// </summary>
        internal static bool GetAirState(Character c, out DeckState s, out float fade)
        {
            fade = 0f; s = null;
            if (!PhysicsPlugin.BoatReady || !Eligible(c)) { if (c) states.Remove(c); return false; }
            if (!states.TryGetValue(c, out s)) return false;
            float elapsed = Time.time - s.ContactTime;
            // Carrying stops once the ship's network owner differs from the one seen at contact.
            bool owner = s.ShipView && s.ShipView.IsValid() && s.ShipView.GetZDO().GetOwner() == s.Owner;
            // Total airborne time and fade length, each held to the ranges used when binding them.
            float total = PhysicsPlugin.Value(PhysicsPlugin.MaxAirSeconds, 3f, 0.5f, 3f);
            float grace = PhysicsPlugin.Value(PhysicsPlugin.FadeSeconds, 1f, 0f, 1f);
            Vector3 position = c.transform.position;
            if (!s.Ship || !s.Body || !s.Deck || !s.Deck.enabled || !owner || !PhysicsPlugin.Finite(position))
            { states.Remove(c); s = null; return false; }
            Vector3 anchor = s.Body.transform.TransformPoint(s.LocalPoint);
            // Safety.AirValid weighs the elapsed time, the time limits and the distance from the
            // remembered deck spot, and decides whether the record stays.
            if (!Safety.AirValid(elapsed, total, grace, Vector3.Distance(position, anchor)))
            { states.Remove(c); s = null; return false; }
            // Landing on another ship, or on ground that is not a ship, ends the record. Staying
            // on the same ship keeps it for the prefix to refresh.
            if (c.IsOnGround() && c.GetStandingOnShip() != s.Ship) { states.Remove(c); s = null; return false; }
            fade = Safety.Fade(elapsed, total, grace);
            // A fade of zero reports no state, so the postfix and the carry add nothing.
            return fade > 0f;
        }

        /// <summary>
        /// Runs after each UpdateWalking. It passes ship acceleration to an airborne character by
        /// adding the change in the deck spot's horizontal velocity since the last call.
        /// </summary>
        internal static void CarryAirborne(Character c)
        {
            if (!PhysicsPlugin.BoatReady || !Nearby(c)) return;
            try
            {
                DeckState s; float fade;
                if (!GetAirState(c, out s, out fade)) return;
                Vector3 anchor = s.Body.transform.TransformPoint(s.LocalPoint);
                // Sampled at the remembered deck spot, not at the character, so the speed is that
                // of the ship point it left.
                Vector3 current = s.Body.GetPointVelocity(anchor); current.y = 0f;
                if (!PhysicsPlugin.Finite(current) || current.magnitude > 20f)
                { states.Remove(c); return; }
                // FrameVelocity updates even when no push is applied below, so a skipped change is
                // never applied later.
                Vector3 delta = current - s.FrameVelocity; s.FrameVelocity = current;
                // A change over 5 m/s in one call is ignored, as is any change while the character
                // is not above this ship's deck.
                if (!c.IsOnGround() && !(Access.GroundTimer(c) > 0f) && PhysicsPlugin.Finite(delta) &&
                    !(delta.magnitude > 5f) && OverDeck(c, s))
                {
                    Rigidbody rb = Access.Body(c);
                    // Example: ship speed goes from 6 to 6.5 m/s with Strength 1 and fade 1. The
                    // push is 0.5 m/s, added to the body and to CarriedVelocity, which grows from
                    // 6 to 6.5.
                    Vector3 push = delta * (PhysicsPlugin.Value(PhysicsPlugin.Strength, 1f, 0f, 1f) * fade);
                    Vector3 nextVelocity = rb.linearVelocity + push, nextCarried = s.CarriedVelocity + push;
                    if (PhysicsPlugin.Finite(nextVelocity) && PhysicsPlugin.Finite(nextCarried))
                    {
                        rb.linearVelocity = nextVelocity;
                        s.CarriedVelocity = nextCarried;
                    }
                }
            }
            catch (Exception ex) { Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.BoatReady, "boat", ex); }
        }

        /// <summary>
        /// Casts a ray down from 0.3 m above the character's position for 8.3 m, about 8 m below
        /// the feet, ignoring triggers. Any hit on the ship body counts, whatever lies nearer.
        /// </summary>
        internal static bool OverDeck(Character c, DeckState s)
        {
            int count = Physics.RaycastNonAlloc(
                new Ray(c.transform.position + Vector3.up * 0.3f, Vector3.down),
                deckHits, 8.3f, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < deckHits.Length; i++)
            {
                Collider collider = deckHits[i].collider;
                if (collider && collider.attachedRigidbody == s.Body) return true;
            }
            return false;
        }

        /// <summary>
        /// The camera follows only while an air record is live and the player is still above that
        /// deck.
        /// </summary>
        internal static bool CameraOnDeck(Player p, out DeckState s)
        {
            float fade;
            return GetAirState(p, out s, out fade) && OverDeck(p, s);
        }

        /// <summary>
        /// Gets the deck velocity to remove before a jump, vertical part included. It fails unless
        /// the character is on the ground of the ship whose body it stands on. It also fails while
        /// attacking, unless forced, and while the ground timer is positive.
        /// </summary>
        internal static bool DeckJumpFrame(Character c, bool force, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (!Nearby(c) || !Eligible(c) || !c.IsOnGround() || (!force && c.InAttack()) || Access.GroundTimer(c) > 0f) return false;
            Ship ship = c.GetStandingOnShip();
            Collider deck = c.GetLastGroundCollider();
            Rigidbody body = deck ? deck.attachedRigidbody : null;
            if (!ship || !body || body.GetComponent<Ship>() != ship) return false;
            Vector3 position = c.transform.position;
            // Full point velocity at the feet, including the ship's vertical heave and roll at
            // that spot.
            Vector3 frame = body.GetPointVelocity(position);
            if (!PhysicsPlugin.Finite(position) || !PhysicsPlugin.Finite(frame) ||
                new Vector3(frame.x, 0f, frame.z).magnitude > 20f) return false;
            // Vertical part held to ±4 m/s, so a heave spike cannot cancel or add a large share of
            // the jump.
            frame.y = Mathf.Clamp(frame.y, -MaxDeckHeave, MaxDeckHeave);
            velocity = frame;
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class BoatAirPatch
    {
        static void Postfix(Character __instance) { BoatPatch.CarryAirborne(__instance); }
    }

    /// <summary>
    /// Makes jump height independent of deck motion by running the game's Jump in the deck's frame
    /// of reference.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class BoatJumpPatch
    {
        /// <summary>
        /// Example: the deck rises at 1.5 m/s and the body moves with it. Removing 1.5 m/s leaves
        /// the body at rest relative to the deck, so the jump acts as on still ground. The deck
        /// velocity is kept in __state to give back later.
        /// </summary>
        static void Prefix(Character __instance, bool force, out JumpFrame __state)
        {
            __state = default(JumpFrame);
            if (!PhysicsPlugin.BoatReady || !PhysicsPlugin.DeckJump.Value) return;
            try
            {
                Vector3 frame;
                if (BoatPatch.DeckJumpFrame(__instance, force, out frame))
                {
                    Rigidbody rb = Access.Body(__instance);
                    rb.linearVelocity -= frame;
                    __state.Body = rb;
                    __state.Velocity = frame;
                }
            }
            catch (Exception ex)
            {
                BoatPatch.Clear();
                PhysicsPlugin.Fail(ref PhysicsPlugin.BoatReady, "boat", ex);
            }
        }

        /// <summary>
        /// Runs after Jump, whether or not it throws, and adds back the removed deck velocity. It
        /// has no ready-flag check, so a velocity taken away is always restored.
        /// </summary>
        static void Finalizer(JumpFrame __state)
        {
            if (!__state.Body) return;
            try { __state.Body.linearVelocity += __state.Velocity; }
            catch (Exception ex) { PhysicsPlugin.Fail(ref PhysicsPlugin.BoatReady, "boat", ex); }
        }
    }

    /// <summary>
    /// Patches the camera's base offset update so that, while the player is airborne above a ship,
    /// the camera tracks the body instead of the camera's own stored player position and velocity.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateBaseOffset")]
    internal static class CameraPatch
    {
        private static AccessTools.FieldRef<GameCamera, Vector3> pos, vel;

        /// <summary>
        /// Called before CameraReady is raised, so the postfix never runs with unset field refs.
        /// </summary>
        internal static void Init()
        {
            pos = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerPos");
            vel = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerVel");
        }

        static void Postfix(GameCamera __instance, Player player)
        {
            if (!PhysicsPlugin.CameraReady || !PhysicsPlugin.ShipCameraFix.Value) return;
            try
            {
                DeckState state;
                // Applies only when the player is not standing on a ship but still has a live air
                // record above that deck.
                if (player && !player.GetStandingOnShip() && BoatPatch.CameraOnDeck(player, out state))
                {
                    Vector3 position = player.transform.position, velocity = Access.Body(player).linearVelocity;
                    if (PhysicsPlugin.Finite(position) && PhysicsPlugin.Finite(velocity))
                    {
                        // Both stored values are replaced with the rigidbody's actual position and
                        // velocity, and only when they are finite.
                        pos(__instance) = position;
                        vel(__instance) = velocity;
                    }
                }
            }
            catch (Exception ex) { PhysicsPlugin.Fail(ref PhysicsPlugin.CameraReady, "camera", ex); }
        }
    }
}
