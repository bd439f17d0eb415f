using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BetterChests
{
    internal static class ChestButtons
    {
        private const float ButtonGap = 4f;

        // Deposit All and Sort go under Take All and Place, and ChestPanelLayout fits them into
        // the panel. Each is cloned after InventoryGui.Awake has configured the vanilla one, so
        // the clone keeps its look and position for free.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
        private static class InventoryGui_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                // Either call returns null when its template is missing; those are filtered out
                // before layout.
                RectTransform deposit = CreateButtonBelow(__instance.m_takeAllButton,
                    "BetterChests_DepositAll", "$betterchests_deposit_all",
                    DepositAll.DepositIntoOpenContainer);
                RectTransform sort = CreateButtonBelow(__instance.m_stackAllButton,
                    "BetterChests_Sort", "$betterchests_sort", ChestSort.SortOpenContainer);
                ChestPanelLayout.Setup(__instance, new[] { deposit, sort }.Where(b => b != null).ToArray());
            }
        }

        // An open chest panel has keybinds for its buttons, whenever no dialog or text field
        // has focus.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class InventoryGui_Update_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                // Skipped while the split dialog or a text field has focus, so typing doesn't
                // trigger the panel's actions.
                if (!InventoryGui.IsVisible() || !__instance.IsContainerOpen() ||
                    __instance.m_splitDialog.IsActive || BetterChestsPlugin.TextInputActive())
                {
                    return;
                }

                // The else-if chain runs at most one action per frame, even if several keys are
                // pressed together.
                if (BetterChestsPlugin._takeAllKey.Down())
                {
                    __instance.OnTakeAll();
                }
                else if (BetterChestsPlugin._depositAllKey.Down())
                {
                    DepositAll.DepositIntoOpenContainer();
                }
                else if (BetterChestsPlugin._placeStacksKey.Down())
                {
                    __instance.OnStackAll();
                }
                else if (BetterChestsPlugin._sortKey.Down())
                {
                    ChestSort.SortOpenContainer();
                }
            }
        }

        // Builds the deposit or sort button as a copy of an existing one, hanging under it. The
        // copy's own UIGamePad (and hint) are destroyed so its gamepad binding stays with the
        // original, and the label is replaced with the localized text.
        private static RectTransform CreateButtonBelow(Button template, string name, string text, UnityAction onClick)
        {
            if (template == null || template.transform.parent == null)
            {
                BetterChestsPlugin._log.LogWarning($"Vanilla chest panel layout not as expected, not adding the {text} button.");
                return null;
            }

            // Parented without keeping world position, so the clone keeps the template's local
            // layout.
            GameObject clone = Object.Instantiate(template.gameObject, template.transform.parent, false);
            clone.name = name;

            // Inactive children are included so no hidden copy of the binding survives.
            // DestroyImmediate removes them at once, before the clone is used.
            foreach (UIGamePad pad in clone.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    Object.DestroyImmediate(pad.m_hint);
                }
                Object.DestroyImmediate(pad);
            }

            RectTransform rect = (RectTransform)clone.transform;
            RectTransform source = (RectTransform)template.transform;
            // Placed one button height plus ButtonGap below: a 30-high template puts the clone 34
            // lower.
            rect.anchoredPosition = source.anchoredPosition - new Vector2(0f, source.rect.height + ButtonGap);

            TMPro.TMP_Text label = clone.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                // The panel's buttons are written in caps ("TAKE ALL"); match them instead of
                // switching the capitalization back to the key's own.
                bool upper = !string.IsNullOrEmpty(label.text) && !label.text.Any(char.IsLower);
                string localized = Localization.instance.Localize(text);
                label.text = upper ? localized.ToUpperInvariant() : localized;
            }

            Button button = clone.GetComponent<Button>();
            // Replacing the event drops the listeners copied from the template, so clicking the
            // copy never also runs the original's action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            return rect;
        }
    }
}
