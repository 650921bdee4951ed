// Load, boat carry, deck grip, deck jump, ship camera, and settings and unload, through the plug-in as the host loads it, on a ship the host sails.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimHost;
using Xunit;

namespace ValheimPhysics.Tests
{
    [Collection("Plugin")]
    public sealed class BoatTests
    {
        /// <summary>
        /// The forward speed and turn rate every test sails the ship with.
        /// </summary>
        private const float Speed = 6f, Turn = 0.5f;
        private readonly PluginHost host;
        private readonly Ship ship;
        private readonly Player player;
        private readonly Rigidbody body;

        public BoatTests(PluginHost host)
        {
            this.host = host;
            // Clear resets the scene, so each test builds its own ship and player and sails it 50
            // times to settle the player aboard.
            host.Clear();
            ship = host.Ship(new Vector3(0f, 31f, 0f));
            player = host.Player(new Vector3(0f, 31f, -2f));
            body = player.GetComponent<Rigidbody>();
            World.Sail(ship, Speed, Turn, 50);
        }

        [Fact]
        public void LoadBindsSettingsClampsThemPatchesAndLogs()
        {
            string file = Path.Combine(host.Folder, "BepInEx/config/com.renritix.physics.cfg");
            // Destroying the plugin object unloads it. The config then gets an out-of-range
            // MountSlideAngle before the plugin loads again.
            UnityEngine.Object.Destroy(host.Plugin.gameObject);
            File.WriteAllText(file, File.ReadAllText(file).Replace("MountSlideAngle = 85", "MountSlideAngle = 200"));
            string log = Captured(host.Load);
            try
            {
                Assert.Contains("[Info   :Physics] Physics 1.1.0: boat=True, stairs=True, camera=True, mount=True, "
                    + "shipCreatures=True, animations=True", log);
                // The 200 written to the file is clamped to 90 on load.
                Assert.Equal(90f, PhysicsPlugin.MountSlideAngle.Value);
                string text = File.ReadAllText(file);
                foreach (string section in new[] { "General", "Tuning", "Stairs", "Mounts", "Ship creatures", "Diving", "Mount animations" })
                {
                    Assert.Contains("[" + section + "]", text);
                }
                // Each method patched under the plugin's id is named as Type.Method.
                string[] patched = Patched().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
                foreach (string method in new[] { "Character.ApplyGroundForce", "Character.UpdateWalking", "Character.Jump",
                    "Character.GetSlideAngle", "GameCamera.UpdateBaseOffset", "BaseAI.IdleMovement" })
                {
                    Assert.Contains(method, patched);
                }
            }
            finally { PhysicsPlugin.MountSlideAngle.Value = 85f; }
        }

        [Theory]
        [InlineData(1f)]
        [InlineData(0f)]
        public void CarryKeepsTheDeckVelocityChangeInTheAir(float strength)
        {
            host.Set(PhysicsPlugin.Strength, strength);
            // The horizontal velocity at take-off, before the ship turns further under the player.
            Vector3 left = World.Flat(body.linearVelocity);
            player.Jump();
            World.Sail(ship, Speed, Turn, 20);
            Vector3 deck = World.Flat(ship.GetComponent<Rigidbody>().GetPointVelocity(player.transform.position));
            Assert.False(player.IsOnGround());
            // At Strength 1 the body keeps pace with the turning deck below it; at 0 it keeps the
            // velocity it left with (vanilla keeps none of it).
            Assert.True((World.Flat(body.linearVelocity) - (strength > 0f ? deck : left)).magnitude < 0.05f);
            // Twenty turning steps must move the deck velocity by more than 1, so that the two
            // strengths give different results.
            Assert.True((deck - left).magnitude > 1f);
        }

        [Fact]
        public void IdleOwnerIsPulledBackNoFasterThanTheGripLimit()
        {
            // Shifts the player one unit sideways on the deck, then measures after one step how
            // fast it is pulled back relative to the deck point under it.
            player.transform.position += ship.transform.right;
            World.Sail(ship, Speed, Turn, 1);
            Vector3 pull = World.Flat(body.linearVelocity - ship.GetComponent<Rigidbody>().GetPointVelocity(player.transform.position));
            // Vanilla would pull at 10 m/s; DeckGripLimit is 2.
            Assert.InRange(pull.magnitude, 1.9f, 2.01f);
        }

