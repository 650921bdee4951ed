// Jobs B6 (stair ramp) and B7 (stair feet) through the loaded plug-in, then the rules they rest on.
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimHost;
using ValheimPhysics;
using Xunit;

namespace ValheimPhysics.Tests
{
    [Collection("Plugin")]
    public sealed class StairTests : IDisposable
    {
        private readonly PluginHost host;
        private readonly List<GameObject> made = new List<GameObject>();

        public StairTests(PluginHost host)
        {
            this.host = host;
            host.Clear();
            host.Ground(Vector3.zero);
        }

        public void Dispose()
        {
            foreach (GameObject gameObject in made) UnityEngine.Object.Destroy(gameObject);
        }

        [Fact]
        public void B6_LadderRampCarriesThePlayerUpHoldsHimIdleAndLeadsHimDown()
        {
            BoxCollider ramp = Ramp(Wake(Ladder("piece_wood_ladder(Clone)", Quaternion.identity, 6, 0.4f, 1f)));
            Assert.NotNull(ramp);
            Player player = host.Player(Vector3.zero);
            Rigidbody body = player.GetComponent<Rigidbody>();
            float rising = 0f;
            player.SetMoveDir(Vector3.forward);
            PluginHost.Frames(32, i => rising = Mathf.Max(rising, body.linearVelocity.y));
            Assert.True(rising < 1f, "the ledge's hop is skipped");
            Assert.Same(ramp, player.GetLastGroundCollider());
            Assert.Equal(55f, player.GetSlideAngle());

            player.SetMoveDir(Vector3.zero);
            PluginHost.Frames(2);
            Vector3 still = player.transform.position;
            PluginHost.Frames(25);
            Assert.Equal(still, player.transform.position);
            Assert.Equal(Vector3.zero, body.linearVelocity);
            Assert.False(body.useGravity);

            player.SetMoveDir(-Vector3.forward);
            PluginHost.Frames(30, i => Assert.True(player.IsOnGround()));
            Assert.Equal(0f, player.transform.position.y, 2);
        }

        [Fact]
        public void B7_FeetStandOnTheirTreadsWhileHipsAndCameraSettle()
        {
            Wake(Ladder("piece_wood_ladder", Quaternion.identity, 6, 0.4f, 1f));
            Player player = host.Player(Vector3.zero);
            Animator animator = StairsScene.MakeVisual(player).GetComponent<Animator>();
            Transform visual = animator.transform;
            player.SetMoveDir(Vector3.forward);
            PluginHost.Frames(32);
            player.SetMoveDir(Vector3.zero);
            PluginHost.Frames(30);

            float hips = visual.localPosition.y;
            Assert.InRange(hips, -0.4f, -0.02f);
            foreach (AvatarIKGoal goal in new[] { AvatarIKGoal.LeftFoot, AvatarIKGoal.RightFoot })
            {
                float sole = animator.GetIKPosition(goal).y - 0.1f;
                Assert.Contains(new[] { 0.4f, 0.8f, 1.2f, 1.6f, 2f, 2.4f }, top => Mathf.Abs(top - sole) < 0.01f);
            }
            Assert.Equal(1.6f + hips, BaseOffset(player).y, 3);
            Assert.Equal(AnimatorUpdateMode.Normal, animator.updateMode);

            player.transform.rotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            player.SetMoveDir(-Vector3.forward);
            PluginHost.Frames(60);
            Assert.Equal(0f, visual.localPosition.y);
            Assert.Equal(1.6f, BaseOffset(player).y, 3);
            Assert.Equal(AnimatorUpdateMode.AnimatePhysics, animator.updateMode);
        }

