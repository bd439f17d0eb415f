// Stand-in for the game: items, inventories, recipes and the object database, with plain
// behaviour written from the mod's calls (adding, stacking, moving, removing and counting items).
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy of the prefab's data, so the world item's stack is its own.
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    // Spawns the item's world object where it is dropped.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        public bool IsEquipable() =>
            m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft
                or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Hands
                or ItemType.Shoulder or ItemType.Tool or ItemType.Torch or ItemType.Utility or ItemType.Attach_Atgeir;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public Vector3 GetScale() => Vector3.one * (1f + (m_quality - 1) * 0.05f);

        public string GetTooltip(int stackOverride = -1)
        {
            string text = m_shared.m_description;
            if (m_shared.m_maxQuality > 1)
                text += "\n$item_quality: " + m_quality;
            return text + "\n$item_stack: " + (stackOverride >= 0 ? stackOverride : m_stack) + "/" + m_shared.m_maxStackSize;
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public string m_setName = "";
            public Skills.SkillType m_skillType;
            public float m_blockPower;
            public string m_ammoType = "";
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>
    /// The name and background sprite are ignored in this stub, unlike the game, which keeps them
    /// for the inventory's name and look; only the grid size is stored.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public bool HaveEmptySlot() => FindEmptySlot(out _);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name)
                count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Tops up partial stacks of the same type first, then puts what is left in the first free
    // slot. What went into stacks comes off item.m_stack; false means some of it is left.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0)
                break;
            if (stack == item || !stack.IsSameType(item))
                continue;
            int move = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            if (move <= 0)
                continue;
            stack.m_stack += move;
            item.m_stack -= move;
        }
        if (item.m_stack > 0)
        {
            if (!FindEmptySlot(out Vector2i slot))
            {
                Changed();
                return false;
            }
            AddItem(item, slot);
        }
        Changed();
        return true;
    }

    // Puts the item into a free slot, or onto a stack of its type there.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        if (!there.IsSameType(item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize)
            return false;
        there.m_stack += item.m_stack;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
    }

    // Moves the whole stack here; what does not fit stays where it was.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        bool all = AddItem(item);
        if (all)
            fromInventory.RemoveItem(item);
        fromInventory.Changed();
        return all;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            MoveItemToThis(fromInventory, item);
    }

    // Moves the items of kinds this inventory already holds here. fromInventory.GetAllItems() is
    // the first call, as the mod's transpiler expects.
    public int StackAll(Inventory fromInventory, bool mergeOnly = false)
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
        int moved = 0;
        foreach (ItemDrop.ItemData item in items)
        {
            if (!m_inventory.Exists(i => i.IsSameType(item)))
                continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            moved += before - (fromInventory.ContainsItem(item) ? item.m_stack : 0);
        }
        Changed();
        fromInventory.Changed();
        return moved;
    }

    /// <summary>
    /// An empty body in this stub, unlike the game's Changed, which recalculates the inventory's
    /// total weight and calls its change callback; every add, move and remove here therefore
    /// notifies nothing.
    /// </summary>
    public void Changed(bool x = false, bool y = false)
    {
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
        slot = default;
        return false;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    // Each quality level above the first needs one more station level.
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // The first level takes m_amount, each upgrade m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class StatusEffect
{
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_eitrRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class HitData
{
    [System.Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows
    }
}
