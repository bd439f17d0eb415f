using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterChests.Sorting;

/// <summary>
/// A tier number for most items - higher is further along. What you find in
/// the world is tiered by the earliest biome you can find it in, what you make
/// takes the highest tier of what went into it and of the station it is made
/// at, and what you get for putting something in a station is the same tier as
/// what went in.
/// </summary>
/// <remarks>
/// Armour is also tiered by family, and a family takes the lowest tier any of
/// its pieces has been given.
/// </remarks>
internal static class ItemTiers
{
    /// <summary>Used for anything there is no other opinion on.</summary>
    internal const int Unknown = int.MaxValue;
    /// <summary>
    /// Limits how many steps EndsAs follows from an item to the gear or food it ends as, so a
    /// recipe loop cannot recurse forever.
    /// </summary>
    private const int MaxChain = 4;
    /// <summary>
    /// The ObjectDB the tables were last built from; Build does nothing while ObjectDB.instance is
    /// still this one.
    /// </summary>
    private static ObjectDB _builtFor;

    /// <summary>
    /// Prefab name to tier. Items nothing gives a tier to are left out, so Of reports them as
    /// Unknown.
    /// </summary>
    private static readonly Dictionary<string, int> Tiers = new Dictionary<string, int>();
    private static readonly Dictionary<string, ItemDrop> GearFor = new Dictionary<string, ItemDrop>();
    private static readonly Dictionary<string, ItemDrop> ConsumableFor = new Dictionary<string, ItemDrop>();
    private static readonly HashSet<string> RawFoods = new HashSet<string>();
    private static readonly HashSet<string> Harvested = new HashSet<string>();
    private static readonly HashSet<string> Crafted = new HashSet<string>();
    private static readonly HashSet<string> CookedInputs = new HashSet<string>();
    private static readonly HashSet<string> FermenterInputs = new HashSet<string>();
    private static readonly HashSet<string> FermenterOutputs = new HashSet<string>();
    private static readonly Dictionary<string, int> ArmourFamilyTiers = new Dictionary<string, int>();

    internal static int Of(string prefab)
    {
        Build();

        // Null and untiered names both give Unknown, so they sort after every tiered item.
        return prefab != null && Tiers.TryGetValue(prefab, out var tier) ? tier : Unknown;
    }

    /// <summary>
    /// The gear made from <paramref name="prefab"/>, so members of one chain
    /// can be sorted by what comes after them.
    /// </summary>
    internal static ItemDrop GearMadeFrom(string prefab)
    {
        Build();

        return prefab != null && GearFor.TryGetValue(prefab, out var made) ? made : null;
    }

    /// <summary>The food made from <paramref name="prefab"/>.</summary>
    internal static ItemDrop ConsumableMadeFrom(string prefab)
    {
        Build();

        return prefab != null && ConsumableFor.TryGetValue(prefab, out var made) ? made : null;
    }

    /// <summary>Something picked in the world or grown from a seed.</summary>
    internal static bool IsHarvested(string prefab)
    {
        Build();

        return prefab != null && Harvested.Contains(prefab);
    }

    /// <summary>Something crafted that then goes into a cooking station.</summary>
    internal static bool IsUncookedDish(string prefab)
    {
        Build();

        return prefab != null && Crafted.Contains(prefab) && CookedInputs.Contains(prefab);
    }

    /// <summary>Something that goes into a <see cref="Fermenter"/>.</summary>
    internal static bool IsMeadBase(string prefab)
    {
        Build();

        return prefab != null && FermenterInputs.Contains(prefab);
    }

    /// <summary>Something a fermenter makes.</summary>
    internal static bool IsMead(string prefab)
    {
        Build();

        return prefab != null && FermenterOutputs.Contains(prefab);
    }

    /// <summary>Where a whole armour family sits - the lowest tier of any of its pieces.</summary>
    internal static int OfArmourFamily(string family)
    {
        Build();

        return family != null && ArmourFamilyTiers.TryGetValue(family, out var tier) ? tier : Unknown;
    }

    /// <summary>Something that goes into a cooking station and is not itself crafted.</summary>
    internal static bool IsRawFood(string prefab)
    {
        Build();

        return prefab != null && RawFoods.Contains(prefab);
    }

