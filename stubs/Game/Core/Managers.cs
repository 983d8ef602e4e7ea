// Stand-in for the game's managers and run data (GameManager, RunManager, StatsManager, LevelGenerator, Inventory): plain state the host's part fills.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    // 0 single player, 1 multiplayer.
    public int gameMode;

    private void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer() => instance && instance.gameMode == 1;
}

// A level of the run with the valuable presets it spawns from.
public class Level : Object
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

// One valuable preset: the prefabs a level may spawn, by size.
public class LevelValuables : Object
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();
}

// A prefab named by its Resources path.
public class PrefabRef
{
    public string resourcePath;

    public string ResourcePath => resourcePath;

    public string PrefabName
    {
        get
        {
            if (string.IsNullOrEmpty(resourcePath)) return "";
            int slash = resourcePath.LastIndexOf('/');
            return slash < 0 ? resourcePath : resourcePath.Substring(slash + 1);
        }
    }

    public bool IsValid() => !string.IsNullOrEmpty(resourcePath);
}

// The multiplayer prefab pool: prefabs already loaded, by Resources path.
public class MultiplayerPool
{
    public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelShop;
    public Level levelArena;
    public int moonLevel;
    // Single player's prefab pool (by Resources path) and multiplayer's.
    public Dictionary<string, Object> singleplayerPool = new Dictionary<string, Object>();
    public MultiplayerPool multiplayerPool = new MultiplayerPool();

    private void Awake()
    {
        instance = this;
    }
}

// An entry of the game's item list.
public class Item : Object
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public PrefabRef prefab;
    public bool disabled;
    public bool physicalItem = true;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake()
    {
        instance = this;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab;

    private void Awake()
    {
        Instance = this;
    }

    // The level is laid out at once here: nothing is left to build.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Instance = this;
        Generated = true;
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();

    private void Awake()
    {
        instance = this;
    }

    // The spots come with the inventory (its own and its children's), in order.
    private void Start()
    {
        if (inventorySpots.Count == 0) inventorySpots.AddRange(GetComponentsInChildren<InventorySpot>());
        for (int i = 0; i < inventorySpots.Count; i++) inventorySpots[i].inventorySpotIndex = i;
    }

    public List<InventorySpot> GetAllSpots() => inventorySpots;

    public InventorySpot GetSpotByIndex(int index) =>
        index >= 0 && index < inventorySpots.Count ? inventorySpots[index] : null;

    public bool IsItemEquipped(ItemEquippable item)
    {
        foreach (InventorySpot spot in inventorySpots)
            if (spot && spot.CurrentItem && spot.CurrentItem == item) return true;
        return false;
    }
}

// One inventory slot: holds at most one equipped item.
public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public ItemEquippable CurrentItem;

    public bool IsOccupied() => CurrentItem;

    public void EquipItem(ItemEquippable item)
    {
        CurrentItem = item;
    }

    public void UnequipItem()
    {
        CurrentItem = null;
    }
}
