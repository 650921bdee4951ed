/*
 * Turns user input into changes in the world. It adds and removes balls and polygons through
 * EntityManager, builds a polygon point by point under the mouse, seeds the starting scene and
 * adds wind particles while that mode is on. Created balls and finished polygons sit in queues, so
 * removal takes the oldest first. A polygon in progress lives only in points and currentPolygon.
 * DrawPolygon draws it, but it joins the world only in finalizePolygon. All bindings come from one
 * Creator_cfg that is read when the class is first used.
 */
using System;
using System.Collections.Generic;
using Physics.Entities.Physics;
using Physics.Config.Files;
using SdlDotNet;
using Physics.Entities;
using System.Drawing;
using Physics.Entities.Particles;

namespace Physics.Entities
{
    internal static class EntityCreator
    {
        static Queue<Ball> balls = new Queue<Ball>(); //a list of all the balls created here

        static Queue<EPolygon> polys = new Queue<EPolygon>(); //all the created polygons

        static Color polyColor = Color.PowderBlue;

        /// <summary>
        /// Polygon vertices, newest on top; while a polygon is being built, the top is a trailing
        /// point that follows the mouse.
        /// </summary>
        static Stack<Vector2> points = new Stack<Vector2>();
        private static EPolygon currentPolygon;

        private static bool createWindParticles = false;
        private static int numToAdd = 3; //number of entities to add each tick
        private static Random ran = new Random();

        /// <summary>
        /// Building this reads Creator.cfg, so the file is read once, when the class is first used.
        /// </summary>
        private static Creator_cfg cfg = new Creator_cfg();

        public static void creatingPolygonUpdate()
        {
            if (cfg.addPoint())
            {
                // A click fixes the trailing point at the mouse; a new trailing cursor point is then
                // pushed on top of it below.
                removePoint();
                addPoint(new Vector2(Mouse.MousePosition));
                addPoint(new Vector2(Mouse.MousePosition));
                UpdateCurrentPoly();
            }
            else if (cfg.removePoint())
            {
                // Together with the pop below, this drops both the trailing point and the last
                // fixed point, so [P1, P2, T] becomes [P1, T'].
                removePoint();
                UpdateCurrentPoly();
            }

            // This runs on every call, so the trailing point follows the mouse even when no button
            // fired.
            removePoint();
            addPoint(new Vector2(Mouse.MousePosition));
            UpdateCurrentPoly();
        }

        public static void finalizePolygon()
        {
            // With only the trailing point (Count 1), nothing is added; the in-progress state is
            // cleared either way.
            if (points.Count > 1)
            {
                removePoint(); //removing last point, its unncesary because
                               //the one following it will always be a duplicate 
                UpdateCurrentPoly();
                polys.Enqueue(currentPolygon);
                EntityManager.Add(currentPolygon);
                //adding currentPoly to the world
            }
            currentPolygon = null;
            points.Clear();
        }

        public static void DrawPolygon(SdlDotNet.Surface target)
        {
            if (currentPolygon != null)//just to make sure..
                currentPolygon.Draw(target);
            /* just removes the step where it adds the poly
             * to the Entityworld and will just draw it like 
             * its already there, which it isnt
             */
        }

        private static void addPoint(Vector2 point)
        {
            points.Push(point);
        }

        private static void removePoint()
        {
            if (points.Count!=0)
                points.Pop();
        }

        private static void UpdateCurrentPoly()
        {
            // Stack.ToArray lists items from top to bottom, so vertices are passed newest first;
            // an empty stack keeps the previous polygon.
            if (points.Count != 0)
            currentPolygon = new EPolygon(points.ToArray(),polyColor);
        }

        private static void removePoly()
        {
            if (polys.Count == 0)
                return;
            EPolygon p = polys.Dequeue();
            EntityManager.Remove(p);
        }

        private static void removeAllPolys()
        {
            // Count is read once into i, so the loop dequeues exactly that many and empties the
            // queue.
            for (int i = polys.Count, j = 0; j < i; j++)
            {
                EPolygon p = polys.Dequeue();
                EntityManager.Remove(p);
            }
        }

