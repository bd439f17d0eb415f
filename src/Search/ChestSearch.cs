/*
 * Filters the open chest's whole cluster group through a search box in the chest panel's title
 * row. Matching items are cloned into a virtual inventory, and ShownIn returns that inventory in
 * place of the real chest's. Sources maps each clone back to its chest and original item, so the
 * click handlers act on the real item once ChestRequests grants that chest. The view is rebuilt at
 * most once per RefreshInterval, or on the next ShownIn call after _nextRefresh is zeroed by
 * typing, Refresh, or a finished take or use. Create must succeed first, because every member
 * treats a null _field as no search; HideIfOff keeps the box in step with the Search feature
 * toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BetterChests.Core;
using BetterChests.Sorting;
using BetterChests.UI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace BetterChests.Search
{
    internal static class ChestSearch
    {
        //How often the result list is rebuilt while the search box has text.
        private const float RefreshInterval = 1f;

        /// <summary>
        /// The x value is the left and right text inset and the y value the bottom and top inset;
        /// the right side also leaves room for the clear button.
        /// </summary>
        static readonly Vector2 TextPadding = new Vector2(8f, 2f);

        //Drawn once and shared by every clear button.
        static Sprite _crossSprite;
        /// <summary>
        /// Multiplied over the white cross sprite, so this alone sets the button's colour.
        /// </summary>
        static readonly Color ClearColour = new Color(0.85f, 0.2f, 0.15f);

        /// <summary>
        /// Stays null until Create succeeds; until then Focused, Active and Matches all report
        /// false.
        /// </summary>
        static InputField _field;

        //A small cross against the right edge of the box, shown only while there is text.
        static GameObject _clear;
        /// <summary>
        /// Used both for the button's size and to shorten the text area, so the two stay in step.
        /// </summary>
        const float ClearButtonSize = 22f;

        /// <summary>
        /// False before Create; true only while the box holds keyboard focus.
        /// </summary>
        internal static bool Focused => _field != null && _field.isFocused;
        /// <summary>
        /// Whitespace-only text counts as no search, e.g. "  " trims to length 0 and gives false.
        /// </summary>
        internal static bool Active => _field != null && _field.text.Trim().Length > 0;

        /// <summary>
        /// Case-insensitive substring test on the localized name, so "wood" matches "Fine wood". An
        /// empty or missing search matches nothing.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData item)
        {
            var text = _field != null ? _field.text.Trim() : "";
            return text.Length > 0 && Localization.instance.Localize(item.m_shared.m_name).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        //Where each shown item came from, so a click can act on the real chest and item.
        static readonly Dictionary<ItemDrop.ItemData, (Container chest, ItemDrop.ItemData item)> Sources
            = new Dictionary<ItemDrop.ItemData, (Container, ItemDrop.ItemData)>();

        /// <summary>
        /// Returns a copy, so callers can keep iterating it while a later Rebuild clears and
        /// refills Sources.
        /// </summary>
        internal static List<(Container chest, ItemDrop.ItemData item)> Results()
            => Sources.Values.ToList();

        /// <summary>
        /// Zeroing the deadline makes the next ShownIn call rebuild, because Time.time is always at
        /// least 0.
        /// </summary>
        internal static void Refresh()
            => _nextRefresh = 0f;



        /// <summary>
        /// Returns without building anything when the title row or Jotunn's GUIManager is not
        /// ready, which leaves the search disabled.
        /// </summary>
        internal static void Create()
        {
            var title = ChestPanelLayout.TitleRow;

            if (title == null || GUIManager.Instance == null)
                return;

            // Font size 16. The anchors passed here are overridden straight after.
            var go = GUIManager.Instance.CreateInputField(title, Vector2.zero, Vector2.one, Vector2.zero,
                InputField.ContentType.Standard, Localization.instance.Localize("$betterchests_search_placeholder"),
                16, 0, 0);
            go.name = "BetterChests_Search";

            // Zero offsets with full anchors make the box fill the title row exactly.
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            _field = go.GetComponent<InputField>();
            // Limits the search to 40 characters.
            _field.characterLimit = 40;
            _clear = CreateClearButton(go.transform);
            // Tests the raw length, so a lone space still shows the cross even though Active is
            // false.
            _field.onValueChanged.AddListener(text => _clear.SetActive(text.Length > 0));
            // The field starts empty, so the cross starts hidden.
            _clear.SetActive(false);

            // The placeholder is cast to Text; if it is another graphic, the cast gives null and
            // it is skipped.
            foreach (var text in new[] { _field.textComponent, _field.placeholder as Text })
            {
                if (text == null)
                    continue;

                //Stretch the text over the box, stopping short of the clear button.
                var r = text.rectTransform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = TextPadding;
                // With the current values the right edge sits 8 + 22 = 30 px in and the top edge 2
                // px down.
                r.offsetMax = new Vector2(-TextPadding.x - ClearButtonSize, -TextPadding.y);

                // Overflow keeps text visible when the font is taller than the row, instead of
                // blanking it.
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.alignment = TextAnchor.MiddleLeft;
            }

            // Each keystroke forces a rebuild on the next frame instead of waiting up to a second.
            _field.onValueChanged.AddListener(_ => _nextRefresh = 0f);
        }

        //Two crossing strokes inside an inset square, drawn into a small texture.
        static Sprite CrossSprite()
        {
            // Built on first use and reused after that.
            if (_crossSprite != null)
                return _crossSprite;

            // No mipmaps. HideAndDontSave keeps the texture out of the hierarchy and stops it
            // being unloaded with unused assets.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;

            var pixels = new Color32[32 * 32];

            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // Samples at pixel centres, so the pattern is symmetric about 16.
                    var px = x + 0.5f;
                    var py = y + 0.5f;
                    // A 20 px square from 6 to 26 leaves a 6 px clear margin on every side.
                    var inside = px >= 6f && px <= 26f && py >= 6f && py <= 26f;

                    // Perpendicular distances to the diagonal y = x and to the anti-diagonal x + y
                    // = 32; dividing by √2 turns the line equations into true distances.
                    var a = Mathf.Abs(px - py) / Mathf.Sqrt(2f);
                    var b = Mathf.Abs(px + py - 32f) / Mathf.Sqrt(2f);
                    var distance = Mathf.Min(a, b);

                    // Fully opaque within 2.1 px of either diagonal and fading to clear at 3.1 px,
                    // which anti-aliases the strokes. For example, a distance of 2.6 gives
                    // coverage 0.5 and alpha 127.
                    var coverage = inside ? Mathf.Clamp01(3.1f - distance) : 0f;
                    // White pixels let Image.color decide the final colour.
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
                }
            }

            texture.SetPixels32(pixels);
            // Apply uploads the pixels to the GPU; without it the sprite would show the texture's
            // initial contents.
            texture.Apply();

            _crossSprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            _crossSprite.hideFlags = HideFlags.HideAndDontSave;

            return _crossSprite;
        }

        static GameObject CreateClearButton(Transform field)
        {
            // The Image and Button components are attached at construction and fetched below.
            var go = new GameObject("BetterChests_ClearSearch", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(field, false);

            var rect = (RectTransform)go.transform;
            // Pinned to the middle of the right edge with a right-side pivot, 4 px in from the
            // edge.
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(ClearButtonSize, ClearButtonSize);
            rect.anchoredPosition = new Vector2(-4f, 0f);

            var image = go.GetComponent<Image>();
            image.sprite = CrossSprite();
            image.color = ClearColour;
            image.preserveAspect = true;

            var button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // Setting text fires onValueChanged, which hides the cross and zeroes the refresh
            // deadline; dropping focus then releases the keyboard.
            button.onClick.AddListener(() =>
            {
                _field.text = "";
                _field.DeactivateInputField();
            });

            return go;
        }

        /// <summary>
        /// SetTextWithoutNotify bypasses the listeners, so the cross is hidden by hand here.
        /// Nulling _view makes the next active search rebuild from scratch.
        /// </summary>
        internal static void Clear()
        {
            if (_field != null && _field.text.Length > 0)
                _field.SetTextWithoutNotify("");

            if (_clear != null)
                _clear.SetActive(false);

            _view = null;
            Sources.Clear();
        }

        /// <summary>
        /// Every frame: the box shows only while the Search feature is on, and is emptied while it
        /// is off.
        /// </summary>
        internal static void HideIfOff()
        {
            if (_field == null)
                return;

            // The feature is looked up under the key "Search".
            var on = SafePatcher.IsOn("Search");

            if (!on)
                Clear();

            // Clear runs before hiding, so no leftover filter is still in effect when the box
            // reappears.
            _field.gameObject.SetActive(on);
        }

        /// <summary>
        /// The last built result inventory; null means none has been built since the last Clear.
        /// </summary>
        static Inventory _view;
        /// <summary>
        /// The Time.time at which results next go stale; 0 means rebuild at the next chance.
        /// </summary>
        static float _nextRefresh;

        /// <summary>
        /// Swaps in the result view only when a search is active, a container is open and incoming
        /// is that container's own inventory. Every other inventory, such as the player's, passes
        /// through unchanged.
        /// </summary>
        internal static Inventory ShownIn(InventoryGui gui, Inventory incoming)
        {
            var chest = gui.m_currentContainer;

            if (!Active || chest == null || !object.ReferenceEquals(incoming, chest.GetInventory()))
                return incoming;

            // For example, a rebuild at Time.time 10.3 serves the same view until 11.3 unless
            // something zeroes the deadline first.
            if (_view == null || Time.time >= _nextRefresh)
                Rebuild(chest);

            return _view;
        }

        static void Rebuild(Container chest)
        {
            // The deadline is set before the work is done, so the next rebuild is a full interval
            // away.
            _nextRefresh = Time.time + RefreshInterval;

            var all = new List<(Container chest, ItemDrop.ItemData item)>();

            foreach (var member in ChestClusters.GroupOf(chest))
            {
                // Null members and members without an inventory are skipped.
                var inventory = member != null ? member.GetInventory() : null;

                if (inventory == null)
                    continue;

                foreach (var item in inventory.GetAllItems())
                {
                    if (Matches(item))
                        all.Add((member, item));
                }
            }

            // Sorted by category key, then localized name, then higher quality first, then larger
            // stacks first.
            var matches = all
                .OrderBy(m => ItemCategories.KeyOf(m.item))
                .ThenBy(m => Localization.instance.Localize(m.item.m_shared.m_name), StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(m => m.item.m_quality)
                .ThenByDescending(m => m.item.m_stack)
                .ToList();

            //At least as wide and tall as the chest itself, growing downwards to fit every match.
            var real = chest.GetInventory();
            // A width of at least 1 guards the division below. For example, with width 8, chest
            // height 4 and 37 matches, the row count is (37 + 7) / 8 = 5, so the view is 8 × 5.
            var width = Mathf.Max(1, real.GetWidth());
            var height = Mathf.Max(real.GetHeight(), (matches.Count + width - 1) / width);

            // A separate inventory with no background, built afresh on each rebuild.
            _view = new Inventory("$betterchests_search_results", null, width, height);

            Sources.Clear();

            for (var i = 0; i < matches.Count; i++)
            {
                // Clones keep the view from sharing items with real chests. Index i fills the grid
                // row-major, e.g. i = 9 at width 8 lands at (1, 1).
                var clone = matches[i].item.Clone();
                clone.m_gridPos = new Vector2i(i % width, i / width);
                _view.m_inventory.Add(clone);
                // Keyed by the clone the grid shows, so a click on it finds the real chest and
                // item.
                Sources[clone] = matches[i];
            }
        }


        /// <summary>
        /// Returns true when the click is treated as handled here. The player-grid shift case is
        /// checked before any test on the container grid.
        /// </summary>
        internal static bool TryHandleClick(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!Active)
                return false;

            var player = Player.m_localPlayer;

            //Shift in the player's own grid: unequip the item and store it in the chest group.
            if (grid == gui.m_playerGrid && mod == InventoryGrid.Modifier.Move && item != null && player != null && gui.m_currentContainer != null && !item.m_shared.m_questItem)
            {
                // Removes any pending equip action and unequips the item before it leaves the
                // player's inventory.
                player.RemoveEquipAction(item);
                player.UnequipItem(item, true);
                // The whole stack is stored.
                SearchActions.Drop(gui.m_currentContainer, player.GetInventory(), item, item.m_stack);
                return true;
            }

            // Clicks on any other grid are left to the game.
            if (grid != gui.m_containerGrid)
                return false;

            //Carrying something: drop it into the chest group.
            if (gui.m_dragItem != null)
            {
                // Reads the drag state before SetupDragItem clears it.
                var dragged = gui.m_dragItem;
                var from = gui.m_dragInventory;
                var amount = gui.m_dragAmount;

                gui.SetupDragItem(null, null, 1);
                // Drop acts only when the drag came from the player's own inventory, but the drag
                // is cleared either way.
                SearchActions.Drop(gui.m_currentContainer, from, dragged, amount);
            }
            else if (item != null && Sources.TryGetValue(item, out var source))
            {
                //Split opens the game's quantity dialog; anything else takes the whole stack.
                if (mod == InventoryGrid.Modifier.Split && source.item.m_stack > 1)
                    Split(gui, source.chest, source.item);
                else
                    Take(source.chest, source.item);
            }

            // Still true after an empty-cell click or when nothing happened, so the game's own
            // handling never runs on the result view.
            return true;
        }

        /// <summary>
        /// Waits for the chest to be granted, then opens the quantity dialog against the real
        /// inventory and item.
        /// </summary>
        static void Split(InventoryGui gui, Container chest, ItemDrop.ItemData item)
        {
            ChestRequests.Request(chest, granted =>
            {
                var inventory = chest.GetInventory();

                if (!granted)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    return;
                }

                // Checks again after the wait, because the item may have left the chest meanwhile.
                if (inventory != null && inventory.ContainsItem(item) && gui != null)
                    gui.ShowSplitDialog(item, inventory);
            });
        }

        //Right-click uses the item from the chest it lives in.
        internal static bool TryHandleRightClick(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Outside an active search, or on another grid, the game keeps its normal right-click
            // behaviour.
            if (!Active || grid != gui.m_containerGrid)
                return false;

            // A right-click on an empty cell is swallowed and does nothing.
            if (item != null && Sources.TryGetValue(item, out var source))
                Use(source.chest, source.item);

            return true;
        }

        /// <summary>
        /// Does nothing without a chest or a local player. Otherwise it acts inside the chest
        /// request callback.
        /// </summary>
        static void Use(Container chest, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;

            if (chest == null || player == null)
                return;

            ChestRequests.Request(chest, granted =>
            {
                var inventory = chest.GetInventory();

                if (!granted)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                }
                else if (inventory != null && inventory.ContainsItem(item))
                {
                    //Consumables are used straight from the chest.
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    {
                        // Used in place, without moving it to the player first.
                        player.UseItem(inventory, item, true);
                    }
                    else if (item.IsEquipable())
                    {
                        //Equipment is moved to the player and worn; a merged stack is found by type.
                        var playerInventory = player.GetInventory();
                        // The move may merge the item into an existing player stack or leave it in
                        // the chest when there is no room.
                        playerInventory.MoveItemToThis(inventory, item);

                        // Three cases follow. If the item object itself arrived, it is worn. If it
                        // was stackable and left the chest, it merged, so the player's stack of
                        // that type is found. If it is still in the chest, nothing is worn.
                        ItemDrop.ItemData worn = null;

                        if (playerInventory.ContainsItem(item))
                            worn = item;
                        else if (item.m_shared.m_maxStackSize > 1 && !inventory.ContainsItem(item))
                            worn = FindSameType(playerInventory, item);

                        // The worn check keeps UseItem from toggling off gear that is already on.
                        if (worn != null && !player.IsItemEquiped(worn))
                            player.UseItem(playerInventory, worn, true);
                    }
                }

                // Runs whatever the outcome, so the view shows the new state on the next frame.
                _nextRefresh = 0f;
            });
        }

        /// <summary>
        /// Returns the first item of the same type in inventory order, or null when there is none.
        /// </summary>
        static ItemDrop.ItemData FindSameType(Inventory inventory, ItemDrop.ItemData item)
        {
            foreach (var other in inventory.GetAllItems())
            {
                if (other.IsSameType(item))
                    return other;
            }

            return null;
        }

        /// <summary>
        /// Moves the whole stack into the player's inventory once the chest is granted, playing the
        /// game's move effect.
        /// </summary>
        static void Take(Container chest, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;

            if (chest == null || player == null)
                return;

            ChestRequests.Request(chest, granted =>
            {
                var inventory = chest.GetInventory();

                if (!granted)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                }
                else if (inventory != null && inventory.ContainsItem(item))
                {
                    // MoveItemToThis may place only part of the stack when the player's inventory
                    // is nearly full.
                    player.GetInventory().MoveItemToThis(inventory, item);

                    if (InventoryGui.instance != null)
                        InventoryGui.instance.m_moveItemEffects.Create(player.transform.position, Quaternion.identity, null);
                }

                // Refreshes even when the chest was in use, so the view never keeps a stale
                // result.
                _nextRefresh = 0f;
            });
        }
    }
}
