// The stairs scene: a wooden ladder wakes (its ramp is built then), the player walks
// up it, stands idle on it and walks down; then the one-way band and a change of RampGap.
using System;
using HarmonyLib;
using UnityEngine;
using ValheimPhysics;

namespace ValheimHost
{
    internal static class StairsScene
    {
        private const float Rise = 0.4f, Step = 0.3f;
        private static Piece ladder;
        private static Player player;
        private static Animator animator;
        private static CharacterAnimEvent animEvent;

        internal static void Run()
        {
            World.Load();
            World.MakeGround(Vector3.zero);
            // Its Piece added last, as a prefab's components all wake together.
            ladder = MakeLadder("piece_wood_ladder(Clone)", 6).AddComponent<Piece>();
            ShowRamp("ladder woke");
            player = World.MakePlayer(Vector3.zero);
            animEvent = MakeVisual(player);
            animator = animEvent.GetComponent<Animator>();

            Console.WriteLine("walking up (move dir +z):");
            player.SetMoveDir(Vector3.forward);
            World.Frames(32, i => { if (i % 4 == 3) Show(); });
            Console.WriteLine("standing idle on it for 1 s:");
            player.SetMoveDir(Vector3.zero);
            World.Frames(1);
            Vector3 still = player.transform.position;
            World.Frames(49, i => { if (i == 0 || i == 48) Show(); });
            Console.WriteLine("  moved while idle: " + (player.transform.position - still));
            Console.WriteLine("walking down (move dir -z):");
            // The player turns to face the way he walks.
            player.transform.rotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            player.SetMoveDir(-Vector3.forward);
            World.Frames(40, i => { if (i % 5 == 4) Show(); });
            player.SetMoveDir(Vector3.zero);
            World.Frames(5);

            BoxCollider ramp = Ramp(ladder);
            if (ramp)
            {
                CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
                Vector3 back = player.transform.position;
                // One frame at each spot: the plug-in sets the ignore state in its Update.
                player.transform.position = new Vector3(0f, 0f, 3.2f);
                Loop.Step();
                bool below = Physics.GetIgnoreCollision(capsule, ramp);
                player.transform.position = new Vector3(1.2f, Surface(ramp, 2.5f), 2.5f);
                Loop.Step();
                bool beside = Physics.GetIgnoreCollision(capsule, ramp);
                player.transform.position = new Vector3(0f, Surface(ramp, 2.5f), 2.5f);
                Loop.Step();
                Console.WriteLine("collision with the ramp ignored: from below " + below + ", beside " + beside
                    + ", from above " + Physics.GetIgnoreCollision(capsule, ramp));
                player.transform.position = back;
                player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
                World.Frames(5);
            }

            // As a settings manager would change it: the ramp goes, and is built again at the new gap
            // when the player touches the ledge.
            float gap = PhysicsPlugin.RampClearance.Value;
            PhysicsPlugin.RampClearance.Value = gap < 0.1f ? 0.1f : 0.05f;
            Console.WriteLine("RampGap " + gap + " -> " + PhysicsPlugin.RampClearance.Value + ": ramp left: " + (bool)Ramp(ladder));
            player.transform.position = new Vector3(0f, 0f, 1.2f);
            player.transform.rotation = Quaternion.identity;
            player.SetMoveDir(Vector3.forward);
            World.Frames(1);
            ShowRamp("player touched the ledge");
            PhysicsPlugin.RampClearance.Value = gap;
        }

        /// <summary>
        /// A wooden ladder at z 2, climbing along its forward (+z): count level tread boxes (width wide,
        /// 0.25 m deep, 0.1 m thick) rising rise every run, and the ledge trigger just before the first
        /// one. Its Piece is not added yet: the ladder wakes when it is.
        /// </summary>
        internal static GameObject MakeLadder(string name, int count, float rise = Rise, float width = 1f, float run = Step)
        {
            GameObject piece = new GameObject(name);
            piece.layer = LayerMask.NameToLayer("piece");
            piece.transform.position = new Vector3(0f, 0f, 2f);
            piece.AddComponent<ZNetView>();
            for (int i = 0; i < count; i++) Child(piece, "tread", new Vector3(0f, rise * (i + 1) - 0.05f, run * i + 0.125f), new Vector3(width, 0.1f, 0.25f));
            BoxCollider ledge = Child(piece, "ledge", new Vector3(0f, 0.25f, -0.25f), new Vector3(width, 0.5f, 0.5f));
            ledge.isTrigger = true;
            ledge.gameObject.AddComponent<AutoJumpLedge>();
            return piece;
        }

