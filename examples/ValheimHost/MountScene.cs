// The "mount" scene: a tall saddled lox and a lower saddled wolf on flat ground. The player mounts
// each from the side (the climb picked, the hips' path from the ground to the seat, the mount
// held with its animator slowed), rides with his hands on the reins' hoops, and dismounts
// with DismountToGround on and off (the path down to the ground beside the mount).
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimPhysics.Motion;
using ValheimPhysics.MotionData.Mount;

namespace ValheimHost
{
    internal static class MountScene
    {
        private static Player player;

        internal static void Run()
        {
            World.Load();
            Console.WriteLine("settings: ClimbAnimation=" + MotionSettings.ClimbEnabled.Value + ", DismountAnimation="
                + MotionSettings.DismountEnabled.Value + ", HandsOnReins=" + MotionSettings.HandsOnReins.Value
                + ", ClimbSpeed=" + MotionSettings.ClimbSpeed.Value + ", HangSpeed=" + MotionSettings.HangSpeed.Value
                + ", MountAnimSpeed=" + MotionSettings.MountSlow.Value);
            World.MakeGround(Vector3.zero);
            ZoneSystem.instance.m_waterLevel = -10f;   // dry land: the sea lies below the ground
            player = World.MakePlayer(new Vector3(0f, 0f, -8f));
            MakeRig(player).gameObject.AddComponent<RidingClip>();
            Character lox = MakeMount("Lox", new Vector3(-6f, 0f, 0f), 3.6f, 0.9f);
            Character wolf = MakeMount("Wolf", new Vector3(6f, 0f, 0f), 1.5f, 0.45f);
            bool toGround = MotionSettings.DismountToGround.Value;
            foreach (Character mount in new[] { lox, wolf })
            {
                foreach (bool ground in new[] { true, false })
                {
                    MotionSettings.DismountToGround.Value = ground;
                    float side = mount == lox || !ground ? -1f : 1f;
                    Mount(mount, side);
                    Ride(mount);
                    Dismount(mount, side);
                }
            }
            MotionSettings.DismountToGround.Value = toGround;
        }

        /// <summary>Walks the player to the mount's side, attaches him to the seat and plays the climb through.</summary>
        private static void Mount(Character mount, float side)
        {
            Sadle sadle = mount.GetComponentInChildren<Sadle>();
            float seat = sadle.m_attachPoint.position.y;
            player.transform.position = mount.transform.position + new Vector3(side * 1.8f, 0f, -0.4f);
            Animator anim = mount.m_visual.GetComponent<Animator>();
            Rigidbody body = mount.GetComponent<Rigidbody>();
            Console.WriteLine();
            Console.WriteLine("== " + mount.name + ": seat " + seat.ToString("0.00") + " m up; the player mounts from the "
                + (side < 0f ? "left" : "right") + ", DismountToGround=" + MotionSettings.DismountToGround.Value);
            player.AttachStart(sadle.m_attachPoint, false, new Vector3(side * 1.8f, -seat, 0f));
            Climber climber = player.GetComponent<Climber>();
            if (!climber.Climbing)
            {
                Loop.Step();
                Console.WriteLine("Climb: none played; seated at once, hips " + Hips(mount));
                return;
            }
            Climb clip = Traverse.Create(climber).Field("climb").GetValue<Climb>();
            float s = Traverse.Create(climber).Field("s").GetValue<float>();
            Console.WriteLine("Climb: \"" + clip.Name + "\" (rise " + clip.Rise.ToString("0.00") + " m, " + clip.Duration.ToString("0.0")
                + " s), " + (s * clip.Side < 0f ? "mirrored to the left" : "as authored, from the right"));
            Vector3 start = mount.transform.position;
            // The rider steers forward all the while: the held mount must not go.
            for (int frame = 0; climber.Climbing && frame < 400; frame++)
            {
                mount.SetMoveDir(mount.transform.forward);
                Loop.Step();
                if (frame == 0) Console.WriteLine("  t=0.02 hips " + Hips(mount) + " (standing beside the mount)");
                else if ((frame + 1) % 25 == 0 && climber.Climbing)
                {
                    Console.WriteLine("  t=" + (frame * 0.02f + 0.02f).ToString("0.00") + " hips " + Hips(mount) + ", camera y "
                        + GameCamera.instance.transform.position.y.ToString("0.00") + "; mount moved "
                        + (mount.transform.position - start).magnitude.ToString("0.00") + " m, animator speed " + anim.speed.ToString("0.00")
                        + ", " + body.constraints + ", AI " + (mount.GetComponent<MonsterAI>().enabled ? "on" : "off"));
                }
            }
            mount.SetMoveDir(Vector3.zero);
            Console.WriteLine("  done: hips " + Hips(mount) + "; mount given back: animator speed " + anim.speed.ToString("0.00") + ", "
                + body.constraints + ", AI " + (mount.GetComponent<MonsterAI>().enabled ? "on" : "off"));
        }

