// Stand-in for the BepInEx mod loader: the plug-in base class and its attributes. The plug-in is
// loaded as the loader does it: a GameObject with the plug-in component added, its settings in
// BepInEx/config/<GUID>.cfg under the working folder and its log on the console.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null)
            {
                throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            }
            string folder = Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
            Config = new ConfigFile(Path.Combine(folder, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}
