namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>
    /// One recorded climbing clip. The arrays are kept as passed, and readonly does not stop their
    /// elements from changing.
    /// </summary>
    internal sealed class Climb
    {
        public readonly string Name;
        public readonly float Duration;
        public readonly float Rise;

        public readonly float StartTime;

        public readonly float Finish;

        public readonly int Side;

        public readonly float[][] Curve;

        public readonly float[][] Keys;

        public Climb(string nameStr, float dur, float rise,
                float startPt, float endT, int sideSign, float[][] curve, float[][] keys)
        {
            Name = nameStr;
            Duration = dur;
            Rise = rise;
            StartTime = startPt;
            Finish = endT;
            Side = sideSign;
            Curve = curve;
            Keys = keys;
        }
    }
}
