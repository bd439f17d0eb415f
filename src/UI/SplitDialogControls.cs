/*
 * Steps the amount in the game's split dialog one at a time: a "-" and a "+" button beside its
 * slider, and the left and right arrow keys while it is open.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.UI
{
    internal static class SplitDialogControls
    {
        /** Space between the slider and each button. */
        private const float Gap = 8f;

        private static Button _minus;
        private static Button _plus;

        /** Adds the buttons as copies of the dialog's OK button, one on each side of the slider. */
        internal static void OnGuiAwake(InventoryGui gui)
        {
            SplitDialog dialog = gui.m_splitDialog;
            _minus = ChestButtons.CreateButton(dialog.m_okButton, "BetterChests_SplitMinus", "-", () => Step(dialog, -1));
            _plus = ChestButtons.CreateButton(dialog.m_okButton, "BetterChests_SplitPlus", "+", () => Step(dialog, 1));
            RectTransform slider = (RectTransform)dialog.m_slider.transform;
            Place(_minus, slider, -1f);
            Place(_plus, slider, 1f);
        }

        /** Sits the button against the slider's left (-1) or right (1) end, as tall as the slider is. */
        private static void Place(Button button, RectTransform slider, float side)
        {
            if (button == null)
                return;
            RectTransform rect = (RectTransform)button.transform;
            rect.SetParent(slider.parent, false);
            rect.anchorMin = slider.anchorMin;
            rect.anchorMax = slider.anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            float size = Mathf.Max(slider.rect.height, 30f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = slider.anchoredPosition + new Vector2(side * (slider.rect.width / 2f + Gap + size / 2f), 0f);
        }

        private static void Step(SplitDialog dialog, int step)
        {
            Slider slider = dialog.m_slider;
            slider.value = Mathf.Clamp(slider.value + step, slider.minValue, slider.maxValue);
        }

        /** While the dialog is open: the arrow keys step too, and each button works only while its step can. */
        internal static void OnSplitDialogUpdate(InventoryGui gui)
        {
            SplitDialog dialog = gui.m_splitDialog;
            if (!dialog.IsActive)
                return;
            if (ZInput.GetKeyDown(KeyCode.LeftArrow))
                Step(dialog, -1);
            else if (ZInput.GetKeyDown(KeyCode.RightArrow))
                Step(dialog, 1);
            if (_minus != null)
                _minus.interactable = dialog.m_slider.value > dialog.m_slider.minValue;
            if (_plus != null)
                _plus.interactable = dialog.m_slider.value < dialog.m_slider.maxValue;
        }
    }
}
