// The "boat" scene: a ship sailing at 6 m/s and turning at 0.5 rad/s, the player and a tamed
// creature aboard. The player jumps off the deck (carry, camera), stands idle while a wave
// knocks him aside (grip), then jumps from a heaving deck and from still ground.
using System;
using UnityEngine;

namespace ValheimHost
{
    internal static class BoatScene
    {
        private const float Speed = 6f, Turn = 0.5f, Heave = 2f;

        private static Ship ship;
        private static Rigidbody hull;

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
            World.Sail(ship, Speed, Turn, 50);

            // A jump off the turning deck, watched until the player is back on his feet.
            Vector3 start = World.Local(ship, player.transform.position), left = body.linearVelocity;
            float deckLag = CameraLag(player), cameraLag = 0f, air = 0f;
            Vector3 midBody = Vector3.zero, midDeck = Vector3.zero;
            player.Jump();
            World.Sail(ship, Speed, Turn, 150, i =>
            {
                if (player.IsOnGround()) return true;
                air += Time.fixedDeltaTime;
                if (i > 0) cameraLag = Mathf.Max(cameraLag, CameraLag(player));
                if (i == 20)
                {
                    midBody = World.Flat(body.linearVelocity);
                    midDeck = World.Flat(hull.GetPointVelocity(player.transform.position));
                }
                return false;
            });
            Vector3 landed = World.Local(ship, player.transform.position);
            Console.WriteLine("Carry: left the deck at " + World.Flat(left) + " m/s; 0.4 s later the body moves "
                + midBody + ", the deck below it " + midDeck);
            Console.WriteLine("Carry: " + (player.GetStandingOnShip() == ship ? "landed on the deck " : "missed the deck, ")
                + World.Flat(landed - start).magnitude.ToString("0.00") + " m from the take-off spot (deck space), after "
                + air.ToString("0.00") + " s in the air");
            Console.WriteLine("Camera: lags the player by " + deckLag.ToString("0.00")
                + " m standing on the deck, at most " + cameraLag.ToString("0.00") + " m in the air over the ship");
            if (player.GetStandingOnShip() != ship)
            {
                // Back aboard, for the rest of the scene.
                player.transform.position = ship.transform.TransformPoint(start);
                body.linearVelocity = Vector3.zero;
                World.Sail(ship, Speed, Turn, 10);
            }

            // Idle on the deck, a wave knocks the player 1 m aside; the spring pulls him back.
            World.Sail(ship, Speed, Turn, 25);
            Vector3 spot = World.Local(ship, player.transform.position);
            player.transform.position += ship.transform.right;
            float pull = 0f;
            World.Sail(ship, Speed, Turn, 50, i =>
            {
                if (i > 0) pull = Mathf.Max(pull, World.Flat(body.linearVelocity - hull.GetPointVelocity(player.transform.position)).magnitude);
                return false;
            });
            Console.WriteLine("Grip: knocked 1 m off his deck spot, pulled back at most " + pull.ToString("0.00")
                + " m/s; after 1 s he stands " + World.Flat(World.Local(ship, player.transform.position) - spot).magnitude.ToString("0.00")
                + " m from it");

            // A jump while the deck heaves up at 2 m/s, then one on still ground.
            World.Sail(ship, Speed, Turn, 5, null, Heave);
            float deckPeak = JumpPeak(ship, player, () => World.Local(ship, player.transform.position).y, Heave);
            string creature = "the tamed creature following him: " + (wolf.InNumShipVolumes > 0 ? "aboard" : "overboard")
                + ", at " + World.Local(ship, wolf.transform.position) + " in deck space";
            player.transform.position = new Vector3(200f, 35f, 0f);
            body.linearVelocity = Vector3.zero;
            World.Frames(10);
            float groundPeak = JumpPeak(ship, player, () => player.transform.position.y - 35f, 0f);
            Console.WriteLine("Deck jump: peak " + deckPeak.ToString("0.00") + " m over a deck heaving up at "
                + Heave.ToString("0.00") + " m/s; " + groundPeak.ToString("0.00") + " m over still ground");
            Console.WriteLine(creature);
        }

        // The highest height jumped, up to landing again, the ship sailing and its deck heaving up at heave m/s.
        internal static float JumpPeak(Ship ship, Player player, Func<float> height, float heave)
        {
            float from = height(), peak = 0f;
            player.Jump();
            World.Sail(ship, Speed, Turn, 150, i =>
            {
                peak = Mathf.Max(peak, height() - from);
                return i > 0 && player.IsOnGround();
            }, heave);
            return peak;
        }

        // How far the camera stands from where it would following the player exactly.
        private static float CameraLag(Player player)
        {
            Vector3 exact = player.m_eye.position - player.transform.forward * GameCamera.instance.m_distance;
            return Vector3.Distance(GameCamera.instance.transform.position, exact);
        }
    }
}
