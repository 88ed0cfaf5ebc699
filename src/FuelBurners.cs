using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergerAutomation
{
    // Hearths, cooking stations and furnaces: the pieces the lighter keeps fed. Three vanilla
    // classes with three field layouts, answered here behind one set of helpers.
    //
    // Burners register themselves when they wake, so readers walk this list instead of
    // searching the scene. Destroyed entries are swept when the list doubles past the last
    // sweep's survivors, or when a scan runs into one.
    internal static class FuelBurners
    {
        // View, Piece and Prefab are resolved once at registration.
        private struct Entry
        {
            internal Component Burner;
            internal ZNetView View;
            internal Piece Piece;
            internal string Prefab;
        }

        private static readonly List<Entry> All = new List<Entry>();
        private static readonly HashSet<Component> Known = new HashSet<Component>();
        private static int sweptAt;

        // Called from Fireplace.Awake and CookingStation.Awake.
        internal static void Register(Component burner)
        {
            if (burner == null || !Burns(burner)) return;
            ZNetView view = ViewOf(burner);
            // A burner without a ZDO when it registers is not listed at all.
            if (view == null || view.GetZDO() == null) return;
            // A second registration of the same component is ignored, so a burner is never listed
            // twice.
            if (!Known.Add(burner)) return;
            All.Add(new Entry
            {
                Burner = burner,
                View   = view,
                Piece  = burner.GetComponentInParent<Piece>(),
                Prefab = Utils.GetPrefabName(view.gameObject)
            });
            // Sweeps once the list passes twice the survivors of the last sweep plus 64: the first
            // at 65 entries, and after 100 survivors the next at 265.
            if (All.Count > sweptAt * 2 + 64) Sweep();
        }

        private static void Sweep()
        {
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i].Burner == null)
                {
                    // The destroyed entry's key is dropped too, so Known does not keep growing.
                    Known.Remove(All[i].Burner);
                    All.RemoveAt(i);
                }
            sweptAt = All.Count;
        }

        // Into a caller-owned list, so repeated scans do not allocate a new one each time.
        // Only valid, player-placed pieces that are not on the ignore list are returned.
        internal static void InRange(Vector3 center, float radius, List<Component> into)
        {
            into.Clear();
            bool lost = false;
            // Squared distances avoid a square root: a radius of 10 compares against 100.
            float max = radius * radius;
            for (int i = 0; i < All.Count; i++)
            {
                Entry e = All[i];
                // Sweeping waits until the loop ends, because removing entries during this forward
                // walk would skip the next one.
                if (e.Burner == null) { lost = true; continue; }
                if ((e.Burner.transform.position - center).sqrMagnitude > max) continue;
                // These checks run on every scan because validity and placement can change after
                // registration.
                if (e.View == null || !e.View.IsValid() || e.Piece == null || !e.Piece.IsPlacedByPlayer()) continue;
                if (LighterHub.IsIgnored(e.Prefab)) continue;
                into.Add(e.Burner);
            }
            if (lost) Sweep();
        }

        // Whether this is a piece that takes fuel by hand: refillable hearths, fuelled cooking
        // stations, and smelters that take no ore.
        private static bool Burns(Component burner)
        {
            switch (burner)
            {
                case Fireplace f: return f.m_canRefill && !f.m_infiniteFuel && f.m_fuelItem != null && f.m_maxFuel > 0;
                case CookingStation c: return c.m_useFuel && c.m_fuelItem != null && c.m_maxFuel > 0;
                case Smelter s: return s.m_maxOre <= 0 && s.m_fuelItem != null && s.m_maxFuel > 0;
                default: return false;
            }
        }

        internal static ZNetView ViewOf(Component burner)
        {
            switch (burner)
            {
                case Fireplace f: return f.m_nview;
                case CookingStation c: return c.m_nview;
                case Smelter s: return s.m_nview;
                default: return null;
            }
        }

        // The fuel item's shared name, or null when the burner has no usable fuel item.
        internal static string FuelName(Component burner)
        {
            ItemDrop item = FuelItem(burner);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return null;
            return item.m_itemData.m_shared.m_name;
        }

        internal static ItemDrop FuelItem(Component burner)
        {
            switch (burner)
            {
                case Fireplace f: return f.m_fuelItem;
                case CookingStation c: return c.m_fuelItem;
                case Smelter s: return s.m_fuelItem;
                default: return null;
            }
        }

        private static float MaxFuel(Component burner)
        {
            switch (burner)
            {
                case Fireplace f: return f.m_maxFuel;
                case CookingStation c: return c.m_maxFuel;
                case Smelter s: return s.m_maxFuel;
                default: return 0f;
            }
        }

        // Share of the tank already in. A piece without a tank reports 1.
        internal static float Fill(Component burner)
        {
            float max = MaxFuel(burner);
            // A tankless piece counts as full, so it sorts last and nothing divides by zero.
            if (max <= 0f) return 1f;
            return Fuel(burner) / max;
        }

        internal static float Fuel(Component burner)
        {
            ZNetView view = ViewOf(burner);
            return view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }

        // How many whole units may be added now: a hearth accepts only while its state is 1.
        // Zero for an unloaded burner.
        internal static int Room(Component burner)
        {
            ZNetView view = ViewOf(burner);
            if (view == null || !view.IsValid()) return 0;
            // A missing state reads as 1, so a hearth that never stored one still accepts fuel.
            if (burner is Fireplace && view.GetZDO().GetInt(ZDOVars.s_state, 1) != 1) return 0;
            // Only whole units fit: max 10 and fuel 7.4 give 2. Fuel above max gives 0, not a
            // negative amount.
            return Mathf.Max(0, Mathf.FloorToInt(MaxFuel(burner) - Fuel(burner)));
        }

        // Fireplaces through their own RPC; the other two by setting the fuel directly and
        // playing their fuel-added effect.
        internal static void Add(Component burner, int units)
        {
            if (units <= 0) return;
            switch (burner)
            {
                case Fireplace f:
                    f.m_nview.InvokeRPC("RPC_AddFuelAmount", (float)units);
                    break;
                case CookingStation c:
                    c.SetFuel(c.GetFuel() + units);
                    c.m_fuelAddedEffects.Create(c.transform.position, c.transform.rotation, c.transform);
                    break;
                case Smelter s:
                    s.SetFuel(s.GetFuel() + units);
                    s.m_fuelAddedEffects.Create(s.transform.position, s.transform.rotation, s.transform);
                    break;
            }
        }

        internal static Component Find(GameObject root)
        {
            if (root == null) return null;
            // Fireplace is tried first, then CookingStation, then Smelter. A child that takes no
            // fuel falls through to the next kind.
            Component c = root.GetComponentInChildren<Fireplace>();
            if (c != null && Burns(c)) return c;
            c = root.GetComponentInChildren<CookingStation>();
            if (c != null && Burns(c)) return c;
            c = root.GetComponentInChildren<Smelter>();
            return c != null && Burns(c) ? c : null;
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class Fireplace_Awake_Lighter_Patch
    {
        /// <summary>
        /// Postfix, so the fields Awake sets, such as m_nview, are already assigned when Burns and
        /// ViewOf read them.
        /// </summary>
        private static void Postfix(Fireplace __instance) { FuelBurners.Register(__instance); }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookingStation_Awake_Lighter_Patch
    {
        private static void Postfix(CookingStation __instance) { FuelBurners.Register(__instance); }
    }
}
