// Stand-in for the BepInEx mod loader: the Harmony members its bundled Harmony has and Lib.Harmony
// lacks, PatchAll(Type) and UnpatchSelf(), handed on to Lib.Harmony.
using System;
using HarmonyLib;

namespace BepInEx
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the patches one [HarmonyPatch] class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch this Harmony instance made, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
