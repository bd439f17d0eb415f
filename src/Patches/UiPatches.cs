/*
 * Lets KeyHintUI adjust the key hints after the game updates them. After each input update it
 * advances pending chest requests and handles chest keys, cancelling the frame's button presses
 * when either is used.
 */
using BetterChests.Core;
using BetterChests.UI;
using HarmonyLib;

namespace BetterChests.Patches
{
    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    internal static class KeyHints_UpdateHints_Patch
    {
        private static void Postfix(KeyHints __instance)
        {
            KeyHintUI.OnHintsUpdated(__instance);
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.Update))]
    internal static class ZInput_Update_Patch
    {
        private static void Postfix()
        {
            ChestRequests.Update();
            // While the search field has focus, TryUse is never called, so typing cannot trigger
            // chest keys.
            if (Search.ChestSearch.Focused || Keys.ChestKeys.TryUse())
            {
                KeyInput.CancelButtonsPressedThisFrame();
            }
        }
    }
}
