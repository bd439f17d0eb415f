/*
 * Tests sorting through the H key and the sort button. On its own, sorting orders the open chest.
 * With LeftShift held it sorts the chest's whole group. During a search it gathers only the
 * matching kinds.
 */
using Xunit;

namespace BetterChests.Tests;

public class SortTests
{
    [Fact]
    public void SortOrdersTheChestByCategoryAndMergesPartialStacks()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give A Raspberry 5 0 0", "give A Wood 10 1 0", "give A Stone 12 2 0", "give A Wood 20 4 1", "interact A");

        // Wood 10 and 20 merge into 30, and the categories put Wood, then Stone, then Raspberries.
        Assert.Contains("[Show] A: (0, 0) Wood x30, (1, 0) Stone x12, (2, 0) Raspberries x5", World.Play("press H", "show A"));
    }

    [Fact]
    public void SortGroupGathersKindsAcrossTheGroupWithShiftHeld()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2 2 1", $"chest B {x + 1.6f} 2 2 1", "give A Wood 20 0 0", "give A Stone 10 1 0", "give B Wood 30 0 0", "give B Stone 5 1 0", "interact A", "hold LeftShift");
        try
        {
            // With Shift held each kind ends up in one chest: Stone 10 + 5 = 15 in A, Wood 20 + 30
            // = 50 in B.
            string output = World.Play("press H", "show A", "show B");
            Assert.Contains("[Center] Sorted 2 chests", output);
            Assert.Contains("[Show] A: (0, 0) Stone x15", output);
            Assert.Contains("[Show] B: (0, 0) Wood x50", output);
            World.Play("give A Coins 5 1 0", "give B Coins 5 1 0", "give A Copper 5");
            // B is marked in use, so it is skipped and only A is counted as sorted.
            Assert.Contains("[Center] Sorted 1 chests, 1 in use", World.Play("inuse B", "click BetterChests_Sort"));
        }
        finally
        {
            // Releases Shift even after a failure, since the held key would otherwise carry into
            // later tests.
            World.Play("release LeftShift");
        }
    }

    [Fact]
    public void SortDuringASearchGathersEachKindOfTheMatches()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 1.6f} 2", "give A Wood 10", "give A Stone 10", "give B Wood 20", "give B Stone 3", "interact A", "focus", "type wood");

        // Only Wood matches: A's 10 join B's 20 to make 30, while each Stone stack stays where it
        // was.
        string output = World.Play("click BetterChests_Sort", "show A", "show B");
        Assert.Contains("[Show] A: (1, 0) Stone x10", output);
        Assert.Contains("[Show] B: (0, 0) Wood x30, (1, 0) Stone x3", output);
    }
}