        [Fact]
        public void RampIsFitOnlyToLevelTreadsOfAKnownStair()
        {
            // Turned to climb along +x, one tread upside down, a rail too tall and a board tilted 20 degrees.
            GameObject turned = Ladder("wood_stepladder", Quaternion.Euler(0f, 90f, 0f), 6, 0.4f, 1f);
            turned.GetComponentsInChildren<BoxCollider>()[2].transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
            Box(turned, new Vector3(0.6f, 1f, 0.8f), new Vector3(0.1f, 2f, 2f));
            Box(turned, new Vector3(-0.6f, 1f, 0.8f), new Vector3(0.1f, 0.1f, 1f)).transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
            BoxCollider ramp = Ramp(Wake(turned));
            RampData data = ramp.GetComponent<RampData>();
            Assert.Equal(new[] { 0.4f, 0.8f, 1.2f, 1.6f, 2f, 2.4f }, data.Treads.ConvertAll(t => (float)Math.Round(t.Top, 3)));
            Assert.Equal(4f / 3f, data.Slope, 3);
            Assert.Equal(Vector3.right, data.Forward);
            Assert.True((ramp.transform.forward - new Vector3(0.6f, 0.8f, 0f)).magnitude < 1e-3f);
            Assert.Equal(new Vector3(1.3f, 0.08f, 3f), ramp.size);

            Assert.Null(Ramp(Wake(Ladder("piece_wood_stair", Quaternion.identity, 6, 0.4f, 1f))));
        }

        [Fact]
        public void AFailedFitIsTriedAgainOnlyAfterTwoSeconds()
        {
            GameObject ladder = Ladder("piece_wood_ladder", Quaternion.identity, 1, 0.4f, 1f);
            Piece piece = Wake(ladder);
            Assert.Null(Ramp(piece));
            Box(ladder, new Vector3(0f, 0.75f, 0.425f), new Vector3(1f, 0.1f, 0.25f));
            Loop.Step(1.5f);
            Assert.False(LadderRamp.Ensure(piece, Vector3.forward));
            Loop.Step(0.6f);
            Assert.True(LadderRamp.Ensure(piece, Vector3.forward));
        }

        [Fact]
        public void RampIsIgnoredFromBelowAndBesideTheTreadBand()
        {
            // Treads 0.6 wide: the band is clamped up to 0.8, so collision goes 0.4 + 0.15 off the middle.
            BoxCollider ramp = Ramp(Wake(Ladder("piece_wood_ladder", Quaternion.identity, 6, 0.4f, 0.6f)));
            Player player = host.Player(Vector3.zero);
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            Func<float, float, bool> ignoredAt = (x, y) =>
            {
                player.transform.position = new Vector3(x, y, 2.5f);
                Loop.Step();
                return Physics.GetIgnoreCollision(capsule, ramp);
            };
            float top = Surface(ramp, 2.5f);
            Assert.False(ignoredAt(0f, top));
            Assert.True(ignoredAt(0f, top - 0.6f));
            Assert.False(ignoredAt(0.5f, top));
            Assert.True(ignoredAt(0.6f, top));
            Assert.False(ignoredAt(0f, top));
        }

        [Fact]
        public void DescentIsClampedToTheSlopeButAJumpOrAStaggerIsLeftAlone()
        {
            BoxCollider ramp = Ramp(Wake(Ladder("piece_wood_ladder", Quaternion.identity, 6, 0.4f, 1f)));
            Player player = host.Player(new Vector3(0f, Surface(ramp, 3.2f), 3.2f));
            Rigidbody body = player.GetComponent<Rigidbody>();
            player.m_staggering = true;
            PluginHost.Frames(3);
            Assert.True(body.useGravity);
            player.m_staggering = false;
            PluginHost.Frames(3);
            Assert.False(body.useGravity);

            // At 20 m/s a step drops 0.53 m, past the ground ray's reach: the clamp keeps him along the
            // slope (4/3) instead of falling away from it.
            player.m_speed = 20f;
            player.SetMoveDir(-Vector3.forward);
            PluginHost.Frames(4, i => Assert.InRange(player.transform.position.y - Surface(ramp, player.transform.position.z), -0.01f, 0.54f));
            Assert.False(player.IsOnGround());
            Assert.InRange(body.linearVelocity.y, -28f, -20f * 4f / 3f);

            player.m_speed = 5f;
            player.transform.position = new Vector3(0f, Surface(ramp, 3.2f), 3.2f);
            PluginHost.Frames(1);
            player.Jump();
            PluginHost.Frames(1);
            Assert.True(body.linearVelocity.y > 7f);
        }

