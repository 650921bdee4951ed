// The climb, the dismount and the hands on the reins through the loaded plug-in, then
// the rules they rest on: the climb pick, mirroring, the foothold and stirrup measures, Frozen,
// Body's claim and limits, and the dismount clip pick.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimHost;
using ValheimPhysics.Motion;
using ValheimPhysics.MotionData.Mount;
using Xunit;

namespace ValheimPhysics.Tests
{
    /// <summary>
    /// Joins the "Plugin" xUnit collection, so each test receives the shared PluginHost fixture and
    /// never runs in parallel with other classes in that collection.
    /// </summary>
    [Collection("Plugin")]
    public sealed class MountTests
    {
        private readonly PluginHost host;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a cleared scene
        /// with ground at the origin for the mount and the rider to stand on.
        /// </summary>
        public MountTests(PluginHost host)
        {
            this.host = host;
            host.Clear();
            host.Ground(Vector3.zero);
        }

        [Fact]
        public void MountingClimbsFromTheGroundToTheSeatWhileTheMountIsHeld()
        {
            // A wolf whose seat is 1.5 m up, and a rider standing 1.8 m off its right flank.
            Character mount = Mount("Wolf", 1.5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            Animator anim = mount.m_visual.GetComponent<Animator>();
            // Attaching starts the climb at once: Climbing is already true before any frame has
            // run.
            player.AttachStart(Seat(mount), false, Vector3.zero);
            Climber climber = player.GetComponent<Climber>();
            Assert.True(climber.Climbing);
            PluginHost.Frames(1);
            Vector3 hips = Hips(player);
            // One frame in, the hips are still near the ground beside the mount.
            Assert.True(hips.x > 1f && hips.y < 1.1f, "standing beside the mount: " + hips);
            // While the rider climbs, the mount is held: its animator runs at 0.3, its rigidbody
            // is frozen on every axis and its MonsterAI is off.
            Assert.Equal(0.3f, anim.speed, 4);
            Assert.Equal(RigidbodyConstraints.FreezeAll, mount.GetComponent<Rigidbody>().constraints);
            Assert.False(mount.GetComponent<MonsterAI>().enabled);

            // Two hundred frames are enough for the climb to finish. The mount is then given back
            // with animator speed 1, no constraints and its AI on again.
            PluginHost.Frames(200);
            Assert.False(climber.Climbing);
            Assert.Equal(new Vector3(0f, 1.75f, 0f), Hips(player), Near);
            Assert.Equal(1f, anim.speed);
            Assert.Equal(RigidbodyConstraints.None, mount.GetComponent<Rigidbody>().constraints);
            Assert.True(mount.GetComponent<MonsterAI>().enabled);
        }

        [Fact]
        public void LeavingTheSaddleClimbsDownToTheGroundBesideTheMount()
        {
            // With the climb turned off, attaching seats the rider at once, so the test starts
            // straight from the saddle.
            host.Set(MotionSettings.ClimbEnabled, false);
            Character mount = Mount("Wolf", 1.5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            player.AttachStart(Seat(mount), false, Vector3.zero);
            PluginHost.Frames(2);
            // the player looks from the right: he gets off on that side
            GameCamera.instance.transform.position = player.transform.position + Vector3.right * 3f;
            // Stopping picks the ground clip right away. "Low" matches the 1.5 m drop, as in the
            // clip pick test below.
            player.AttachStop();
            Dismounter dis = player.GetComponent<Dismounter>();
            Assert.Equal("Low", Traverse.Create(dis).Field("groundClip").GetValue<Dismount>().Name);
            PluginHost.Frames(1);
            Assert.True(Hips(player).y > 1.7f, "the hips start in the saddle");
            // The mount is held again for as long as the dismount plays.
            Assert.Equal(0.3f, mount.m_visual.GetComponent<Animator>().speed, 4);
            PluginHost.Frames(100);
            // Harmony's Traverse reads the private field. A negative t means no dismount is
            // running, so after 100 frames the clip has ended.
            Assert.True(Traverse.Create(dis).Field("t").GetValue<float>() < 0f);
            Vector3 feet = player.transform.position;
            // The feet land more than 0.9 m out on the +x side, where the camera stood, and level
            // with the ground.
            Assert.True(feet.x > 0.9f && Mathf.Abs(feet.y) < 0.01f, "on the ground beside the mount: " + feet);
            // Once on the ground, the hips stand 0.95 m above the feet, the same height the lox
            // test checks.
            Assert.Equal(feet + Vector3.up * 0.95f, Hips(player), Near);
            Assert.Equal(1f, mount.m_visual.GetComponent<Animator>().speed);
        }

        [Fact]
        public void LeavingTheLoxsSaddleOnDryLandPlaysItsOwnDismountToTheGround()
        {
            host.Set(MotionSettings.ClimbEnabled, false);
            Character mount = Mount("Lox", 3.6f);
            Player player = Rider(new Vector3(-1.8f, 0f, 0f));
            // the stand-in's sea lies over this ground: in the water the lox clip is skipped
            player.AttachStart(Seat(mount), false, Vector3.zero);
            PluginHost.Frames(2);
            // Over the sea the dismount ends at once: t is already negative and the mount was
            // never held.
            player.AttachStop();
            Dismounter dis = player.GetComponent<Dismounter>();
            Assert.True(Traverse.Create(dis).Field("t").GetValue<float>() < 0f);
            Assert.False(Frozen.Active(mount));

            // The sea is lowered far under the ground so that the dry-land lox clip can play. The
            // old level is kept so it can be put back.
            float sea = ZoneSystem.instance.m_waterLevel;
            ZoneSystem.instance.m_waterLevel = -10f;
            player.AttachStart(Seat(mount), false, Vector3.zero);
            PluginHost.Frames(2);
            // the player looks from the left: he gets off on that side
            GameCamera.instance.transform.position = Vector3.right * -3f;
            player.AttachStop();
            // loxReady shows the lox's own clip was chosen rather than a drop-picked one.
            Assert.True(Traverse.Create(dis).Field("loxReady").GetValue<bool>());
            PluginHost.Frames(1);
            Assert.True(Hips(player).y > 3.7f, "the hips start in the saddle");
            Assert.Equal(0.3f, mount.m_visual.GetComponent<Animator>().speed, 4);
            PluginHost.Frames(200);
            // The sea level is restored before the asserts, so a failing assertion below does not
            // leave it lowered.
            ZoneSystem.instance.m_waterLevel = sea;
            Assert.True(Traverse.Create(dis).Field("t").GetValue<float>() < 0f);
            // The rider ends exactly where he first stood, 1.8 m out on the left.
            Assert.Equal(new Vector3(-1.8f, 0f, 0f), player.transform.position, Near);
            Assert.Equal(new Vector3(-1.8f, 0.95f, 0f), Hips(player), Near);
            Assert.Equal(1f, mount.m_visual.GetComponent<Animator>().speed);
        }

        [Fact]
        public void RidingTheHandsHoldTheReinsHoops()
        {
            // Climb and dismount are turned off, so attaching and detaching change the pose at
            // once and only the hands are under test.
            host.Set(MotionSettings.ClimbEnabled, false);
            host.Set(MotionSettings.DismountEnabled, false);
            Character mount = Mount("Wolf", 1.5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            player.AttachStart(Seat(mount), false, Vector3.zero);
            mount.SetMoveDir(Vector3.forward);
            // The move direction is set again on every frame, so the mount keeps walking for all
            // ten frames.
            PluginHost.Frames(10, i => mount.SetMoveDir(Vector3.forward));
            SkinnedMeshRenderer saddle = mount.GetComponentInChildren<SkinnedMeshRenderer>();
            for (int k = 0; k < 2; k++)
            {
                // the hoops are the mesh's front corners: vertex 5 on the right, 4 on the left
                Vector3 hoop = saddle.bones[0].TransformPoint(saddle.sharedMesh.vertices[5 - k]);
                // Hand 0 is the right hand, matched to vertex 5; hand 1 is the left hand, matched
                // to vertex 4. Each must lie within 6 cm of its hoop.
                Assert.True((Hand(player, k) - hoop).magnitude < 0.06f, "hand " + k + " on its hoop");
            }
            player.AttachStop();
            PluginHost.Frames(1);
            // Off the mount, the right hand goes back to the standing pose's point in player space
            // (0.87 m up), not the seated 0.17 m.
            Assert.Equal(player.transform.TransformPoint(new Vector3(0.18f, 0.87f, 0f)), Hand(player, 0), Near);
        }

        [Fact]
        public void SettingsOffPlayNoClimbNoHandsNoDismount()
        {
            host.Set(MotionSettings.ClimbEnabled, false);
            host.Set(MotionSettings.HandsOnReins, false);
            host.Set(MotionSettings.DismountEnabled, false);
            Character mount = Mount("Wolf", 1.5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            player.AttachStart(Seat(mount), false, Vector3.zero);
            // With the climb off, attaching never starts one.
            Assert.False(player.GetComponent<Climber>().Climbing);
            PluginHost.Frames(3);
            // seated, the hand stays where the seated pose holds it
            Assert.Equal(player.transform.TransformPoint(new Vector3(0.18f, 0.17f, 0f)), Hand(player, 0), Near);
            player.AttachStop();
            // With the dismount off, detaching leaves t negative at once: no clip starts.
            Assert.True(Traverse.Create(player.GetComponent<Dismounter>()).Field("t").GetValue<float>() < 0f);
        }

        [Fact]
        public void ClimbIsPickedByRiseThenByTheMountsCatalogue()
        {
            // A 5 m seat leaves room to test rises up to 4 m below it.
            Character mount = Mount("Wolf", 5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            // The climb setting is turned off only after the mount and rider are made, so
            // AttachStart seats the rider while Play below still runs the climb directly.
            host.Set(MotionSettings.ClimbEnabled, false);
            player.AttachStart(Seat(mount), false, Vector3.zero);
            Climber climber = player.GetComponent<Climber>();
            Sadle sadle = mount.GetComponentInChildren<Sadle>();
            // Plays a climb from a foot point the given rise below the seat and 1.8 m out, reads
            // the clip it chose, then stops. Stopping gives the mount back before the next pick.
            Func<float, string> pick = rise =>
            {
                climber.Play(sadle, Seat(mount).position + new Vector3(1.8f, -rise, 0f));
                string name = Traverse.Create(climber).Field("climb").GetValue<Climb>().Name;
                climber.Stop();
                return name;
            };
            // 1.5 is nearer 1.2 than 2.0 by ratio; below the lox's height its climb gives way to Medium
            Assert.Equal("Standard", pick(1.5f));
            // From 2 m up to 3.4 m, below the lox's height, the pick is Medium; at 4 m it is Lox.
            Assert.Equal("Medium", pick(2f));
            Assert.Equal("Medium", pick(3.4f));
            Assert.Equal("Lox", pick(4f));
            // Renaming the mount to an Asksvin makes its catalogue entry win over the rise: at 1.5
            // m it now picks "Askvin" instead of Standard.
            mount.gameObject.name = "Asksvin(Clone)";
            Assert.Equal("Askvin", pick(1.5f));
        }

        [Fact]
        public void AClimbFromTheLeftMirrorsTheOneFromTheRight()
        {
            Character mount = Mount("Wolf", 1.5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            host.Set(MotionSettings.ClimbEnabled, false);
            // Hands on the reins are off, so only the climb pose places the hands.
            host.Set(MotionSettings.HandsOnReins, false);
            player.AttachStart(Seat(mount), false, Vector3.zero);
            Climber climber = player.GetComponent<Climber>();
            // Each climb's two hands are stored in the player's local space, where a mirror only
            // flips x.
            Vector3[] right = new Vector3[2], left = new Vector3[2];
            foreach (Vector3[] hands in new[] { right, left })
            {
                float side = hands == right ? 1f : -1f;
                // The right climb starts at +1.8 m and the left at −1.8 m. Both use the same rise
                // and depth, so only the side differs.
                climber.Play(mount.GetComponentInChildren<Sadle>(), Seat(mount).position + new Vector3(side * 1.8f, -1.5f, -0.3f));
                PluginHost.Frames(60);
                // After 60 frames, each hand is recorded in player space before the climb is
                // stopped for the next side.
                for (int k = 0; k < 2; k++) hands[k] = player.transform.InverseTransformPoint(Hand(player, k));
                climber.Stop();
            }
            for (int k = 0; k < 2; k++)
                Assert.Equal(Vector3.Scale(right[k], new Vector3(-1f, 1f, 1f)), left[1 - k], Near);
        }

        [Fact]
        public void AClimbOntoTheShoulderKeepsTheOuterFootWhereItStoodEvenWhenItsFirstFrameIsLate()
        {
            host.Set(MotionSettings.ClimbSpeed, 3f); // the first posed frame is at t 0.06
            // A 3 m moose seat makes it a climb onto the shoulder.
            Character moose = Mount("Moose", 3f);
            GameObject hide = new GameObject("Hide");
            hide.transform.SetParent(moose.transform, false);
            // A one-vertex skin mesh gives the climb a point on the body to step on.
            hide.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { vertices = new[] { new Vector3(0.7f, 1.2f, 0.5f) } };
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            player.AttachStart(Seat(moose), false, Vector3.zero);
            // With the skin in place, the climb chooses to put a foot on the body.
            Assert.True(Traverse.Create(player.GetComponent<Climber>()).Field("stepsOnBody").GetValue<bool>());
            PluginHost.Frames(3);
            // the moose climb leads with the right foot: the left one stays on the ground
            Vector3 outer = player.m_visual.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftFoot).position;
            // After three frames, the left foot is still near x 1.8 and on the ground.
            Assert.True(outer.x > 1.5f && outer.y < 0.1f, "the outer foot on the ground where it stood: " + outer);
        }

        [Fact]
        public void FootholdAndStirrupStandOutsideTheBodyAndFootOnBodyTakesTheOutermostVertex()
        {
            Character mount = Mount("Wolf", 2.2f);
            // The capsule is turned off, so the box alone is the body: 1.8 m wide (0.9 each side)
            // and spanning 1.0 to 2.0 m up.
            mount.GetComponent<CapsuleCollider>().enabled = false;
            GameObject box = new GameObject("Barrel");
            box.transform.SetParent(mount.transform, false);
            box.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            box.AddComponent<BoxCollider>().size = new Vector3(1.8f, 1f, 2f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            host.Set(MotionSettings.ClimbEnabled, false);
            player.AttachStart(Seat(mount), false, Vector3.zero);
            Vector3 stirrup, ground;
            // from 2.2 m below the seat: the lowest slice at least 0.6 of the widest (0.9) is 1.4
            // below, so the stirrup is 1.3 below, 0.1 outside; the foothold max(1.0 + 0.6, 0.9 + 0.45)
            foreach (float side in new[] { 1f, -1f })
            {
                // Both sides are tried, and the measures must mirror in x only.
                player.GetComponent<Climber>().DismountSupports(mount.GetComponentInChildren<Sadle>(), side, -2.2f, out stirrup, out ground);
                Assert.Equal(new Vector3(side * 1f, -1.3f, 0f), stirrup, Near);
                Assert.Equal(new Vector3(side * 1.6f, -2.2f, 0.1f), ground, Near);
            }

            // x 0.6 at z 0.4 scores 0.5; x 0.55 at z 0 scores 0.55 and wins, 6 cm off the skin
            GameObject hide = new GameObject("Hide");
            hide.transform.SetParent(mount.transform, false);
            hide.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { vertices = new[] { new Vector3(0.6f, 1f, 0.4f), new Vector3(0.55f, 1f, 0f) } };
            Vector3 e;
            Assert.True(Climber.FootOnBody(mount, mount.transform.position, Quaternion.identity, 1f, 1f, -0.4f, 0.4f, out e));
            // The winner at x 0.55 is pushed 0.06 m outward, so the foot sits at 0.61.
            Assert.Equal(new Vector3(0.61f, 1f, 0f), e, Near);
            // Both vertices have positive x, so with that argument's sign turned to −1 no foot is
            // found.
            Assert.False(Climber.FootOnBody(mount, mount.transform.position, Quaternion.identity, 1f, -1f, -0.4f, 0.4f, out e));
        }

        [Fact]
        public void FrozenCapturesOnceAndTheLastUserGivesTheMountBack()
        {
            Character mount = Mount("Wolf", 1.5f);
            Animator anim = mount.m_visual.GetComponent<Animator>();
            // Two Frozen holds on the same mount: the first one captures its state, and the
            // animator drops to 0.3 at once.
            Frozen first = new Frozen(mount), second = new Frozen(mount);
            Assert.Equal(0.3f, anim.speed, 4);
            first.GiveBack();
            // Giving back twice from the same holder counts only once, so the mount stays held
            // while the second holder remains.
            first.GiveBack();
            Assert.True(Frozen.Active(mount));
            Assert.Equal(0.3f, anim.speed, 4);
            Assert.False(mount.GetComponent<MonsterAI>().enabled);
            // Only when the last holder gives back is the mount restored: speed 1, AI on, no
            // constraints.
            second.GiveBack();
            Assert.False(Frozen.Active(mount));
            Assert.Equal(1f, anim.speed);
            Assert.True(mount.GetComponent<MonsterAI>().enabled);
            Assert.Equal(RigidbodyConstraints.None, mount.GetComponent<Rigidbody>().constraints);
        }

        [Fact]
        public void BodyClaimIsOneSlotPerPlayerAndWritesAreCappedAndSpeedLimited()
        {
            Player player = Rider(Vector3.zero);
            // Two Body instances for one player share a single claim slot.
            Body a = new Body(player), b = new Body(player);
            object one = new object(), two = new object();
            Assert.True(a.Claim(one));
            // The slot is held by owner one, so owner two is refused even through the other
            // instance.
            Assert.False(b.Claim(two));
            // The owner that already holds the slot may claim it again through either instance.
            Assert.True(b.Claim(one));
            // Unclaiming with an owner that does not hold the slot leaves it held, so two is still
            // refused.
            b.Unclaim(two);
            Assert.False(a.Claim(two));
            a.Unclaim(one);
            // Once one lets go, two can take the slot.
            Assert.True(a.Claim(two));
            // UnclaimAll frees the slot whatever holds it. It is called again at the end so the
            // writes below run with the slot free.
            Body.UnclaimAll();
            Assert.True(b.Claim(one));
            Body.UnclaimAll();

            Assert.True(a.Ready);
            // an elbow bent to 170 degrees is capped at 150
            a.seg[2].localRotation = Quaternion.AngleAxis(170f, Vector3.right);
            a.RecordWritten();
            Assert.Equal(150f, Vector3.Angle(a.seg[2].position - a.seg[0].position, a.segChild[2].position - a.seg[2].position), 1);
            // 36 degrees in one 0.02 s frame at 900 degrees a second: halfway
            Quaternion wrote = a.seg[0].localRotation;
            // One frame passes, so the next write is limited against a single frame's time.
            PluginHost.Frames(1);
            a.seg[0].localRotation = Quaternion.AngleAxis(36f, Vector3.forward) * wrote;
            a.RecordWritten();
            // At 900 degrees a second, a 0.02 s frame allows 900 × 0.02 = 18 degrees, so the 36
            // degrees asked for are cut to 18.
            Assert.Equal(18f, Quaternion.Angle(wrote, a.seg[0].localRotation), 1);
        }

        [Fact]
        public void DismountClipIsPickedByTheDropAndARefusedPlayGivesTheMountBack()
        {
            host.Set(MotionSettings.ClimbEnabled, false);
            Character mount = Mount("Wolf", 1.5f);
            Player player = Rider(new Vector3(1.8f, 0f, 0f));
            // The climb is off, so the rider is seated at once and the dismounter can be asked for
            // clips directly.
            player.AttachStart(Seat(mount), false, Vector3.zero);
            Dismounter dis = player.GetComponent<Dismounter>();
            Sadle sadle = mount.GetComponentInChildren<Sadle>();
            // Sets the drop by moving the saddle's local height, then lets a frame pass so the new
            // height holds before PrepareGround measures it and chooses a clip (or none).
            Func<float, string> pick = drop =>
            {
                sadle.transform.localPosition = new Vector3(0f, drop - 0.1f, 0f);
                PluginHost.Frames(1);
                dis.PrepareGround(sadle);
                Dismount clip = Traverse.Create(dis).Field("groundClip").GetValue<Dismount>();
                return clip != null ? clip.Name : null;
            };
            Assert.Equal("Low", pick(1.5f));
            // At 2.4 m no ground clip is chosen, yet the ground duration still reads 3.33 s.
            Assert.Null(pick(2.4f));
            Assert.Equal(3.33f, Traverse.Create(dis).Property("GroundDuration").GetValue<float>(), 3);
            Assert.Equal("Moose", pick(3f));
            // landing 2.0 on a 3.0 s clip: 2.6
            Assert.Equal(2.6f, Traverse.Create(dis).Property("GroundDuration").GetValue<float>(), 3);
            // The clip steps from Low to Moose to Lox as the drop grows from 1.5 m to 3 m to 4 m.
            Assert.Equal("Lox", pick(4f));
            mount.gameObject.name = "Asksvin";
            // The name is matched without "(Clone)" too, and the catalogue again overrides the
            // drop.
            Assert.Equal("Askvin", pick(1.5f));
            // A NaN target makes Play refuse, and the refusal must leave the mount given back
            // rather than held.
            dis.Play(new Vector3(float.NaN, 0f, 0f));
            Assert.False(Frozen.Active(mount));
        }

        /// <summary>
        /// Vectors compare as equal when they lie within 2 cm of each other.
        /// </summary>
        private static readonly Vector3Near Near = new Vector3Near();

        private sealed class Vector3Near : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 x, Vector3 y) { return (x - y).magnitude < 0.02f; }
            /// <summary>
            /// The hash is constant, so vectors that compare as equal within the tolerance always
            /// share a hash, as IEqualityComparer requires.
            /// </summary>
            public int GetHashCode(Vector3 v) { return 0; }
        }

        private static Transform Seat(Character mount)
        {
            // The seat point is the saddle's attach point, the same transform AttachStart is
            // given.
            return mount.GetComponentInChildren<Sadle>().m_attachPoint;
        }

        private static Vector3 Hips(Player player)
        {
            // The world position of the rider's hips bone, taken from the visual's humanoid
            // Animator.
            return player.m_visual.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips).position;
        }

        private static Vector3 Hand(Player player, int k)
        {
            // Index 0 is the right hand and any other index is the left, matching the hoop order
            // in the reins test.
            return player.m_visual.GetComponent<Animator>().GetBoneTransform(k == 0 ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand).position;
        }

        /// <summary>The mount scene's mount at the origin, its body 0.45 m in radius.</summary>
        private Character Mount(string name, float seat)
        {
            // Made registers the new mount with the host, which the constructor's Clear then
            // resets before the next test.
            return host.Made(MountScene.MakeMount(name, Vector3.zero, seat, 0.45f));
        }

        /// <summary>The local player with the mount scene's model (m_visual) and its seated pose.</summary>
        private Player Rider(Vector3 feet)
        {
            Player player = host.Player(feet);
            // The riding clip is added to the rig that MakeRig returns.
            MountScene.MakeRig(player).gameObject.AddComponent<MountScene.RidingClip>();
            return player;
        }
    }
}
