/*
 * Names keys for the hints, and adds a line with the chest keys to the game's key-hint bar while a
 * chest is open, in the same "[KEY] label" form as the hover hints.
 */
using BetterChests.Keys;
using TMPro;
using UnityEngine;

namespace BetterChests.UI
{
    internal static class KeyHintUI
    {
        private const string LineName = "BetterChests_KeyHints";

        /** A key's short display name: digits without "Alpha", sided modifiers as "LShift" and the like. */
        internal static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift:
                case KeyCode.LeftControl:
                case KeyCode.LeftAlt: return "L" + ModifierName(key);
                case KeyCode.RightShift:
                case KeyCode.RightControl:
                case KeyCode.RightAlt: return "R" + ModifierName(key);
            }
            // Alpha1 reads as 1.
            return key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? key.ToString().Substring("Alpha".Length) : key.ToString();
        }

        /** The name of a Shift, Ctrl or Alt key without its side; any other key by its own name. */
        internal static string ModifierName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "Alt";
                default: return KeyName(key);
            }
        }

        /** Shows the chest keys in the hint bar while a chest is open, following remapped keys. */
        internal static void OnHintsUpdated(KeyHints hints)
        {
            InventoryGui gui = InventoryGui.instance;
            bool show = gui != null && InventoryGui.IsVisible() && gui.IsContainerOpen();
            Transform line = hints.m_inventoryHints.transform.Find(LineName);
            if (line == null)
            {
                if (!show)
                    return;
                GameObject go = new GameObject(LineName, typeof(RectTransform));
                go.transform.SetParent(hints.m_inventoryHints.transform, false);
                go.AddComponent<TextMeshProUGUI>();
                line = go.transform;
            }
            line.gameObject.SetActive(show);
            if (!show)
                return;
            line.GetComponent<TMP_Text>().text = Localization.instance.Localize(
                ChestKeys.Hint(BetterChestsPlugin._restockKey, "$betterchests_hint_restock") + "  " +
                ChestKeys.Hint(BetterChestsPlugin._takeAllKey, "$betterchests_hint_take_all") + "  " +
                ChestKeys.Hint(BetterChestsPlugin._depositAllKey, "$betterchests_deposit_all") + "  " +
                ChestKeys.Hint(BetterChestsPlugin._placeStacksKey, "$betterchests_hint_place_stacks") + "  " +
                ChestKeys.Hint(BetterChestsPlugin._sortKey, "$betterchests_sort") + "  " +
                ChestKeys.Hint(BetterChestsPlugin._sortGroupKey, BetterChestsPlugin._sortKey, "$betterchests_sort_group") + "  " +
                ChestKeys.Hint(BetterChestsPlugin._keepItemKey, "$betterchests_hint_keep_item"));
        }
    }
}
