/*
 * Pins down the vector helpers and the collision responses with small cases whose expected numbers
 * can be traced by hand: segment crossing, the vector from a point to a segment, turning and
 * angle, two balls meeting, a ball against a square, and a ball and a spinning bar at the screen
 * edges. Every bounce below sends the closing speed back scaled by 0.6, so a change to that factor
 * or to the push-out distances moves many assertions at once.
 */
using System;
using System.Drawing;
using Physics.Entities.Physics;
using SdlDotNet;
using Xunit;

namespace Physics.Tests
{
    /// <summary>
    /// The vector rules and the collision responses the simulation rests on.
    /// </summary>
    public class GeometryTests
    {
        public GeometryTests()
        {
            // xUnit makes a new instance of this class for every Fact, so Sandbox.Start runs
            // before each test, not once.
            Sandbox.Start();
        }

        /// <summary>
        /// Both values are rounded to three decimal places before comparing, so float noise such as
        /// 0.59999996 against 0.6 still passes.
        /// </summary>
        static void AssertVector(float x, float y, Vector2 v)
        {
            Assert.Equal(x, v.X, 3);
            Assert.Equal(y, v.Y, 3);
        }

        [Fact]
        public void LineIntersection_OnlyWhereBothSegmentsCross()
        {
            // The diagonals of the 10 by 10 square cross at their midpoints, (5, 5).
            AssertVector(5, 5, Vector2.LineIntersection(new Vector2(0, 0), new Vector2(10, 10), new Vector2(0, 10), new Vector2(10, 0)));
            Assert.Null(Vector2.LineIntersection(new Vector2(0, 0), new Vector2(10, 0), new Vector2(0, 5), new Vector2(10, 5)));
            // The lines through these meet at (5, 5), but the first segment stops at (4, 4), so
            // the result must lie on both segments, not just on both lines.
            Assert.Null(Vector2.LineIntersection(new Vector2(0, 0), new Vector2(4, 4), new Vector2(0, 10), new Vector2(10, 0)));
        }

        [Fact]
        public void VectorToLine_PointsToTheNearestPointOfTheSegment()
        {
            // The nearest point of the segment to (5, 5) is (5, 0); the result is the vector from
            // the point to it, (0, -5).
            AssertVector(0, -5, new Vector2(5, 5).VectorToLine(0, 0, 10, 0));
            // (-3, 4) lies before the start, so the nearest point is the end (0, 0), giving (3,
            // -4).
            AssertVector(3, -4, new Vector2(-3, 4).VectorToLine(0, 0, 10, 0));
            // (14, 3) lies past the far end (10, 0), giving (-4, -3).
            AssertVector(-4, -3, new Vector2(14, 3).VectorToLine(0, 0, 10, 0));
            // A segment of zero length is a single point: from (1, 1) to (2, 2) is (1, 1).
            AssertVector(1, 1, new Vector2(1, 1).VectorToLine(2, 2, 2, 2));
        }

        [Fact]
        public void Rotate_TurnsAgainstPerp()
        {
            Vector2 v = new Vector2(1, 0);
            // A quarter turn takes (1, 0) to (0, -1), while Perp takes it to (0, 1), so the two
            // turn opposite ways.
            v.Rotate((float)Math.PI / 2);
            AssertVector(0, -1, v);
            AssertVector(0, 1, new Vector2(1, 0).Perp);
            // 3π/4 is atan2(1, -1): the angle runs from the positive x axis toward positive y.
            Assert.Equal(Math.PI * 3 / 4, new Vector2(-1, 1).Angel, 3);
        }

        [Fact]
        public void BallsMeetingHeadOnTradeSpeedUnlessApartOrOneIsFixed()
        {
            Ball a = new Ball(new Vector2(100, 100)), b = new Ball(new Vector2(130, 100));
            a.Velocity = new Vector2(1, 0);
            b.Velocity = new Vector2(-1, 0);
            CollisionHandler.HandleCollisionAt(a, b, 0);
            // The closing speed 2 comes back as 1.2 and is split evenly: each velocity changes by
            // 1.6, so 1 becomes -0.6 and -1 becomes 0.6.
            AssertVector(-0.6f, 0, a.Velocity);
            AssertVector(0.6f, 0, b.Velocity);

            CollisionHandler.HandleCollisionAt(a, b, 0); // now moving apart
            AssertVector(0.6f, 0, b.Velocity);

            Ball wall = new Ball(new Vector2(100, 100));
            wall.StaticCollisions = true;
            b.Position = new Vector2(100, 135);
            b.Velocity = new Vector2(0, -2);
            // With the wall fixed, the whole response goes to b: its speed 2 toward the wall comes
            // back as 1.2 away from it.
            CollisionHandler.HandleCollisionAt(wall, b, 0);
            AssertVector(0, 1.2f, b.Velocity);
            // b is also pushed out along the line of centres, from y 135 to 137.5, while the wall
            // stays at rest.
            AssertVector(100, 137.5f, b.Position);
            AssertVector(0, 0, wall.Velocity);
        }

