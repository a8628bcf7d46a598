/*
 * Stand-in for the two members of BepInEx's own Harmony build that the plug-in calls and
 * Lib.Harmony lacks; both hand on to Lib.Harmony.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the patches that one class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes the patches of this Harmony id and no others.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
