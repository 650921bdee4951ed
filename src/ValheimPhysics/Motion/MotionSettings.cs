using BepInEx.Configuration;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// The diving and mount animation settings, bound by PhysicsPlugin.Awake and read by the
    /// motions.
    /// </summary>
    internal static class MotionSettings
    {
        internal static ConfigEntry<bool> DiveEnabled, Step, ClimbEnabled, DismountEnabled, DismountToGround, HandsOnReins;
        internal static ConfigEntry<float> MinHeight, MinDepth, ExtraSink, ClimbSpeed, HangSpeed, MountSlow;
    }
}
