/*
 * Loads the pause and polygon-creation bindings from States.cfg over defaults of P and C, using
 * the same read, name lookup and SetTo steps as the other config classes. Names other than "pause"
 * and "createPoly" are ignored.
 */
using System;
using System.Collections.Generic;

namespace Physics.Config.Files
{
    class States_cfg : ConfigFile
    {
        System.Collections.Hashtable map;

        string readFile = "States.cfg";
        InputSet pausekey = new InputSet(SdlDotNet.Key.P);
        InputSet createPolykey = new InputSet(SdlDotNet.Key.C);

        public States_cfg()
            : base()
        {
            List<ConfigEntry> Entries = Read(configFolder + readFile);
            CreateStringToKeyMap();
            foreach (ConfigEntry e in Entries)
            {
                // A matching entry replaces the default held in the field, because the table holds
                // that same InputSet.
                if (map.ContainsKey(e.Varible))
                    ((InputSet)(map[e.Varible])).SetTo(e.Keys);
            }
        }
        public InputSet pause { get { return pausekey; } }
        public InputSet createPoly { get { return createPolykey; } }

        private void CreateStringToKeyMap()
        {
            if (map != null)
                return;
            map = new System.Collections.Hashtable();

            #region Populate String To Key Map

            map.Add("pause", pausekey);
            map.Add("createPoly", createPolykey);

            #endregion
        }
    }
}
