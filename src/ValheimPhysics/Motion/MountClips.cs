using System.Collections.Generic;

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
            return name;
        }
    }
}
