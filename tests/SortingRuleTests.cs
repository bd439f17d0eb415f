/*
 * Checks item sort keys and group sorting. ItemCategories.KeyOf turns an item's prefab and shared
 * data into a SortKey. Its ToString shows group, sub, tier, family, slot and value, and CompareTo
 * orders keys by those fields in that order. ItemTiers is rebuilt from the object database,
 * vegetation drops and recipes, and the test that extends those lists removes its additions in a
 * finally block. Group and container sorts run both through the example session and directly on
 * Container inventories.
 */
using System.Collections.Generic;
using System.Linq;
using BetterChests.Sorting;
using UnityEngine;
using Xunit;
using Data = ItemDrop.ItemData;
using Shared = ItemDrop.ItemData.SharedData;
using T = ItemDrop.ItemData.ItemType;
using S = Skills.SkillType;

namespace BetterChests.Tests;

public class SortingRuleTests
{
    /// <summary>
    /// Reading StartLog runs World's static constructor, so the plugin and game objects exist
    /// before any test here builds items or reads ObjectDB.
    /// </summary>
    static SortingRuleTests() => _ = World.StartLog;

    /// <summary>
    /// Builds a bare ItemData. A null prefab leaves m_dropPrefab null, which KeyOf files as
    /// unlisted, as the OtherMaterials sub 1 case shows.
    /// </summary>
    static Data Item(string prefab, Shared shared, int stack = 1, int quality = 1, int worldLevel = 0) =>
        new Data { m_shared = shared, m_dropPrefab = prefab == null ? null : new GameObject(prefab), m_stack = stack, m_quality = quality, m_worldLevel = worldLevel };

    static ItemCategories.SortKey KeyOf(string prefab, Shared shared) => ItemCategories.KeyOf(Item(prefab, shared));
    static string Key(string prefab, Shared shared) => KeyOf(prefab, shared).ToString();
    static Shared Food(float health, float stamina, float eitr = 0) =>
        new Shared { m_itemType = T.Consumable, m_food = health, m_foodStamina = stamina, m_foodEitr = eitr };
    static Shared Sh(T type, S skill = S.None, string name = "", string set = "") =>
        new Shared { m_itemType = type, m_skillType = skill, m_name = name, m_setName = set };
    /// <summary>
    /// U is the tail of a key with unknown tier and zero slot and value. F is the tail for tier 0,
    /// waiting for its value. A is the head of an armour key, waiting for its tier.
    /// </summary>
    const string U = " tier ?  slot 0 value 0", F = " tier 0  slot 0 value ", A = "Armour sub 0 tier ";

    [Fact]
    public void ListedPrefabsLeadTheirCategoryInListOrderButGearIgnoresTheList()
    {
        var material = Sh(T.Material);
        var (wood, bark, ygg) = (KeyOf("Wood", material), KeyOf("ElderBark", material), KeyOf("YggdrasilWood", material));
        var drift = KeyOf("DriftWood", material); // unlisted, by the keyword "wood"
        // The three listed woods keep their list order, and unlisted DriftWood follows them.
        Assert.True(wood.CompareTo(bark) < 0 && bark.CompareTo(ygg) < 0 && ygg.CompareTo(drift) < 0);
        // Listed prefabs get sub 0 and their list position as slot, so YggdrasilWood is slot 2.
        Assert.Equal("Wood sub 0 tier 0  slot 2 value 0", ygg.ToString());
        Assert.Equal("Wood sub 1" + U, drift.ToString());
        // With no prefab, a material falls to OtherMaterials sub 1.
        Assert.Equal("OtherMaterials sub 1" + U, Key(null, material));
        // A sword whose prefab is Wood still sorts as a weapon: gear does not use the material
        // list.
        Assert.Equal("Weapons sub 0" + U, Key("Wood", Sh(T.OneHandedWeapon, S.Swords)));
    }

