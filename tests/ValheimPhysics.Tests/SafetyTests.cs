// The rules the jobs rest on: Safety's functions with the worked values of their comments, and the
// failure path (a feature that throws turns itself off alone).
using UnityEngine;
using ValheimHost;
using Xunit;

namespace ValheimPhysics.Tests
{
    /// <summary>
    /// Pure function tests: no collection and no host, so they can run alongside anything.
    /// </summary>
    public sealed class SafetyTests
    {
        [Theory]
        [InlineData(-0.1f, 1f, 2f, 0f)]
        [InlineData(1f, 1f, 2f, 1f)]
        [InlineData(2f, 1f, 2f, 0.5f)]
        [InlineData(4f, 1f, 2f, 0f)]
        [InlineData(1.01f, 1f, 0f, 0f)]
        public void Fade(float age, float keep, float fade, float expected)
        {
            // Worked cases: a negative age gives 0; within keep, 1; at age 2 with keep 1 and fade
            // 2, one of the two fade seconds has gone, so 0.5; past keep + fade, 0; with zero
            // fade, just past keep is already 0.
            Assert.Equal(expected, Safety.Fade(age, keep, fade), 4);
        }

        [Theory]
        [InlineData(4f, 3f, 1f, 8f, true)]
        [InlineData(4.01f, 3f, 1f, 0f, false)]
        [InlineData(1f, 3f, 1f, 8.01f, false)]
        [InlineData(-0.01f, 3f, 1f, 0f, false)]
        [InlineData(float.NaN, 3f, 1f, 0f, false)]
        public void AirValidEndsWhereFadeReachesZero(float age, float keep, float fade, float displacement, bool expected)
        {
            // Age 4 is exactly keep + fade and still passes with displacement 8. One hundredth
            // later it fails. At age 1, displacement 8.01 fails, and a negative or NaN age is
            // never valid.
            Assert.Equal(expected, Safety.AirValid(age, keep, fade, displacement));
        }

        [Theory]
        [InlineData(4f, 20f, 0.5f)]
        [InlineData(1f, 20f, 1f)]
        [InlineData(float.NaN, 2f, 1f)]
        public void GripScale(float offset, float limit, float expected)
        {
            // An offset of 4 against limit 20 halves the grip, an offset of 1 keeps it whole, and
            // a NaN offset leaves the scale at 1.
            Assert.Equal(expected, Safety.GripScale(offset, limit), 4);
        }

        [Theory]
        [InlineData(5f, 1f)]
        [InlineData(float.NaN, 7f)]
        public void BoundedClampsOnlyTheInput(float value, float expected)
        {
            // 5 is clamped into [0, 1]. A NaN input is replaced by the fallback 7, which passes
            // through unclamped even though it lies outside that range.
            Assert.Equal(expected, Safety.Bounded(value, 7f, 0f, 1f));
        }

        [Fact]
        public void NoseRampFitsTheMedianSlopeOverUnsortedSamples()
        {
            // Rises 0.5, 0.8, 1.0 and 1.2 over runs of 1: the median slope is 0.9.
            float[] along = { 3f, 0f, 4f, 1f, 2f }, top = { 2.3f, 0f, 3.5f, 0.5f, 1.3f };
            float slope, intercept, start, end, startHeight, topHeight;
            Assert.True(Safety.TryNoseRamp(along, top, 0f, 0.1f, out slope, out intercept, out start, out end, out startHeight, out topHeight));
            Assert.Equal(0.9f, slope, 4);
            // The clearance is measured square to the ramp, so the vertical lift is 0.1 × √(1 +
            // 0.9²) = 0.1 × √1.81.
            Assert.Equal(0.1f * Mathf.Sqrt(1.81f), intercept, 4);
            // The start and top heights are the lowest and highest sample tops, 0 and 3.5.
            Assert.Equal(new[] { 0f, 3.5f }, new[] { startHeight, topHeight });
            // The ramp ends where its line, lifted by the intercept, reaches the top height.
            Assert.Equal((3.5f - intercept) / 0.9f, end, 4);
            // The caller's array keeps its order, so the fit never sorts its input in place.
            Assert.Equal(new[] { 3f, 0f, 4f, 1f, 2f }, along);
        }

