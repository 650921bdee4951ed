using System.Collections.Generic;
using Physics.Entities.Particles;
using Physics.Entities.Physics;
using Physics;

namespace Physics.Entities.Physics
{
    //The new way of updating and managing the physicE's
    internal static class PhysicsUpdater
    {
        /// <summary>
        /// Tile edge in pixels; 800x600 gives 26 by 19 tiles.
        /// </summary>
        public static int squareSize = 32;
        /// <summary>
        /// Selects the all-pairs path; CreateLists must run after changing it, since each path
        /// fills different lists.
        /// </summary>
        public static bool old = false;

        static List<Ball> Balls;
        static List<EPolygon> Polys;

        static List<Player> playersOld;
        static List<PhysicsE> physicsEOld;

        public static void CreateLists(List<Player> players, List<PhysicsE> physicsE)
        {
            if (old)
            {
                playersOld = players;
                physicsEOld = physicsE;
            }
            else
            {
                Balls = new List<Ball>();
                Polys = new List<EPolygon>();

                foreach (Player p in players)
                {
                    // Players are treated as balls in the tiled path, so Player must derive from
                    // Ball.
                    Balls.Add(p);
                }

                foreach (PhysicsE e in physicsE)
                {
                    if (e is Ball)
                        Balls.Add((Ball)e);
                    else
                        Polys.Add((EPolygon)e);
                }
            }
        }

        public static void Update(float timeStep)
        {
            // Effects are applied first, collisions resolved next, and movement last, so
            // collisions see forces from this step.
            if (old)
            {
                foreach (Player E in playersOld)
                {
                    EffectsManager.Apply(E);
                }

                foreach (PhysicsE E in physicsEOld)
                {
                    EffectsManager.Apply(E);
                }
                // The all-pairs path passes a time step of 0 to collision handling.
                HandleOld(0);

                foreach (Player E in playersOld)
                {
                    E.Update(timeStep);
                }

                foreach (PhysicsE E in physicsEOld)
                {
                    E.Update(timeStep);
                }
            }
            else
            {
                foreach (Ball E in Balls)
                {
                    EffectsManager.Apply(E);
                }
                foreach (EPolygon E in Polys)
                {
                    EffectsManager.Apply(E);
                }
                //at this point all the physicE's have their masks set to Effect
                //based On the current world

                HandleCollisions(timeStep);

                foreach (Ball E in Balls)
                {
                    E.Update(timeStep);
                }
                foreach (EPolygon E in Polys)
                {
                    E.Update(timeStep);
                }
            }
        }


        //Collisions are Managed taking adavantage of Spacial Tiling
        //this means that the world is divided into a 2d array of Spacial tiles
        //each tile containes a list of all the entities inside it
        //there are only collision checks within a spacial tile.
        private static void HandleCollisions(float timeStep)
        {
            //create Spacial Tiles and Assign entities to them
            List<PhysicsE>[,] Tiles = CreateArray();

            //for every tile, make allthe necessary checks
            List<PhysicsE> tile;
            int g;
            PhysicsE b;
            int h;
            PhysicsE c;

            int xtiles = Tiles.GetUpperBound(0);
            int ytiles = Tiles.GetUpperBound(1);
            for (int i = Tiles.GetLowerBound(0); i <= xtiles; i++)
            {
                for (int j = Tiles.GetLowerBound(1); j <= ytiles; j++)
                {
                    tile = Tiles[i, j];

                    for (g = 0; g < tile.Count; g++)
                    {
                        b = tile[g];
                        // Starting at g + 1 checks each pair once per tile; a pair sharing several
                        // tiles is still handled once in each of them.
                        for (h = g + 1; h < tile.Count; h++)
                        {
                            c = tile[h];
                            CollisionHandler.HandleCollisionAt(b, c, timeStep);
                        }
                    }
                }
            }

            //now check for Screen collisions
            foreach (Ball ball in Balls)
            {
                CollisionHandler.HandleScreenCollisionAt(ball, timeStep);
            }
        }

