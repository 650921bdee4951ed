using HarmonyLib;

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
        }

        internal static void Shutdown()
        {
        }
    }
}
