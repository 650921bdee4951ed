/*
 * Reads a config file line by line into entries, keeping only the lines that ConfigEntry.Set
 * accepts; a missing file gives an empty list, so callers keep their defaults.
 */
using System.Collections.Generic;

namespace Physics.Config
{
    internal abstract class ConfigFile
    {
        /// <summary>
        /// Relative folder prefix that subclasses join to their file name, as Creator_cfg does.
        /// </summary>
        protected string configFolder = "Key Configs/";

        public List<ConfigEntry> Read(string filePath)
        {
            List<ConfigEntry> list = new List<ConfigEntry>();

            if (System.IO.File.Exists(filePath))
            {
                System.IO.StreamReader r = System.IO.File.OpenText(filePath);
                while (!r.EndOfStream)
                {
                    ConfigEntry entry = new ConfigEntry();
                    if (entry.Set(r.ReadLine()))
                        list.Add(entry); //this way the file's blank lines and comments arnt added 
                }
                r.Close();
            }
            return list;
        }
    }
}
