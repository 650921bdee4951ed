namespace ValheimPhysics.Motion
{
    /// <summary>The mounts that have a climb and dismount clip of their own, by prefab name.</summary>
    internal static class MountClips
    {
        /// <summary>The clip's name for this mount, or null when it has none.</summary>
        internal static string ClipForMount(Character mount, bool climb)
        {
            return null;
        }
    }
}
