namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>
    /// The built-in dismount to the ground, used when no clip is picked (3.33 s): placeholder keys
    /// as in Climbs, down the flank facing the mount, and the hips' side and height curves.
    /// </summary>
    internal static class Poses
    {
        public static readonly float[][] FullDismount =
        {
            Climbs.Key(0f, Climbs.Seated), Climbs.Key(1.2f, Climbs.Reach), Climbs.Key(2.6f, Climbs.Stand)
        };
        public static readonly float[][] DismountSideCurve = { new[] { 0f, 0f }, new[] { 1.2f, .8f }, new[] { 1.8f, 1f } };
        public static readonly float[][] DismountCurve = { new[] { 0f, 0f }, new[] { 1f, .1f }, new[] { 2.6f, 1f } };
    }
}
