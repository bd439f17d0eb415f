/*
 * A coloured frame around an inventory slot. Each caller names its own frame, so one slot can show
 * several at once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.UI
{
    internal static class SlotFrame
    {
        /** How far the frame reaches past the slot's edges. */
        private const float Outset = 2f;

        /** Shows the named frame in the given colour, made the first time it is shown, or hides it. */
        internal static void Show(InventoryElement element, string name, Color colour, bool shown)
        {
            Transform frame = element.transform.Find(name);
            if (frame == null)
            {
                // Nothing to hide on a slot that never had this frame.
                if (!shown)
                    return;
                GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(element.transform, false);
                RectTransform rect = (RectTransform)go.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = -Vector2.one * Outset;
                rect.offsetMax = Vector2.one * Outset;
                go.GetComponent<Image>().raycastTarget = false;
                frame = go.transform;
            }
            frame.GetComponent<Image>().color = colour;
            frame.gameObject.SetActive(shown);
        }
    }
}
