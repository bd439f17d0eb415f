/*
 * Registers the English texts of the mod's tokens with Jotunn's LocalizationManager, all in one
 * dictionary. Keys lack the leading $ that callers write: KeyHintUI localizes
 * "$betterchests_hint_restock", which is registered here as "betterchests_hint_restock". A
 * caller's first argument fills $1 and the second $2, so "betterchests_took" with 3 gives "Took 3
 * items from" followed by the second argument.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace BetterChests.Core;

// The English texts of the mod's $betterchests_ tokens; $1, $2... stand for the arguments the
// callers pass.
internal static class Translations
{
    internal static void Load()
    {
        // Some texts come in pairs, such as betterchests_in_nearby_one and betterchests_in_nearby.
        // The caller chooses the form by count, so the singular texts take one argument fewer.
        // betterchests_deposit_all and betterchests_sort are also the hint bar's labels, without a
        // hint_ prefix.
        LocalizationManager.Instance.AddTranslation("English", new Dictionary<string, string>
        {
            ["betterchests_hint_restock"] = "Restock",
            ["betterchests_hint_take_all"] = "Take all",
            ["betterchests_deposit_all"] = "Deposit all",
            ["betterchests_hint_place_stacks"] = "Place stacks",
            ["betterchests_sort"] = "Sort",
            ["betterchests_sort_group"] = "Sort group",
            ["betterchests_hint_keep_item"] = "Keep item (right-click)",
            ["betterchests_took"] = "Took $1 items from $2",
            ["betterchests_placed"] = "Placed $1 items in $2",
            ["betterchests_deposited"] = "Deposited $1 items in $2",
            ["betterchests_sorted"] = "Sorted $1",
            ["betterchests_nothing_moved"] = "Nothing to move",
            ["betterchests_restock_full"] = "Your stacks are already full",
            ["betterchests_restock_nothing"] = "Nothing to restock",
            ["betterchests_restocked"] = "Restocked $1 items",
            ["betterchests_restock_skipped"] = "Skipped $1 chests in use",
            ["betterchests_stored"] = "Stored $1 in $2",
            ["betterchests_always_kept"] = "Hotbar and equipped items are always kept",
            ["betterchests_search_placeholder"] = "Search...",
            ["betterchests_search_results"] = "Search results",
            ["betterchests_sorted_group"] = "Sorted $1 chests",
            ["betterchests_sorted_group_in_use"] = "Sorted $1 chests, $2 in use",
            ["betterchests_also_in_group_one"] = "Also in 1 other chest of this group: $1",
            ["betterchests_also_in_group"] = "Also in $1 other chests of this group: $2",
            ["betterchests_in_nearby_one"] = "In 1 nearby chest: $1",
            ["betterchests_in_nearby"] = "In $1 nearby chests: $2",
            ["betterchests_upgrade"] = "Level $1 takes:",
            ["betterchests_upgrade_at"] = "Level $1 at $2 level $3 takes:",
            ["betterchests_upgrade_material"] = "$1: $2 (carried $3, in chests $4)",
        });
    }
}
