/*
 * Stand-in for Harmony.UnpatchSelf, which the mod loader's own Harmony build has and the Harmony
 * package from NuGet lacks: it removes every patch that this Harmony instance made.
 */
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
