// The stair ramp and the stair feet through the loaded plug-in, then the rules they rest on.
using System;
using UnityEngine;
using ValheimHost;
using ValheimPhysics;
using Xunit;

namespace ValheimPhysics.Tests
{
    /// <summary>
    /// Shares the "Plugin" collection's host, so these tests run one at a time against the loaded
    /// plug-in.
    /// </summary>
    [Collection("Plugin")]
    public sealed class StairTests
    {
        private readonly PluginHost host;

        /// <summary>
        /// Each test starts from a cleared scene with ground at the origin.
        /// </summary>
        public StairTests(PluginHost host)
        {
            this.host = host;
            host.Clear();
            host.Ground(Vector3.zero);
        }

        [Fact]
        public void LadderRampCarriesThePlayerUpHoldsHimIdleAndLeadsHimDown()
        {
            // A six-tread ladder with the exact known name. Wake makes it a registered Piece, and
            // Ramp returns the collider built for it, if any.
            BoxCollider ramp = StairsScene.Ramp(Wake(StairsScene.MakeLadder("piece_wood_ladder(Clone)", 6)));
            Assert.NotNull(ramp);
            Player player = host.Player(Vector3.zero);
            Rigidbody body = player.GetComponent<Rigidbody>();
            float rising = 0f;
            player.SetMoveDir(Vector3.forward);
            // For 32 frames of walking up, the highest vertical speed is tracked; staying under 1
            // m/s shows no hop onto the first ledge.
            PluginHost.Frames(32, i => rising = Mathf.Max(rising, body.linearVelocity.y));
            Assert.True(rising < 1f, "the ledge's hop is skipped");
            Assert.Same(ramp, player.GetLastGroundCollider());
            // While on the ramp, the player is grounded on it and has a 55 degree slide angle.
            Assert.Equal(55f, player.GetSlideAngle());

            player.SetMoveDir(Vector3.zero);
            // Two frames let the player settle before the idle position is taken.
            PluginHost.Frames(2);
            Vector3 still = player.transform.position;
            PluginHost.Frames(25);
            Assert.Equal(still, player.transform.position);
            Assert.Equal(Vector3.zero, body.linearVelocity);
            // Standing idle on the ramp, the player is held for 25 frames: no drift, no velocity
            // and gravity off.
            Assert.False(body.useGravity);

            player.SetMoveDir(-Vector3.forward);
            // Every frame of the walk back down is grounded, ending at floor height.
            PluginHost.Frames(30, i => Assert.True(player.IsOnGround()));
            Assert.Equal(0f, player.transform.position.y, 2);
        }

        [Fact]
        public void FeetStandOnTheirTreadsWhileHipsAndCameraSettle()
        {
            Wake(StairsScene.MakeLadder("piece_wood_ladder", 6));
            Player player = host.Player(Vector3.zero);
            Animator animator = StairsScene.MakeVisual(player).GetComponent<Animator>();
            Transform visual = animator.transform;
            player.SetMoveDir(Vector3.forward);
            PluginHost.Frames(32);
            player.SetMoveDir(Vector3.zero);
            PluginHost.Frames(30);

            float hips = visual.localPosition.y;
            // Standing on the stair, the visual is lowered by between 2 and 40 cm.
            Assert.InRange(hips, -0.4f, -0.02f);
            foreach (AvatarIKGoal goal in new[] { AvatarIKGoal.LeftFoot, AvatarIKGoal.RightFoot })
            {
                float sole = animator.GetIKPosition(goal).y - 0.1f;
                // Each IK foot goal, less 0.1 m to the sole, rests on one of the tread tops, which
                // lie 0.4 m apart.
                Assert.Contains(new[] { 0.4f, 0.8f, 1.2f, 1.6f, 2f, 2.4f }, top => Mathf.Abs(top - sole) < 0.01f);
            }
            // The camera's base offset of 1.6 m follows the hips down by the same amount.
            Assert.Equal(1.6f + hips, StairsScene.BaseOffset(player).y, 3);
            // On the stair the animator runs in Normal mode. After leaving it, the animator is
            // back in AnimatePhysics and the hips and offset are restored.
            Assert.Equal(AnimatorUpdateMode.Normal, animator.updateMode);

            player.transform.rotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            player.SetMoveDir(-Vector3.forward);
            // Turned around and walking down for 60 frames takes him off the stair.
            PluginHost.Frames(60);
            Assert.Equal(0f, visual.localPosition.y);
            Assert.Equal(1.6f, StairsScene.BaseOffset(player).y, 3);
            Assert.Equal(AnimatorUpdateMode.AnimatePhysics, animator.updateMode);
        }

