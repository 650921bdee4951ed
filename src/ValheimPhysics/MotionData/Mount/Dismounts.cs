namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>The dismount clips, picked by name.</summary>
    internal static class Dismounts
    {
        public static readonly Dismount[] All = new Dismount[0];
    }
}
