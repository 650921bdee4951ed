/*
 * Climb is an immutable record: the constructor copies each argument into a matching readonly
 * field, with sideSign stored as Side, and nothing else runs.
 */
namespace ValheimPhysics.MotionData.Mount
{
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

        public Climb(string name, float duration, float rise,
                float startTime, float finish, int sideSign, float[][] curve, float[][] keys)
        {
            Name = name;
            Duration = duration;
            Rise = rise;
            StartTime = startTime;
            Finish = finish;
            Side = sideSign;
            // Assigning arrays stores references, so later edits to the caller's Curve or Keys
            // arrays show through this instance.
            Curve = curve;
            Keys = keys;
        }
    }
}
