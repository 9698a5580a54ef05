// Stand-in for the one overload of BepInEx's Harmony fork (HarmonyX) that the plug-in calls and
// Lib.Harmony lacks: PatchAll(Type) patches the one class given.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
