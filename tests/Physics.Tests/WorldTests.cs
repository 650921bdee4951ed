/*
 * Tests how EntityManager stages adds and removes, how point, line and wind particles live and
 * die, and how PhysicsUpdater counts collision checks over screen tiles. Each test starts a fresh
 * sandbox. ChecksFor rebuilds the updater's lists from just the given bodies and reads
 * CollisionHandler's counter after one update.
 */
using System.Collections.Generic;
using System.Threading;
using Physics.Entities;
using Physics.Entities.Particles;
using Physics.Entities.Physics;
using Xunit;
using static Physics.Tests.Sandbox;

namespace Physics.Tests
{
    /// <summary>
    /// How the world keeps its entities: staged adds and removes, particle life and the tiled
    /// collision checks.
    /// </summary>
    public class WorldTests
    {
        public WorldTests()
        {
            Start();
        }

        [Fact]
        public void AddsAndRemovesTakeEffectOnTheNextUpdate()
        {
            Ball ball = new Ball(new Vector2(600, 100));
            // Add and Remove are staged, so Bodies changes only on the next Update.
            EntityManager.Add(ball);
            Assert.DoesNotContain(ball, Bodies);
            EntityManager.Update(0);
            Assert.Contains(ball, Bodies);
            EntityManager.Remove(ball);
            Assert.Contains(ball, Bodies);
            EntityManager.Update(0);
            Assert.DoesNotContain(ball, Bodies);

            Player player = new Player(new Vector2(600, 100));
            EntityManager.Add(player);
            // An add and a remove staged before the same update leave the player out.
            EntityManager.Remove(player);
            EntityManager.Update(0);
            Assert.DoesNotContain(player, Players);

            PointP point = new PointP(new Vector2(10, 10), 10000);
            EntityManager.Add(point);
            // The point is still staged, so this clear misses it and the next Update makes it
            // active.
            EntityManager.ClearParticles(); // clears only the active ones
            EntityManager.Update(0);
            Assert.Contains(point, Particles);
            EntityManager.ClearParticles();
        }

        [Fact]
        public void ParticlesDieAfterTheirLifeAndLeaveAnUpdateLater()
        {
            // A life of 30 is outlived by the 40 ms sleep below.
            PointP point = new PointP(new Vector2(10, 10), 30);
            LineP forever = new LineP(new Vector2(0, 0), new Vector2(5, 5), false);
            LineP once = new LineP(new Vector2(0, 0), new Vector2(5, 5), true);
            EntityManager.Add(point);
            EntityManager.Update(0);
            Assert.False(point.isDead);

            Thread.Sleep(40);
            // A line made with true is dead after one update, while one made with false lives on.
            forever.Update(1);
            once.Update(1);
            Assert.False(forever.isDead);
            Assert.True(once.isDead);
            // The update that finds the point dead keeps it in the list, and the next one drops
            // it.
            EntityManager.Update(0);
            Assert.True(point.isDead);
            Assert.Contains(point, Particles);
            EntityManager.Update(0);
            Assert.DoesNotContain(point, Particles);

            // Wind positions wrap around an 800 by 600 screen: x -5 becomes 795 and y 610 becomes
            // 10.
            WindParticle wind = new WindParticle(new Vector2(-5, 610), 1000);
            wind.Update(1);
            Assert.Equal(795, wind.Position.X);
            Assert.Equal(10, wind.Position.Y);
        }

        static int ChecksFor(params PhysicsE[] bodies)
        {
            // The lists hold only the given bodies and no players. The counter is zeroed so the
            // result counts one update's checks.
            PhysicsUpdater.CreateLists(new List<Player>(), new List<PhysicsE>(bodies));
            CollisionHandler.CollisionChecks = 0;
            PhysicsUpdater.Update(0);
            return CollisionHandler.CollisionChecks;
        }

        [Fact]
        public void OnlyBodiesSharingATileAreCheckedUnlessOldChecksAreOn()
        {
            Ball a = new Ball(new Vector2(100, 100)), b = new Ball(new Vector2(700, 500));
            // Far apart, the balls share no tile, which leaves only the two screen checks. Old
            // checks add one check for the pair.
            Assert.Equal(2, ChecksFor(a, b)); // the two screen checks
            PhysicsUpdater.old = true;
            try { Assert.Equal(3, ChecksFor(a, b)); }
            finally { PhysicsUpdater.old = false; }

            // Two shared tiles: the first bounces them, the second finds them moving apart.
            a.Velocity = new Vector2(1, 0);
            b.Position = new Vector2(130, 100);
            b.Velocity = new Vector2(-1, 0);
            Assert.Equal(4, ChecksFor(a, b));
            Assert.True(a.Velocity.X < 0);

            b.Position = new Vector2(-50, 700); // off the screen: kept to the edge tiles
            Assert.Equal(2, ChecksFor(a, b));
        }
    }
}
