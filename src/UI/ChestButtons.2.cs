using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.UI
{
    /// <summary>
    /// Adds the "Restock", "Deposit all" and "Sort" buttons to the chest panel, cloned from the
    /// vanilla buttons, and handles the chest keys.
    /// </summary>
    internal static class ChestButtons
    {
        /// <summary>
        /// Returns null when the template is missing or has no parent. CreateButtons drops null
        /// buttons before laying them out.
        /// </summary>
        private static Button CreateButton(Button template, string name, string text, UnityEngine.Events.UnityAction onClick)
        {
            if (template == null || template.transform.parent == null)
            {
                BetterChestsPlugin._log.LogWarning("Vanilla chest panel layout not as expected, not adding the " + text + " button.");
                return null;
            }

            GameObject go = Object.Instantiate(template.gameObject, template.transform.parent, false);
            go.name = name;
            // The clone would otherwise carry the template's gamepad binding and its hint. The
            // true flag reaches inactive children as well.
            foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    // The hint is read from the pad and destroyed before the pad itself.
                    Object.DestroyImmediate(pad.m_hint);
                }
                Object.DestroyImmediate(pad);
            }

            TMP_Text label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                // Keep the template's all-caps style when its label is written in capitals.
                bool allCaps = !string.IsNullOrEmpty(label.text) && !label.text.Any(char.IsLower);
                string translated = Localization.instance.Localize(text);
                label.text = allCaps ? translated.ToUpperInvariant() : translated;
            }

            Button button = go.GetComponent<Button>();
            // Dropping the template's listeners as well (rather than adding the clone's own on top)
            // keeps a vanilla script on the template from acting on the press.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            return button;
        }

        internal static void CreateButtons(InventoryGui gui)
        {
            // Restock and Deposit all are cloned from Take all, and Sort from Place stacks.
            Button restock = CreateButton(gui.m_takeAllButton, "BetterChests_Restock", "$betterchests_hint_restock", () =>
            {
                Restock.ChestRestock.Restock(gui.m_currentContainer, Player.m_localPlayer);
            });
            Button depositAll = CreateButton(gui.m_takeAllButton, "BetterChests_DepositAll", "$betterchests_deposit_all", Deposit.DepositAll.DepositIntoOpenContainer);
            Button sort = CreateButton(gui.m_stackAllButton, "BetterChests_Sort", "$betterchests_sort", Sorting.ChestSort.SortOpenContainer);

            // The array order is the left-to-right order in the row. Any null entry, vanilla or
            // cloned, is dropped, so the row holds fewer buttons.
            ChestPanelLayout.Setup(gui, new[] { restock, gui.m_takeAllButton, depositAll, gui.m_stackAllButton, sort }
                .Where(b => b != null).ToArray());

            Search.ChestSearch.Create();
        }

        /// <summary>
        /// Handles the chest keys while a chest is open and no text is being typed.
        /// </summary>
        internal static void HandleKeys(InventoryGui gui)
        {
            // The keys are also ignored while the split-stack dialog is open.
            if (!InventoryGui.IsVisible() || !gui.IsContainerOpen() || gui.m_splitDialog.IsActive || BetterChestsPlugin.TextInputActive())
            {
                return;
            }

            // In this else-if chain, at most one action runs per frame. When several keys go down
            // together, the first in this order wins.
            if (BetterChestsPlugin._restockKey.Down())
            {
                Restock.ChestRestock.Restock(gui.m_currentContainer, Player.m_localPlayer);
            }
            else if (BetterChestsPlugin._takeAllKey.Down())
            {
                gui.OnTakeAll();
            }
            else if (BetterChestsPlugin._depositAllKey.Down())
            {
                Deposit.DepositAll.DepositIntoOpenContainer();
            }
            else if (BetterChestsPlugin._placeStacksKey.Down())
            {
                gui.OnStackAll();
            }
            else if (BetterChestsPlugin._sortKey.Down())
            {
                Sorting.ChestSort.SortOpenContainer();
            }
        }
    }
}
