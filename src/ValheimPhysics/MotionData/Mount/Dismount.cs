namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>
    /// One recorded dismount clip: keys of time, up, forward and 11 limb directions, and the hips'
    /// side and height curves as rows of time and value.
    /// </summary>
    internal sealed class Dismount
    {
        public readonly string Name;
        public readonly float Duration;
        public readonly float[][] Keys;
        public readonly float[][] CurveX;
        public readonly float[][] CurveY;

        public Dismount(string name, float duration, float[][] keys, float[][] curveX, float[][] curveY)
        {
            Name = name;
            Duration = duration;
            Keys = keys;
            CurveX = curveX;
            CurveY = curveY;
        }
    }
}
