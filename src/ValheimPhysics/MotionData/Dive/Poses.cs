/*
 * Constants and two keyed float tables. In each table, the rows open with a key that rises row by
 * row. Body.Curve, given such a table, reads only a row's first two entries and interpolates
 * between rows by key.
 */
namespace ValheimPhysics.MotionData.Dive
{
    internal static class Poses
    {
        public const float Takeoff = 0.15f;
        public const float FallPitch = 165f;
        /// <summary>
        /// WaterEndA equals the key of one Submerged row. WaterEndB lies past that table's last
        /// key, 1.4, where Curve returns the last row's value.
        /// </summary>
        public const float WaterEndA = 1.2f;
        public const float WaterEndB = 1.6f;

        /// <summary>
        /// Nine rows with keys from 0 to .87; the second entries rise from -4 to 160. For example,
        /// Body.Curve(Leap, 0.35) lies halfway between 18 and 39, giving 28.5.
        /// </summary>
        public static readonly float[][] Leap =
        {
            new float[] { 0f,-4f, .7f,-.7f,.2f, .5f,-.4f,.8f, -.1f,.4f,.9f, -.3f,.1f,.9f,  0f,-.1f,1f,
                          0f,-1f,.1f, 0f,-1f,.3f, -.1f,-1f,-.1f, .1f,-.1f,1f, .1f,-.8f,.5f, 0f,.6f,.8f },
            new float[] { .1f,6f, .3f,-.8f,.5f, .5f,-.9f,.2f, .4f,-.2f,.9f, .1f,-.7f,.7f,  0f,-.6f,.8f,
                         -.1f,-1f,.1f, .1f,-1f,-.1f, -.3f,-.5f,-.8f, .2f,-.2f,1f, -.2f,-.9f,-.3f, 0f,.7f,.7f },
            new float[] { .2f,8f, .3f,-.8f,-.5f, .8f,-.5f,-.3f, .7f,-.6f,-.5f, .8f,-.5f,-.2f, .1f,-1f,
                          .1f, .1f,-1f,-.3f, 0f,-.9f,-.5f, -.2f,.5f,-.9f, .3f,-.5f,.8f, .1f,-.4f,-.9f, 0f,.7f,.7f },
            new float[] { .3f,18f, .8f,-.1f,-.6f, 1f,0f,-.3f, .9f,.2f,-.3f, .9f,.4f,-.2f, .2f,-.9f,
                         -.3f,.1f,-.9f, -.4f,.1f,-.5f, -.9f,-.3f,.7f, -.7f,.2f,-1f, -.2f,-.2f,-.2f, -1f,0f,.8f,.6f },
            new float[] { .4f,39f, 1f,.3f,.1f, 1f,.2f,0f, .1f,.9f,.5f, .2f,1f,.2f, 0f,-1f,
                          0f, 0f,-1f,.1f, .1f,-.1f,-1f, -.1f,.2f,-1f, .1f,-.7f,-.7f, -.2f,-.8f,-.6f, 0f,.7f,.7f },
            new float[] { .5f,67f, .5f,.6f,.6f, .6f,.7f,.3f, -.6f,.7f,.3f, -.6f,.7f,.3f, 0f,-.9f,
                          .3f,.1f,-.8f, .5f,.1f,-.5f, -.9f,0f,-.5f, -.8f,-.2f,-.9f, -.4f,0f,-1f, -.1f,0f,.7f,.7f },
            new float[] { .6f,102f, .1f,.8f,.6f, .3f,.7f,.7f, -.4f,.9f,.3f, -.4f,.8f,.5f, -.1f,-1f,
                           .2f,0f,-.9f, .4f,-.1f,-1f, -.1f,0f,-.9f, -.3f,-.1f,-.7f, .7f,-.1f,-.9f, .3f,0f,.9f,.3f },
            new float[] { .7f,125f, .2f,.9f,.4f, .2f,.8f,.5f, -.3f,.9f,.2f, -.4f,.9f,.3f, -.1f,-1f,
                          .1f,0f,-1f, .2f,-.1f,-1f, -.1f,0f,-1f, -.3f,-.1f,-.7f, .7f,-.1f,-.9f, .4f,0f,1f,.1f },
            new float[] { .87f,160f, .1f,1f,-.1f, .1f,1f,.2f, -.3f,1f,0f, -.3f,.9f,0f, 0f,-1f,
                         -.1f,0f,-1f, 0f,0f,-1f, -.1f,0f,-1f, -.3f,0f,-.8f, .6f,-.1f,-.9f, .5f,0f,1f,-.2f }
        };

