using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// Starts and stops the player's motions: the climb into the saddle, the dismount, the hands
    /// on the reins and the dive.
    /// </summary>
    internal static class MotionModule
    {
        internal static void Init(Harmony harmony)
        {
            harmony.PatchAll(typeof(LeaveSaddlePatch));
            harmony.PatchAll(typeof(ClimbStartPatch));
            harmony.PatchAll(typeof(MotionCameraPatch));
            harmony.PatchAll(typeof(DiveJumpPatch));
        }

        /// <summary>Lets every motion and claim go: the motions are taken off the local player.</summary>
        internal static void Shutdown()
        {
            Player player = Player.m_localPlayer;
            if (player)
            {
                foreach (MonoBehaviour motion in new MonoBehaviour[] {
                    player.GetComponent<Climber>(), player.GetComponent<Dismounter>(), player.GetComponent<RiderHands>(), player.GetComponent<Diver>() })
                {
                    if (motion) UnityEngine.Object.Destroy(motion);
                }
            }
            Body.UnclaimAll();
        }

        /// <summary>Gives the player the motions it lacks.</summary>
        internal static void Equip(Player player)
        {
            if (!player.GetComponent<Climber>()) player.gameObject.AddComponent<Climber>();
            if (!player.GetComponent<Dismounter>()) player.gameObject.AddComponent<Dismounter>();
            if (!player.GetComponent<RiderHands>()) player.gameObject.AddComponent<RiderHands>();
            if (!player.GetComponent<Diver>()) player.gameObject.AddComponent<Diver>();
        }
    }

    /// <summary>The local player attaching to a saddle's seat climbs into it from where he stood.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
    internal static class ClimbStartPatch
    {
        static void Prefix(Player __instance, out Vector3 __state)
        {
            __state = __instance.transform.position;
        }

        static void Postfix(Player __instance, Transform attachPoint, Vector3 __state)
        {
            if (!PhysicsPlugin.MotionReady || __instance != Player.m_localPlayer || !attachPoint) return;
            try
            {
                MotionModule.Equip(__instance);
                if (!MotionSettings.ClimbEnabled.Value) return;
                Character mount = attachPoint.GetComponentInParent<Character>();
                Sadle sadle = mount ? mount.GetComponentInChildren<Sadle>() : null;
                if (sadle && sadle.m_attachPoint == attachPoint) __instance.GetComponent<Climber>().Play(sadle, __state);
            }
            catch (Exception ex) { PhysicsPlugin.Fail(ref PhysicsPlugin.MotionReady, "animations", ex); }
        }
    }

    /// <summary>While a climb or dismount plays, the camera base follows the body, not the seat.</summary>
    [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
    internal static class MotionCameraPatch
    {
        static void Postfix(Player player, ref Vector3 __result)
        {
            if (!PhysicsPlugin.MotionReady || !player) return;
            try
            {
                Climber climb = player.GetComponent<Climber>();
                Dismounter dis = player.GetComponent<Dismounter>();
                Vector3 target;
                if (climb && climb.Climbing) __result = climb.OffsetCamera();
                else if (dis && dis.DismountCamera(out target)) __result = target - player.transform.position;
                else if (dis) __result += dis.Offset;
            }
            catch (Exception ex) { PhysicsPlugin.Fail(ref PhysicsPlugin.MotionReady, "animations", ex); }
        }
    }
}
