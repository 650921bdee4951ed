// Stand-in for the Unity engine's physics queries and layers: rays, sphere casts and overlaps
// over the live colliders (not destroyed, enabled, on an active GameObject) whose layer is in the
// mask (1 << gameObject.layer), triggers left out when asked; the collider pairs told to ignore
// each other; gravity; and LayerMask's fixed table of layer names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        // The layers the plug-in and the game ask for by name; 0 to 7 are Unity's own.
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 },
            { "static_solid", 8 },
            { "Default_small", 9 },
            { "piece", 10 },
            { "piece_nonsolid", 11 },
            { "terrain", 12 },
            { "vehicle", 13 },
            { "character", 14 },
            { "character_net", 15 },
            { "character_noenv", 16 },
            { "blocker", 17 }
        };

        public static int NameToLayer(string layerName)
        {
            int layer;
            return layers.TryGetValue(layerName, out layer) ? layer : -1;
        }

        public static string LayerToName(int layer)
        {
            foreach (KeyValuePair<string, int> entry in layers)
            {
                if (entry.Value == layer) return entry.Key;
            }
            return "";
        }

        // Unknown names add nothing.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        // Unity's defaults: every layer but 2 ("Ignore Raycast") for casts, every layer for overlaps.
        const int DefaultRaycastLayers = ~(1 << 2);
        const int AllLayers = -1;
        static readonly HashSet<long> ignored = new HashSet<long>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Only kept: the engine has no collision response, so the pairs are for the callers that ask.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Pair(collider1, collider2));
            else ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return ignored.Contains(Pair(collider1, collider2));
        }

        static long Pair(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) | (uint)y : (y << 32) | (uint)x;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit hit in Hits(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    any = true;
                }
            }
            return any;
        }

        // Hits past the end of results are dropped, as in Unity.
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (RaycastHit hit in Hits(ray, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count < results.Length) results[count++] = hit;
            }
            return count;
        }

        static List<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Live(layerMask, triggers))
            {
                RaycastHit hit;
                if (collider.Raycast(ray, out hit, maxDistance)) hits.Add(hit);
            }
            return hits;
        }

        // The first touch of a sphere moved along the ray. Colliders it already overlaps at the
        // start are not hit, as in Unity.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 along = direction.normalized;
            float reach = Mathf.Min(maxDistance, 1e5f);
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (Collider collider in Live(layerMask, queryTriggerInteraction))
            {
                Func<float, float> gap = t => Gap(collider, origin + along * t);
                if (gap(0f) <= radius) continue;
                // The gap to a convex shape along a line is convex: find its low point, then the
                // first touch before it.
                float low = Lowest(gap, 0f, reach);
                if (gap(low) > radius) continue;
                float free = 0f, touch = low;
                for (int i = 0; i < 60; i++)
                {
                    float middle = (free + touch) * 0.5f;
                    if (gap(middle) > radius) free = middle;
                    else touch = middle;
                }
                if (any && touch >= hitInfo.distance) continue;
                Vector3 centre = origin + along * touch, point = collider.ClosestPoint(centre);
                hitInfo = new RaycastHit { point = point, normal = (centre - point).normalized, distance = touch, collider = collider };
                any = true;
            }
            return any;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider collider in Live(layerMask, queryTriggerInteraction))
            {
                if (count < results.Length && Gap(collider, position) <= radius) results[count++] = collider;
            }
            return count;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Live(layerMask, queryTriggerInteraction))
            {
                Func<float, float> gap = k => Gap(collider, Vector3.Lerp(point0, point1, k));
                if (gap(Lowest(gap, 0f, 1f)) <= radius) found.Add(collider);
            }
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider collider in Live(layerMask, queryTriggerInteraction))
            {
                if (Gap(collider, position) <= radius) return true;
            }
            return false;
        }

        static List<Collider> Live(int layerMask, QueryTriggerInteraction triggers)
        {
            List<Collider> found = new List<Collider>();
            foreach (GameObject gameObject in GameObject.all)
            {
                if (!gameObject.activeInHierarchy || (layerMask & (1 << gameObject.layer)) == 0) continue;
                foreach (Component component in gameObject.components)
                {
                    Collider collider = component as Collider;
                    if (!(collider is null) && collider.enabled && !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    {
                        found.Add(collider);
                    }
                }
            }
            return found;
        }

        static float Gap(Collider collider, Vector3 point)
        {
            return (point - collider.ClosestPoint(point)).magnitude;
        }

        // Where a convex function is lowest between from and to (a three-way search).
        static float Lowest(Func<float, float> f, float from, float to)
        {
            for (int i = 0; i < 100; i++)
            {
                float a = from + (to - from) / 3f, b = to - (to - from) / 3f;
                if (f(a) < f(b)) to = b;
                else from = a;
            }
            return (from + to) * 0.5f;
        }
    }
}
