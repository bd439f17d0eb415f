/*
 * Sorts one chest: merges its partial stacks, then orders the stacks by category, name, quality
 * and size and lays them out row by row. SortOpenContainer is what the Sort button and key do in
 * the open panel, where a search or the Sort Group Modifier widens it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterChests.Search;
using UnityEngine;

namespace BetterChests.Sorting;

internal static class ChestSort
{
    internal static void SortOpenContainer()
    {
        var gui = InventoryGui.instance;
        var container = gui != null ? gui.m_currentContainer : null;
        var player = Player.m_localPlayer;
        // Only the instance that owns the open container changes its inventory here.
        if (container == null || !container.IsOwner() || player == null || player.IsTeleporting()) return;

        // Drop any item being dragged.
        gui.SetupDragItem(null, null, 1);

        // While a search is active, Sort gathers the search instead, as Deposit all acts on it.
        if (ChestSearch.Active)
        {
            SearchActions.Gather();
            return;
        }

        if (BetterChestsPlugin._sortGroupKey.Held())
        {
            GroupSort.SortGroup(container);
            return;
        }

        SortContainer(container);
        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }

    // Merges the chest's stacks and orders them as the search results are ordered: by category, then
    // localized name, then higher quality and larger stacks first.
    internal static void SortContainer(Container chest)
    {
        var inventory = chest.GetInventory();
        var items = inventory.GetAllItems();
        MergeStacks(items);
        var sorted = items
            .OrderBy(ItemCategories.KeyOf)
            .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name), StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(i => i.m_quality)
            .ThenByDescending(i => i.m_stack)
            .ToList();
        items.Clear();
        items.AddRange(sorted);

        // Slots are filled left to right, then down.
        var width = inventory.GetWidth();
        for (var i = 0; i < items.Count; i++)
            items[i].m_gridPos = new Vector2i(i % width, i / width);
        inventory.Changed();
    }

    // Tops up earlier partial stacks of a kind (same name, quality and world level) from later ones,
    // and takes the stacks it empties out of the list.
    internal static void MergeStacks(List<ItemDrop.ItemData> items)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var target = items[i];
            for (var j = i + 1; j < items.Count && target.m_stack < target.m_shared.m_maxStackSize; j++)
            {
                var source = items[j];
                if (source.m_stack <= 0 || source.m_shared.m_name != target.m_shared.m_name || source.m_quality != target.m_quality || source.m_worldLevel != target.m_worldLevel) continue;
                var moving = Math.Min(target.m_shared.m_maxStackSize - target.m_stack, source.m_stack);
                target.m_stack += moving;
                source.m_stack -= moving;
            }
        }
        items.RemoveAll(item => item.m_stack <= 0);
    }
}