        [Fact]
        public void NoseRampFlattensSteepStairsAndRejectsBadFits()
        {
            float slope, intercept, start, end, startHeight, topHeight;
            // Slope 2 is accepted and flattened to 1.35; slope 1 with clearance 0.1 lifts 0.141.
            Assert.True(Safety.TryNoseRamp(new[] { 0f, 1f }, new[] { 0f, 2f }, 0f, 0f, out slope, out intercept, out start, out end, out startHeight, out topHeight));
            Assert.Equal(1.35f, slope);
            Assert.True(Safety.TryNoseRamp(new[] { 0f, 1f, 2f }, new[] { 0f, 1f, 2f }, 0f, 0.1f, out slope, out intercept, out start, out end, out startHeight, out topHeight));
            // Slope 1 gives a lift of 0.1 × √2 ≈ 0.1414.
            Assert.Equal(0.1414f, intercept, 3);
            // Flat treads only, a slope over 2.5, a clearance out of range.
            Assert.False(Safety.TryNoseRamp(new[] { 0f, 1f }, new[] { 0f, 0.02f }, 0f, 0f, out slope, out intercept, out start, out end, out startHeight, out topHeight));
            Assert.False(Safety.TryNoseRamp(new[] { 0f, 1f }, new[] { 0f, 3f }, 0f, 0f, out slope, out intercept, out start, out end, out startHeight, out topHeight));
            // A clearance of 0.6 is out of range, so the fit is refused even with a usable slope.
            Assert.False(Safety.TryNoseRamp(new[] { 0f, 1f }, new[] { 0f, 1f }, 0f, 0.6f, out slope, out intercept, out start, out end, out startHeight, out topHeight));
        }

        [Theory]
        [InlineData("piece_wood_ladder(Clone)", true)]
        [InlineData("piece_wood_ladder_90", false)]
        [InlineData(null, false)]
        public void KnownStairMatchesExactNamesOnly(string name, bool expected)
        {
            // Only the exact name with its "(Clone)" suffix counts; a variant such as "_90" does
            // not, and null is false rather than an error.
            Assert.Equal(expected, Safety.KnownStair(name));
        }
    }

    /// <summary>
    /// Shares the "Plugin" collection's host, since it drives the loaded plug-in.
    /// </summary>
    [Collection("Plugin")]
    public sealed class FailureTests
    {
        private readonly PluginHost host;

        public FailureTests(PluginHost host)
        {
            this.host = host;
            host.Clear();
        }

        [Fact]
        public void ThrowingFeatureTurnsItselfOffAlone()
        {
            // A player seated on a lox saddle at 31 m, so the mount patch runs when the lox's
            // slide angle is read.
            Player player = host.Player(new Vector3(0f, 31f, 4f));
            Character lox = host.Creature(new Vector3(0f, 31f, 2f));
            player.AttachStart(World.MakeSaddle(lox).m_attachPoint, false, Vector3.right);
            // The setting is kept here so the finally block can put it back.
            var setting = PhysicsPlugin.MountSlideAngle;
            // A setting gone missing makes the mount patch throw as it runs.
            PhysicsPlugin.MountSlideAngle = null;
            float angle = 0f;
            try
            {
                // Captured comes from the boat tests and returns the log written while the action
                // runs.
                string log = BoatTests.Captured(() => angle = lox.GetSlideAngle());
                Assert.Contains("[Error  :Physics] Physics disabled mount for this session; vanilla fallback. NullReferenceException", log);
                // The failing patch falls back to the game's own result, 45 degrees.
                Assert.Equal(45f, angle);
                Assert.False(PhysicsPlugin.MountReady);
                // Only the mount feature is turned off; every other feature stays ready.
                Assert.True(PhysicsPlugin.BoatReady && PhysicsPlugin.StairReady && PhysicsPlugin.CameraReady
                    && PhysicsPlugin.ShipCreatureReady && PhysicsPlugin.MotionReady);
            }
            finally
            {
                // Restores the setting and re-arms the mount feature, so later tests in the
                // collection find it working.
                PhysicsPlugin.MountSlideAngle = setting;
                PhysicsPlugin.MountReady = true;
            }
        }
    }
}
