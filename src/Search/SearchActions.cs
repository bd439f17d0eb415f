/*
 * Carries out the search panel's bulk actions and drops across a chest's cluster group. Every
 * action goes through WithChests, which requests each chest and runs the work once all have
 * answered, using only the granted chests with the open chest last, then refreshes the search
 * view. Items move in up to three stages: TopUp fills partial stacks in place, Store then tries
 * chests already holding the same type, and MoveInto finally places the rest in the open chest.
 * Done plays the game's move effect when something moved.
 */
using System.Collections.Generic;
using System.Linq;
using BetterChests.Core;
using BetterChests.Deposit;
using UnityEngine;

namespace BetterChests.Search
{
    //What the search panel's buttons do: take everything shown, deposit or top up stacks from the player's
    //inventory, or gather duplicate stacks together.
    internal static class SearchActions
    {
        /// <summary>
        /// Uses the current search results, grouped by chest so each chest is requested only once.
        /// </summary>
        internal static void TakeAll()
        {
            var player = Player.m_localPlayer;

            if (player == null)
                return;

            var byChest = new Dictionary<Container, List<ItemDrop.ItemData>>();

            foreach (var match in ChestSearch.Results())
            {
                var chest = match.chest;
                var item = match.item;

                if (!byChest.TryGetValue(chest, out var list))
                {
                    list = new List<ItemDrop.ItemData>();
                    byChest[chest] = list;
                }

                list.Add(item);
            }

            // Only granted chests are touched, and each item is checked again because it may have
            // moved while the requests were pending.
            WithChests(byChest.Keys.ToList(), owned =>
            {
                var moved = false;

                foreach (var chest in owned)
                {
                    var inventory = chest.GetInventory();

                    foreach (var item in byChest[chest])
                    {
                        if (!inventory.ContainsItem(item))
                            continue;

                        player.GetInventory().MoveItemToThis(inventory, item);
                        moved = true;
                    }
                }

                Done(player, moved);
            });
        }

        /// <summary>
        /// Moves only items matching the current search, and only into existing stacks with room;
        /// it never uses empty slots.
        /// </summary>
        internal static void PlaceStacks(Container open)
        {
            var player = Player.m_localPlayer;

            if (player == null || open == null)
                return;

            WithChests(ChestClusters.GroupOf(open), owned =>
            {
                var moved = false;

                foreach (var item in Carried(player, true))
                    moved |= TopUp(item, player.GetInventory(), owned) > 0;

                Done(player, moved);
            });
        }

        /// <summary>
        /// Stores every movable item, whether or not it matches the search.
        /// </summary>
        internal static void DepositAll(Container open)
        {
            var player = Player.m_localPlayer;

            if (player == null || open == null)
                return;

            WithChests(ChestClusters.GroupOf(open), owned =>
            {
                var moved = false;

                // The leftover count is discarded; any unplaced part simply stays with the player.
                foreach (var item in Carried(player, false))
                    moved |= Store(item, player.GetInventory(), owned, open, out _);

                Done(player, moved);
            });
        }

        //Stores an item (or part of its stack) from the player's inventory into the chest group.
        internal static void Drop(Container open, Inventory from, ItemDrop.ItemData item, int amount)
        {
            var player = Player.m_localPlayer;

            // Only acts when the item is dropped from the player's own inventory; anything else is
            // ignored.
            if (player == null || open == null || from == null || item == null || !ReferenceEquals(from, player.GetInventory()))
                return;

            WithChests(ChestClusters.GroupOf(open), owned =>
            {
                // Checks again after the wait, since the item may have gone.
                if (!from.ContainsItem(item))
                    return;

                // A partial drop splits the stack first. For example, with a stack of 50 and
                // amount 20, the original keeps 30 and a 20 clone is stored; if 5 of the clone
                // find no room, the original returns to 35.
                if (amount > 0 && amount < item.m_stack)
                {
                    var part = item.Clone();
                    part.m_stack = amount;
                    item.m_stack -= amount;
                    var ok = Store(part, from, owned, open, out var left);
                    item.m_stack += left;
                    from.Changed();
                    Done(player, ok);
                }
                else
                {
                    // An amount of 0, or one covering the whole stack, stores the item itself.
                    Done(player, Store(item, from, owned, open, out _));
                }
            });
        }

        //The player's items that may be moved: kept, marked and quest items stay behind.
        static List<ItemDrop.ItemData> Carried(Player player, bool onlyMatching)
        {
            // Returns a new list, so moves made while looping over it leave it unchanged.
            var movable = new List<ItemDrop.ItemData>();

            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (KeepItems.AlwaysKept(item) || KeepItems.IsMarked(item) || item.m_shared.m_questItem)
                    continue;

                // With an empty search, Matches is false, so nothing qualifies.
                if (onlyMatching && !ChestSearch.Matches(item))
                    continue;

                movable.Add(item);
            }

            return movable;
        }

        //Top up existing stacks first, then chests that already hold the kind, then the open chest.
        static bool Store(ItemDrop.ItemData item, Inventory from, List<Container> owned, Container open, out int left)
        {
            // TopUp may shrink item.m_stack, so left is what is still to place.
            var moved = TopUp(item, from, owned) > 0;
            left = Mathf.Max(0, item.m_stack);

            foreach (var member in owned)
            {
                // Stops as soon as everything is placed.
                if (left <= 0)
                    return moved;

                // The open chest is held back here and used only as the final fallback.
                if (ReferenceEquals(member, open))
                    continue;

                // Holds ignores the item itself, so only other stacks of its type count.
                if (Holds(member.GetInventory(), item))
                    moved |= MoveInto(item, from, member.GetInventory(), out left);
            }

            // Falls back to the open chest only if that chest was granted.
            if (left > 0 && owned.Contains(open))
                moved |= MoveInto(item, from, open.GetInventory(), out left);

            return moved;
        }

