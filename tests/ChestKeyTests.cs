/*
 * Drives a simulated world through World.Play text commands and checks the chest keys on the
 * looked-at chest: take all, deposit all, restock and sort, their hover hints, refusal while the
 * chest is in use, and no extra opening when a key shares the game's Use button. Each test starts
 * at a fresh x from World.Enter, and tests that change a setting put it back in a finally block.
 */
using BetterChests.Core;
using Xunit;

namespace BetterChests.Tests;

public class ChestKeyTests
{
    [Fact]
    public void LookedAtChestGivesItsItemsOnceAccessIsGrantedAndRefusesWhileInUse()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 10} 2", "give A Wood 20", "give A Stone 5", "give B Wood 7", "look A");

        // T takes A's 20 wood and 5 stone; B, 10 m away, keeps its 7 wood, as the last show of B
        // confirms.
        Assert.Contains("[Center] Took 25 items from A", World.Play("press T"));
        Assert.Contains("[Show] player: (0, 0) Wood x20, (1, 0) Stone x5", World.Play("show player"));
        // F puts the player's coins into A's first slot, A having been emptied by T.
        Assert.Contains("[Show] A: (0, 0) Coins x5", World.Play("give player Coins 5 2 1", "press F", "show A"));
        // inuse marks B as open by another player, so T on B brings the refusal and moves nothing.
        string refused = World.Play("inuse B", "look B", "press T", "show B");
        Assert.Contains("[Center] It's in use", refused);
        Assert.Contains("[Show] B: (0, 0) Wood x7", refused);
    }

    [Fact]
    public void InteractingWhileARequestWaitsStillOpensThePanel()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2");
        bool? answer = null;
        Container chest = ChestClusters.AllChests().Find(c => c.Container.transform.position.x == x).Container;
        // This request is still waiting for its answer when the player interacts with the same
        // chest.
        ChestRequests.Request(chest, granted => answer = granted);

        Assert.Contains("[Panel] A", World.Play("interact A", "show panel"));
        Assert.True(answer);
    }

    [Fact]
    public void HoverTextListsTheChestKeysAsTheyAreBound()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2");
        try
        {
            string hover = World.Play("set Keybinds.Sort Modifier Ctrl", "look A");
            Assert.Contains("[<color=yellow><b>R</b></color>] Restock  [<color=yellow><b>T</b></color>] Take all", hover);
            Assert.Contains("[<color=yellow><b>F</b></color>] Deposit all  [<color=yellow><b>G</b></color>] Place stacks", hover);
            // With Ctrl as the Sort modifier the hint reads Ctrl + H, and Sort group puts Shift in
            // front of that.
            Assert.Contains("[<color=yellow><b>Ctrl + H</b></color>] Sort  [<color=yellow><b>Shift + Ctrl + H</b></color>] Sort group", hover);
            Assert.DoesNotContain("Restock", World.Play("set Chest Keys.Hover Hints false", "look none", "look A"));
        }
        finally
        {
            World.Play("set Keybinds.Sort Modifier None", "set Chest Keys.Hover Hints true");
        }
    }

    [Fact]
    public void RestockTopsUpCarriedStacksFromTheGroupAndReports()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 1.6f} 2", "give B Wood 30", "give player Wood 50 1 1", "look A");

        Assert.Contains("[Center] Your stacks are already full", World.Play("press R"));
        Assert.Contains("[Center] Nothing to restock", World.Play("give player Stone 20 2 1", "press R"));
        // Stone needs 30 to reach 50: B is skipped as in use, so all 30 come from A's 40, leaving
        // the 10 shown below.
        Assert.Contains("[Center] Restocked 30 items\nSkipped 1 chests in use", World.Play("give A Stone 40", "inuse B", "press R"));
        Assert.Contains("[Show] player: (1, 1) Wood x50, (2, 1) Stone x50", World.Play("show player"));
        Assert.Contains("[Show] A: (0, 0) Stone x10", World.Play("show A"));
    }

    [Fact]
    public void ComboKeysActWithTheirModifierAndSkipTheDebugKeys()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give A Stone 5 2 0", "give A Wood 5 0 0", "look A", "debug on");
        try
        {
            // With Ctrl as the modifier, a bare H is only the game's debug key: A stays unsorted,
            // with the stone still at (2, 0).
            string plain = World.Play("set Keybinds.Sort Modifier Ctrl", "press H", "show A");
            Assert.Contains("[TopLeft] Debug key H", plain);
            Assert.Contains("[Show] A: (0, 0) Wood x5, (2, 0) Stone x5", plain);
            // Either Control key with H sorts, moving the stone to (1, 0), and the debug key stays
            // silent.
            string combo = World.Play("press LeftControl H", "show A");
            Assert.DoesNotContain("Debug key", combo);
            Assert.Contains("[Show] A: (0, 0) Wood x5, (1, 0) Stone x5", combo);
            Assert.Contains("[Center] Sorted A", World.Play("press RightControl H"));
            Assert.Contains("[TopLeft] Debug key H", World.Play("press H"));
        }
        finally
        {
            World.Play("debug off", "set Keybinds.Sort Modifier None");
        }
    }

    [Fact]
    public void ChestKeyOnTheGamesUseKeyDoesNotAlsoOpenTheChest()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give A Wood 5", "look A");
        try
        {
            // With Take All on E, pressing E takes the wood and leaves the panel closed.
            string output = World.Play("set Keybinds.Take All E", "press E", "show panel");
            Assert.Contains("[Center] Took 5 items from A", output);
            Assert.Contains("[Panel] closed", output);
        }
        finally
        {
            World.Play("set Keybinds.Take All T");
        }
    }
}
