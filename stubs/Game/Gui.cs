// Stand-in for the game's inventory window: InventoryGui with the chest panel (children named as
// the game names them: the grid, Take All, Stack All, the name and weight texts), the player
// grid, the split dialog, Show/Hide and the animator's "visible"; InventoryGrid and
// InventoryElement (an element per cell; the host clicks a cell with a modifier and points at
// one); UIGroupHandler, UITooltip and the Localize component of texts. No drawing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class UIGroupHandler : MonoBehaviour
{
    [NonSerialized] private bool active;
    public bool IsActive => active;
    public void SetActive(bool value) { active = value; }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    /// <summary>
    /// Only the topic and text are kept in this stub, and the anchor and offset are dropped. The
    /// game's tooltip uses the anchor and offset to place itself.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

/// <summary>Re-localizes its text when it is enabled, as the game's texts do.</summary>
public class Localize : MonoBehaviour
{
    public string m_token = "";
    private void OnEnable()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null && m_token.Length > 0) text.text = Localization.instance.Localize(m_token);
    }
}

public class InventoryElement : MonoBehaviour
{
    public TMP_Text m_amount;
    public Image m_icon;
    public Vector2i m_pos;
    public Vector2i Position => m_pos;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public int m_width = 8;
    public int m_height = 4;
    public Vector2i m_selected;
    [NonSerialized] public readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    [NonSerialized] public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    [NonSerialized] public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    [NonSerialized] public Action<InventoryGrid, Vector2i> m_onEnter;
    [NonSerialized] public Action<InventoryGrid> OnSetTouchSelection;
    [NonSerialized] public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    [NonSerialized] public Action<Vector2i> OnMoveToUpperInventoryGrid;
    [NonSerialized] public Action<Vector2i> OnMoveToLowerInventoryGrid;
    /// <summary>Stand-in only: the cell the mouse is over, -1 for none.</summary>
    [NonSerialized] public int Hovered = -1;

    public int GridWidth => m_width;
    public Vector2i SelectionGridPosition => m_selected;

    /// <summary>Makes an element per cell of the inventory and shows each item's amount.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (m_width != width || m_height != height || m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) if (old) Object.Destroy(old.gameObject);
            m_elements.Clear();
            m_width = width;
            m_height = height;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject cell = Object.Instantiate(m_elementPrefab, m_gridRoot != null ? m_gridRoot : transform, false);
                    cell.SetActive(true);
                    InventoryElement element = cell.GetComponent<InventoryElement>();
                    element.m_pos = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            if (element.m_icon != null) element.m_icon.sprite = item?.GetIcon();
            if (element.m_amount == null) continue;
            element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item != null ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    public InventoryElement GetHoveredElement() => Hovered >= 0 && Hovered < m_elements.Count ? m_elements[Hovered] : null;
    public void ResetView() { m_selected = new Vector2i(0, 0); }
    public void SetGamepadSelection(Vector2i pos) { m_selected = pos; }

    /// <summary>Stand-in only: a click on a cell, as the mouse would give it.</summary>
    public void Click(int cell, Modifier modifier, bool right = false)
    {
        Vector2i pos = new Vector2i(cell % Math.Max(1, m_width), cell / Math.Max(1, m_width));
        ItemDrop.ItemData item = m_inventory?.GetItemAt(pos.x, pos.y);
        if (right) m_onRightClick?.Invoke(this, item, pos);
        else m_onSelected?.Invoke(this, item, pos, modifier);
    }
}

public class InventoryGui : MonoBehaviour
{
    public class SplitDialog { public GameObject m_root; public Slider m_splitSlider; }

