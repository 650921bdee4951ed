// The plug-in loaded once, as the mod loader does, for every test class in the "Plugin" collection
// (its patches and settings are static, so these tests do not run in parallel). Each test class
// calls Clear() in its constructor: what the last test made is destroyed and its settings restored.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using ValheimHost;
using ValheimPhysics;
using Xunit;

namespace ValheimPhysics.Tests
{
    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginHost>
    {
    }

    public sealed class PluginHost : IDisposable
    {
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly List<Action> undo = new List<Action>();

        /// <summary>The working folder, holding BepInEx/config/com.renritix.physics.cfg.</summary>
        public string Folder { get; private set; }
        public PhysicsPlugin Plugin { get; private set; }

        public PluginHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ValheimPhysics.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            World.Open();
            Load();
        }

        /// <summary>Adds the plug-in on a GameObject of its own, in the working folder.</summary>
        public void Load()
        {
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Folder;
            try { Plugin = new GameObject("BepInEx_Manager").AddComponent<PhysicsPlugin>(); }
            finally { Environment.CurrentDirectory = current; }
        }

        // The example host's makers; what they make is destroyed at the next Clear().
        public Player Player(Vector3 feet)
        {
            return Made(World.MakePlayer(feet));
        }

        public Character Creature(Vector3 feet)
        {
            return Made(World.MakeCreature(feet));
        }

        public Ship Ship(Vector3 deckTop)
        {
            return Made(World.MakeShip(deckTop));
        }

        public void Ground(Vector3 top)
        {
            made.Add(World.MakeGround(top));
        }

        /// <summary>Destroys the part's GameObject at the next Clear().</summary>
        public T Made<T>(T part) where T : Component
        {
            made.Add(part.gameObject);
            return part;
        }

        /// <summary>Sets a setting until the next Clear().</summary>
        public void Set<T>(ConfigEntry<T> setting, T value)
        {
            T old = setting.Value;
            undo.Add(() => setting.Value = old);
            setting.Value = value;
        }

        /// <summary>Runs frames (one fixed step each), calling each before every frame with its number.</summary>
        public static void Frames(int count, Action<int> each = null)
        {
            World.Frames(count, each);
        }

        public void Clear()
        {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
            foreach (GameObject gameObject in made) UnityEngine.Object.Destroy(gameObject);
            made.Clear();
        }

        public void Dispose()
        {
            Clear();
            if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
        }
    }
}
