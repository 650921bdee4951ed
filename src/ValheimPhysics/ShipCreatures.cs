/*
 * Takes over and steadies tamed or ridden creatures that stand on the deck of the boat the local
 * player is in. Tick runs about every 1 to 1.5 seconds: for each kept creature on that deck, it
 * either refreshes this session's ID in the creature's networked record or claims ownership of it.
 * Once owned, the Harmony patches hold an idle creature at its attach point, stop its idle
 * wandering while it is in a ship volume, and move its patrol point along with it. Init must run
 * before any patch, because CreatureDeckPatch calls the GroundBody delegate that Init creates.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPhysics
{
  // Tamed creatures carried on a boat: taken over by the player aboard, held on deck
  // and kept from wandering off while idle.
  internal static class ShipCreatures
  {
    /// <summary>
    /// Seconds between patrol checks for each creature in FollowPatrol.
    /// </summary>
    const float PatrolFollowInterval = 1f;
    /// <summary>
    /// How far, in horizontal metres, the stored patrol point may trail the creature before
    /// FollowPatrol re-sets it.
    /// </summary>
    const float PatrolFollowDistance = 1f;
    internal static AccessTools.FieldRef<Character, Rigidbody> GroundBody;
    // The session of the player whose boat carries the creature, and a counter bumped on each take-over.
    const string AboardOwnerKey = "renritix.physics.aboardOwner";
    /// <summary>
    /// Tick adds one to this counter on every claim, starting from 0 when the counter is absent.
    /// </summary>
    const string AboardStampKey = "renritix.physics.aboardStamp";
    /// <summary>
    /// Maps each AI's instance ID to the Time.time of its last patrol check; only Clear removes
    /// entries.
    /// </summary>
    static readonly Dictionary<int, float> patrolUpdate = new Dictionary<int, float>();
    /// <summary>
    /// Shared hit buffer for OnDeck; any hits beyond 16 are dropped.
    /// </summary>
    static readonly RaycastHit[] deckHits = new RaycastHit[16];
    /// <summary>
    /// Tick does nothing until Time.time reaches this value.
    /// </summary>
    static float nextClaim;

    internal static void Init()
    {
      GroundBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");
      // IdleMovement is looked up here so a missing method throws at startup, since
      // CreatureIdlePatch depends on it.
      if (AccessTools.Method(typeof(BaseAI), "IdleMovement") == null)
        throw new System.MissingMethodException("BaseAI.IdleMovement");
    }

    internal static bool OnDeck(Character c, Ship ship)
    {
      Vector3 position = c.transform.position;
      // A NaN position would report a phantom deck.
      if (!PhysicsPlugin.Finite(position)) return false;
      // Casts 1.5 m down from 0.5 m above the feet, so the ray reaches 1 m below them; layer 2 is
      // excluded. The result is true if any hit collider's rigidbody carries this same Ship.
      int count = Physics.RaycastNonAlloc(new Ray(position + Vector3.up * 0.5f, Vector3.down), deckHits, 1.5f,
        ~(1 << 2), QueryTriggerInteraction.Ignore);
      for (int i = 0; i < count && i < deckHits.Length; i++)
      {
        Rigidbody body = deckHits[i].collider ? deckHits[i].collider.attachedRigidbody : null;
        if (body && ReferenceEquals(body.GetComponent<Ship>(), ship)) return true;
      }
      return false;
    }

    internal static void Clear()
    {
      patrolUpdate.Clear();
      nextClaim = 0f;
    }

    internal static void Tick()
    {
      if (Time.time < nextClaim) return;
      // The next check is scheduled before the settings are tested, so even a disabled feature
      // waits the random 1 to 1.5 s interval.
      nextClaim = Time.time + UnityEngine.Random.Range(1f, 1.5f);
      if (!PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.ClaimAboard.Value
        || !ZNet.instance || ZDOMan.instance == null) return;
      Player player = Player.m_localPlayer;
      if (!player || player.IsDead() || player.IsTeleporting()) return;
      Ship ship = Ship.GetLocalShip();
      if (!ship || !ship.IsPlayerInBoat(player)) return;
      // Each aboard record stores this session ID as the voucher value.
      long session = ZDOMan.GetSessionID();
      foreach (Character c in Character.GetAllCharacters())
      {
        // A ridden creature counts as kept but is skipped here.
        if (!Kept(c) || c.HaveRider() || !OnDeck(c, ship)) continue;
        ZNetView v = Access.View(c);
        ZDO zdo = v && v.IsValid() ? v.GetZDO() : null;
        if (zdo == null) continue;
        if (v.IsOwner())
        {
          // Refresh the voucher the far side of a hand-off judges on
          if (zdo.GetLong(AboardOwnerKey, 0L) != session) zdo.Set(AboardOwnerKey, session);
        }
        else
        {
          // A tame whose owner vouches for it is theirs to carry. Otherwise take it,
          // but never an alerted or attacking one; the next tick (1-1.5s) tries again.
          long remote = zdo.GetOwner();
          // When the current owner has written its own session ID, it is carrying the creature, so
          // it is left alone. An owner of 0 never matches, so an unowned creature is always taken.
          if (remote != 0 && zdo.GetLong(AboardOwnerKey, 0L) == remote) continue;
          BaseAI ai = c.GetBaseAI();
          if (c.InAttack() || (ai != null && ai.IsAlerted())) continue;
          v.ClaimOwnership();
          zdo.Set(AboardOwnerKey, session);
          zdo.Set(AboardStampKey, zdo.GetInt(AboardStampKey, 0) + 1);
        }
      }
    }

    internal static bool Kept(Character c)
    {
      // A creature counts as kept if it is alive, is not a player, and is either tamed or carrying
      // a rider.
      return c && !c.IsPlayer() && !c.IsDead() && (c.IsTamed() || c.HaveRider());
    }

    internal static bool Owned(Character c, out Rigidbody body)
    {
      body = Access.Body(c);
      ZNetView v = Access.View(c);
      // The body is output even when the result is false. True means the local peer owns the view
      // and the body is moved by physics, not kinematic.
      return v && v.IsValid() && v.IsOwner() && body && !body.isKinematic;
    }

    internal static void FollowPatrol(BaseAI ai, ZNetView view)
    {
      // the stored patrol point stays where the boat was: move it along with the creature
      ZDO zdo = view.GetZDO();
      if (zdo == null || !zdo.GetBool(ZDOVars.s_patrol, false)) return;
      int id = ai.GetInstanceID();
      float updated;
      if (patrolUpdate.TryGetValue(id, out updated) && Time.time - updated < PatrolFollowInterval) return;
      patrolUpdate[id] = Time.time;
      Vector3 position = ai.transform.position;
      // When no point is stored, the current position is used as the default, which reads as zero
      // distance and leaves the point unchanged.
      Vector3 stored = zdo.GetVec3(ZDOVars.s_patrolPoint, position);
      // Re-sets the patrol point once it is more than 1 m away horizontally or 2 m away
      // vertically.
      if (Utils.DistanceXZ(stored, position) > PatrolFollowDistance || Mathf.Abs(stored.y - position.y) > 2f)
        ai.SetPatrolPoint();
    }
  }

  // Hold an idle carried creature at its attach point on the deck.
  [HarmonyPatch(typeof(Character), "ApplyGroundForce")]
  internal static class CreatureDeckPatch
  {
    /// <summary>
    /// High priority runs this prefix ahead of normal-priority prefixes on ApplyGroundForce.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    static void Prefix(Character __instance, Vector3 targetVel)
    {
      if (!PhysicsPlugin.ShipCreatureReady || !PhysicsPlugin.EnabledMod.Value
        || !PhysicsPlugin.CreatureDeckHold.Value) return;
      try
      {
        Rigidbody body;
        // Any requested ground velocity above 0.01 means the creature is moving on its own, so it
        // is not held.
        if (!__instance || __instance.InNumShipVolumes <= 0 || targetVel.magnitude > 0.01f
          || !ShipCreatures.Kept(__instance) || !ShipCreatures.Owned(__instance, out body)) return;
        Ship ship = __instance.GetStandingOnShip();
        if (!ship || !ship.IsOwner()) return;
        Rigidbody ground = Access.AttachBody(__instance);
        // The creature is held only if the body it is attached to is the body it last stood on.
        if (!ground || ground != ShipCreatures.GroundBody(__instance)) return;
        // a NaN point would wreck the body
        Vector3 deck = ground.transform.TransformPoint(Access.AttachPos(__instance));
        Vector3 position = body.position;
        if (!PhysicsPlugin.Finite(deck) || !PhysicsPlugin.Finite(position)) return;
        // A point 4 m or more away is ignored rather than jumped to.
        if ((deck - position).magnitude >= 4f) return;
        // Only the horizontal position is snapped; the body keeps its own height.
        deck.y = position.y;
        body.position = deck;
      }
      catch (Exception ex)
      {
        // Fail receives ShipCreatureReady by reference, and both creature patches test that flag
        // first.
        PhysicsPlugin.Fail(ref PhysicsPlugin.ShipCreatureReady, "ship creatures", ex);
      }
    }
  }

  [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
  internal static class CreatureIdlePatch
  {
    static bool Prefix(BaseAI __instance, Character ___m_character, ZNetView ___m_nview)
    {
      if (!PhysicsPlugin.ShipCreatureReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.CreatureStayAboard.Value) return true;
      try
      {
        Character c = ___m_character;
        if (!c || c.InNumShipVolumes <= 0 || !c.IsTamed() || c.IsPlayer() || c.HaveRider()
          || c.IsSwimming() || c.IsFlying()) return true;
        // only the owner moves the body
        if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;
        // On solid ground that is not a ship, the normal idle movement runs. A creature in a ship
        // volume but not grounded is still held.
        if (c.IsOnGround() && !c.GetStandingOnShip()) return true;
        ShipCreatures.FollowPatrol(__instance, ___m_nview);
        __instance.StopMoving();
        // Returning false makes Harmony skip the original IdleMovement.
        return false;
      }
      catch (Exception ex)
      {
        PhysicsPlugin.Fail(ref PhysicsPlugin.ShipCreatureReady, "ship creatures", ex);
        // After an error, returning true lets the original method run.
        return true;
      }
    }
  }

  [HarmonyPatch(typeof(Character), "GetSlideAngle")]
  internal static class MountPatch
  {
    static void Postfix(Character __instance, ref float __result)
    {
      if (!PhysicsPlugin.MountReady || !PhysicsPlugin.EnabledMod.Value || !PhysicsPlugin.MountFooting.Value) return;
      try
      {
        // For any non-player character carrying a rider, replaces the slide angle with the value
        // PhysicsPlugin.Value returns for MountSlideAngle.
        if (__instance && !__instance.IsPlayer() && __instance.HaveRider()) __result = PhysicsPlugin.Value(PhysicsPlugin.MountSlideAngle, 85f, 38f, 90f);
      }
      catch (Exception ex) { PhysicsPlugin.Fail(ref PhysicsPlugin.MountReady, "mount", ex); }
    }
  }
}
