// Mount footing, creature deck hold, creature stay aboard and claim aboard, through the plug-in as the host loads it, with tamed creatures on a ship.
using UnityEngine;
using ValheimHost;
using Xunit;

namespace ValheimPhysics.Tests
{
    [Collection("Plugin")]
    public sealed class CreatureTests
    {
        private const float Speed = 4f, Turn = 0.3f;
        /// <summary>
        /// A peer id other than this session's, used to mark creatures as owned elsewhere.
        /// </summary>
        private const long OtherPeer = 7;
        private readonly PluginHost host;
        private readonly Ship ship;
        private readonly Player player;

        public CreatureTests(PluginHost host)
        {
            this.host = host;
            host.Clear();
            ship = host.Ship(new Vector3(0f, 31f, 0f));
            player = host.Player(new Vector3(0f, 31f, 4f));
        }

        [Fact]
        public void RiddenCreatureSlidesAtMountSlideAngle()
        {
            Character lox = host.Creature(new Vector3(0f, 31f, 2f));
            Character wolf = host.Creature(new Vector3(1f, 31f, -2f));
            // Only the ridden lox takes MountSlideAngle; the unridden wolf keeps the 45 default.
            player.AttachStart(World.MakeSaddle(lox).m_attachPoint, false, Vector3.right);
            host.Set(PhysicsPlugin.MountSlideAngle, 60f);
            Assert.Equal(60f, lox.GetSlideAngle());
            Assert.Equal(45f, wolf.GetSlideAngle());
        }

        [Fact]
        public void IdleCreatureStaysOnItsDeckSpot()
        {
            Character creature = host.Creature(new Vector3(1f, 31f, 2f));
            // The creature follows the player, and its spot is taken in the ship's frame after 50
            // steps, so the ship's turning does not count as drift.
            creature.GetComponent<MonsterAI>().m_follow = player.gameObject;
            World.Sail(ship, Speed, Turn, 50);
            Vector3 spot = ship.transform.InverseTransformPoint(creature.transform.position);
            // It is pushed half a unit sideways, and one step must bring it back within 0.01 in
            // the deck's horizontal plane.
            creature.transform.position += ship.transform.right * 0.5f;
            World.Sail(ship, Speed, Turn, 1);
            Vector3 off = ship.transform.InverseTransformPoint(creature.transform.position) - spot;
            // Vanilla's spring would leave 0.4 m after one step.
            Assert.True(new Vector3(off.x, 0f, off.z).magnitude < 0.01f);
        }

        [Fact]
        public void CreatureWithNoOneToFollowStaysAboardAndItsStayPointSails()
        {
            Character boar = host.Creature(new Vector3(-1f, 31f, -3f));
            // With a patrol point and no one to follow, the boar must hold its deck spot through
            // 250 steps.
            boar.GetComponent<MonsterAI>().SetPatrolPoint();
            Vector3 spot = ship.transform.InverseTransformPoint(boar.transform.position);
            World.Sail(ship, Speed, Turn, 250);
            Vector3 off = ship.transform.InverseTransformPoint(boar.transform.position) - spot;
            Assert.True(boar.InNumShipVolumes > 0 && new Vector3(off.x, 0f, off.z).magnitude < 0.01f);
            // Checked each second and renewed once more than 1 m off: never more than a second of
            // sailing and 1 m behind (vanilla leaves it in the sea).
            Vector3 point = boar.GetComponent<ZNetView>().GetZDO().GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
            // With Speed 4 the bound is 5.1: one second of sailing, plus the 1 m renewal distance,
            // plus 0.1 of slack.
            Assert.True(Utils.DistanceXZ(point, boar.transform.position) < Speed + 1.1f);
        }

        [Fact]
        public void TamedCreaturesAboardAreTakenOverUnlessVouchedFor()
        {
            Character hen = host.Creature(new Vector3(1f, 31f, -1f));
            Character neck = host.Creature(new Vector3(-1f, 31f, -1f));
            ZDO henZdo = hen.GetComponent<ZNetView>().GetZDO(), neckZdo = neck.GetComponent<ZNetView>().GetZDO();
            // Both creatures start out owned by the other peer, but only the neck is marked as
            // aboard under that owner.
            henZdo.SetOwner(OtherPeer);
            neckZdo.SetOwner(OtherPeer);
            neckZdo.Set("renritix.physics.aboardOwner", OtherPeer);
            // After 100 frames the unmarked hen is taken over by this session and stamped 1, while
            // the marked neck keeps its owner and gets no stamp.
            PluginHost.Frames(100);
            long session = ZDOMan.GetSessionID();
            Assert.Equal(new[] { session, session, 1L }, new[] { henZdo.GetOwner(), henZdo.GetLong("renritix.physics.aboardOwner", 0L),
                henZdo.GetInt("renritix.physics.aboardStamp", 0) });
            Assert.Equal(new[] { OtherPeer, OtherPeer, 0L }, new[] { neckZdo.GetOwner(), neckZdo.GetLong("renritix.physics.aboardOwner", 0L),
                neckZdo.GetInt("renritix.physics.aboardStamp", 0) });
        }
    }
}
