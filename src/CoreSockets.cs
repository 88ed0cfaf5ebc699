using System;
using System.Collections;
using UnityEngine;

namespace DvergerAutomation;

// A row of socket cradles, one per slot. Installs and removals are asked of
// the owner, which keeps the filled slots as a mask in a persistent ZDO int;
// every peer then shows the filled cradles.
public class CoreSockets : MonoBehaviour
{
    public Switch[] Switches;
    public GameObject[] SlotVisuals;
    public GameObject[] SlotEffects;
    public GameObject ActiveVisuals;
    public string ItemPrefab = "BlackCore";
    public string MaskKey = "DA_seek_cores";
    public string HoverName = "";
    public string AddMessage = "$DA_Add_BlackCore";
    public string RemoveMessage = "$DA_Remove_BlackCore";
    public string NeedMessage = "$DA_Need_BlackCore";
    // live readout shown with the hover; null where there is nothing to say
    internal Func<string> StatusLine;

    private ZNetView nview;
    private int maskHash;
    private string requestRpc;
    private string resultRpc;
    private string revokeRpc;
    private string refreshRpc;
    private int shownMask = -1;
    private Coroutine awaitingMask;
    private const float MaskWait = 5f;

    internal event Action Changed;

    private void Awake()
    {
        nview = GetComponentInParent<ZNetView>();
        maskHash = MaskKey.GetStableHashCode();
        // Every RPC name derives from MaskKey, so two socket rows under one ZNetView need
        // different keys or they share one mask and one set of RPCs.
        requestRpc = MaskKey + "_request";
        resultRpc = MaskKey + "_result";
        revokeRpc = MaskKey + "_revoke";
        refreshRpc = MaskKey + "_refresh";
        if (nview != null && nview.GetZDO() != null)
        {
            // registered on every peer
            nview.Register<int, bool>(requestRpc, RPC_Request);
            nview.Register<int, bool>(resultRpc, RPC_Result);
            nview.Register<int>(revokeRpc, RPC_Revoke);
            nview.Register(refreshRpc, RPC_Refresh);
            var wnt = GetComponentInParent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += OnDestroyedDropCores;
        }
        if (Switches != null)
            for (int i = 0; i < Switches.Length; i++)
                WireSwitch(i);
        // Shows the stored state at load, before the timer's first tick 1s later and every 4s
        // after.
        CheckMask();
        InvokeRepeating(nameof(CheckMaskTimer), 1f, 4f);
    }

    // coroutines stop when disabled, so forget the waiter
    private void OnDisable()
    {
        awaitingMask = null;
    }

    internal int SlotCount => Switches == null ? 0 : Switches.Length;
    private int Mask => nview == null || !nview.IsValid() ? 0 : nview.GetZDO().GetInt(maskHash, 0);
    internal int Count
    {
        get
        {
            // For example, mask 0b101 with three slots gives 2; bits at or above SlotCount are not
            // counted.
            int m = Mask, c = 0;
            for (int i = 0; i < SlotCount; i++)
                if ((m & (1 << i)) != 0) c++;
            return c;
        }
    }

    private bool IsFilled(int slot) => (Mask & (1 << slot)) != 0;

