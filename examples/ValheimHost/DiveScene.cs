// The "dive" scene: the player runs and jumps from a cliff edge 5 m over water 40 m deep,
// from the same cliff over a shelf 1 m under the water, and from a ship's rail 1.2 m over deep
// water. Each jump prints whether it became a dive, then the feet's height over the water, the
// visual's pitch and how far the visual is sunk under the body, every 0.2 s. (The stand-in game
// has no swimming: a body in the water sinks on to the bottom.)
using System;
using UnityEngine;
using ValheimPhysics.Motion;

namespace ValheimHost
{
    internal static class DiveScene
    {
        internal static void Run()
        {
            World.Load();
            float water = ZoneSystem.instance.m_waterLevel;
            Console.WriteLine("HeadfirstDive=" + MotionSettings.DiveEnabled.Value + " MinHeight=" + MotionSettings.MinHeight.Value
                + " MinDepth=" + MotionSettings.MinDepth.Value + " RunUpStep=" + MotionSettings.Step.Value
                + " ExtraSink=" + MotionSettings.ExtraSink.Value + "; the sea at " + water.ToString("0.0"));

            World.MakeGround(new Vector3(0f, water + 5f, -20f));
            World.MakeGround(new Vector3(0f, water - 40f, 20f));
            Jump("cliff edge 5 m over water 40 m deep", new Vector3(0f, water + 5f, -4f));

            World.MakeGround(new Vector3(100f, water + 5f, -20f));
            World.MakeGround(new Vector3(100f, water - 1f, 20f));
            Jump("cliff edge 5 m over a shelf 1 m under the water", new Vector3(100f, water + 5f, -4f));

            World.MakeShip(new Vector3(200f, water + 1.2f, 0f));
            World.MakeGround(new Vector3(200f, water - 40f, 10f));
            Jump("ship's rail 1.2 m over water 40 m deep", new Vector3(200f, water + 1.2f, 1f));
        }

        /// <summary>
        /// A new local player runs forward from start, jumps 1.2 m before the edge, so the run-up
        /// step still ends on it, and keeps running; then 4.6 s are watched.
        /// </summary>
        private static void Jump(string from, Vector3 start)
        {
            if (Player.m_localPlayer) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player player = World.MakePlayer(start);
            Animator rig = MountScene.MakeRig(player);
            Transform visual = rig.transform, hips = rig.GetBoneTransform(HumanBodyBones.Hips);
            float standing = hips.position.y - player.transform.position.y;
            float water = ZoneSystem.instance.m_waterLevel;
            float edge = start.z + 2.8f;
            player.SetMoveDir(Vector3.forward);
            while (player.transform.position.z < edge) Loop.Step();
            player.Jump();
            Diver diver = player.GetComponent<Diver>();
            bool dive = diver && diver.Diving;
            Console.WriteLine();
            Console.WriteLine("Jump from the " + from + " at z=" + player.transform.position.z.ToString("0.00")
                + ": " + (dive ? "a headfirst dive" : "a normal jump"));
            float left = -1f, ended = -1f;
            for (int i = 1; i <= 230; i++)
            {
                Loop.Step();
                float t = i * Time.fixedDeltaTime;
                if (left < 0f && !player.IsOnGround()) left = t;
                if (ended < 0f && dive && !diver.Diving) ended = t;
                if (i % 10 != 0) continue;
                float feet = player.transform.position.y - water;
                float pitch = Vector3.SignedAngle(player.transform.up, visual.up, player.transform.right);
                float sink = standing - (hips.position.y - player.transform.position.y);
                Console.WriteLine(string.Format("  t {0:0.0} s  feet {1,6:0.00} m {2,-8} pitch {3,6:0.0}  sink {4:0.00} m  {5}",
                    t, feet, player.IsOnGround() ? "(ground)" : feet < 0f ? "(water)" : "(air)",
                    pitch, sink, diver && diver.Diving ? "diving" : "-"));
            }
            Console.WriteLine("  left the ground " + left.ToString("0.00") + " s after the jump"
                + (dive ? "; the dive gave the body back after " + ended.ToString("0.00") + " s" : ""));
        }
    }
}
