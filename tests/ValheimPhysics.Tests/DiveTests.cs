// The headfirst dive through the loaded plug-in, its pose timeline across Leap and Submerged,
// then the rules it rests on: the height and depth checks along the jump's path, the settings'
// branches and the body given back when the dive lands or the diver dies.
using UnityEngine;
using ValheimHost;
using ValheimPhysics.Motion;
using Xunit;

namespace ValheimPhysics.Tests
{
    [Collection("Plugin")]
    public sealed class DiveTests
    {
        private const float Sea = 30f;      // the stand-in's sea level
        private readonly PluginHost host;

        public DiveTests(PluginHost host)
        {
            this.host = host;
            host.Clear();
        }

        [Fact]
        public void AJumpFromACliffOverDeepWaterBecomesAHeadfirstDive()
        {
            Player player = RunAndJump();
            Diver diver = player.GetComponent<Diver>();
            Assert.True(diver.Diving);
            PluginHost.Frames(3);
            Assert.True(player.IsOnGround());       // the step, on the ground
            Assert.Equal(-4f, Pitch(player), 1);    // Leap held before its start
            PluginHost.Frames(17);                   // 0.40 s: 0.25 s into Leap
            Assert.False(player.IsOnGround());
            Assert.Equal(13f, Pitch(player), 1);
            PluginHost.Frames(30);                   // 0.85 s into Leap
            Assert.Equal(155.9f, Pitch(player), 1);
            PluginHost.Frames(5);                    // past its end
            Assert.Equal(165f, Pitch(player), 1);    // FallPitch
            while (!player.InWater()) Loop.Step();
            Loop.Step();                             // the entry: Submerged's first row
            Assert.Equal(160f, Pitch(player), 1);
            Assert.Equal(0.6f, Sink(player), 2);     // ExtraSink
            PluginHost.Frames(70);                   // 1.4 s in: halfway between WaterEndA and WaterEndB
            Assert.Equal(-1.5f, Pitch(player), 1);
            Assert.Equal(0.3f, Sink(player), 2);
            PluginHost.Frames(11);                   // WaterEndB
            Assert.False(diver.Diving);
            Assert.Equal(0f, Sink(player), 3);
            Assert.Equal(Quaternion.identity, player.m_visual.transform.localRotation);
            Assert.True(new Body(player).Claim(this));
        }

        [Fact]
        public void ADiveNeedsMinHeightAndMinDepthAlongTheWholeEntryPath()
        {
            host.Set(MotionSettings.MinHeight, 6f);
            Assert.False(RunAndJump().GetComponent<Diver>().Diving);
            // a shelf 1 m under the water past the edge
            host.Clear();
            host.Ground(new Vector3(0f, Sea - 1f, 40f));
            Assert.False(RunAndJump().GetComponent<Diver>().Diving);
        }

        [Fact]
        public void HeadfirstDiveOffKeepsTheJumpAndRunUpStepOffLeavesAtOnce()
        {
            host.Set(MotionSettings.DiveEnabled, false);
            Player player = RunAndJump();
            Loop.Step();
            Assert.False(player.GetComponent<Diver>().Diving);
            Assert.False(player.IsOnGround());

            host.Clear();
            host.Set(MotionSettings.Step, false);
            player = RunAndJump();
            Loop.Step();
            Assert.True(player.GetComponent<Diver>().Diving);
            Assert.False(player.IsOnGround());
            PluginHost.Frames(9);                    // 0.2 s into Leap
            Assert.Equal(8f, Pitch(player), 1);
        }

        [Fact]
        public void TheBodyIsGivenBackWhenTheDiveLandsOrTheDiverDies()
        {
            Player player = RunAndJump();
            Diver diver = player.GetComponent<Diver>();
            host.Ship(new Vector3(0f, Sea + 1f, 28f));  // comes in under the arc
            PluginHost.Frames(10);                       // past the step
            for (int i = 0; i < 200 && !player.IsOnGround(); i++) Loop.Step();
            Loop.Step();
            Assert.True(player.IsOnGround());
            Assert.False(diver.Diving);
            Assert.Equal(Quaternion.identity, player.m_visual.transform.localRotation);

            host.Clear();
            player = RunAndJump();
            diver = player.GetComponent<Diver>();
            PluginHost.Frames(30);
            player.m_health = 0f;
            Loop.Step();
            Assert.False(diver.Diving);
            Assert.Equal(Quaternion.identity, player.m_visual.transform.localRotation);
            Assert.True(new Body(player).Claim(this));
        }

        /// <summary>
        /// A cliff 5 m over the open sea, its edge at z = 20; the player runs at it and jumps 1.2 m
        /// before the edge, so the run-up step still ends on it.
        /// </summary>
        private Player RunAndJump()
        {
            host.Ground(new Vector3(0f, Sea + 5f, 0f));
            Player player = host.Player(new Vector3(0f, Sea + 5f, 16f));
            MountScene.MakeRig(player);
            player.SetMoveDir(Vector3.forward);
            while (player.transform.position.z < 18.8f) Loop.Step();
            player.Jump();
            return player;
        }

        private static float Pitch(Player player)
        {
            return Vector3.SignedAngle(player.transform.up, player.m_visual.transform.up, player.transform.right);
        }

        /// <summary>How far the hips are under where they stand, 0.95 m over the feet.</summary>
        private static float Sink(Player player)
        {
            Transform hips = player.m_visual.GetComponentsInChildren<Transform>()[1];
            return 0.95f - (hips.position.y - player.transform.position.y);
        }
    }
}
