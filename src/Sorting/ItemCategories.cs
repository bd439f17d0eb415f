/*
 * Builds an ordering key for each item so that containers and lists can be sorted by category
 * first and by finer fields after that. KeyOf checks a fixed series of cases, and the first one
 * that matches decides the key: upgrade kits by name, gear-like item types, hand-listed prefabs,
 * harvested produce, food, other consumables, parts and moulds for gear, raw food, dish
 * ingredients, and last the item type, with a keyword scan for materials. The read-only tables
 * Known, Keywords and WeaponClasses are shared by every call, and ItemTiers supplies tiers and
 * links between items. SortKey compares its fields one after another, and Describe rebuilds
 * ItemTiers before it lists the whole object database in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace BetterChests.Sorting
{
    /// <summary>
    /// Decides what group an item sorts under. Prefabs listed by hand keep the order
    /// they are given; materials added by mods fall to a round of keywords; gear sorts
    /// by its kind and tier, food by its stats and meads by their effect.
    /// </summary>
    internal static class ItemCategories
    {
        /// <summary>
        /// Sorting categories, in order.
        /// </summary>
        private enum Category
        {
            // Materials.
            Wood,
            /// <summary>
            /// The numeric value of each member becomes SortKey.Group, so the order of these
            /// members is the order in which the groups sort. Inserting a member shifts every group
            /// after it.
            /// </summary>
            Stone,
            Ore,
            Bars,
            MetalParts,
            Hides,
            CreatureParts,
            Valuables,
            OtherMaterials,

            /// <summary>
            /// Upgrade kits and gear parts sort after every material and before the farming groups.
            /// </summary>
            UpgradeKits,
            GearParts,

            // Farming.
            Seeds,
            RawMeat,
            Crops,

            // Cooking.
            Food,
            Meads,
            OtherConsumables,

            Ammo,

            // Arms and equipment.
            Weapons,
            Shields,
            Tools,
            Armour,

            // Rest.
            Utility,
            Trophies,
            /// <summary>
            /// Misc is last, so anything that falls through to it sorts after every other group.
            /// </summary>
            Misc,
        }

        // Prefabs with a fixed place, in the order to list them in.
        private static readonly (Category Category, string[] Prefabs)[] Known =
        {
            (Category.Wood, new[]
            {
                "Wood", "ElderBark", "YggdrasilWood",
            }),

            (Category.Stone, new[]
            {
                "Stone", "SoftTissue",
            }),
            (Category.Ore, new[]
            {
                "Coal", "CopperOre", "TinOre", "IronOre", "SilverOre", "BlackMarbleOre",
                "BlackClusterOre", "CrystalOre",
            }),

            (Category.Bars, new[]
            {
                "FlametalOre", "Flametal", "BlackMetal", "BlackMetalScrap",
                "IronNails", "Iron", "Bronze", "Copper", "Tin", "SilverOre", "Silver", "BlackMetalScrapP",
            }),

            (Category.Ore, new[]
            {
                "LoreStone",
            }),

            (Category.CreatureParts, new[]
            {
                "CryptKey",
                "ElderBone", "BoneFragments", "BlackMetalPartsPiece", "Lox",
                "BoneView", "SerpentMedal", "ElderTotem", "QueenTotem", "YagluthTotem",
                "YagluthShard", "SerpentComb", "BlackWood",

                "RawBonemawMeat", "CookedBonemawMeat", "BonemawMeat", "CookedBonemawMeatS",
                "BonemawSerpentMeat", "CookedBonemawSerpentMeat", "BonemawSerpentMeatS", "CookedBonemawSerpentMeatS",
                "HirsuteMandible", "CookedHirsuteMandible", "HirsuteMandibleS", "CookedHirsuteMandibleS",
                "BonemawBossMeat", "CookedBonemawBossMeat", "BonemawBossMeatS", "CookedBonemawBossMeatS",
                "BonemawFileSteel", "CookedBonemawFileSteel", "BonemawFileSteelS", "CookedBonemawFileSteelS",

                "SilkShadowWood", "SilkShadowSilver", "SilkShadowIron1", "SilkShadowSteel1", "SilkShadowRage1",
                "BloodBagEmpty", "BloodBagCultist", "BloodBagIcemage", "BloodBagSkeleton",
                "BloodBagElite", "BloodBagBlob", "BloodBagForestTroll", "BloodBagStoneGolem",
            }),
            (Category.Hides, new[]
            {
                "Neck", "FineWood", "Feathers", "Thunderstone", "SurtlingCore",
                "AncientSeed", "GreydwarfEye", "TrollHide",

                "RoyalJelly", "Wisp", "WispRaw", "WispWhipRough", "WispWhipDecent", "WispWhipMasterwork",
            }),

            (Category.Valuables, new[]
            {
                "TrophyDraugrElite", "TrophySkeletonHildir", "DragonEgg", "TrophyDragonQueen",
                "TrailBaitBarley", "FishingBaitBarley", "FishingBaitChitin",
                "TrailRaspberryTea", "ArrowBaitRaspberry",
                "CookedBarley", "Bread", "SunflowerAle", "TrailCarrotTea", "ArrowBaitCarrot",
                "ArrowBaitBloodbag", "ArrowBaitLox",
                "Pickle", "ArrowBaitRoot",
                "Coins", "Coal",
            }),

            (Category.Ammo, new[]
            {
                "ArrowBaitMistwraith", "ArrowBaitMistvoid", "ArrowBaitSkugg", "ArrowBaitStalker", "ArrowBaitYagluth",
                "ArrowBaitShadowPurge", "ArrowBaitBloodbag", "ArrowBaitLox", "ArrowBaitRoot", "ArrowBaitMushroom",
                "ArrowBaitCarrot", "ArrowBaitOnion", "ArrowBaitFish", "ArrowBaitMeat", "ArrowBaitNeck",
                "ArrowBaitRaspberry", "ArrowBaitBlueberry", "ArrowBaitBarley", "ArrowBaitFlax",
            }),
        };

        // Materials not listed by prefab, matched by a keyword in the prefab name.
        private static readonly (Category Category, string[] Keywords)[] Keywords =
        {
            (Category.Wood, new[] { "wood" }),
            (Category.Bars, new[] { "bar", "copper", "tin" }),
            (Category.Seeds, new[] { "seed", "acorn" }),
            (Category.UpgradeKits, new[] { "reinforcement", "upgrade" }),
            (Category.Tools, new[] { "tool", "cap_big", "scythe" }),
            (Category.MetalParts, new[] { "_sword", "_dagger" }),
            (Category.Trophies, new[] { "trophy", "totem" }),
            (Category.Utility, new[] { "aufa", "black_core" }),
            (Category.Seeds, new[] { "ancient_seed" }),
            (Category.Crops, new[] { "carrot", "onion", "pepper", "turnip" }),
            (Category.RawMeat, new[] { "meat", "fish" }),
        };

        // Weapon classes, in the order they sort.
        private static readonly Skills.SkillType[] WeaponClasses =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Axes,
            Skills.SkillType.Bows, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic,
        };

        /// <summary>
        /// A shared name that starts with this token marks an upgrade kit, and the digits right
        /// after the token give its tier.
        /// </summary>
        private const string UpgradeKitToken = "$item_upgrader_tier";
        /// <summary>
        /// Matched as a substring of the shared name rather than the prefab, and only in the two
        /// mould checks in KeyOf.
        /// </summary>
        private const string MouldToken = "_mold_";

        /// <summary>
        /// Static field initializers run in textual order, so Known is already filled when
        /// BuildKnown runs. Moving this field above Known would make BuildKnown see null.
        /// </summary>
        private static readonly Dictionary<string, (Category Category, int Sub)> KnownByPrefab = BuildKnown();

        // Uncooked dishes sort after the cooked food groups, which take this many.
        private const int FoodSections = 4;

        // Health and stamina within this fraction of each other count as balanced.
        private const float BalancedMargin = 0.1f;

        // Words that name an armour piece's slot rather than its set.
        private static readonly string[] SlotWords =
        {
            "helmet", "cap", "hood", "crown", "chest", "shirt", "vest", "legs", "pants",
        };

        /// <summary>
        /// Maps each listed prefab to its category and its index in the list, and that index
        /// becomes Sub so items keep their hand-given order. The indexer overwrites, so a prefab
        /// listed twice keeps its last place. For example, Coal is first (Ore, 0) and then becomes
        /// (Valuables, 19).
        /// </summary>
        private static Dictionary<string, (Category Category, int Sub)> BuildKnown()
        {
            var map = new Dictionary<string, (Category, int)>();

            foreach (var (category, prefabs) in Known)
            {
                for (int i = 0; i < prefabs.Length; i++)
                {
                    map[prefabs[i]] = (category, i);
                }
            }

            return map;
        }

        /// <summary>
        /// KeyOf uses this to send weapons, shields, armour pieces and tools to GearKey.
        /// </summary>
        internal static bool IsGear(ItemType type) =>
            IsWeapon(type) || type switch
            {
                ItemType.Shield   => true,
                ItemType.Helmet   => true,
                ItemType.Chest    => true,
                ItemType.Legs     => true,
                ItemType.Hands    => true,
                ItemType.Shoulder => true,
                ItemType.Tool     => true,
                _                 => false,
            };

        /// <summary>
        /// Only these five item types count as weapons. Both GearKey and IsGear depend on this set.
        /// </summary>
        private static bool IsWeapon(ItemType type) =>
            type is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
                or ItemType.Attach_Atgeir or ItemType.TwoHandedWeaponLeft;

        /// <summary>
        /// The prefab is null when the item has no drop prefab. Unity's overloaded != also treats a
        /// destroyed object as null. The prefab-based checks that follow then fall back to
        /// type-based rules.
        /// </summary>
        internal static SortKey KeyOf(ItemDrop.ItemData item)
        {
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return KeyOf(item.m_shared, prefab);
        }

        /// <summary>
        /// The first matching case wins, so order matters. A hand-listed consumable sorts at its
        /// Known place rather than as food, but a listed prefab whose type is gear still sorts as
        /// gear, because the gear check comes first.
        /// </summary>
        private static SortKey KeyOf(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // A null name becomes empty, so the StartsWith and Contains calls below cannot throw.
            string name = shared.m_name ?? "";

            // An upgrade kit's name is its identity, its numbered token its order.
            if (name.StartsWith(UpgradeKitToken, StringComparison.Ordinal))
            {
                return UpgradeKitKey(name);
            }

            // Ammo, trophies, torches, utility items and trinkets are not in IsGear, yet GearKey
            // has a case for each of them, so they are sent there too.
            if (IsGear(shared.m_itemType) ||
                shared.m_itemType is ItemType.Ammo or ItemType.Trophy or ItemType.Torch
                    or ItemType.Utility or ItemType.AmmoNonEquipable or ItemType.Trinket)
            {
                return GearKey(shared, prefab);
            }

            // The null check is needed because a Dictionary throws on a null key.
            if (prefab != null && KnownByPrefab.TryGetValue(prefab, out var known))
            {
                // Tier is 0 and Sub is the list index, so items within a hand-listed category keep
                // their listed order.
                return new SortKey((int)known.Category, 0, 0, "", known.Sub, 0);
            }

            // Harvested produce that is not a seed sorts with the crops.
            if (ItemTiers.IsHarvested(prefab) && prefab != null && ByKeyword(prefab) != Category.Seeds)
            {
                // The prefab null check above guards ByKeyword, which calls IndexOf on the prefab.
                // Sub 1 matches the keyword fallback, so produce and keyword-matched crops mix by
                // tier.
                return new SortKey((int)Category.Crops, 1, ItemTiers.Of(prefab), "", 0, 0);
            }

            // Food by its stats.
            if (IsFood(shared))
            {
                var (sub, value) = FoodStat(shared);
                // Value holds the deciding stat, so within one food group weaker foods come first.
                return new SortKey((int)Category.Food, sub, 0, "", 0, value);
            }

            if (shared.m_itemType == ItemType.Consumable)
            {
                // A consumable with no food stats is either a mead or goes into OtherConsumables
                // by tier.
                if (ItemTiers.IsMead(prefab))
                {
                    return MeadKey(shared, prefab, isBase: false);
                }

                return new SortKey((int)Category.OtherConsumables, 0, ItemTiers.Of(prefab), "", 0, 0);
            }

            // A part that gear is made from sorts by the gear it makes; a mould before
            // any other part for the same gear.
            var gear = ItemTiers.GearMadeFrom(prefab);
            if (gear != null)
            {
                // The made item's own name serves as its prefab, so the part inherits the made
                // item's group, sub, tier, family and slot.
                var made = GearKey(gear.m_itemData.m_shared, gear.name);
                // Sub is GearPartOrder times 1000 plus the made item's Sub. For example, a part
                // for a two-handed sword gives 1 * 1000 + 1 = 1001, and a shield part gives 2000.
                // Value 0 for a mould and 1 otherwise puts the mould first among parts for the
                // same gear.
                return new SortKey((int)Category.GearParts,
                    GearPartOrder(made.Group) * 1000 + made.Sub,
                    made.Tier, made.Family, made.Slot,
                    name.Contains(MouldToken) ? 0 : 1);
            }

            // Moulds for no known gear come after all the gear parts.
            if (name.Contains(MouldToken))
            {
                // int.MaxValue is above any Sub the branch above can produce, which tops out near
                // 3001, so these moulds always come last.
                return new SortKey((int)Category.GearParts, int.MaxValue, ItemTiers.Of(prefab), "", 0, 0);
            }

            // Raw food counts here only when its type is Material or Fish. Other raw-food types
            // continue to the dish checks.
            if (ItemTiers.IsRawFood(prefab) && (shared.m_itemType == ItemType.Material ||
                                                shared.m_itemType == ItemType.Fish))
            {
                return new SortKey((int)Category.RawMeat, 1, ItemTiers.Of(prefab), "", 0, 0);
            }

            // An ingredient of a dish: an uncooked dish sorts after the food it becomes,
            // a mead base with the meads.
            var dish = ItemTiers.ConsumableMadeFrom(prefab);
            if (dish != null)
            {
                var dishData = dish.m_itemData.m_shared;

                // The key comes from the finished dish's stats. For example, an uncooked dish that
                // becomes eitr food gets Sub 4 + 3 = 7, which follows all four cooked groups (0 to
                // 3).
                if (ItemTiers.IsUncookedDish(prefab) && IsFood(dishData))
                {
                    var (sub, value) = FoodStat(dishData);
                    return new SortKey((int)Category.Food, FoodSections + sub, 0, "", 0, value);
                }

                // The base is keyed by the finished mead's effect but marked as a base. An
                // ingredient that is neither an uncooked dish nor a mead base falls through to the
                // type switch.
                if (ItemTiers.IsMeadBase(prefab))
                {
                    return MeadKey(dishData, prefab, isBase: true);
                }
            }

            Category category;
            switch (shared.m_itemType)
            {
                // A material without a prefab has no name to match keywords against, so it goes
                // straight to OtherMaterials.
                case ItemType.Material : category = prefab != null ? ByKeyword(prefab) : Category.OtherMaterials; break;
                case ItemType.Fish     : category = Category.RawMeat; break;
                default                : category = Category.Misc; break;
            }

            // All fallbacks use Sub 1 and sort by tier within their group.
            return new SortKey((int)category, 1, ItemTiers.Of(prefab), "", 0, 0);
        }

        /// <summary>
        /// Only a consumable with at least one positive food stat counts as food.
        /// </summary>
        private static bool IsFood(ItemDrop.ItemData.SharedData shared) =>
            shared.m_itemType == ItemType.Consumable &&
            (shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0);

        /// <summary>
        /// The groups are 0 health, 1 balanced, 2 stamina and 3 eitr. For example, health 50 and
        /// stamina 46 gives best 50; the difference of 4 is within 5, so the result is (1, 50).
        /// Health 50 and stamina 30 gives (0, 50). Eitr 60 with health 50 gives (3, 60).
        /// </summary>
        private static (int Sub, float Value) FoodStat(ItemDrop.ItemData.SharedData shared)
        {
            // Eitr food gets its own group; otherwise health or stamina, whichever is
            // higher, unless the two are close enough to count as balanced.
            float health  = shared.m_food;
            float stamina = shared.m_foodStamina;
            float eitr    = shared.m_foodEitr;
            float best    = Mathf.Max(health, stamina);

            // Eitr only wins when it is strictly higher; eitr equal to the best stat stays in the
            // health or stamina groups.
            if (eitr > best)
            {
                return (3, eitr);
            }

            // The best > 0 guard keeps a zero-health, zero-stamina item out of the balanced group,
            // since a difference of 0 would otherwise pass.
            if (best > 0 && Mathf.Abs(health - stamina) <= best * BalancedMargin)
            {
                return (1, best);
            }

            // Equal positive stats were already taken as balanced above, so the tie case here only
            // decides between unequal values.
            return health >= stamina ? (0, health) : (2, stamina);
        }

        // Bases before finished meads, then by effect and its strength.
        private static SortKey MeadKey(ItemDrop.ItemData.SharedData shared, string prefab, bool isBase)
        {
            // The as cast gives null for a missing effect or one that is not SE_Stats, and that
            // case lands in group 4.
            var (status, strength) = MeadEffect(shared.m_consumeStatusEffect as SE_Stats);

            // For example, a finished health mead gives 100000 + 0 + 0 = 100000, and a base with
            // no effect gives 0 + 40000 + 0 = 40000. Bases therefore precede finished meads while
            // strength stays under 10000.
            return new SortKey((int)Category.Meads, (isBase ? 0 : 1) * 100000 + status * 10000 + strength,
                ItemTiers.Of(prefab), "", 0, 0);
        }

        // Effect groups: 0 health, 1 stamina, 2 eitr, 3 damage resistance, 4 none.
        private static (int Status, int Strength) MeadEffect(SE_Stats stats)
        {
            if (stats == null)
            {
                return (4, 0);
            }

            // The checks run in order, so a mead that restores both health and stamina counts as
            // health. Strength is 0 in the first three groups, which leaves their order to tier.
            if (stats.m_healthUpFront > 0 || stats.m_healthOverTime > 0 || stats.m_healthRegenMultiplier > 1)
            {
                return (0, 0);
            }

            if (stats.m_staminaUpFront > 0 || stats.m_staminaOverTime > 0 || stats.m_staminaRegenMultiplier > 1)
            {
                return (1, 0);
            }

            if (stats.m_eitrUpFront > 0 || stats.m_eitrOverTime > 0 || stats.m_eitrRegenMultiplier > 1)
            {
                return (2, 0);
            }

            // The first Resistant, Immune or VeryResistant modifier decides the key. Any other
            // modifier is passed over.
            foreach (var mod in stats.m_mods)
            {
                switch (mod.m_modifier)
                {
                    case HitData.DamageModifier.Resistant:
                    case HitData.DamageModifier.Immune:
                    case HitData.DamageModifier.VeryResistant:
                        // Resistances sort by the damage type they cover.
                        return (3, (int)mod.m_type);
                }
            }

            return (4, 0);
        }

        // The order gear parts sort in, by the group of the gear they make.
        private static int GearPartOrder(int group)
        {
            // Tools, ammo, utility items and any other groups all share order 3. The result is
            // multiplied by 1000 in KeyOf, which assumes the made item's Sub stays below 1000.
            switch (group)
            {
                case (int)Category.Armour  : return 0;
                case (int)Category.Weapons : return 1;
                case (int)Category.Shields : return 2;
                default                    : return 3;
            }
        }

        // The set an armour piece belongs to: the game's own set name where it has one,
        // otherwise what is left of its name once the slot words are gone.
        internal static string ArmourFamily(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // Returns null for any type other than the five armour slots.
            switch (shared.m_itemType)
            {
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.Shoulder:
                    break;
                default:
                    return null;
            }

            // The set name is returned as-is; only the fallback below is lowercased and reordered.
            if (!string.IsNullOrEmpty(shared.m_setName))
            {
                return shared.m_setName;
            }

            // Uses the shared name if there is one, otherwise the prefab, otherwise an empty
            // string.
            string name = !string.IsNullOrEmpty(shared.m_name) ? shared.m_name : prefab ?? "";
            if (name.StartsWith("$item_", StringComparison.Ordinal))
            {
                name = name.Substring("$item_".Length);
            }

            var words = new List<string>();
            // Lowercases with the invariant culture, splits on underscores and spaces, and drops
            // empty pieces.
            foreach (string word in name.ToLowerInvariant().Split(new[] { '_', ' ' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                // Only whole words are removed. For example, "$item_helmet_bronze" and
                // "$item_chest_bronze" both reduce to "bronze", so the two pieces share a family.
                if (Array.IndexOf(SlotWords, word) < 0)
                {
                    words.Add(word);
                }
            }

            // Sorting makes the family independent of word order, so "troll leather" and "leather
            // troll" both become "leather troll".
            words.Sort(StringComparer.Ordinal);
            return string.Join(" ", words);
        }

        // The tier is the number right after the token; weapon kits after the others.
        private static SortKey UpgradeKitKey(string name)
        {
            // Reads consecutive digits after the token. For example, "…tier12_x" gives 12. A name
            // with no digits there gives tier 0.
            int tier = 0;
            for (int i = UpgradeKitToken.Length; i < name.Length && char.IsDigit(name[i]); i++)
            {
                tier = tier * 10 + (name[i] - '0');
            }

            // Weapon kits take Sub 1, so they follow all other kits whatever their tier.
            int weaponKit = name.Contains("$item_upgrader_weapon") ? 1 : 0;

            return new SortKey((int)Category.UpgradeKits, weaponKit, tier, "", 0, 0);
        }

        // Gear by its kind and tier: weapons by class, shields by block power, armour by
        // set and slot, ammunition by its ammo type.
        private static SortKey GearKey(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // Computed once and used by every branch below.
            int tier = ItemTiers.Of(prefab);

            if (IsWeapon(shared.m_itemType))
            {
                // Pickaxes and axes for woodcutting are tools.
                if (shared.m_skillType == Skills.SkillType.Pickaxes || shared.m_skillType == Skills.SkillType.WoodCutting)
                {
                    return new SortKey((int)Category.Tools, 0, tier, "", 0, 0);
                }

                // A skill not in WeaponClasses gets index 9, after every listed class. For
                // example, a two-handed axe gives Sub 5 * 2 + 1 = 11, and a one-handed axe gives
                // 10.
                int rank = Array.IndexOf(WeaponClasses, shared.m_skillType);
                int @class = rank >= 0 ? rank : WeaponClasses.Length;
                bool twoHanded = shared.m_itemType switch
                {
                    ItemType.TwoHandedWeapon     => true,
                    ItemType.TwoHandedWeaponLeft => true,
                    _                            => false,
                };

                return new SortKey((int)Category.Weapons, @class * 2 + (twoHanded ? 1 : 0), tier, "", 0, 0);
            }

            switch (shared.m_itemType)
            {
                case ItemType.Shield:
                    // Value holds the block power, so within one tier a weaker shield comes first.
                    return new SortKey((int)Category.Shields, 0, tier, "", 0, shared.m_blockPower);

                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.Shoulder:
                    string family = ArmourFamily(shared, prefab);
                    int pinned = ItemTiers.OfArmourFamily(family);
                    // A tier pinned for the family overrides the item's own tier unless it is
                    // Unknown. This keeps all pieces of a set at one tier, so they sort together
                    // by family and then by slot.
                    return new SortKey((int)Category.Armour, 0, pinned != ItemTiers.Unknown ? pinned : tier,
                        family, SlotOrder(shared.m_itemType), 0);

                case ItemType.Ammo:
                // The ammo type goes into Family and the tier into Value, so ammo groups by type
                // (compared ordinally) before it orders by tier.
                case ItemType.AmmoNonEquipable : return new SortKey((int)Category.Ammo, 0, 0, shared.m_ammoType, 0, tier);
                case ItemType.Torch:
                case ItemType.Tool             : return new SortKey((int)Category.Tools, 1, tier, "", 0, 0);
                case ItemType.Utility:
                case ItemType.Trinket          : return new SortKey((int)Category.Utility, 0, tier, "", 0, 0);
                case ItemType.Trophy           : return new SortKey((int)Category.Trophies, 0, tier, "", 0, 0);
                default                        : return new SortKey((int)Category.Misc, 0, tier, "", 0, 0);
            }
        }

        // Armour slots in order: head, body, legs, hands, then the rest.
        private static int SlotOrder(ItemType type)
        {
            // Shoulder pieces and any other type fall to 4, after the hands slot.
            switch (type)
            {
                case ItemType.Helmet : return 0;
                case ItemType.Chest  : return 1;
                case ItemType.Legs   : return 2;
                case ItemType.Hands  : return 3;
                default              : return 4;
            }
        }

        /// <summary>
        /// Scans Keywords in order and returns the first category whose keyword appears anywhere in
        /// the prefab, ignoring case. For example, a prefab named CopperWoodPlank matches "wood"
        /// first and sorts as Wood. A prefab with no match goes to OtherMaterials.
        /// </summary>
        private static Category ByKeyword(string prefab)
        {
            foreach (var (category, keywords) in Keywords)
            {
                foreach (string keyword in keywords)
                {
                    if (prefab.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return category;
                    }
                }
            }

            return Category.OtherMaterials;
        }

        /// <summary>
        /// Every item in the object database with its sort key, prefab and localized
        /// name, one line each, in sort order.
        /// </summary>
        internal static List<string> Describe()
        {
            // Runs before any key is computed so that the ItemTiers lookups reflect the current
            // database. It runs even when there is no ObjectDB.
            ItemTiers.Rebuild();

            var rows = new List<(SortKey Key, string Line)>();

            if (ObjectDB.instance == null)
            {
                return new List<string>();
            }

            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                // Entries that are null or have no ItemDrop component are skipped.
                ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    continue;
                }

                // The ItemDrop's name is used as the prefab here, rather than m_dropPrefab as the
                // public KeyOf overload does.
                SortKey key = KeyOf(item.m_itemData.m_shared, item.name);
                string name = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                rows.Add((key, $"{key} | {item.name} | {name}"));
            }

            // List.Sort is not stable, so rows with equal keys may come out in any order.
            rows.Sort((a, b) => a.Key.CompareTo(b.Key));
            return rows.ConvertAll(row => row.Line);
        }

        /// <summary>Where an item sorts, in the order the list shows them.</summary>
        internal readonly struct SortKey : IComparable<SortKey>
        {
            /// <summary>
            /// Group holds the Category value. The fields below narrow the order step by step, and
            /// their meaning depends on which KeyOf branch built the key.
            /// </summary>
            public readonly int Group;
            public readonly int Sub;
            public readonly int Tier;
            /// <summary>
            /// Holds the armour set or the ammo type, and is compared ordinally.
            /// </summary>
            public readonly string Family;
            public readonly int Slot;
            /// <summary>
            /// Depending on the branch, holds a food stat, block power, the mould flag or an ammo
            /// tier.
            /// </summary>
            public readonly float Value;

            public SortKey(int group, int sub, int tier, string family, int slot, float value)
            {
                Group = group;
                Sub = sub;
                Tier = tier;
                // Null becomes empty, so a missing family compares equal to "" and prints as
                // nothing.
                Family = family ?? "";
                Slot = slot;
                Value = value;
            }

            public int CompareTo(SortKey other)
            {
                // Fields are compared in declaration order, and each later field only breaks ties
                // left by the earlier ones.
                int order = Group.CompareTo(other.Group);
                if (order == 0)
                {
                    order = Sub.CompareTo(other.Sub);
                }

                if (order == 0)
                {
                    order = Tier.CompareTo(other.Tier);
                }

                if (order == 0)
                {
                    // Family before Slot so the pieces of one armour set stay together.
                    order = string.CompareOrdinal(Family, other.Family);
                }

                if (order == 0)
                {
                    order = Slot.CompareTo(other.Slot);
                }

                if (order == 0)
                {
                    order = Value.CompareTo(other.Value);
                }

                // Returns zero only when all six fields are equal.
                return order;
            }

            public override string ToString()
            {
                // Unknown means no tier, the same as the armour pin check treats it.
                string tier = Tier == ItemTiers.Unknown ? "?" : Tier.ToString(CultureInfo.InvariantCulture);
                // Group prints as its Category name, or as a plain number if it is outside the
                // enum. The invariant culture keeps Value's format the same in every locale.
                return string.Format(CultureInfo.InvariantCulture, "{0} sub {1} tier {2} {3} slot {4} value {5}",
                    (Category)Group, Sub, tier, Family, Slot, Value);
            }
        }
    }
}
