/*
 * A console command that writes each line from ItemCategories.Describe to the BepInEx log with a
 * "Sort: " prefix, then reports how many it wrote.
 */
using Jotunn.Entities;

namespace BetterChests.Sorting;

/// <summary>
/// Writes the sort order of every item to the BepInEx log.
/// </summary>
internal sealed class SortInfoCommand : ConsoleCommand
{
    public override string Name => "betterchests_sortinfo";

    public override string Help => "Writes the sort order of every item (group, tier, set or class) to the BepInEx log.";

    public override void Run(string[] args)
    {
        int count = 0;

        foreach (var line in ItemCategories.Describe())
        {
            BetterChestsPlugin._log.LogInfo("Sort: " + line);
            count++;
        }

        // Printed only when a console instance exists; the log lines are written regardless.
        Console.instance?.Print($"betterchests_sortinfo: wrote {count} items to the BepInEx log.");
    }
}
