using System.Collections.Generic;
using ValheimPhysics.MotionData.Mount;

namespace ValheimPhysics.Motion
{
    /// <summary>The mounts that have a climb and dismount clip of their own, by prefab name.</summary>
    internal static class MountClips
    {
        private static readonly Dictionary<string, string> Catalogue = new Dictionary<string, string>
        {
            { "Lox", "Lox" },
            { "Asksvin", "Askvin" },
            { "Moose", "Moose" }
        };

        /// <summary>The clip's name for this mount, or null when it has none.</summary>
        internal static string ClipForMount(Character mount, bool climb)
        {
            string name;
            if (!mount || !Catalogue.TryGetValue(Utils.GetPrefabName(mount.gameObject), out name)) return null;
            // Only a name the climbs (or the dismounts) hold counts.
            if (climb) { foreach (Climb c in Climbs.All) if (c.Name == name) return name; }
            else { foreach (Dismount d in Dismounts.All) if (d.Name == name) return name; }
            return null;
        }
    }
}
