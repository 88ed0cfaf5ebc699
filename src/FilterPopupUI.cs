using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergerAutomation;

/// <summary>
/// The small UI kit the chest toggles and the Seeking Table's tabs are built with: buttons copied
/// from the inventory window's own Stack All button, and plates of clickable cells that fill
/// <see cref="FilterCell"/>.
/// </summary>
internal static class FilterPopupUI
{
    /// <summary>The tint of an icon whose feature is switched off.</summary>
    internal static readonly Color OffColor = new(0.45f, 0.45f, 0.45f, 0.85f);

    private const float RowGap = 6f;
    private const float CellSize = 34f;
    private const float PlateGap = 4f;
    private const float PlatePadding = 3f;

    /// <summary>
    /// A copy of the anchor button (the window's Stack All) under the same parent, with the
    /// copy's scene listeners replaced by <paramref name="onClick"/> and its caption emptied.
    /// </summary>
    internal static GameObject CreateButton(InventoryGui gui, string name, RectTransform anchor, Action onClick)
    {
        GameObject copy = UnityEngine.Object.Instantiate(anchor.gameObject, anchor.parent, false);
        copy.name = name;
        Button button = copy.GetComponent<Button>();
        // A fresh event drops every listener the copied button carried from the scene.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => onClick());
        foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true))
        {
            DetachFromLocalization(text);
            text.text = "";
        }
        RectTransform rect = (RectTransform)copy.transform;
        // Square buttons as tall as the anchor.
        rect.sizeDelta = new Vector2(anchor.sizeDelta.y, anchor.sizeDelta.y);
        return copy;
    }

    /// <summary>Lays the buttons out left to right, starting one gap past the anchor's right edge.</summary>
    internal static void PlaceRow(List<RectTransform> row, RectTransform anchor)
    {
        float x = anchor.anchoredPosition.x + anchor.sizeDelta.x * (1f - anchor.pivot.x) + RowGap;
        foreach (RectTransform rect in row)
        {
            rect.anchorMin = anchor.anchorMin;
            rect.anchorMax = anchor.anchorMax;
            rect.pivot = new Vector2(0f, anchor.pivot.y);
            rect.anchoredPosition = new Vector2(x, anchor.anchoredPosition.y);
            x += rect.sizeDelta.x + RowGap;
        }
    }

    /// <summary>Writes a button's caption and its tooltip.</summary>
    internal static void Dress(GameObject button, string caption, string title, string tooltip)
    {
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = caption;
        }
        UITooltip tip = button.GetComponent<UITooltip>();
        if (tip != null)
        {
            tip.Set(title, tooltip);
        }
    }

    /// <summary>
    /// Removes the game's localizer from a copied text, so it no longer rewrites what the mod
    /// puts there.
    /// </summary>
    internal static void DetachFromLocalization(TMP_Text text)
    {
        if (text == null)
        {
            return;
        }
        Localize localizer = text.GetComponent<Localize>();
        if (localizer != null)
        {
            UnityEngine.Object.DestroyImmediate(localizer);
        }
    }

    /// <summary>A background plate one cell high, placed at <paramref name="bottom"/>, which moves past it.</summary>
    internal static RectTransform Plate(InventoryGui gui, RectTransform parent, ref float bottom, float width)
    {
        return NewPlate(gui, parent, ref bottom, width, CellSize + 2f * PlatePadding);
    }

    /// <summary>A plate tall enough for <paramref name="count"/> icon cells stacked down.</summary>
    internal static RectTransform IconPlate(InventoryGui gui, RectTransform parent, ref float bottom, int count)
    {
        return NewPlate(gui, parent, ref bottom, CellSize + 2f * PlatePadding, count * CellSize + 2f * PlatePadding);
    }

    private static RectTransform NewPlate(InventoryGui gui, RectTransform parent, ref float bottom, float width, float height)
    {
        GameObject plate = new("DA_Plate", typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
        RectTransform rect = (RectTransform)plate.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(0f, -bottom);
        rect.sizeDelta = new Vector2(width, height);
        // The plate takes the chest panel's own background look.
        Image background = plate.GetComponent<Image>();
        Transform bkg = gui.m_container != null ? gui.m_container.Find("Bkg") : null;
        Image source = bkg != null ? bkg.GetComponent<Image>() : null;
        if (source != null)
        {
            background.sprite = source.sprite;
            background.color = source.color;
        }
        bottom += height + PlateGap;
        return rect;
    }

    /// <summary>A clickable cell with a text label, <paramref name="x"/> in from the plate's left.</summary>
    internal static T TextCell<T>(InventoryGui gui, RectTransform plate, float x, float height, string text) where T : FilterCell, new()
    {
        T cell = NewCell<T>(plate, new Vector2(x, -PlatePadding), new Vector2(plate.sizeDelta.x - 2f * x, height));
        GameObject label = new("DA_Label", typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = plate.gameObject.layer };
        label.transform.SetParent(cell.Root.transform, false);
        cell.Label = label.GetComponent<TMP_Text>();
        cell.Label.text = text;
        cell.Label.alignment = TextAlignmentOptions.Center;
        cell.Label.enableAutoSizing = true;
        cell.Label.fontSizeMin = 8f;
        cell.Label.fontSizeMax = 14f;
        cell.Label.raycastTarget = false;
        return cell;
    }

    /// <summary>The <paramref name="index"/>-th icon cell of an icon plate.</summary>
    internal static T IconCell<T>(InventoryGui gui, RectTransform plate, int index, Sprite icon) where T : FilterCell, new()
    {
        T cell = NewCell<T>(plate, new Vector2(PlatePadding, -PlatePadding - index * CellSize), new Vector2(CellSize, CellSize));
        GameObject image = new("DA_Icon", typeof(RectTransform), typeof(Image)) { layer = plate.gameObject.layer };
        image.transform.SetParent(cell.Root.transform, false);
        cell.Icon = image.GetComponent<Image>();
        cell.Icon.sprite = icon;
        cell.Icon.preserveAspect = true;
        cell.Icon.raycastTarget = false;
        cell.Icon.enabled = icon != null;
        return cell;
    }

    private static T NewCell<T>(RectTransform plate, Vector2 at, Vector2 size) where T : FilterCell, new()
    {
        GameObject root = new("DA_Cell", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip)) { layer = plate.gameObject.layer };
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(plate, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = at;
        rect.sizeDelta = size;
        root.GetComponent<Image>().color = Color.clear;
        // The highlight behind a selected cell; hidden until painted on.
        GameObject lit = new("DA_Lit", typeof(RectTransform), typeof(Image)) { layer = plate.gameObject.layer };
        lit.transform.SetParent(rect, false);
        lit.GetComponent<Image>().raycastTarget = false;
        lit.SetActive(false);
        return new T { Root = root, Lit = lit, Tooltip = root.GetComponent<UITooltip>() };
    }

    internal static void OnClick(FilterCell cell, Action action)
    {
        cell.Root.GetComponent<Button>().onClick.AddListener(() => action());
    }

    /// <summary>Sizes the strip to hold every plate placed on it.</summary>
    internal static void Finish(RectTransform strip, float bottom)
    {
        float width = 0f;
        foreach (Transform child in strip)
        {
            width = Mathf.Max(width, ((RectTransform)child).sizeDelta.x);
        }
        strip.sizeDelta = new Vector2(width, Mathf.Max(0f, bottom - PlateGap));
    }

    /// <summary>Shows a switch cell as on (lit, bright) or off (dim).</summary>
    internal static void Paint(FilterCell cell, CategoryState state)
    {
        bool on = state == CategoryState.AlwaysPick;
        if (cell.Lit != null && cell.Lit.activeSelf != on)
        {
            cell.Lit.SetActive(on);
        }
        Color colour = on ? Color.white : OffColor;
        if (cell.Icon != null)
        {
            cell.Icon.color = colour;
        }
        if (cell.Label != null)
        {
            cell.Label.color = colour;
        }
    }
}
