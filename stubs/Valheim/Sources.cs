// Stand-in for the game: where items come from in the world (biomes, spawns, vegetation and
// what it drops) and the stations that turn one item into another. Data only, as the game's are.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    private void Awake() => instance = this;

    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    private void Awake() => instance = this;
}

public class RandomEvent
{
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Heightmap.Biome m_biome;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public struct DropData
    {
        public GameObject m_item;
    }
}

/// <summary>
/// Here one shared conversion type serves all three stations below, while the game gives Smelter,
/// CookingStation and Fermenter each their own nested ItemConversion class, with further fields
/// such as a cooking time.
/// </summary>
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];

    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}
