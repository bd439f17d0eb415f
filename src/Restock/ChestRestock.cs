/*
 * Tops up the player's partly filled stacks from every chest in a group, without opening any of
 * them. Restock checks for partial stacks, then asks ChestRequests for access to each chest in the
 * group. Each answer callback either pulls items through TakeFrom or counts the chest as skipped.
 * The callbacks share the captured locals moved, skipped and waiting, so the last answer to arrive
 * writes one combined report.
 */
using System.Collections.Generic;
using System.Globalization;
using BetterChests.Core;
using UnityEngine;

namespace BetterChests.Restock
{
    internal static class ChestRestock
    {
        // tops up the half-full stacks you carry from every chest in the chest's group; each chest is requested first, and one report follows once all of them have answered
        internal static void Restock(Container chest, Player player)
        {
            // a teleporting player gets no message at all, unlike the full-stacks case below
            if (chest == null || player == null || player.IsTeleporting())
            {
                return;
            }

            Inventory carried = player.GetInventory();

            // with nothing partial no chest is requested, so the player hears back at once
            if (!HasPartialStacks(carried))
            {
                player.Message(MessageHud.MessageType.Center, "$betterchests_restock_full");
                return;
            }

            List<Container> group = ChestClusters.GroupOf(chest);
            // every answer counts down once, granted or not; an empty group sends no requests and
            // so shows no message
            int waiting = group.Count;
            int moved = 0;
            int skipped = 0;

            foreach (Container member in group)
            {
                ChestRequests.Request(member, delegate (bool granted)
                {
                    if (granted)
                    {
                        // each granted chest works on the same carried inventory, so later chests
                        // only fill what earlier ones left
                        moved += TakeFrom(member.GetInventory(), carried);
                    }
                    else
                    {
                        skipped++;
                    }

                    if (--waiting == 0)
                    {
                        Report(player, moved, skipped);
                    }
                });
            }
        }

        // room in some half-full stack you're carrying is all there is to look for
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
            // single-item stacks (max 1) never count; 30 of a 50 stack does, 50 of 50 doesn't
            return item.m_shared.m_maxStackSize > 1 && item.m_stack < item.m_shared.m_maxStackSize;
        }

        // tops up the carried half-full stacks from matching stacks in the chest, removing the ones it empties, and marks both inventories changed
        private static int TakeFrom(Inventory chest, Inventory carried)
        {
            int moved = 0;

            foreach (ItemDrop.ItemData mine in carried.GetAllItems())
            {
                if (!IsPartial(mine))
                {
                    continue;
                }

                // a copy of the list - we remove from the chest as we take from it
                var candidates = new List<ItemDrop.ItemData>(chest.GetAllItems());

                foreach (ItemDrop.ItemData theirs in candidates)
                {
                    // room is worked out again for each chest stack: carrying 30/50 against chest
                    // stacks of 15 and 10 takes all 15, then 5 of the 10, leaving 5 in the chest
                    int room = mine.m_shared.m_maxStackSize - mine.m_stack;

                    if (room <= 0)
                    {
                        break;
                    }

                    // empty leftovers and items of another type are passed over
                    if (theirs.m_stack <= 0 || !mine.IsSameType(theirs))
                    {
                        continue;
                    }

                    int take = System.Math.Min(room, theirs.m_stack);

                    mine.m_stack += take;
                    theirs.m_stack -= take;
                    moved += take;

                    if (theirs.m_stack <= 0)
                    {
                        // removing here is what the copied list allows without breaking the loop
                        chest.RemoveItem(theirs);
                    }
                }
            }

            // both inventories are marked changed only when something moved
            if (moved > 0)
            {
                chest.Changed(false, false);
                carried.Changed(false, false);
            }

            return moved;
        }

        private static void Report(Player player, int moved, int skipped)
        {
            // the count goes into the message with invariant digits; with nothing moved a separate
            // text is used
            string report = moved > 0
                ? Localization.instance.Localize("$betterchests_restocked", moved.ToString(CultureInfo.InvariantCulture))
                : Localization.instance.Localize("$betterchests_restock_nothing");

            if (skipped > 0)
            {
                // chests that refused access are added on a second line, whether or not anything
                // moved
                report += "\n" + Localization.instance.Localize("$betterchests_restock_skipped", skipped.ToString(CultureInfo.InvariantCulture));
            }

            player.Message(MessageHud.MessageType.Center, report);

            // the move sound plays only when items actually moved
            if (moved > 0 && InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
            }
        }
    }
}
