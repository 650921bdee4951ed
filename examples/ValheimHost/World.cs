// The scenes' shared setup: the session, camera and sea of the stand-in game, the plug-in loaded
// as the mod loader does, and makers for the local player, a ship and a tamed creature.
using System;
using UnityEngine;
using ValheimPhysics;

namespace ValheimHost
{
    internal static class World
    {
        /// <summary>
        /// Opens the session (ZNet), adds the camera and the sea (ZoneSystem), then the plug-in on a
        /// GameObject of its own; its settings come from BepInEx/config/com.renritix.physics.cfg in
        /// the working folder and its log goes to the console.
        /// </summary>
        internal static PhysicsPlugin Load()
        {
            Open();
            return new GameObject("BepInEx_Manager").AddComponent<PhysicsPlugin>();
        }

        /// <summary>Opens the session (ZNet) and adds the camera and the sea (ZoneSystem).</summary>
        internal static void Open()
        {
            new GameObject("_NetScene").AddComponent<ZNet>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        }

        /// <summary>The local player, standing at feet.</summary>
        internal static Player MakePlayer(Vector3 feet)
        {
            Player player = Body<Player>("Player", feet);
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>A tamed creature (MonsterAI, following no one), standing at feet.</summary>
        internal static Character MakeCreature(Vector3 feet)
        {
            Character creature = Body<Character>("Wolf", feet);
            creature.m_tamed = true;
            creature.gameObject.AddComponent<MonsterAI>();
            return creature;
        }

        /// <summary>
        /// A ship whose deck (10 x 4 m, on the "vehicle" layer) has its top at the ship's position,
        /// and a volume from 1 m below it to 3 m above. The host moves it through its Rigidbody.
        /// </summary>
        internal static Ship MakeShip(Vector3 deckTop)
        {
            GameObject ship = new GameObject("Karve");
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
        internal static Sadle MakeSaddle(Character creature)
        {
            GameObject saddle = new GameObject("Saddle");
            saddle.transform.SetParent(creature.transform, false);
            Sadle sadle = saddle.AddComponent<Sadle>();
            sadle.m_attachPoint = new GameObject("attach").transform;
            sadle.m_attachPoint.SetParent(saddle.transform, false);
            sadle.m_attachPoint.localPosition = new Vector3(0f, 1.2f, 0f);
            return sadle;
        }

        /// <summary>Flat still ground, 40 x 40 m, top is the middle of its top face.</summary>
        internal static GameObject MakeGround(Vector3 top)
        {
            GameObject ground = new GameObject("Terrain");
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.transform.position = top + Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            return ground;
        }

        /// <summary>Runs frames (one fixed step each), calling each before every frame with its number.</summary>
        internal static void Frames(int count, Action<int> each = null)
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
        internal static void Sail(Ship ship, float speed, float turn, int frames, Func<int, bool> until = null, float heave = 0f)
        {
            Rigidbody hull = ship.GetComponent<Rigidbody>();
            for (int i = 0; i < frames && (until == null || !until(i)); i++)
            {
                hull.linearVelocity = ship.transform.forward * speed + Vector3.up * heave;
                hull.angularVelocity = new Vector3(0f, turn, 0f);
                Loop.Step();
            }
        }

        /// <summary>A world position in the ship's deck space.</summary>
        internal static Vector3 Local(Ship ship, Vector3 world)
        {
            return ship.transform.InverseTransformPoint(world);
        }

        internal static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        // A character's GameObject: on the "character" layer, with Rigidbody, CapsuleCollider and
        // ZNetView added before the Character, whose Awake takes them.
        private static T Body<T>(string name, Vector3 feet) where T : Character
        {
            GameObject body = new GameObject(name);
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
