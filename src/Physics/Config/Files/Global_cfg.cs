/*
 * Loads the single global binding, exit, from Global.cfg. It starts as Escape and is replaced in
 * place by SetTo when the file has an "exit" entry. Any other entry name is ignored.
 */
using System.Collections.Generic;
using System.Collections;
using SdlDotNet;

namespace Physics.Config.Files
{
    class Global_cfg : ConfigFile
    {
        private string readFile = "Global.cfg";
        private InputSet exitkey = new InputSet(SdlDotNet.Key.Escape);

        public Global_cfg()
        {
            List<ConfigEntry> entries = Read(configFolder + readFile);
            // The table has to exist before the loop below looks up entry names in it.
            CreateStringToKeyMap();
            foreach (ConfigEntry entry in entries)
            {
                if(map.ContainsKey(entry.Varible))
                {
                    InputSet set = (InputSet)map[entry.Varible];
                    set.SetTo(entry.Keys);
                }
            }
        }
        public InputSet exit
        {
            get { return exitkey; }
        }

        private Hashtable map = null;
        private void CreateStringToKeyMap()
        {
            // Returns early if the table was already built, so the single "exit" key is never
            // added twice.
            if (map != null) return;

            map = new Hashtable();
            map.Add("exit", exitkey);
           
        }
    }
}