        /// <summary>Rides forward for a second, the hands against the reins' hoops.</summary>
        private static void Ride(Character mount)
        {
            SkinnedMeshRenderer saddle = mount.GetComponentInChildren<SkinnedMeshRenderer>();
            SaddleNoRein reins = SaddleNoRein.Read(saddle.sharedMesh);
            Animator rig = player.m_visual.GetComponent<Animator>();
            World.Frames(50, i =>
            {
                mount.SetMoveDir(mount.transform.forward);
                if (i % 25 != 24) return;
                string line = "Riding, mount at z " + mount.transform.position.z.ToString("0.00") + ": hand to hoop";
                for (int k = 0; k < 2; k++)
                {
                    Vector3 hoop;
                    reins.Hoop(k, saddle.bones, out hoop);
                    Transform hand = rig.GetBoneTransform(k == 0 ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
                    line += (k == 0 ? " right " : ", left ") + (hand.position - hoop).magnitude.ToString("0.00") + " m (hoop at "
                        + hoop + ")";
                }
                Console.WriteLine(line);
            });
            mount.SetMoveDir(Vector3.zero);
            World.Frames(10);
        }

        /// <summary>The player looks from the dismount side (the camera there) and gets off.</summary>
        private static void Dismount(Character mount, float side)
        {
            GameCamera.instance.transform.position = player.transform.position + player.transform.right * side * 3f;
            player.AttachStop();
            Dismounter dis = player.GetComponent<Dismounter>();
            Traverse state = Traverse.Create(dis);
            if (state.Field("t").GetValue<float>() < 0f)
            {
                Console.WriteLine("Dismount: none played; the game set him down at " + player.transform.position);
                World.Frames(60);
                return;
            }
            Dismount clip = state.Field("groundClip").GetValue<Dismount>();
            bool ground = state.Field("groundReady").GetValue<bool>();
            Animator anim = mount.m_visual.GetComponent<Animator>();
            bool lox = state.Field("loxReady").GetValue<bool>();
            Console.WriteLine("Dismount: " + (!ground ? "standing up where the game set him down"
                : "to the ground, clip " + (lox ? "LoxDismount" : clip != null ? "\"" + clip.Name + "\"" : "built-in")) + ", mount animator speed "
                + anim.speed.ToString("0.00"));
            int frame = 0;
            for (; state.Field("t").GetValue<float>() >= 0f && frame < 250; frame++)
            {
                Loop.Step();
                if (frame % 25 == 0) Console.WriteLine("  t=" + (frame * 0.02f + 0.02f).ToString("0.00") + " hips " + Hips(mount));
            }
            Vector3 feet = mount.transform.InverseTransformPoint(player.transform.position);
            Console.WriteLine("  done at " + (frame * 0.02f).ToString("0.00") + " s: hips " + Hips(mount) + ", feet " + feet.x.ToString("0.00")
                + " m to the mount's " + (feet.x < 0f ? "left" : "right") + " on the ground (y " + player.transform.position.y.ToString("0.00")
                + "); mount animator speed " + anim.speed.ToString("0.00"));
        }

        /// <summary>The hips beside the mount (its frame) and above the ground.</summary>
        private static string Hips(Character mount)
        {
            Vector3 hips = player.m_visual.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips).position;
            Vector3 local = mount.transform.InverseTransformPoint(hips);
            return "side " + local.x.ToString("0.00") + " up " + hips.y.ToString("0.00");
        }

