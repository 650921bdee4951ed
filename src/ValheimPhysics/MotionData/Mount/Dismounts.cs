namespace ValheimPhysics.MotionData.Mount
{
    /// <summary>
    /// The dismount clips, picked by name. Placeholder poses as in Climbs: seated, hanging at the
    /// flank, standing; the height curve comes back to full at the landing.
    /// </summary>
    internal static class Dismounts
    {
        // Standing beside the mount facing away from it (forward 1, 0, 0.2: a quarter turn out).
        private static readonly float[] Out =
        {
            0f,1f,0f, 1f,0f,.2f, .15f,-1f,0f, .15f,-1f,0f, .1f,-1f,.15f, .1f,-1f,.15f, .05f,-1f,0f,
            .05f,-1f,0f, 0f,-1f,-.05f, 0f,-1f,-.05f, 0f,-.4f,1f, 0f,-.4f,1f, 0f,1f,.1f
        };

        private static Dismount Down(string name, float duration, float hang, float landing, float[] end)
        {
            return new Dismount(name, duration,
                new[] { Climbs.Key(0f, Climbs.Seated), Climbs.Key(hang, Climbs.Reach), Climbs.Key(landing, end) },
                new[] { new[] { 0f, 0f }, new[] { hang, .8f }, new[] { (hang + landing) * .5f, 1f } },
                new[] { new[] { 0f, 0f }, new[] { hang * .7f, .1f }, new[] { landing, 1f } });
        }

        public static readonly Dismount[] All =
        {
            Down("Low", 2f, .6f, 1.2f, Out),
            Down("Lox", 3.6f, 1.2f, 2.8f, Climbs.Stand),
            Down("Moose", 3f, 1f, 2f, Climbs.Stand),
            Down("Askvin", 2.4f, .7f, 1.4f, Climbs.Stand)
        };
    }
}
