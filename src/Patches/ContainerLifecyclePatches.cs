/*
 * Hooks chest lifecycle events: every container registers with ChestClusters when it awakes, chest
 * hover text gains localized key hints, ChestRequests sees each interaction before the game
 * handles it, and it may take over open responses.
 */
using BetterChests.Core;
using HarmonyLib;

namespace BetterChests.Patches
{
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class Container_Awake_Patch
    {
        private static void Postfix(Container __instance)
        {
            ChestClusters.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class Container_GetHoverText_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            string hints = Keys.ChestKeys.HoverHints(__instance);
            if (hints.Length > 0)
            {
                __result += Localization.instance.Localize(hints);
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class Container_Interact_Patch
    {
        private static void Prefix(Container __instance, bool hold)
        {
            ChestRequests.BeforeInteract(__instance, hold);
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class Container_RPC_OpenResponse_Patch
    {
        private static bool Prefix(Container __instance, bool granted)
        {
            // A Harmony prefix returning false skips the game's method, so a response
            // ChestRequests reports as handled never reaches the game's own open logic.
            return !ChestRequests.OnOpenResponse(__instance, granted);
        }
    }
}
