/*
 * Tidies a whole chest group in one pass: SortGroup hands the group to SearchActions.WithChests,
 * and Arrange works on the chests it passes back. Arrange records every stack, merges partial
 * stacks group-wide and asks Plan where each stack goes. Plan first gives dominant kinds whole
 * chests, then orders the leftovers by category and name and tries Fill with three layouts from
 * strictest to loosest. Inventories are rewritten only once a complete plan exists; otherwise
 * stack sizes and lists are restored. Each chest is then sorted on its own and one message reports
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BetterChests.Core;
using BetterChests.Search;
using UnityEngine;

namespace BetterChests.Sorting;

// Sorting a single chest is ChestSort.SortContainer: it only ever sees that chest's inventory. With
// chest groups (ChestClusters) the same kind of item can end up in several of them, and sorting one
// at a time cannot merge those, because a stack does not move between them. This does, so a single
// click tidies the whole group.
//
// Placement runs in two phases on purpose. Deciding where things go only moves ItemData references
// between plain lists; nothing touches a real inventory until every stack has a place. All stacks
// must fit — a group that cannot hold every kind is left exactly as it was (with an error logged).
internal static class GroupSort
{
    // How the leftover kinds are placed into the chests that still have room.
    //  OwnChest — each kind starts in a chest nothing has been planned for yet, and must fit there
    //             whole to start there.
    //  Pack     — each kind starts in the next chest that has room left for all of it.
    //  Split    — the fallback: fill the chests in order, splitting a kind across chests where needed.
    private enum Layout { OwnChest, Pack, Split }

    /// Sorts the whole chest group <paramref name="chest"/> belongs to.
    internal static void SortGroup(Container chest)
    {
        var player = Player.m_localPlayer;
        // Without a local player, or during a teleport, nothing is sorted and no message is shown.
        if (chest == null || player == null || player.IsTeleporting()) return;

        var group = ChestClusters.GroupOf(chest);
        SearchActions.WithChests(group, owned =>
        {
            // Arrange decides which chest holds which stacks, and SortContainer then only orders
            // each chest's own contents, so the order of these two steps matters.
            // A group that can't take every stack is left as Arrange put it back.
            if (!Arrange(owned)) return;

            // Then each chest is sorted on its own.
            foreach (var container in owned)
                ChestSort.SortContainer(container);

            // Report the result and play the move effect once for the group as a whole.
            var count = owned.Count.ToString(CultureInfo.InvariantCulture);
            // These are the group's chests that were not passed to the callback. With a group of 5
            // and 3 passed, the message reports 3 sorted and 2 in use.
            var inUse = group.Count - owned.Count;
            var message = inUse > 0
                ? Localization.instance.Localize("$betterchests_sorted_group_in_use", count, inUse.ToString(CultureInfo.InvariantCulture))
                : Localization.instance.Localize("$betterchests_sorted_group", count);
            player.Message(MessageHud.MessageType.Center, message);
            if (owned.Count > 0 && InventoryGui.instance != null)
                InventoryGui.instance.m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
        });
    }

    private static bool Arrange(List<Container> chests)
    {
        // How much of each kind every chest already holds, so a kind's own chest can be the one
        // that already holds most of it.
        var counters = new Dictionary<string, Dictionary<Container, int>>();

        // Remember every chest's stacks and their sizes first, so a failed plan can put everything
        // back as it was.
        var original = new List<(Container Chest, List<ItemDrop.ItemData> Stacks, List<int> Amounts)>();
        var all = new List<ItemDrop.ItemData>();
        foreach (var container in chests)
        {
            var items = container.GetInventory().GetAllItems();
            // ToList makes a new list of the same item objects, so the sizes are saved separately:
            // MergeStacks changes m_stack on those very objects.
            original.Add((container, items.ToList(), items.Select(i => i.m_stack).ToList()));
            foreach (var item in items)
            {
                // Stacks of one item that differ in quality or world level count as different
                // kinds.
                var kind = Kind(item);
                if (!counters.TryGetValue(kind, out var perChest))
                    counters[kind] = perChest = new Dictionary<Container, int>();
                // The per-chest totals are taken before the merge, so they reflect where each kind
                // sat originally.
                perChest[container] = (perChest.TryGetValue(container, out var seen) ? seen : 0) + item.m_stack;
                all.Add(item);
            }
        }

        // Join partial stacks of the same item across the whole group before placing them.
        ChestSort.MergeStacks(all);

        var plan = Plan(chests, all, counters);
        // The plan must account for every entry in all, or nothing is changed.
        if (plan == null || plan.Values.Sum(l => l.Count) != all.Count)
        {
            BetterChestsPlugin._log.LogError("Sort group: couldn't place every stack, leaving the chests as they were.");
            // Undo the merge as well: put each chest back exactly as it was, item for item.
            foreach (var (container, stacks, amounts) in original)
            {
                // Sizes are restored before the lists are refilled, so the merge is undone on the
                // same objects, in their original order.
                for (var i = 0; i < stacks.Count; i++) stacks[i].m_stack = amounts[i];
                var items = container.GetInventory().GetAllItems();
                items.Clear();
                items.AddRange(stacks);
            }
            return false;
        }

        // Plan creates an entry for every chest, so plan[container] always exists here.
        foreach (var container in chests)
        {
            var inventory = container.GetInventory();
            var items = inventory.GetAllItems();
            items.Clear();
            items.AddRange(plan[container]);

            // Lay the stacks out row by row in plan order.
            var width = inventory.GetWidth();
            // Slots are filled left to right, then down. With a width of 8, index 10 lands at (2,
            // 1).
            for (var i = 0; i < items.Count; i++)
                items[i].m_gridPos = new Vector2i(i % width, i / width);
            inventory.Changed();
        }
        return true;
    }

    /// Which stacks each chest should hold, or null when the group cannot take everything.
    private static Dictionary<Container, List<ItemDrop.ItemData>> Plan(List<Container> chests, List<ItemDrop.ItemData> all, Dictionary<string, Dictionary<Container, int>> amounts)
    {
        // Every chest starts with an empty list, which also marks it as having nothing planned
        // yet.
        var plan = chests.ToDictionary(c => c, _ => new List<ItemDrop.ItemData>());

        // Dominant kinds go first, in a chest of their own where one is left, and the rare stragglers
        // come last, into whatever gap is still free.
        var kinds = all
            .GroupBy(Kind)
            .Select(g => (Key: g.Key, Stacks: g.OrderByDescending(i => i.m_stack).ToList()))
            .OrderByDescending(k => k.Stacks.Count)
            .ThenByDescending(k => k.Stacks.Sum(i => i.m_stack))
            .ThenBy(k => k.Key, StringComparer.Ordinal)
            .ToList();

        // Within a kind, stacks run largest first. Kinds are ordered by stack count, then total
        // amount, then key compared ordinally, so ties always break the same way.
        foreach (var (kind, stacks) in kinds)
        {
            // Example with 32-slot chests: a kind with 70 stacks takes two empty chests (64
            // stacks), and its last 6 stacks are left for the leftover phase.
            while (true)
            {
                // A kind only gets an empty chest of its own when it can fill it completely; the
                // chest that already holds most of this kind is preferred.
                var chest = chests
                    .Where(c => plan[c].Count == 0 && Capacity(c) <= stacks.Count)
                    .OrderByDescending(c => amounts[kind].TryGetValue(c, out var have) ? have : 0)
                    .ThenBy(chests.IndexOf)
                    .FirstOrDefault();
                // No empty chest is small enough to be filled completely, so what remains of this
                // kind becomes leftovers.
                if (chest == null) break;

                var take = Capacity(chest);
                plan[chest].AddRange(stacks.Take(take));
                // Removing the placed stacks from the kind's own list is what leaves only the
                // leftovers for rest to read.
                stacks.RemoveRange(0, take);
            }
        }

        // The leftovers: rare stragglers, and what remains of kinds too big for one chest. Ordered
        // by category, then name, so one that overflows reads the same wherever it lands.
        var rest = kinds
            .Where(k => k.Stacks.Count > 0)
            .Select(k => k.Stacks)
            .OrderBy(s => ItemCategories.KeyOf(s[0]))
            .ThenBy(s => Localization.instance.Localize(s[0].m_shared.m_name), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s[0].m_shared.m_name, StringComparer.Ordinal)
            .ThenByDescending(s => s[0].m_quality)
            .ToList();

        // Chests filled completely in the first phase are excluded. The same list is used for all
        // three attempts.
        var open = chests.Where(c => plan[c].Count < Capacity(c)).ToList();
        // Each Fill works on a copy, so a failed layout leaves plan untouched for the next one.
        // Split fails only when the free slots cannot hold every leftover stack.
        return Fill(open, rest, plan, Layout.OwnChest)
            ?? Fill(open, rest, plan, Layout.Pack)
            ?? Fill(open, rest, plan, Layout.Split);
    }

    private static Dictionary<Container, List<ItemDrop.ItemData>> Fill(List<Container> open, List<List<ItemDrop.ItemData>> rest, Dictionary<Container, List<ItemDrop.ItemData>> plan, Layout layout)
    {
        // The lists are copied as well as the dictionary, so adding to result never changes plan.
        var result = plan.ToDictionary(e => e.Key, e => new List<ItemDrop.ItemData>(e.Value));
        // target only ever moves forward, so chests are filled in open's order and never
        // revisited.
        var target = 0;
        foreach (var stacks in rest)
        {
            // If no later chest qualifies, target runs past the end and the first stack of this
            // kind returns null.
            if (layout != Layout.Split)
                // OwnChest skips any chest that already has something planned; both skip any chest
                // the next kind does not fit into whole.
                while (target < open.Count &&
                       ((layout == Layout.OwnChest && result[open[target]].Count > 0) ||
                        Capacity(open[target]) - result[open[target]].Count < stacks.Count))
                    target++;
            foreach (var stack in stacks)
            {
                while (target < open.Count && result[open[target]].Count >= Capacity(open[target])) target++;
                if (target >= open.Count) return null;
                result[open[target]].Add(stack);
            }
        }
        return result;
    }

    /// <summary>
    /// One stack per slot, so an 8 by 4 chest holds 32 stacks.
    /// </summary>
    private static int Capacity(Container chest)
    {
        var inventory = chest.GetInventory();
        return inventory.GetWidth() * inventory.GetHeight();
    }

    /// <summary>
    /// The "|" separator keeps the name, quality and world level apart in the key.
    /// </summary>
    private static string Kind(ItemDrop.ItemData item) => item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_worldLevel;
}