    private GameObject FindItemPrefab()
    {
        return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemPrefab) : null;
    }

    private static string SharedName(GameObject prefab)
    {
        return prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    }

    // --- networking -------------------------------------------------------
    // owner side: the authoritative mask lives in the console's ZDO; a request
    // that would not change it is ignored.
    private void RPC_Request(long sender, int slot, bool insert)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        if (slot < 0 || slot >= SlotCount) return;
        int mask = Mask;
        int bit = 1 << slot;
        // Parsed as ((mask & bit) != 0) == insert. A request for the state the slot already has
        // gets no result, so when two players race for one cradle the loser keeps their core.
        if ((mask & bit) != 0 == insert) return;
        // The ZDO is written before the answers go out, so the requester settles against a mask
        // that already holds the change.
        nview.GetZDO().Set(maskHash, insert ? mask | bit : mask & ~bit);
        nview.InvokeRPC(sender, resultRpc, slot, insert);
        nview.InvokeRPC(ZNetView.Everybody, refreshRpc);
    }

    // the requester could not settle (inventory changed under the round trip)
    private void RPC_Revoke(long sender, int slot)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        if (slot < 0 || slot >= SlotCount || !IsFilled(slot)) return;
        nview.GetZDO().Set(maskHash, Mask & ~(1 << slot));
        nview.InvokeRPC(ZNetView.Everybody, refreshRpc);
    }

    // requester side: settle the item against the answer; if that fails,
    // ask the owner to empty the slot again
    private void RPC_Result(long sender, int slot, bool inserted)
    {
        // Only a failed insert makes Settle return false, so a revoke always empties the slot it
        // names.
        if (!Settle(inserted)) nview.InvokeRPC(revokeRpc, slot);
    }

    private bool Settle(bool inserted)
    {
        var player = Player.m_localPlayer;
        var prefab = FindItemPrefab();
        // With no item definition there is nothing to pay or return, so the change stands.
        if (prefab == null) return true; // unknown item : nothing to settle
        if (player == null)
        {
            // no local player: an insert cannot be paid for, a removed core
            // is handed on for delivery
            if (inserted) return false;
            // A single core, so one removal hands on exactly one item.
            var loose = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            loose.m_stack = 1;
            loose.m_dropPrefab = prefab;
            loose.m_worldLevel = Game.m_worldLevel;
            PlayerDelivery.Give(loose, null, asIfDropped: false);
            return true;
        }
        var inv = player.GetInventory();
        if (inserted)
        {
            var name = SharedName(prefab);
            if (inv.CountItems(name) <= 0) return false; // hands were emptied meanwhile
            inv.RemoveItem(name, 1);
            player.Message(MessageHud.MessageType.Center, AddMessage);
        }
        else
        {
            // A full inventory drops the core half a unit above the player instead of losing it.
            if (!inv.AddItem(prefab, 1))
            {
                var pos = player.transform.position + Vector3.up * 0.5f;
                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity));
            }
            player.Message(MessageHud.MessageType.Center, RemoveMessage);
        }
        return true;
    }

    private void RPC_Refresh(long sender)
    {
        // When the mask already differs it is shown at once; otherwise at most one waiter runs.
        if (CheckMask() || awaitingMask != null) return;
        awaitingMask = StartCoroutine(AwaitMask());
    }

    // the ZDO change may land after the refresh RPC; recheck each frame for
    // a while until it shows
    private IEnumerator AwaitMask()
    {
        // It yields before checking, so the first recheck is a frame later; it gives up after
        // MaskWait seconds of frame time, and the timer covers anything later.
        for (float waited = 0f; waited < MaskWait; waited += Time.deltaTime)
        {
            yield return null;
            if (CheckMask()) break;
        }
        awaitingMask = null;
    }

    // the fallback for liveness : catches any change the refresh path missed
    private void CheckMaskTimer() { CheckMask(); }

    // compares against what was last shown, so both the RPC and the timer can
    // call it; true when the mask had changed
    private bool CheckMask()
    {
        if (nview == null || !nview.IsValid()) return false;
        int mask = Mask;
        if (mask == shownMask) return false;
        // shownMask starts at -1, so the first showing sets the visuals without raising Changed.
        // Each slot is one bit of an int, so up to 31 slots keep the mask non-negative.
        bool first = shownMask < 0;
        shownMask = mask;
        UpdateVisuals(mask);
        if (!first) Changed?.Invoke();
        return true;
    }

    // --- switches ----------------------------------------------------------
    private void WireSwitch(int slot)
    {
        var sw = Switches[slot];
        if (sw == null) return;
        sw.m_onUse = OnSwitchUsed;
        sw.m_onHover = () => GetSwitchHover(slot);
        sw.m_name = HoverName;
    }

    // renames every switch
    internal void SetHoverName(string name)
    {
        HoverName = name;
        if (Switches == null) return;
        foreach (var sw in Switches) if (sw != null) sw.m_name = name;
    }

    private int SlotFor(Switch caller)
    {
        // A switch not in the array gives -1, which OnSwitchUsed refuses.
        return Switches == null ? -1 : Array.IndexOf(Switches, caller);
    }

    // ask only ; the owner decides, and the answer lands in RPC_Result.
    // Using a free cradle installs a core from the inventory; using a filled
    // cradle with empty hands removes it
    private bool OnSwitchUsed(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int slot = SlotFor(caller);
        Player player;
        if (slot < 0 || (player = user as Player) == null) return false;
        // ward check
        if (!PrivateArea.CheckAccess(transform.position)) return false;
        if (nview == null || !nview.IsValid()) return false;
        var prefab = FindItemPrefab();
        if (prefab == null) return false;
        var name = SharedName(prefab);
        bool filled = IsFilled(slot);
        if (item != null)
        {
            // A held item must be the core and the cradle must be free.
            if (filled || item.m_shared.m_name != name) return false;
        }
        if (filled)
        {
            // a removal needs room in the inventory
            if (!player.GetInventory().CanAddItem(prefab, 1))
            { user.Message(MessageHud.MessageType.Center, "$inventory_full"); return false; }
        }
        else if (player.GetInventory().CountItems(name) <= 0)
        { user.Message(MessageHud.MessageType.Center, NeedMessage); return false; }
        nview.InvokeRPC(requestRpc, slot, !filled);
        return true;
    }

    // piece hover : the readout first, then the use prompt
    private string GetSwitchHover(int slot)
    {
        var name = IsFilled(slot) ? RemoveMessage : AddMessage;
        // The readout gets its own line above the prompt.
        var status = StatusLine != null ? StatusLine() + "\n" : "";
        return Localization.instance.Localize($"{status}[<color=yellow><b>$KEY_Use</b></color>] {name}");
    }

    private void UpdateVisuals(int mask)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            bool on = (mask & (1 << i)) != 0;
            if (SlotVisuals != null && i < SlotVisuals.Length) SetActiveSafe(SlotVisuals[i], on);
            if (SlotEffects != null && i < SlotEffects.Length) SetActiveSafe(SlotEffects[i], on);
        }
        SetActiveSafe(ActiveVisuals, mask != 0);
    }

    private static void SetActiveSafe(GameObject go, bool active)
    {
        if (go != null && go.activeSelf != active) go.SetActive(active);
    }

    // the owner drops the installed cores when the piece is destroyed
    private void OnDestroyedDropCores()
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        // Drops one core per filled slot among the first SlotCount; nothing drops when the item is
        // unknown.
        int count = Count;
        var prefab = FindItemPrefab();
        if (count <= 0 || prefab == null) return;
        for (int i = 0; i < count; i++)
        {
            // Scattered within 0.3 of a point half a unit up so the drops do not stack.
            Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, pos, UnityEngine.Random.rotation));
        }
    }
}
