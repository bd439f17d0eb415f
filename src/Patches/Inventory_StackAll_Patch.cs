/*
 * Makes Place Stacks leave kept items where they are. Only the first GetAllItems call in
 * Inventory.StackAll is swapped for KeepItems.ItemsToStack. The static replacement receives the
 * inventory that the instance call would have used as its receiver. Any later GetAllItems calls
 * stay untouched. If no call is found, a warning is logged and stacking works as in the game.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BetterChests.Deposit;
using HarmonyLib;

namespace BetterChests.Patches
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    internal static class Inventory_StackAll_Patch
    {
        private static readonly MethodInfo GetAllItems = AccessTools.Method(typeof(Inventory), nameof(Inventory.GetAllItems));
        private static readonly MethodInfo Replacement = AccessTools.Method(typeof(KeepItems), nameof(KeepItems.ItemsToStack));

        // Makes "Place Stacks" skip the items marked Keep.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            bool replaced = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!replaced && instruction.Calls(GetAllItems))
                {
                    replaced = true;
                    // Labels move to the new call so branches into it still land correctly.
                    // Exception blocks are not moved here.
                    yield return new CodeInstruction(OpCodes.Call, Replacement).MoveLabelsFrom(instruction);
                    continue;
                }
                yield return instruction;
            }
            if (!replaced)
            {
                BetterChestsPlugin._log.LogWarning(
                    "Inventory.StackAll not as expected: Place stacks will not skip kept items.");
            }
        }
    }
}