        static bool Holds(Inventory inventory, ItemDrop.ItemData item)
        {
            foreach (var other in inventory.GetAllItems())
            {
                if (!ReferenceEquals(other, item) && other.IsSameType(item))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// When AddItem returns true, the whole item went in and is removed from the source.
        /// Otherwise the item's remaining stack is what is left. For example, 30 before and 12
        /// after means 18 moved, and the result is true.
        /// </summary>
        static bool MoveInto(ItemDrop.ItemData item, Inventory from, Inventory to, out int left)
        {
            var before = item.m_stack;

            if (to.AddItem(item))
            {
                from.RemoveItem(item);
                left = 0;
                from.Changed();
                to.Changed();
                return true;
            }

            //Partially placed or not at all: what is still carried is what remains to go.
            left = item.m_stack;
            from.Changed();
            to.Changed();
            return left != before;
        }

        ///<summary>
        /// Moves every stack of each searched kind into the chest holding the most of it, then sorts those chests.
        /// </summary>
        internal static void Gather()
        {
            // Does nothing unless a search currently has results.
            var player = Player.m_localPlayer;
            var results = ChestSearch.Results();

            if (player == null || results.Count == 0)
                return;

            // Requests only the chests that hold results.
            WithChests(results.Select(r => r.chest).Distinct().ToList(), owned =>
            {
                var gathered = new HashSet<Container>();

                var moved = false;
                // A kind is name, quality and world level together, so the same item at quality 2
                // and quality 3 is gathered separately.
                var kinds = results
                    .Where(r => owned.Contains(r.chest))
                    .GroupBy(r => r.item.m_shared.m_name + "|" + r.item.m_quality + "|" + r.item.m_worldLevel);

                foreach (var kind in kinds)
                {
                    // The chest holding the largest total of this kind among the results; on a
                    // tie, the first in group order wins.
                    var main = kind.GroupBy(r => r.chest)
                        .OrderByDescending(g => g.Sum(r => r.item.m_stack))
                        .First().Key;

                    var into = main.GetInventory();

                    foreach (var (chest, item) in kind)
                    {
                        var from = chest.GetInventory();

                        // Stacks already in the target chest, and items that have gone, are
                        // skipped.
                        if (ReferenceEquals(chest, main) || !from.ContainsItem(item))
                            continue;

                        moved |= MoveInto(item, from, into, out _);
                    }

                    // Added even when nothing moved, so every target chest gets sorted.
                    gathered.Add(main);
                }

                foreach (var chest in gathered)
                    Sorting.ChestSort.SortContainer(chest);

                // Plays the effect whenever any kind was processed, since sorting counts as a
                // change.
                Done(player, moved || gathered.Count > 0);
            });
        }

        ///<summary>Tops up every same-kind stack across the owned chests.</summary>
        static int TopUp(ItemDrop.ItemData item, Inventory from, List<Container> owned)
        {
            // Adds directly to matching stacks with room and shrinks the item. For example, a
            // 40/50 target with a 25 stack ends at 50, leaving 15 and adding 10. Returns the total
            // added.
            var added = 0;

            foreach (var chest in owned)
            {
                var inventory = chest.GetInventory();
                var changed = false;

                foreach (var target in inventory.GetAllItems())
                {
                    if (item.m_stack <= 0)
                        break;

                    // A stack that is full or over the limit has no room and is skipped.
                    var room = target.m_shared.m_maxStackSize - target.m_stack;

                    if (room <= 0 || !target.IsSameType(item))
                        continue;

                    var moving = Mathf.Min(room, item.m_stack);
                    target.m_stack += moving;
                    item.m_stack -= moving;
                    added += moving;

                    changed = true;
                }

                // Each chest is marked changed at most once, and only if one of its stacks grew.
                if (changed)
                    inventory.Changed();
            }

            if (added > 0)
            {
                // A fully absorbed item is removed from its source.
                if (item.m_stack <= 0)
                    from.RemoveItem(item);

                from.Changed();
            }

            return added;
        }



        //Requests every chest, then acts on those granted once all have answered.
        internal static void WithChests(List<Container> chests, System.Action<List<Container>> act)
        {
            // With no chests, returns at once; act never runs and nothing is refreshed.
            var owned = new List<Container>();
            var waiting = chests.Count;

            if (waiting == 0)
                return;

            // The open container is read once, when the call is made.
            var open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;

            foreach (var chest in chests)
            {
                ChestRequests.Request(chest, granted =>
                {
                    if (granted)
                        owned.Add(chest);

                    // Every answer counts down, granted or not, and act runs once on the last
                    // answer.
                    if (--waiting > 0)
                        return;

                    // False sorts before true, so the open chest goes last, e.g. [open, A, B]
                    // becomes [A, B, open]; List.Sort is unstable, so A and B may swap.
                    owned.Sort((a, b) => (a == open).CompareTo(b == open));

                    act(owned);
                    // Refreshes after every action, whether or not anything moved.
                    ChestSearch.Refresh();
                });
            }
        }

        ///<summary>The sound the game makes for a stack moving, where something did.</summary>
        static void Done(Player player, bool moved)
        {
            // Silent when nothing moved or when no inventory GUI exists.
            if (!moved || InventoryGui.instance == null)
                return;

            InventoryGui.instance.m_moveItemEffects.Create(player.transform.position, Quaternion.identity, null);
        }
    }
}
