/*
 * Reshapes the chest panel and keeps it fitted to whichever chest is open. Setup runs once: it
 * records the panel's original size, arranges the title, a search row and the button row, and
 * moves the grid and scrollbar below them. If the panel isn't laid out as expected, Setup clears
 * _panel, which turns both hooks into no-ops. BeforeContainerUpdate resizes the panel for the
 * chest's slots and column count, and OnGridUpdated then places the slots in those columns. Resize
 * sets _columns, which LayOutSlots reads, so the resize has to come first.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.UI
{
    internal static class ChestPanelLayout
    {
        /// <summary>
        /// Space between buttons; twice this separates the button row from the grid.
        /// </summary>
        private const float Gap = 4f;
        private const float SidePadding = 12f;
        private const float GridPadding = 14f;
        // Kept free between the panel's bottom edge and the bottom of the screen
        private const float ScreenBottomMargin = 70f;
        /// <summary>
        /// The title's vertical centre sits this far below the panel's top, with at least
        /// TitleHeight of room.
        /// </summary>
        private const float TitleRowY = 22f;
        private const float TitleHeight = 32f;
        /// <summary>
        /// The button row spans from 48 to 88 units below the panel's top.
        /// </summary>
        private const float ButtonRowTop = 48f;
        private const float ButtonRowHeight = 40f;
        /// <summary>
        /// Button labels auto-size down to this, starting from their original font size.
        /// </summary>
        private const float MinLabelSize = 14f;
        private static readonly Vector2 LabelPadding = new Vector2(4f, 2f);

        /** Chest prefabs laid out in more columns than their inventory is wide. */
        private static readonly Dictionary<string, int> WideLayouts =
            new Dictionary<string, int> { ["piece_chest_warderobe"] = 10 };

        /// <summary>
        /// Set by Resize for the open chest and read by LayOutSlots.
        /// </summary>
        private static int _columns;
        private static RectTransform _panel;
        private static InventoryGrid _grid;
        /// <summary>
        /// The panel's size as found in Setup, which is the floor for every later resize.
        /// </summary>
        private static float _baseWidth;
        private static float _baseHeight;
        /// <summary>
        /// Distance from the panel's top to the grid's top edge, fixed in Setup.
        /// </summary>
        private static float _gridTop;
        /// <summary>
        /// Starts at a size no panel can have, so the first Resize always applies.
        /// </summary>
        private static Vector2 _lastSize = -Vector2.one;
        /** What the slots were last laid out for, so they are only moved again when that changes. */
        private static (int elements, int gridWidth, int columns, float rootWidth) _laidOut;
        /// <summary>
        /// The right half of the top row, left empty here for the search box.
        /// </summary>
        internal static RectTransform TitleRow { get; private set; }

        /** Restyles the container panel once: the title takes the left half of the top row, an empty row for
         * the search box the right half, the buttons a row below them, and the grid and its scrollbar start
         * under the buttons. */
        public static void Setup(InventoryGui gui, Button[] buttons)
        {
            _panel = gui.m_container;
            _grid = gui.m_containerGrid;
            RectTransform grid = _grid != null ? (RectTransform)_grid.transform : null;
            // The grid must be a direct child of the panel, because its top offset and the
            // scrollbar's position are measured against the panel.
            if (_panel == null || grid == null || grid.parent != _panel || gui.m_containerName == null)
            {
                BetterChestsPlugin._log.LogWarning("Vanilla chest panel layout not as expected, not resizing it.");
                // With _panel cleared, BeforeContainerUpdate and OnGridUpdated do nothing until
                // Setup succeeds.
                _panel = null;
                return;
            }

            _baseWidth = _panel.rect.width;
            _baseHeight = _panel.rect.height;
            // Reset so the next Resize applies its size, and the next grid update places its new
            // slots, even if these match what was set before.
            _lastSize = -Vector2.one;
            _laidOut = default;

            // The title on the left half of the top row, on a single line
            RectTransform title = (RectTransform)gui.m_containerName.transform;
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(0.5f, 1f);
            title.pivot = new Vector2(0f, 0.5f);
            // Example: a title 20 high is raised to 32 and spans from 6 to 38 units below the top.
            float titleHeight = Mathf.Max(title.rect.height, TitleHeight);
            title.offsetMin = new Vector2(SidePadding, -TitleRowY - titleHeight / 2f);
            title.offsetMax = new Vector2(0f, -TitleRowY + titleHeight / 2f);
            gui.m_containerName.alignment = TextAlignmentOptions.MidlineLeft;
            gui.m_containerName.textWrappingMode = TextWrappingModes.NoWrap;

            // An empty row on the right half of the top row, for the search box
            GameObject titleRow = new GameObject("BetterChests_TitleRow", typeof(RectTransform));
            titleRow.transform.SetParent(_panel, false);
            TitleRow = (RectTransform)titleRow.transform;
            TitleRow.anchorMin = new Vector2(0.5f, 1f);
            TitleRow.anchorMax = new Vector2(1f, 1f);
            TitleRow.pivot = new Vector2(1f, 0.5f);
            // Spans from 7 to 37 units below the top across the right half, inset by the side
            // padding.
            TitleRow.offsetMin = new Vector2(SidePadding, -37f);
            TitleRow.offsetMax = new Vector2(-SidePadding, -7f);

            // A row under the title holding the buttons side by side
            GameObject buttonRow = new GameObject("BetterChests_ButtonRow", typeof(RectTransform));
            buttonRow.transform.SetParent(_panel, false);
            RectTransform row = (RectTransform)buttonRow.transform;
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.offsetMin = new Vector2(SidePadding, -ButtonRowTop - ButtonRowHeight);
            row.offsetMax = new Vector2(-SidePadding, -ButtonRowTop);
            // With control and force-expand on both axes, the buttons share the row's width
            // equally and fill its height.
            HorizontalLayoutGroup layout = buttonRow.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = Gap;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            foreach (Button button in buttons)
            {
                // Passing false keeps each button's local values and leaves its sizing to the
                // layout group.
                button.transform.SetParent(buttonRow.transform, false);
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    RectTransform labelRect = (RectTransform)label.transform;
                    labelRect.offsetMin = LabelPadding;
                    labelRect.offsetMax = -LabelPadding;
                    // Labels shrink to fit their button
                    label.enableAutoSizing = true;
                    label.fontSizeMin = MinLabelSize;
                    // The original size becomes the ceiling, so labels can only shrink.
                    label.fontSizeMax = label.fontSize;
                }
            }

            // The grid's top distance before the change, needed to move the scrollbar's top by the
            // same amount.
            float oldGridTop = -grid.offsetMax.y;
            // 48 + 40 + 2 × 4 puts the grid's top 96 units below the panel's top.
            _gridTop = ButtonRowTop + ButtonRowHeight + 2 * Gap;
            grid.offsetMax = new Vector2(grid.offsetMax.x, -_gridTop);

            // The scrollbar is moved down as far as the grid and stretched to the panel's height
            Scrollbar scrollbar = _grid.m_scrollbar;
            // Only a scrollbar parented to the panel is moved, because the math below is in the
            // panel's coordinates.
            if (scrollbar != null && scrollbar.transform.parent == _panel)
            {
                RectTransform scrollbarRect = (RectTransform)scrollbar.transform;
                // Pinned first so that the measurements below are taken from the top edge and the
                // nearer side.
                PinToTop(scrollbarRect);
                PinToSide(scrollbarRect);
                // Example: pinned at y -250 with pivot 0.5 and height 300, the top edge sits 100
                // below the panel's top, and with a base height of 500 the bottom sits 100 above
                // the panel's bottom.
                float barTop = -(scrollbarRect.anchoredPosition.y +
                    (1 - scrollbarRect.pivot.y) * scrollbarRect.rect.height);
                float barBottom = _baseHeight - barTop - scrollbarRect.rect.height;
                float barWidth = scrollbarRect.rect.width;
                float barX = scrollbarRect.anchoredPosition.x;
                // Stretched vertically, the bottom keeps its distance from the panel's bottom so
                // the bar grows with the panel, while its top moves down as far as the grid's did:
                // from 100, with the grid moved from 60 to 96, it goes to 136.
                scrollbarRect.anchorMin = new Vector2(scrollbarRect.anchorMin.x, 0f);
                scrollbarRect.anchorMax = new Vector2(scrollbarRect.anchorMax.x, 1f);
                scrollbarRect.pivot = new Vector2(scrollbarRect.pivot.x, 0.5f);
                // These offsets keep the bar's x position and width as they were before the
                // anchors changed.
                scrollbarRect.offsetMin = new Vector2(barX - barWidth * scrollbarRect.pivot.x, barBottom);
                scrollbarRect.offsetMax = new Vector2(barX + barWidth * (1 - scrollbarRect.pivot.x),
                    -(barTop + _gridTop - oldGridTop));
            }
        }

        /** Keeps the whole rect fixed relative to its parent's top edge while its parent's height changes */
        private static void PinToTop(RectTransform rect)
        {
            // Example, for a rect with equal y anchors: anchored at 0.5 in a parent 400 high, the
            // anchor moves up 200, so the position moves down 200 and the rect stays put.
            float parentHeight = ((RectTransform)rect.parent).rect.height;
            float shift = (1 - rect.anchorMin.y) * parentHeight;
            rect.anchorMin = new Vector2(rect.anchorMin.x, 1f);
            rect.anchorMax = new Vector2(rect.anchorMax.x, 1f);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y - shift);
        }

        /** Anchors the rect to its parent's nearer side, keeping its position, so it stays at that side while
         * its parent's width changes */
        private static void PinToSide(RectTransform rect)
        {
            // A rect already stretched horizontally follows the width, so it is left alone.
            if (!Mathf.Approximately(rect.anchorMin.x, rect.anchorMax.x))
                return;
            float parentWidth = ((RectTransform)rect.parent).rect.width;
            // The pivot's distance from the parent's left edge. Example: width 600, anchor 1 and
            // position -20 give 580, which is in the right half, so the rect stays anchored right
            // at -20.
            float left = rect.anchorMin.x * parentWidth + rect.anchoredPosition.x;
            float anchor = left < parentWidth / 2 ? 0f : 1f;
            rect.anchorMin = new Vector2(anchor, rect.anchorMin.y);
            rect.anchorMax = new Vector2(anchor, rect.anchorMax.y);
            rect.anchoredPosition = new Vector2(left - anchor * parentWidth, rect.anchoredPosition.y);
        }

        /** Sizes the panel to the container's slots: never smaller than vanilla's, wider for a wide layout, and
         * as tall as its rows need but no taller than the screen allows. */
        private static void Resize(Container container, Inventory inventory)
        {
            int slots = inventory.GetWidth() * inventory.GetHeight();
            int inRow;
            // A chest listed in WideLayouts uses that column count only when it exceeds the
            // inventory's width.
            _columns = WideLayouts.TryGetValue(Utils.GetPrefabName(container.gameObject), out inRow) &&
                inRow > inventory.GetWidth() ? inRow : inventory.GetWidth();
            // Rows are rounded up: 32 slots in 10 columns take 4 rows. Zero columns gives zero
            // rows instead of dividing by zero.
            int rows = _columns > 0 ? (slots + _columns - 1) / _columns : 0;

            float elementSpace = _grid.m_elementSpace;
            // Wider only for a layout with more columns than the inventory, keeping vanilla's margin
            float width = _baseWidth;
            if (_columns > inventory.GetWidth() && elementSpace > 0f)
            {
                // Example: a base width of 600 with slots 70 apart fits 8 and leaves a fringe of
                // 40, so 10 columns need 740.
                float fringe = _baseWidth - Mathf.Floor(_baseWidth / elementSpace) * elementSpace;
                width = Mathf.Max(_baseWidth, _columns * elementSpace + fringe);
            }
            // Example: 96 + 4 × 70 + 14 = 390, which is then raised to the base height and capped
            // by MaxHeight, itself never below the base.
            float height = _gridTop + rows * elementSpace + GridPadding;
            float maxHeight = MaxHeight();
            Vector2 size = new Vector2(width, Mathf.Min(Mathf.Max(_baseHeight, height), maxHeight));
            // An unchanged size is not set again.
            if (size == _lastSize)
                return;
            _lastSize = size;
            _panel.sizeDelta = size;
        }

        /** Lays the slots out in the panel's columns, rather than the inventory's own */
        private static void LayOutSlots(InventoryGrid grid)
        {
            int realColumns = grid.m_inventory.GetWidth();
            int columns = Mathf.Max(_columns, realColumns);
            float elementSpace = grid.m_elementSpace;
            float rootWidth = ((RectTransform)grid.transform).rect.width;
            // Compared as a tuple against the last layout, and any difference redoes every slot.
            if ((grid.m_elements.Count, realColumns, columns, rootWidth) != _laidOut)
            {
                _laidOut = (grid.m_elements.Count, realColumns, columns, rootWidth);

                // Centres the columns within the grid root.
                float startX = rootWidth / 2f - columns * elementSpace / 2f;
                foreach (InventoryElement element in grid.m_elements)
                {
                    // The slot's place in the real inventory, counted row by row. Example: (2,1)
                    // in an 8-wide inventory is 10, which in 10 columns lands in column 0 of row
                    // 1.
                    int index = element.Position.y * realColumns + element.Position.x;
                    ((RectTransform)element.transform).anchoredPosition = new Vector2(
                        startX + index % columns * elementSpace, -(index / columns) * elementSpace);
                }
            }

            // The grid root is as tall as the rows of the wider layout
            if (columns != realColumns)
            {
                // Rounded up as in Resize; when the counts match, the root's height is left as it
                // was.
                int rows = (grid.m_elements.Count + columns - 1) / columns;
                grid.m_gridRoot.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical, rows * elementSpace);
            }
        }

        /** The tallest the panel can be: from its top down to the margin above the bottom of the screen, in the
         * panel's own units, and never less than vanilla's height. */
        private static float MaxHeight()
        {
            // Without a canvas there is nothing to measure against, so only the base height is
            // allowed.
            Canvas canvas = _panel.GetComponentInParent<Canvas>();
            if (canvas == null)
                return _baseHeight;

            Vector3[] corners = new Vector3[4];
            _panel.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so this is the
            // panel's top-left corner and, below, the root canvas's bottom-left.
            float panelTop = corners[1].y;

            ((RectTransform)canvas.rootCanvas.transform).GetWorldCorners(corners);
            float screenBottom = corners[0].y;

            // Dividing by the panel's world scale turns the world distance into panel units.
            // Example: from 900 down to 0 at scale 1 gives 900, less the 70 margin, 830.
            float scale = _panel.lossyScale.y;
            return scale > 0f
                ? Mathf.Max(_baseHeight, (panelTop - screenBottom) / scale - ScreenBottomMargin)
                : _baseHeight;
        }

        /** Resizes the panel for the open container before vanilla updates it. */
        internal static void BeforeContainerUpdate(InventoryGui gui)
        {
            // Also checks that the gui still holds the panel captured in Setup.
            if (_panel == null || gui.m_container != _panel)
                return;
            Container container = gui.m_currentContainer;
            // A container with no inventory leaves the panel at its current size.
            if (container != null && container.GetInventory() != null)
                Resize(container, container.GetInventory());
        }

        /** Gives the grid's slots the panel's columns once it has built them */
        internal static void OnGridUpdated(InventoryGrid grid)
        {
            // Only the container grid captured in Setup is laid out; any other grid is left
            // untouched.
            if (_panel == null || grid != _grid || grid.m_inventory == null)
                return;
            LayOutSlots(grid);
        }
    }
}
