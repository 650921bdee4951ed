// The host's part for the plug-in: loads it as the mod loader does (a GameObject with PhysicsPlugin
// added, its config file BepInEx/config/com.renritix.physics.cfg in the working folder), builds the
// small piece of the stand-in game a scene needs, plays the player's part and prints what changed.
using System;
using System.Collections.Generic;

namespace ValheimHost
{
    internal static class Program
    {
        private static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>
        {
            { "stairs", StairsScene.Run },
            { "boat", BoatScene.Run },
            { "creatures", CreaturesScene.Run },
            { "dive", DiveScene.Run },
            { "mount", MountScene.Run },
        };

        private static int Main(string[] args)
        {
            Action scene;
            if (args.Length != 1 || !Scenes.TryGetValue(args[0], out scene))
            {
                Console.WriteLine("usage: mono ValheimHost.exe <" + string.Join("|", Scenes.Keys) + ">");
                return 2;
            }
            scene();
            return 0;
        }
    }
}
