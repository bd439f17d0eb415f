/*
 * Marks and counts items that other chests also hold. Refresh rebuilds three shared caches: the
 * other accessible chests of the open chest's group, the item names they hold, and every
 * accessible chest near the player. It rebuilds at most once per RefreshInterval unless the open
 * chest changes. CreateItemTooltip stands in for the game's tooltip call: it records the hovered
 * grid, item and frame, and adds holder counts and upgrade text. UpdateGlow runs on each GUI
 * update and uses that record only if it was made in the same frame, lighting the holder chests
 * through MaterialMan and resetting chests it no longer targets. OnGridUpdated frames the open
 * chest's slots whose item names are in the group cache.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BetterChests.Core;
using BetterChests.Deposit;
using BetterChests.Search;
using BetterChests.UI;
using BetterChests.Upgrades;
using UnityEngine;

namespace BetterChests.Duplicates
{
    // Shows which items in an open chest are also stored in the other chests of the group, and which
    // items in the player's inventory are stored in the chests around them.
    internal static class ChestDuplicates
    {
        private const string FrameName = "BetterChests_DuplicateFrame";
        private const string TooltipColour = "#73BFFF";

        // How the hovered item's chests glow, so that they are easy to find among their neighbours.
        private const float GlowMin = 0.2f;
        private const float GlowMax = 0.6f;
        private const float GlowPulseSpeed = 4f;

        // The set of nearby chests is only recomputed this often.
        private const float RefreshInterval = 0.25f;
        private static readonly Color FrameColour = new Color(0.45f, 0.75f, 1f, 0.95f);
        private static readonly Color GlowColour = new Color(0.45f, 0.75f, 1f);
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private static ConfigEntry<bool> _enabled;

        // The other chests of the group the open chest belongs to, and the names of the items they
        // hold.
        private static readonly List<Container> GroupOthers = new List<Container>();
        private static readonly HashSet<string> GroupItems = new HashSet<string>();

        private static Container _openChest;
        private static float _refreshAt;

        // Every chest in range that the player can use.
        private static readonly List<Container> Nearby = new List<Container>();

        private static InventoryGrid _hoverGrid;
        private static ItemDrop.ItemData _hoverItem;
        private static int _hoverFrame = -1;
        private static readonly HashSet<GameObject> Glowing = new HashSet<GameObject>();
        private static readonly HashSet<GameObject> GlowTargets = new HashSet<GameObject>();
        private static readonly List<Container> Holders = new List<Container>();
        private static readonly HashSet<Container> ToVisit = new HashSet<Container>();

        public static void BindConfig(ConfigFile config)
        {
            _enabled = config.Bind("Chest Panel", "Show Duplicates", true,
                "Frames items in an open chest that other chests in its group also hold. Hovering over an item shows how many nearby chests hold it in its tooltip, and makes those chests glow.");
        }

        private static void Refresh(InventoryGui gui)
        {
            Container open = gui.m_currentContainer;
            // Switching to another chest, or closing it, forces a rebuild at once. Staying on the
            // same chest reuses the caches until _refreshAt passes.
            if (open == _openChest && Time.time < _refreshAt)
            {
                return;
            }
            _openChest = open;
            _refreshAt = Time.time + RefreshInterval;

            GroupOthers.Clear();
            GroupItems.Clear();
            Nearby.Clear();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            List<Chest> all = ChestClusters.AllChests();
            // With no open chest, or one not among the known chests, openIndex is -1. GroupOthers
            // and GroupItems then stay empty, and only Nearby is filled.
            int openIndex = open != null ? all.FindIndex(c => c.Container == open) : -1;
            if (openIndex >= 0)
            {
                foreach (Chest chest in ChestClusters.TakeCluster(all, openIndex))
                {
                    if (!ChestClusters.CanAccess(chest.Container))
                    {
                        continue;
                    }
                    Nearby.Add(chest.Container);
                    // The open chest counts as nearby for the player's grid, but it is left out of
                    // GroupOthers, so its own items never frame themselves.
                    if (chest.Container == open)
                    {
                        continue;
                    }
                    GroupOthers.Add(chest.Container);
                    foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                    {
                        // Items are keyed by shared name alone, so two stacks with the same name
                        // but different qualities count as the same item.
                        GroupItems.Add(item.m_shared.m_name);
                    }
                }
            }

            Vector3 position = player.transform.position;
            // Comparing squared distances avoids a square root: with a radius of 10, any chest
            // whose bounds lie within squared distance 100 of the player qualifies.
            float maxSqr = AutoDeposit.Radius * AutoDeposit.Radius;
            int index;
            // This loop ends only once TakeCluster has taken every chest in range out of all, so
            // that call must remove the chests it returns. The open chest's group was taken out
            // first, so its chests are not added to Nearby twice.
            while ((index = all.FindIndex(c => c.Bounds.SqrDistance(position) <= maxSqr)) >= 0)
            {
                foreach (Chest chest in ChestClusters.TakeCluster(all, index))
                {
                    if (ChestClusters.CanAccess(chest.Container))
                    {
                        Nearby.Add(chest.Container);
                    }
                }
            }
        }

        // The chests to search through for an item in a grid: the nearby chests for the player's
        // grid, the rest of the group for the open chest's grid.
        private static List<Container> ChestsFor(InventoryGui gui, InventoryGrid grid)
        {
            if (grid == gui.m_playerGrid)
            {
                return Nearby;
            }
            // Any other grid gets null, which callers treat as "no extra tooltip text and no
            // glow".
            return grid == gui.m_containerGrid ? GroupOthers : null;
        }

        /// <summary>
        /// Clears holders, then sums the stack sizes of the item in each chest. A chest is added
        /// only if its total is above zero, and the grand total is returned. For example, A holding
        /// 20 and 5 wood, B none and C 10 gives holders [A, C] and returns 35. Null entries, such
        /// as destroyed chests, are skipped.
        /// </summary>
        private static int FindHolders(List<Container> chests, string itemName, List<Container> holders)
        {
            holders.Clear();
            int amount = 0;
            foreach (Container chest in chests)
            {
                if (chest == null)
                {
                    continue;
                }
                int itemAmount = 0;
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    if (item.m_shared.m_name == itemName)
                    {
                        itemAmount += item.m_stack;
                    }
                }
                if (itemAmount > 0)
                {
                    holders.Add(chest);
                    amount += itemAmount;
                }
            }
            return amount;
        }

        // Replaces the call that draws an inventory slot's tooltip, so that the tooltip can mention
        // the other chests that hold the item.
        internal static void CreateItemTooltip(InventoryGrid grid, ItemDrop.ItemData item, UITooltip tooltip)
        {
            // The game's own tooltip text, which the extra lines are appended to.
            string text = item.GetTooltip(-1);
            InventoryGui gui = InventoryGui.instance;
            // With both features off, the plain game tooltip is still drawn.
            if (gui != null)
            {
                Refresh(gui);
                List<Container> chests = ChestsFor(gui, grid);
                if (chests != null)
                {
                    // The hover is recorded even with Show Duplicates off, because UpdateGlow
                    // still needs it to light the chests that upgrade materials point to.
                    _hoverGrid = grid;
                    _hoverItem = item;
                    _hoverFrame = Time.frameCount;
                    int amount = FindHolders(chests, item.m_shared.m_name, Holders);
                    // The setting only gates the holder line. The upgrade text below is appended
                    // either way.
                    if (_enabled.Value && Holders.Count > 0)
                    {
                        // The wording differs by grid: the open chest's items are compared with
                        // its group, and the player's items with nearby chests.
                        bool inChest = grid == gui.m_containerGrid;
                        text += "\n<color=" + TooltipColour + ">" + HoldersText(inChest, Holders.Count, amount) + "</color>";
                    }
                    text += UpgradeMaterials.TooltipText(item, Nearby);
                }
            }
            tooltip.Set(item.m_shared.m_name, text, grid.m_tooltipAnchor);
        }

        /// <summary>
        /// Picks the singular key for exactly one chest, and otherwise passes both the chest count
        /// and the item count. Numbers use invariant formatting so digits do not depend on the
        /// system locale.
        /// </summary>
        private static string HoldersText(bool inChest, int chests, int amount)
        {
            string count = amount.ToString(CultureInfo.InvariantCulture);
            return inChest
                ? (chests == 1
                    ? Localization.instance.Localize("$betterchests_also_in_group_one", count)
                    : Localization.instance.Localize("$betterchests_also_in_group",
                        chests.ToString(CultureInfo.InvariantCulture), count))
                : (chests == 1
                    ? Localization.instance.Localize("$betterchests_in_nearby_one", count)
                    : Localization.instance.Localize("$betterchests_in_nearby",
                        chests.ToString(CultureInfo.InvariantCulture), count));
        }

        // Makes the chests holding the hovered item glow, and sees to it that no other chest does.
        internal static void UpdateGlow(InventoryGui gui)
        {
            GlowTargets.Clear();
            // A hover recorded in an earlier frame counts as stale, so the glow stops on the first
            // update in which no tooltip was built for it.
            bool hovering = _hoverFrame == Time.frameCount && _hoverItem != null && InventoryGui.IsVisible();
            List<Container> chests = hovering ? ChestsFor(gui, _hoverGrid) : null;
            if (chests != null && _enabled.Value)
            {
                FindHolders(chests, _hoverItem.m_shared.m_name, Holders);
                foreach (Container chest in Holders)
                {
                    GlowTargets.Add(chest.m_nview.gameObject);
                }
            }
            // Chests named by UpgradeMaterials glow whenever a hover is current, even with Show
            // Duplicates off.
            if (chests != null)
            {
                ToVisit.Clear();
                UpgradeMaterials.ChestsToVisit(_hoverItem, Nearby, ToVisit);
                foreach (Container chest in ToVisit)
                {
                    GlowTargets.Add(chest.m_nview.gameObject);
                }
            }

            MaterialMan materialMan = MaterialMan.instance;
            // Without MaterialMan, nothing is reset and Glowing keeps its entries until a later
            // call can clear them.
            if (materialMan == null)
            {
                return;
            }
            foreach (GameObject go in Glowing)
            {
                // Only chests that stop glowing are reset. Chests still targeted keep their values
                // and are overwritten below. Destroyed objects are skipped.
                if (go != null && !GlowTargets.Contains(go))
                {
                    materialMan.ResetValue(go, EmissionColorId);
                    materialMan.ResetValue(go, ColorId);
                }
            }
            // Glowing is rebuilt from this frame's targets, so the next call knows exactly which
            // chests to reset.
            Glowing.Clear();
            if (GlowTargets.Count == 0)
            {
                return;
            }

            // The pulse swings between 0 and 1 about every 1.57 seconds (2π / 4). At pulse 0.5 the
            // scale is Lerp(0.2, 0.6, 0.5) = 0.4, giving an emission of about (0.18, 0.3, 0.4).
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * GlowPulseSpeed);
            Color emission = GlowColour * Mathf.Lerp(GlowMin, GlowMax, pulse);
            foreach (GameObject go in GlowTargets)
            {
                materialMan.SetValue(go, EmissionColorId, emission);
                materialMan.SetValue(go, ColorId, GlowColour);
                Glowing.Add(go);
            }
        }

        internal static void OnGridUpdated(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the open chest's grid is framed. The player's grid gets tooltips and glow but
            // no frames.
            if (gui == null || grid != gui.m_containerGrid)
            {
                return;
            }
            // While a chest search is active, frames are turned off. The caches are then left
            // unrefreshed, because nothing reads GroupItems.
            bool shown = _enabled.Value && !ChestSearch.Active;
            if (shown)
            {
                Refresh(gui);
            }
            foreach (InventoryElement element in grid.m_elements)
            {
                ItemDrop.ItemData item = grid.m_inventory.GetItemAt(element.Position.x, element.Position.y);
                bool duplicate = shown && item != null && GroupItems.Contains(item.m_shared.m_name);
                // Every slot is passed with its flag, so frames from an earlier update are hidden
                // when the item changes or the feature turns off.
                SlotFrame.Show(element, FrameName, FrameColour, duplicate);
            }
        }
    }
}
