/*
 * Loads the player's movement, rotation and magnet bindings from Player.cfg, falling back to WASD,
 * Q, E and Space. The constructor reads the entries through the inherited Read and fills a table
 * that maps names such as "up" or "magnet" to the InputSet instances stored in the fields. It then
 * calls SetTo on every binding whose name matches an entry and skips unknown names.
 */
using System;
using System.Collections.Generic;

namespace Physics.Config.Files
{
    class Player_cfg : ConfigFile
    {
        /// <summary>
        /// The values are the field objects themselves, so a SetTo call through the table changes
        /// what the properties return.
        /// </summary>
        System.Collections.Hashtable map;

        string readFile = "Player.cfg";
        InputSet upkey = new InputSet(SdlDotNet.Key.W);
        InputSet downkey = new InputSet(SdlDotNet.Key.S);
        InputSet leftkey = new InputSet(SdlDotNet.Key.A);
        InputSet rightkey = new InputSet(SdlDotNet.Key.D);
        InputSet aClockWisekey = new InputSet(SdlDotNet.Key.Q);
        InputSet clockWisekey = new InputSet(SdlDotNet.Key.E);
        InputSet magnetkey = new InputSet(SdlDotNet.Key.Space);

        public Player_cfg()
            : base()
        {
            List<ConfigEntry> Entries = Read(configFolder + readFile);
            CreateStringToKeyMap();
            foreach (ConfigEntry e in Entries)
            {
                if (map.ContainsKey(e.Varible))
                    ((InputSet)(map[e.Varible])).SetTo(e.Keys);
            }
        }
        public InputSet up { get { return upkey; } }
        public InputSet down { get { return downkey; } }
        public InputSet left { get { return leftkey; } }
        public InputSet right { get { return rightkey; } }
        public InputSet aClockWise { get { return aClockWisekey; } }
        public InputSet clockWise { get { return clockWisekey; } }
        public InputSet magnet { get { return magnetkey; } }

        private void CreateStringToKeyMap()
        {
            // Returning early once the table exists avoids a duplicate-key exception from
            // Hashtable.Add.
            if (map != null)
                return;
            map = new System.Collections.Hashtable();

            #region Populate String To Key Map

            map.Add("up", upkey);
            map.Add("down", downkey);
            map.Add("left", leftkey);
            map.Add("right", rightkey);
            map.Add("aClockWise", aClockWisekey);
            map.Add("clockWise", clockWisekey);
            map.Add("magnet", magnetkey);

            #endregion
        }
    }
}
