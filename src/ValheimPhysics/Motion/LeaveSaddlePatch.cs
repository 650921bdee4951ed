/*
 * Plays a dismount motion when the local player leaves a mount's saddle, by wrapping the detach
 * call. The prefix runs first: it records the mount being left and stores the hip position from
 * the Dismounter as Harmony state, preparing a lox or ground landing when the settings allow. The
 * postfix then stops climbing and hand effects and plays the dismount from that stored position.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimPhysics.Motion {
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
    internal static class LeaveSaddlePatch {
        private static Character leavingMount;
        private static void Prefix(Player __instance, out Vector3 __state) {
            // A NaN x means no dismount motion is played, and the postfix checks only x.
            __state = new Vector3(float.NaN, 0f, 0f);
            leavingMount = null;
            if (__instance != Player.m_localPlayer || !__instance.IsAttached()) return;
            var riding = __instance.GetAttachPoint();
            var mount = riding ? riding.GetComponentInParent<Character>() : null;
            var sadle = mount ? mount.GetComponentInChildren<Sadle>() : null;
            // The mount is recorded only when the player sits on the saddle's own attach point.
            if (sadle && sadle.m_attachPoint == riding) leavingMount = mount;
            if (!MotionSettings.DismountEnabled.Value) return;
            var attach = __instance.GetAttachPoint();
            var attachedMount = attach ? attach.GetComponentInParent<Character>() : null;
            var attachedSadle = attachedMount ? attachedMount.GetComponentInChildren<Sadle>() : null;
            if (!attachedSadle || attachedSadle.m_attachPoint != attach) return;

            var dis = __instance.GetComponent<Dismounter>();
            if (dis) {
                __state = dis.HipNow();
                if (!float.IsNaN(__state.x) && MotionSettings.DismountToGround.Value) {
                    if (Dismounter.Lox(attachedMount)) {
                        // If the lox preparation fails, the stored position is voided, so the
                        // postfix plays nothing.
                        if (!dis.PrepareLox(attachedMount, __state)) __state.x = float.NaN;
                    } else {
                        dis.PrepareGround(attachedSadle);
                    }
                }
            }
            leavingMount = attachedMount;
        }
        private static void Postfix(Player __instance, Vector3 __state) {
            // If the player is still attached, the postfix returns early and the recorded mount is
            // left as it was.
            if (__instance.IsAttached()) return;
            if (float.IsNaN(__state.x)) {
                leavingMount = null;
                return;
            }

            var climb = __instance.GetComponent<Climber>();
            if (climb) climb.Stop();
            var ridingHand = __instance.GetComponent<RiderHands>();
            if (ridingHand) ridingHand.Stop();

            var dis = __instance.GetComponent<Dismounter>();
            if (dis) dis.Play(__state);
            leavingMount = null;
        }
    }
}
