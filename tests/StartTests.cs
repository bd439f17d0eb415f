/*
 * Checks the start log written during World's one-time start and the output of the
 * betterchests_sortinfo console command.
 */
using Xunit;

namespace BetterChests.Tests;

public class StartTests
{
    [Fact]
    public void PluginStartsWithEveryFeaturePatchedAndItsCommand()
    {
        Assert.Contains("Patched features: Auto deposit, Combos skip debug keys, Key hints, Nearby chests in tooltips, Search, Split stack controls", World.StartLog);
        Assert.Contains("Added console command betterchests_sortinfo", World.StartLog);
    }

    [Fact]
    public void ConsoleCommandWritesEveryItemsSortKey()
    {
        string output = World.Play("console betterchests_sortinfo");
        Assert.Contains("Sort: Wood sub 0 tier 0  slot 0 value 0 | Wood | Wood", output);
        // The full keys go to the BepInEx log; the console gets only the count.
        Assert.Contains("[Console] betterchests_sortinfo: wrote 10 items to the BepInEx log.", output);
    }
}
