using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>
    /// Freezes a mount while it is used: its animators are slowed by the configured factor,
    /// its rigidbody is stopped and fully constrained, and its AI is switched off. The
    /// originals are shared by every user of the same mount and are put back when the last
    /// one gives it back.
    /// </summary>
    internal sealed class Frozen
    {
        /// <summary>
        /// This holds one capture per mount, shared by all its Frozen objects. speeds[i] belongs to
        /// anims[i].
        /// </summary>
        private sealed class Original
        {
            public readonly List<Animator> anims = new List<Animator>();
            public readonly List<float> speeds = new List<float>();
            public int uses;
            public Rigidbody body;
            public bool wasKinematic;
            public RigidbodyConstraints savedConstraints;
            public MonsterAI ai;
            public bool aiWasOn;
        }

        private static readonly Dictionary<Character, Original> originals = new Dictionary<Character, Original>();

        private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Whether the mount is currently held frozen by any user.
        /// </summary>
        public static bool Active(Character b)
        {
            Original o;
            return b && originals.TryGetValue(b, out o) && o.uses > 0;
        }

        /// <summary>A copy from settings, every anim is slowed down by the same amount.</summary>
        private static float Slow { get { return Mathf.Clamp01(MotionSettings.MountSlow.Value); } }

        private readonly Character mount;
        private Original o;
        private bool returned;

        public Frozen(Character b)
        {
            mount = b;
            if (!b)
            {
                return;
            }
            // Only the first user captures the state. Later users reuse it, so a second user never
            // records speeds that were already slowed.
            if (!originals.TryGetValue(b, out o))
            {
                o = new Original();
                foreach (Animator a in b.GetComponentsInChildren<Animator>())
                {
                    if (a)
                    {
                        o.anims.Add(a);
                        o.speeds.Add(a.speed);
                    }
                }
                o.body = fBody(b);
                if (o.body)
                {
                    o.wasKinematic = o.body.isKinematic;
                    o.savedConstraints = o.body.constraints;
                }
                o.ai = b.GetComponent<MonsterAI>();
                if (o.ai)
                {
                    o.aiWasOn = o.ai.enabled;
                }
                originals[b] = o;
            }
            // This counts the Frozen objects that have not yet given the mount back.
            o.uses++;
            for (int i = 0; i < o.anims.Count; i++)
            {
                if (o.anims[i])
                {
                    // The speed is set from the saved value, not the current one, so freezing
                    // twice does not compound. For example, 1 × 0.2 stays 0.2 rather than becoming
                    // 0.04.
                    o.anims[i].speed = o.speeds[i] * Slow;
                }
            }
            if (o.body)
            {
                if (!o.body.isKinematic)
                {
                    o.body.linearVelocity = Vector3.zero;
                    o.body.angularVelocity = Vector3.zero;
                }
                // isKinematic is left as it is here, but Restore writes back wasKinematic.
                o.body.constraints = RigidbodyConstraints.FreezeAll;
            }
            if (o.ai)
            {
                o.ai.StopMoving();
                o.ai.enabled = false;
            }
        }

        /// <summary>
        /// Holds the mount where it is: the animators are kept at the slowed speed and the
        /// rigidbody's velocity is zeroed again.
        /// </summary>
        public void Keep()
        {
            if (!mount || o == null || returned)
            {
                return;
            }
            for (int i = 0; i < o.anims.Count; i++)
            {
                Animator a = o.anims[i];
                float v = o.speeds[i] * Slow;
                // The speed is written only when it drifts by more than 1e-4.
                if (a && Mathf.Abs(a.speed - v) > 1e-4f)
                {
                    a.speed = v;
                }
            }
            if (o.body && !o.body.isKinematic)
            {
                o.body.linearVelocity = Vector3.zero;
                o.body.angularVelocity = Vector3.zero;
            }
        }

        public void GiveBack()
        {
            if (o == null || returned)
            {
                return;
            }
            // This flag makes one object decrement the count at most once. Only the last user
            // restores the mount and drops the capture, so a later freeze captures afresh.
            returned = true;
            if (--o.uses > 0)
            {
                return;
            }
            Restore(o);
            if (mount)
            {
                originals.Remove(mount);
            }
        }

        private static void Restore(Original o)
        {
            for (int i = 0; i < o.anims.Count; i++)
            {
                if (o.anims[i])
                {
                    o.anims[i].speed = o.speeds[i];
                }
            }
            if (o.body)
            {
                o.body.constraints = o.savedConstraints;
                o.body.isKinematic = o.wasKinematic;
            }
            if (o.ai)
            {
                o.ai.enabled = o.aiWasOn;
            }
        }
    }
}
