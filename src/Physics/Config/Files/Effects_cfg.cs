/*
 * Loads the key and mouse-button bindings for the effect toggles from Effects.cfg, starting from
 * built-in defaults. The constructor reads the file's entries through the inherited Read. It then
 * builds a name-to-binding table whose values are the same InputSet objects held in the fields,
 * and calls SetTo on each binding whose name matches an entry. Entries with unknown names are
 * ignored, and bindings with no entry keep their defaults.
 */
using System;
using System.Collections.Generic;

namespace Physics.Config.Files
{
    class Effects_cfg : ConfigFile
    {
        /// <summary>
        /// Keyed by the exact variable names expected in the file, and built by
        /// CreateStringToKeyMap before any entry is looked up.
        /// </summary>
        System.Collections.Hashtable map;


        string readFile = "Effects.cfg";
        public InputSet gravitykey = new InputSet(SdlDotNet.Key.G);
        public InputSet drawVelocitykey = new InputSet(SdlDotNet.Key.V);
        public InputSet mouseForcekey = new InputSet(SdlDotNet.MouseButton.PrimaryButton);
        public InputSet mouseWindkey = new InputSet(SdlDotNet.MouseButton.SecondaryButton);
        public InputSet gravWellkey = new InputSet(SdlDotNet.MouseButton.MiddleButton);
        public InputSet mouseLockkey = new InputSet(SdlDotNet.Key.Return);
        public InputSet airFrictionkey = new InputSet(SdlDotNet.Key.U);
        public InputSet antiAliasingkey = new InputSet(SdlDotNet.Key.L);

        public Effects_cfg() : base()
        {
            List<ConfigEntry> Entries = Read(configFolder + readFile);
            CreateStringToKeyMap();
            foreach (ConfigEntry e in Entries)
            {
                // The lookup is by exact string, so a name spelled or cased differently from the
                // table keys is skipped silently. Matching entries are applied in file order.
                if(map.ContainsKey(e.Varible))
                    ((InputSet)(map[e.Varible])).SetTo(e.Keys);
            }
        }
        public InputSet gravity { get { return gravitykey; } }
        public InputSet drawVelocity { get { return drawVelocitykey; } }
        public InputSet mouseForce { get { return mouseForcekey; } }
        public InputSet mouseWind { get { return mouseWindkey; } }
        public InputSet gravWell { get { return gravWellkey; } }
        public InputSet mouseLock { get { return mouseLockkey; } }
        public InputSet airFriction { get { return airFrictionkey; } }
        public InputSet antiAliasing { get { return antiAliasingkey; } }

        private void CreateStringToKeyMap()
        {
            // The guard stops a second call from re-adding keys, which Hashtable.Add would reject
            // with an exception.
            if (map != null)
                return;
            map = new System.Collections.Hashtable();

            #region Populate String To Key Map

            map.Add("gravity", gravitykey);
            map.Add("drawVelocity", drawVelocitykey);
            map.Add("mouseForce", mouseForcekey);
            map.Add("mouseWind", mouseWindkey);
            map.Add("gravWell", gravWellkey);
            map.Add("mouseLock", mouseLockkey);
            map.Add("airFriction", airFrictionkey);
            map.Add("antiAliasing", antiAliasingkey);

            #endregion
        }
    }
}
