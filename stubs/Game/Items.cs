// Stand-in for the game's items: ObjectDB (item prefabs, recipes), ItemDrop with its ItemData and
// SharedData, world drops (ItemDrop.s_instances, saved in their ZDO), Recipe and the Inventory
// (grid, stacking, counting, removing, room checks, save and load).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> byHash = new Dictionary<int, GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddItem(GameObject prefab)
    {
        byHash[prefab.name.GetStableHashCode()] = prefab;
        m_items.Add(prefab);
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => byHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Crafting = 107, WoodCutting = 104 }
}

public enum PlayerStatType { ContainersInspected }

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    [NonSerialized] public ZNetView m_nview;

    public class ItemData : ICloneOnInstantiate
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_worldLevel;
        public bool m_cheated;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public object CloneForInstantiate() => Clone();
        public float GetWeight() => m_shared.m_weight * m_stack;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview == null || m_nview.GetZDO() == null) return;
        s_instances.Add(this);
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) > 0) Load();
        else Save();
    }

    private void OnDestroy() { s_instances.Remove(this); }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName);
        zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
        m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    public bool CanPickup(bool autoPickup = true) => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public void RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        m_nview.InvokeRPC("RequestOwn");
    }
    public void SetStack(int stack) { m_itemData.m_stack = stack; Save(); }
    public void OnPlayerDrop() { }

    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return;
        drop.m_itemData.m_worldLevel = Game.m_worldLevel;
        drop.Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public string GetHoverText()
        => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);
    public bool Interact(Humanoid user, bool hold, bool alt) => user is Player p && p.Pickup(this);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    private readonly string name;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored here, unlike the game's Inventory, which keeps it for the
    /// panel background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { this.name = name; m_width = w; m_height = h; }

    public string GetName() => name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    /// <summary>How many of the item fit: room in matching stacks plus empty slots.</summary>
    private int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory) if (Stacks(other, item)) room += Math.Max(0, max - other.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    /// <summary>Merges into matching stacks, then takes empty slots; the given object is kept.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0) break;
            if (!Stacks(other, item) || other.m_stack >= max) continue;
            int put = Math.Min(left, max - other.m_stack);
            other.m_stack += put;
            left -= put;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData placed = first ? item : item.Clone();
            first = false;
            placed.m_stack = Math.Min(left, max);
            placed.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Puts amount of a copy of item at the cell, merging into a matching stack there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)
                || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public void Save(ZPackage pkg)
    {
        // The leading number is written, but Load below reads past it without checking it. The
        // game's loader uses that number to choose which fields to read.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadFloat();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterId = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool cheated = pkg.ReadBool();
            Dictionary<string, string> data = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int p = 0; p < pairs; p++) data[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterId; item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel; item.m_cheated = cheated; item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}
