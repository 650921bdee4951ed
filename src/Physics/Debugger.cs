/*
 * Provides runtime debug toggles and an on-screen text overlay. Initalize must run first: it
 * builds the grid lines and loads the key bindings, and HandleInput reads cfg without a null
 * check. On each call HandleInput checks every binding. A press flips a local flag, clears
 * particles, adds or removes the grid lines through EntityManager, or flips a static switch in
 * PhysicsUpdater or CollisionHandler. Draw stacks the enabled text lines down the top-left corner.
 */
using System;
using System.Collections.Generic;
using SdlDotNet;
using Physics.Entities.Physics;
using Physics.Config.Files;

namespace Physics
{
    static class Debugger 
    {
        /// <summary>
        /// Loaded once when the class is first used, from a font file named by a relative path.
        /// </summary>
        static SdlDotNet.Font fpsFont = new SdlDotNet.Font("FreeSans.ttf", 18);
        static bool fpsOn = false;
        static bool collInfoOn = false;
        static bool showGridsOn = false;
        /// <summary>
        /// Built once, and then the same line objects are added to or removed from EntityManager on
        /// each toggle.
        /// </summary>
        static List<Entities.Particles.LineP> gridLines = new List<Entities.Particles.LineP>();
        static Debugger_cfg cfg;

        public static void Initalize()
        {
            CreateGridLines();

            cfg = new Debugger_cfg();
        }
        public static void HandleInput()
        {
            if (cfg.fps.wasPressed())
                    fpsOn = !fpsOn;
            if (cfg.collInfo.wasPressed())
                collInfoOn = !collInfoOn;
            if (cfg.clearParticles.wasPressed())
                Entities.EntityManager.ClearParticles();
            if (cfg.showGrids.wasPressed())
            {
                // showGridsOn records whether the lines are currently handed to EntityManager, so
                // a press removes them if they are shown and adds them otherwise. Either way the
                // change is only queued until EntityManager's next Update.
                if (showGridsOn)
                    foreach (Entities.Particles.LineP l in gridLines)
                        Entities.EntityManager.Remove(l);
                else
                    foreach (Entities.Particles.LineP l in gridLines)
                        Entities.EntityManager.Add(l);
                showGridsOn = !showGridsOn;
            }
            if (cfg.oldColl.wasPressed())
            {
                // The console message reports the state after the flip.
                PhysicsUpdater.old = !PhysicsUpdater.old;
                if (PhysicsUpdater.old)
                    Console.WriteLine("Collisions set to the Old collision checks");
                else
                    Console.WriteLine("Collisions set to the New collision checks");
            }
            if (cfg.futureColl.wasPressed())
            {
                CollisionHandler.futureCollisions = !CollisionHandler.futureCollisions;
                if (CollisionHandler.futureCollisions)
                    Console.WriteLine("Collisions set to check future collisions");
                else
                    Console.WriteLine("Collisions set to check current collisions");
            }
        }

        public static void Draw(SdlDotNet.Surface target)
        {
            DrawTextScreen(target);
        }
        private static void DrawTextScreen(SdlDotNet.Surface target)
        {
            // top is the y offset for the next text line. Each line moves it down 20 pixels, so
            // with 18-point text the FPS line sits at 0 and the collision lines at 20 and 40.
            int top = 0;
            if (fpsOn)
            {
                SdlDotNet.Surface fps = fpsFont.Render("FPS: " + Game.getFPS + "   UPS: " + Game.getUPS, System.Drawing.Color.Gold, true);
                target.Blit(fps, new System.Drawing.Point(5, top));
                top += 20;
                // A new surface is rendered on every call and disposed right after the blit.
                fps.Dispose();
            }
            if (collInfoOn)
            {
                SdlDotNet.Surface collChecks = fpsFont.Render("Collision Calls: " + CollisionHandler.CollisionChecks, System.Drawing.Color.Black, true);
                SdlDotNet.Surface valCollis = fpsFont.Render("Valid Collisions: " + CollisionHandler.ValidCollisions, System.Drawing.Color.Black, true);
                target.Blit(collChecks, new System.Drawing.Point(5, top));
                top += 20;
                target.Blit(valCollis, new System.Drawing.Point(5, top));
                top += 20;
                collChecks.Dispose();
                valCollis.Dispose();
            }
        }
        private static void CreateGridLines()
        {
            int w = Game.videoSize.X;
            int h = Game.videoSize.Y;

            int s = PhysicsUpdater.squareSize;

            // One extra line covers the far edge. For example w=800 and s=50 give 17 vertical
            // lines, at x=0, 50, …, 800; w=810 also gives 17, the last one at x=800.
            int x = (w / s + 1);
            int y = (h / s + 1);

            for (int i = 0; i < x; i++)
            {
                Vector2 from = new Vector2(i * s, 0);
                Vector2 to = new Vector2(i * s, h);
                Entities.Particles.LineP line = new Physics.Entities.Particles.LineP(from, to, false);
                line.MaxArrowLength = 0;
                gridLines.Add(line);
            }
            // Horizontal lines are built the same way, spanning the full width at y = i*s.
            for (int i = 0; i < y; i++)
            {
                Vector2 from = new Vector2(0, i * s);
                Vector2 to = new Vector2(w, i * s);
                Entities.Particles.LineP line = new Physics.Entities.Particles.LineP(from, to, false);
                line.MaxArrowLength = 0;
                gridLines.Add(line);
            }
        }
    }
}
