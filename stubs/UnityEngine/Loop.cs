// Stand-in for the Unity engine's player loop and Time: a plain frame loop the host drives.
//
// A component's Awake runs when it is added (gameObject.AddComponent<T>()). Loop.Step(dt) then
// runs one frame of dt seconds:
//   - Time.time, Time.unscaledTime advance by dt, Time.deltaTime is dt;
//   - Update on every live (not destroyed, enabled, on an active GameObject) MonoBehaviour;
//   - for every live Animator: its foot IK goals start at its foot bones' pose, then
//     OnAnimatorIK(0) on the live MonoBehaviours of the Animator's GameObject;
//   - for each fixed step of Time.fixedDeltaTime (0.02) the frame reaches: FixedUpdate (Time.time
//     is then the fixed step's time, Time.deltaTime fixedDeltaTime), then every non-kinematic
//     Rigidbody on an active GameObject moves (gravity if useGravity, velocity and angular
//     velocity over the step, constraints honoured); then, for each live trigger collider and each
//     other live collider touching it (a Rigidbody on either), OnTriggerStay(other) on the live
//     MonoBehaviours of the trigger's GameObject;
//   - LateUpdate.
// Loop.Step() runs a frame of exactly one fixed step. Messages are called by name, private or
// not, in the order the GameObjects and their components were made. Object.Destroy acts at once.
// There is no collision response: bodies pass through colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        internal static float fixedTime;
    }

    public static class Loop
    {
        public static void Step()
        {
            Step(Time.fixedDeltaTime);
        }

        public static void Step(float dt)
        {
            float frameTime = Time.time + dt;
            Time.time = frameTime;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Send("Update");
            foreach (Animator animator in All<Animator>())
            {
                if (!animator.Live) continue;
                animator.StartIK();
                foreach (MonoBehaviour behaviour in animator.gameObject.Components<MonoBehaviour>())
                {
                    if (behaviour.Live) behaviour.Send("OnAnimatorIK", 0);
                }
            }
            while (Time.fixedTime + Time.fixedDeltaTime <= frameTime + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Send("FixedUpdate");
                foreach (Rigidbody body in All<Rigidbody>())
                {
                    if (!body.destroyed && body.gameObject.activeInHierarchy) body.Integrate(Time.fixedDeltaTime);
                }
                Triggers();
            }
            Time.time = frameTime;
            Time.deltaTime = dt;
            Send("LateUpdate");
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in All<MonoBehaviour>())
            {
                if (behaviour.Live) behaviour.Send(message);
            }
        }

        static void Triggers()
        {
            List<Collider> live = All<Collider>().FindAll(c => c.enabled && !c.destroyed && c.gameObject.activeInHierarchy);
            foreach (Collider trigger in live)
            {
                if (!trigger.isTrigger) continue;
                foreach (Collider other in live)
                {
                    if (other == trigger || (!trigger.attachedRigidbody && !other.attachedRigidbody) || !Touching(trigger, other)) continue;
                    foreach (MonoBehaviour behaviour in trigger.gameObject.Components<MonoBehaviour>())
                    {
                        if (behaviour.Live) behaviour.Send("OnTriggerStay", other);
                    }
                }
            }
        }

        // Two convex shapes touch where stepping between their closest points closes the gap.
        static bool Touching(Collider a, Collider b)
        {
            Vector3 p = b.transform.position;
            for (int i = 0; i < 32; i++)
            {
                Vector3 q = a.ClosestPoint(p);
                p = b.ClosestPoint(q);
                if ((p - q).sqrMagnitude < 1e-6f) return true;
            }
            return false;
        }

        // Taken before the calls, so components added or destroyed on the way do not upset it.
        static List<T> All<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.all.ToArray())
            {
                found.AddRange(gameObject.Components<T>());
            }
            return found;
        }
    }
}