        /// <summary>
        /// A saddled mount facing +z, its body a capsule along it with its top just under the seat,
        /// a model with an Animator, and a saddle whose mesh, on one bone, is the seat with a rein
        /// hoop at each front corner.
        /// </summary>
        internal static Character MakeMount(string name, Vector3 feet, float seat, float radius)
        {
            Character mount = World.MakeCreature(feet);
            mount.gameObject.name = name;
            mount.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
            CapsuleCollider barrel = mount.GetComponent<CapsuleCollider>();
            barrel.direction = 2;
            barrel.radius = radius;
            barrel.height = radius * 4f;
            barrel.center = new Vector3(0f, seat - 0.1f - radius, 0f);
            mount.m_visual = new GameObject("Visual");
            mount.m_visual.transform.SetParent(mount.transform, false);
            mount.m_visual.AddComponent<Animator>();
            Sadle sadle = World.MakeSaddle(mount);
            sadle.transform.localPosition = new Vector3(0f, seat - 0.1f, 0f);
            sadle.m_attachPoint.localPosition = new Vector3(0f, 0.1f, 0f);
            Transform bone = new GameObject("SaddleBone").transform;
            bone.SetParent(sadle.transform, false);
            SkinnedMeshRenderer skin = sadle.gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.bones = new[] { bone };
            skin.sharedMesh = new Mesh
            {
                vertices = new[]
                {
                    new Vector3(-0.3f, 0f, -0.25f), new Vector3(0.3f, 0f, -0.25f), new Vector3(-0.3f, 0f, 0.25f), new Vector3(0.3f, 0f, 0.25f),
                    new Vector3(-0.25f, 0.4f, 0.3f), new Vector3(0.25f, 0.4f, 0.3f)
                },
                bindposes = new[] { Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one) }
            };
            return mount;
        }

        // The player's skeleton at rest, feet at the origin and facing +z: humanoid bone, the name
        // the game's model gives it, its parent, and its position. Right-side rows make the left too.
        private static readonly string[] Skeleton =
        {
            "Hips Hips Visual 0 .95 0", "Spine Spine Hips 0 1.1 0", "Neck Neck Spine 0 1.45 0", "Head Head Neck 0 1.6 0",
            "RightUpperArm RightArm Spine .18 1.4 0", "RightLowerArm RightForeArm RightArm .18 1.12 0",
            "RightHand RightHand RightForeArm .18 .87 0", "RightMiddleProximal RightHandMiddle1 RightHand .18 .78 0",
            "RightIndexProximal RightHandIndex1 RightHand .18 .79 .03", "RightLittleProximal RightHandPinky1 RightHand .18 .79 -.03",
            "RightUpperLeg RightUpLeg Hips .1 .9 0", "RightLowerLeg RightLeg RightUpLeg .1 .5 0",
            "RightFoot RightFoot RightLeg .1 .08 0", "RightToes RightToeBase RightFoot .1 .02 .14"
        };

        /// <summary>The player's model (m_visual): an Animator with the humanoid bone map of Skeleton.</summary>
        internal static Animator MakeRig(Player body)
        {
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(body.transform, false);
            body.m_visual = visual;
            Animator anim = visual.AddComponent<Animator>();
            Dictionary<string, Transform> bones = new Dictionary<string, Transform> { { "Visual", visual.transform } };
            foreach (string row in Skeleton)
            {
                foreach (bool left in row.Contains("Right") ? new[] { false, true } : new[] { false })
                {
                    string[] f = (left ? row.Replace("Right", "Left") : row).Split(' ');
                    Transform bone = new GameObject(f[1]).transform;
                    bone.SetParent(bones[f[2]], false);
                    float x = float.Parse(f[3], CultureInfo.InvariantCulture);
                    bone.position = body.transform.TransformPoint(new Vector3(left ? -x : x,
                        float.Parse(f[4], CultureInfo.InvariantCulture), float.Parse(f[5], CultureInfo.InvariantCulture)));
                    bones[f[1]] = bone;
                    anim.SetBoneTransform((HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), f[0]), bone);
                }
            }
            return anim;
        }

        /// <summary>
        /// The game's riding animation, which the stand-in Animator does not play: each frame,
        /// attached, the hips sit down on the seat with the thighs forward; on foot, the rest pose.
        /// </summary>
        internal sealed class RidingClip : MonoBehaviour
        {
            private void Update()
            {
                Animator anim = GetComponent<Animator>();
                bool seated = GetComponentInParent<Player>().IsAttached();
                anim.GetBoneTransform(HumanBodyBones.Hips).localPosition = new Vector3(0f, seated ? 0.25f : 0.95f, 0f);
                foreach (HumanBodyBones bone in new[] { HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftUpperLeg })
                    anim.GetBoneTransform(bone).localRotation = Quaternion.Euler(seated ? -80f : 0f, 0f, 0f);
                foreach (HumanBodyBones bone in new[] { HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftLowerLeg })
                    anim.GetBoneTransform(bone).localRotation = Quaternion.Euler(seated ? 80f : 0f, 0f, 0f);
            }
        }
    }
}
