/*
 * Harmony patches hook the game's chest, inventory grid, inventory screen, drop, key hint, player
 * and input methods, and hand each event to a feature class. Prefixes written as "return
 * !X.TryHandle..." let the feature claim the event: when it returns true, the prefix returns false
 * and the game's own method is skipped. The two transpilers swap one called method for a static
 * replacement, and throw if the call isn't found. The throw makes the patch fail instead of
 * quietly doing nothing. Several patches stack on the same method, such as two on
 * InventoryGrid.UpdateGui and two on InventoryGui.Awake.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BetterChests.Core;
using BetterChests.Deposit;
using BetterChests.Duplicates;
using BetterChests.Keys;
using BetterChests.Search;
using BetterChests.UI;
using HarmonyLib;

namespace BetterChests.Patches
{
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class Container_Awake_Patch
    {
        /// <summary>
        /// every chest is registered after its Awake, so ChestClusters knows all chests loaded in
        /// </summary>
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
            // an empty hint string leaves the game's hover text as it is
            string hints = ChestKeys.HoverHints(__instance);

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
            // runs before the game handles the interaction and receives the hold flag with it
            ChestRequests.BeforeInteract(__instance, hold);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
    internal static class Container_RPC_OpenResponse_Patch
    {
        private static bool Prefix(Container __instance, bool granted)
        {
            // when ChestRequests takes the open response as its own, the game's handling of that
            // response is skipped
            return !ChestRequests.OnOpenResponse(__instance, granted);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    [Feature("Auto deposit")]
    internal static class Humanoid_DropItem_Patch
    {
        private static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            // runs before the game drops the item, with the inventory, item and amount being
            // dropped
            AutoDeposit.BeforeDrop(__instance, inventory, item, amount);
        }

        /// <summary>
        /// a finalizer runs after DropItem even when it throws, so AfterDrop always follows
        /// BeforeDrop
        /// </summary>
        private static void Finalizer()
        {
            AutoDeposit.AfterDrop();
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnRightDown))]
    internal static class InventoryGrid_OnRightDown_Patch
    {
        private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
        {
            // a right click KeepItems handles never reaches the game's grid handler
            return !KeepItems.TryHandleRightClick(__instance, element);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        /// <summary>
        /// runs after every grid redraw, in this order: panel layout, duplicate marks, kept items
        /// </summary>
        private static void Postfix(InventoryGrid __instance)
        {
            ChestPanelLayout.OnGridUpdated(__instance);
            ChestDuplicates.OnGridUpdated(__instance);
            KeepItems.OnGridUpdated(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    [Feature("Nearby chests in tooltips")]
    internal static class InventoryGrid_UpdateGui_Tooltip_Patch
    {
        public const string Feature = "Nearby chests in tooltips";

        private static readonly MethodInfo Original = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
        private static readonly MethodInfo Replacement = AccessTools.Method(typeof(ChestDuplicates), nameof(ChestDuplicates.CreateItemTooltip));

        /// <summary>
        /// every call to InventoryGrid.CreateItemTooltip inside UpdateGui becomes a static call to
        /// ChestDuplicates.CreateItemTooltip, which gets the same stack, the grid instance first
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(Original))
                {
                    replaced++;
                    // labels and exception blocks move to the new call so jumps and try regions
                    // that pointed at the old call still land on it
                    yield return new CodeInstruction(OpCodes.Call, Replacement)
                        .MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    continue;
                }

                yield return instruction;
            }

            // the count is checked after the last instruction is yielded, while Harmony is still
            // reading the method
            if (replaced == 0)
            {
                throw new System.InvalidOperationException(
                    "InventoryGrid.UpdateGui has no CreateItemTooltip call to replace");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    [Feature("Search")]
    internal static class InventoryGrid_UpdateInventory_Patch
    {
        private static void Prefix(InventoryGrid __instance, ref Inventory inventory)
        {
            InventoryGui gui = InventoryGui.instance;

            // only the chest grid gets the search-filtered inventory; the player's own grid is
            // drawn unchanged
            if (gui != null && __instance == gui.m_containerGrid)
            {
                // the ref parameter makes the grid draw whatever inventory ChestSearch returns
                inventory = ChestSearch.ShownIn(gui, inventory);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    internal static class InventoryGui_Awake_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // buttons are built each time an InventoryGui wakes
            ChestButtons.CreateButtons(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    [Feature("Split stack controls")]
    internal static class InventoryGui_Awake_SplitDialog_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            SplitDialogControls.OnGuiAwake(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    [Feature("Search")]
    internal static class InventoryGui_CloseContainer_Patch
    {
        private static void Postfix()
        {
            // closing a chest always drops the search
            ChestSearch.Clear();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    [Feature("Search")]
    internal static class InventoryGui_OnRightClickItem_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            return !ChestSearch.TryHandleRightClick(__instance, grid, item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    [Feature("Search")]
    internal static class InventoryGui_OnSelectedItem_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            return !ChestSearch.TryHandleClick(__instance, grid, item, mod);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
    [Feature("Search")]
    internal static class InventoryGui_OnStackAll_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // with no search running, no player or while teleporting, the game's own stack-all
            // runs unchanged
            if (!ChestSearch.Active || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            {
                return true;
            }

            // the drag item is set up with nulls before any items move
            __instance.SetupDragItem(null, null, 1);
            // placing stacks goes through SearchActions for the open container, and the game's
            // stack-all is skipped
            SearchActions.PlaceStacks(__instance.m_currentContainer);

            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    [Feature("Search")]
    internal static class InventoryGui_OnTakeAll_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!ChestSearch.Active || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            {
                return true;
            }

            // same guard and drag reset as stack-all, here routed to SearchActions.TakeAll
            __instance.SetupDragItem(null, null, 1);
            SearchActions.TakeAll();

            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [Feature("Search")]
    internal static class InventoryGui_Show_Patch
    {
        private static void Prefix(InventoryGui __instance, Container container)
        {
            // the search stays when the same chest is shown again and is cleared only for a
            // different one
            if (container != __instance.m_currentContainer)
            {
                ChestSearch.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class InventoryGui_UpdateContainer_Patch
    {
        private static void Prefix(InventoryGui __instance)
        {
            // runs before the game lays out the container panel
            ChestPanelLayout.BeforeContainerUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    internal static class InventoryGui_Update_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // each frame the search is hidden if turned off, then button keys are read, then
            // duplicate glow is updated
            ChestSearch.HideIfOff();
            ChestButtons.HandleKeys(__instance);
            ChestDuplicates.UpdateGlow(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateSplitDialog")]
    [Feature("Split stack controls")]
    internal static class InventoryGui_UpdateSplitDialog_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // runs after the game updates its split dialog
            SplitDialogControls.OnSplitDialogUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    internal static class Inventory_StackAll_Patch
    {
        private static readonly MethodInfo GetAllItems = AccessTools.Method(typeof(Inventory), nameof(Inventory.GetAllItems));
        private static readonly MethodInfo Replacement = AccessTools.Method(typeof(KeepItems), nameof(KeepItems.ItemsToStack));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            bool replaced = false;

            foreach (CodeInstruction instruction in instructions)
            {
                if (!replaced && instruction.Calls(GetAllItems))
                {
                    replaced = true;
                    // only the first GetAllItems call is replaced; KeepItems.ItemsToStack takes
                    // the Inventory instance the call would have used
                    yield return new CodeInstruction(OpCodes.Call, Replacement)
                        .MoveLabelsFrom(instruction);
                    continue;
                }

                yield return instruction;
            }

            if (!replaced)
            {
                throw new System.InvalidOperationException(
                    "Inventory.StackAll has no GetAllItems call to replace");
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    [Feature("Auto deposit")]
    internal static class ItemDrop_DropItem_Patch
    {
        private static void Postfix(ItemDrop __result)
        {
            // the ItemDrop the game just spawned is passed on
            AutoDeposit.OnItemDropped(__result);
        }
    }

    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    [Feature("Key hints")]
    internal static class KeyHints_UpdateHints_Patch
    {
        public const string Feature = "Key hints";

        private static void Postfix(KeyHints __instance)
        {
            KeyHintUI.OnHintsUpdated(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [Feature("Combos skip debug keys")]
    internal static class Player_Update_DebugKeys_Patch
    {
        public const string Feature = "Combos skip debug keys";

        // debug mode is off for this update while a key combo is down, so combos don't trigger the debug keys
        private static void Prefix(Player __instance, out bool __state)
        {
            // __state carries to the finalizer whether this prefix switched debug mode off; it is
            // only switched off for the local player with a combo held
            __state = Player.m_debugMode &&
                __instance == Player.m_localPlayer &&
                KeyBinding.AnyComboDown();

            if (__state)
            {
                Player.m_debugMode = false;
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                // restores debug mode only when this prefix cleared it, and as a finalizer it does
                // so even if Update throws
                Player.m_debugMode = true;
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.Update))]
    internal static class ZInput_Update_Patch
    {
        private static void Postfix()
        {
            // pending chest requests are advanced on every input update
            ChestRequests.Update();

            // with the search box focused TryUse is never called; either way the buttons pressed
            // this frame are cancelled so the game doesn't also act on them
            if (ChestSearch.Focused || ChestKeys.TryUse())
            {
                KeyInput.CancelButtonsPressedThisFrame();
            }
        }
    }
}
