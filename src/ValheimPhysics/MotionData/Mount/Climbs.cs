namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>
    /// The climbing clips, Standard first. The recorded motion is missing: these are plain
    /// placeholder poses (standing at the flank, reaching up with the far foot raised, seated),
    /// authored for a start on the seat's right (Side 1) and mirrored by Climber for the left.
    /// </summary>
    internal static class Climbs
    {
        // Pose rows: up, forward, then the 11 limb directions in Body.Write's order (right and
        // left upper arm, forearm, thigh, shin, foot, then the neck; x points outward).
        internal static readonly float[] Stand =
        {
            0f,1f,0f, -.8f,0f,.6f, .15f,-1f,0f, .15f,-1f,0f, .1f,-1f,.15f, .1f,-1f,.15f, .05f,-1f,0f,
            .05f,-1f,0f, 0f,-1f,-.05f, 0f,-1f,-.05f, 0f,-.4f,1f, 0f,-.4f,1f, 0f,1f,.1f
        };
        internal static readonly float[] Reach =
        {
            0f,1f,0f, -.9f,0f,.4f, .2f,.6f,.8f, .2f,.6f,.8f, .1f,.7f,.7f, .1f,.7f,.7f, .05f,-1f,.05f,
            0f,-.3f,1f, 0f,-1f,-.05f, 0f,-1f,.1f, 0f,-.4f,1f, 0f,-.4f,1f, 0f,1f,.2f
        };
        internal static readonly float[] Seated =
        {
            0f,1f,0f, 0f,0f,1f, .15f,-.7f,.7f, .15f,-.7f,.7f, 0f,-.3f,1f, 0f,-.3f,1f, .35f,-.25f,.9f,
            .35f,-.25f,.9f, .1f,-1f,.1f, .1f,-1f,.1f, 0f,-.4f,1f, 0f,-.4f,1f, 0f,1f,.1f
        };

        /// <summary>A key: the time, then the pose row.</summary>
        internal static float[] Key(float time, float[] pose)
        {
            float[] k = new float[1 + pose.Length];
            k[0] = time;
            pose.CopyTo(k, 1);
            return k;
        }

        // Weight onto the foothold at start, seated at finish; the hips' curve rises between.
        private static Climb Step(string name, float duration, float rise, float start, float finish)
        {
            return new Climb(name, duration, rise, start, finish, 1,
                new[] { new[] { 0f, 0f }, new[] { start, .1f }, new[] { finish, 1f } },
                new[] { Key(0f, Stand), Key(start - .2f, Reach), Key(finish, Seated) });
        }

        public static readonly Climb[] All =
        {
            // Standard hangs from the stirrup from 1 to 1.9 s (HangSpeed).
            new Climb("Standard", 3.2f, 1.2f, 1f, 2.6f, 1,
                new[] { new[] { 0f, 0f }, new[] { 1f, 0f }, new[] { 1.9f, .35f }, new[] { 2.6f, 1f } },
                new[] { Key(0f, Stand), Key(.8f, Reach), Key(1.9f, Reach), Key(2.6f, Seated) }),
            Step("Medium", 3f, 2f, 1f, 2.4f),
            Step("Lox", 3.8f, 3.8f, 1.5f, 3.2f),
            Step("Askvin", 2.8f, 1.9f, .9f, 2.2f),
            Step("Tall", 3.2f, 2.5f, 1.2f, 2.7f),
            Step("Huge", 3.5f, 2.75f, 1.4f, 3f),
            Step("Shoulder", 3f, 2.3f, 1f, 2.4f),
            Step("Moose", 3.2f, 3f, 1.1f, 2.6f)
        };
    }
}