        [Fact]
        public void StrideTakesTheTreadUnderTheToesUnlessCoveredAndLimitsTheHips()
        {
            BoxCollider ramp = Ramp(Wake(Ladder("piece_wood_ladder", Quaternion.identity, 6, 0.4f, 1f)));
            Player player = host.Player(new Vector3(0f, Surface(ramp, 3.2f), 3.2f));
            Animator animator = StairsScene.MakeVisual(player).GetComponent<Animator>();
            PluginHost.Frames(30);
            // The left ankle is over the tread at 2.0, its toes over the nose of the one at 2.4.
            Assert.Equal(2.4f, animator.GetIKPosition(AvatarIKGoal.LeftFoot).y - 0.1f, 2);
            GameObject plank = Box(null, new Vector3(-0.12f, 2.6f, 3.35f), new Vector3(0.1f, 0.05f, 0.2f));
            plank.layer = LayerMask.NameToLayer("piece");
            PluginHost.Frames(60);
            Assert.NotEqual(2.4f, animator.GetIKPosition(AvatarIKGoal.LeftFoot).y - 0.1f, 2);

            // A steep ladder (rise 0.5 per 0.25 m) gets a flatter ramp: far over its low treads.
            UnityEngine.Object.Destroy(plank);
            GameObject steep = Ladder("piece_wood_ladder", Quaternion.identity, 8, 0.5f, 1f, 0.25f);
            steep.transform.position = new Vector3(5f, 0f, 2f);
            ramp = Ramp(Wake(steep));
            player.transform.position = new Vector3(5f, Surface(ramp, 2.3f, 5f), 2.3f);
            PluginHost.Frames(60);
            Assert.Equal(-0.4f, animator.transform.localPosition.y, 2);
        }

        // A ladder at z 2 climbing along its forward: count treads (width x 0.1 x 0.25) rising rise
        // every run, and the ledge trigger before the first; its Piece is not added yet.
        private GameObject Ladder(string name, Quaternion turn, int count, float rise, float width, float run = 0.3f)
        {
            GameObject piece = new GameObject(name);
            made.Add(piece);
            piece.layer = LayerMask.NameToLayer("piece");
            piece.transform.position = new Vector3(0f, 0f, 2f);
            piece.transform.rotation = turn;
            piece.AddComponent<ZNetView>();
            for (int i = 0; i < count; i++) Box(piece, new Vector3(0f, rise * (i + 1) - 0.05f, run * i + 0.125f), new Vector3(width, 0.1f, 0.25f));
            GameObject ledge = Box(piece, new Vector3(0f, 0.25f, -0.25f), new Vector3(width, 0.5f, 0.5f));
            ledge.GetComponent<BoxCollider>().isTrigger = true;
            ledge.AddComponent<AutoJumpLedge>();
            return piece;
        }

        private GameObject Box(GameObject parent, Vector3 local, Vector3 size)
        {
            GameObject box = new GameObject("box");
            if (parent) box.layer = parent.layer;
            else made.Add(box);
            box.transform.SetParent(parent ? parent.transform : null, false);
            box.transform.localPosition = local;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        private static Piece Wake(GameObject ladder)
        {
            return ladder.AddComponent<Piece>();
        }

        private static BoxCollider Ramp(Piece ladder)
        {
            foreach (BoxCollider box in ladder.GetComponentsInChildren<BoxCollider>(true))
                if (LadderRamp.IsRampCollider(box)) return box;
            return null;
        }

        private static float Surface(BoxCollider ramp, float z, float x = 0f)
        {
            RaycastHit hit;
            return ramp.Raycast(new Ray(new Vector3(x, 10f, z), Vector3.down), out hit, 20f) ? hit.point.y : 0f;
        }

        private static Vector3 BaseOffset(Player player)
        {
            return (Vector3)HarmonyLib.AccessTools.Method(typeof(GameCamera), "GetCameraBaseOffset").Invoke(GameCamera.instance, new object[] { player });
        }
    }
}
