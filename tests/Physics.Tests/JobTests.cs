/*
 * Drives the whole sandbox through simulated keys, mouse moves and frames, and checks each job by
 * what it leaves behind: bodies, particles, game states, console output and drawn pixels. The
 * constructor starts a fresh sandbox and places the player ball low on the right, where one of the
 * drops lands. Helpers drop a ball until it rebounds, scan a screen area for a colour, read the
 * top of Game's private state list and draw a polygon with the C key. The last tests run Game's
 * own loop on a thread and end it with Quit or Escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Physics.Entities.Particles;
using Physics.Entities.Physics;
using Physics.States;
using SdlDotNet;
using Xunit;
using static Physics.Tests.Sandbox;

namespace Physics.Tests
{
    /// <summary>
    /// One test per job of the sandbox, run through Game's own start, update and draw.
    /// </summary>
    public class JobTests
    {
        public JobTests()
        {
            Start();
            // The bounce test drops the black ball onto the player at this spot.
            Place(PlayerBall, 700, 570);
        }

        /// <summary>Drops a ball until it turns back up; returns the lowest point it reached.</summary>
        static float DropUntilBounce(Ball ball, float x, float y)
        {
            Place(ball, x, y);
            float lowest = y;
            // The loop stops on the first frame the ball moves upward, or after 300 frames. Y
            // grows downward, so the largest Y seen is the lowest point reached.
            for (int i = 0; i < 300 && ball.Velocity.Y >= 0; i++)
            {
                Frames(1);
                lowest = Math.Max(lowest, ball.Position.Y);
            }
            // A failure here means the ball was still falling or resting after 300 frames.
            Assert.True(ball.Velocity.Y < 0, "the ball never bounced");
            return lowest;
        }

        static bool AnyPixel(Rectangle area, Color color)
        {
            // Right and Bottom are exclusive, so the scan covers exactly width by height pixels.
            // It returns on the first close match.
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (Near(color, Pixel(x, y)))
                        return true;
            return false;
        }

        static GameState TopState
        {
            // Reads Game's private States list. Its last entry is the state in charge, such as
            // Running or Paused.
            get { List<GameState> states = Get<List<GameState>>(typeof(Game), "States"); return states[states.Count - 1]; }
        }

        static EPolygon DrawPolygon(params Point[] points)
        {
            // The first C starts a shape, each click adds a corner at the mouse, and the second C
            // finishes it. The new polygon is taken to be the last body added.
            Tap(Key.C);
            foreach (Point p in points)
            {
                MoveMouse(p.X, p.Y);
                Click(MouseButton.PrimaryButton);
            }
            Tap(Key.C);
            return (EPolygon)Bodies[Bodies.Count - 1];
        }

        [Fact]
        public void BallsFallAndBounceOffEdgesBallsAndTriangle()
        {
            Ball black = BlackBall;
            Assert.Equal(30, PlayerBall.Radius);
            // The scene must hold a static ball of radius 50 and a dark green polygon, the
            // obstacles the drops below aim at.
            Assert.Contains(Bodies, b => b is Ball && ((Ball)b).Radius == 50 && b.StaticCollisions);
            Assert.Contains(Bodies, b => b is EPolygon && ((EPolygon)b).color == Color.DarkGreen);

            Place(black, 250, 450);
            Frames(1);
            // After one frame the pixel at the ball's centre is drawn black.
            Assert.True(Near(Color.Black, Pixel((int)black.Position.X, (int)black.Position.Y)));
            Assert.InRange(DropUntilBounce(black, 250, 450), 560, 590); // floor, snapped back to 580
            Assert.InRange(DropUntilBounce(black, 500, 60), 100, 140);  // grey ball, top at 150
            Assert.InRange(DropUntilBounce(black, 700, 400), 450, 530); // player, top at 540
            Place(black, 75, 100); // over the triangle's slope, which turns it aside
            // Waits up to 100 frames for the slope to give the ball any sideways speed.
            for (int i = 0; i < 100 && black.Velocity.X == 0; i++)
                Frames(1);
            Assert.True(black.Velocity.X > 0);
            Assert.InRange(black.Position.Y, 140, 160);
        }

        [Fact]
        public void KeysPushAndSpinThePlayerAndSpaceMakesItAMagnet()
        {
            Player p = PlayerBall;
            // Each push restarts the player at (400, 300), holds the key for five frames and
            // returns the velocity one frame after release.
            Func<Key, Vector2> push = key =>
            {
                Place(p, 400, 300);
                KeyDown(key);
                Frames(5);
                KeyUp(key);
                Frames(1);
                return p.Velocity;
            };
            // Six free frames match push's five held and one released, so fall is the vertical
            // speed from gravity alone, the baseline for the W and S pushes.
            Place(p, 400, 300);
            Frames(6);
            float fall = p.Velocity.Y;
            Assert.True(push(Key.D).X > 0);
            Assert.True(push(Key.A).X < 0);
            Assert.True(push(Key.W).Y < fall);
            Assert.True(push(Key.S).Y > fall);

            // Q raises the rotation speed and E lowers it. Each is measured against the spin left
            // by the push before it.
            float spin = p.RVelocity;
            push(Key.Q);
            Assert.True(p.RVelocity > spin);
            spin = p.RVelocity;
            push(Key.E);
            Assert.True(p.RVelocity < spin);

            // With Space held, the black ball 100 units to the right is drawn toward the player,
            // while the player's own sideways speed stays zero.
            Place(p, 300, 300);
            Place(BlackBall, 400, 300);
            KeyDown(Key.Space);
            Frames(5);
            Assert.True(BlackBall.Velocity.X < 0);
            Assert.Equal(0, p.Velocity.X);
            KeyUp(Key.Space);
            Frames(2);
            Assert.Equal(4, p.Mass);
        }

        [Fact]
        public void NumberKeysAddAndRemoveBallsAtTheMouse()
        {
            // Tapping N prints the number of created balls. The console text is captured and
            // trimmed for comparison.
            Func<string> count = () => Output(() => Tap(Key.N)).Trim();
            // Four removes every created ball, as the end of the test shows, so the count starts
            // from zero.
            Tap(Key.Four);
            MoveMouse(300, 100);
            // One adds a red ball of radius 7 and Two a dark red ball of radius 10, both at the
            // mouse.
            Tap(Key.One, Key.Two);
            Ball red = (Ball)Bodies[Bodies.Count - 2], darkRed = (Ball)Bodies[Bodies.Count - 1];
            Assert.Equal(7, red.Radius);
            Assert.Equal(Color.Red, red.color);
            Assert.Equal(10, darkRed.Radius);
            Assert.InRange(darkRed.Position.X, 299, 301);
            Assert.Equal("Number of created balls: 2", count());

            Tap(Key.Three);
            Assert.DoesNotContain(red, Bodies);
            Assert.Contains(darkRed, Bodies);

            // With LeftControl held, One keeps adding balls for as long as it is held. After Three
            // the count is 1, and the held frames take it to 6.
            KeyDown(Key.LeftControl);
            KeyDown(Key.One);
            Frames(5);
            KeyUp(Key.One);
            KeyUp(Key.LeftControl);
            Frames(2);
            Assert.Equal("Number of created balls: 6", count());

            Tap(Key.Four);
            Assert.Equal("Number of created balls: 0", count());
            Assert.DoesNotContain(darkRed, Bodies);
        }

        [Fact]
        public void CBuildsAPolygonFromClicksThatBallsBounceOff()
        {
            // Four clicks give a polygon with four corners at the clicked screen points, and
            // finishing returns to the Running state.
            EPolygon first = DrawPolygon(new Point(200, 400), new Point(400, 400), new Point(300, 500), new Point(350, 550));
            Assert.IsType<Running>(TopState);
            Assert.Equal(4, first.screenPoints.Length);
            Assert.Contains(first.screenPoints, c => Math.Abs(c.X - 350) < .01 && Math.Abs(c.Y - 550) < .01);
            EPolygon second = DrawPolygon(new Point(500, 400), new Point(600, 400), new Point(550, 450));

            // A third shape is started with two corners. While it is open, a PowderBlue preview
            // runs from the last corner to the mouse.
            Tap(Key.C);
            MoveMouse(100, 100);
            Click(MouseButton.PrimaryButton);
            MoveMouse(150, 100);
            Click(MouseButton.PrimaryButton);
            MoveMouse(120, 150);
            Assert.True(Near(Color.PowderBlue, Pixel(123, 115))); // the preview ends at the mouse
            Click(MouseButton.PrimaryButton);
            Click(MouseButton.SecondaryButton); // takes back the point at (120, 150)
            Tap(Key.C);
            // With its third corner taken back, the shape is still added as a body with two
            // corners.
            Assert.Equal(2, ((EPolygon)Bodies[Bodies.Count - 1]).screenPoints.Length);

            // The black ball dropped at x 550 meets the second polygon's top edge at y 400 and
            // turns back before passing it.
            Assert.InRange(DropUntilBounce(BlackBall, 550, 340), 360, 390);

            // Nine removes the first polygon drawn and keeps the second. Zero then removes the
            // second as well.
            Tap(Key.Nine);
            Assert.DoesNotContain(first, Bodies);
            Assert.Contains(second, Bodies);
            Tap(Key.Zero);
            Assert.DoesNotContain(second, Bodies);
        }

        [Fact]
        public void MinusTogglesWindParticlesThatTheMouseWindMoves()
        {
            Func<int> winds = () => Particles.FindAll(p => p is WindParticle).Count;
            // The first Minus switches wind on, and one frame later there are three more wind
            // particles.
            Tap(Key.Minus);
            int before = winds();
            Frames(1);
            Assert.Equal(before + 3, winds());

            MoveMouse(100, 300);
            // Holding the secondary button while the mouse moves 200 units to the right gives the
            // newest wind particle a horizontal velocity of 20.
            Button(MouseButton.SecondaryButton, true);
            Frames(2);
            MoveMouse(300, 300);
            Frames(1);
            ParticleE wind = Particles.FindLast(p => p is WindParticle);
            Assert.Equal(20, wind.Velocity.X);
            // A particle moved to x 795 goes past the right edge within two frames and shows up
            // again between x 30 and 40.
            wind.Position = new Vector2(795, 300);
            Frames(2);
            Assert.InRange(wind.Position.X, 30, 40);
            Button(MouseButton.SecondaryButton, false);

            // The second Minus stops new wind, and the particles already made are all gone 600 ms
            // later.
            Tap(Key.Minus);
            before = winds();
            Frames(1);
            Assert.Equal(before, winds());
            Thread.Sleep(600);
            Frames(2);
            Assert.Equal(0, winds());
        }

        [Fact]
        public void EffectsTurnOnAndOffAndFollowTheMouse()
        {
            Ball black = BlackBall;
            // Each effect key toggles its effect and prints the new state, which is read back from
            // captured output.
            Assert.Contains("Gravity turned Off", Output(() => Tap(Key.G)));
            Place(black, 300, 300);
            Frames(10);
            // With gravity off, a ball placed at rest gains no vertical speed over ten frames.
            Assert.Equal(0, black.Velocity.Y);
            Assert.Contains("Gravity turned On", Output(() => Tap(Key.G)));
            Assert.Contains("AirFriction turned Off", Output(() => Tap(Key.U)));
            Assert.Contains("AirFriction turned On", Output(() => Tap(Key.U)));
            Tap(Key.L);
            Assert.True(PhysicsE.antiAliasingOn);
            Tap(Key.L);
            Assert.False(PhysicsE.antiAliasingOn);

            // V adds line particles starting at the black ball's x. A second V stops them, and
            // those left are gone a few milliseconds later.
            Tap(Key.V);
            Assert.Contains(Particles, p => p is LineP && p.Position.X == black.Position.X);
            Tap(Key.V);
            Thread.Sleep(5);
            Frames(3);
            Assert.DoesNotContain(Particles, p => p is LineP);

            Place(black, 300, 300);
            MoveMouse(400, 300);
            // The middle button places a gravity well at the mouse, 100 units to the right of the
            // ball.
            Button(MouseButton.MiddleButton, true);
            Frames(4);
            Button(MouseButton.MiddleButton, false);
            Frames(2);
            Assert.True(black.Velocity.X > 0); // gravity well
            Ball probe = new Ball(new Vector2(100, 100));
            // The well is 10 units from the probe, so by the rule noted below it gives 10 times
            // the mass over 100. A velocity of 0.1 after an update of 1 means the probe's mass
            // counts as 1, and the MouseAccel that was not dragged adds nothing.
            new GravityWell(new Vector2(110, 100)).ApplyEffect(probe);
            new MouseAccel(new Vector2(0, 0)).ApplyEffect(probe); // a push not yet dragged
            probe.Update(1);
            Assert.Equal(0.1f, probe.Velocity.X, 4); // 10 times mass over distance squared

            Place(black, 300, 300);
            // A primary drag from x 400 to 200 pushes the ball left and draws a brown drag line.
            Button(MouseButton.PrimaryButton, true);
            Frames(2);
            MoveMouse(200, 300);
            Frames(2);
            Assert.True(black.Velocity.X < 0); // pushed along the drag
            Assert.Contains(Particles, p => p is LineP && ((LineP)p).color == Color.Brown);
            // Holding Return while the button comes up keeps the push in force after release.
            KeyDown(Key.Return);
            Frames(2);
            Button(MouseButton.PrimaryButton, false);
            KeyUp(Key.Return);
            Frames(2);
            float vx = black.Velocity.X;
            Frames(5);
            Assert.True(black.Velocity.X < vx); // still pushed after release
            Click(MouseButton.PrimaryButton); // a plain click ends the kept push

            // A secondary drag acts as wind: it draws a dark sea green line and blows the ball
            // toward x 400.
            Place(black, 300, 300);
            Button(MouseButton.SecondaryButton, true);
            Frames(2);
            MoveMouse(400, 300);
            Frames(5);
            Assert.True(black.Velocity.X > 0); // blown along the drag
            Assert.Contains(Particles, p => p is LineP && ((LineP)p).color == Color.DarkSeaGreen);
            Button(MouseButton.SecondaryButton, false);
            Frames(2);
        }

        [Fact]
        public void PDimsTheWindowAndStopsTheWorld()
        {
            Place(BlackBall, 300, 300);
            // P puts Paused on top of Running. The pale corner's red channel drops to 190 to 220,
            // and gold is drawn on row 300 between x 300 and 500.
            Tap(Key.P);
            Assert.IsType<Paused>(TopState);
            Assert.InRange(Pixel(790, 10).R, 190, 220);
            Assert.True(AnyPixel(new Rectangle(300, 300, 200, 1), Color.Gold));
            float y = BlackBall.Position.Y;
            // Ten frames while paused leave the ball where it was.
            Frames(10);
            Assert.Equal(y, BlackBall.Position.Y);

            Tap(Key.P);
            Assert.IsType<Running>(TopState);
            // Once running again, the ball resumes its fall and the corner is FloralWhite again.
            Assert.True(BlackBall.Position.Y > y);
            Assert.True(Near(Color.FloralWhite, Pixel(790, 10)));
        }

        [Fact]
        public void DebugKeysShowOverlaysAndSwitchCollisionChecks()
        {
            Place(BlackBall, 400, 500);
            // This is the top-left strip where the debug overlays appear.
            Rectangle corner = new Rectangle(5, 0, 120, 40);
            // Comma toggles a gold overlay in the strip and Period toggles a black one.
            Tap(Key.Comma);
            Assert.True(AnyPixel(corner, Color.Gold));
            Tap(Key.Comma, Key.Period);
            Assert.False(AnyPixel(corner, Color.Gold));
            Assert.True(AnyPixel(corner, Color.Black));
            Tap(Key.Period);
            Assert.False(AnyPixel(corner, Color.Black));

            // M toggles a green overlay that covers the pixel at (320, 100).
            Tap(Key.M);
            Assert.True(Near(Color.Green, Pixel(320, 100)));
            Tap(Key.M);
            Assert.False(Near(Color.Green, Pixel(320, 100)));

            // Two Minus taps leave wind particles behind, and X clears every particle at once.
            Tap(Key.Minus, Key.Minus);
            Assert.NotEmpty(Particles);
            Tap(Key.X);
            Assert.Empty(Particles);

            // B switches PhysicsUpdater between old and new collision checks and H switches
            // CollisionHandler between future and current checks. Each switch prints its choice.
            Assert.Contains("Collisions set to the Old collision checks", Output(() => Tap(Key.B)));
            Assert.True(PhysicsUpdater.old);
            Assert.Contains("Collisions set to the New collision checks", Output(() => Tap(Key.B)));
            Assert.Contains("Collisions set to check future collisions", Output(() => Tap(Key.H)));
            Assert.True(CollisionHandler.futureCollisions);
            Assert.Contains("Collisions set to check current collisions", Output(() => Tap(Key.H)));

            // however fast frames are drawn, the loop runs target_ups updates a second
            Set(typeof(Game), "updateCount", 0); // the frames above counted too
            // Run blocks until the loop ends, so it gets its own thread. Quit ends it after about
            // 1.3 s, and the measured rate must land between 100 and 135.
            Thread run = new Thread(() => Call("Run"));
            run.Start();
            Thread.Sleep(1300);
            Quit();
            // Join waits at most 5 s, so a loop that never stops fails the test instead of hanging
            // it.
            Assert.True(run.Join(5000));
            Assert.InRange(Game.getUPS, 100, 135);
        }

        static bool RunEnds()
        {
            // A background thread keeps a loop that never ends from holding the test process open.
            // The result says whether Run returned within 5 s.
            Thread run = new Thread(() => Call("Run"));
            run.IsBackground = true;
            run.Start();
            return run.Join(5000);
        }

        [Fact]
        public void EscapeOrClosingTheWindowEndsTheLoop()
        {
            // Escape held before Run starts ends the loop. Escape is then released and two frames
            // pass before Quit is tried on its own.
            KeyDown(Key.Escape);
            Assert.True(RunEnds());
            KeyUp(Key.Escape);
            Frames(2);
            Quit();
            Assert.True(RunEnds());
        }

        [Fact]
        public void KeyConfigsRebindActions()
        {
            Directory.CreateDirectory("Key Configs");
            // The file mixes a comment line, a trailing comment and an unknown action, all of
            // which must be tolerated while pause is rebound to LCtrl + P.
            File.WriteAllText("Key Configs/States.cfg", "# states\npause = LCtrl + P  # comment\nnoSuchAction = K\n");
            try
            {
                Tap(Key.P); // the running state read its keys at the start: P pauses
                Tap(Key.P); // the new pause state read States.cfg: P alone no longer resumes
                Assert.IsType<Paused>(TopState);
                // Only the full LCtrl + P chord resumes from the pause state.
                KeyDown(Key.LeftControl);
                Tap(Key.P);
                KeyUp(Key.LeftControl);
                Frames(2);
                Assert.IsType<Running>(TopState);
            }
            finally
            {
                // Deleting the folder leaves later tests on the default bindings.
                Directory.Delete("Key Configs", true);
            }
        }
    }
}