    /// <summary>
    /// The tier a biome stands for. A biome value can hold several flags, and
    /// the lowest tier among them wins.
    /// </summary>
    private static int BiomeTier(Heightmap.Biome biome)
    {
        int tier = Unknown;

        // Example: a spawn marked Meadows and Swamp gets 1. A biome with none of these flags keeps
        // Unknown, and AddCreature and AddDropsOf then skip it.
        foreach (var (flag, value) in new[]
        {
            (Heightmap.Biome.Meadows, 1),
            (Heightmap.Biome.BlackForest, 2),
            (Heightmap.Biome.Swamp, 3),
            (Heightmap.Biome.Ocean, 3),
            (Heightmap.Biome.Mountain, 4),
            (Heightmap.Biome.Plains, 5),
            (Heightmap.Biome.Mistlands, 6),
            (Heightmap.Biome.AshLands, 7),
            (Heightmap.Biome.DeepNorth, 8),
        })
        {
            if ((biome & flag) != 0 && value < tier)
            {
                tier = value;
            }
        }

        return tier;
    }

    /// <summary>
    /// Tiers what the world offers, then relaxes recipes and station
    /// conversions until nothing moves, for at most ten passes.
    /// </summary>
    private static void Build()
    {
        // Rebuilt whenever the ObjectDB instance changes.
        var db = ObjectDB.instance;

        // If the scene or zone system is not up yet, nothing is cleared and the tables keep
        // whatever they held, possibly nothing.
        if (db == null || db == _builtFor || ZNetScene.instance == null || ZoneSystem.instance == null)
        {
            return;
        }

        _builtFor = db;

        Tiers.Clear();
        GearFor.Clear();
        ConsumableFor.Clear();
        RawFoods.Clear();
        Harvested.Clear();
        Crafted.Clear();
        CookedInputs.Clear();
        FermenterInputs.Clear();
        FermenterOutputs.Clear();
        ArmourFamilyTiers.Clear();

        // World sources go in first: they are the only tiers a recipe can start from.
        AddCreatureSources();
        AddVegetationSources();

        // made -> what it goes into making
        var madeInto = new Dictionary<string, HashSet<ItemDrop>>();

        // What it takes, what it makes, and the station that makes it.
        var makes = new List<(List<string> Resources, ItemDrop Item)>();
        // Keyed by the recipe's index in makes. It is written before the Add, so makes.Count is
        // that index. Conversions and crops added later have no entry, so only recipes count a
        // station.
        var craftedAt = new Dictionary<int, string>();
        // Station prefab name to the names of what it is built from. Its tier is worked out on
        // every pass.
        var stationMaterials = new Dictionary<string, List<string>>();

        foreach (var recipe in db.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || !recipe.m_enabled || recipe.m_resources == null)
            {
                continue;
            }

            var resources = new List<string>();

            foreach (var requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem != null)
                {
                    resources.Add(requirement.m_resItem.name);
                }
            }