        [Fact]
        public void RampIsFitOnlyToLevelTreadsOfAKnownStair()
        {
            // Turned to climb along +x, one tread upside down, a rail too tall and a board tilted 20 degrees.
            GameObject turned = StairsScene.MakeLadder("wood_stepladder", 6);
            turned.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // The third tread is turned upside down, yet the six tops below show it still counts.
            turned.GetComponentsInChildren<BoxCollider>()[2].transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
            StairsScene.Child(turned, "rail", new Vector3(0.6f, 1f, 0.8f), new Vector3(0.1f, 2f, 2f));
            StairsScene.Child(turned, "board", new Vector3(-0.6f, 1f, 0.8f), new Vector3(0.1f, 0.1f, 1f)).transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
            BoxCollider ramp = StairsScene.Ramp(Wake(turned));
            RampData data = ramp.GetComponent<RampData>();
            Assert.Equal(new[] { 0.4f, 0.8f, 1.2f, 1.6f, 2f, 2.4f }, data.Treads.ConvertAll(t => (float)Math.Round(t.Top, 3)));
            // A 0.4 m rise over each tread's 0.3 m run gives a slope of 4/3.
            Assert.Equal(4f / 3f, data.Slope, 3);
            // After the 90 degree turn, the climb runs along +x.
            Assert.Equal(Vector3.right, data.Forward);
            // The ramp's forward is the slope's direction (run 0.6, rise 0.8), a 3–4–5 triangle.
            Assert.True((ramp.transform.forward - new Vector3(0.6f, 0.8f, 0f)).magnitude < 1e-3f);
            Assert.Equal(new Vector3(1.3f, 0.08f, 3f), ramp.size);

            // "piece_wood_stair" is not a known stair name, so no ramp is fit even with good
            // treads.
            Assert.Null(StairsScene.Ramp(Wake(StairsScene.MakeLadder("piece_wood_stair", 6))));
        }

        [Fact]
        public void AFailedFitIsTriedAgainOnlyAfterTwoSeconds()
        {
            GameObject ladder = StairsScene.MakeLadder("piece_wood_ladder", 1);
            Piece piece = Wake(ladder);
            // A single tread cannot be fit, so no ramp exists yet.
            Assert.Null(StairsScene.Ramp(piece));
            StairsScene.Child(ladder, "tread", new Vector3(0f, 0.75f, 0.425f), new Vector3(1f, 0.1f, 0.25f));
            Loop.Step(1.5f);
            // With a second tread added 1.5 s later, a retry is still refused; at 2.1 s it
            // succeeds.
            Assert.False(LadderRamp.Ensure(piece, Vector3.forward));
            Loop.Step(0.6f);
            Assert.True(LadderRamp.Ensure(piece, Vector3.forward));
        }

        [Fact]
        public void RampIsIgnoredFromBelowAndBesideTheTreadBand()
        {
            // Treads 0.6 wide: the band is clamped up to 0.8, so collision goes 0.4 + 0.15 off the middle.
            BoxCollider ramp = StairsScene.Ramp(Wake(StairsScene.MakeLadder("piece_wood_ladder", 6, 0.4f, 0.6f)));
            Player player = host.Player(Vector3.zero);
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            Func<float, float, bool> ignoredAt = (x, y) =>
            {
                player.transform.position = new Vector3(x, y, 2.5f);
                Loop.Step();
                return Physics.GetIgnoreCollision(capsule, ramp);
            };
            // The ramp's surface height at z 2.5.
            float top = StairsScene.Surface(ramp, 2.5f);
            Assert.False(ignoredAt(0f, top));
            Assert.True(ignoredAt(0f, top - 0.6f));
            Assert.False(ignoredAt(0.5f, top));
            // 0.5 m off the middle is inside the 0.55 m band, but 0.6 m is outside it. 0.6 m below
            // the surface is also ignored.
            Assert.True(ignoredAt(0.6f, top));
            // Back on top, collision is restored, so the ignore is undone and not left in place.
            Assert.False(ignoredAt(0f, top));
        }

