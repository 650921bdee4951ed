/*
 * Loads the debugger's key bindings from Debugger.cfg over built-in defaults. Each field starts
 * with a default key; the constructor reads the file's entries, builds a name-to-binding table,
 * and calls SetTo on the matching binding for each entry. Entries whose name is not in the table
 * are skipped. The properties return the same InputSet objects the table holds, so whatever SetTo
 * changes is what callers see.
 */
using System.Collections.Generic;
using System.Collections;
using SdlDotNet;

namespace Physics.Config.Files
{
    class Debugger_cfg : ConfigFile
    {
        private string readFile = "Debugger.cfg";

        private InputSet fpskey = new InputSet(SdlDotNet.Key.Comma);
        private InputSet collInfokey = new InputSet(SdlDotNet.Key.Period);
        private InputSet clearParticleskey = new InputSet(SdlDotNet.Key.X);
        private InputSet showGridskey = new InputSet(SdlDotNet.Key.M);
        private InputSet oldCollkey = new InputSet(SdlDotNet.Key.B);
        private InputSet futureCollkey = new InputSet(SdlDotNet.Key.H);

        public Debugger_cfg()
        {
            // Field initializers have already run by this point, so the table built next holds the
            // default bindings that the file then overrides.
            List<ConfigEntry> entries = Read(configFolder + readFile);

            // Must come before the loop, because the loop looks up every entry name in the table.
            CreateStringToKeyMap();


            foreach (ConfigEntry entry in entries)
            {
                // Lookup is an exact, case-sensitive string match against the six names added in
                // CreateStringToKeyMap; anything else is ignored and that binding keeps its
                // default.
                if (map.ContainsKey(entry.Varible))
                {
                    InputSet set = (InputSet)map[entry.Varible];
                    // set is the same object as the field, so the change is in place and the
                    // matching property reflects it.
                    set.SetTo(entry.Keys);
                }
            }
        }

        public InputSet fps
        {
            get { return fpskey; }
        }
        public InputSet collInfo
        {
            get { return collInfokey; }
        }
        public InputSet clearParticles
        {
            get { return clearParticleskey; }
        }
        public InputSet showGrids
        {
            get { return showGridskey; }
        }
        public InputSet oldColl
        {
            get { return oldCollkey; }
        }
        public InputSet futureColl
        {
            get { return futureCollkey; }
        }

        private Hashtable map = null;
        private void CreateStringToKeyMap()
        {
            // Once the table exists it is not rebuilt, so repeated calls neither re-add keys nor
            // throw on duplicates.
            if (map != null) return;

            map = new Hashtable();
            map.Add("fps", fpskey);
            map.Add("collInfo", collInfokey);
            map.Add("clearParticles", clearParticleskey);
            map.Add("showGrids", showGridskey);
            map.Add("oldColl", oldCollkey);
            map.Add("futureColl", futureCollkey);
        }
    }
}
