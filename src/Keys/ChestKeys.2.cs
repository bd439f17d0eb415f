/*
 * Lets the chest keys act on the chest under the crosshair. TryUse runs on each input update. It
 * reads the five keybinds in a fixed priority and looks up the aimed chest only once a key is
 * down. Restock goes straight to ChestRestock, which asks for each chest of the group itself. The
 * other actions ask ChestRequests for this one chest and run Do only when the request is granted.
 * Do counts the chest's items before and after the move to report how many moved. HoverHints
 * builds the key list that is appended to a chest's hover text.
 */
using System;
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
    // The chest keys work while aiming at a chest, without opening it: restock, take all, deposit
    // all, place stacks and sort.
    internal static class ChestKeys
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _hoverHints;

        internal static void BindConfig(ConfigFile config)
        {
            _enabled = config.Bind("Chest Keys", "Enabled", true,
                "The chest keys (restock, take all, deposit all, place stacks, sort) also work while looking at a chest, without opening it.");
            _hoverHints = config.Bind("Chest Keys", "Hover Hints", true,
                "Show the chest keys in a chest's hover text.");
        }

        // Poll the chest keys and act on the chest being aimed at.
        internal static bool TryUse()
        {
            Player player = Player.m_localPlayer;
            // The key is checked before the aimed chest, so no hover lookup happens on frames
            // without a chest key.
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
            if (action == Action.Restock)
            {
                ChestRestock.Restock(chest, player);
                return true;
            }
            ChestRequests.Request(chest, granted =>
            {
                if (!granted)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    return;
                }
                Do(action, chest, player);
            });
            // True means a key was consumed, even though the action may run later. The input patch
            // uses this to cancel the frame's other button presses.
            return true;
        }

        // The chest the player is aiming at, if it is one they can use.
        private static Container LookedAtChest(Player player)
        {
            // _enabled is null until BindConfig has run, so the keys stay inert before then.
            if (_enabled == null || !_enabled.Value || player == null || !player.TakeInput())
            {
                return null;
            }
            GameObject go = player.GetHoverObject();
            // GetComponentInParent finds the container even when the aimed collider belongs to a
            // child object.
            Container chest = go != null ? go.GetComponentInParent<Container>() : null;
            return chest != null && ChestClusters.IsChest(chest) && ChestClusters.CanAccess(chest) ? chest : null;
        }

        private static Action PressedAction()
        {
            // If several keys are down in the same frame, only the first in this order acts.
            if (BetterChestsPlugin._restockKey.Down())
            {
                return Action.Restock;
            }
            if (BetterChestsPlugin._takeAllKey.Down())
            {
                return Action.TakeAll;
            }
            if (BetterChestsPlugin._depositAllKey.Down())
            {
                return Action.DepositAll;
            }
            if (BetterChestsPlugin._placeStacksKey.Down())
            {
                return Action.PlaceStacks;
            }
            if (BetterChestsPlugin._sortKey.Down())
            {
                return Action.Sort;
            }
            return Action.None;
        }

        private static void Do(Action action, Container chest, Player player)
        {
            // The callback can run after the request resolves, so the chest and player are checked
            // again here.
            if (chest == null || !chest.m_nview.IsValid() || player == null || player.IsTeleporting())
            {
                return;
            }
            Inventory chestInventory = chest.GetInventory();
            // The chest's total stack count before the move. Comparing it with the count
            // afterwards gives the amount moved in either direction.
            int before = Count(chestInventory);
            string text;
            switch (action)
            {
                case Action.TakeAll:
                    player.GetInventory().MoveAll(chestInventory);
                    text = "$betterchests_took";
                    break;
                case Action.PlaceStacks:
                    // The false argument is passed through to the game's StackAll unchanged.
                    chestInventory.StackAll(player.GetInventory(), false);
                    text = "$betterchests_placed";
                    break;
                case Action.DepositAll:
                    DepositAll.DepositInto(chest, player);
                    text = "$betterchests_deposited";
                    break;
                case Action.Sort:
                    ChestSort.SortContainer(chest);
                    string sorted = Localization.instance.Localize("$betterchests_sorted", Localization.instance.Localize(chest.GetHoverName()));
                    Feedback(player, sorted, sound: true);
                    return;
                default:
                    return; // Restock goes through its own multi-chest path in TryUse.
            }
            // Take All lowers the chest's count while Place Stacks and Deposit All raise it, hence
            // the absolute value. For example, 50 before and 10 after gives 40. Only the net
            // change is seen.
            int moved = Math.Abs(Count(chestInventory) - before);
            string message = moved > 0
                ? Localization.instance.Localize(text, moved.ToString(CultureInfo.InvariantCulture), Localization.instance.Localize(chest.GetHoverName()))
                : Localization.instance.Localize("$betterchests_nothing_moved");
            Feedback(player, message, sound: moved > 0);
        }

        /// <summary>
        /// The sum of every stack in the inventory. An empty inventory gives 0.
        /// </summary>
        private static int Count(Inventory inventory)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                total += item.m_stack;
            }
            return total;
        }

        private static void Feedback(Player player, string text, bool sound)
        {
            player.Message(MessageHud.MessageType.Center, text);
            // The move sound is played only if the inventory GUI exists to supply its effect.
            if (sound && InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(
                    player.transform.position, Quaternion.identity, null, 1f);
            }
        }

        // The lines listing the chest keys, shown on a chest's hover text.
        internal static string HoverHints(Container chest)
        {
            if (_enabled == null || !_enabled.Value || !_hoverHints.Value
                || !ChestClusters.IsChest(chest) || !ChestClusters.CanAccess(chest))
            {
                // An empty result tells the hover-text patch to append nothing.
                return "";
            }
            string restock = Hint(BetterChestsPlugin._restockKey, "$betterchests_hint_restock");
            string takeAll = Hint(BetterChestsPlugin._takeAllKey, "$betterchests_hint_take_all");
            string depositAll = Hint(BetterChestsPlugin._depositAllKey, "$betterchests_deposit_all");
            string placeStacks = Hint(BetterChestsPlugin._placeStacksKey, "$betterchests_hint_place_stacks");
            string sort = Hint(BetterChestsPlugin._sortKey, "$betterchests_sort");
            // The labels are left as localization tokens. The caller localizes the whole string.
            // The layout is three lines: restock and take all, deposit all and place stacks, then
            // sort.
            return "\n" + restock + "  " + takeAll + "\n" + depositAll + "  " + placeStacks + "\n" + sort;
        }

        private static string Hint(Keybind key, string label)
        {
            // Shows the bound key's name in bold yellow brackets, followed by the label.
            return "[<color=yellow><b>" + KeyHintUI.KeyName(key.Key) + "</b></color>] " + label;
        }

        /// <summary>
        /// None means no chest key was pressed this frame.
        /// </summary>
        private enum Action { None, TakeAll, PlaceStacks, DepositAll, Sort, Restock }
    }
}