            if (resources.Count > 0)
            {
                if (recipe.m_craftingStation != null)
                {
                    craftedAt[makes.Count] = recipe.m_craftingStation.name;
                }

                makes.Add((resources, recipe.m_item));
                // Only recipes with at least one resource count as crafted. This set decides
                // IsRawFood, IsUncookedDish and which items FollowChain looks for gear from.
                Crafted.Add(recipe.m_item.name);
            }
        }

        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            if (prefab.TryGetComponent(out Smelter smelter))
            {
                AddConversions(makes, smelter.m_conversion, c => (c.m_from, c.m_to));
            }

            if (prefab.TryGetComponent(out CookingStation station))
            {
                AddConversions(makes, station.m_conversion, c => (c.m_from, c.m_to));

                foreach (var conversion in station.m_conversion)
                {
                    if (conversion?.m_from != null)
                    {
                        CookedInputs.Add(conversion.m_from.name);
                    }
                }
            }

            if (prefab.TryGetComponent(out Fermenter fermenter))
            {
                AddConversions(makes, fermenter.m_conversion, c => (c.m_from, c.m_to));

                foreach (var conversion in fermenter.m_conversion)
                {
                    if (conversion?.m_from != null && conversion.m_to != null)
                    {
                        FermenterInputs.Add(conversion.m_from.name);
                        FermenterOutputs.Add(conversion.m_to.name);
                    }
                }
            }

            // Only pieces that are crafting stations are priced. Other building pieces never
            // affect a tier.
            if (prefab.GetComponent<CraftingStation>() != null && prefab.TryGetComponent(out Piece build))
            {
                var needs = new List<string>();

                foreach (var requirement in build.m_resources)
                {
                    if (requirement?.m_resItem != null)
                    {
                        needs.Add(requirement.m_resItem.name);
                    }
                }

                stationMaterials[prefab.name] = needs;
            }

            // A crop comes no earlier than the seed it is planted from.
            if (prefab.TryGetComponent(out Plant plant) && prefab.TryGetComponent(out Piece planted))
            {
                AddCrops(makes, plant, planted);
            }
        }

        // An ingredient is raw unless it is itself crafted.
        foreach (var input in CookedInputs)
        {
            if (!Crafted.Contains(input))
            {
                RawFoods.Add(input);
            }
        }

        // Built after crops and conversions have been added, so EndsAs can follow those steps too.
        foreach (var (resources, result) in makes)
        {
            foreach (var resource in resources)
            {
                if (!madeInto.TryGetValue(resource, out var set))
                {
                    set = new HashSet<ItemDrop>();
                    madeInto[resource] = set;
                }

                set.Add(result);
            }
        }

        // Crafting stations are priced by what they are built from, and are
        // relaxed together with everything else.
        var tierOfStation = new Dictionary<string, int>();

        // Run again on every pass, because a station's materials may only get a tier in a later
        // pass.
        void PriceStations()
        {
            foreach (var pair in stationMaterials)
            {
                // Zero means none of the station's materials has a tier yet. The station is then
                // left unpriced rather than set to zero.
                int tier = HighestKnown(pair.Value);

                if (tier > 0)
                {
                    tierOfStation[pair.Key] = tier;
                }
            }
        }

        // World sources only. Each pass starts again from these and reads the tiers of the pass
        // before, so a resource that only gains a tier in a later pass can still raise what is made
        // from it. If tiers are still moving after ten passes, they stay as they are.
        var found = new Dictionary<string, int>(Tiers);

        for (int pass = 0; pass < 10; pass++)
        {
            bool changed = false;
            var next = new Dictionary<string, int>(found);

            PriceStations();

            for (int i = 0; i < makes.Count; i++)
            {
                var (resources, result) = makes[i];
                // Resources with no tier are ignored. Example: resources at 2 and 4 and a station
                // at 3 give 4. A recipe with no tiered resource gives 0 and is skipped.
                int tier = HighestKnown(resources);

                // What it is made at counts as something it is made of.
                if (craftedAt.TryGetValue(i, out var at) && tierOfStation.TryGetValue(at, out var stationsTier))
                {
                    tier = Mathf.Max(tier, stationsTier);
                }

                // Only ever lowered within a pass, so an item made in several ways takes the
                // cheapest route.
                if (tier > 0 && (!next.TryGetValue(result.name, out var lowest) || tier < lowest))
                {
                    next[result.name] = tier;
                }
            }

            // The loop stops once a pass gives every item the tier it had before. No item loses
            // its tier, since the resources that gave it one keep theirs.
            foreach (var pair in next)
            {
                changed |= !Tiers.TryGetValue(pair.Key, out var before) || before != pair.Value;
                Tiers[pair.Key] = pair.Value;
            }

            if (!changed)
            {
                break;
            }
        }

        // An armour family sits at the lowest tier any of its pieces reached,
        // and every item follows its chain to the gear or food it ends as.
        foreach (var item in db.m_items)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;

            if (drop == null)
            {
                continue;
            }

            var family = ItemCategories.ArmourFamily(drop.m_itemData.m_shared, drop.name);

            // Pieces with no tier are left out, so a family exists only once one of its pieces has
            // a tier.
            if (family != null && Tiers.TryGetValue(drop.name, out var tier))
            {
                if (!ArmourFamilyTiers.TryGetValue(family, out var current) || tier < current)
                {
                    ArmourFamilyTiers[family] = tier;
                }
            }

            FollowChain(drop.name, drop.m_itemData.m_shared, madeInto);
        }

        BetterChestsPlugin._log.LogInfo($"Sorting: tiers for {Tiers.Count} items, {GearFor.Count} gear parts, {ConsumableFor.Count} ingredients");
    }

    /// <summary>
    /// Returns 0 when nothing in the list has a tier. Tiers start at 1, so callers can tell 0
    /// apart.
    /// </summary>
    private static int HighestKnown(List<string> items)
    {
        int tier = 0;

        foreach (var item in items)
        {
            if (Tiers.TryGetValue(item, out var known))
            {
                tier = Mathf.Max(tier, known);
            }
        }

        return tier;
    }

    /// <summary>
    /// Cooking, smelting and fermenting turn one thing into another, so each
    /// conversion counts as a recipe with a single resource.
    /// </summary>
    private static void AddConversions<T>(List<(List<string> Resources, ItemDrop Item)> makes, List<T> conversions, Func<T, (ItemDrop From, ItemDrop To)> fields)
    {
        if (conversions == null)
        {
            return;
        }

        foreach (var conversion in conversions)
        {
            var (from, to) = fields(conversion);

            if (from != null && to != null)
            {
                makes.Add((new List<string> { from.name }, to));
            }
        }
    }

    private static void FollowChain(string prefab, ItemDrop.ItemData.SharedData shared, Dictionary<string, HashSet<ItemDrop>> madeInto)
    {
        // Only crafted items and "_mold_" items look for gear. Gear wins, and everything else
        // falls back to food.
        var gear = Crafted.Contains(prefab) || shared.m_name != null && shared.m_name.Contains("_mold_")
            ? EndsAs(prefab, madeInto, 0, true)
            : null;

        if (gear != null)
        {
            GearFor[prefab] = gear;
            return;
        }

        var consumable = EndsAs(prefab, madeInto, 0, false);

        if (consumable != null)
        {
            ConsumableFor[prefab] = consumable;
        }
    }

    private static ItemDrop EndsAs(string prefab, Dictionary<string, HashSet<ItemDrop>> madeInto, int depth, bool wantGear)
    {
        // Depth counts the steps already taken, so at most MaxChain items are looked through below
        // the start.
        if (depth >= MaxChain || !madeInto.TryGetValue(prefab, out var made))
        {
            return null;
        }

        ItemDrop best = null;

        foreach (var candidate in made)
        {
            var type = candidate.m_itemData.m_shared.m_itemType;
            // Items that are neither the wanted kind nor lead to it are skipped. Only disagreeing
            // ends give null.
            var step = (wantGear ? ItemCategories.IsGear(type) : type == ItemDrop.ItemData.ItemType.Consumable)
                ? candidate
                : EndsAs(candidate.name, madeInto, depth + 1, wantGear);

            if (step == null)
            {
                continue;
            }

            // When the chain ends in more than one item there is no single
            // next step to sort by.
            if (best != null && best.name != step.name)
            {
                // Any two different ends give null, so the order of the set does not matter.
                return null;
            }

            best = step;
        }

        return best;
    }

    /// <summary>Handled from the plant and its planted piece, which is where the seed is known.</summary>
    private static void AddCrops(List<(List<string> Resources, ItemDrop Item)> makes, Plant plant, Piece planted)
    {
        var seeds = new List<string>();

        foreach (var requirement in planted.m_resources)
        {
            if (requirement?.m_resItem != null)
            {
                seeds.Add(requirement.m_resItem.name);
            }
        }

        if (seeds.Count == 0 || plant.m_grownPrefabs == null)
        {
            return;
        }

        foreach (var grown in plant.m_grownPrefabs)
        {
            var pickable = grown != null ? grown.GetComponent<Pickable>() : null;

            if (pickable != null && pickable.m_itemPrefab != null && pickable.m_itemPrefab.TryGetComponent(out ItemDrop fruit))
            {
                // Every grown prefab of one plant shares the same seed list.
                makes.Add((seeds, fruit));
                Harvested.Add(fruit.name);
            }
        }
    }

    /// <summary>
    /// Creature drops, by the tier of the lowest biome the creature spawns in,
    /// both from the spawn system and from random events.
    /// </summary>
    private static void AddCreatureSources()
    {
        var spawning = ZoneSystem.instance.m_zoneCtrlPrefab;
        var spawns = spawning != null ? spawning.GetComponent<SpawnSystem>() : null;

        if (spawns != null)
        {
            foreach (var list in spawns.m_spawnLists)
            {
                if (list == null)
                {
                    continue;
                }

                foreach (var spawn in list.m_spawners)
                {
                    if (spawn != null && spawn.m_enabled)
                    {
                        // Disabled spawners are skipped, so a creature found only through them
                        // gets no tier from here.
                        AddCreature(spawn.m_prefab, BiomeTier(spawn.m_biome));
                    }
                }
            }
        }

        if (RandEventSystem.instance != null)
        {
            foreach (var randomEvent in RandEventSystem.instance.m_events)
            {
                if (randomEvent?.m_spawn == null)
                {
                    continue;
                }

                foreach (var spawn in randomEvent.m_spawn)
                {
                    // Event spawns use the event's biome, not any biome of the creature.
                    AddCreature(spawn?.m_prefab, BiomeTier(randomEvent.m_biome));
                }
            }
        }
    }

    private static void AddCreature(GameObject creature, int tier)
    {
        // A tier of Unknown means the biome matched no flag. Such drops are left untiered rather
        // than set to Unknown.
        if (creature == null || tier == Unknown || !creature.TryGetComponent(out CharacterDrop drops))
        {
            return;
        }

        foreach (var drop in drops.m_drops)
        {
            if (drop?.m_prefab != null)
            {
                Lower(drop.m_prefab.name, tier);
            }
        }
    }

    private static void AddVegetationSources()
    {
        foreach (var vegetation in ZoneSystem.instance.m_vegetation)
        {
            if (vegetation != null && vegetation.m_enable && vegetation.m_prefab != null)
            {
                AddDropsOf(vegetation.m_prefab, BiomeTier(vegetation.m_biome), 0);
            }
        }
    }

    private static void AddDropsOf(GameObject prefab, int tier, int depth)
    {
        // Stops after three nested steps, for example tree, log, sub-log, then whatever those
        // spawn when destroyed. This also ends any prefab loop.
        if (prefab == null || tier == Unknown || depth > 3)
        {
            return;
        }

        // The true argument includes inactive children, so disabled variants of a prefab still
        // count.
        foreach (var pickable in prefab.GetComponentsInChildren<Pickable>(true))
        {
            AddItem(pickable.m_itemPrefab, tier);
            AddTable(pickable.m_extraDrops, tier);

            if (pickable.m_itemPrefab != null)
            {
                Harvested.Add(pickable.m_itemPrefab.name);
            }
        }

        foreach (var pickable in prefab.GetComponentsInChildren<PickableItem>(true))
        {
            AddItem(pickable.m_itemPrefab != null ? pickable.m_itemPrefab.gameObject : null, tier);

            foreach (var random in pickable.m_randomItemPrefabs)
            {
                AddItem(random.m_itemPrefab != null ? random.m_itemPrefab.gameObject : null, tier);
            }
        }

        foreach (var tree in prefab.GetComponentsInChildren<TreeBase>(true))
        {
            AddTable(tree.m_dropWhenDestroyed, tier);
            AddDropsOf(tree.m_logPrefab, tier, depth + 1);
        }

        foreach (var log in prefab.GetComponentsInChildren<TreeLog>(true))
        {
            AddTable(log.m_dropWhenDestroyed, tier);
            AddDropsOf(log.m_subLogPrefab, tier, depth + 1);
        }

        foreach (var rock in prefab.GetComponentsInChildren<MineRock>(true))
        {
            AddTable(rock.m_dropItems, tier);
        }

        foreach (var rock in prefab.GetComponentsInChildren<MineRock5>(true))
        {
            AddTable(rock.m_dropItems, tier);
        }

        foreach (var dropper in prefab.GetComponentsInChildren<DropOnDestroyed>(true))
        {
            AddTable(dropper.m_dropWhenDestroyed, tier);
        }

        foreach (var destructible in prefab.GetComponentsInChildren<Destructible>(true))
        {
            AddDropsOf(destructible.m_spawnWhenDestroyed, tier, depth + 1);
        }
    }

    private static void AddTable(DropTable table, int tier)
    {
        if (table?.m_drops == null)
        {
            return;
        }

        foreach (var drop in table.m_drops)
        {
            AddItem(drop.m_item, tier);
        }
    }

    private static void AddItem(GameObject item, int tier)
    {
        if (item != null && item.GetComponent<ItemDrop>() != null)
        {
            Lower(item.name, tier);
        }
    }

    /// <summary>Keeps the lowest tier a world source gives the item.</summary>
    private static void Lower(string prefab, int tier)
    {
        if (Tiers.TryGetValue(prefab, out var current) && current <= tier)
        {
            return;
        }

        Tiers[prefab] = tier;
    }

    /// <summary>Forces the tiers to be worked out again.</summary>
    internal static void Rebuild()
    {
        _builtFor = null;
        Build();
    }
}
