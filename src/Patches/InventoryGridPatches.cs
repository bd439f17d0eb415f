/*
 * Connects inventory grid and GUI events to the chest features. Slot tooltips are rerouted through
 * ChestDuplicates, and each grid update then refreshes layout, duplicate frames and kept-item
 * marks. The chest grid can be given the search view of its inventory instead of the real one.
 * While a search is active, clicks, Place Stacks and Take All go to the search code. The search is
 * cleared when the chest closes or a different chest opens. On each GUI update, button keys are
 * handled and chest glow is refreshed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BetterChests.Deposit;
using BetterChests.Duplicates;
using BetterChests.Search;
using BetterChests.Sorting;
using BetterChests.UI;
using HarmonyLib;

namespace BetterChests.Patches
{
    [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
    internal static class InventoryGrid_OnRightDown_Patch
    {
        private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
        {
            // Returning false skips the game's right-click handling whenever KeepItems has dealt
            // with the click.
            return !KeepItems.TryHandleRightClick(__instance, element);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        private static readonly MethodInfo Original =
            AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
        private static readonly MethodInfo Replacement =
            AccessTools.Method(typeof(ChestDuplicates), nameof(ChestDuplicates.CreateItemTooltip));

        // Routes the slots' tooltips through ChestDuplicates, so the hover text can account for the
        // chests around them.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Every call is replaced. The static replacement takes the grid as its first
                // parameter, so it consumes the same stack values as the instance call: the grid,
                // the item and the tooltip.
                if (instruction.Calls(Original))
                {
                    replaced++;
                    // Labels and exception blocks move to the new instruction, so jumps that
                    // targeted the old call still land on it.
                    yield return new CodeInstruction(OpCodes.Call, Replacement)
                        .MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    continue;
                }
                yield return instruction;
            }
            if (replaced == 0)
            {
                // With no call replaced, the game's own tooltips stay in place and only this
                // warning shows it.
                BetterChestsPlugin._log.LogWarning(
                    "InventoryGrid.UpdateGui not as expected: tooltips will not list nearby chests.");
            }
        }

        private static void Postfix(InventoryGrid __instance)
        {
            ChestPanelLayout.OnGridUpdated(__instance);
            ChestDuplicates.OnGridUpdated(__instance);
            KeepItems.OnGridUpdated(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
    internal static class InventoryGrid_UpdateInventory_Patch
    {
        private static void Prefix(InventoryGrid __instance, ref Inventory inventory)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && __instance == gui.m_containerGrid)
            {
                // The inventory argument is replaced before the grid draws, so the chest grid
                // shows the search result while the player's grid is untouched.
                inventory = ChestSearch.ShownIn(gui, inventory);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    internal static class InventoryGui_Awake_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            ChestButtons.CreateButtons(__instance);
            SplitDialogControls.OnGuiAwake(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    internal static class InventoryGui_CloseContainer_Patch
    {
        private static void Postfix()
        {
            ChestSearch.Clear();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class InventoryGui_OnRightClickItem_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Each of these prefixes skips the game's handler when the search code has handled the
            // click itself.
            return !ChestSearch.TryHandleRightClick(__instance, grid, item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class InventoryGui_OnSelectedItem_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            return !ChestSearch.TryHandleClick(__instance, grid, item, mod);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
    internal static class InventoryGui_OnStackAll_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // Without an active search, a local player or while teleporting, the game's own Place
            // Stacks runs.
            if (!ChestSearch.Active || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            {
                return true;
            }
            // The drag item is set to none before any items move.
            __instance.SetupDragItem(null, null, 1);
            SearchActions.PlaceStacks(__instance.m_currentContainer);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    internal static class InventoryGui_OnTakeAll_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!ChestSearch.Active || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            {
                return true;
            }
            __instance.SetupDragItem(null, null, 1);
            SearchActions.TakeAll();
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryGui_Show_Patch
    {
        private static void Prefix(InventoryGui __instance, Container container)
        {
            // The prefix runs before Show changes m_currentContainer. A search survives reopening
            // the same chest, but is cleared when another chest opens.
            if (container != __instance.m_currentContainer)
            {
                ChestSearch.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class InventoryGui_UpdateContainer_Patch
    {
        private static void Prefix(InventoryGui __instance)
        {
            ChestPanelLayout.BeforeContainerUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    internal static class InventoryGui_Update_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            ChestButtons.HandleKeys(__instance);
            ChestDuplicates.UpdateGlow(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateSplitDialog")]
    internal static class InventoryGui_UpdateSplitDialog_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            SplitDialogControls.OnSplitDialogUpdate(__instance);
        }
    }
}