    [Fact]
    public void WeaponsSortByClassThenHandsWithPickaxesAndWoodcuttingAsFirstTools()
    {
        // Knives are sub 3 even when two-handed.
        Assert.Equal("Weapons sub 3" + U, Key(null, Sh(T.TwoHandedWeapon, S.Knives)));
        // Crossbows fall to sub 18, after the listed classes.
        Assert.Equal("Weapons sub 18" + U, Key(null, Sh(T.Bow, S.Crossbows))); // unlisted class last
        // Woodcutting and pickaxe weapons count as tools at sub 0 whatever their hands, and a
        // torch follows at sub 1.
        Assert.Equal("Tools sub 0" + U, Key(null, Sh(T.OneHandedWeapon, S.WoodCutting)));
        Assert.Equal("Tools sub 0" + U, Key(null, Sh(T.TwoHandedWeapon, S.Pickaxes)));
        Assert.Equal("Tools sub 1" + U, Key(null, Sh(T.Torch)));
    }

    [Fact]
    public void FoodGroupsByHealthBalancedStaminaOrEitrAndItsLeadingStat()
    {
        // Health 50 leads stamina 40 by more than 10%, so the food is sub 0 with value 50.
        Assert.Equal("Food sub 0" + F + 50, Key(null, Food(50, 40)));
        // Stamina 45 is within 10% of 50, which makes the food balanced, sub 1.
        Assert.Equal("Food sub 1" + F + 50, Key(null, Food(50, 45))); // within 10%
        // Stamina leads, so the food is sub 2 with value 40.
        Assert.Equal("Food sub 2" + F + 40, Key(null, Food(20, 40)));
        // Eitr 40 is the highest stat, giving sub 3.
        Assert.Equal("Food sub 3" + F + 40, Key(null, Food(30, 20, 40)));
        Assert.Equal("Food sub 0" + F + 40, Key(null, Food(40, 20, 40))); // eitr must be higher
    }

    [Fact]
    public void UpgradeKitsSortByTheirTierNumberWithWeaponKitsAfterAll()
    {
        // The kit tier is read from the name, and 2 sorts before 10 numerically. A weapon kit
        // sorts after both.
        var tier2 = KeyOf(null, Sh(T.Utility, name: "$item_upgrader_tier2"));
        var tier10 = KeyOf(null, Sh(T.Material, name: "$item_upgrader_tier10"));
        var weapon1 = KeyOf(null, Sh(T.Material, name: "$item_upgrader_tier1_$item_upgrader_weapon"));
        Assert.Equal("UpgradeKits sub 0 tier 2  slot 0 value 0", tier2.ToString());
        Assert.True(tier2.CompareTo(tier10) < 0 && tier10.CompareTo(weapon1) < 0);
    }

    [Fact]
    public void ArmourGroupsBySetNameOrByItsNameWithoutSlotWordsThenBySlot()
    {
        // The slot word helmet is dropped and the remaining words appear as "leather troll".
        // Helmets take slot 0.
        Assert.Equal(A + "? leather troll slot 0 value 0", Key(null, Sh(T.Helmet, name: "$item_helmet_troll_leather")));
        // A set name replaces the name-derived family, and legs take slot 2.
        Assert.Equal(A + "? trollset slot 2 value 0", Key(null, Sh(T.Legs, name: "$item_legs_leather", set: "trollset")));
    }

    [Fact]
    public void SortKeyComparesGroupSubTierFamilySlotAndValueInThatOrder()
    {
        // Each pair differs at an earlier field in the low key, so that field alone must decide
        // the order both ways.
        ItemCategories.SortKey K(int g, int s, int t, string f, int sl, float v) => new(g, s, t, f, sl, v);
        var pairs = new[]
        {
            (K(0, 9, 9, "z", 9, 9), K(1, 0, 0, "a", 0, 0)),
            (K(0, 0, 9, "z", 9, 9), K(0, 1, 0, "a", 0, 0)),
            (K(0, 0, 0, "z", 9, 9), K(0, 0, 1, "a", 0, 0)),
            (K(0, 0, 0, "B", 9, 9), K(0, 0, 0, "a", 0, 0)), // ordinal: upper case first
            (K(0, 0, 0, "", 0, 9), K(0, 0, 0, "", 1, 0)),
            (K(0, 0, 0, null, 0, 1), K(0, 0, 0, "", 0, 2)),
        };
        foreach (var (low, high) in pairs)
            Assert.True(low.CompareTo(high) < 0 && high.CompareTo(low) > 0, low + " < " + high);
        // A null family compares equal to an empty one.
        Assert.Equal(0, K(0, 0, 0, null, 0, 0).CompareTo(K(0, 0, 0, "", 0, 0))); // null family is ""
    }

