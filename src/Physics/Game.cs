using System;
using System.Collections.Generic;
using Physics.Entities;
using Physics.States;
using Physics.Config;
using SdlDotNet;
using System.Drawing;
using Physics.Config.Files;


namespace Physics
{
    internal static class Game
    {
        public static Point videoSize = new Point(800, 600);
        private static Surface screen;
        private static bool shutingDown;

        private static List<GameState> States;

        private static Global_cfg cfg;

        public static void Main()
        {
            Initalize();
            Run();
        }

        /// <summary>
        /// Order matters: the Running state must be on the stack before Run, since Input, Update
        /// and Draw all index the top state and fail on an empty list.
        /// </summary>
        private static void Initalize()
        {
            //create the main windw
            screen = Video.SetVideoModeWindow(videoSize.X, videoSize.Y, 24);

            //video caption
            Video.WindowCaption = "Basic Collisions : V1";

            //create the state system
            States = new List<GameState>();

            //enqueue the statart state
            AddGameState(new Running());

            SdlDotNet.Events.Quit += new SdlDotNet.QuitEventHandler(Events_Quit);

            //start entities
            EntityCreator.StartEntities();

            //Start the EffectsManager
            EffectsManager.Initalize();

            //Start the DebugHandler
            Debugger.Initalize();

            //Create the global input fields
            cfg = new Global_cfg();
        }

        private static void Events_Quit(object sender, SdlDotNet.QuitEventArgs e)
        {
            shutingDown = true;
        }

        //game loop
        static void Run()
        {
            shutingDown = false; //current state of the game

            lastUpdate = TickCount;
            lastSecond = TickCount;

            while (!shutingDown) //loop while the game isnt shuting down
            {
                DrawWorld();

                // Converts the milliseconds since the last frame into owed updates; at 150 ups one
                // update is due every 6.67 ms, so 20 ms adds 3.0.
                long now = TickCount;
                updateSum += (now - lastUpdate) / (1000f / target_ups);
                lastUpdate = now;
                int updatesRun = (int)updateSum;

                for (int i = 0; i < updatesRun; i++)
                {
                    UpdateWorld();
                }

                // Keeps only the fractional part, so partial updates carry over to the next frame
                // instead of being lost.
                updateSum -= updatesRun;

                // Once a second the counters are published as ups and fps and reset.
                if (TickCount - lastSecond >= 1000)
                {
                    lastSecond = TickCount;

                    ups = updateCount;
                    fps = drawCount;

                    updateCount = 0;
                    drawCount = 0;
                }

                // These run-time figures are microseconds.
                lastRunTook = TickCountMicroseconds - runStart;
                runStart = TickCountMicroseconds;

                rollingRunTime = RollingAverage(rollingRunTime, lastRunTook);
                // Estimates time spent outside update and draw by subtracting their averages from
                // the loop average.
                rollingOtherTime = rollingRunTime - rollingUpdateTime*updatesRun - rollingDrawTime;
            }
        }
        private static float updateSum = 0;
        private static int framesToAvg = 10;

        private static int target_ups = 150;
        /// <summary>
        /// Moves target_ups by (fps - 100) * fps / ups and clamps to 60..200; e.g. fps 110, ups 150
        /// adds 10*110/150 = 7.
        /// </summary>
        private static void setUPStarget()
        {
            if (ups > 0)
                target_ups += ((fps - TARGET_FPS) * fps / ups);
            if (target_ups > MAX_UPS) target_ups = MAX_UPS;
            if (target_ups < MIN_UPS) target_ups = MIN_UPS;
        }

        public static int getFPS
        {
            get { return fps; }
        }
        public static int getUPS
        {
            get { return ups; }
        }

        private static float RollingAverage(float oldAverage, long lastTime)
        {
            // Exponential-style average weighting the new sample by 1/framesToAvg; with 10, old
            // 1000 and new 500 gives 950.
            return ((oldAverage * (framesToAvg - 1)) + lastTime) / framesToAvg;
        }

        const int MIN_UPS = 60;
        const int MAX_UPS = 200;
        const int TARGET_FPS = 100;

        static void Input()
        {
            //update global input
            InputMonitor.UpdateStates();

            //global input
            if (cfg.exit.wasPressed()) //end of game
            {
                shutingDown = true;
            }

            // Every state below the top gets input with onTop false; only the last one receives
            // true.
            for (int i = 0; i < States.Count - 1; i++) //input for all the states that arnt on top
            {
                States[i].Input(false);
            }
            States[States.Count - 1].Input(true); //input for the top state
        }

