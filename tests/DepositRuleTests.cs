using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static System.FormattableString;

namespace BetterChests.Tests;

// Chest groups, where a dropped item is stored, how much fits, and what restocking takes.
public class DepositRuleTests
{
    // How many of the prefab lie on the ground within 50 m of x.
    private static int OnGround(string prefab, float x)
    {
        var live = (IEnumerable)typeof(EngineLoop).GetField("behaviours", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return live.OfType<ItemDrop>()
            .Where(d => d != null && d.isActiveAndEnabled && d.gameObject.activeInHierarchy && d.m_itemData.m_dropPrefab != null
                && d.m_itemData.m_dropPrefab.name == prefab && Mathf.Abs(d.transform.position.x - x) < 50f)
            .Sum(d => d.m_itemData.m_stack);
    }

    private static string Drop(string prefab, int count, float x, float degrees = 0f) =>
        World.Play($"give player {prefab} {count}", $"player {x} 0 {degrees}", $"drop {prefab} {count}", "wait 4");

    [Fact]
    public void ClusterGapJoinsChestsEdgeToEdgeAndThroughOtherChests()
    {
        float x = World.Enter();
        try
        {
            // 1.5 m wide chests: A-B and B-D are 0.9 m apart edge to edge (2.4 m centre to centre);
            // A and D are 3.3 m apart, so D joins only through B; C is 1.1 m from D.
            World.Play($"chest A {x} 2", Invariant($"chest B {x + 2.4f} 2"), Invariant($"chest D {x + 4.8f} 2"), Invariant($"chest C {x + 7.4f} 2"),
                "give A Wood 1", "give B Wood 2", "give D Wood 4", "give C Wood 8", "give player Wood 1 1 1", "look A");

            Assert.Contains("[Center] Restocked 7 items", World.Play("press R"));

            World.Play("set Auto Deposit.Cluster Gap 1.2");
            Assert.Contains("[Center] Restocked 8 items", World.Play("press R"));
        }
        finally
        {
            World.Play("set Auto Deposit.Cluster Gap 1");
        }
    }

    [Fact]
    public void DropIsStoredOnlyWithinRadiusOfChestBoundsAndInTheThrowDirection()
    {
        // The item lands at z 0.7: 3.9 m from the near edge of a chest at z 5.1 (4.4 m from its
        // centre), 4.1 m from one at z 5.3.
        float x = World.Enter();
        World.Play($"chest N {x} 5.1");
        Assert.Contains("[TopLeft] Stored Stone in N x8", Drop("Stone", 8, x));

        x = World.Enter();
        World.Play($"chest F {x} 5.3");
        string output = Drop("Stone", 8, x);
        Assert.DoesNotContain("Stored", output);
        Assert.Contains("left $item_stone on the ground: no usable chest within range", output);
        Assert.Equal(8, OnGround("Stone", x));

        // A nearer chest behind the player is passed over for the one in front.
        x = World.Enter();
        World.Play($"chest Behind {x} -1.6", $"chest Front {x} 3.2");
        Assert.Contains("[TopLeft] Stored Stone in Front x8", Drop("Stone", 8, x));

        // The throw angle (60 degrees) is measured from the facing to the chest.
        x = World.Enter();
        World.Play($"chest S {x} 2.5");
        Assert.Contains("[TopLeft] Stored Stone in S x8", Drop("Stone", 8, x, 50f));
        output = Drop("Stone", 8, x, 70f);
        Assert.DoesNotContain("Stored", output);
        Assert.Contains("left $item_stone on the ground: no usable chest", output);
    }

    [Fact]
    public void DropGoesToNearestChestHoldingItThenThroughAChestInUse()
    {
        float x = World.Enter();
        // A is nearest but holds no stone; B (1x1) and C hold some, B nearer; U, in use, is
        // the only link between B and C.
        World.Play($"chest A {x} 2", Invariant($"chest B {x + 2.4f} 2 1 1"), Invariant($"chest U {x + 4.8f} 2"), Invariant($"chest C {x + 7.2f} 2"),
            "give B Stone 42", "give U Stone 1", "give C Stone 1", "inuse U");

        Assert.Contains("[TopLeft] Stored Stone in B x8", Drop("Stone", 8, x));
        // B is full now: the stone goes on through U to C, though A is nearer.
        Assert.Contains("[TopLeft] Stored Stone in C x8", Drop("Stone", 8, x));
        Assert.Contains("[Show] U: (0, 0) Stone x1", World.Play("show U"));
        Assert.Contains("[Show] A: \n", World.Play("show A"));
    }

    [Fact]
    public void DropTakesAllIntoAFreeSlotOtherwiseOnlyRoomInMatchingStacks()
    {
        float x = World.Enter();
        // Room for 5 in the stack plus a free slot: all 8 go in.
        World.Play($"chest Free {x} 2 2 1", "give Free Stone 45 0 0");
        Assert.Contains("[TopLeft] Stored Stone in Free x8", Drop("Stone", 8, x));
        Assert.Contains("[Show] Free: (0, 0) Stone x50, (1, 0) Stone x3", World.Play("show Free"));

        // No free slot: 5 go into the stack, 3 stay on the ground.
        x += 20f;
        World.Play($"chest Full {x} 2 1 1", "give Full Stone 45");
        string output = Drop("Stone", 8, x);
        Assert.Contains("[TopLeft] Stored Stone in Full x5", output);
        Assert.Contains("[Show] Full: (0, 0) Stone x50", World.Play("show Full"));
        Assert.Equal(3, OnGround("Stone", x));

        // A knife never stacks: a chest full of one takes no other.
        x += 20f;
        World.Play($"chest Knives {x} 2 1 1", "give Knives KnifeCopper 1");
        output = Drop("KnifeCopper", 1, x);
        Assert.DoesNotContain("Stored", output);
        Assert.Contains("left $item_knife_copper on the ground: the chests near it are full or in use", output);
        Assert.Equal(1, OnGround("KnifeCopper", x));
    }

    [Fact]
    public void RestockTopsUpPartialStacksOfTheSameTypeAcrossChestStacks()
    {
        float x = World.Enter();
        World.Play($"chest R {x} 2", Invariant($"chest U {x + 2f} 2"),
            "give R Stone 10 0 0 2", "give R Stone 15 1 0", "give R Stone 10 2 0", "give R Wood 20 3 0", "give R Copper 5 4 0",
            "give U Stone 10", "inuse U",
            "give player Stone 30 0 1", "give player Wood 50 1 1", "give player Raspberry 5 2 1", "look R");

        // 15 from the first quality 1 stack, which goes, and 5 of the next; the quality 2 stone, the
        // full wood and the chest in use are left alone.
        string output = World.Play("press R");
        Assert.Contains("[Center] Restocked 20 items\nSkipped 1 chests in use", output);
        Assert.Contains("[Show] R: (0, 0) Stone x10 q2, (2, 0) Stone x5, (3, 0) Wood x20, (4, 0) Copper x5\n", World.Play("show R"));
        Assert.Contains("[Show] player: (0, 1) Stone x50, (1, 1) Wood x50, (2, 1) Raspberries x5\n", World.Play("show player"));
        Assert.Contains("[Show] U: (0, 0) Stone x10\n", World.Play("show U"));
    }
}
