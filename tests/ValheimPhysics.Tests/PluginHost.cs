// The plug-in loaded once, as the mod loader does, for every test class in the "Plugin" collection
// (its patches and settings are static, so these tests do not run in parallel). Each test class
// calls Clear() in its constructor: what the last test made is destroyed and its settings restored.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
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
            new GameObject("_NetScene").AddComponent<ZNet>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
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

        public Player Player(Vector3 feet)
        {
            Player player = Body<Player>("Player", feet);
            global::Player.m_localPlayer = player;
            return player;
        }

        /// <summary>A tamed creature (MonsterAI, following no one).</summary>
        public Character Creature(Vector3 feet)
        {
            Character creature = Body<Character>("Wolf", feet);
            creature.m_tamed = true;
            creature.gameObject.AddComponent<MonsterAI>();
            return creature;
        }

        /// <summary>A ship: deck 4 x 10 m on "vehicle" with its top at deckTop, a volume 1 m below to 3 m above.</summary>
        public Ship Ship(Vector3 deckTop)
        {
            GameObject ship = Made(new GameObject("Karve"));
            ship.transform.position = deckTop;
            ship.AddComponent<Rigidbody>().useGravity = false;
            ship.AddComponent<ZNetView>();
            Ship result = ship.AddComponent<Ship>();
            BoxCollider deck = Child(ship, "deck", LayerMask.NameToLayer("vehicle"), new Vector3(0f, -0.25f, 0f));
            deck.size = new Vector3(4f, 0.5f, 10f);
            BoxCollider volume = Child(ship, "volume", 0, new Vector3(0f, 1f, 0f));
            volume.size = new Vector3(4f, 4f, 10f);
            volume.isTrigger = true;
            return result;
        }

        /// <summary>A saddle on the creature, its seat 1.2 m above the creature's feet.</summary>
        public Sadle Saddle(Character creature)
        {
            GameObject saddle = new GameObject("Saddle");
            saddle.transform.SetParent(creature.transform, false);
            Sadle sadle = saddle.AddComponent<Sadle>();
            sadle.m_attachPoint = new GameObject("attach").transform;
            sadle.m_attachPoint.SetParent(sadle.transform, false);
            sadle.m_attachPoint.localPosition = new Vector3(0f, 1.2f, 0f);
            return sadle;
        }

        /// <summary>Flat still ground, 40 x 40 m, top is the middle of its top face.</summary>
        public void Ground(Vector3 top)
        {
            GameObject ground = Made(new GameObject("Terrain"));
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.transform.position = top + Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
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
            for (int i = 0; i < count; i++)
            {
                if (each != null) each(i);
                Loop.Step();
            }
        }

        /// <summary>
        /// Frames of the host sailing the ship: each frame it keeps speed m/s along its heading,
        /// plus heave m/s up, turning at turn rad/s. until, when given, is asked before each frame
        /// with its number and ends the run by returning true.
        /// </summary>
        public static void Sail(Ship ship, float speed, float turn, int frames, Func<int, bool> until = null, float heave = 0f)
        {
            Rigidbody hull = ship.GetComponent<Rigidbody>();
            for (int i = 0; i < frames && (until == null || !until(i)); i++)
            {
                hull.linearVelocity = ship.transform.forward * speed + Vector3.up * heave;
                hull.angularVelocity = new Vector3(0f, turn, 0f);
                Loop.Step();
            }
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

        private GameObject Made(GameObject gameObject)
        {
            made.Add(gameObject);
            return gameObject;
        }

        // On the "character" layer, with Rigidbody, CapsuleCollider and ZNetView added before the
        // Character, whose Awake takes them.
        private T Body<T>(string name, Vector3 feet) where T : Character
        {
            GameObject body = Made(new GameObject(name));
            body.layer = LayerMask.NameToLayer("character");
            body.transform.position = feet;
            body.AddComponent<Rigidbody>();
            body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            body.AddComponent<ZNetView>();
            return body.AddComponent<T>();
        }

        private static BoxCollider Child(GameObject parent, string name, int layer, Vector3 local)
        {
            GameObject child = new GameObject(name);
            child.layer = layer;
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = local;
            return child.AddComponent<BoxCollider>();
        }
    }
}
