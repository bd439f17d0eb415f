/*
 * Lets the chest keys act on the chest the player is looking at, and builds the key hints for its
 * hover text. TryUse reads which key went down, finds the hovered chest and either hands off to
 * restock or group sort, or requests the chest and runs Do once access is granted. Do measures the
 * chest's item total before and after an action and turns the difference into a message. Both the
 * keys and the hints stay off until BindConfig has set the config entries.
 */
using System.Globalization;
using BepInEx.Configuration;
using BetterChests.Core;
using BetterChests.Deposit;
using BetterChests.Restock;
using BetterChests.Sorting;
using BetterChests.UI;
using UnityEngine;

namespace BetterChests.Keys
{
    internal static class ChestKeys
    {
        /// <summary>
        /// null until BindConfig runs, which the checks below treat as disabled
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _hoverHints;

        internal static void BindConfig(ConfigFile config)
        {
            _enabled = config.Bind(
                "Chest Keys", "Enabled", true,
                "The chest keys (restock, take all, deposit all, place stacks, sort) also work while looking at a chest, without opening it.");

            _hoverHints = config.Bind(
                "Chest Keys", "Hover Hints", true,
                "Show the chest keys in a chest's hover text.");
        }

        /// <summary>
        /// true means a key was used on a chest, even if access is later refused; the input patch
        /// then cancels that frame's buttons
        /// </summary>
        internal static bool TryUse()
        {
            Player player = Player.m_localPlayer;
            // keys are read before any hover lookup, so nothing is looked up while no chest key is
            // down
            Action action = PressedAction();

            if (action == Action.None)
            {
                return false;
            }

            Container chest = LookedAtChest(player);

            if (chest == null)
            {
                return false;
            }

            // restock and group sort request their chests themselves
            if (action == Action.Restock)
            {
                ChestRestock.Restock(chest, player);
                return true;
            }

            // the sort key with the group key held sorts the whole group; without it only this
            // chest is sorted
            if (action == Action.Sort && BetterChestsPlugin._sortGroupKey.Held())
            {
                GroupSort.SortGroup(chest);
                return true;
            }

            // take, deposit, place and single sort run only after the chest grants access; a
            // refusal shows the game's in-use message
            ChestRequests.Request(chest, delegate (bool granted)
            {
                if (!granted)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    return;
                }

                Do(action, chest, player);
            });

            return true;
        }

        private static Container LookedAtChest(Player player)
        {
            // nothing is returned while the player isn't taking input
            if (_enabled == null || !_enabled.Value || player == null || !player.TakeInput())
            {
                return null;
            }

            GameObject hovered = player.GetHoverObject();
            // the search goes up the parents, so looking at a child object of a chest still finds
            // the chest
            Container chest = hovered != null ? hovered.GetComponentInParent<Container>() : null;

            if (chest == null || !ChestClusters.IsChest(chest) || !ChestClusters.CanAccess(chest))
            {
                return null;
            }

            return chest;
        }

        private static Action PressedAction()
        {
            // when several keys go down together the first in this order wins: restock, take all,
            // deposit all, place stacks, sort
            if (BetterChestsPlugin._restockKey.Down()) return Action.Restock;
            if (BetterChestsPlugin._takeAllKey.Down()) return Action.TakeAll;
            if (BetterChestsPlugin._depositAllKey.Down()) return Action.DepositAll;
            if (BetterChestsPlugin._placeStacksKey.Down()) return Action.PlaceStacks;
            if (BetterChestsPlugin._sortKey.Down()) return Action.Sort;

            return Action.None;
        }

        private static void Do(Action action, Container chest, Player player)
        {
            // checked again because the answer may come later, by which time the chest may be gone
            // or the player teleporting
            if (chest == null || !chest.m_nview.IsValid() || player == null || player.IsTeleporting())
            {
                return;
            }

            Inventory inventory = chest.GetInventory();
            int before = Count(inventory);
            string feedback;

            switch (action)
            {
                case Action.TakeAll:
                    player.GetInventory().MoveAll(inventory);
                    feedback = "$betterchests_took";
                    break;

                case Action.PlaceStacks:
                    inventory.StackAll(player.GetInventory(), false);
                    feedback = "$betterchests_placed";
                    break;

                case Action.DepositAll:
                    DepositAll.DepositInto(chest, player);
                    feedback = "$betterchests_deposited";
                    break;

                case Action.Sort:
                    ChestSort.SortContainer(chest);
                    // sorting reports the chest name without a count and always plays the sound
                    Feedback(player, Localization.instance.Localize("$betterchests_sorted", Localization.instance.Localize(chest.GetHoverName())), true);
                    return;

                default:
                    return;
            }

            // only the chest's total is counted, so taking and depositing both show as a positive
            // number: a chest going from 40 to 15 items after take all reports 25
            int moved = System.Math.Abs(Count(inventory) - before);

            string report = moved > 0
                ? Localization.instance.Localize(feedback, moved.ToString(CultureInfo.InvariantCulture), Localization.instance.Localize(chest.GetHoverName()))
                : Localization.instance.Localize("$betterchests_nothing_moved");

            Feedback(player, report, moved > 0);
        }

        private static int Count(Inventory inventory)
        {
            int total = 0;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // counts items, not slots: stacks of 20 and 5 make 25
                total += item.m_stack;
            }

            return total;
        }

        private static void Feedback(Player player, string text, bool sound)
        {
            player.Message(MessageHud.MessageType.Center, text);

            if (sound && InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
            }
        }

        internal static string HoverHints(Container chest)
        {
            // returns an empty string when disabled or when the chest isn't a chest the player can
            // access, and the hover patch then adds nothing
            if (_enabled == null || !_enabled.Value || !_hoverHints.Value || !ChestClusters.IsChest(chest) || !ChestClusters.CanAccess(chest))
            {
                return "";
            }

            // three lines of two hints each, the last one showing the modifier combo for group
            // sort
            return "\n" +
                Hint(BetterChestsPlugin._restockKey, "$betterchests_hint_restock") + "  " + Hint(BetterChestsPlugin._takeAllKey, "$betterchests_hint_take_all") + "\n" +
                Hint(BetterChestsPlugin._depositAllKey, "$betterchests_deposit_all") + "  " + Hint(BetterChestsPlugin._placeStacksKey, "$betterchests_hint_place_stacks") + "\n" +
                Hint(BetterChestsPlugin._sortKey, "$betterchests_sort") + "  " + Hint(BetterChestsPlugin._sortGroupKey, BetterChestsPlugin._sortKey, "$betterchests_sort_group");
        }

        internal static string Hint(Keybind key, string label)
        {
            return "[<color=yellow><b>" + key.Label + "</b></color>] " + label;
        }

        internal static string Hint(Keybind modifier, Keybind key, string label)
        {
            // the modifier's name comes from KeyHintUI and is joined to the key's label with a
            // plus
            return "[<color=yellow><b>" + KeyHintUI.ModifierName(modifier.Key) + " + " + key.Label + "</b></color>] " + label;
        }

        private enum Action
        {
            /// <summary>
            /// None means no chest key went down this update
            /// </summary>
            None,
            TakeAll,
            PlaceStacks,
            DepositAll,
            Sort,
            Restock
        }
    }
}
