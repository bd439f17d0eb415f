using System.Collections.Generic;
using BetterChests.Core;
using UnityEngine;
using Xunit;
using static System.FormattableString;

namespace BetterChests.Tests;

// Storing through the search, upgrade material colours, key modifiers and chest requests.
public class SearchRuleTests
{
    private static Container ChestAt(string name, float x) =>
        ChestClusters.AllChests().Find(c => c.Container.m_name == name && c.Container.transform.position.x == x).Container;

    [Fact]
    public void SearchStoreTopsUpStacksFirstThenChestsHoldingTheKindAndTheOpenChestLast()
    {
        float x = World.Enter();
        // One group: A (open) and C have wood stacks with room, B has none.
        World.Play($"chest A {x} 2", Invariant($"chest B {x + 2.4f} 2"), Invariant($"chest C {x + 4.8f} 2"),
            "give A Wood 45", "give B Stone 10", "give C Wood 40",
            "give player Wood 30 1 1", "give player Raspberry 10 2 1",
            "interact A", "focus", "type wood", "slot player 1 1 move");

        // 5 and 10 top up A and C, the other 15 go to C, which holds wood.
        Assert.Contains("[Show] A: (0, 0) Wood x50\n", World.Play("show A"));
        Assert.Contains("[Show] B: (0, 0) Stone x10\n", World.Play("show B"));
        Assert.Contains("[Show] C: (0, 0) Wood x50, (1, 0) Wood x15\n", World.Play("show C"));

        // No chest holds raspberries: they go into the open chest.
        World.Play("slot player 2 1 move");
        Assert.Contains("[Show] A: (0, 0) Wood x50, (1, 0) Raspberries x10\n", World.Play("show A"));
        Assert.Contains("[Show] B: (0, 0) Stone x10\n", World.Play("show B"));
        Assert.Contains("[Show] player: \n", World.Play("show player"));
    }

    [Fact]
    public void DraggedPartOfAStackStoresOnlyThatAmountAndWhatDoesNotFitGoesBack()
    {
        float x = World.Enter();
        World.Play($"chest A {x} 2 1 1", "give A Wood 30", "give player Wood 30 1 1", "interact A", "focus", "type wood");

        // Half of 30 is split off: all 15 fit.
        Assert.Contains("[Panel] dragging 15 Wood", World.Play("slot player 1 1 split", "click OK", "show panel"));
        World.Play("slot chest 0 0");
        Assert.Contains("[Show] A: (0, 0) Wood x45\n", World.Play("show A"));
        Assert.Contains("[Show] player: (1, 1) Wood x15\n", World.Play("show player"));

        // Half of 15 is 8, and only 5 fit: 3 come back.
        World.Play("slot player 1 1 split", "click OK", "slot chest 0 0");
        Assert.Contains("[Show] A: (0, 0) Wood x50\n", World.Play("show A"));
        Assert.Contains("[Show] player: (1, 1) Wood x10\n", World.Play("show player"));
    }

    [Fact]
    public void UpgradeMaterialColoursShowEnoughCarriedMadeUpByChestsOrShort()
    {
        // The next level takes Wood 1 and Copper 2.
        float x = World.Enter();
        World.Play($"chest M {x} 2", "give M Copper 1",
            "give player KnifeCopper 1 0 1", "give player Wood 1 1 1", "give player Copper 1 2 1", "interact M");
        string tooltip = World.Play("hover player 0 1");
        Assert.Contains("<color=#8CE08C>Wood: 1 (carried 1, in chests 0)</color>", tooltip);
        Assert.Contains("<color=#FFB75E>Copper: 2 (carried 1, in chests 1)</color>", tooltip);
    }

    [Fact]
    public void ChestRequestsAnswerTheOpenChestAtOnceShareOneRequestAndRefuseAfterFiveSeconds()
    {
        float x = World.Enter();
        // The open chest, owned here, is granted before any frame runs; once another player
        // owns it, it has to be asked.
        World.Play($"chest P {x} 2", "interact P");
        Container open = ChestAt("P", x);
        var answers = new List<bool>();
        ChestRequests.Request(open, answers.Add);
        Assert.Equal(new[] { true }, answers);
        World.Play("inuse P");
        answers.Clear();
        ChestRequests.Request(open, answers.Add);
        Assert.Empty(answers);
        World.Play("wait 0.1", "close");
        Assert.Equal(new[] { true }, answers);

        // A chest whose owner never answers: both callers wait on one request, then are refused.
        Container silent = GameWorld.AddChest("Q", new Vector3(x + 10f, 0f, 2f), 5, 2, "piece_chest_wood");
        int asked = 0;
        silent.m_nview.Register<long>("RPC_RequestOpen", (sender, player) => asked++);
        answers.Clear();
        ChestRequests.Request(silent, answers.Add);
        ChestRequests.Request(silent, answers.Add);
        World.Play("wait 4.5");
        Assert.Equal(1, asked);
        Assert.Empty(answers);
        World.Play("wait 1");
        Assert.Equal(new[] { false, false }, answers);

        // Answered, the one request grants both callers, and opens no panel.
        silent.m_nview.Register<long>("RPC_RequestOpen", (sender, player) =>
        {
            asked++;
            silent.m_nview.InvokeRPC("RPC_OpenResponse", true);
        });
        answers.Clear();
        ChestRequests.Request(silent, answers.Add);
        ChestRequests.Request(silent, answers.Add);
        string output = World.Play("wait 0.1", "show panel");
        Assert.Equal(2, asked);
        Assert.Equal(new[] { true, true }, answers);
        Assert.Contains("[Panel] closed", output);
    }
}
