/*
 * Tracks every Container that wakes with a ZDO, so that scans walk a list instead of the scene.
 * Classify records which holder a store was reached through. The registry also lets Container.Load
 * skip redundant reads. After a load or save it remembers the stored item bytes, and a later load
 * whose revision moved but whose bytes are identical is reported done. A change seen on a
 * non-owner drops that memory. Remembering or forgetting bumps the store's Version. Changes and
 * ExclusionChanges are counters callers can compare to notice that the set of stores or their
 * flags moved.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergerAutomation
{
    /// Every store, known when it wakes, so a scan is a walk over this and not the world.
    internal static class StorageRegistry
    {
        /// What a chest was reached through.
        internal enum Kind : byte { Other, Chest, Vehicle, DepositBox, HopperStore, LighterTank, GrinderStore, GrinderFeed }

        /// <summary>
        /// Holder is the component the store was classified by. Version counts calls to Matched and
        /// Diverged. Items holds the bytes last matched, and Known says whether they can be used.
        /// Excluded holds the exclusion flags last read.
        /// </summary>
        sealed class Entry
        {
            internal Kind Kind;
            internal MonoBehaviour Holder;
            internal int Version;
            internal byte[] Items;
            internal bool Known;
            internal StorageExclusion.Use Excluded;
        }

        static readonly Dictionary<Container, Entry> Entries = new Dictionary<Container, Entry>();
        static readonly List<Container> Live = new List<Container>();
        /// <summary>
        /// Keyed by prefab hash, so each prefab's name is tested only once.
        /// </summary>
        static readonly Dictionary<int, bool> WorldLootByPrefab = new Dictionary<int, bool>();

        /// <summary>
        /// Counts registrations and removals of destroyed stores.
        /// </summary>
        internal static int Changes { get; private set; }
        /// Counts only changes of a store's exclusion flags.
        internal static int ExclusionChanges { get; private set; }

        internal static void Register(Container container)
        {
            // A second Awake for the same container is ignored.
            if (Entries.ContainsKey(container)) return;
            Entry entry = new Entry { Excluded = StorageExclusion.Read(container.m_nview) };
            Classify(container, entry);
            Entries[container] = entry;
            Live.Add(container);
            Changes++;
        }

        static void Classify(Container container, Entry entry)
        {
            entry.Kind = Kind.Other;
            // The order matters, and the first hit wins. A feed is checked on the container
            // itself, then hubs are looked for in its parents, then vehicles. A store under both a
            // hub and a cart therefore counts as the hub's.
            if (Take(entry, container.GetComponent<GrinderFeed>(), Kind.GrinderFeed)) return;
            if (Take(entry, container.GetComponentInParent<AutomationHub>(), Kind.DepositBox)) return;
            if (Take(entry, container.GetComponentInParent<HopperHub>(), Kind.HopperStore)) return;
            if (Take(entry, container.GetComponentInParent<LighterHub>(), Kind.LighterTank)) return;
            if (Take(entry, container.GetComponentInParent<GrinderHub>(), Kind.GrinderStore)) return;
            // m_wagon is used when set; otherwise the parents are searched.
            Vagon vagon = container.m_wagon != null ? container.m_wagon : container.GetComponentInParent<Vagon>();
            if (Take(entry, vagon, Kind.Vehicle)) return;
            if (Take(entry, container.GetComponentInParent<Ship>(), Kind.Vehicle)) return;
            // Only pieces that are not world loot become Chest; anything else stays Other with no
            // Holder.
            if (container.m_nview.GetComponent<Piece>() != null && !IsWorldLoot(container.m_nview)) entry.Kind = Kind.Chest;
        }

        internal static bool IsWorldLoot(ZNetView nview)
        {
            int prefab = nview.GetZDO().GetPrefab();
            if (WorldLootByPrefab.TryGetValue(prefab, out bool cached)) return cached;
            string name = Utils.GetPrefabName(nview.gameObject);
            // Name tests ignore case, so any prefab whose name begins with either prefix counts as
            // world loot.
            cached = name.StartsWith("TreasureChest_", StringComparison.OrdinalIgnoreCase)
                  || name.StartsWith("loot_chest_", StringComparison.OrdinalIgnoreCase);
            WorldLootByPrefab[prefab] = cached;
            return cached;
        }

        static bool Take(Entry entry, MonoBehaviour holder, Kind kind)
        {
            if (holder == null) return false;
            entry.Kind = kind;
            entry.Holder = holder;
            return true;
        }

        internal static Kind KindOf(Container container)
        {
            // A null or unregistered container reports Other.
            return container != null && Entries.TryGetValue(container, out Entry entry) ? entry.Kind : Kind.Other;
        }

        internal static bool IsMachineStore(Container container)
        {
            Kind kind = KindOf(container);
            return kind == Kind.HopperStore || kind == Kind.LighterTank || kind == Kind.GrinderStore;
        }

        internal static T HolderOf<T>(Container container) where T : MonoBehaviour
        {
            return container != null && Entries.TryGetValue(container, out Entry entry) ? entry.Holder as T : null;
        }

        internal static int Version(Container container)
        {
            // An unregistered container gives -1, which a real Version never equals because
            // versions start at 0 and only rise.
            return container != null && Entries.TryGetValue(container, out Entry entry) ? entry.Version : -1;
        }

        /// By the square of the distance.
        internal static void InRange(Vector3 center, float radius, List<Container> into)
        {
            Sweep();
            // Comparing squared distances avoids a square root; with radius 10 the limit is 100,
            // so a store 9 away (81) is included.
            float limit = radius * radius;
            foreach (Container container in Live)
                if ((container.transform.position - center).sqrMagnitude <= limit) into.Add(container);
        }

        internal static void OfKind(Kind kind, List<Container> into)
        {
            Sweep();
            // Sweep keeps Live and Entries in step, so every container in Live has an entry.
            foreach (Container container in Live) if (Entries[container].Kind == kind) into.Add(container);
        }

        static void Sweep()
        {
            int write = 0;
            // Compacts Live in place and keeps its order. Destroyed containers test equal to null
            // in Unity and are removed along with their entries.
            for (int i = 0; i < Live.Count; i++)
            {
                Container container = Live[i];
                if (container == null) { Entries.Remove(container); Changes++; continue; }
                Live[write++] = container;
            }
            Live.RemoveRange(write, Live.Count - write);
        }

        /// Rereads a store's exclusion flags and counts a change.
        internal static void CheckExclusions(Container container)
        {
            if (!Entries.TryGetValue(container, out Entry entry)) return;
            StorageExclusion.Use now = StorageExclusion.Read(container.m_nview);
            // Only an actual change of flags bumps ExclusionChanges.
            if (now == entry.Excluded) return;
            entry.Excluded = now;
            ExclusionChanges++;
        }

        /// A load is skipped when the stored item bytes are the same as the ones last matched,
        /// and revisions only decide when to compare.
        internal static bool SkipsLoad(Container container)
        {
            ZNetView view = container.m_nview;
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            // Flags are reread whenever the revision moved, before any early return, so they stay
            // current even when the load is not skipped.
            if (zdo.DataRevision != container.m_lastRevision) CheckExclusions(container);
            // No skip when the revision has not moved or the container is in use.
            if (zdo.DataRevision == container.m_lastRevision || container.m_inUse) return false;
            if (!Entries.TryGetValue(container, out Entry entry) || !entry.Known) return false;
            byte[] now = zdo.GetByteArray(ZDOVars.s_items);
            // Identical bytes mean the inventory already matches the stored data, so the new
            // revision is marked as loaded.
            if (!SameBytes(entry.Items, now)) return false;
            container.m_lastRevision = zdo.DataRevision;
            entry.Items = now;
            return true;
        }

        internal static void Matched(Container container)
        {
            if (!Entries.TryGetValue(container, out Entry entry)) return;
            ZNetView view = container.m_nview;
            // Bytes are remembered only when the view is valid; otherwise the cache is off until
            // the next Matched.
            entry.Known = view != null && view.IsValid();
            entry.Items = entry.Known ? view.GetZDO().GetByteArray(ZDOVars.s_items) : null;
            entry.Version++;
        }

        /// Make sure no cache is kept from this chest.
        internal static void Diverged(Container container)
        {
            if (!Entries.TryGetValue(container, out Entry entry)) return;
            entry.Known = false;
            entry.Items = null;
            entry.Version++;
        }

        static bool SameBytes(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    internal static class Container_Load_StorageRegistry_Patch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Container __instance, ref bool __result, out bool __state)
        {
            __state = false;
            // __state marks that the original Load ran, so Postfix records bytes only then, and
            // only if Load returned true.
            if (!StorageRegistry.SkipsLoad(__instance)) { __state = true; return true; }
            __result = true;
            // Skipping the original Load while reporting success.
            return false;
        }

        private static void Postfix(Container __instance, bool __result, bool __state)
        { if (__state && __result) StorageRegistry.Matched(__instance); }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    internal static class Container_Save_StorageRegistry_Patch
    { private static void Postfix(Container __instance) { StorageRegistry.Matched(__instance); } }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class Container_Awake_StorageRegistry_Patch
    {
        private static void Postfix(Container __instance)
        {
            // Containers without a ZDO are never registered.
            if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null) return;
            StorageRegistry.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged))]
    internal static class Container_OnContainerChanged_StorageRegistry_Patch
    {
        private static void Prefix(Container __instance)
        {
            // Only on a peer that does not own the ZDO and is not loading: a change there can
            // leave the local inventory out of step with the stored bytes, so the cached bytes are
            // dropped.
            if (__instance.m_loading || __instance.m_nview == null || !__instance.m_nview.IsValid()
                || __instance.m_nview.IsOwner()) return;
            StorageRegistry.Diverged(__instance);
        }
    }
}
