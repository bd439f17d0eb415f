using System.Collections.Generic;
using System.Linq;
using BetterChests;
using BetterChests.UI;
using UnityEngine;

namespace BetterChests.Deposit;

// Items kept out of deposits and of inventory stacking. Persists in the item's custom data.
internal static class KeepItems
{
    /// <summary>
    /// Only the key's presence counts. The stored value is never read.
    /// </summary>
    private const string DataKey = "BetterChests_Keep";
    // The hotbar row.
    internal const int HotbarRow = 0;

    // Hotbar and equipped items are always kept, so they are never marked.
    internal static bool AlwaysKept(ItemDrop.ItemData item) => item.m_gridPos.y == HotbarRow || item.m_equipped;

    internal static bool IsMarked(ItemDrop.ItemData item) => item.m_customData != null && item.m_customData.ContainsKey(DataKey);
    /// <summary>
    /// Remove returns false when the key is absent, so the item is marked instead.
    /// </summary>
    private static void Toggle(ItemDrop.ItemData item) { if (!item.m_customData.Remove(DataKey)) item.m_customData[DataKey] = "1"; }

    private const string FrameName = "BetterChests_KeepFrame";
    private static readonly Color FrameColour = new(1f, 0.76f, 0.3f, 0.95f);

    // Whether the grid shows the local player's inventory.
    private static bool IsPlayerGrid(InventoryGrid grid)
    {
        var gui = InventoryGui.instance;
        return gui != null && grid == gui.m_playerGrid && Player.m_localPlayer != null && grid.m_inventory == Player.m_localPlayer.GetInventory();
    }

    // Right-clicking an item in the player's inventory with the key held toggles its keep flag.
    internal static bool TryHandleRightClick(InventoryGrid grid, UIInputHandler element)
    {
        // Returning false lets the game handle the right-click as usual. True consumes it.
        if (!BetterChestsPlugin._keepItemKey.Held() || !IsPlayerGrid(grid)) return false;

        var position = grid.GetButtonPos(element.gameObject);
        var item = grid.m_inventory.GetItemAt(position.x, position.y);
        // A click on an empty slot is still consumed while the key is held.
        if (item == null) return true;

        if (AlwaysKept(item))
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$betterchests_always_kept");
            return true;
        }

        Toggle(item);
        return true;
    }

    // Items that inventory-stacking merges: kept items are invisible to it.
    internal static List<ItemDrop.ItemData> ItemsToStack(Inventory fromInventory)
    {
        var items = fromInventory.GetAllItems();
        // Inventories other than the local player's are stacked unfiltered.
        if (Player.m_localPlayer == null || fromInventory != Player.m_localPlayer.GetInventory()) return items;
        return items.Where(item => !IsMarked(item) && !AlwaysKept(item)).ToList();
    }

    // Frames the slots of marked items in gold; the grid redraws the slots on every change.
    internal static void OnGridUpdated(InventoryGrid grid)
    {
        if (!IsPlayerGrid(grid)) return;

        foreach (var element in grid.m_elements)
        {
            var item = grid.m_inventory.GetItemAt(element.Position.x, element.Position.y);
            // An item marked before it was equipped or moved to the hotbar keeps its mark but
            // shows no frame.
            var keep = item != null && IsMarked(item) && !AlwaysKept(item);
            SlotFrame.Show(element, FrameName, FrameColour, keep);
        }
    }
}