    static GameObject NewItem(string name, T type)
    {
        // The object is inactive while it is set up. Its shared name is $item_ plus the lowercased
        // object name.
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ItemDrop>().m_itemData.m_shared = Sh(type, name: "$item_" + name.ToLowerInvariant());
        return go;
    }

    /// <summary>
    /// Builds a recipe for item at the given station, taking one requirement for each ingredient.
    /// </summary>
    static Recipe Recipe(GameObject item, CraftingStation at, params GameObject[] from) => new Recipe
    {
        m_item = item.GetComponent<ItemDrop>(), m_craftingStation = at,
        m_resources = from.Select(f => new Piece.Requirement { m_resItem = f.GetComponent<ItemDrop>() }).ToArray(),
    };

    [Fact]
    public void TiersComeFromSourcesConversionsRecipesAndStationsLowestRouteWinning()
    {
        var db = ObjectDB.instance;
        // First rebuild on the untouched database: the four copper-line items are tier 2, Wood's
        // tier is unknown, and a null name gives int.MaxValue.
        ItemTiers.Rebuild();
        Assert.Equal(new[] { 2, 2, 2, 2, ItemTiers.Unknown, int.MaxValue },
            new[] { "Stone", "CopperOre", "Copper", "KnifeCopper", "Wood", null }.Select(ItemTiers.Of));

        GameObject wood = db.GetItemPrefab("Wood"), copper = db.GetItemPrefab("Copper");
        var forge = ZNetScene.instance.m_prefabs.Find(p => p.name == "forge").GetComponent<CraftingStation>();
        var bush = new GameObject("TestBush");
        bush.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood });
        // A bush that drops Wood in Swamp and Meadows gives Wood its source tier of 1.
        var source = new ZoneSystem.ZoneVegetation { m_prefab = bush, m_biome = Heightmap.Biome.Swamp | Heightmap.Biome.Meadows };
        GameObject stick = NewItem("TestStick", T.Material), plank = NewItem("TestPlank", T.Material),
            helmet = NewItem("Helmet_TestSet", T.Helmet), legs = NewItem("Legs_TestSet", T.Legs);
        var items = new[] { stick, plank, helmet, legs };
        // Wood gets tier 1 from a source; TestStick has a cheap and a dear route. Copper's tier comes
        // from a conversion listed after the recipes, and still raises Legs_TestSet above wood's.
        var recipes = new[] { Recipe(stick, null, wood), Recipe(stick, null, copper), Recipe(plank, forge, wood), Recipe(helmet, null, wood), Recipe(legs, null, wood, copper) };
        try
        {
            ZoneSystem.instance.m_vegetation.Add(source);
            db.m_items.AddRange(items);
            db.m_recipes.AddRange(recipes);
            // Rebuild after the test items and recipes are added, so they take part in tier
            // calculation.
            ItemTiers.Rebuild();
            // TestStick keeps its cheaper Wood route, tier 1. TestPlank needs the forge and gets
            // 2. Legs_TestSet uses Copper and gets 2.
            Assert.Equal(new[] { 1, 1, 2, 2 }, new[] { "Wood", "TestStick", "TestPlank", "Legs_TestSet" }.Select(ItemTiers.Of));
            // The testset family takes tier 1, the helmet's, not the legs' 2.
            Assert.Equal(1, ItemTiers.OfArmourFamily("testset"));
            // The key takes the family tier 1 and "testset" from the name once the slot word legs
            // is removed.
            Assert.Equal(A + "1 testset slot 2 value 0", Key("Legs_TestSet", Sh(T.Legs, name: "$item_legs_testset")));
        }
        finally
        {
            // Removes everything added and rebuilds, so later tests see the original tiers.
            ZoneSystem.instance.m_vegetation.Remove(source);
            db.m_items.RemoveAll(items.Contains);
            db.m_recipes.RemoveAll(recipes.Contains);
            ItemTiers.Rebuild();
        }
    }

    /// <summary>
    /// A chest named X, w by h, at x on the z = 2 line.
    /// </summary>
    static Container Chest(float x, int w, int h) => GameWorld.AddChest("X", new Vector3(x, 0, 2), w, h, "piece_chest_wood");

    // Chests A, B (, C) of 3 slots side by side; gives, opens A and sorts its group.
    static string SortGroup(int chests, params string[] gives)
    {
        // Builds chests A, B and C in order, 1.6 apart, each 3 slots in one row.
        float x = World.Enter();
        var lines = new List<string>();
        for (int i = 0; i < chests; i++)
            lines.Add($"chest {(char)('A' + i)} {x + 1.6f * i} 2 3 1");
        lines.AddRange(gives);
        // Shift is held for the sort button and released before the chests are shown.
        lines.AddRange(new[] { "interact A", "hold LeftShift", "click BetterChests_Sort", "release LeftShift", "show A", "show B", "show C", "close" });
        // Keeps only the first "chests" Show lines, so the unused C line is dropped in two-chest
        // runs, and removes carriage returns before comparing.
        return string.Join("\n", World.Play(lines.ToArray()).Split('\n').Where(l => l.StartsWith("[Show]")).Take(chests)).Replace("\r", "");
    }

    [Fact]
    public void GroupSortGivesAFillingKindTheChestHoldingMostOfItAndLeftoversAChestEach()
    {
        // C holds two of the three axes, so it takes that filling kind. B takes its Wood. The
        // leftover Stone gets the remaining chest, A.
        Assert.Equal("[Show] A: (0, 0) Stone x5\n[Show] B: (0, 0) Wood x10\n" +
                     "[Show] C: (0, 0) Stone axe x1, (1, 0) Stone axe x1, (2, 0) Stone axe x1",
            SortGroup(3, "give A AxeStone 1 0 0", "give C AxeStone 1 0 0", "give C AxeStone 1 1 0", "give B Wood 10 0 0", "give C Stone 5 2 0"));
    }

    [Fact]
    public void GroupSortPacksWholeKindsWhenTheyOutnumberChestsAndSplitsOnlyWhenPackingFails()
    {
        string[] gives = { "give A Wood 50 0 0", "give A Stone 10 1 0", "give A Copper 5 2 0", "give B Stone 50 0 0", "give B Wood 10 1 0" };
        // With three kinds in two chests, whole kinds are packed: Stone 60 and Copper 5 use A's
        // three slots, Wood 60 uses two of B's.
        Assert.Equal("[Show] A: (0, 0) Stone x50, (1, 0) Stone x10, (2, 0) Copper x5\n[Show] B: (0, 0) Wood x50, (1, 0) Wood x10",
            SortGroup(2, gives));
        // Copper 30 makes six stacks in six slots. No set of whole kinds fills a 3-slot chest, so
        // Stone is split between A and B.
        Assert.Equal("[Show] A: (0, 0) Stone x10, (1, 0) Copper x30, (2, 0) Copper x5\n[Show] B: (0, 0) Wood x50, (1, 0) Wood x10, (2, 0) Stone x50",
            SortGroup(2, gives.Append("give B Copper 30 2 0").ToArray()));
    }

    [Fact]
    public void GroupSortLeavesAGroupThatCannotHoldEveryStackExactlyAsItWas()
    {
        float x = World.Enter();
        Container a = Chest(x, 2, 1), b = Chest(x + 1.6f, 2, 1);
        // Adds items straight to the list with a set grid position, bypassing the inventory's own
        // placement, so stacks can sit outside the grid.
        void Give(Container c, string prefab, int stack, int x, int y)
        { var i = GameWorld.CreateItem(prefab, stack, 1); i.m_gridPos = new(x, y); c.GetInventory().GetAllItems().Add(i); }
        // Three stacks in each two-slot chest (one out of its grid); merged they are still five.
        Give(a, "Raspberry", 4, 3, 3); Give(a, "Wood", 20, 1, 0); Give(a, "Stone", 5, 0, 0);
        // Merged, the stacks are Wood 50, Stone, Copper, Raspberries and the knife: five stacks
        // for four slots.
        Give(b, "Wood", 30, 0, 0); Give(b, "Copper", 3, 1, 0); Give(b, "KnifeCopper", 1, 4, 4);
        string State() => string.Join(" | ", new[] { a, b }.Select(c => string.Join(" ", c.GetInventory().GetAllItems()
            .Select(i => i.m_dropPrefab.name + " x" + i.m_stack + " " + i.m_gridPos))));
        string before = State();

        GroupSort.SortGroup(a);

        // The failure message appears once a frame has run.
        Assert.Contains("couldn't place every stack", World.Play("wait 0.1"));
        // Every stack keeps its chest, amount and position.
        Assert.Equal(before, State());
    }

    [Fact]
    public void MergeStacksTopsUpEarlierStacksOfTheSameKindAndDropsEmptiedOnes()
    {
        // The shared data comes from real items, so the game's stack limit applies, which is 50
        // for Wood here.
        Shared wood = GameWorld.CreateItem("Wood", 1, 1).m_shared, stone = GameWorld.CreateItem("Stone", 1, 1).m_shared;
        var items = new List<Data>
        {
            Item(null, wood, 30), Item(null, wood, 40, quality: 2), Item(null, wood, 15, worldLevel: 1),
            Item(null, stone, 10), Item(null, wood, 25), Item(null, wood, 10),
        };
        var kept = items.Take(5).ToList();
        // The first Wood 30 takes 20 of the plain 25, leaving 5. The last 10 then top that 5 up to
        // 15 and are removed. Stacks of quality 2 or world level 1 are separate kinds.
        ChestSort.MergeStacks(items);
        Assert.Equal(kept, items);
        Assert.Equal(new[] { 50, 40, 15, 10, 15 }, items.Select(i => i.m_stack));
    }

    [Fact]
    public void SortContainerOrdersByCategoryNameQualityAndStackRowByRow()
    {
        // A 3 by 3 chest, filled below by adding items directly to its list.
        var chest = Chest(World.Enter(), 3, 3);
        Data knife2 = GameWorld.CreateItem("KnifeCopper", 1, 2), knife3 = GameWorld.CreateItem("KnifeCopper", 1, 3),
            stone = GameWorld.CreateItem("Stone", 5, 1), wood10 = GameWorld.CreateItem("Wood", 10, 1),
            wood30 = Item("Wood", wood10.m_shared, 30, worldLevel: 1), key = Item(null, Sh(T.Misc, name: "$item_cryptkey")),
            berries = Item(null, Sh(T.Misc, name: "$item_raspberries")); // same key: by shown name
        var items = chest.GetInventory().GetAllItems();
        items.AddRange(new[] { key, knife2, stone, berries, wood10, knife3, wood30 });

        ChestSort.SortContainer(chest);

        // Wood sorts first, the world-level-1 30 before the 10. The quality 3 knife comes before
        // quality 2. Raspberries come before the key because both Misc keys match and the shown
        // name decides.
        Assert.Equal(new[] { wood30, wood10, stone, knife3, knife2, berries, key }, items);
        // The sorted stacks are laid out row by row across the 3-wide grid.
        Assert.Equal(new[] { (0, 0), (1, 0), (2, 0), (0, 1), (1, 1), (2, 1), (0, 2) }, items.Select(i => (i.m_gridPos.x, i.m_gridPos.y)));
    }
}