        [Fact]
        public void BallBouncesOffAPolygonEdgeItMovesToward()
        {
            EPolygon square = new EPolygon(new[] { new Vector2(200, 200), new Vector2(300, 200), new Vector2(300, 300), new Vector2(200, 300) }, Color.Blue);
            AssertVector(250, 250, square.Position);
            square.Draw(Video.Screen); // drawing sets the bounding box the check starts from

            Ball ball = new Ball(new Vector2(250, 185));
            ball.Velocity = new Vector2(0, -2);
            // Moving up, away from the top edge at y 200, the ball is left as it was.
            CollisionHandler.HandleCollisionAt(ball, square, 0);
            AssertVector(0, -2, ball.Velocity);

            ball.Velocity = new Vector2(0, 2);
            CollisionHandler.HandleCollisionAt(square, ball, 0);
            // With the bodies in the other order the response is the same kind: 2 comes back as
            // 1.2, and the ball is set 20 above the edge.
            AssertVector(0, -1.2f, ball.Velocity);
            AssertVector(250, 180, ball.Position);

            // too fast to touch the edge at the end of the step: a sub-step meets it on the way
            CollisionHandler.subDivideOnSpeed = true;
            ball.Position = new Vector2(250, 150);
            ball.Velocity = new Vector2(0, 200);
            CollisionHandler.HandleCollisionAt(ball, square, 1);
            // The flag is static, so it is switched off at once to keep it from reaching the other
            // tests.
            CollisionHandler.subDivideOnSpeed = false;
            // -120 is the speed 200 sent back with the same 0.6 factor, and the ball again ends at
            // y 180.
            AssertVector(0, -120, ball.Velocity);
            AssertVector(250, 180, ball.Position);
        }

        [Fact]
        public void ScreenEdgesReflectOnlyBallsMovingOut()
        {
            Ball ball = new Ball(new Vector2(400, 590));
            ball.Velocity = new Vector2(0, 3);
            CollisionHandler.HandleScreenCollisionAt(ball, 0);
            // Moving down past the bottom, 3 comes back as -1.8 and the ball is set to y 580.
            AssertVector(0, -1.8f, ball.Velocity);
            AssertVector(400, 580, ball.Position);

            ball.Position = new Vector2(10, 590);
            ball.Velocity = new Vector2(-2, -1);
            // Only x is reflected: the ball moves left into the left edge but up, away from the
            // bottom, so y keeps -1 and 590 while x becomes 1.2 and 20.
            CollisionHandler.HandleScreenCollisionAt(ball, 0);
            AssertVector(1.2f, -1, ball.Velocity);
            AssertVector(20, 590, ball.Position);

            // a spinning bar past the right edge: its corner moves with the spin
            EPolygon bar = new EPolygon(new[] { new Vector2(760, 280), new Vector2(820, 280), new Vector2(820, 300), new Vector2(760, 300) }, Color.Blue);
            bar.ApplyImpulse(new Vector2(1, 0), new Vector2(790, 280)); // spin -1
            bar.ApplyImpulse(new Vector2(1, 0));
            AssertVector(2, 0, bar.Velocity);
            // The corner (820, 280) sits at (30, -10) from the bar's middle (790, 290); with spin
            // -1 its expected (12, 30) is the linear (2, 0) plus (10, 30).
            AssertVector(12, 30, bar.GetVelocityOfPoint(new Vector2(820, 280)));
            CollisionHandler.HandleScreenCollisionAt(bar, 0);
            // About -15.45: 1.6 times the corner's outward speed 12, divided by 1.1, is taken off
            // the linear 2; 1.6 is 1 plus the 0.6 seen in the other bounces.
            AssertVector(2 - 1.6f * 12 / 1.1f, 0, bar.Velocity);
        }
    }
}
