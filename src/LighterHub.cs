/*
 * Each cabinet runs a one-second repeating Tick, but only the owning client acts, and only once
 * the configured interval has passed. Refuel plans every amount against a cached count of the
 * container's fuels. It removes the planned fuel from the inventory once per fuel name, then feeds
 * each locally owned burner emptiest first, putting a burner's share back if adding fails. Burners
 * owned elsewhere are requested through LighterNetwork instead. A two-second UpdateVisuals call
 * and the hover text share one throttled Survey, and the static All list lets FedHere check
 * enabled cabinets for a burner.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergerAutomation
{
    // A cabinet with its own Container: the player loads it like a chest, and on every
    // configured interval it tops up every fuel burner within the configured radius with the
    // matching fuel it holds. Burners owned by another client are asked for instead.
    public class LighterHub : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView nview;
        /// <summary>
        /// Time before which Tick skips Refuel; reset after each refuel attempt.
        /// </summary>
        private float nextTick;

        internal static readonly List<LighterHub> All = new List<LighterHub>();

        public GameObject ActiveVisuals;
        public GameObject PhysicalSmoke;

        internal Container Store { get; private set; }

        /// <summary>
        /// Scratch collections reused by each Refuel and Survey call, cleared before use.
        /// </summary>
        private readonly List<Component> inRange = new List<Component>();
        private readonly List<Component> toFill = new List<Component>();
        private readonly List<int> amounts = new List<int>();
        /// <summary>
        /// Per-fuel counts for one Refuel: filled lazily by Stock, then lowered as amounts are
        /// planned so later burners see only what is left.
        /// </summary>
        private readonly Dictionary<string, int> stock = new Dictionary<string, int>();
        /// <summary>
        /// Total to remove from the inventory per fuel name, summed over all planned burners.
        /// </summary>
        private readonly Dictionary<string, int> taken = new Dictionary<string, int>();

        // The prefab names the player configured to be skipped.
        private static readonly NameSet Ignored = new NameSet(System.StringComparer.OrdinalIgnoreCase);

        internal const int MinStoreRows = 1;
        internal const int MaxStoreRows = 8;
        internal const int DefaultStoreRows = 2;

        internal const string NameToken = "$DA_lighter_name";
        /// <summary>
        /// Starting ten seconds in the past makes the first Survey run at once, since the time
        /// since then is already past SurveySeconds.
        /// </summary>
        private float surveyedAt = -10f;

        // The hover survey is refreshed at most once per this many seconds.
        private const float SurveySeconds = 1f;
        /// <summary>
        /// Survey results kept between refreshes for the hover text and visuals.
        /// </summary>
        private int surveyTended;
        private bool surveyHasFuel;
        private readonly List<string> surveyMissing = new List<string>();
        private string surveyNeeds = "";

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            Store = GetComponentInChildren<Container>(true);
            if (nview != null && nview.GetZDO() != null)
            {
                // Without a ZDO neither the refuel tick nor the visuals are scheduled.
                InvokeRepeating("Tick", 2f, 1f);
                InvokeRepeating("UpdateVisuals", 1f, 2f);
            }
        }

        internal bool IsLive { get { return nview != null && nview.IsValid(); } }
        internal bool IsOwner { get { return IsLive && nview.IsOwner(); } }
        internal static float Radius { get { return ValConfig.LighterRadius.Value; } }

        /// <summary>
        /// OnEnable and OnDisable keep All in step with enabled cabinets, and the Contains check
        /// stops a second entry.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        internal static bool IsIgnored(string prefabName) { return Ignored.Contains(ValConfig.LighterIgnoredPieces.Value, prefabName); }

        private void Tick()
        {
            if (!IsOwner || ObjectDB.instance == null) return;
            // Runs every second while owned, before the interval check.
            MultiUserChestIntegration.KeepExclusive(nview);
            if (Time.time < nextTick) return;
            // A configured interval below one second is raised to one: an interval of 0.2 still
            // waits one second.
            nextTick = Time.time + Mathf.Max(1f, ValConfig.LighterInterval.Value);
            try { Refuel(); }
            catch (System.Exception e) { Logger.LogError("[Lighter] refuelling failed: " + e); }
        }

        private void Refuel()
        {
            if (!ValConfig.LighterEnabled.Value || Store == null) return;
            // The chest is in use elsewhere; its contents may change under this tick.
            if (StorageOwnership.IsBusy(Store)) return;
            // Synced before the inventory is read so the counts below match the current contents.
            StorageOwnership.Sync(Store);
            Inventory inv = Store.GetInventory();
            if (inv == null || inv.NrOfItems() == 0) return;

            FuelBurners.InRange(transform.position, Radius, inRange);

            // Emptiest first, so the stock goes where it is needed most.
            stock.Clear();
            toFill.Clear();
            foreach (Component burner in inRange)
            {
                // Room is zero for a hearth whose state is not 1 and for a full tank, so those are
                // skipped before any counting.
                if (FuelBurners.Room(burner) <= 0) continue;
                string fuel = FuelBurners.FuelName(burner);
                if (fuel == null || Stock(inv, fuel) <= 0) continue;
                // A piece owned by another client is requested rather than written to.
                ZNetView view = FuelBurners.ViewOf(burner);
                if (view.IsOwner()) toFill.Add(burner);
                else LighterNetwork.AskFor(view);
            }
            if (toFill.Count == 0) return;
            // Ascending by share filled: a burner at 0.2 is served before one at 0.7, so a short
            // stock reaches the emptier one.
            toFill.Sort((a, b) => FuelBurners.Fill(a).CompareTo(FuelBurners.Fill(b)));

            // Work out every amount against the counted stock before removing anything.
            amounts.Clear();
            taken.Clear();
            foreach (Component burner in toFill)
            {
                string fuel = FuelBurners.FuelName(burner);
                // With 8 wood and two hearths with room 6 then 4: the first gets min(6, 8) = 6 and
                // stock drops to 2, the second gets min(4, 2) = 2, and taken records 8 wood.
                int amount = Mathf.Min(FuelBurners.Room(burner), Stock(inv, fuel));
                amounts.Add(amount);
                if (amount > 0) { stock[fuel] -= amount; taken[fuel] = (taken.TryGetValue(fuel, out int t) ? t : 0) + amount; }
            }
            // Everything is removed before any burner is fed, so an exception while adding can
            // only return fuel, never feed from an uncounted stock.
            foreach (var hit in taken) inv.RemoveItem(hit.Key, hit.Value, -1, false);

            int fed = 0, units = 0;
            for (int i = 0; i < toFill.Count; i++)
            {
                // Zero when the stock ran out for an earlier, emptier burner.
                if (amounts[i] <= 0) continue;
                try { FuelBurners.Add(toFill[i], amounts[i]); }
                catch (System.Exception e) {
                    ItemDrop fuelItem = FuelBurners.FuelItem(toFill[i]);
                    // Returned only when the burner has a fuel item prefab to rebuild the stack
                    // from.
                    if (fuelItem != null) inv.AddItem(fuelItem.gameObject, amounts[i]);
                    Logger.LogWarning("[Lighter] fuelling " + toFill[i].name + " failed; its fuel went back in the tank: " + e.Message);
                    continue;
                }
                fed++;
                units += amounts[i];
            }
            if (fed > 0 && ValConfig.EnableDebugMode.Value)
                Logger.LogInfo($"[Lighter] added {units} fuel to {fed} pieces within {Radius}m.");
        }

        private int Stock(Inventory inv, string fuel)
        {
            // The first call for a fuel counts the inventory. Later calls in the same Refuel
            // return the running remainder left by the planning loop.
            if (!stock.TryGetValue(fuel, out int n)) { n = inv.CountItems(fuel, -1, false); stock[fuel] = n; }
            return n;
        }

        // Whether a cabinet owned here holds this burner's fuel within its radius.
        internal static bool FedHere(Component burner)
        {
            // LighterNetwork's keep check uses this to decide whether to hold on to a burner. It
            // asks only whether fuel is present, not whether the burner has room.
            if (!ValConfig.LighterEnabled.Value) return false;
            string fuel = FuelBurners.FuelName(burner);
            if (fuel == null) return false;
            float max = Radius * Radius;
            foreach (LighterHub hub in All)
            {
                if (hub == null || !hub.IsOwner || hub.Store == null) continue;
                if ((burner.transform.position - hub.transform.position).sqrMagnitude > max) continue;
                Inventory inv = hub.Store.GetInventory();
                if (inv == null) continue;
                if (inv.CountItems(fuel, -1, false) > 0) return true;
            }
            return false;
        }

        // Counts the burners in range, whether any of their fuels is stocked, and which
        // fuels are missing for burners that still have room.
        private void Survey()
        {
            // Hover text and UpdateVisuals both call this, so the burner scan runs at most once
            // per second.
            if (Time.time - surveyedAt < SurveySeconds) return;
            surveyedAt = Time.time;
            surveyTended = 0;
            surveyHasFuel = false;
            surveyMissing.Clear();
            surveyNeeds = "";
            // Results are reset before this return, so a unloaded or disabled cabinet reports
            // nothing in range and no fuel.
            if (!IsLive || !ValConfig.LighterEnabled.Value) return;
            Inventory inv = Store != null ? Store.GetInventory() : null;

            FuelBurners.InRange(transform.position, Radius, inRange);
            surveyTended = inRange.Count;
            foreach (Component burner in inRange)
            {
                string fuel = FuelBurners.FuelName(burner);
                if (fuel == null) continue;
                // Any stocked fuel lights the cabinet even if that burner is full. A fuel counts
                // as missing only for a burner that still has room, and each fuel is listed once.
                if (inv != null && inv.CountItems(fuel, -1, false) > 0) surveyHasFuel = true;
                else if (FuelBurners.Room(burner) > 0 && !surveyMissing.Contains(fuel)) surveyMissing.Add(fuel);
            }
            if (surveyMissing.Count > 0)
            {
                var wanted = new List<string>();
                foreach (string fuel in surveyMissing) wanted.Add(Localization.instance.Localize(fuel));
                // Begins with a newline so GetHoverText can append it as its own line.
                surveyNeeds = "\n" + Localization.instance.Localize("$DA_lighter_needs", string.Join(", ", wanted));
            }
        }

        // Client-side visuals only; a dedicated server skips them.
        private void UpdateVisuals()
        {
            if (!IsLive || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            Survey();
            // Active visuals follow whether any in-range burner's fuel is stocked. Smoke follows
            // the config alone.
            SetActiveSafe(ActiveVisuals, surveyHasFuel);
            SetActiveSafe(PhysicalSmoke, ValConfig.LighterPhysicalSmoke.Value);
        }

        private static void SetActiveSafe(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }

        public string GetHoverText()
        {
            if (!IsLive) return "";
            Survey();
            string text = NameToken;
            if (!ValConfig.LighterEnabled.Value) text += "\n$DA_lighter_disabled";
            else
            {
                // Shown as a whole number: a radius of 12.6 reads as 13.
                string radius = Mathf.RoundToInt(Radius).ToString();
                text += "\n" + (surveyTended > 0
                    ? Localization.instance.Localize("$DA_lighter_status", surveyTended.ToString(), radius)
                    : Localization.instance.Localize("$DA_lighter_nothing", radius));
                text += surveyNeeds;
            }
            // Without access the use prompt is replaced by the no-access line, though the status
            // lines are still shown.
            if (!StorageScan.Permits(transform.position, StorageScan.LocalPlayerId()))
                return Localization.instance.Localize(text + "\n$piece_noaccess");
            return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $DA_lighter_open");
        }

        public string GetHoverName() { return Localization.instance.Localize(NameToken); }
        public float GetHoverOffset() { return 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions are refused. A tap opens the inner container.
            if (hold || Store == null) return false;
            return Store.Interact(user, hold, alt);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
