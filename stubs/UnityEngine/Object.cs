// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour): objects that read as null once destroyed, GameObjects holding components in a
// parent/child hierarchy, and the messages (Awake, Update, OnDisable, OnDestroy, ...) that Unity
// calls on a MonoBehaviour by name, private or not.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return id;
        }

        // Acts at once: a GameObject goes with its children and components, and each
        // MonoBehaviour gets OnDisable (if it was active and enabled) and OnDestroy.
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                // Unity defers the actual destruction until after the current Update loop; here
                // the object reads as null as soon as this returns.
                obj.Teardown();
            }
        }

        internal virtual void Teardown()
        {
            destroyed = true;
        }

        static bool Alive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.destroyed;
        }

        public static implicit operator bool(Object o)
        {
            return Alive(o);
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b))
            {
                return !Alive(a) && !Alive(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            // Plain reference equality, unlike Unity's Equals, which compares as == does, so that
            // a destroyed object there also equals null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return id;
        }
    }

    public sealed class GameObject : Object
    {
        // Every GameObject not destroyed, in the order made; the frame loop and Physics walk it.
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }

        public bool activeInHierarchy
        {
            get { return active && (transform.parentNode is null || transform.parentNode.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Behaviours that were running get OnDisable once their GameObject is off.
            MonoBehaviour[] running = !value && activeInHierarchy ? GetComponentsInChildren<MonoBehaviour>() : new MonoBehaviour[0];
            // Setting it back to true sends no OnEnable here, unlike Unity, which sends one to
            // each enabled behaviour that becomes active.
            active = value;
            foreach (MonoBehaviour behaviour in running)
            {
                if (behaviour.enabled)
                {
                    behaviour.Send("OnDisable");
                }
            }
        }

        // Awake runs as soon as the component is added.
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (!(behaviour is null))
            {
                // Awake runs even on an inactive GameObject and no OnEnable follows; Unity holds
                // Awake back until the GameObject is active and then sends OnEnable.
                behaviour.Send("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        internal List<T> Components<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        // This GameObject first, then its children depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(node.gameObject.Components<T>());
            foreach (Transform child in node.children)
            {
                Collect(child, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; !(node is null); node = node.parentNode)
            {
                // Inactive GameObjects are searched too; Unity's GetComponentInParent skips them
                // unless includeInactive is passed.
                T found = node.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        internal override void Teardown()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Teardown();
            }
            foreach (Component component in components.ToArray())
            {
                if (!(component is Transform))
                {
                    component.Teardown();
                }
            }
            if (!(transform.parentNode is null))
            {
                transform.parentNode.children.Remove(transform);
            }
            all.Remove(this);
            transform.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }

        internal override void Teardown()
        {
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (value == on)
                {
                    return;
                }
                on = value;
                MonoBehaviour behaviour = this as MonoBehaviour;
                // Turning a behaviour on sends no OnEnable here, though Unity sends one when its
                // GameObject is active.
                if (!value && !(behaviour is null) && gameObject.activeInHierarchy)
                {
                    behaviour.Send("OnDisable");
                }
            }
        }

        // Not destroyed, enabled, on an active GameObject.
        internal bool Live
        {
            get { return !destroyed && on && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        // Calls the named method if the component's class or a base class declares one; an
        // exception it throws is logged and the caller goes on, as in Unity.
        internal void Send(string message, params object[] args)
        {
            MethodInfo method = Find(GetType(), message, args.Length);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static MethodInfo Find(Type type, string message, int count)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, message);
            MethodInfo method;
            if (messages.TryGetValue(key, out method))
            {
                return method;
            }
            for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == message && m.GetParameters().Length == count)
                    {
                        method = m;
                        break;
                    }
                }
            }
            messages[key] = method;
            return method;
        }

        internal override void Teardown()
        {
            if (Live)
            {
                Send("OnDisable");
            }
            Send("OnDestroy");
            base.Teardown();
        }
    }
}
