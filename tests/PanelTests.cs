/*
 * Tests what the mod adds to the chest panel: its button row, search box, hotkeys, split-dialog
 * controls and key-hint bar. Each test drives the example session with World.Play and matches the
 * printed lines. Chest commands give name, x, z and optionally width, height and piece. Hotkeys
 * are checked against a focused search box and an open split dialog.
 */
using Xunit;

namespace BetterChests.Tests;

public class PanelTests
{
    [Fact]
    public void OpenChestShowsFiveButtonsInOneRowTheSearchBoxAndItsColumns()
    {
        float x = World.Enter();
        // A is 5 by 2, so 10 slots. The wardrobe is 8 by 4, 32 slots, but its grid is laid out in
        // 10 columns.
        string output = World.Play($"chest A {x} 2 5 2", $"chest W {x - 4} 2 8 4 piece_chest_warderobe", "interact A", "show panel", "close", "interact W", "show panel");

        Assert.Contains("[Panel] row BetterChests_ButtonRow: Restock | Take all | Deposit all | Place stacks | Sort", output);
        Assert.Contains("[Panel] search box: in BetterChests_TitleRow", output);
        Assert.Contains("[Panel] grid: 5 columns, 10 slots", output);
        Assert.Contains("[Panel] grid: 10 columns, 32 slots", output);
    }

    [Fact]
    public void PanelHotkeysActOnTheOpenChestButNotWhileTypingOrSplitting()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give A Wood 20", "give A Stone 5", "give player Coins 10 2 1", "interact A");

        // While the search box has focus, T does not take anything, so A keeps both stacks.
        Assert.Contains("[Show] A: (0, 0) Wood x20, (1, 0) Stone x5", World.Play("focus", "press T", "type", "show A"));
        // Splitting the player's Coins opens a split dialog. While it is open T is ignored, and
        // the next line shows A unchanged.
        Assert.Contains("split dialog", World.Play("slot player 2 1 split", "press T", "show panel"));
        Assert.Contains("[Show] A: (0, 0) Wood x20, (1, 0) Stone x5", World.Play("show A"));
        // Once Cancel closes the dialog, T takes everything, leaving A empty.
        Assert.Contains("[Show] A: \n", World.Play("click Cancel", "press T", "show A"));
        // F then deposits the player's 10 Coins into A's first slot.
        Assert.Contains("[Show] A: (0, 0) Coins x10", World.Play("press F", "show A"));
    }

    [Fact]
    public void SplitControlsStepTheAmountThatOkTakes()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "give player Wood 20 1 1", "interact A", "slot player 1 1 split");

        // The dialog starts at half of the 20-stack.
        Assert.Contains("split dialog: 10/20", World.Play("show panel"));
        // The plus button and RightArrow each add 1, taking 10 to 12.
        Assert.Contains("split dialog: 12/20", World.Play("click BetterChests_SplitPlus", "press RightArrow", "show panel"));
        // LeftArrow takes 1 away, giving 11.
        Assert.Contains("split dialog: 11/20", World.Play("press LeftArrow", "show panel"));
        // OK puts the 11 on the cursor, and clicking chest slot (0, 0) drops exactly that amount
        // into A.
        Assert.Contains("[Show] A: (0, 0) Wood x11", World.Play("click OK", "slot chest 0 0", "show A"));
        // A 2-stack splits at 1, where minus is absent. One plus reaches 2, where plus is absent,
        // so the first and last clicks both report no button.
        string ends = World.Play("give player Stone 2 2 1", "slot player 2 1 split", "click BetterChests_SplitMinus", "click BetterChests_SplitPlus", "click BetterChests_SplitPlus");
        Assert.Contains("no button BetterChests_SplitMinus", ends);
        Assert.Contains("no button BetterChests_SplitPlus", ends);
    }

    [Fact]
    public void KeyHintBarListsTheChestKeysWhileAChestIsOpen()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", "interact A");
        try
        {
            // The rebinding to Y shows up in the bar straight away.
            string hints = World.Play("set Keybinds.Restock Y", "show hints");
            Assert.Contains("[<color=yellow><b>Y</b></color>] Restock  [<color=yellow><b>T</b></color>] Take all", hints);
            Assert.Contains("[<color=yellow><b>Shift + H</b></color>] Sort group", hints);
            World.Play("close");
            // The inventory is shown again with no chest, so after the short wait the bar lists no
            // chest keys.
            InventoryGui.instance.Show(null);
            Assert.DoesNotContain("Restock", World.Play("wait 0.1", "show hints"));
        }
        finally
        {
            // Restores the R binding even when an assertion fails, because every test shares the
            // one World and its settings.
            World.Play("set Keybinds.Restock R");
        }
    }

    [Fact]
    public void SearchFindsTheGroupsItemsAndItsActionsWorkOnThem()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2", $"chest B {x + 1.6f} 2", "give A Wood 20", "give A Stone 3", "give B Wood 15", "give B Stone 10",
            "give B Raspberry 5", "give player Stone 50 2 1", "give player Wood 4 3 1", "interact A", "focus", "type wo");

        string panel = World.Play("show panel");
        // Only Wood matches "wo", so the panel shows 20 from A and 15 from B. No duplicate frames
        // are drawn during a search.
        Assert.Contains("[Panel] shows: (0, 0) Wood x20, (1, 0) Wood x15", panel);
        Assert.DoesNotContain("DuplicateFrame", panel);
        // Clicking the second match moves B's 15 Wood onto the player's 4, giving 19.
        Assert.Contains("[Show] player: (2, 1) Stone x50, (3, 1) Wood x19", World.Play("slot chest 1 0", "show player"));
        // Shift-click stores in the group: existing stacks are topped up first.
        Assert.Contains("[Show] B: (1, 0) Stone x50, (2, 0) Raspberries x5", World.Play("type sto", "slot player 2 1 move", "show B"));
        // Right-clicking the only match uses a raspberry from B.
        Assert.Contains("[Center] Consumed Raspberries", World.Play("type rasp", "rclick chest 0 0"));
        // Take all moves only the matches: A's 20 Wood join the player's 19, giving 39.
        Assert.Contains("[Show] player: (3, 1) Wood x39", World.Play("type wood", "click TakeAll", "show player"));
        World.Play("give player Stone 20 4 1", "type stone", "click StackAll");
        // Earlier, storing 50 Stone topped B's 10 up to 50 and put the other 10 on A's 3, making
        // 13. The 20 placed now bring A to 33.
        Assert.Contains("[Show] A: (1, 0) Stone x33", World.Play("show A"));
        // Deposit all empties the player.
        Assert.Contains("[Show] player: \n", World.Play("click BetterChests_DepositAll", "show player"));
        // Reopening the chest starts with empty search text.
        Assert.Contains("search box: in BetterChests_TitleRow \"\"", World.Play("close", "interact A", "show panel"));
    }
}
