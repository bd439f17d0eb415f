/*
 * Works out what an item's next quality level takes and reports it two ways. It writes coloured
 * tooltip lines giving the amount needed, carried and stored in the given chests, and it collects
 * the chests that hold materials the player is short of. Both go through NextUpgrade, which fills
 * the shared Materials list, so that list is valid only right after a call to it has returned
 * true. Nothing is produced when the setting is off or there is no local player.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

namespace BetterChests.Upgrades
{
    internal static class UpgradeMaterials
    {
        /// <summary>
        /// Rich text colours for the header, for a material the player carries enough of, for one
        /// the chests can make up, and for one that is still short even counting the chests.
        /// </summary>
        private const string HeaderColour = "#FFB75E";
        private const string EnoughColour = "#8CE08C";
        private const string InChestsColour = "#FFB75E";
        private const string MissingColour = "#FF8060";

        /** The materials of the upgrade last looked up by NextUpgrade. */
        private static readonly List<Material> Materials = new List<Material>();

        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Dereferences the entry, so BindConfig must have run before anything reads this.
        /// </summary>
        public static bool Enabled { get { return _enabled.Value; } }

        public static void BindConfig(ConfigFile config)
        {
            _enabled = config.Bind("Chest Panel", "Show Upgrade Materials", true,
                "For an item that can be upgraded, lists what the next level takes in its tooltip, with how much " +
                "you carry and how much nearby chests hold, and makes the chests holding what you're short of glow.");
        }

        /** The lines added to an item's tooltip: the next upgrade level and, for each material it takes, how
         * much is needed, carried and stored in the given chests. Empty when there is no upgrade to show. */
        public static string TooltipText(ItemDrop.ItemData item, List<Container> chests)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe;
            int quality;
            // Returns an empty string, adding nothing to the tooltip, when the setting is off, no
            // local player exists or there is no next level to show.
            if (!Enabled || player == null || !NextUpgrade(player, item, out recipe, out quality))
                return "";

            Localization localization = Localization.instance;
            StringBuilder text = new StringBuilder();
            // The header names the station and its required level when the recipe needs a station
            // at that quality, and otherwise gives only the level.
            CraftingStation station = recipe.GetRequiredStation(quality);
            string header = station != null
                ? localization.Localize("$betterchests_upgrade_at", Number(quality),
                    localization.Localize(station.m_name), Number(recipe.GetRequiredStationLevel(quality)))
                : localization.Localize("$betterchests_upgrade", Number(quality));
            // Opens with two line breaks, so the block starts after a blank line.
            text.Append("\n\n<color=").Append(HeaderColour).Append('>').Append(header).Append("</color>");

            // Filled by the NextUpgrade call above, with one entry per material the next level
            // needs.
            foreach (Material material in Materials)
            {
                int carried = player.GetInventory().CountItems(material.Name);
                int stored = CountIn(chests, material.Name);
                string colour = Colour(carried, stored, material.Need);
                string line = localization.Localize("$betterchests_upgrade_material",
                    localization.Localize(material.Name), Number(material.Need), Number(carried), Number(stored));
                text.Append("\n<color=").Append(colour).Append('>').Append(line).Append("</color>");
            }
            return text.ToString();
        }

        /** Adds to result every chest that holds a material the player carries too little of for the item's
         * next upgrade. */
        public static void ChestsToVisit(ItemDrop.ItemData item, List<Container> chests, HashSet<Container> result)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe;
            int quality;
            // A null item is handled here. The result set is only added to, never cleared, so
            // whatever the caller put in it stays.
            if (!Enabled || player == null || item == null || !NextUpgrade(player, item, out recipe, out quality))
                return;

            foreach (Material material in Materials)
            {
                // Only carried amounts count here: a material is skipped when the inventory alone
                // covers the need, whatever the chests hold.
                if (player.GetInventory().CountItems(material.Name) >= material.Need)
                    continue;
                foreach (Container chest in chests)
                {
                    // A chest holding any amount qualifies, and the HashSet keeps a chest listed
                    // once however many of the missing materials it holds.
                    if (chest != null && chest.GetInventory().CountItems(material.Name) > 0)
                        result.Add(chest);
                }
            }
        }

        /** Looks up the recipe and materials of the item's next quality level, for a known recipe that has one. */
        private static bool NextUpgrade(Player player, ItemDrop.ItemData item, out Recipe recipe, out int quality)
        {
            // Cleared first, so a false return leaves no stale materials from an earlier item.
            Materials.Clear();
            recipe = null;
            // Example: an item at quality 2 with a maximum of 4 looks up quality 3, while one at 4
            // of 4 returns false below.
            quality = item.m_quality + 1;
            // A maximum of 1 or less means the item has no levels to reach; without ObjectDB there
            // is no recipe to look up.
            if (item.m_shared.m_maxQuality <= 1 || item.m_quality >= item.m_shared.m_maxQuality ||
                ObjectDB.instance == null)
            {
                return false;
            }

            recipe = ObjectDB.instance.GetRecipe(item);
            // Items whose recipe the player doesn't know show nothing.
            if (recipe == null || !player.IsRecipeKnown(item.m_shared.m_name))
                return false;

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Requirements with no item, those marked as upgrader resources, and those needing
                // zero at this quality are left out.
                int amount = requirement.m_resItem != null && !requirement.m_upgraderResource
                    ? requirement.GetAmount(quality)
                    : 0;
                if (amount > 0)
                    Materials.Add(new Material(requirement.m_resItem.m_itemData.m_shared.m_name, amount));
            }
            // False when every requirement was left out, so an upgrade that needs no listed
            // material is not shown.
            return Materials.Count > 0;
        }

        private static string Colour(int carried, int stored, int need)
        {
            if (carried >= need)
                return EnoughColour;
            // Example: with a need of 10 and 4 carried, 7 stored makes 11 and gives the chest
            // colour, while 5 stored makes 9 and gives the missing colour.
            return carried + stored >= need ? InChestsColour : MissingColour;
        }

        private static int CountIn(List<Container> chests, string name)
        {
            int count = 0;
            foreach (Container chest in chests)
            {
                // Null entries are skipped, as in ChestsToVisit.
                if (chest != null)
                    count += chest.GetInventory().CountItems(name);
            }
            return count;
        }

        private static string Number(int value)
        {
            // Invariant formatting keeps the numbers independent of the player's locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A material's name token, localized only when it is shown, and the amount the next level
        /// needs.
        /// </summary>
        private readonly struct Material
        {
            public readonly string Name;
            public readonly int Need;

            public Material(string name, int need)
            {
                Name = name;
                Need = need;
            }
        }
    }
}
