using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.UI
{
    /// <summary>
    /// Sizes the chest panel to its contents, and fits the buttons in one row below the title.
    /// </summary>
    internal static class ChestPanelLayout
    {
        /// <summary>Containers that are wider than their own inventory, keyed by prefab name.</summary>
        private static readonly Dictionary<string, int> WideLayouts = new Dictionary<string, int>
        {
            ["piece_chest_warderobe"] = 10
        };

        private static RectTransform _panel;
        private static InventoryGrid _grid;
        private static float _baseWidth;
        private static float _baseHeight;
        private static float _gridTop;
        private static int _columns;

        /// <summary>
        /// No real size equals (-1, -1), so the first Resize after Setup always applies its size.
        /// </summary>
        private static Vector2 _lastSize = -Vector2.one;
        /// <summary>The element count, inventory width, column count and slot area width the slots were placed for.</summary>
        private static (int, int, int, float) _laidOut;

        /// <summary>Space between the buttons.</summary>
        private const float Gap = 4f;

        /// <summary>Padding below the slot rows.</summary>
        private const float GridPadding = 14f;

        /// <summary>Keeps the panel's border on screen.</summary>
        private const float ScreenBottomMargin = 70f;

        // The panel's padding either side of the title and the buttons, and the positions and heights
        // of the title and the button row (offsets from the panel's top).
        private const float SidePadding = 12f;
        private const float TitleRowY = 22f;
        private const float TitleHeight = 32f;
        private const float ButtonRowTop = 48f;
        private const float ButtonRowHeight = 40f;

        // Labels are inset inside their button and shrink to this rather than overflowing.
        private const float MinLabelSize = 14f;
        private static readonly Vector2 LabelPadding = new Vector2(4f, 2f);

        /// <summary>The space to the right of the chest's title.</summary>
        internal static RectTransform TitleRow { get; private set; }

        /// <summary>Called with the buttons, in the order they're laid out.</summary>
        public static void Setup(InventoryGui gui, Button[] buttons)
        {
            _panel = gui.m_container;
            _grid = gui.m_containerGrid;
            RectTransform gridRect = _grid != null ? _grid.transform as RectTransform : null;
            if (_panel == null || gridRect == null || gridRect.parent != _panel || gui.m_containerName == null)
            {
                BetterChestsPlugin._log.LogWarning("Vanilla chest panel layout not as expected, not resizing it.");
                // A null _panel turns BeforeContainerUpdate and OnGridUpdated into no-ops.
                _panel = null;
                return;
            }

            // The vanilla size, captured once. Resize never makes the panel narrower or shorter
            // than this.
            _baseWidth = _panel.rect.width;
            _baseHeight = _panel.rect.height;
            _lastSize = -Vector2.one;
            _laidOut = default;

            // Pin the title to the left half of the panel's top edge.
            RectTransform nameRect = (RectTransform)gui.m_containerName.transform;
            nameRect.anchorMin = new Vector2(0f, 1f);
            nameRect.anchorMax = new Vector2(0.5f, 1f);
            nameRect.pivot = new Vector2(0f, 0.5f);
            // The title is at least 32 high and centred 22 below the top, so it spans from -38 to
            // -6.
            float titleHeight = Mathf.Max(nameRect.rect.height, TitleHeight);
            nameRect.offsetMin = new Vector2(SidePadding, -TitleRowY - titleHeight / 2f);
            nameRect.offsetMax = new Vector2(0f, -TitleRowY + titleHeight / 2f);
            gui.m_containerName.alignment = TextAlignmentOptions.MidlineLeft;
            gui.m_containerName.textWrappingMode = TextWrappingModes.NoWrap;

            // An empty row beside the title, on the right half of the panel's top edge.
            GameObject titleRowObject = new GameObject("BetterChests_TitleRow", typeof(RectTransform));
            titleRowObject.transform.SetParent(_panel, false);
            TitleRow = (RectTransform)titleRowObject.transform;
            TitleRow.anchorMin = new Vector2(0.5f, 1f);
            TitleRow.anchorMax = new Vector2(1f, 1f);
            TitleRow.pivot = new Vector2(1f, 0.5f);
            // A 30-high row spanning -37 to -7, centred at -22 like the title.
            TitleRow.offsetMin = new Vector2(SidePadding, -37f);
            TitleRow.offsetMax = new Vector2(-SidePadding, -7f);

            // The buttons share one row below the title, spread across the panel's width.
            GameObject buttonRow = new GameObject("BetterChests_ButtonRow", typeof(RectTransform));
            buttonRow.transform.SetParent(_panel, false);
            RectTransform rowRect = (RectTransform)buttonRow.transform;
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            // The row spans from 48 to 88 below the panel's top.
            rowRect.offsetMin = new Vector2(SidePadding, -ButtonRowTop - ButtonRowHeight);
            rowRect.offsetMax = new Vector2(-SidePadding, -ButtonRowTop);
            HorizontalLayoutGroup rowGroup = buttonRow.AddComponent<HorizontalLayoutGroup>();
            rowGroup.spacing = Gap;
            rowGroup.childControlWidth = true;
            rowGroup.childControlHeight = true;
            rowGroup.childForceExpandWidth = true;
            rowGroup.childForceExpandHeight = true;

            foreach (Button button in buttons)
            {
                button.transform.SetParent(buttonRow.transform, false);

                // Vanilla button labels size themselves to the template's width; with five buttons in the
                // space two fit in, that cuts the text off. Let them shrink instead.
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    RectTransform labelRect = (RectTransform)label.transform;
                    labelRect.offsetMin = LabelPadding;
                    labelRect.offsetMax = -LabelPadding;
                    label.enableAutoSizing = true;
                    label.fontSizeMin = MinLabelSize;
                    // The current font size becomes the ceiling, so labels only shrink, never
                    // below 14.
                    label.fontSizeMax = label.fontSize;
                }
            }
            // This must be read before offsetMax is overwritten below. It is the slot area's
            // original distance from the panel's top.
            float gridOffset = -gridRect.offsetMax.y;

            // Start the slot area below the button row.
            _gridTop = ButtonRowTop + ButtonRowHeight + 2 * Gap;
            gridRect.offsetMax = new Vector2(gridRect.offsetMax.x, -_gridTop);

            // Stretch the scrollbar with the panel, keeping its bottom margin and moving its top
            // down as far as the slot area moved.
            Scrollbar scroll = _grid.m_scrollbar;
            if (scroll != null && scroll.transform.parent == _panel)
            {
                RectTransform scrollRect = (RectTransform)scroll.transform;
                // After pinning, anchoredPosition is measured from the panel's top edge, which the
                // top and bottom distances below rely on.
                PinToTop(scrollRect);
                PinToSide(scrollRect);
                float scrollTop = -(scrollRect.anchoredPosition.y + (1f - scrollRect.pivot.y) * scrollRect.rect.height);
                float scrollBottom = _baseHeight - scrollTop - scrollRect.rect.height;
                float width = scrollRect.rect.width;
                float anchorX = scrollRect.anchoredPosition.x;
                scrollRect.anchorMin = new Vector2(scrollRect.anchorMin.x, 0f);
                scrollRect.anchorMax = new Vector2(scrollRect.anchorMax.x, 1f);
                scrollRect.pivot = new Vector2(scrollRect.pivot.x, 0.5f);
                scrollRect.offsetMin = new Vector2(anchorX - width * scrollRect.pivot.x, scrollBottom);
                // The scrollbar's top moves down by _gridTop - gridOffset, the same amount as the
                // slot area's top.
                scrollRect.offsetMax = new Vector2(anchorX + width * (1f - scrollRect.pivot.x), -((scrollTop + _gridTop) - gridOffset));
            }
        }

        /// <summary>
        /// Anchors the rect's top edge to its parent's top, shifting the rect down its anchor's
        /// offset so it ends up where it was.
        /// </summary>
        private static void PinToTop(RectTransform rect)
        {
            float parentHeight = ((RectTransform)rect.parent).rect.height;
            // With anchor y 0.5 in a 400-high parent, shift is 200: the anchor moves up 200 and
            // the position moves down 200.
            float shift = (1f - rect.anchorMin.y) * parentHeight;
            rect.anchorMin = new Vector2(rect.anchorMin.x, 1f);
            rect.anchorMax = new Vector2(rect.anchorMax.x, 1f);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y - shift);
        }

        /// <summary>Pins a point-anchored rect to the nearer side of its parent, like <see cref="PinToTop"/>.</summary>
        private static void PinToSide(RectTransform rect)
        {
            // A rect stretched horizontally is left as it is.
            if (!Mathf.Approximately(rect.anchorMin.x, rect.anchorMax.x))
            {
                return;
            }
            float parentWidth = ((RectTransform)rect.parent).rect.width;
            float x = rect.anchorMin.x * parentWidth + rect.anchoredPosition.x;
            // The side is 0 or 1, chosen by which half of the parent the rect's anchor point lies
            // in.
            float side = x < parentWidth / 2f ? 0f : 1f;
            rect.anchorMin = new Vector2(side, rect.anchorMin.y);
            rect.anchorMax = new Vector2(side, rect.anchorMax.y);
            rect.anchoredPosition = new Vector2(x - side * parentWidth, rect.anchoredPosition.y);
        }

        /// <summary>
        /// Resizes the panel for the open chest, and decides the column count its slots are packed into.
        /// </summary>
        private static void Resize(Container container, Inventory inventory)
        {
            int slots = inventory.GetWidth() * inventory.GetHeight();
            // A wide layout applies only when it exceeds the inventory's own width.
            int columns = WideLayouts.TryGetValue(Utils.GetPrefabName(container.gameObject), out int wide)
                          && wide > inventory.GetWidth() ? wide : inventory.GetWidth();
            _columns = columns;
            // Rows round up. For example, 32 slots in 10 columns gives 4 rows. Zero columns gives
            // zero rows rather than a division by zero.
            int rows = columns > 0 ? (slots + columns - 1) / columns : 0;

            float spacing = _grid.m_elementSpace;
            float width = _baseWidth;
            if (columns > inventory.GetWidth() && spacing > 0f)
            {
                // Widen the panel to the extra columns, keeping the margin the base width leaves
                // beyond whole cells.
                float remainder = _baseWidth - Mathf.Floor(_baseWidth / spacing) * spacing;
                width = Mathf.Max(_baseWidth, columns * spacing + remainder);
            }

            float needed = _gridTop + rows * spacing + GridPadding;
            // MaxHeight never returns less than _baseHeight, so the height stays at least the base
            // height.
            float height = Mathf.Min(Mathf.Max(_baseHeight, needed), MaxHeight());
            var size = new Vector2(width, height);
            // An unchanged size is not reassigned, which avoids re-dirtying the panel's layout
            // every update.
            if (size == _lastSize)
            {
                return;
            }
            _lastSize = size;
            _panel.sizeDelta = size;
        }

        /// <summary>
        /// Places the slots in rows of the chosen column count, centred in the slot area.
        /// </summary>
        private static void LayOutSlots(InventoryGrid grid)
        {
            int width = grid.m_inventory.GetWidth();
            // The column count is never less than the inventory's width, even when _columns was
            // set for a narrower chest.
            int columns = Mathf.Max(_columns, width);
            float space = grid.m_elementSpace;
            float slotAreaWidth = ((RectTransform)grid.transform).rect.width;

            // Only move the slots when something that places them changed since the last pass, so
            // their transforms (and everything up to the canvas) aren't redirtied for nothing.
            var key = (grid.m_elements.Count, width, columns, slotAreaWidth);
            if (key != _laidOut)
            {
                _laidOut = key;

                // This centres the rows. With a 700-wide area and 10 × 70 columns, the offset is
                // 0.
                float offset = slotAreaWidth / 2f - columns * space / 2f;
                foreach (InventoryElement element in grid.m_elements)
                {
                    // The row-major index uses the inventory's width, then rewraps into the column
                    // count. With width 8 and 10 columns, slot (2, 1) has index 10 and lands at
                    // row 1, column 0.
                    int index = element.Position.y * width + element.Position.x;
                    ((RectTransform)element.transform).anchoredPosition = new Vector2(offset + index % columns * space, -(index / columns) * space);
                }
            }

            // When the slots keep the inventory's own width, the game's content height is left as
            // it is.
            if (columns != width)
            {
                // Size the scrolled content to the rows the column count gives.
                int rows = (grid.m_elements.Count + columns - 1) / columns;
                grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * space);
            }
        }

        /// <summary>The tallest the panel can grow and stay on screen.</summary>
        private static float MaxHeight()
        {
            Canvas canvas = _panel.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return _baseHeight;
            }

            var corners = new Vector3[4];
            _panel.GetWorldCorners(corners);
            // corners[1] is the panel's top-left and corners[0] is the root canvas's bottom-left,
            // both in world space.
            float top = corners[1].y;
            ((RectTransform)canvas.rootCanvas.transform).GetWorldCorners(corners);
            float bottom = corners[0].y;

            float scale = _panel.lossyScale.y;
            // Dividing by the scale converts world units to panel units. A zero or negative scale
            // falls back to the base height.
            return scale > 0f ? Mathf.Max(_baseHeight, (top - bottom) / scale - ScreenBottomMargin) : _baseHeight;
        }

        /// <summary>Runs just before the game rebuilds an open chest's grid, resizing for its new size.</summary>
        internal static void BeforeContainerUpdate(InventoryGui gui)
        {
            // Only the panel measured in Setup is resized.
            if (_panel == null || gui.m_container != _panel)
            {
                return;
            }
            Container container = gui.m_currentContainer;
            if (container != null && container.GetInventory() != null)
            {
                Resize(container, container.GetInventory());
            }
        }

        /// <summary>Runs after the container's grid is built or refreshed.</summary>
        internal static void OnGridUpdated(InventoryGrid grid)
        {
            if (_panel == null || grid != _grid || grid.m_inventory == null)
            {
                return;
            }
            LayOutSlots(grid);
        }
    }
}