    public static InventoryGui instance;
    public static InventoryGui m_instance;

    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public InventoryGrid m_playerGrid;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Animator m_animator;
    public UIGroupHandler m_inventoryGroup;
    public SplitDialog m_splitDialog = new SplitDialog();
    public float m_craftBonusChance = 0.25f;
    public int m_multiCraftAmount = 5;
    public int m_craftBonusAmount = 1;
    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public ItemDrop.ItemData m_dragItem;
    [NonSerialized] public ItemDrop.ItemData m_splitItem;
    [NonSerialized] public Inventory m_splitInventory;
    [NonSerialized] public int m_activeGroup = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; m_instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) { instance = null; m_instance = null; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_animator.GetBool("visible")) return;
        Player player = Player.m_localPlayer;
        if (player != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateGamepad();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && (player == null || !m_currentContainer.m_nview || !m_currentContainer.m_nview.IsValid()
            || Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > 4f))
            CloseContainer();
        m_container.gameObject.SetActive(m_currentContainer != null);
        if (m_currentContainer == null) return;
        Inventory inventory = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inventory, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inventory.GetName());
        float weight = 0f;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) weight += item.GetWeight();
        if (m_containerWeight != null) m_containerWeight.text = Mathf.CeilToInt(weight).ToString();
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    public static bool IsVisible() => m_instance != null && m_instance.m_animator.GetBool("visible");

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_activeGroup = activeGroup;
        UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_animator.GetBool("visible")) return;
        m_animator.SetBool("visible", false);
        CloseContainer();
        HideSplitDialog();
    }

    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitDialog.m_splitSlider.minValue = 1f;
        m_splitDialog.m_splitSlider.maxValue = item.m_stack;
        m_splitDialog.m_splitSlider.value = Mathf.CeilToInt(item.m_stack / 2f);
        m_splitDialog.m_root.SetActive(true);
    }

    public void HideSplitDialog() { m_splitDialog.m_root.SetActive(false); }

    /// <summary>The game's own split: moves the chosen amount of a stack into a new stack of the same inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSplitOk()
    {
        int amount = (int)m_splitDialog.m_splitSlider.value;
        if (m_splitItem != null && m_splitInventory != null && amount > 0 && amount < m_splitItem.m_stack && m_splitInventory.HaveEmptySlot())
        {
            Vector2i slot = m_splitInventory.FindEmptySlot(true);
            m_splitInventory.RemoveItem(m_splitItem, amount);
            m_splitInventory.AddItem(m_splitItem, amount, slot.x, slot.y);
        }
        m_splitItem = null;
        m_splitInventory = null;
        HideSplitDialog();
    }

    public void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
        HideSplitDialog();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (!ZInput.IsGamepadActive()) return;
        if (ZInput.GetButtonDown("JoyTabLeft") && IsContainerOpen()) SetActiveGroup(0, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveGroup(int index, bool playSound)
    {
        if (index == 0 && !IsContainerOpen()) return;
        m_activeGroup = index;
        if (m_inventoryGroup != null) m_inventoryGroup.SetActive(index == 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveToLowerInventoryGrid()
    {
        if (!IsContainerOpen()) return;
        m_containerGrid.SetGamepadSelection(new Vector2i(m_playerGrid.m_selected.x, 0));
        SetActiveGroup(0, true);
    }

    /// <summary>
    /// This does nothing in this stub, whereas the game's version rebuilds the crafting recipe
    /// list, so calling it here changes no state.
    /// </summary>
    public void UpdateCraftingPanel(bool focusView = false) { }

    /// <summary>Stand-in only: the window as the scene holds it, woken.</summary>
    public static InventoryGui CreateScene()
    {
        GameObject root = new GameObject("InventoryGui", typeof(RectTransform));
        root.SetActive(false);
        InventoryGui gui = root.AddComponent<InventoryGui>();
        gui.m_animator = root.AddComponent<Animator>();
        GameObject elementPrefab = Ui("InventoryElement", null);
        elementPrefab.SetActive(false);
        InventoryElement element = elementPrefab.AddComponent<InventoryElement>();
        element.m_icon = Ui("icon", elementPrefab.transform).AddComponent<Image>();
        element.m_amount = Ui("amount", elementPrefab.transform).AddComponent<TextMeshProUGUI>();

        GameObject player = Ui("Player", root.transform);
        gui.m_inventoryGroup = player.AddComponent<UIGroupHandler>();
        gui.m_playerGrid = Grid("PlayerGrid", player.transform, elementPrefab);

        GameObject container = Ui("Container", root.transform);
        container.AddComponent<UIGroupHandler>();
        gui.m_container = (RectTransform)container.transform;
        foreach (string name in new[] { "Darken", "selected_frame", "Bkg", "sunken", "TooltipAnchor", "container_hint" })
            Ui(name, container.transform);
        GameObject weight = Ui("Weight", container.transform);
        gui.m_containerWeight = Ui("weight_text", weight.transform).AddComponent<TextMeshProUGUI>();
        GameObject title = Ui("container_name", container.transform);
        gui.m_containerName = title.AddComponent<TextMeshProUGUI>();
        title.AddComponent<Localize>().m_token = "$piece_chest";
        GameObject scroll = Ui("ContainerScroll", container.transform);
        gui.m_containerGrid = Grid("ContainerGrid", scroll.transform, elementPrefab);
        gui.m_takeAllButton = TextButton("TakeAll", container.transform, "Take all");
        gui.m_stackAllButton = TextButton("StackAll", container.transform, "Place stacks");
        container.SetActive(false);

        GameObject split = Ui("SplitDialog", root.transform);
        gui.m_splitDialog.m_root = split;
        gui.m_splitDialog.m_splitSlider = Ui("Slider", split.transform).AddComponent<Slider>();
        split.SetActive(false);
        root.SetActive(true);
        return gui;
    }

    private static GameObject Ui(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static InventoryGrid Grid(string name, Transform parent, GameObject elementPrefab)
    {
        GameObject go = Ui(name, parent);
        InventoryGrid grid = go.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = elementPrefab;
        grid.m_gridRoot = (RectTransform)Ui("Root", go.transform).transform;
        return grid;
    }

    private static Button TextButton(string name, Transform parent, string caption)
    {
        GameObject go = Ui(name, parent);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        go.AddComponent<UITooltip>();
        Ui("Text", go.transform).AddComponent<TextMeshProUGUI>().text = caption;
        return button;
    }

    /// <summary>Stand-in only: the build menu's search box, with the listeners the scene wires.</summary>
    public static GuiInputField CreateSearchField(Transform parent)
    {
        GameObject go = Ui("InputField", parent);
        GuiInputField field = go.AddComponent<GuiInputField>();
        field.placeholder = Ui("Placeholder", go.transform).AddComponent<TextMeshProUGUI>();
        ((TMP_Text)field.placeholder).text = "Search";
        go.transform.Find("Placeholder").gameObject.AddComponent<Localize>().m_token = "$hud_search";
        field.textComponent = Ui("Text", go.transform).AddComponent<TextMeshProUGUI>();
        field.onValueChanged.AddPersistentListener(text => Debug.Log("[Hud] build menu filtered by '" + text + "'"));
        field.onSubmit.AddPersistentListener(text => Debug.Log("[Hud] build menu search submitted"));
        return field;
    }
}