        /// <summary>
        /// Apart from its key, the first row repeats Leap's last row, so the end of Leap and the
        /// start of this table give the same entries. The second entries fall from 160 to -3.
        /// Body.Curve(Submerged, 1.3) gives 1.5, and any x past 1.4 gives -3.
        /// </summary>
        public static readonly float[][] Submerged =
        {
            new float[] { 0f,160f, .1f,1f,-.1f, .1f,1f,.2f, -.3f,1f,0f, -.3f,.9f,0f, 0f,-1f,
                         -.1f,0f,-1f, 0f,0f,-1f, -.1f,0f,-1f, -.3f,0f,-.8f, .6f,-.1f,-.9f, .5f,0f,1f,-.2f },
            new float[] { .2f,136f, .6f,.8f,.1f, .5f,.7f,.4f, .2f,1f,.1f, .2f,.9f,.3f, 0f,-.9f,
                         -.3f,0f,-.9f, -.4f,-.1f,-.7f, -.7f,0f,-.5f, -.9f,0f,-1f, -.1f,0f,-.9f, -.4f,0f,1f,-.2f },
            new float[] { .3f,108f, 1f,.1f,.1f, .9f,-.1f,.3f, .9f,.4f,.2f, .9f,.3f,.4f, 0f,-.9f,
                         -.3f,0f,-.8f, -.6f,-.1f,.1f, -1f,0f,.3f, -1f,-.1f,-.6f, -.8f,0f,-.5f, -.8f,0f,1f,-.1f },
            new float[] { .5f,92f, .6f,-.7f,.3f, .6f,-.8f,.2f, .7f,-.4f,.6f, .7f,-.6f,.5f, 0f,-1f,
                         -.2f,0f,-.9f, -.5f,-.1f,.1f, -1f,-.1f,.4f, -.9f,-.2f,-.5f, -.9f,-.1f,-.4f, -.9f,0f,1f,-.1f },
            new float[] { .7f,83f, .3f,-1f,-.1f, .2f,-1f,-.2f, 0f,-.8f,.6f, .1f,-.9f,.4f, 0f,-1f,
                          0f,.1f,-1f, -.1f,-.2f,-.3f, -.9f,-.1f,.1f, -1f,-.2f,-.8f, -.6f,-.1f,-.5f, -.8f,0f,1f,-.2f },
            new float[] { .9f,43f, .4f,-.9f,.2f, .3f,-.9f,0f, -.1f,-.2f,1f, 0f,-.4f,.9f, 0f,-.9f,
                         .4f,.1f,-.9f, .4f,-.2f,-.6f, -.8f,0f,-.3f, -1f,-.1f,-1f, 0f,0f,-.9f, -.4f,0f,1f,-.1f },
            new float[] { 1.2f,6f, 1f,-.2f,.1f, .8f,-.5f,.4f, 0f,.8f,.6f, 0f,.8f,.5f, .1f,-.7f,
                         .7f,.1f,-.5f, .8f,-.1f,-.9f, -.5f,.1f,-.6f, -.8f,0f,-.9f, .5f,0f,-1f, .1f,0f,1f,.2f },
            new float[] { 1.4f,-3f, .7f,-.5f,-.5f, .5f,-.9f,-.2f, .6f,-.2f,.8f, .3f,-.5f,.8f, .1f,
                         -.4f,.9f, .1f,-.4f,.9f, 0f,-1f,-.2f, 0f,-.7f,-.7f, 0f,-1f,.2f, 0f,-1f,.1f, 0f,.8f,.5f }
        };
    }
}