        //old wayof managing collisions: works well with low number of entities (a hundread+)
        private static void HandleOld(float timeStep)
        {
            // Pairs among non-player entities, then each player against all of them; players are
            // never checked against each other.
            for (int i = 0; i < physicsEOld.Count; i++)
            {
                PhysicsE b = physicsEOld[i];
                for (int j = i + 1; j < physicsEOld.Count; j++)
                {
                    PhysicsE c = physicsEOld[j];
                    CollisionHandler.HandleCollisionAt(b, c, timeStep);
                }
                CollisionHandler.HandleScreenCollisionAt(b, timeStep);
            }

            foreach (Player p in playersOld)
            {
                foreach (PhysicsE e in physicsEOld)
                {
                    CollisionHandler.HandleCollisionAt(p, e, timeStep);
                }
                CollisionHandler.HandleScreenCollisionAt(p, timeStep);
            }
        }

        private static List<PhysicsE>[,] CreateArray()
        {
            /* The Tiling Solution: A space is divided into equal squares or rectangles
             * the entities are all placed on Lists that are stored in a 2d array.
             * only collision checks are made within tiles, effectively divinig the number
             * of checks by the number of tiles, possibly way more
             */

            int width = Game.videoSize.X;
            int height = Game.videoSize.Y;

            // Integer division floors, so one extra column covers the leftover strip; 800/32 = 25
            // gives 26.
            int cols = width / squareSize + 1; //+1 instead of rounding, to make sure it covers the whole world
            int rows = height / squareSize + 1;

            //now i can easily get the tile an object is currently at,
            //by dividing its position by the tilesize
            List<PhysicsE>[,] tiles = new List<PhysicsE>[cols, rows];

            //instancing the lists of the tiles
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    tiles[i, j] = new List<PhysicsE>();
                }
            }

            int minX;
            int maxX;
            int minY;
            int maxY;

            foreach (Ball b in Balls)
            {
                // Casting truncates toward zero, so a small negative edge maps to tile 0, then the
                // clamps below keep indices in range.
                minX = (int)(b.Position.X - b.Radius) / squareSize;
                maxX = (int)(b.Position.X + b.Radius) / squareSize;
                minY = (int)(b.Position.Y - b.Radius) / squareSize;
                maxY = (int)(b.Position.Y + b.Radius) / squareSize;

                if (minX < 0)
                    minX = 0;
                if (maxX >= cols)
                    maxX = cols - 1;
                if (minY < 0)
                    minY = 0;
                if (maxY >= rows)
                    maxY = rows - 1;

                // A ball joins every tile its bounding square overlaps, so it can meet neighbours
                // across tile borders.
                for (int i = minX; i <= maxX; i++)
                {
                    for (int j = minY; j <= maxY; j++)
                    {
                        tiles[i, j].Add(b);
                    }
                }
            }

            int pminX;
            int pmaxX;
            int pminY;
            int pmaxY;

            // Polygons are placed by their bounding box, clamped to the grid the same way as
            // balls.
            foreach (EPolygon p in Polys)
            {
                //because i have almost gauranteed that w has no negatives,
                //the int casting just rounds towards 0 and thats what i need
                pminX = (int)p.minX / squareSize;
                pmaxX = (int)p.maxX / squareSize;
                pminY = (int)p.minY / squareSize;
                pmaxY = (int)p.maxY / squareSize;

                if (pminX < 0)
                    pminX = 0;
                if (pmaxX >= cols)
                    pmaxX = cols - 1;
                if (pminY < 0)
                    pminY = 0;
                if (pmaxY >= rows)
                    pmaxY = rows - 1;

                for (int i = pminX; i <= pmaxX; i++)
                {
                    for (int j = pminY; j <= pmaxY; j++)
                    {
                        tiles[i, j].Add(p);
                    }
                }
            }

            return tiles;
        }
    }
}
