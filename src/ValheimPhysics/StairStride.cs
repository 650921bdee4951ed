/*
 * Lifts a player's feet onto stair treads during Unity foot IK and lowers the hips to match. The
 * OnAnimatorIK prefix calls BeforeIK. On contact with a ramp collider, BeforeIK creates a Stride
 * record for that animation event, tracks the player's speed, gathers the tread chain, and decides
 * whether climbing is interrupted. If it is not, Walk finds the tread under each foot, sets the
 * hip target and computes each foot's target position. The postfix calls AfterIK, which writes
 * those positions and flattened rotations into the animator, blended by weights. Step removes
 * stale records, Restore puts back the visual position and the animator update mode, and OffsetOf
 * passes the hip offset to the two camera patches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPhysics
{
  // Stair climbing by foot IK: each foot reads the support tread under it from the ramp's
  // tread chain and is lifted onto it. The hips settle onto the lowest planted foot
  // (Visual.localPosition), never above the body. Never while airborne.
  internal static class StairStride
  {
    const float MaxDown = 1f;
    /// <summary>
    /// The upper limit for the hip target in Walk, in metres.
    /// </summary>
    const float MaxUp = 0.2f;
    /// <summary>
    /// The ramp ray starts 0.6 m above the feet and is RampReach (1 m) long, so it reaches 0.4 m
    /// below them.
    /// </summary>
    const float RampProbe = 0.6f;
    const float RampReach = 1f;
    const float ContactGrace = 0.25f;         // ride out ramp lag
    const float Airborne = 0.45f;             // more drop than this and it is a leap
    const float AheadLimit = 0.72f;
    const float TreadRun = 0.66f;
    const float Stance = 0.11f;
    const float AnkleBack = 0.06f;
    const float TreadInset = 0.13f;
    const float TurnLimit = 55f;
    const float SideLimit = 0.25f;
    const float SwingMin = 0.14f;
    const float SwingMax = 0.45f;
    const float SwingArc = 0.16f;
    const float ShuffleArc = 0.05f;
    static AccessTools.FieldRef<CharacterAnimEvent, Character> characterOf;
    static AccessTools.FieldRef<CharacterAnimEvent, Animator> animatorOf;
    static int groundMask;
    static int rampMask;

    sealed class Foot
    {
      internal Vector3 Pos;
      internal float Lift;            // swing height while clear of a tread
      /// <summary>
      /// How strongly AfterIK applies Pos, eased between 0 and 1.
      /// </summary>
      internal float Weight;
      /// <summary>
      /// How planted the foot is, from 0 (raised to downMax or higher) to 1 (sole at the visual's
      /// origin height), eased at 10 per second.
      /// </summary>
      internal float Stance;
      internal bool HasTread;
      internal float TreadTop;        // height of the support tread under the heel
      /// <summary>
      /// How strongly AfterIK flattens the foot's rotation, eased between 0 and 1.
      /// </summary>
      internal float Level;
      internal float Shift;           // this stride's slide, metres along the slope
      internal float ShiftTarget;
      /// <summary>
      /// Set while the foot is pulled onto a higher tread; it relaxes the pull threshold from -0.4
      /// to -0.2 m.
      /// </summary>
      internal bool Pulled;
      internal Quaternion Rotation;
    }

    sealed class Stride
    {
      internal Character Character;
      internal Transform Visual;
      /// <summary>
      /// The visual's local position when tracking began; Restore puts it back.
      /// </summary>
      internal Vector3 Baseline;
      internal Animator Animator;
      internal AnimatorUpdateMode OldMode;
      /// <summary>
      /// The hips' current vertical offset from Baseline, in metres.
      /// </summary>
      internal float Offset;
      internal float OffsetVelocity;
      internal float Target;
      /// <summary>
      /// The last time the ramp ray hit; Active stays true for ContactGrace after it.
      /// </summary>
      internal float LastContact;
      /// <summary>
      /// The time of the last BeforeIK update. Step drops records not updated for 0.5 s.
      /// </summary>
      internal float LastTime;
      /// <summary>
      /// The overall blend for all foot IK, from 0 to 1.
      /// </summary>
      internal float Weight;
      internal float Velocity;
      internal float LastAlong;
      internal float NextChain;       // the tread chain is re-gathered only every second
      internal float FootHeight;      // IK foot offsets, stored by the Prefix
      internal float DownMax;
      internal float Speed;           // walking speed over the last half second
      /// <summary>
      /// A ring buffer of the last 16 positions and their times, used to estimate speed.
      /// </summary>
      internal readonly Vector3[] Trail = new Vector3[16];
      internal readonly float[] TrailTime = new float[16];
      internal int TrailNext;
      internal int TrailCount;
      /// <summary>
      /// True while the player stands still.
      /// </summary>
      internal bool Still;
      internal bool Active;
      internal bool HasAlong;
      internal bool Placed;
      // the ramp we climb and its treads
      internal readonly Foot Left = new Foot();
      internal readonly Foot Right = new Foot();
      internal RampData Ramp;
      internal List<Tread> Chain;
      internal float LineDrop;
    }

    /// <summary>
    /// Keyed by animation event, so each animated character has at most one record.
    /// </summary>
    static readonly Dictionary<CharacterAnimEvent, Stride> strides = new Dictionary<CharacterAnimEvent, Stride>();
    /// <summary>
    /// Collects finished keys so they can be removed after the loop, since removing entries while
    /// enumerating the dictionary throws.
    /// </summary>
    static readonly List<CharacterAnimEvent> finished = new List<CharacterAnimEvent>();
    /// <summary>
    /// Overlap buffer for Chain; ramp colliders beyond 16 are ignored.
    /// </summary>
    static readonly Collider[] nearby = new Collider[16];

    internal static void Init()
    {
      characterOf = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
      animatorOf = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
      groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      rampMask = LayerMask.GetMask("blocker");
    }

    internal static void Clear()
    {
      foreach (KeyValuePair<CharacterAnimEvent, Stride> kvp in strides) Restore(kvp.Value);
      strides.Clear();
    }

    static void Restore(Stride s)
    {
      if (s.Visual) s.Visual.localPosition = s.Baseline;
      if (s.Animator) s.Animator.updateMode = s.OldMode;
    }

    internal static void Step(float dt)
    {
      if (strides.Count == 0) return;
      finished.Clear();
      float now = Time.time;
      foreach (KeyValuePair<CharacterAnimEvent, Stride> kvp in strides)
      {
        // A record ends when its animation event or visual is destroyed, when it has not been
        // updated for 0.5 s, or when the feature is turned off.
        if (!kvp.Key || !kvp.Value.Visual || now - kvp.Value.LastTime > 0.5f || !Enabled)
        {
          Restore(kvp.Value);
          finished.Add(kvp.Key);
        }
      }
      foreach (CharacterAnimEvent key in finished) strides.Remove(key);
    }

    internal static float OffsetOf(Character c)
    {
      // A linear search over the records; untracked characters get 0, so the camera patches leave
      // them unchanged.
      foreach (Stride s in strides.Values)
        if (ReferenceEquals(s.Character, c)) return s.Offset;
      return 0f;
    }

    static bool Enabled
    {
      get
      {
        return PhysicsPlugin.StairReady && PhysicsPlugin.EnabledMod.Value
          && PhysicsPlugin.SmoothStairClimb.Value && PhysicsPlugin.StairFeet.Value;
      }
    }

    internal static void BeforeIK(CharacterAnimEvent e)
    {
      if (!Enabled || !e || !e.m_footIK) return;
      Character ch = characterOf(e);
      Animator animator = animatorOf(e);
      // Only players are handled.
      if (!(ch is Player) || !animator) return;

      Vector3 position = ch.transform.position;
      float now = Time.time;
      RaycastHit hit;
      // Counts as touching only when a collider on the blocker layer that is a ramp and carries
      // RampData lies below the feet.
      bool touching = Physics.Raycast(position + Vector3.up * RampProbe, Vector3.down, out hit, RampReach,
        rampMask, QueryTriggerInteraction.Ignore) && LadderRamp.IsRampCollider(hit.collider);
      RampData ramp = touching ? hit.collider.GetComponent<RampData>() : null;
      touching = touching && ramp;

      Stride s;
      // A record is created only on ramp contact. LastTime is set to now, so the delta check below
      // ends the first call before Walk runs.
      if (!strides.TryGetValue(e, out s))
      {
        if (!touching) return;
        s = new Stride();
        s.Character = ch;
        s.Visual = e.transform;
        s.Baseline = e.transform.localPosition;
        s.Animator = animator;
        s.OldMode = animator.updateMode;
        s.LastContact = now;
        s.LastTime = now;
        animator.updateMode = AnimatorUpdateMode.Normal; // IK runs every frame
        strides[e] = s;
      }
      s.FootHeight = e.m_footOffset;
      s.DownMax = e.m_footDownMax;
      s.Trail[s.TrailNext] = position;
      s.TrailTime[s.TrailNext] = now;
      s.TrailNext = (s.TrailNext + 1) % 16;
      s.TrailCount = Mathf.Min(s.TrailCount + 1, 16);
      s.Speed = 0f;
      // Speed is the largest displacement divided by age over samples 0.2 to 0.6 s old; for
      // example, 0.3 m in 0.4 s gives 0.75 m/s. With no sample in that window, the speed is 0.
      for (int i = 0; i < s.TrailCount; i++)
      {
        float age = now - s.TrailTime[i];
        if (age >= 0.2f && age <= 0.6f) s.Speed = Mathf.Max(s.Speed, (position - s.Trail[i]).magnitude / age);
      }
      // Hysteresis: the player becomes still below 0.25 m/s and only stops being still above 0.5
      // m/s.
      s.Still = s.Still ? s.Speed < 0.5f : s.Speed < 0.25f;

      if (touching)
      {
        s.LastContact = now;
        // a different slope's piece: take its treads
        if (!ReferenceEquals(ramp, s.Ramp) || now >= s.NextChain)
        {
          s.Ramp = ramp;
          s.Chain = Chain(ramp, position, out s.LineDrop);
          s.NextChain = now + 1f;
        }
      }
      s.Active = now - s.LastContact <= ContactGrace && s.Ramp;

      float delta = now - s.LastTime;
      // A second call within the same frame makes no further update.
      if (delta <= 0f) return;
      s.LastTime = now;

      Collider supporter = ch.GetLastGroundCollider();
      bool onRamp = ch.IsOnGround() && LadderRamp.IsRampCollider(supporter);
      // Climbing is interrupted by losing ramp contact, being airborne, standing on a non-ramp
      // collider, the feet being more than 0.45 m above the ramp hit, dodging, sitting, being
      // attached, or being dead.
      bool broken = !s.Active || !ch.IsOnGround() || (!onRamp && supporter)
        || (touching && position.y - hit.point.y > Airborne)
        || ch.InDodge() || ch.IsSitting() || ch.IsAttached() || ch.IsDead();

      // Weight fades out in about 0.1 s (rate 10) and back in over about 0.17 s (rate 6).
      s.Weight = Mathf.MoveTowards(s.Weight, broken ? 0f : 1f, delta * (broken ? 10f : 6f));

      if (broken)
      {
        s.Target = 0f;
        s.Offset = Mathf.SmoothDamp(s.Offset, 0f, ref s.OffsetVelocity, 0.1f, 8f, delta);
        s.Visual.localPosition = s.Baseline + Vector3.up * s.Offset;
        s.Left.Lift = s.Right.Lift = 0f;
        s.Left.Weight = s.Right.Weight = 0f;
        s.Left.Shift = s.Right.Shift = 0f;
        // The record is dropped only after contact is lost, the weight has faded to 0 and the hips
        // are back within 2 mm.
        if (!s.Active && s.Weight <= 0f && Mathf.Abs(s.Offset) < 0.002f)
        {
          Restore(s);
          strides.Remove(e);
        }
        return;
      }

      Walk(s, animator, position, delta);
    }

    // The piece's own treads plus those of aligned neighbours within reach, sorted back to front.
    static List<Tread> Chain(RampData ramp, Vector3 position, out float lineDrop)
    {
      // Starts from a copy, so the ramp's own Treads list is not changed.
      List<Tread> chain = new List<Tread>(ramp.Treads);
      int count = Physics.OverlapSphereNonAlloc(position, 7f, nearby, rampMask, QueryTriggerInteraction.Ignore);
      for (int i = 0; i < count; i++)
      {
        RampData other = nearby[i].GetComponent<RampData>();
        // A neighbour must face the same way (a forward dot product of at least 0.995) and lie
        // within 0.3 of the ramp in Side.
        if (!other || ReferenceEquals(other, ramp) || Vector3.Dot(other.Forward, ramp.Forward) < 0.995f) continue;
        if (Mathf.Abs(other.Side - ramp.Side) > 0.3f) continue;
        if (Mathf.Abs(other.Intercept - ramp.Intercept) > 0.3f) continue; // another storey, not a landing
        foreach (Tread tread in other.Treads)
        {
          bool known = false;
          foreach (Tread have in chain)
            if (Mathf.Abs(have.Near - tread.Near) < 0.1f && Mathf.Abs(have.Top - tread.Top) < 0.1f) known = true;
          if (!known) chain.Add(tread);
        }
      }
      chain.Sort(delegate(Tread a, Tread b) { return a.Near.CompareTo(b.Near); });
      // the median drop of the treads below the ramp's line
      List<float> drops = new List<float>();
      foreach (Tread tread in chain) drops.Add(ramp.Slope * tread.Center + ramp.Intercept - tread.Top);
      drops.Sort();
      // For an even count this picks the upper middle value; for example, drops 0.1, 0.2, 0.3 and
      // 0.4 give 0.3.
      lineDrop = drops.Count > 0 ? drops[drops.Count / 2] : 0f;
      return chain;
    }

    static void Walk(Stride s, Animator animator, Vector3 position, float dt)
    {
      RampData ramp = s.Ramp;
      // With an empty chain, the feet and hips are not updated this frame.
      if (s.Chain.Count == 0) return;

      Transform visual = s.Visual;
      float footOffset = s.FootHeight;
      float downMax = s.DownMax;

      Sample(s, s.Left, animator, AvatarIKGoal.LeftFoot, visual, footOffset, downMax, dt);
      Sample(s, s.Right, animator, AvatarIKGoal.RightFoot, visual, footOffset, downMax, dt);

      float limit = float.MaxValue;
      bool found = false;
      foreach (Foot foot in new Foot[] { s.Left, s.Right })
      {
        if (!foot.HasTread || foot.Stance < 0.6f) continue;
        // The tread height minus the foot height without the current hip offset. For example,
        // tread top 1.0, foot offset 0.1, foot y 1.3 and offset -0.05 give 1.1 - 1.35 = -0.25.
        limit = Mathf.Min(limit, foot.TreadTop + footOffset - (foot.Pos.y - s.Offset));
        found = true;
      }
      // Only feet with a Stance of at least 0.6 count, and the lower limit wins. The target is at
      // most 0 and no lower than -0.4 m (still) or -0.75 m (moving); without a planted foot, the
      // target keeps its last value.
      if (found) s.Target = Mathf.Clamp(Mathf.Min(limit, 0f), s.Still ? -0.4f : -0.75f, MaxUp);

      float before = s.Offset;
      // the hips ease toward their target
      s.Offset = Mathf.SmoothDamp(s.Offset, s.Target, ref s.OffsetVelocity, 0.1f, 8f, dt);
      s.Visual.localPosition = s.Baseline + Vector3.up * s.Offset;
      // This frame's hip movement is passed to Lift so that the foot heights follow the body.
      float drop = s.Offset - before;

      Lift(s.Left, footOffset, drop, dt, ramp.Forward);
      Lift(s.Right, footOffset, drop, dt, ramp.Forward);
    }

    static void Sample(Stride s, Foot foot, Animator animator, AvatarIKGoal goal,
      Transform visual, float footOffset, float downMax, float dt)
    {
      foot.Pos = animator.GetIKPosition(goal);
      foot.Rotation = animator.GetIKRotation(goal);
      float sole = visual.InverseTransformPoint(foot.Pos - visual.up * footOffset).y;
      // For example, with downMax 0.5 a sole 0.1 m up gives 0.8. A downMax of 0 or less makes the
      // foot count as unplanted.
      float weight = downMax > 0f ? 1f - Mathf.Clamp01(sole / downMax) : 0f;
      foot.Stance = Mathf.MoveTowards(foot.Stance, weight, dt * 10f);

      RampData ramp = s.Ramp;
      float along = Vector3.Dot(foot.Pos, ramp.Forward);
      float side = Vector3.Dot(foot.Pos, ramp.Right);
      // the foot's extent along the slope depends on which way it faces
      float facing = Vector3.Dot(foot.Rotation * Vector3.forward, ramp.Forward);
      // The footprint along the slope: facing up-slope spans from -0.08 to +0.22 m, facing
      // down-slope from -0.22 to +0.08 m, and facing sideways ±0.08 m.
      float rear = along + (facing >= 0f ? -0.08f : -0.22f) * Mathf.Abs(facing) - 0.08f * (1f - Mathf.Abs(facing));
      float front = along + (facing >= 0f ? 0.22f : 0.08f) * Mathf.Abs(facing) + 0.08f * (1f - Mathf.Abs(facing));

      float top = float.MinValue;
      // Keeps the highest tread that overlaps the footprint along the slope, lies within its
      // half-width plus 0.1 m sideways, and is at most 0.45 m above the foot.
      foreach (Tread candidate in s.Chain)
      {
        if (front < candidate.Near || rear > candidate.Far) continue;
        if (Mathf.Abs(side - candidate.Side) > candidate.Half + 0.1f) continue;
        if (candidate.Top > foot.Pos.y + 0.45f) continue; // beyond reach
        if (candidate.Top <= top) continue;
        top = candidate.Top;
      }

      // Where the floor under the foot reads higher than the tread, the tread is covered.
      if (top > float.MinValue)
      {
        RaycastHit above;
        // Casts from 1 m above the foot for 2 m on the ground layers; a floor more than 3 cm above
        // the tread drops it.
        if (Physics.Raycast(new Vector3(foot.Pos.x, foot.Pos.y + 1f, foot.Pos.z), Vector3.down,
          out above, 2f, groundMask, QueryTriggerInteraction.Ignore) && above.point.y > top + 0.03f)
          top = float.MinValue;
      }
      // Standing still with the hips well below the tread: pull the foot onto a higher tread nearby.
      foot.ShiftTarget = 0f;
      float footHeight = top + footOffset - (foot.Pos.y - s.Offset);
      bool pull = top > float.MinValue && s.Still && footHeight < (foot.Pulled ? -0.2f : -0.4f);
      foot.Pulled = false;
      if (pull)
      {
        float planted = float.MinValue;
        float strideShift = 0f;
        foreach (Tread candidate in s.Chain)
        {
          if (candidate.Top <= top || candidate.Top > foot.Pos.y + 0.45f) continue;
          if (Mathf.Abs(side - candidate.Side) > candidate.Half + 0.1f) continue;
          // The target is a point 0.1 m inside the candidate's along-slope range, and the foot may
          // move at most 0.3 m. For example, with along at 2.0 and Near at 2.2, onto is 2.3 and
          // the stride of 0.3 passes, while a Near of 2.25 would be rejected.
          float onto = along < candidate.Near ? candidate.Near + 0.1f
            : along > candidate.Far ? candidate.Far - 0.1f : along;
          float stride = onto - along;
          if (Mathf.Abs(stride) > 0.3f) continue;
          if (candidate.Top > planted)
          {
            planted = candidate.Top;
            strideShift = stride;
          }
        }
        if (planted > float.MinValue)
        {
          top = planted;
          foot.ShiftTarget = strideShift;
          foot.Pulled = true;
        }
      }

      foot.HasTread = top > float.MinValue;
      foot.TreadTop = top;
    }

    static void Lift(Foot foot, float footOffset, float bodyShift, float dt, Vector3 forward)
    {
      // Shift eases at 1.5 m/s and moves the foot along the ramp's forward direction.
      foot.Shift = Mathf.MoveTowards(foot.Shift, foot.ShiftTarget, dt * 1.5f);
      foot.Pos += forward * foot.Shift;
      float bodyHeight = foot.Pos.y + bodyShift;
      // How far the foot must rise for its sole to reach the tread; this is never negative, so
      // feet are only lifted.
      float rise = foot.HasTread ? Mathf.Max(0f, foot.TreadTop + footOffset - bodyHeight) : 0f;
      // The lift rises at 12 m/s and settles at 6 m/s.
      foot.Lift = Mathf.MoveTowards(foot.Lift, rise, dt * (rise > foot.Lift ? 12f : 6f));
      foot.Pos.y = bodyHeight + foot.Lift;

      foot.Weight = Mathf.MoveTowards(foot.Weight,
        foot.Lift > 0.005f || Mathf.Abs(foot.Shift) > 0.005f ? 1f : 0f, dt * 10f);
      // The foot is flattened only when it is planted on a tread whose top is no more than 3 cm
      // below the foot.
      foot.Level = Mathf.MoveTowards(foot.Level,
        foot.HasTread && foot.Stance >= 0.5f && foot.TreadTop + footOffset >= bodyHeight - 0.03f ? 1f : 0f, dt * 8f);
    }

    internal static void AfterIK(CharacterAnimEvent e)
    {
      Stride s;
      if (!Enabled || !e || !strides.TryGetValue(e, out s) || s.Weight <= 0f) return;
      Animator animator = animatorOf(e);
      if (!animator) return;
      Apply(animator, AvatarIKGoal.LeftFoot, s.Left, s.Weight);
      Apply(animator, AvatarIKGoal.RightFoot, s.Right, s.Weight);
    }

    static void Apply(Animator animator, AvatarIKGoal goal, Foot foot, float weight)
    {
      float blend = foot.Weight * weight;
      if (blend > 0f)
      {
        // Max keeps any higher weight already on this goal, so the game's own IK weight is never
        // lowered.
        animator.SetIKPositionWeight(goal, Mathf.Max(animator.GetIKPositionWeight(goal), blend));
        animator.SetIKPosition(goal, foot.Pos);
      }
      float stand = foot.Level * weight;
      if (stand > 0f)
      {
        // Keeps only the yaw. When the forward direction is near vertical, the projection is
        // almost zero and LookRotation would have no direction, so the step is skipped.
        Vector3 flat = Vector3.ProjectOnPlane(foot.Rotation * Vector3.forward, Vector3.up);
        if (flat.sqrMagnitude > 1e-3f)
        {
          animator.SetIKRotationWeight(goal, Mathf.Max(animator.GetIKRotationWeight(goal), stand));
          animator.SetIKRotation(goal, Quaternion.Slerp(foot.Rotation, Quaternion.LookRotation(flat, Vector3.up), stand));
        }
      }
    }
  }

  [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorIK")]
  internal static class StairStrideIKPatch
  {
    static void Prefix(CharacterAnimEvent __instance)
    {
      if (!PhysicsPlugin.StairReady) return;
      // Runs before the game's IK so that the foot offsets and IK goals are read first.
      try { StairStride.BeforeIK(__instance); }
      catch (Exception ex) { StairStride.Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stair feet", ex); }
    }

    static void Postfix(CharacterAnimEvent __instance)
    {
      if (!PhysicsPlugin.StairReady) return;
      try { StairStride.AfterIK(__instance); }
      catch (Exception ex) { StairStride.Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stair feet", ex); }
    }
  }

  [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
  internal static class StairStrideCameraPatch
  {
    // The aim raycast starts at the camera base: follow the eye down with the hips
    static void Postfix(Player player, ref Vector3 __result)
    {
      if (!PhysicsPlugin.StairReady || !player || player.InBed() || player.IsAttached() || player.IsSitting()) return;
      // With the hips 0.3 m down, an offset of -0.3 lowers the camera base by the same amount.
      try { __result.y += StairStride.OffsetOf(player); }
      catch (Exception ex) { StairStride.Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stair feet", ex); }
    }
  }

  [HarmonyPatch(typeof(GameCamera), "CollideRay2")]
  internal static class StairStrideCollisionPatch
  {
    // The camera collision ray also starts at the base: ground behind must not pull
    // the camera up over the body just because the hips are riding a stair.
    static void Prefix(ref Vector3 eyePos)
    {
      if (!PhysicsPlugin.StairReady) return;
      // The offset is subtracted here while it is added to the camera base; for example, an offset
      // of -0.3 raises eyePos by 0.3.
      try { eyePos.y -= StairStride.OffsetOf(Player.m_localPlayer); }
      catch (Exception ex) { StairStride.Clear(); PhysicsPlugin.Fail(ref PhysicsPlugin.StairReady, "stair feet", ex); }
    }
  }
}
