/*
 * Builds the exclusion buttons once when the inventory panel wakes, then, on each container
 * update, works out which ones apply to the open container. The row is laid out again only when
 * the container or the visible set changes, and each icon is repainted only when its cached
 * Painted state differs from the chest's current bits. Attach, Refresh and Closed share static
 * state (anchor, placedFor, and each Toggle's button and Painted value). Refresh does nothing
 * until Attach has created both buttons.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DvergerAutomation;

// Per chest "exclusion" toggles: one icon button per storage feature, laid out in a row
// next to the vanilla Stack All button. The Autosorter toggle (first in the row) excludes
// the chest from the Autosorter network; the Seeker toggle (second in the row) excludes
// it from Seek. A click flips the chest's exclusion flag for that feature.
internal static class ChestToggles
{
    /// <summary>
    /// Pulls the icon 5 units in from every button edge through its offsets.
    /// </summary>
    private const float IconInset = 5f;
    private const float StrikeWidth = 4f;
    /// <summary>
    /// Together with StrikeWidth this makes a thin 4 by 44 bar, rotated 45 degrees in Build, that
    /// draws a diagonal through the icon.
    /// </summary>
    private const float StrikeLength = 44f;
    private static readonly Color StrikeColor = new(0.85f, 0.18f, 0.12f, 0.95f);
    private static RectTransform anchor;
    /// <summary>
    /// The container the row was last laid out for; setting it to null forces the next Refresh to
    /// lay the row out again.
    /// </summary>
    private static Container placedFor;

    // One row button: the feature's localization keys, sprite and fallback letter,
    // plus the UI built for it.
    private sealed class Toggle
    {
        internal StorageExclusion.Use Use;
        internal string ObjectName;
        internal string Sprite;
        internal string Letter;
        internal string TitleKey;
        internal string OnKey;
        internal string OffKey;

        internal GameObject Button;
        internal Image Icon;
        internal GameObject Strike;
        internal string Caption = "";
        /// <summary>
        /// -1 means not painted yet, 0 included and 1 excluded; Paint compares against this, so
        /// setting it to -1 forces a repaint.
        /// </summary>
        internal int Painted = -1;
    }

    private static readonly Toggle Sorter = new()
    {
        Use = StorageExclusion.Use.Sorter,
        ObjectName = "DA_ChestToggleSorter",
        Sprite = "DA_Autosorter.png",
        Letter = "A",
        TitleKey = "$DA_autosorter_name",
        OnKey = "$DA_exclude_sorter_on",
        OffKey = "$DA_exclude_sorter_off"
    };

    private static readonly Toggle Seeker = new()
    {
        Use = StorageExclusion.Use.Seeker,
        ObjectName = "DA_ChestToggleSeeker",
        Sprite = "DA_SeekingTable.png",
        Letter = "S",
        TitleKey = "$DA_seek_name",
        OnKey = "$DA_exclude_seek_on",
        OffKey = "$DA_exclude_seek_off"
    };

    /// <summary>
    /// Fixes the order the buttons are built in; the visible left-to-right order is set by Refresh.
    /// </summary>
    private static readonly Toggle[] All = [Sorter, Seeker];
    /// <summary>
    /// Reused by every re-layout and cleared first, so it only ever holds the currently shown
    /// buttons.
    /// </summary>
    private static readonly List<RectTransform> Row = [];

    internal static void Attach(InventoryGui gui)
    {
        if (gui == null || gui.m_container == null || gui.m_stackAllButton == null)
        {
            return;
        }

        // If the panel already has the Autosorter button, the pair exists and building again would
        // duplicate it.
        if (gui.m_container.transform.Find(Sorter.ObjectName) != null)
        {
            return;
        }

        // The Stack All button is both the reference that new buttons are created against and the
        // anchor that PlaceRow lines the row up with.
        anchor = (RectTransform)gui.m_stackAllButton.transform;
        foreach (Toggle toggle in All)
        {
            Build(gui, toggle);
        }

        placedFor = null;
    }

    private static void Build(InventoryGui gui, Toggle toggle)
    {
        toggle.Button = FilterPopupUI.CreateButton(gui, toggle.ObjectName, anchor, () => OnClick(toggle));
        Transform root = toggle.Button.transform;

        toggle.Icon = NewImage("DA_Icon", root);
        RectTransform iconRT = toggle.Icon.rectTransform;
        iconRT.anchorMin = Vector2.zero;
        iconRT.anchorMax = Vector2.one;
        iconRT.offsetMin = new Vector2(IconInset, IconInset);
        iconRT.offsetMax = new Vector2(-IconInset, -IconInset);
        toggle.Icon.preserveAspect = true;
        // With no bundle or no such sprite, the icon is hidden and the fallback letter becomes the
        // caption that Paint passes to Dress.
        toggle.Icon.sprite = DvergerAutomation.EmbeddedResourceBundle != null
            ? DvergerAutomation.EmbeddedResourceBundle.LoadAsset<Sprite>(toggle.Sprite)
            : null;
        toggle.Icon.enabled = toggle.Icon.sprite != null;
        toggle.Caption = toggle.Icon.sprite != null ? "" : toggle.Letter;

        Image strikeImage = NewImage("DA_Strike", root);
        strikeImage.color = StrikeColor;
        RectTransform strikeRT = strikeImage.rectTransform;
        strikeRT.sizeDelta = new Vector2(StrikeWidth, StrikeLength);
        strikeRT.localRotation = Quaternion.Euler(0f, 0f, 45f);
        toggle.Strike = strikeImage.gameObject;
        // Stays hidden until Paint marks the chest as excluded.
        toggle.Strike.SetActive(false);
        toggle.Painted = -1;
    }

    private static Image NewImage(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        Image image = go.GetComponent<Image>();
        // Overlay images ignore raycasts so clicks reach the button underneath.
        image.raycastTarget = false;
        return image;
    }

    internal static void Refresh(InventoryGui gui)
    {
        if (Sorter.Button == null || Seeker.Button == null)
        {
            return;
        }

        // A hidden container panel counts as no container, so both Applies calls return false and
        // the re-layout below hides both buttons.
        Container container = gui != null && gui.m_container.gameObject.activeSelf ? gui.m_currentContainer : null;
        bool showSorter = Applies(container, StorageExclusion.Use.Sorter);
        bool showSeeker = Applies(container, StorageExclusion.Use.Seeker);

        // Re-flow only when the container or the visible set changes.
        if (container != placedFor || showSorter != Sorter.Button.activeSelf || showSeeker != Seeker.Button.activeSelf)
        {
            placedFor = container;
            Row.Clear();
            if (showSorter)
            {
                Row.Add((RectTransform)Sorter.Button.transform);
            }

            if (showSeeker)
            {
                Row.Add((RectTransform)Seeker.Button.transform);
            }

            FilterPopupUI.PlaceRow(Row, anchor);
            Sorter.Button.SetActive(showSorter);
            Seeker.Button.SetActive(showSeeker);
            // The cached states belonged to the previous container or layout, so both are reset to
            // make Paint redraw them.
            Sorter.Painted = -1;
            Seeker.Painted = -1;
        }

        // With no container there are no exclusion bits to read, so painting stops after hiding.
        if (container == null)
        {
            return;
        }

        // Read on every Refresh; Paint returns at once when a flag has not changed, so this stays
        // cheap.
        StorageExclusion.Use bits = StorageExclusion.Read(container.m_nview);
        if (showSorter)
        {
            Paint(Sorter, (bits & StorageExclusion.Use.Sorter) != 0);
        }

        if (showSeeker)
        {
            Paint(Seeker, (bits & StorageExclusion.Use.Seeker) != 0);
        }
    }

    internal static void Closed()
    {
        placedFor = null;
    }

    private static bool Applies(Container container, StorageExclusion.Use use)
    {
        if (container == null)
        {
            return false;
        }

        bool sorter = use == StorageExclusion.Use.Sorter;
        // The feature's master switch hides its toggle on every kind of storage.
        if (!(sorter ? ValConfig.AutomationEnabled.Value : ValConfig.SeekEnabled.Value))
        {
            return false;
        }

        // Only chests and boats or carts qualify, and vehicles use per-feature settings: a cart
        // with CraftFromCarts on and SeekFromCarts off shows only the Autosorter toggle.
        switch (StorageRegistry.KindOf(container))
        {
            case StorageRegistry.Kind.Chest:
                return true;
            case StorageRegistry.Kind.Vehicle:
                MonoBehaviour vehicle = StorageRegistry.HolderOf<MonoBehaviour>(container);
                if (vehicle is Ship)
                {
                    return sorter ? ValConfig.CraftFromBoats.Value : ValConfig.SeekFromBoats.Value;
                }
                if (vehicle is Vagon)
                {
                    return sorter ? ValConfig.CraftFromCarts.Value : ValConfig.SeekFromCarts.Value;
                }
                return false;
            default:
                return false;
        }
    }

    private static void Paint(Toggle toggle, bool excluded)
    {
        int state = excluded ? 1 : 0;
        // While localization is not ready, Painted is left unchanged so the next Refresh tries
        // again.
        if (toggle.Painted == state || Localization.instance == null)
        {
            return;
        }

        toggle.Painted = state;
        // An excluded chest gets a dimmed icon under the red strike.
        toggle.Icon.color = excluded ? FilterPopupUI.OffColor : Color.white;
        toggle.Strike.SetActive(excluded);
        Localization l = Localization.instance;
        // The tooltip shows the title, then the current state (OffKey when excluded, OnKey when
        // included), then the click hint.
        FilterPopupUI.Dress(toggle.Button, toggle.Caption, l.Localize(toggle.TitleKey),
            l.Localize(excluded ? toggle.OffKey : toggle.OnKey) + "\n" + l.Localize("$DA_exclude_click"));
    }

    private static void OnClick(Toggle toggle)
    {
        InventoryGui gui = InventoryGui.instance;
        Container container = gui != null ? gui.m_currentContainer : null;
        // Checked again on click because the open container or the settings may have changed since
        // the row was laid out.
        if (!Applies(container, toggle.Use))
        {
            return;
        }

        // Requests the opposite of the current flag; a chest that is not excluded gets a request
        // with true.
        StorageExclusion.Request(container, toggle.Use, !StorageExclusion.Excludes(container, toggle.Use));
    }
}

// The toggles follow the vanilla InventoryGui: build the pair from Awake, refresh with
// the open container, and forget the placed container on Hide so the next open lays
// the buttons out again.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
internal static class InventoryGui_Awake_ChestToggles_Patch
{
    private static void Postfix(InventoryGui __instance)
    {
        ChestToggles.Attach(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
internal static class InventoryGui_UpdateContainer_ChestToggles_Patch
{
    private static void Postfix(InventoryGui __instance)
    {
        // Runs after every vanilla container update, so toggle visibility and painting follow the
        // panel's own refresh rate.
        ChestToggles.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class InventoryGui_Hide_ChestToggles_Patch
{
    private static void Postfix()
    {
        // Clearing placedFor makes the next open lay the row out again even if it is the same
        // chest.
        ChestToggles.Closed();
    }
}
