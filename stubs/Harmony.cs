// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the served Lib.Harmony lacks.
// It hands on to Lib.Harmony's class processor, which applies each method's [HarmonyPatch].
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
