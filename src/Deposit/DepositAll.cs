using System.Collections.Generic;
using BetterChests.Search;
using UnityEngine;

namespace BetterChests.Deposit;

internal static class DepositAll
{
    internal static void DepositIntoOpenContainer()
    {
        var gui = InventoryGui.instance;
        var container = gui != null ? gui.m_currentContainer : null;
        var player = Player.m_localPlayer;
        // Only the instance that owns the open container changes its inventory here.
        if (container == null || !container.IsOwner() || player == null || player.IsTeleporting()) return;

        // Drop any item being dragged.
        gui.SetupDragItem(null, null, 1);

        // While a search is active, Deposit All acts on the search instead.
        if (ChestSearch.Active)
        {
            SearchActions.DepositAll(container);
            return;
        }

        if (DepositInto(container, player))
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }

    // Stores the player's inventory in the container: kept, equipped and quest items and the hotbar stay
    // where they are. Returns whether anything was deposited.
    internal static bool DepositInto(Container container, Player player)
    {
        var inventory = player.GetInventory();
        var chest = container.GetInventory();
        var deposited = false;
        // A copy of the list, because RemoveItem changes the inventory while it is looped over.
        foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (KeepItems.AlwaysKept(item) || KeepItems.IsMarked(item) || item.m_shared.m_questItem) continue;
            var before = item.m_stack;
            if (chest.AddItem(item))
            {
                inventory.RemoveItem(item);
                deposited = true;
            }
            else if (item.m_stack != before)
            {
                deposited = true;
            }
        }
        if (deposited)
        {
            // The change is announced once, after the loop, not per item.
            inventory.Changed();
            chest.Changed();
        }
        return deposited;
    }
}