        /// <summary>A box of size at local in parent, on its layer (at local in the world without a parent).</summary>
        internal static BoxCollider Child(GameObject parent, string name, Vector3 local, Vector3 size)
        {
            GameObject child = new GameObject(name);
            if (parent) child.layer = parent.layer;
            child.transform.SetParent(parent ? parent.transform : null, false);
            child.transform.localPosition = local;
            BoxCollider box = child.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        /// <summary>The player's model: an Animator with two foot bones, a stride apart, and the game's CharacterAnimEvent.</summary>
        internal static CharacterAnimEvent MakeVisual(Player body)
        {
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(body.transform, false);
            body.m_visual = visual;
            Animator model = visual.AddComponent<Animator>();
            model.updateMode = AnimatorUpdateMode.AnimatePhysics;
            foreach (HumanBodyBones bone in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
            {
                Transform foot = new GameObject(bone.ToString()).transform;
                foot.SetParent(visual.transform, false);
                foot.localPosition = bone == HumanBodyBones.LeftFoot ? new Vector3(-0.12f, 0.1f, 0.15f) : new Vector3(0.12f, 0.1f, -0.15f);
                model.SetBoneTransform(bone, foot);
            }
            return visual.AddComponent<CharacterAnimEvent>();
        }

        internal static BoxCollider Ramp(Piece ladder)
        {
            foreach (BoxCollider box in ladder.GetComponentsInChildren<BoxCollider>(true))
                if (LadderRamp.IsRampCollider(box)) return box;
            return null;
        }

        /// <summary>The ramp's top face height at z on the line x along it (the fallen-back ground without one).</summary>
        internal static float Surface(BoxCollider ramp, float z, float x = 0f)
        {
            RaycastHit hit;
            return ramp && ramp.Raycast(new Ray(new Vector3(x, 10f, z), Vector3.down), out hit, 20f) ? hit.point.y : 0f;
        }

        /// <summary>The camera's base offset for the player, as the game's camera takes it.</summary>
        internal static Vector3 BaseOffset(Player player)
        {
            return (Vector3)AccessTools.Method(typeof(GameCamera), "GetCameraBaseOffset").Invoke(GameCamera.instance, new object[] { player });
        }

        private static void ShowRamp(string when)
        {
            BoxCollider ramp = Ramp(ladder);
            if (!ramp)
            {
                Console.WriteLine(when + ": no ramp");
                return;
            }
            RampData data = ramp.GetComponent<RampData>();
            Transform t = ramp.transform;
            Console.WriteLine(string.Format(
                "{0}: ramp on layer {1} at {2}, length axis {3} ({4:0.0} deg up), size {5}, {6:0.000} m over the first tread's nose",
                when, LayerMask.LayerToName(ramp.gameObject.layer), t.position, t.forward,
                Vector3.Angle(t.forward, Vector3.forward), ramp.size, data.Slope * 2f + data.Intercept - Rise));
        }

        private static void Show()
        {
            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 p = player.transform.position;
            Collider ground = player.GetLastGroundCollider();
            BoxCollider ramp = Ramp(ladder);
            Vector3 baseOffset = BaseOffset(player);
            Console.WriteLine(string.Format(
                "  z {0:0.00} y {1:0.00} (ramp top at the step's start {2:0.00}) on {3}: slide angle {4:0}, vel {5}, gravity {6}, ignored {7}; hips {8:0.00}, feet {9} {10}, camera base {11:0.00}, animator {12}",
                p.z, p.y, Surface(ramp, p.z - body.linearVelocity.z * Time.fixedDeltaTime), player.IsOnGround() && ground ? ground.name : "nothing", player.GetSlideAngle(),
                body.linearVelocity, body.useGravity,
                ramp && Physics.GetIgnoreCollision(player.GetComponent<CapsuleCollider>(), ramp),
                animEvent.transform.localPosition.y, Foot(AvatarIKGoal.LeftFoot), Foot(AvatarIKGoal.RightFoot), baseOffset.y,
                animator.updateMode));
        }

        /// <summary>The foot's IK sole height and weight, and the top of the tread under that foot's length (heel 0.1 back, toe 0.25 ahead).</summary>
        private static string Foot(AvatarIKGoal goal)
        {
            Vector3 sole = animator.GetIKPosition(goal) - Vector3.up * animEvent.m_footOffset;
            string top = "ground 0.00";
            float best = float.MaxValue;
            foreach (BoxCollider tread in ladder.GetComponentsInChildren<BoxCollider>())
            {
                if (tread.name != "tread") continue;
                Vector3 c = tread.transform.position;
                float near = c.z - tread.size.z * 0.5f, far = c.z + tread.size.z * 0.5f, y = c.y + tread.size.y * 0.5f;
                if (sole.z + 0.25f < near || sole.z - 0.1f > far || Mathf.Abs(y - sole.y) >= best) continue;
                best = Mathf.Abs(y - sole.y);
                top = string.Format("tread {0:0.00}", y);
            }
            return string.Format("{0}[{1:0.00} w{2:0.0} / {3}]", goal == AvatarIKGoal.LeftFoot ? "L" : "R", sole.y,
                animator.GetIKPositionWeight(goal), top);
        }
    }
}
