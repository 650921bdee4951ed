namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>The built-in dismount to the ground, used when no clip is picked.</summary>
    internal static class Poses
    {
        public static readonly float[][] FullDismount = new float[0][];
        public static readonly float[][] DismountSideCurve = new float[0][];
        public static readonly float[][] DismountCurve = new float[0][];
    }
}
