/*
 * Keeps a live index of what the open seeking table can reach: containers found around it and,
 * when allowed, loose drops on the ground, grouped into sorted entries per kind of item. Tick runs
 * on timers: it rescans containers, rescans the ground, prunes dead sources and expired holds, and
 * regroups only when a signature of the sources changes or something marked the index dirty.
 * HoldOff and Release let a taker reserve amounts so grouped totals leave them out while the move
 * is pending. The Harmony patches below attach the table's panel and retrieval to InventoryGui and
 * Game. They also reroute the gamepad's open-chest checks so the panel is treated like an open
 * container.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DvergerAutomation
{
    // Gathers what the storages inside the open table's radius hold and,
    // when allowed, the loose items on the ground within it, grouped into
    // one entry per kind of item. Amounts on their way out are held back
    // until their source changes or they time out.
    internal static class SeekingIndex
    {
        /// <summary>
        /// Container rescans are considered once a second and forced every three seconds. The
        /// ground is rescanned each second, refresh runs every quarter second, and a reserved
        /// amount is held back for at most five seconds.
        /// </summary>
        private const float RescanCheckInterval = 1f;
        private const float RescanInterval = 3f;
        private const float RefreshInterval = 0.25f;
        private const float GroundScanInterval = 1f;
        private const float InFlightSeconds = 5f;

        /// <summary>
        /// Containers from the last rescan, with boat and cart containers appended after the
        /// regular ones; Refresh drops entries whose net view has gone.
        /// </summary>
        internal static readonly List<Container> Chests = new List<Container>();
        internal static readonly List<ItemDrop> Ground = new List<ItemDrop>();
        internal static readonly List<SeekEntry> Entries = new List<SeekEntry>();
        /// <summary>
        /// Outstanding holds; InFlightOn subtracts them from stack sizes while grouping.
        /// </summary>
        private static readonly List<InFlight> Taking = new List<InFlight>();
        private static readonly List<Container> VehicleScratch = new List<Container>();
        /// <summary>
        /// Maps a group key to its entry; only meaningful during a Regroup, which clears it first.
        /// </summary>
        private static readonly Dictionary<string, SeekEntry> Groups = new Dictionary<string, SeekEntry>();
        /// <summary>
        /// Reused set for counting distinct containers per entry, so two stacks of one kind in the
        /// same chest count as one chest.
        /// </summary>
        private static readonly HashSet<Container> ChestsScratch = new HashSet<Container>();
        /// <summary>
        /// Shared buffer for GroupKey, which clears it on every call.
        /// </summary>
        private static readonly StringBuilder KeyBuilder = new StringBuilder();

        /// <summary>
        /// Null while no table is open, which makes Tick do nothing.
        /// </summary>
        private static SeekingTable table;
        private static float nextRescan;
        private static float nextRescanCheck;
        /// <summary>
        /// Registry change counters seen at the last rescan; a mismatch triggers an early rescan.
        /// </summary>
        private static int rescannedAt;
        private static int rescannedExclusions;
        private static float nextRefresh;
        private static float nextGroundScan;
        private static int signature;
        private static bool dirty;
        /// <summary>
        /// Counter that gives each magic item a unique key; reset at the start of every Regroup.
        /// </summary>
        private static int magicIndex;

        /// <summary>
        /// Raised after every Regroup, so readers can compare it to tell that Entries was rebuilt.
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Updated only when rescanning an awake table, so it keeps its last value otherwise.
        /// </summary>
        internal static float Radius { get; private set; }

        internal static bool GroundEnabled
        {
            get { return ValConfig.SeekAllowGround.Value && ValConfig.SeekGroundItems.Value; }
        }

        /// <summary>
        /// Zeroing every timer makes the Tick below rescan, scan the ground, refresh and regroup at
        /// once. Holds from a previously open table are dropped so they cannot reduce the new
        /// counts.
        /// </summary>
        internal static void Open(SeekingTable opened)
        {
            table = opened;
            Taking.Clear();
            Ground.Clear();
            nextRescan = 0f;
            nextRescanCheck = 0f;
            nextRefresh = 0f;
            nextGroundScan = 0f;
            dirty = true;
            Tick();
        }

        /// <summary>
        /// Clearing table stops Tick, and every list is emptied so no references to world objects
        /// are kept after closing.
        /// </summary>
        internal static void Close()
        {
            table = null;
            Chests.Clear();
            Ground.Clear();
            Entries.Clear();
            Groups.Clear();
            Taking.Clear();
            SeekingSearch.ClearCaches();
        }

        /// <summary>
        /// Zeroing nextRefresh with dirty set makes the next Tick refresh and regroup even if the
        /// signature is unchanged.
        /// </summary>
        internal static void MarkDirty()
        {
            dirty = true;
            nextRefresh = 0f;
        }

        /// <summary>
        /// Changes from other tables are ignored. nextRescanCheck is left alone, so the rescan
        /// waits for the next once-a-second check.
        /// </summary>
        internal static void RescanSoon(SeekingTable changed)
        {
            if (changed != table)
            {
                return;
            }
            nextRescan = 0f;
            nextGroundScan = 0f;
            MarkDirty();
        }

        /// <summary>
        /// The parameters are unused; their defaults allow a direct call with no arguments as well
        /// as use as an event handler.
        /// </summary>
        internal static void GroundSettingChanged(object sender = null, EventArgs e = null)
        {
            nextGroundScan = 0f;
            MarkDirty();
        }

        /// <summary>
        /// Example: at time 10 with nextRescanCheck 10 and nextRescan 12, the check runs and sets
        /// the next one to 11, but the rescan is skipped unless a registry counter moved.
        /// </summary>
        internal static void Tick()
        {
            if (table == null)
            {
                return;
            }
            float now = Time.time;
            if (now >= nextRescanCheck)
            {
                nextRescanCheck = now + RescanCheckInterval;
                if (now >= nextRescan || StorageRegistry.Changes != rescannedAt || StorageRegistry.ExclusionChanges != rescannedExclusions)
                {
                    nextRescan = now + RescanInterval;
                    Rescan();
                }
            }
            if (now >= nextGroundScan)
            {
                nextGroundScan = now + GroundScanInterval;
                ScanGround();
            }
            // Refresh below can set dirty again when a drop vanishes or a hold expires, which
            // still forces the regroup.
            if (now < nextRefresh && !dirty)
            {
                return;
            }
            nextRefresh = now + RefreshInterval;
            Refresh();
            int current = Signature();
            if (current != signature || dirty)
            {
                signature = current;
                dirty = false;
                Regroup();
            }
        }

        /// <summary>
        /// Chests is cleared first, so a table that is not awake lists no containers. The counters
        /// are still recorded so the change check doesn't fire again immediately.
        /// </summary>
        private static void Rescan()
        {
            Chests.Clear();
            rescannedExclusions = StorageRegistry.ExclusionChanges;
            if (!table.IsAwake)
            {
                rescannedAt = StorageRegistry.Changes;
                return;
            }
            Radius = table.EffectiveRadius;
            VehicleScratch.Clear();
            StorageScan.Collect(table.transform.position, Radius, StorageScan.LocalPlayerId(), StorageExclusion.Use.Seeker, Chests, ValConfig.SeekFromHoppers.Value, VehicleScratch, ValConfig.SeekFromBoats.Value, ValConfig.SeekFromCarts.Value);
            // Recorded after Collect returns, so the counter stored is the one in effect once
            // collection finished.
            rescannedAt = StorageRegistry.Changes;
            Chests.AddRange(VehicleScratch);
            VehicleScratch.Clear();
        }

        /// <summary>
        /// Distances are compared squared against Radius squared to avoid a square root per drop.
        /// </summary>
        private static void ScanGround()
        {
            if (!GroundEnabled || !table.IsAwake)
            {
                Ground.Clear();
                return;
            }
            Ground.Clear();
            Vector3 centre = table.transform.position;
            float range = Radius * Radius;
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null)
                {
                    continue;
                }
                if ((drop.transform.position - centre).sqrMagnitude > range || !CanTakeFromGround(drop))
                {
                    continue;
                }
                // Each accepted drop is loaded before it is listed, so its item data is ready for
                // grouping.
                drop.Load();
                Ground.Add(drop);
            }
        }

        /// <summary>
        /// Rejects drops without a valid net view, drops flagged as pieces in their ZDO, items
        /// missing shared data, a drop prefab or an icon, and fish still in water.
        /// </summary>
        internal static bool CanTakeFromGround(ItemDrop drop)
        {
            ZNetView view = drop.m_nview;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (view.GetZDO().GetBool(ZDOVars.s_piece, false))
            {
                return false;
            }
            ItemDrop.ItemData item = drop.m_itemData;
            if (item == null || item.m_shared == null || item.m_dropPrefab == null)
            {
                return false;
            }
            if (item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
            {
                return false;
            }
            // a fish still swimming is not a loose item
            Fish fish = drop.GetComponent<Fish>();
            return fish == null || fish.IsOutOfWater();
        }

        /// <summary>
        /// Lists are walked backwards so RemoveAt doesn't skip the following element. Removing a
        /// container doesn't set dirty because the change in count already alters the signature.
        /// </summary>
        private static void Refresh()
        {
            for (int i = Chests.Count - 1; i >= 0; i--)
            {
                Container chest = Chests[i];
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid())
                {
                    Chests.RemoveAt(i);
                }
                else
                {
                    StorageOwnership.Sync(chest);
                }
            }
            for (int i = Ground.Count - 1; i >= 0; i--)
            {
                ItemDrop drop = Ground[i];
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid())
                {
                    Ground.RemoveAt(i);
                    dirty = true;
                }
            }
            float now = Time.time;
            // A hold ends when its source changed or after five seconds; one made at time 20 is
            // dropped on the first refresh after 25 even if nothing moved.
            for (int i = Taking.Count - 1; i >= 0; i--)
            {
                InFlight take = Taking[i];
                if (Moved(take) || now - take.Since > InFlightSeconds)
                {
                    Taking.RemoveAt(i);
                    dirty = true;
                }
            }
        }

        /// <summary>
        /// For ground holds Revision is the stack size when the hold was made, so any change in
        /// that stack or a destroyed drop counts as moved. For containers it is the registry
        /// version.
        /// </summary>
        private static bool Moved(InFlight take)
        {
            if (take.Ground)
            {
                if (take.Drop == null || take.Drop.m_nview == null || !take.Drop.m_nview.IsValid())
                {
                    return true;
                }
                return take.Drop.m_itemData.m_stack != take.Revision;
            }
            return take.Chest == null || StorageRegistry.Version(take.Chest) != take.Revision;
        }

        /// <summary>
        /// Mixes counts, instance ids and registry versions of containers, and instance id plus
        /// stack size of each drop. Sums keep it independent of list order. The int multiplications
        /// can overflow and wrap.
        /// </summary>
        private static int Signature()
        {
            int chests = Chests.Count * 31 + Ground.Count;
            int versions = 0;
            foreach (Container chest in Chests)
            {
                chests += chest.GetInstanceID() * 397;
                versions += StorageRegistry.Version(chest);
            }
            int drops = 0;
            foreach (ItemDrop drop in Ground)
            {
                drops += Mix(drop.GetInstanceID() * 397 + drop.m_itemData.m_stack);
            }
            return (chests * 486187739 + versions) * 486187739 + drops;
        }

        /// <summary>
        /// The 32-bit MurmurHash3 finalizer. It spreads each drop's id and stack before summing, so
        /// close inputs don't give simply related sums.
        /// </summary>
        private static int Mix(int value)
        {
            int first = (value ^ (int)((uint)value >> 16)) * unchecked((int)0x85EBCA6B);
            int second = (first ^ (int)((uint)first >> 13)) * unchecked((int)0xC2B2AE35);
            return second ^ (int)((uint)second >> 16);
        }

        /// <summary>
        /// Rebuilds from scratch: container items first, then ground drops. It then counts sources
        /// per entry, sorts, and bumps Version.
        /// </summary>
        private static void Regroup()
        {
            Entries.Clear();
            Groups.Clear();
            magicIndex = 0;
            foreach (Container chest in Chests)
            {
                Inventory inventory = chest.GetInventory();
                if (inventory == null)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    Add(new SeekSource { Chest = chest, Item = item });
                }
            }
            foreach (ItemDrop drop in Ground)
            {
                if (drop != null)
                {
                    Add(new SeekSource { Drop = drop, Ground = true, Item = drop.m_itemData });
                }
            }
            foreach (SeekEntry entry in Entries)
            {
                ChestsScratch.Clear();
                int groundDrops = 0;
                foreach (SeekSource source in entry.Sources)
                {
                    if (source.Ground)
                    {
                        groundDrops++;
                    }
                    else
                    {
                        ChestsScratch.Add(source.Chest);
                    }
                }
                entry.Chests = ChestsScratch.Count;
                entry.GroundDrops = groundDrops;
            }
            ChestsScratch.Clear();
            // Sorting happens after all entries are filled, because Compare reads Name and
            // CategoryOrder, which are set when an entry is created.
            Entries.Sort(Compare);
            Version++;
        }

        /// <summary>
        /// Example: a stack of 50 with 20 held off adds 30 to its entry's Total, while a stack
        /// fully held off adds no source at all.
        /// </summary>
        private static void Add(SeekSource source)
        {
            ItemDrop.ItemData item = source.Item;
            if (item == null || item.m_shared == null)
            {
                return;
            }
            if (item.m_dropPrefab == null)
            {
                return;
            }
            int available = item.m_stack - InFlightOn(item);
            if (available <= 0)
            {
                return;
            }
            // magic items never stack together, each gets an entry of its own
            bool magic = EpicLootIntegration.IsMagicItem(item);
            // The first item of a kind becomes the entry's Sample and is the only one categorized
            // and described.
            string key = magic ? "magic#" + (magicIndex++).ToString() : GroupKey(item);
            if (!Groups.TryGetValue(key, out SeekEntry entry))
            {
                entry = new SeekEntry { Sample = item, Magic = magic };
                Categorize(entry);
                SeekingSearch.Describe(entry);
                Groups[key] = entry;
                Entries.Add(entry);
            }
            entry.Total += available;
            entry.Sources.Add(source);
        }

        /// <summary>
        /// Orders by category position, then name ignoring case under the current culture, then
        /// higher quality first because the last comparison is reversed.
        /// </summary>
        private static int Compare(SeekEntry left, SeekEntry right)
        {
            int order = left.CategoryOrder.CompareTo(right.CategoryOrder);
            if (order != 0)
            {
                return order;
            }
            int name = string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
            if (name != 0)
            {
                return name;
            }
            return right.Sample.m_quality.CompareTo(left.Sample.m_quality);
        }

        /// <summary>
        /// The first covering category wins. Unmatched items get an order one past the last
        /// category so they sort at the end, and their Category keeps its default.
        /// </summary>
        private static void Categorize(SeekEntry entry)
        {
            DepositCategory[] categories = DepositCategories.All;
            for (int i = 0; i < categories.Length; i++)
            {
                if (DepositCategories.Covers(categories[i], entry.Sample))
                {
                    entry.Category = categories[i];
                    entry.CategoryOrder = i;
                    return;
                }
            }
            entry.CategoryOrder = categories.Length;
        }

        /// <summary>
        /// Stackable items group by name, quality, world level and cheated flag only.
        /// </summary>
        private static string GroupKey(ItemDrop.ItemData item)
        {
            KeyBuilder.Clear();
            KeyBuilder.Append(item.m_shared.m_name).Append('|').Append(item.m_quality).Append('|').Append(item.m_worldLevel).Append('|').Append(item.m_cheated);
            if (item.m_shared.m_maxStackSize > 1)
            {
                return KeyBuilder.ToString();
            }
            // single items also differ by variant, crafter, durability and custom data
            KeyBuilder.Append('|').Append(item.m_variant).Append('|').Append(item.m_crafterID).Append('|').Append(item.m_crafterName).Append('|').Append(item.m_dropPrefab != null ? item.m_dropPrefab.name : "").Append('|').Append(Mathf.RoundToInt(item.m_durability * 100f));
            ItemIdentity.AppendCustomData(KeyBuilder, item);
            return KeyBuilder.ToString();
        }

        /// <summary>
        /// Matches holds by reference to the same item data object and sums every hold on it.
        /// </summary>
        internal static int InFlightOn(ItemDrop.ItemData item)
        {
            int amount = 0;
            foreach (InFlight take in Taking)
            {
                if (take.Item == item)
                {
                    amount += take.Amount;
                }
            }
            return amount;
        }

        /// <summary>
        /// Snapshots the source's revision so Moved can end the hold once the source changes. The
        /// returned hold is what Release expects; unreleased holds expire after five seconds.
        /// </summary>
        internal static InFlight HoldOff(SeekSource source, int amount)
        {
            InFlight take = new InFlight
            {
                Chest = source.Chest,
                Drop = source.Drop,
                Ground = source.Ground,
                Item = source.Item,
                Amount = amount,
                Revision = source.Ground ? source.Drop.m_itemData.m_stack : StorageRegistry.Version(source.Chest),
                Since = Time.time
            };
            Taking.Add(take);
            MarkDirty();
            return take;
        }

        /// <summary>
        /// Holds already removed are skipped by List.Remove. MarkDirty runs once for the whole
        /// batch.
        /// </summary>
        internal static void Release(List<InFlight> takes)
        {
            foreach (InFlight take in takes)
            {
                Taking.Remove(take);
            }
            MarkDirty();
        }

        internal static void Release(InFlight take)
        {
            Taking.Remove(take);
            MarkDirty();
        }

        /// <summary>
        /// Revision holds a stack size for ground holds and a registry version for container holds,
        /// as chosen by Ground.
        /// </summary>
        internal sealed class InFlight
        {
            internal Container Chest;
            internal ItemDrop Drop;
            internal bool Ground;
            internal ItemDrop.ItemData Item;
            internal int Amount;
            internal int Revision;
            internal float Since;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_SeekingTable_Patch
    {
        /// <summary>
        /// An exception is logged and the panel closed instead of escaping the game's Update.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                SeekingTablePanel.Update(__instance);
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("[Seeking Table] updating the window failed: {0}", ex));
                SeekingTablePanel.Close();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGui_Hide_SeekingTable_Patch
    {
        private static void Postfix()
        {
            SeekingTablePanel.Close();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    internal static class InventoryGui_OnDestroy_SeekingTable_Patch
    {
        private static void Postfix()
        {
            SeekingTablePanel.Forget();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSplitOk")]
    internal static class InventoryGui_OnSplitOk_SeekingTable_Patch
    {
        /// <summary>
        /// Only split dialogs opened with the panel's marker inventory are handled; others run the
        /// game's own handler.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (!SeekingTablePanel.IsSplitMarker(__instance.m_splitInventory))
            {
                return true;
            }
            // The slider value is truncated to a whole amount. The split fields are cleared before
            // hiding the dialog, and returning false skips the game's handler.
            int amount = (int)__instance.m_splitDialog.m_splitSlider.value;
            __instance.m_splitItem = null;
            __instance.m_splitInventory = null;
            __instance.HideSplitDialog();
            SeekingTablePanel.TakeFromDialog(amount);
            return false;
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_SeekingTable_Patch
    {
        /// <summary>
        /// Retrieval state is reset whenever a game session starts.
        /// </summary>
        private static void Postfix()
        {
            SeekingRetrieval.Reset();
        }
    }

    [HarmonyPatch(typeof(Game), "Update")]
    internal static class Game_Update_SeekingTable_Patch
    {
        private static void Postfix()
        {
            // Errors are logged, not rethrown, so a failing retry doesn't break the game's Update.
            try
            {
                SeekingRetrieval.Tick();
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("[Seeking Table] retrying a take failed: {0}", ex));
            }
        }
    }

    // Lets the gamepad treat the table's window like an open chest.
    internal static class SeekingFocus
    {
        /// <summary>
        /// Used in place of IsContainerOpen inside patched InventoryGui methods, so the open panel
        /// counts as an open chest.
        /// </summary>
        internal static bool ContainerOrSeekOpen(InventoryGui gui)
        {
            return gui.IsContainerOpen() || SeekingTablePanel.IsOpen;
        }

        /// <summary>
        /// The instance call leaves the InventoryGui on the stack, which becomes the single
        /// argument of the static replacement, so the stack shape is unchanged. If no call is
        /// found, the instructions come back unchanged with a warning.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, string method)
        {
            MethodInfo original = AccessTools.Method(typeof(InventoryGui), "IsContainerOpen");
            MethodInfo replacement = AccessTools.Method(typeof(SeekingFocus), "ContainerOrSeekOpen");
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            bool replaced = false;
            foreach (CodeInstruction code in codes)
            {
                if (code.Calls(original))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                    replaced = true;
                }
            }
            if (!replaced)
            {
                Logger.LogWarning("[Seeking Table] could not find the open-chest check in InventoryGui." + method + "; a controller may not reach the table's window.");
            }
            return codes;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
    internal static class InventoryGui_UpdateGamepad_SeekingTable_Patch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SeekingFocus.Rewrite(instructions, "UpdateGamepad");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetActiveGroup", new Type[] { typeof(int), typeof(bool) })]
    internal static class InventoryGui_SetActiveGroup_SeekingTable_Patch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SeekingFocus.Rewrite(instructions, "SetActiveGroup");
        }

        // Runs after the group switch so the panel's focus follows the newly active group.
        private static void Postfix(InventoryGui __instance)
        {
            SeekingTablePanel.SyncFocus(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "MoveToLowerInventoryGrid")]
    internal static class InventoryGui_MoveToLowerInventoryGrid_SeekingTable_Patch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SeekingFocus.Rewrite(instructions, "MoveToLowerInventoryGrid");
        }

        /// <summary>
        /// Runs after the original move so the panel can take focus when navigation comes down from
        /// above.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            SeekingTablePanel.EnterFromAbove(__instance);
        }
    }
}