        [Fact]
        public void DescentIsClampedToTheSlopeButAJumpOrAStaggerIsLeftAlone()
        {
            BoxCollider ramp = StairsScene.Ramp(Wake(StairsScene.MakeLadder("piece_wood_ladder", 6)));
            Player player = host.Player(new Vector3(0f, StairsScene.Surface(ramp, 3.2f), 3.2f));
            Rigidbody body = player.GetComponent<Rigidbody>();
            player.m_staggering = true;
            PluginHost.Frames(3);
            // While staggering, gravity stays on; once the stagger ends, the ramp takes it off.
            Assert.True(body.useGravity);
            player.m_staggering = false;
            PluginHost.Frames(3);
            Assert.False(body.useGravity);

            // At 20 m/s a step drops 0.53 m, past the ground ray's reach: the clamp keeps him along the
            // slope (4/3) instead of falling away from it.
            player.m_speed = 20f;
            player.SetMoveDir(-Vector3.forward);
            // On each of the four frames, the player stays between 1 cm below and 0.54 m above the
            // surface under him.
            PluginHost.Frames(4, i => Assert.InRange(player.transform.position.y - StairsScene.Surface(ramp, player.transform.position.z), -0.01f, 0.54f));
            Assert.False(player.IsOnGround());
            // Descending at 20 m/s along slope 4/3 gives a fall of at least 26.7 m/s, but the
            // clamp keeps it under 28.
            Assert.InRange(body.linearVelocity.y, -28f, -20f * 4f / 3f);

            player.m_speed = 5f;
            player.transform.position = new Vector3(0f, StairsScene.Surface(ramp, 3.2f), 3.2f);
            PluginHost.Frames(1);
            player.Jump();
            PluginHost.Frames(1);
            // A jump on the ramp keeps its launch speed above 7 m/s instead of being clamped to
            // the slope.
            Assert.True(body.linearVelocity.y > 7f);
        }

        [Fact]
        public void StrideTakesTheTreadUnderTheToesUnlessCoveredAndLimitsTheHips()
        {
            BoxCollider ramp = StairsScene.Ramp(Wake(StairsScene.MakeLadder("piece_wood_ladder", 6)));
            Player player = host.Player(new Vector3(0f, StairsScene.Surface(ramp, 3.2f), 3.2f));
            Animator animator = StairsScene.MakeVisual(player).GetComponent<Animator>();
            PluginHost.Frames(30);
            // The left ankle is over the tread at 2.0, its toes over the nose of the one at 2.4.
            Assert.Equal(2.4f, animator.GetIKPosition(AvatarIKGoal.LeftFoot).y - 0.1f, 2);
            // A plank over the nose of the 2.4 m tread covers the toes' spot. It is on the "piece"
            // layer so the foot probe sees it.
            BoxCollider plank = host.Made(StairsScene.Child(null, "plank", new Vector3(-0.12f, 2.6f, 3.35f), new Vector3(0.1f, 0.05f, 0.2f)));
            plank.gameObject.layer = LayerMask.NameToLayer("piece");
            PluginHost.Frames(60);
            // With the nose covered, the left foot no longer takes the 2.4 m tread.
            Assert.NotEqual(2.4f, animator.GetIKPosition(AvatarIKGoal.LeftFoot).y - 0.1f, 2);

            // A steep ladder (rise 0.5 per 0.25 m) gets a flatter ramp: far over its low treads.
            UnityEngine.Object.Destroy(plank.gameObject);
            GameObject steep = StairsScene.MakeLadder("piece_wood_ladder", 8, 0.5f, 1f, 0.25f);
            steep.transform.position = new Vector3(5f, 0f, 2f);
            ramp = StairsScene.Ramp(Wake(steep));
            player.transform.position = new Vector3(5f, StairsScene.Surface(ramp, 2.3f, 5f), 2.3f);
            PluginHost.Frames(60);
            // On the steep ladder, the flattened ramp rides far over the low treads, so the hips
            // drop the full 0.4 m.
            Assert.Equal(-0.4f, animator.transform.localPosition.y, 2);
        }

        private Piece Wake(GameObject ladder)
        {
            // Adding a Piece marks the ladder as a built piece, and Made registers it with the
            // host so the next test's Clear removes it.
            return host.Made(ladder.AddComponent<Piece>());
        }
    }
}
