// The "boat" scene: a ship sailing at 6 m/s and turning at 0.5 rad/s, the player and a tamed
// creature aboard. The player jumps off the deck (B2 carry, B5 camera), stands idle while a wave
// knocks him aside (B3 grip), then jumps from a heaving deck and from still ground (B4).
using System;
using UnityEngine;

namespace ValheimHost
{
    internal static class BoatScene
    {
        private const float Speed = 6f, Turn = 0.5f, Heave = 2f;

        private static Ship ship;
        private static Rigidbody hull;
        private static float rise;

        internal static void Run()
        {
            World.Load();
            World.MakeGround(new Vector3(200f, 35f, 0f));
            ship = World.MakeShip(new Vector3(0f, 31f, 0f));
            hull = ship.GetComponent<Rigidbody>();
            Player player = World.MakePlayer(new Vector3(0f, 31f, -2f));
            Character wolf = World.MakeCreature(new Vector3(1f, 31f, 2f));
            wolf.GetComponent<MonsterAI>().m_follow = player.gameObject;
            Rigidbody body = player.GetComponent<Rigidbody>();
            Sail(50);

            // B2 and B5: a jump off the turning deck, watched until the player is back on his feet.
            Vector3 start = Local(player.transform.position), left = body.linearVelocity;
            float deckLag = CameraLag(player), cameraLag = 0f, air = 0f;
            Vector3 midBody = Vector3.zero, midDeck = Vector3.zero;
            player.Jump();
            Sail(150, i =>
            {
                if (player.IsOnGround()) return true;
                air += Time.fixedDeltaTime;
                if (i > 0) cameraLag = Mathf.Max(cameraLag, CameraLag(player));
                if (i == 20)
                {
                    midBody = Flat(body.linearVelocity);
                    midDeck = Flat(hull.GetPointVelocity(player.transform.position));
                }
                return false;
            });
            Vector3 landed = Local(player.transform.position);
            Console.WriteLine("B2 carry: left the deck at " + World.V(Flat(left)) + " m/s; 0.4 s later the body moves "
                + World.V(midBody) + ", the deck below it " + World.V(midDeck));
            Console.WriteLine("B2 carry: " + (player.GetStandingOnShip() == ship ? "landed on the deck " : "missed the deck, ")
                + Flat(landed - start).magnitude.ToString("0.00") + " m from the take-off spot (deck space), after "
                + air.ToString("0.00") + " s in the air");
            Console.WriteLine("B5 camera: lags the player by " + deckLag.ToString("0.00")
                + " m standing on the deck, at most " + cameraLag.ToString("0.00") + " m in the air over the ship");
            if (player.GetStandingOnShip() != ship)
            {
                // Back aboard, for the rest of the scene.
                player.transform.position = ship.transform.TransformPoint(start);
                body.linearVelocity = Vector3.zero;
                Sail(10);
            }

            // B3: idle on the deck, a wave knocks the player 1 m aside; the spring pulls him back.
            Sail(25);
            Vector3 spot = Local(player.transform.position);
            player.transform.position += ship.transform.right;
            float pull = 0f;
            Sail(50, i =>
            {
                if (i > 0) pull = Mathf.Max(pull, Flat(body.linearVelocity - hull.GetPointVelocity(player.transform.position)).magnitude);
                return false;
            });
            Console.WriteLine("B3 grip: knocked 1 m off his deck spot, pulled back at most " + pull.ToString("0.00")
                + " m/s; after 1 s he stands " + Flat(Local(player.transform.position) - spot).magnitude.ToString("0.00")
                + " m from it");

            // B4: a jump while the deck heaves up at 2 m/s, then one on still ground.
            rise = Heave;
            Sail(5);
            float deckPeak = JumpPeak(player, () => Local(player.transform.position).y);
            rise = 0f;
            string creature = "the tamed creature following him: " + (wolf.InNumShipVolumes > 0 ? "aboard" : "overboard")
                + ", at " + World.V(Local(wolf.transform.position)) + " in deck space";
            player.transform.position = new Vector3(200f, 35f, 0f);
            body.linearVelocity = Vector3.zero;
            World.Frames(10);
            float groundPeak = JumpPeak(player, () => player.transform.position.y - 35f);
            Console.WriteLine("B4 deck jump: peak " + deckPeak.ToString("0.00") + " m over a deck heaving up at "
                + Heave.ToString("0.00") + " m/s; " + groundPeak.ToString("0.00") + " m over still ground");
            Console.WriteLine(creature);
        }

        // Frames of sailing: the host keeps the ship on its heading, turning, heaving at rise.
        // until, when given, is asked before each frame and ends the run by returning true.
        private static void Sail(int frames, Func<int, bool> until = null)
        {
            for (int i = 0; i < frames; i++)
            {
                if (until != null && until(i)) return;
                hull.linearVelocity = ship.transform.forward * Speed + Vector3.up * rise;
                hull.angularVelocity = new Vector3(0f, Turn, 0f);
                Loop.Step();
            }
        }

        // The highest height jumped, up to landing again.
        private static float JumpPeak(Player player, Func<float> height)
        {
            float from = height(), peak = 0f;
            player.Jump();
            Sail(150, i =>
            {
                peak = Mathf.Max(peak, height() - from);
                return i > 0 && player.IsOnGround();
            });
            return peak;
        }

        private static Vector3 Local(Vector3 world)
        {
            return ship.transform.InverseTransformPoint(world);
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        // How far the camera stands from where it would following the player exactly.
        private static float CameraLag(Player player)
        {
            Vector3 exact = player.m_eye.position - player.transform.forward * GameCamera.instance.m_distance;
            return Vector3.Distance(GameCamera.instance.transform.position, exact);
        }
    }
}
