// The "creatures" scene: a ship sailing at 4 m/s and turning at 0.3 rad/s with tamed creatures on
// its deck, the player riding a lox among them. Shows the ridden lox's slide angle, idle ones
// held on their deck spots, one kept aboard and one taken over from another player.
using System;
using UnityEngine;

namespace ValheimHost
{
    internal static class CreaturesScene
    {
        private const float Speed = 4f, Turn = 0.3f;
        // The session of another player on the same ship.
        private const long OtherPeer = 7;

        private static Ship ship;

        internal static void Run()
        {
            World.Load();
            ship = World.MakeShip(new Vector3(0f, 31f, 0f));
            Player player = World.MakePlayer(new Vector3(1.5f, 31f, 3f));
            Character lox = Make("Lox", new Vector3(0f, 0f, 3f));
            Sadle sadle = World.MakeSaddle(lox);
            player.AttachStart(sadle.m_attachPoint, false, new Vector3(1.5f, -1.2f, 0f));
            Character wolf = Make("Wolf", new Vector3(1f, 0f, 1.5f));
            wolf.GetComponent<MonsterAI>().m_follow = player.gameObject;
            Character boar = Make("Boar", new Vector3(-1f, 0f, -3f));
            boar.GetComponent<MonsterAI>().SetPatrolPoint();
            Character hen = Make("Hen", new Vector3(1f, 0f, -1f));
            Character neck = Make("Neck", new Vector3(-1f, 0f, 0f));
            // Both run by the other player; its plug-in has stamped the neck with its own session.
            hen.GetComponent<ZNetView>().GetZDO().SetOwner(OtherPeer);
            neck.GetComponent<ZNetView>().GetZDO().SetOwner(OtherPeer);
            neck.GetComponent<ZNetView>().GetZDO().Set("renritix.physics.aboardOwner", OtherPeer);
            Console.WriteLine("our session " + ZDOMan.GetSessionID() + ", the other player's " + OtherPeer);
            Console.WriteLine("Footing: slide angle of the ridden lox " + lox.GetSlideAngle().ToString("0.0") + ", the wolf "
                + wolf.GetSlideAngle().ToString("0.0") + ", the player " + player.GetSlideAngle().ToString("0.0"));

            // Once settled, a wave knocks the idle wolf (following the player) and the lox 0.5 m aside.
            Vector3 henSpot = World.Local(ship, hen.transform.position), neckSpot = World.Local(ship, neck.transform.position);
            Func<int, bool> other = i =>
            {
                // The other player moves his creatures with the ship.
                Follow(hen, henSpot);
                Follow(neck, neckSpot);
                return false;
            };
            World.Sail(ship, Speed, Turn, 50, other);
            Vector3 wolfSpot = World.Local(ship, wolf.transform.position), loxSpot = World.Local(ship, lox.transform.position);
            wolf.transform.position += ship.transform.right * 0.5f;
            lox.transform.position += ship.transform.right * 0.5f;
            World.Sail(ship, Speed, Turn, 1, other);
            Console.WriteLine("Deck hold: knocked 0.5 m aside, a frame later the wolf / ridden lox stand "
                + Off(wolf, wolfSpot) + " / " + Off(lox, loxSpot) + " m from their deck spots");

            // Ten seconds of sailing.
            ZDO stay = boar.GetComponent<ZNetView>().GetZDO();
            Vector3 boarStart = World.Local(ship, boar.transform.position), point = stay.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
            int moved = 0;
            World.Sail(ship, Speed, Turn, 500, i =>
            {
                other(i);
                Vector3 now = stay.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
                if (now != point) moved++;
                point = now;
                return false;
            });
            Console.WriteLine("Stay aboard: after 10 s the boar (following no one, told to stay) is " + Aboard(boar) + ", "
                + Off(boar, boarStart) + " m from its first deck spot; its stay point moved with the ship " + moved
                + " times, now " + Utils.DistanceXZ(point, boar.transform.position).ToString("0.00") + " m from it");
            Console.WriteLine("Claim: hen " + Claim(hen) + "; neck " + Claim(neck));
        }

        // A tamed creature (this peer's) at a spot in deck space.
        private static Character Make(string name, Vector3 spot)
        {
            Character creature = World.MakeCreature(ship.transform.TransformPoint(spot));
            creature.name = name;
            return creature;
        }

        private static void Follow(Character creature, Vector3 spot)
        {
            if (creature.GetComponent<ZNetView>().IsOwner()) return;
            creature.transform.position = ship.transform.TransformPoint(spot);
        }

        private static string Claim(Character creature)
        {
            ZDO zdo = creature.GetComponent<ZNetView>().GetZDO();
            return "owner " + zdo.GetOwner() + ", stamped session " + zdo.GetLong("renritix.physics.aboardOwner", 0L)
                + ", take-overs " + zdo.GetInt("renritix.physics.aboardStamp", 0);
        }

        private static string Aboard(Character creature)
        {
            return creature.InNumShipVolumes > 0 ? "aboard" : "overboard";
        }

        private static string Off(Character creature, Vector3 spot)
        {
            return World.Flat(World.Local(ship, creature.transform.position) - spot).magnitude.ToString("0.00");
        }
    }
}