        /// <summary>
        /// ballNum 1 gives a small light ball (radius 7, mass 0.2) and 2 a larger one (radius 10,
        /// mass 1); any other value keeps Ball's defaults.
        /// </summary>
        private static void addBall(int ballNum)
        {
            Ball ball = new Ball(new Vector2(Mouse.MousePosition));
            if (ballNum == 1)
            {
                ball.Radius = 7;
                ball.color = Color.Red;
                ball.Mass = .2f;
            }
            else if (ballNum == 2)
            {
                ball.Radius = 10;
                ball.color = Color.DarkRed;
                ball.Mass = 1;
            }
            balls.Enqueue(ball); //queueing the ball
            EntityManager.Add(ball);
        }

        private static void removeBall()
        {
            if (balls.Count == 0)
                return;
            Ball b = balls.Dequeue();
            EntityManager.Remove(b);
        }

        private static void removeAllBalls()
        {
            // Same fixed-count drain as removeAllPolys.
            for (int i = balls.Count, j = 0; j < i; j++)
            {
                Ball b = balls.Dequeue();
                EntityManager.Remove(b);
            }
        }


        private static void BallInput()
        {
            //adding a ball
            if (cfg.addBall1())
            {
                addBall(1);
            }
            if (cfg.addBall2())
            {
                addBall(2);
            }

            //removing a ball
            if (cfg.removeBall())
            {
                removeBall();
            }

            // Unlike removeBall, this fires only on the press and ignores the per-frame modifier.
            if (cfg.removeAllBalls.wasPressed())
            {
                removeAllBalls();
            }

            if (cfg.printNumBalls.wasPressed())
            {
                Console.WriteLine("Number of created balls: " + balls.Count);
            }
        }

        private static void PolyInput()
        {
            if (cfg.removePoly())
            {
                removePoly();
            }

            if (cfg.removeAllPolys.wasPressed())
            {
                removeAllPolys();
            }
        }

        private static void WindPInput()
        {
            // Each press flips the flag that Update reads, so one press starts the stream of
            // particles and the next press stops it.
            if (cfg.addWindParticles.wasPressed())
                createWindParticles = !createWindParticles;
        }

        /// <summary>
        /// Seeds the scene: a Player, a light black ball, a large gray ball with static collisions
        /// and every effect off, and a triangle.
        /// </summary>
        public static void StartEntities()
        {
            Player p = new Player(new Vector2(50, 40)); //as for now, for testing, the player object is a Ball
            p.Radius = 30;
            p.Mass = 4;
            p.keyForce = .4f;

            Ball b = new Ball(new Vector2(250, 40));
            b.color = Color.Black;
            b.Mass = 1;

            Ball c = new Ball(new Vector2(500, 200));
            c.color = Color.Gray;
            c.Radius = 50;
            c.StaticCollisions = true;
            c.affectedby = new EffectBools(false);

            Vector2[] points = {new Vector2(50, 150), new Vector2(100, 200), new Vector2(50, 350) } ;
            EPolygon poly = new EPolygon(points,Color.DarkGreen);

            EntityManager.Add(p); 
            EntityManager.Add(b);
            EntityManager.Add(c);
            EntityManager.Add(poly);
        }

        public static void HandleInput()
        {
            BallInput();
            PolyInput();
            WindPInput();
        }

        /// <summary>
        /// While the mode is on, each update adds numToAdd (3) particles that live 500 ms each;
        /// ran.Next(n) returns 0 to n-1, so they start inside the window.
        /// </summary>
        public static void Update(float timeStep)
        {
            if (createWindParticles)
                for (int i = 1; i <= numToAdd; i++)
                {
                    int x = ran.Next(Game.videoSize.X);
                    int y = ran.Next(Game.videoSize.Y);

                    WindParticle p = new WindParticle(new Vector2(x, y), 500); //500ms lifeTime
                    EntityManager.Add(p); 
                }
        }
    }
}
