namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>The climbing clips, Standard first.</summary>
    internal static class Climbs
    {
        public static readonly Climb[] All = new Climb[0];
    }
}
