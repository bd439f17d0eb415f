/*
 * AutoDeposit is told about each item drop before and after Humanoid.DropItem runs.
 */
using BetterChests.Deposit;
using HarmonyLib;

namespace BetterChests.Patches
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class Humanoid_DropItem_Patch
    {
        private static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            AutoDeposit.BeforeDrop(__instance, inventory, item, amount);
        }

        /// <summary>
        /// A finalizer runs even if DropItem throws, so AfterDrop always follows BeforeDrop.
        /// </summary>
        private static void Finalizer()
        {
            AutoDeposit.AfterDrop();
        }
    }
}
