/*
 * Hooks Avatar.ComputeBaseStats with a Harmony postfix, so DalvanixMod.ApplyStats runs on each
 * avatar after its base stats are computed.
 */
using HarmonyLib;
using Il2CppSLZ.VRMK;
using MelonLoader;

namespace Dalvanix
{
    [HarmonyPatch(typeof(Avatar), "ComputeBaseStats")]
    internal static class ComputeBaseStatsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Avatar __instance)
        {
            // Errors are logged rather than rethrown, so they do not escape into the caller of
            // ComputeBaseStats.
            try { DalvanixMod.ApplyStats(__instance); }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error($"ApplyStats: {ex}"); }
        }
    }
}