        [Fact]
        public void JumpFromAHeavingDeckIsAsHighAsFromStillGround()
        {
            World.Sail(ship, Speed, Turn, 5, null, 2f);
            // The deck jump is measured in the ship's local frame, so the deck's heave does not
            // count. The ground jump is measured from the ground height of 35.
            float deck = BoatScene.JumpPeak(ship, player, () => World.Local(ship, player.transform.position).y, 2f);
            // Flat ground at x 200 gives the reference jump after five frames to settle.
            host.Ground(new Vector3(200f, 35f, 0f));
            player.transform.position = new Vector3(200f, 35f, 0f);
            body.linearVelocity = Vector3.zero;
            PluginHost.Frames(5);
            float ground = BoatScene.JumpPeak(ship, player, () => player.transform.position.y - 35f, 0f);
            Assert.InRange(deck, ground - 0.05f, ground + 0.05f);
        }

        [Fact]
        public void CameraFollowsThePlayerInTheAirOverTheShip()
        {
            player.Jump();
            World.Sail(ship, Speed, Turn, 10);
            // The expected camera position is m_distance behind the eye, along the player's
            // forward axis.
            Vector3 exact = player.m_eye.position - player.transform.forward * GameCamera.instance.m_distance;
            Assert.True(Vector3.Distance(GameCamera.instance.transform.position, exact) < 0.001f);
        }

        // Each of these settings drops the kept deck state: changed and set back in the air, the
        // carry ends.
        [Theory]
        [InlineData("EnabledMod")]
        [InlineData("PlayersOnly")]
        [InlineData("SmoothStairClimb")]
        [InlineData("StairFeet")]
        [InlineData("RampClearance")]
        public void SettingChangeClearsKeptState(string name)
        {
            player.Jump();
            World.Sail(ship, Speed, Turn, 5);
            Assert.True(World.Flat(body.linearVelocity).magnitude > 5f);
            // Reads each private static setting by name. A bool is flipped twice and a float
            // nudged by 0.01 and set back, so the value ends where it began and only the change
            // itself takes effect.
            object setting = typeof(PhysicsPlugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            ConfigEntry<bool> flag = setting as ConfigEntry<bool>;
            ConfigEntry<float> number = setting as ConfigEntry<float>;
            if (flag != null) { flag.Value = !flag.Value; flag.Value = !flag.Value; }
            else { float v = number.Value; number.Value = v + 0.01f; number.Value = v; }
            World.Sail(ship, Speed, Turn, 1);
            // One step later the horizontal velocity is almost zero, showing that the carried deck
            // velocity was dropped.
            Assert.True(World.Flat(body.linearVelocity).magnitude < 0.01f);
        }

        [Fact]
        public void UnloadRemovesEveryPatch()
        {
            Character lox = host.Creature(new Vector3(0f, 31f, 2f));
            player.AttachStart(World.MakeSaddle(lox).m_attachPoint, false, Vector3.right);
            // The ridden lox takes the 85 from MountSlideAngle. Once unloaded, the unpatched 45
            // returns.
            Assert.Equal(85f, lox.GetSlideAngle());
            // The finally block reloads the plugin so later tests in the collection still find it
            // in place.
            UnityEngine.Object.Destroy(host.Plugin.gameObject);
            try
            {
                Assert.Empty(Patched());
                Assert.Equal(45f, lox.GetSlideAngle());
            }
            finally { host.Load(); }
        }

        private static MethodBase[] Patched()
        {
            // Harmony reports patched methods from every owner, so only those patched under the
            // plugin's id are kept.
            return Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("com.renritix.physics")).ToArray();
        }

        internal static string Captured(Action action)
        {
            // The console writer is swapped for a string buffer around the action and is always
            // restored, even if the action throws.
            TextWriter console = Console.Out;
            StringWriter text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(console); }
            return text.ToString();
        }
    }
}
