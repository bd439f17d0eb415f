/*
 * Adds the mod's buttons to the chest panel and handles its hotkeys. CreateButtons clones the
 * vanilla take-all and place-stacks buttons into restock, deposit-all and sort buttons, hands all
 * five to ChestPanelLayout to arrange in one row, then creates the search box. HandleKeys maps
 * each hotkey to the same action as its button.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BetterChests.Deposit;
using BetterChests.Restock;
using BetterChests.Search;
using BetterChests.Sorting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.UI
{
    internal static class ChestButtons
    {
        /** Clones a vanilla chest button: strips the gamepad prompts off it, renames and relabels it and points
         * it at an action of its own. */
        internal static Button CreateButton(
            Button template, string name, string text, UnityEngine.Events.UnityAction onClick)
        {
            // A null return is logged here and filtered out by CreateButtons, so the row simply
            // goes without that button.
            if (template == null || template.transform.parent == null)
            {
                BetterChestsPlugin._log.LogWarning(
                    "Vanilla chest panel layout not as expected, not adding the " + text + " button.");
                return null;
            }

            // Cloned under the template's own parent with its local layout kept; Setup later moves
            // it into the button row.
            GameObject copy = UnityEngine.Object.Instantiate(
                template.gameObject, template.transform.parent, false);
            copy.name = name;
            // The copy must not answer the template's gamepad button
            foreach (UIGamePad gamepad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                // The hint object is destroyed before the component that refers to it, and
                // DestroyImmediate removes both at once rather than at the end of the frame.
                if (gamepad.m_hint != null)
                    UnityEngine.Object.DestroyImmediate(gamepad.m_hint);
                UnityEngine.Object.DestroyImmediate(gamepad);
            }
            TMP_Text label = copy.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                // Keeps the template's case: all capitals if its text had no lower-case letters
                bool upper = !string.IsNullOrEmpty(label.text) && !label.text.Any(char.IsLower);
                string localized = Localization.instance.Localize(text);
                // Example: a template reading "TAKE ALL" has no lower-case letters, so the new
                // text is upper-cased too, while an empty label keeps the localized text as it is.
                label.text = upper ? localized.ToUpperInvariant() : localized;
            }
            Button button = copy.GetComponent<Button>();
            // A fresh event drops any listeners the clone brought from the template, so a click
            // runs only the new action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            return button;
        }

        /** Called once InventoryGui has all of its own buttons built: adds the restock, deposit-all and sort
         * buttons, lays them out in a row with the vanilla ones, then creates the search box. */
        internal static void CreateButtons(InventoryGui gui)
        {
            // Restock and deposit all are copies of the take-all button and sort a copy of place
            // stacks; the lambda reads the current container when clicked, not when built.
            Button restockButton = CreateButton(gui.m_takeAllButton,
                "BetterChests_Restock",
                "$betterchests_hint_restock",
                () => ChestRestock.Restock(gui.m_currentContainer, Player.m_localPlayer));
            Button depositAllButton = CreateButton(gui.m_takeAllButton,
                "BetterChests_DepositAll",
                "$betterchests_deposit_all",
                DepositAll.DepositIntoOpenContainer);
            Button sortButton = CreateButton(gui.m_stackAllButton,
                "BetterChests_Sort",
                "$betterchests_sort",
                ChestSort.SortOpenContainer);

            // The array's order is the row's left-to-right order, and nulls are dropped here
            // because Setup reparents every button it is given.
            ChestPanelLayout.Setup(gui, new[] { restockButton, gui.m_takeAllButton, depositAllButton,
                gui.m_stackAllButton, sortButton }.Where(b => b != null).ToArray());
            // Setup has already created TitleRow by this point.
            ChestSearch.Create();
        }

        /** Key bindings for the chest controls, acting on the open chest. Skips while text input is focused or
         * the split dialog is open, so typing them won't trigger them. */
        internal static void HandleKeys(InventoryGui gui)
        {
            // Nothing happens unless the inventory is showing with a container open.
            if (!InventoryGui.IsVisible() || !gui.IsContainerOpen() ||
                gui.m_splitDialog.IsActive || BetterChestsPlugin.TextInputActive())
            {
                return;
            }

            // The else-if chain runs at most one action per frame, taking the first in this order
            // when several keys go down together.
            if (BetterChestsPlugin._restockKey.Down())
                ChestRestock.Restock(gui.m_currentContainer, Player.m_localPlayer);
            else if (BetterChestsPlugin._takeAllKey.Down())
                gui.OnTakeAll();
            else if (BetterChestsPlugin._depositAllKey.Down())
                DepositAll.DepositIntoOpenContainer();
            else if (BetterChestsPlugin._placeStacksKey.Down())
                gui.OnStackAll();
            else if (BetterChestsPlugin._sortKey.Down())
                ChestSort.SortOpenContainer();
        }
    }
}
