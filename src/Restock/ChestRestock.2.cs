/*
 * Tops up the player's partial stacks from a whole chest group. Restock first checks that there is
 * anything to fill. It then asks ChestRequests for every chest in the group. Each callback either
 * moves items from a granted chest or counts a refusal. A shared countdown reports once, after the
 * last answer. The callbacks share the captured moved, skipped and waiting locals, and may run
 * after Restock has returned.
 */
using System.Collections.Generic;
using System.Globalization;
using BetterChests.Core;
using UnityEngine;

namespace BetterChests.Restock
{
    internal static class ChestRestock
    {
        // Fills every partial stack in the player's inventory from the chest and the other chests of
        // its group.
        internal static void Restock(Container chest, Player player)
        {
            if (chest == null || player == null || player.IsTeleporting())
            {
                return;
            }
            // With nothing to fill, no chest is requested at all.
            if (!HasPartialStacks(player.GetInventory()))
            {
                player.Message(MessageHud.MessageType.Center, "$betterchests_restock_full");
                return;
            }
            List<Container> cluster = ChestClusters.GroupOf(chest);
            int waiting = cluster.Count;
            int moved = 0;
            int skipped = 0;
            foreach (Container member in cluster)
            {
                ChestRequests.Request(member, granted =>
                {
                    if (granted)
                    {
                        moved += TakeFrom(member.GetInventory(), player.GetInventory());
                    }
                    else
                    {
                        skipped++;
                    }
                    // The report fires on the last answer, granted or not. For example, with three
                    // chests where two grant and move 15 and 5 and one refuses, the message shows
                    // 20 restocked and 1 skipped.
                    if (--waiting == 0)
                    {
                        Report(player, moved, skipped);
                    }
                });
            }
        }

        private static bool HasPartialStacks(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsPartial(item))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsPartial(ItemDrop.ItemData item)
        {
            // Unstackable items, those with a max stack of 1, never count. A 30 of 50 stack is
            // partial, but 50 of 50 is not.
            return item.m_shared.m_maxStackSize > 1 && item.m_stack < item.m_shared.m_maxStackSize;
        }

        // Tops up partial stacks from the chest's stackable items. Places nothing new in the player's
        // inventory, so it works with or without free slots.
        private static int TakeFrom(Inventory chest, Inventory carried)
        {
            int moved = 0;
            foreach (ItemDrop.ItemData partial in carried.GetAllItems())
            {
                if (!IsPartial(partial))
                {
                    continue;
                }
                // The chest's items are copied because RemoveItem changes the inventory while the
                // loop runs.
                foreach (ItemDrop.ItemData source in new List<ItemDrop.ItemData>(chest.GetAllItems()))
                {
                    // Space is recomputed for each source because the partial stack grows. For a
                    // stack of 30 of 50 with sources of 15 and 10, it takes 15, then 5, leaving 5
                    // in the second source.
                    int space = partial.m_shared.m_maxStackSize - partial.m_stack;
                    if (space <= 0)
                    {
                        break;
                    }
                    if (source.m_stack <= 0 || !partial.IsSameType(source))
                    {
                        continue;
                    }
                    int quantity = Mathf.Min(space, source.m_stack);
                    partial.m_stack += quantity;
                    source.m_stack -= quantity;
                    moved += quantity;
                    if (source.m_stack <= 0)
                    {
                        chest.RemoveItem(source);
                    }
                }
            }
            if (moved > 0)
            {
                // Both inventories are marked changed once, after all moves, and only if something
                // moved.
                chest.Changed();
                carried.Changed();
            }
            return moved;
        }

        private static void Report(Player player, int moved, int skipped)
        {
            string text = moved > 0
                ? Localization.instance.Localize("$betterchests_restocked", moved.ToString(CultureInfo.InvariantCulture))
                : Localization.instance.Localize("$betterchests_restock_nothing");
            if (skipped > 0)
            {
                // Refused chests are reported on a second line after the amount.
                text += "\n" + Localization.instance.Localize(
                    "$betterchests_restock_skipped", skipped.ToString(CultureInfo.InvariantCulture));
            }
            player.Message(MessageHud.MessageType.Center, text);
            if (moved > 0 && InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(
                    player.transform.position, Quaternion.identity, null, 1f);
            }
        }
    }
}
