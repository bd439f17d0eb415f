/*
 * Checks deposit-all and the keep mark in the chest panel, and the delayed storing of a dropped
 * item. Hotbar, equipped, quest and Alt-marked items must stay with the player; a dropped item is
 * stored only after the wait, in the group's chest that already holds that item.
 */
using Xunit;

namespace BetterChests.Tests;

public class DepositTests
{
    [Fact]
    public void DepositAllLeavesHotbarEquippedMarkedAndQuestItems()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give A Coins 1 4 1", "give player Raspberry 5 0 0", "give player Wood 20 1 1", "give player Coins 9 2 1",
            "give player CryptKey 1 3 1", "give player AxeStone 1 4 1", "equip AxeStone", "interact A", "hold LeftAlt", "rclick player 2 1", "release LeftAlt");

        // Only the wood moves: the raspberries in the hotbar row, the coins marked by the Alt
        // right-click, the quest key and the equipped axe all stay.
        string output = World.Play("click BetterChests_DepositAll", "show A", "show player");
        Assert.Contains("[Show] A: (0, 0) Wood x20", output);
        Assert.Contains("[Show] player: (0, 0) Raspberries x5, (2, 1) Coins x9, (3, 1) Swamp key x1, (4, 1) Stone axe x1 (equipped)", output);
        // G places the wood on A's stack but not the marked coins on A's coins.
        Assert.Contains("[Show] A: (0, 0) Wood x25, (4, 1) Coins x1\n", World.Play("give player Wood 5 1 1", "press G", "show A"));
    }

    [Fact]
    public void KeepItemMarksAndUnmarksWithAGoldFrameWithEitherAltHeld()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give player Raspberry 5 0 0", "give player Wood 20 1 1", "interact A");
        try
        {
            // A right-click without Alt leaves no mark; with Left Alt it sets the frame, and with
            // Right Alt it takes the frame off again.
            Assert.DoesNotContain("BetterChests_KeepFrame", World.Play("rclick player 1 1", "show panel"));
            Assert.Contains("[Panel] player slot (1, 1): BetterChests_KeepFrame", World.Play("hold LeftAlt", "rclick player 1 1", "release LeftAlt", "show panel"));
            Assert.DoesNotContain("BetterChests_KeepFrame", World.Play("hold RightAlt", "rclick player 1 1", "show panel"));
            Assert.Contains("[Center] Hotbar and equipped items are always kept", World.Play("rclick player 0 0"));
        }
        finally
        {
            World.Play("release LeftAlt", "release RightAlt");
        }
    }

    [Fact]
    public void DroppedItemIsStoredAfterTheDelayInTheGroupsChestHoldingIt()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 1.6f} 2", "give B Stone 5", "give player Stone 30 1 1");

        // After wait 1 nothing is stored; after wait 3 more, the 10 stone go to B, the chest that
        // already holds stone.
        Assert.DoesNotContain("Stored", World.Play("drop Stone 10", "wait 1"));
        Assert.Contains("[TopLeft] Stored Stone in B x10", World.Play("wait 3"));
        Assert.Contains("[Show] B: (0, 0) Stone x15", World.Play("show B"));
    }
}