        //Updating logic

        static long lastUpdate;
        static long lastSecond;
        static int ups;//ups is the number of updates in the last sec
        static int fps;//fps is the number of draws in the last sec

        static int updateCount = 0;//the number of uptates since lastSecond
        static int drawCount = 0;//the number of draws since lastSecond

        static float rollingUpdateTime = 1000;
        static float rollingDrawTime = 1000;
        static float rollingRunTime = 1000;

        static float rollingOtherTime = 1000;

        private static void testing()
        {
            // Figures here assume microsecond timings, hence the 1000000 per second.
            float num = (1000000f - (100f * (rollingDrawTime + rollingOtherTime))) / rollingUpdateTime / 100;

            int f = (int)(1000000f / (rollingDrawTime + rollingOtherTime));
            int u = (int)(1000000f / (rollingUpdateTime + rollingOtherTime));

            Console.WriteLine("FPS: " + f + "  UPS: " + u);
            Console.WriteLine("rollingOtherTime: " + rollingOtherTime);
            Console.WriteLine("num: " + num);
            Console.WriteLine();
        }

        static long runStart;
        static long lastUpdateTook;
        static long lastDrawTook;
        static long lastRunTook;

        static void UpdateWorld()
        {
            lastUpdateTook = TickCountMicroseconds;

            Entities.Physics.CollisionHandler.CollisionChecks = 0;
            Entities.Physics.CollisionHandler.ValidCollisions = 0;
            
            Input();
            Update(); 
            updateCount += 1;//adding to the world update counter

            lastUpdateTook = TickCountMicroseconds - lastUpdateTook;
            rollingUpdateTime = RollingAverage(rollingUpdateTime, lastUpdateTook);
        }

        static void Update()
        {
            // Every update advances the world by one update interval in units of 8 ms, so at 150
            // ups each step is 6.67 / 8 = 0.83.
            float T = 1000f / target_ups / 8; 

            // SDL events are polled inside each update, so with no updates owed in a frame the
            // quit event waits.
            SdlDotNet.Events.Poll();//polling events
            for (int i = 0; i < States.Count - 1; i++) //updating all the states that arnt on top
            {
                States[i].Update(T);
            }
            States[States.Count - 1].Update(T,true); //updating the top state
        }


        //Draw logic

        static void DrawWorld()
        {
            lastDrawTook = TickCountMicroseconds;
            Draw();
            drawCount += 1; //adding to the world draw counter

            lastDrawTook = TickCountMicroseconds - lastDrawTook;
            rollingDrawTime = RollingAverage(rollingDrawTime, lastDrawTook);
        }

        static void Draw()
        {
            // The screen is cleared first; states then draw bottom to top so the top state paints
            // last.
            screen.Fill(Color.FloralWhite);

            for (int i = 0; i < States.Count - 1; i++) //drawing all the states that arnt on top
            {
                States[i].Draw(screen, false);
            }
            States[States.Count - 1].Draw(screen, true); //drawing the top state

            Debugger.Draw(screen);

            screen.Flip();
        }

        /// <summary>
        /// Only the top state can be removed; the InputMonitor stack is popped to stay in step with
        /// States.
        /// </summary>
        public static bool RemoveGameState(GameState gState)
        {
            if (States[States.Count - 1] == gState)
            {
                States.RemoveAt(States.Count - 1);
                InputMonitor.Pop();
                return true;
            }
            Console.WriteLine("WARNING: a state wanted te be removed, but it was no onTop");
            return false;
        }

        /// <summary>
        /// Duplicates are still added after the warning; each add pushes one InputMonitor level.
        /// </summary>
        public static void AddGameState(GameState gState)
        {
            if (States.Contains(gState))
                Console.WriteLine("WARNING: a state was added that was already present!");
            InputMonitor.Push();
            States.Add(gState);
        }

        public static long TickCount
        {
            // Wall-clock milliseconds; DateTime ticks are 100 ns, so TicksPerMillisecond is 10000.
            get { return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond; }
        }

        public static long TickCountMicroseconds
        {
            // Ticks divided by 10 gives microseconds.
            get { return DateTime.Now.Ticks / 10; }
        }
    }
}
