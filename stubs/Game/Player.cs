// Stand-in for the game's player and session: Character/Humanoid/Player (the local player, its
// pack, the messages it was shown, kept so they can be read), PlayerProfile, Game (Start and
// Update, the world level), Localization (the game's English tokens plus registered ones, with
// arguments filled in), MessageHud, Hud (its build menu's search field) and ZInput.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GUIFramework;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { }
}

public class Character : MonoBehaviour
{
    /// <summary>Stand-in only: every message shown to this character, localized.</summary>
    [NonSerialized] public readonly List<string> Messages = new List<string>();

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        string text = Localization.instance.Localize(msg);
        if (amount > 0) text += " x" + amount;
        Messages.Add(text);
    }
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public EffectList m_dropEffects = new EffectList();
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] private ZNetView nview;
    [NonSerialized] private readonly HashSet<string> uniques = new HashSet<string>();

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public ZDOID GetZDOID() => nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// Always false in this stub, while the game reports whether the player is in the middle of a
    /// teleport.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool HaveUniqueKey(string name) => uniques.Contains(name);
    public void AddUniqueKey(string name) => uniques.Add(name);

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
        => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    public bool Pickup(ItemDrop drop)
    {
        if (!drop.CanPickup()) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!m_inventory.AddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        ShowPickupMessage(item, item.m_stack);
        ZNetScene.instance.Destroy(drop.gameObject);
        return true;
    }
}

public class PlayerProfile
{
    private readonly long id;
    public PlayerProfile(long id) { this.id = id; }
    public long GetPlayerID() => id;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    [NonSerialized] public PlayerProfile m_playerProfile = new PlayerProfile(1001);

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class Localization
{
    private static Localization current;
    public static Localization instance => current ??= new Localization();

    private static readonly Regex Token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["piece_noaccess"] = "You have no access here",
        ["inventory_full"] = "Inventory full",
        ["inventory_pickup"] = "Pick up",
        ["msg_dropped"] = "Dropped",
        ["msg_added"] = "Added",
        ["msg_cantpickup"] = "You can't pick that up",
        ["msg_noroom"] = "No room",
        ["msg_cantopen"] = "You can't open this",
        ["msg_inuse"] = "In use",
        ["piece_container_empty"] = "Empty",
        ["piece_container_open"] = "Open",
        ["piece_fire_fuel"] = "Fuel",
        ["piece_chest"] = "Chest",
        ["hud_search"] = "Search",
    };

    /// <summary>Adds or replaces English words, by token without the '$'.</summary>
    public void AddWords(IDictionary<string, string> more) { foreach (var pair in more) words[pair.Key] = pair.Value; }

    public string Localize(string text)
        => Token.Replace(text ?? "", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    public string Localize(string text, params string[] args)
    {
        string done = Localize(text);
        for (int i = 0; i < args.Length; i++) done = done.Replace("{" + i + "}", args[i]);
        return done;
    }
}

public class Hud : MonoBehaviour
{
    public class BuildMenu { public GuiInputField m_searchField; }
    public static Hud instance;
    public BuildMenu m_buildUi = new BuildMenu();
    private void Awake() { instance = this; }
}

public static class ZInput
{
    public static bool GamepadActive;
    public static readonly HashSet<string> Pressed = new HashSet<string>();
    public static bool IsGamepadActive() => GamepadActive;
    public static bool GetButtonDown(string name) => Pressed.Contains(name);
}
