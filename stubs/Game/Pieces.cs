// Stand-in for the game's pieces: Container (inventory saved as bytes in its ZDO, revision
// tracking, privacy, in-use flag, opening the chest window), Piece, WearNTear, PrivateArea,
// CraftingStation, StationExtension, Ship, Vagon, Chair, Switch, Fireplace, CookingStation,
// Smelter (fuel in the ZDO), EffectList, Trader and Fish.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's placed pieces so that code using them can run without the game. Fire,
/// cooking and smelting stations keep their fuel as a float in their ZDO. Wards and crafting
/// stations add themselves to static lists when they wake or start, and remove themselves when
/// destroyed. A container builds its inventory in Awake and loads it from the byte array in its
/// ZDO. On each Update it reloads only when the ZDO's DataRevision differs from the revision last
/// loaded or saved. Inventory changes are written back only by the owner and not while a load is in
/// progress. After saving, the container records the new revision so that its own write does not
/// trigger a reload.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>Stand-in only: how many times the effect was played.</summary>
    [NonSerialized] public int Played;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        Played++;
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null) made.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return made.ToArray();
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] public ZNetView m_nview;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    public void SetCreator(long id) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, id); }
    public bool IsPlacedByPlayer() => GetCreator() != 0;
}

public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;
    [NonSerialized] private ZNetView nview;

    private void Awake() { nview = GetComponent<ZNetView>(); }

    /// <summary>The piece breaks: its owner announces it, then it leaves the world.</summary>
    public void Destroy()
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public readonly List<long> m_permitted = new List<long>();

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() => m_enabledByDefault;
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(new Vector3(point.x, 0, point.z), new Vector3(transform.position.x, 0, transform.position.z)) < m_radius + radius;
    public bool IsPermitted(long playerId) => m_permitted.Contains(playerId);

    /// <summary>Whether the local player may act at the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            bool mine = area.m_piece != null && area.m_piece.GetCreator() == me;
            if (!mine && !area.IsPermitted(me)) return false;
        }
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;

    private void Start() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

public class Trader : MonoBehaviour
{
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 1; }
    public List<TradeItem> m_items = new List<TradeItem>();
}

public class Fish : MonoBehaviour
{
    public bool m_outOfWater = true;
    public bool IsOutOfWater() => m_outOfWater;
}

public class Ship : MonoBehaviour
{
    [NonSerialized] public readonly List<Player> m_players = new List<Player>();
    public bool HasPlayerOnboard() => m_players.Count > 0;
}

public class Chair : MonoBehaviour
{
    [NonSerialized] public bool m_inUse;
    public bool IsInUse() => m_inUse;
}

public class Vagon : MonoBehaviour
{
    public Chair m_chair;
    [NonSerialized] public bool m_attached;
    public bool IsAttached() => m_attached;
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel;
    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
    }

    private void RPC_AddFuelAmount(long sender, float amount)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = Mathf.Clamp(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) + amount, 0f, m_maxFuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        return Localization.instance.Localize($"{m_name} ( $piece_fire_fuel {Mathf.CeilToInt(fuel)}/{(int)m_maxFuel} )");
    }
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public bool m_useFuel = true;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public EffectList m_fuelAddedEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public void SetFuel(float fuel) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); }
    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( $piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{(int)m_maxFuel} )");
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Smelter : MonoBehaviour
{
    public string m_name = "";
    public int m_maxOre = 10;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public EffectList m_fuelAddedEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public void SetFuel(float fuel) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public PlayerStatType m_discoverStat;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public uint m_lastRevision = uint.MaxValue;
    [NonSerialized] public bool m_loading;
    [NonSerialized] public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_piece = m_nview.GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
        WearNTear wear = m_nview.GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
    }

    /// <summary>A chest that breaks spills what it held (done by its owner).</summary>
    private void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsOwner()) DropAllItems();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Reloads the inventory when the ZDO's data moved since the last load or save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes == null) return true;
        m_loading = true;
        m_inventory.Load(new ZPackage(bytes));
        m_loading = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Changes are saved by the owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private: return m_piece != null && m_piece.GetCreator() == playerID;
            default: return m_piece == null || m_piece.GetCreator() == playerID;
        }
    }

    public bool IsInUse() => m_inUse || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse));

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_dropPrefab == null) continue;
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0) text += " ( $piece_container_empty )";
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID())) return Localization.instance.Localize(text + "\n$piece_noaccess");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || m_inventory == null) return false;
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()) || (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (IsInUse() && !m_inUse)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
