/*
 * Tests the hints shown while a chest is open. Chests placed 1.6 apart near World.Enter's area
 * form one group. Each test then reads the panel, the hover tooltips and the list of glowing
 * chests.
 */
using Xunit;

namespace BetterChests.Tests;

public class HintTests
{
    [Fact]
    public void DuplicatesInTheGroupGetAFrameATooltipLineAndAGlow()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 1.6f} 2", $"chest C {x + 3.2f} 2", "give A Wood 5", "give A Stone 5", "give B Wood 7", "give C Wood 1", "give player Wood 1 1 1", "interact A");

        string panel = World.Play("show panel");
        Assert.Contains("[Panel] chest slot (0, 0): BetterChests_DuplicateFrame", panel);
        // Stone is only in A, so its slot gets no duplicate frame.
        Assert.DoesNotContain("chest slot (1, 0)", panel);
        // The Wood elsewhere in the group is B's 7 plus C's 1, giving 8.
        Assert.Contains("Also in 2 other chests of this group: 8", World.Play("hover chest 0 0"));
        string glow = World.Play("show glow");
        Assert.Contains("[Glow] B", glow);
        Assert.Contains("[Glow] C", glow);
        Assert.DoesNotContain("[Glow] A", glow);
        // The player's Wood tooltip counts all three chests: 5 + 7 + 1 = 13.
        Assert.Contains("In 3 nearby chests: 13", World.Play("hover player 1 1"));
    }

    [Fact]
    public void UpgradableItemListsItsNextLevelsMaterialsAndTheChestsToVisitGlow()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 1.6f} 2", "give A Copper 1", "give B Wood 3", "give player KnifeCopper 1 1 1 2", "give player Wood 2 2 1", "give A KnifeCopper 1 1 0 2", "interact A");

        string tooltip = World.Play("hover player 1 1");
        // The quality 2 knife's next level is 3. The 2 Wood carried cover the 1 needed. Copper is
        // short, with 0 carried and 1 in A, so A, which holds copper, glows while B does not.
        Assert.Contains("<color=#FFB75E>Level 3 at Forge level 3 takes:</color>", tooltip);
        Assert.Contains("<color=#8CE08C>Wood: 1 (carried 2, in chests 3)</color>", tooltip);
        Assert.Contains("<color=#FF8060>Copper: 2 (carried 0, in chests 1)</color>", tooltip);
        string glow = World.Play("show glow");
        Assert.Contains("[Glow] A", glow);
        Assert.DoesNotContain("[Glow] B", glow);
        Assert.Contains("Copper: 2 (carried 0, in chests 1)", World.Play("hover chest 1 0"));
    }
}
