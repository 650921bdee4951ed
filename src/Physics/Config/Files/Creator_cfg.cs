/*
 * Holds the input bindings for the creation actions, each with a built-in default. The constructor
 * reads Creator.cfg and builds a name-to-binding map. It then rebinds every entry whose name is in
 * the map through SetTo, and names not in the map are ignored. The bool methods fire on a fresh
 * press, or on every update while held if the per-frame modifier is also down. The InputSet
 * properties are for callers that only want the press.
 */
using System.Collections.Generic;
using SdlDotNet;
using Physics.Config;

namespace Physics.Config.Files
{
    internal class Creator_cfg : ConfigFile
    {
        /// <summary>
        /// Maps names to the same InputSet objects the fields hold, so SetTo through the map
        /// changes what the accessors read.
        /// </summary>
        System.Collections.Hashtable map;
        string readFile = "Creator.cfg";

        /// <summary>
        /// Modifier key: while it is held, the bool actions below fire on every update the action
        /// key is down instead of only on the press.
        /// </summary>
        InputSet perframekey = new InputSet(Key.LeftControl);

        InputSet addBall1key = new InputSet(Key.One);
        InputSet addBall2key = new InputSet(Key.Two);
        InputSet removeBallkey = new InputSet(Key.Three);
        InputSet removeAllBallskey = new InputSet(Key.Four);

        InputSet removePolykey = new InputSet(Key.Nine);
        InputSet removeAllPolyskey = new InputSet(Key.Zero);

        InputSet printNumBallskey = new InputSet(Key.N);

        InputSet addWindParticleskey = new InputSet(Key.Minus);

        InputSet addPointkey = new InputSet(MouseButton.PrimaryButton);
        InputSet removePointkey = new InputSet(MouseButton.SecondaryButton);

        public Creator_cfg()
        {
            List<ConfigEntry> Entries = Read(configFolder + readFile);

            // The map must exist before the loop below looks names up.
            CreateStringToKeyMap();

            foreach (ConfigEntry entry in Entries)
            {
                if (map.ContainsKey(entry.Varible))
                    ((InputSet)map[entry.Varible]).SetTo(entry.Keys);
            }
        }

        public bool addBall1()
        {
            // Example: holding One with LeftControl down adds a ball on each update, while holding
            // One alone adds a single ball on the press.
            return addBall1key.wasPressed() || (addBall1key.isPressed() && perframekey.isPressed());
        }

        public bool addBall2()
        {
            return addBall2key.wasPressed() || (addBall2key.isPressed() && perframekey.isPressed());
        }

        public bool removeBall()
        {
            return removeBallkey.wasPressed() || (removeBallkey.isPressed() && perframekey.isPressed());
        }

        public InputSet removeAllBalls { get { return removeAllBallskey; } }

        public bool removePoly()
        {
            return removePolykey.wasPressed() || (removePolykey.isPressed() && perframekey.isPressed());
        }

        public InputSet removeAllPolys { get { return removeAllPolyskey; } }

        public InputSet printNumBalls { get { return printNumBallskey; } }

        public InputSet addWindParticles { get { return addWindParticleskey; } }

        public bool addPoint()
        {
            return addPointkey.wasPressed() || (addPointkey.isPressed() && perframekey.isPressed());
        }

        public bool removePoint()
        {
            return removePointkey.wasPressed() || (removePointkey.isPressed() && perframekey.isPressed());
        }

        private void CreateStringToKeyMap()
        {
            // The guard builds the map only once; a second Hashtable.Add of an existing name would
            // throw.
            if (map != null)
                return;
            map = new System.Collections.Hashtable();

            map.Add("perframe", perframekey);

            map.Add("addBall1", addBall1key);
            map.Add("addBall2", addBall2key);
            map.Add("removeBall", removeBallkey);
            map.Add("removeAllBalls", removeAllBallskey);

            map.Add("removePoly", removePolykey);
            map.Add("removeAllPolys", removeAllPolyskey);

            map.Add("printNumBalls", printNumBallskey);

            // Two names point at the same InputSet, so either spelling in the file rebinds the
            // wind toggle; if both appear, the later line wins.
            map.Add("addWindP", addWindParticleskey);
            map.Add("addWindParticles", addWindParticleskey);

            map.Add("addPoint", addPointkey);
            map.Add("removePoint", removePointkey);
        }
    }
}
