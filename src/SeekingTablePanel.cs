/*
 * Shows the seeking table's list inside the vanilla inventory screen. On the first Open it copies
 * the game's container panel and strips it down to a known set of children. It then rewires the
 * copied grid for click-only retrieval and adds status and detail labels, a copied search box, a
 * tab strip and a ground switch. Each frame Update decides whether the session ends, ticks
 * SeekingIndex, and rebuilds the filtered list into a private Inventory when the index version,
 * query or tab changed. Clicks map grid cells back to entries in Shown and pass them to
 * SeekingRetrieval. All state is static, so Open must run before Update does anything, and Forget
 * clears the built references so the next Open builds again.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DvergerAutomation
{
    /// <summary>
    /// Seeking Table panel view: a copy of the vanilla chest grid listing the items found
    /// around the table, with a search input, tabs and one-click retrieve.
    /// Closes when the player walks further than 5 m away.
    /// </summary>
    internal static class SeekingTablePanel
    {
        // ------------------------------------------------------------------
        // state
        // ------------------------------------------------------------------
        private const string PanelName = "DA_SeekingPanel";
        /// <summary>
        /// Columns of the display inventory, and also the stride that turns a grid position into an
        /// index into Shown (EntryAt) and back again (Refilter).
        /// </summary>
        private const int Width = 8;
        /// <summary>
        /// The row count is rounded up to a multiple of this and never drops below it, so the grid
        /// grows in blocks of four rows.
        /// </summary>
        private const int RowStep = 4;
        /// <summary>
        /// With Width 8 this caps the list at 512 entries; Refilter stops there and sets capped.
        /// </summary>
        private const int MaxRows = 64;
        /// <summary>
        /// Compared in Update with the straight-line distance between the table and the local
        /// player.
        /// </summary>
        private const float CloseDistance = 5f;
        // Own split marker: tells a split dialog opened for this panel apart from vanilla ones.
        private static readonly Inventory SplitMarker = new Inventory("DA_seek_split", null, 1, 1);

        /// <summary>
        /// The built copy of the container panel. While it is non-null, Build returns at once and
        /// reuses it; Forget sets it back to null.
        /// </summary>
        private static GameObject panel;
        /// <summary>
        /// The copied InventoryGrid, assigned in SetUpGrid and fed display each frame.
        /// </summary>
        private static InventoryGrid grid;
        /// <summary>
        /// The copy's own gamepad group; it is kept inactive except while the panel is open and the
        /// container group is the active one.
        /// </summary>
        private static UIGroupHandler group;
        /// <summary>
        /// Names of the container panel's direct children that Build keeps; every other direct
        /// child of the copy is destroyed before the copy is parented.
        /// </summary>
        private static readonly HashSet<string> VanillaChildren = new HashSet<string>
        {
            "Darken", "selected_frame", "Weight", "Bkg", "container_name",
            "sunken", "ContainerGrid", "ContainerScroll", "TakeAll", "TooltipAnchor", "StackAll",
        };
        private static GuiInputField search;
        private static TMP_Text status;
        private static TMP_Text detail;
        /// <summary>
        /// The ground-items switch. It is a plain FilterCell and never enters Tabs, so tab
        /// selection and counting skip it.
        /// </summary>
        private static FilterCell groundSwitch;
        /// <summary>
        /// The plate holding the ground switch; PaintGround shows or hides it as a whole.
        /// </summary>
        private static GameObject groundPlate;
        /// <summary>
        /// Tab cells in strip order; TabCounts is index-aligned with this list.
        /// </summary>
        private static readonly List<TabCell> Tabs = new List<TabCell>();
        private const float TabGap = 16f;
        private const float GroundSwitchGap = 8f;
        /// <summary>
        /// The inventory the grid renders. It is recreated only when its row count must change, and
        /// Open sets it to null so the first Refilter of a session sizes it afresh.
        /// </summary>
        private static Inventory display;
        /// <summary>
        /// Entries listed in grid order: entry i sits at column i % Width, row i / Width.
        /// </summary>
        private static readonly List<SeekEntry> Shown = new List<SeekEntry>();
        /// <summary>
        /// The entry a split dialog was opened for; cleared when the dialog's amount is taken or
        /// the panel closes.
        /// </summary>
        private static SeekEntry splitEntry;
        private static bool isOpen;
        /// <summary>
        /// The table of the current session; null while closed, which makes the click handlers do
        /// nothing.
        /// </summary>
        private static SeekingTable open;
        private static TabKind tab = TabKind.All;
        /// <summary>
        /// Only meaningful when tab is Category; null for the All and Enchanted tabs.
        /// </summary>
        private static DepositCategory tabCategory;
        /// <summary>
        /// The query that Shown was built for; Update compares it with the live search text.
        /// </summary>
        private static string shownQuery;
        /// <summary>
        /// The index version that Shown was built for. Open sets it to -1 and shownDirty to true,
        /// so the first Update always rebuilds the list.
        /// </summary>
        private static int shownVersion = -1;
        private static bool shownDirty;
        /// <summary>
        /// Set when Refilter stopped at the size cap; Texts then shows a notice in place of a blank
        /// detail.
        /// </summary>
        private static bool capped;
        /// <summary>
        /// Asks for one grid.ResetView after the next grid update. It is set on open, on a changed
        /// query and on a tab change.
        /// </summary>
        private static bool resetView;
        /// <summary>
        /// Tracks whether GUIManager.BlockInput(true) is in effect, so block and release calls stay
        /// paired across frames.
        /// </summary>
        private static bool blocking;
        // Amount labels: Epic Loot recolors every slot when an item's count
        // changes; a throwaway stand-in label receives those writes instead.
        private static TMP_Text amountStandIn;
        /// <summary>
        /// Cached value meaning the label is switched off.
        /// </summary>
        private const int AmountHidden = -1;
        /// <summary>
        /// Placed in every slot on capture, so the next Amounts pass writes each label once.
        /// </summary>
        private const int AmountUnknown = int.MinValue;
        private static readonly List<TMP_Text> AmountLabels = new List<TMP_Text>();
        /// <summary>
        /// The value last written to each label, so Amounts touches a label only when it changes.
        /// </summary>
        private static readonly List<int> AmountShown = new List<int>();
        // Per-cell display copies cached across refreshes; swapped at refilter.
        private static Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> cellCopies =
            new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>();
        /// <summary>
        /// Scratch map that Refilter fills and then swaps with cellCopies. Copies for items still
        /// shown are carried over, and copies for items that dropped out are discarded.
        /// </summary>
        private static Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> spareCopies =
            new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>();
        /// <summary>
        /// The index version the cached copies belong to. When the version moves, every copy is
        /// dropped and the items are cloned again.
        /// </summary>
        private static int copiesVersion = -1;

        // Texts rewritten only when what they show changes.
        private static readonly List<int> TabCounts = new List<int>();
        /// <summary>
        /// The index version TabCounts was computed for; -1 forces a recount.
        /// </summary>
        private static int tabCountsVersion = -1;
        /// <summary>
        /// Last values written into the status text. Chest and ground counts are never negative, so
        /// -1 always mismatches after ForgetTexts.
        /// </summary>
        private static int statusChests = -1;
        private static int statusGround = -1;
        private static int statusRadius = -1;
        private static bool statusGroundOn;
        /// <summary>
        /// Last values written into the detail text, compared in Texts before any rewrite.
        /// </summary>
        private static int detailChests = -1;
        private static int detailGround = -1;
        private static int detailMode = -1;
        private static SeekEntry detailEntry;
        /// <summary>
        /// Tint for tabs whose items are not part of the current listing.
        /// </summary>
        private static readonly Color DimColor = new Color(0.42f, 0.42f, 0.42f, 1f);

        /// <summary>
        /// A filter cell that also records which listing it selects. Category is null for the All
        /// and Enchanted tabs.
        /// </summary>
        private sealed class TabCell : FilterCell
        {
            internal TabKind Kind;
            internal DepositCategory Category;
        }

        /// <summary>
        /// All lists every entry with a positive total, Category lists those of one deposit
        /// category, and Enchanted lists those flagged Magic.
        /// </summary>
        private enum TabKind { All, Category, Enchanted }

        // ------------------------------------------------------------------
        // construction / teardown (vanilla chest-copy, not Instantiate(gridObj))
        // ------------------------------------------------------------------
        private static bool Build(InventoryGui gui)
        {
            // Open calls this on every open; once built, the copy is reused.
            if (panel != null)
            {
                return true;
            }
            // Without the vanilla container panel and its grid there is nothing to copy, and Open
            // then does nothing.
            if (gui.m_container == null || gui.m_containerGrid == null)
            {
                return false;
            }
            Transform anchor = gui.m_container.parent;
            // A copy left under the same parent by an earlier build, whose reference Forget
            // cleared, is destroyed so only one panel by this name exists.
            Transform leftover = anchor.Find(PanelName);
            if (leftover != null)
            {
                UnityEngine.Object.Destroy(leftover.gameObject);
            }

            // The clone is made under an inactive holder, so its components stay dormant while
            // children are pruned. It is reparented afterwards and the holder is destroyed.
            GameObject holder = new GameObject("DA_SeekBuild");
            holder.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(
                gui.m_container.gameObject, holder.transform, worldPositionStays: false);
            copy.name = PanelName;
            copy.SetActive(false);

            // The loop runs backwards because DestroyImmediate removes a child at once, which
            // shifts the indices of later children.
            for (int i = copy.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = copy.transform.GetChild(i);
                if (!VanillaChildren.Contains(child.name))
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            // Parented beside the original container, so it shares that container's layout space.
            copy.transform.SetParent(anchor, worldPositionStays: false);
            UnityEngine.Object.Destroy(holder);

            // Twin finds the copy's counterpart of the vanilla grid by its path. If it has no
            // InventoryGrid, the whole copy is destroyed and Build fails, leaving panel null.
            Transform copiedGridRoot = Twin(gui.m_container, copy.transform, gui.m_containerGrid.transform);
            InventoryGrid copiedGrid = copiedGridRoot != null ? copiedGridRoot.GetComponent<InventoryGrid>() : null;
            if (copiedGrid == null)
            {
                Logger.LogWarning("[Seeking Table] the chest panel has no grid to copy; the table cannot be shown.");
                UnityEngine.Object.Destroy(copy);
                return false;
            }
            SetUpGrid(gui, copiedGrid);

            // The group starts inactive; Open and SyncFocus enable it only while the container
            // group is active.
            group = copy.GetComponent<UIGroupHandler>();
            if (group != null)
            {
                group.SetActive(false);
            }

            // HideTwin does nothing when a button reference is null or does not sit under the
            // container.
            HideTwin(gui, copy, gui.m_takeAllButton != null ? gui.m_takeAllButton.transform : null);
            HideTwin(gui, copy, gui.m_stackAllButton != null ? gui.m_stackAllButton.transform : null);

            // If the weight text sits inside its own holder below the copy root, the holder is
            // hidden; if it is a direct child, the text itself is hidden.
            Transform weightRoot = Twin(gui.m_container, copy.transform, gui.m_containerWeight != null ? gui.m_containerWeight.transform : null);
            if (weightRoot != null)
            {
                (weightRoot.parent != copy.transform ? weightRoot.parent : weightRoot).gameObject.SetActive(false);
            }

            // The container name label serves as a template: two clones on its row become the
            // status text (left) and the detail text (right), and then the title itself is hidden.
            TMP_Text title = Twin(gui.m_container, copy.transform, gui.m_containerName != null ? gui.m_containerName.transform : null)?.GetComponent<TMP_Text>();
            if (title != null)
            {
                status = CloneLabel(title, "DA_SeekStatus", new Vector2(0f, 1f), new Vector2(18f, title.rectTransform.anchoredPosition.y), TextAlignmentOptions.Left);
                detail = CloneLabel(title, "DA_SeekDetail", new Vector2(1f, 1f), new Vector2(-18f, title.rectTransform.anchoredPosition.y), TextAlignmentOptions.Right);
                title.gameObject.SetActive(false);
            }
            // The search box sits on the title's row. When there is no title it falls back to y
            // -19.
            search = CloneSearch(copy, title);
            BuildTabs(gui, copy);
            // Assigned only after every step has run, so a build that returned false leaves panel
            // null and the next Open tries again.
            panel = copy;
            return true;
        }

        private static void SetUpGrid(InventoryGui gui, InventoryGrid copy)
        {
            // Elements cloned along with the vanilla grid are destroyed, and the element list and
            // size are reset, so nothing from the chest layout remains before display is given to
            // the grid.
            if (copy.m_gridRoot != null)
            {
                foreach (Transform child in copy.m_gridRoot)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            copy.m_elements.Clear();
            copy.m_width = 0;
            copy.m_height = 0;
            // Selection and right-click go to this panel's handlers. Release, enter and touch
            // selection do nothing, and no dragged item can be dropped onto a cell.
            copy.m_onSelected = OnSelected;
            copy.m_onRightClick = OnRightClick;
            // No drag target: clicks only
            copy.m_onReleased = (grid, item, pos) => { };
            copy.m_onEnter = (grid, pos) => { };
            copy.OnSetTouchSelection = (grid) => { };
            copy.CanDropDragOntoItem = (item) => false;
            // Moving up off the grid on a gamepad hands selection to the player grid; moving down
            // has no target.
            copy.OnMoveToUpperInventoryGrid = (pos) => LeaveUpwards(gui, pos);
            copy.OnMoveToLowerInventoryGrid = null;
            grid = copy;
        }

        private static Transform Twin(Transform original, Transform copy, Transform part)
        {
            // Returns null when part is missing, is the container root itself, or lies outside the
            // container.
            if (part == null || part == original || !part.IsChildOf(original))
            {
                return null;
            }
            // Builds the path from the container down to part; a part under child A and then B
            // gives "A/B". That path is then looked up under the copy, and Find returns the first
            // child that matches each name.
            List<string> steps = new List<string>();
            for (Transform step = part; step != null && step != original; step = step.parent)
            {
                steps.Insert(0, step.name);
            }
            return copy.Find(string.Join("/", steps.ToArray()));
        }

        private static void HideTwin(InventoryGui gui, GameObject copy, Transform part)
        {
            // Does nothing when the part has no counterpart in the copy.
            Transform twin = Twin(gui.m_container, copy.transform, part);
            if (twin != null)
            {
                twin.gameObject.SetActive(false);
            }
        }

        private static TMP_Text CloneLabel(TMP_Text template, string name, Vector2 anchor, Vector2 position, TextAlignmentOptions alignment)
        {
            // The clone is placed beside the template under the same parent, so it inherits the
            // template's font and layer.
            GameObject labelObject = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false);
            labelObject.name = name;
            labelObject.SetActive(true);
            TMP_Text label = labelObject.GetComponent<TMP_Text>();
            FilterPopupUI.DetachFromLocalization(label);
            RectTransform rect = label.rectTransform;
            // The label is pinned to a top corner, and its pivot x equals the anchor x, so it
            // extends inward from that corner. It is offset 18 units inward on the title's row.
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(anchor.x, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(150f, rect.sizeDelta.y);
            label.alignment = alignment;
            // Auto-sizing between 10 and 16 lets longer texts shrink to fit the fixed 150-unit
            // width.
            label.enableAutoSizing = true;
            label.fontSizeMin = 10f;
            label.fontSizeMax = 16f;
            label.text = "";
            return label;
        }

        // The build menu's search box is copied; its own listeners are switched off.
        private static GuiInputField CloneSearch(GameObject copy, TMP_Text title)
        {
            // Without the build menu's search field, search stays null, and every use of it falls
            // back to an empty query.
            GuiInputField source = Hud.instance != null && Hud.instance.m_buildUi != null ? Hud.instance.m_buildUi.m_searchField : null;
            if (source == null)
            {
                Logger.LogWarning("[Seeking Table] the build menu has no search box to copy; the table's list cannot be searched.");
                return null;
            }
            GameObject fieldObject = UnityEngine.Object.Instantiate(source.gameObject, copy.transform, false);
            fieldObject.name = "DA_SeekSearch";
            fieldObject.SetActive(true);
            GuiInputField field = fieldObject.GetComponent<GuiInputField>();
            // Only persistent listeners, those carried over by the clone, can be switched off
            // here. Listeners of the original field are not touched.
            Silence<string>(field.onValueChanged);
            Silence<string>(field.onEndEdit);
            Silence<string>(field.onSubmit);
            Silence<string>(field.onSelect);
            Silence<string>(field.onDeselect);
            // Typing marks the list dirty. Update also compares the text against shownQuery, so
            // either path leads to a Refilter.
            field.onValueChanged.AddListener(_ => { shownDirty = true; });
            // Cleared without notification, so no listener fires while the box is being set up.
            field.SetTextWithoutNotify("");
            TMP_Text placeholder = field.placeholder as TMP_Text;
            if (placeholder != null)
            {
                FilterPopupUI.DetachFromLocalization(placeholder);
                // The placeholder hint names enchant search only when SeekingSearch reports it as
                // available.
                placeholder.text = Localization.instance.Localize(SeekingSearch.EnchantSearchAvailable ? "$DA_seek_search_enchant" : "$DA_seek_search");
            }
            // Detaches every other text inside the field, leaving the placeholder and the typed
            // text to the field itself.
            foreach (TMP_Text text in fieldObject.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text != field.placeholder && text != field.textComponent)
                {
                    FilterPopupUI.DetachFromLocalization(text);
                }
            }
            // Centred at the panel's top on the title row, at least 26 units tall, and moved last
            // among its siblings so it draws above them.
            RectTransform rect = (RectTransform)fieldObject.transform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, title != null ? title.rectTransform.anchoredPosition.y : -19f);
            rect.sizeDelta = new Vector2(230f, Mathf.Max(26f, rect.sizeDelta.y));
            rect.localScale = Vector3.one;
            fieldObject.transform.SetAsLastSibling();
            return field;
        }

        private static void Silence<T>(UnityEvent<T> unityEvent)
        {
            // A null event is skipped; otherwise each persistent listener's call state is set to
            // Off.
            if (unityEvent == null)
            {
                return;
            }
            for (int i = 0; i < unityEvent.GetPersistentEventCount(); i++)
            {
                unityEvent.SetPersistentListenerState(i, UnityEventCallState.Off);
            }
        }

        // ------------------------------------------------------------------
        // tabs: one pane, same grid, different definition
        // ------------------------------------------------------------------
        private static void BuildTabs(InventoryGui gui, GameObject copy)
        {
            // Cleared first so a rebuild does not keep stale cells. If the player grid has no
            // element prefab, no strip is built and Tabs stays empty, and PaintTabs and CountTabs
            // then loop over nothing.
            Tabs.Clear();
            if (gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null)
            {
                return;
            }
            GameObject stripObject = new GameObject("DA_SeekTabs", typeof(RectTransform));
            stripObject.layer = copy.layer;
            RectTransform strip = (RectTransform)stripObject.transform;
            strip.SetParent(copy.transform, false);
            // Anchored at the copy's top-right corner with its pivot at the strip's top-left, so
            // the strip starts TabGap units to the right of the panel.
            strip.anchorMin = new Vector2(1f, 1f);
            strip.anchorMax = new Vector2(1f, 1f);
            strip.pivot = new Vector2(0f, 1f);
            strip.anchoredPosition = new Vector2(TabGap, 0f);
            // bottom is passed by ref to every plate helper and finally to Finish, which receives
            // the total height the plates used.
            float bottom = 0f;
            float plateWidth = 40f;
            RectTransform plate = FilterPopupUI.Plate(gui, strip, ref bottom, plateWidth);
            // All comes first, then one icon tab per category, then Enchanted only when
            // EpicLootIntegration.Active; Tabs and TabCounts follow this order.
            AddTab(FilterPopupUI.TextCell<TabCell>(gui, plate, 6f, 28f, Localization.instance.Localize("$DA_seek_tab_all")), TabKind.All, null);
            DepositCategory[] categories = DepositCategories.All;
            RectTransform icons = FilterPopupUI.IconPlate(gui, strip, ref bottom, categories.Length);
            for (int i = 0; i < categories.Length; i++)
            {
                AddTab(FilterPopupUI.IconCell<TabCell>(gui, icons, i, DepositCategories.IconOf(categories[i])), TabKind.Category, categories[i]);
            }
            if (EpicLootIntegration.Active)
            {
                RectTransform enchantedPlate = FilterPopupUI.Plate(gui, strip, ref bottom, plateWidth);
                AddTab(FilterPopupUI.TextCell<TabCell>(gui, enchantedPlate, 6f, 28f, Localization.instance.Localize("$DA_seek_tab_enchanted")), TabKind.Enchanted, null);
            }

            // The "search grounded items" switch is its own plate below, not tabs.
            // Tabs filter which items are LISTED; ground inclusion decides which POSSIBLE
            // items exist at all, so it could not share the tab group.
            bottom += GroundSwitchGap;
            // The ground switch uses the same plate helper, but its cell is a plain FilterCell
            // with its own click handler, so it never enters Tabs.
            RectTransform lowerPlate = FilterPopupUI.Plate(gui, strip, ref bottom, plateWidth);
            groundPlate = lowerPlate.gameObject;
            groundSwitch = FilterPopupUI.TextCell<FilterCell>(gui, lowerPlate, 6f, 28f, Localization.instance.Localize("$DA_seek_ground"));
            FilterPopupUI.OnClick(groundSwitch, ToggleGround);
            FilterPopupUI.Finish(strip, bottom);
        }

        private static void AddTab(TabCell cell, TabKind kind, DepositCategory category)
        {
            // The click lambda captures this cell, so each tab selects its own kind and category.
            cell.Kind = kind;
            cell.Category = category;
            FilterPopupUI.OnClick(cell, () => { SelectTab(cell); });
            Tabs.Add(cell);
        }

        // ------------------------------------------------------------------
        // API used by SeekingTable.Interact / Deposit hooks
        // ------------------------------------------------------------------
        internal static bool IsOpen { get { return isOpen; } }

        /// <summary>
        /// A reference comparison with the private marker, so only dialogs opened by AskAmount
        /// match; vanilla split dialogs never do.
        /// </summary>
        internal static bool IsSplitMarker(Inventory inventory)
        {
            return inventory != null && inventory == SplitMarker;
        }

        internal static void Open(SeekingTable table)
        {
            // Nothing opens if there is no inventory screen or the panel cannot be built.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !Build(gui))
            {
                return;
            }
            isOpen = true;
            open = table;
            // Each session starts on the All tab with an empty query.
            tab = TabKind.All;
            tabCategory = null;
            if (search != null)
            {
                search.SetTextWithoutNotify("");
            }
            // Resets the list and text caches from any previous session. With display null,
            // Refilter creates a fresh inventory rather than keeping one whose height only ever
            // grew.
            shownVersion = -1;
            shownDirty = true;
            resetView = true;
            display = null;
            tabCountsVersion = -1;
            ForgetTexts();
            SeekingIndex.Open(table);
            // Opens the inventory screen with no container, so the m_currentContainer check in
            // Update stays satisfied.
            gui.Show(null, 1);
            panel.SetActive(true);
            if (group != null)
            {
                // Gamepad input goes to this panel only if the container group is the active one.
                group.SetActive(gui.m_activeGroup == 0);
            }
            // Paints tab highlights, counts and the ground switch for the new session.
            PaintTabs();
        }

        internal static void Close()
        {
            // Runs even when already closed, so an input block never outlives the panel.
            ReleaseInput();
            if (!isOpen)
            {
                return;
            }
            isOpen = false;
            open = null;
            splitEntry = null;
            InventoryGui gui = InventoryGui.instance;
            // Cancels a split dialog only if this panel opened it; vanilla dialogs are left alone.
            if (gui != null && IsSplitMarker(gui.m_splitInventory))
            {
                gui.OnSplitCancel();
            }
            Unfocus();
            if (group != null)
            {
                group.SetActive(false);
            }
            if (panel != null)
            {
                panel.SetActive(false);
            }
            // Empties the list, the displayed items and the cached copies; the built UI objects
            // are kept for the next Open.
            Shown.Clear();
            if (display != null)
            {
                display.m_inventory.Clear();
            }
            cellCopies.Clear();
            copiesVersion = -1;
            SeekingIndex.Close();
        }

        internal static void Forget()
        {
            Close();
            panel = null;
            grid = null;
            group = null;
            search = null;
            status = null;
            detail = null;
            Tabs.Clear();
            groundSwitch = null;
            groundPlate = null;
            display = null;
            amountStandIn = null;
            AmountLabels.Clear();
            AmountShown.Clear();
        }

        // One tick per frame while the panel is shown; the upkeep a grid needs each
        // frame is done here.
        internal static void Update(InventoryGui gui)
        {
            if (!isOpen)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // The session ends when the inventory screen is hidden, there is no local player, the
            // table is gone, not live or not awake, a real container was opened, or the player is
            // too far away.
            if (!gui.m_animator.GetBool("visible")
                || player == null
                || open == null
                || !open.IsLive
                || !open.IsAwake
                || gui.m_currentContainer != null
                || Vector3.Distance(open.transform.position, player.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            // Ticked before the version check, so a change produced this frame is picked up at
            // once.
            SeekingIndex.Tick();
            if (shownDirty
                || shownVersion != SeekingIndex.Version
                || shownQuery != (search != null ? search.text : ""))
            {
                Refilter();
            }

            // display is non-null here because Open set shownDirty, so Refilter ran before this
            // call in the first frame.
            grid.UpdateInventory(display, null, null);
            // Runs after the grid update so any elements the update created are captured before
            // labels are written.
            CaptureAmountLabels();
            if (resetView)
            {
                // Runs after the grid update, so the reset applies to the grid as it now stands.
                grid.ResetView();
                resetView = false;
            }
            // Amounts rely on labels captured this frame; Texts and the gamepad search follow.
            Amounts();
            Texts();
            GamepadSearch();

            // Typing must not trigger game shortcuts: block input while focused.
            if (search != null && search.isFocused)
            {
                BlockInput();
            }
            else
            {
                ReleaseInput();
            }
        }

        // ------------------------------------------------------------------
        // view
        // ------------------------------------------------------------------
        private static void Refilter()
        {
            // Records the version, query and dirty flag first, so the next Update does not rebuild
            // the same state again.
            shownVersion = SeekingIndex.Version;
            string query = search != null ? search.text : "";
            if (shownQuery != query)
            {
                // A changed query scrolls the view back to the top; an index change alone keeps
                // the scroll position.
                resetView = true;
            }
            shownQuery = query;
            shownDirty = false;

            // The query is parsed once per rebuild, not once per entry.
            SeekingSearch.Query parsed = SeekingSearch.Parse(query);
            Shown.Clear();
            capped = false;
            foreach (SeekEntry entry in SeekingIndex.Entries)
            {
                // Entries with no items left are never listed or counted.
                if (entry.Total <= 0)
                {
                    continue;
                }
                if (tab == TabKind.Enchanted && !entry.Magic)
                {
                    continue;
                }
                if (tab == TabKind.Category && entry.Category != tabCategory)
                {
                    continue;
                }
                if (!SeekingSearch.Matches(parsed, entry))
                {
                    continue;
                }
                // The cap is checked before adding, so with 512 entries already listed the next
                // match sets capped and stops the loop; later entries are not even tested.
                if (Shown.Count >= Width * MaxRows)
                {
                    capped = true;
                    break;
                }
                Shown.Add(entry);
            }

            // Rows are the number needed for Shown, rounded up to a multiple of RowStep, with at
            // least RowStep. For 37 entries: (37+7)/8 = 5 rows, rounded up to 8. For 0 entries the
            // result is 4.
            int rows = Mathf.Max(RowStep, ((Shown.Count + Width - 1) / Width + RowStep - 1) / RowStep * RowStep);
            if (display != null)
            {
                // Within a session the grid never shrinks, so filtering does not resize the panel.
                rows = Mathf.Max(rows, display.GetHeight());
            }
            if (display == null || display.GetHeight() != rows)
            {
                display = new Inventory("$DA_seek_name", null, Width, rows);
            }
            // Cached copies are valid only for the index version they were cloned in.
            if (copiesVersion != SeekingIndex.Version)
            {
                cellCopies.Clear();
                copiesVersion = SeekingIndex.Version;
            }
            List<ItemDrop.ItemData> cells = display.m_inventory;
            cells.Clear();
            spareCopies.Clear();
            for (int i = 0; i < Shown.Count; i++)
            {
                ItemDrop.ItemData sample = Shown[i].Sample;
                // A copy is reused while its sample stays listed. A new clone has m_equipped
                // cleared, so it is not drawn as an equipped item.
                if (!cellCopies.TryGetValue(sample, out ItemDrop.ItemData copy))
                {
                    copy = sample.Clone();
                    copy.m_equipped = false;
                }
                // The stack shows the entry's total, at least 1, and the cell follows its place in
                // Shown.
                copy.m_stack = Mathf.Max(1, Shown[i].Total);
                copy.m_gridPos = new Vector2i(i % Width, i / Width);
                spareCopies[sample] = copy; // carried over: an item keeps its copy while it stays shown
                cells.Add(copy);
            }
            // After the swap, cellCopies holds only the copies used in this pass, and the spare
            // map is emptied for the next call.
            Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> swap = spareCopies;
            spareCopies = cellCopies;
            cellCopies = swap;
            spareCopies.Clear();
            // Tab counts are recomputed only when the index changed, not on query or tab changes.
            if (tabCountsVersion != SeekingIndex.Version)
            {
                PaintTabs();
            }
        }

        private static SeekEntry EntryAt(Vector2i pos)
        {
            // For example, pos (3,2) gives index 19. Cells past the end of Shown, or negative
            // positions, give null, so clicks on empty cells do nothing.
            int index = pos.y * Width + pos.x;
            return index >= 0 && index < Shown.Count ? Shown[index] : null;
        }

        // Stack counts must follow the totals AND Epic Loot's enchant recolor, so the grid's labels
        // are taken over: every element's label is captured once and pointed at one stand-in
        // (Epic Loot's writes land there), and the captured labels are written here. Both writes
        // only happen when what they would SHOW changes, not every frame.
        private static void CaptureAmountLabels()
        {
            List<InventoryElement> elements = grid.m_elements;
            if (AmountLabels.Count == elements.Count
                && (elements.Count == 0 || elements[0].m_amount == amountStandIn))
            {
                return;
            }
            if (amountStandIn == null)
            {
                GameObject holder = new GameObject("DA_SeekAmountStandIn", typeof(RectTransform));
                holder.SetActive(false);
                holder.transform.SetParent(panel.transform, false);
                amountStandIn = holder.AddComponent<TextMeshProUGUI>();
            }
            AmountLabels.Clear();
            AmountShown.Clear();
            foreach (InventoryElement cell in elements)
            {
                if (cell.m_amount != amountStandIn)
                {
                    AmountLabels.Add(cell.m_amount);
                    cell.m_amount = amountStandIn;
                }
                else
                {
                    AmountLabels.Add(null);
                }
                AmountShown.Add(AmountUnknown);
            }
        }

        private static void Amounts()
        {
            for (int i = 0; i < AmountLabels.Count; i++)
            {
                TMP_Text label = AmountLabels[i];
                if (label == null)
                {
                    continue;
                }
                // A count is hidden unless the total is above one or the item can stack. A single
                // unstackable item shows nothing, while one stackable item shows 1. Cells past
                // Shown are always hidden.
                int shown = AmountHidden;
                if (i < Shown.Count)
                {
                    SeekEntry entry = Shown[i];
                    if (entry.Total > 1 || entry.Sample.m_shared.m_maxStackSize > 1)
                    {
                        shown = entry.Total;
                    }
                }
                // The label is written and toggled only when its value differs from what it last
                // showed.
                if (AmountShown[i] != shown)
                {
                    AmountShown[i] = shown;
                    label.enabled = shown != AmountHidden;
                    if (shown != AmountHidden)
                    {
                        label.text = Count(shown);
                    }
                }
            }
        }

        /// <summary>
        /// For example, 9999 prints as is, 10000 gives 10k, and 12345 gives 12.3k.
        /// </summary>
        private static string Count(int total)
        {
            // Five digits do not fit the cell; thousands keep within it.
            return total < 10000 ? total.ToString() : (total / 1000f).ToString("0.#") + "k";
        }

        // Texts that depend on the totals and the pointed cell; rewritten on change only.
        private static void Texts()
        {
            if (status != null)
            {
                // Status shows the chest count and radius, plus the ground-drop count when ground
                // search is on.
                int chests = SeekingIndex.Chests.Count;
                int ground = SeekingIndex.Ground.Count;
                int radius = Mathf.RoundToInt(SeekingIndex.Radius);
                bool groundOn = SeekingIndex.GroundEnabled;
                // The ground count already reflects the toggle, so it is in the key too.
                if (chests != statusChests || ground != statusGround || radius != statusRadius || groundOn != statusGroundOn)
                {
                    statusChests = chests;
                    statusGround = ground;
                    statusRadius = radius;
                    statusGroundOn = groundOn;
                    status.text = groundOn
                        ? Localization.instance.Localize("$DA_seek_footer_ground", chests.ToString(), ground.ToString(), radius.ToString())
                        : Localization.instance.Localize("$DA_seek_footer", chests.ToString(), radius.ToString());
                }
            }
            if (detail != null)
            {
                SeekEntry entry = Pointed();
                // Mode 0 describes the pointed entry, 1 is the cap notice, 2 means nothing matches
                // although the index has entries, and 3 is blank. They are checked in this order,
                // so a pointed cell always wins.
                int mode = entry != null ? 0 : capped ? 1 : Shown.Count == 0 && SeekingIndex.Entries.Count > 0 ? 2 : 3;
                int chests = entry != null ? entry.Chests : -1;
                int ground = entry != null ? entry.GroundDrops : -1;
                // Chest and ground counts are in the key so the text follows a pointed entry whose
                // totals change.
                if (mode != detailMode || entry != detailEntry || chests != detailChests || ground != detailGround)
                {
                    detailMode = mode;
                    detailEntry = entry;
                    detailChests = chests;
                    detailGround = ground;
                    switch (mode)
                    {
                        case 0:
                            detail.text = Where(entry);
                            break;
                        case 1:
                            detail.text = Localization.instance.Localize("$DA_seek_capped");
                            break;
                        case 2:
                            detail.text = Localization.instance.Localize("$DA_seek_no_match");
                            break;
                        default:
                            detail.text = "";
                            break;
                    }
                }
            }
        }

        // A freshly opened panel's texts must not reuse the previous session's cache keys.
        private static void ForgetTexts()
        {
            // Resetting one key per text is enough: a -1 chest count and a -1 mode never match
            // real values, so both texts are rewritten on the next Update.
            statusChests = -1;
            detailMode = -1;
            detailEntry = null;
        }

        private static string Where(SeekEntry entry)
        {
            Localization loc = Localization.instance;
            string chests = entry.Chests.ToString();
            string ground = entry.GroundDrops.ToString();
            // Picks the phrasing: chests only (singular or plural), ground only, or both. With a
            // single chest plus ground drops, only the ground count is passed. For example, 3
            // chests and 2 drops use the chests-and-ground key with 3 and 2.
            if (entry.GroundDrops == 0)
            {
                return loc.Localize(entry.Chests == 1 ? "$DA_seek_in_chest" : "$DA_seek_in_chests", chests);
            }
            if (entry.Chests == 0)
            {
                return loc.Localize("$DA_seek_on_ground", ground);
            }
            return entry.Chests == 1
                ? loc.Localize("$DA_seek_in_chest_ground", ground)
                : loc.Localize("$DA_seek_in_chests_ground", chests, ground);
        }

        private static SeekEntry Pointed()
        {
            // With a gamepad in use and this group active, the gamepad-selected cell counts;
            // otherwise the cell under the mouse does.
            InventoryElement element = group != null && group.IsActive && ZInput.IsGamepadActive()
                ? grid.GetElement(grid.m_selected.x, grid.m_selected.y, grid.m_width)
                : grid.GetHoveredElement();
            return element != null ? EntryAt(element.Position) : null;
        }

        // ------------------------------------------------------------------
        // input
        // ------------------------------------------------------------------
        private static void OnSelected(InventoryGrid from, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            InventoryGui gui = InventoryGui.instance;
            if (open == null || gui == null)
            {
                return;
            }
            // Own interactions only on a clean cursor (never a held item)
            if (gui.m_dragItem != null)
            {
                // Nothing happens while the cursor holds a dragged item.
                return;
            }
            SeekEntry entry = EntryAt(pos);
            if (entry == null)
            {
                return;
            }
            // A split click asks for an amount, a move click takes as much as fits, and any other
            // click takes one stack.
            switch (mod)
            {
                case InventoryGrid.Modifier.Split:
                    AskAmount(gui, entry);
                    break;
                case InventoryGrid.Modifier.Move:
                    SeekingRetrieval.Take(open, entry, SeekingRetrieval.MaxTake(entry));
                    break;
                default:
                    SeekingRetrieval.Take(open, entry, OneStack(entry));
                    break;
            }
        }

        private static void OnRightClick(InventoryGrid from, ItemDrop.ItemData item, Vector2i pos)
        {
            InventoryGui gui = InventoryGui.instance;
            // A right-click takes one stack, like a plain click, under the same guards.
            if (open == null || gui == null || gui.m_dragItem != null)
            {
                return;
            }
            SeekEntry entry = EntryAt(pos);
            if (entry != null)
            {
                SeekingRetrieval.Take(open, entry, OneStack(entry));
            }
        }

        private static int OneStack(SeekEntry entry)
        {
            // One full stack of the item. A max stack size of 0 or 1 gives 1.
            return Mathf.Max(1, entry.Sample.m_shared.m_maxStackSize);
        }

        // Split click: the vanilla "how much to take" dialog
        private static void AskAmount(InventoryGui gui, SeekEntry entry)
        {
            // If nothing fits, the player gets the inventory-full message. If exactly one fits, it
            // is taken directly without a dialog.
            int maxTake = SeekingRetrieval.MaxTake(entry);
            if (maxTake <= 0)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$inventory_full");
                }
                return;
            }
            if (maxTake == 1)
            {
                SeekingRetrieval.Take(open, entry, 1);
                return;
            }
            // The dialog works on a clone whose stack is maxTake, so its slider ranges up to what
            // fits. It is tagged with SplitMarker so the dialog can be told apart from vanilla
            // ones.
            ItemDrop.ItemData slider = entry.Sample.Clone();
            slider.m_stack = maxTake;
            splitEntry = entry;
            gui.ShowSplitDialog(slider, SplitMarker);
        }

        // Takes the amount chosen in a split dialog that was opened for this panel.
        internal static void TakeFromDialog(int amount)
        {
            // The stored entry is looked up again because the index may have been rebuilt between
            // opening the dialog and confirming it. An amount of zero or less takes nothing.
            SeekEntry entry = Resolve(splitEntry);
            splitEntry = null;
            if (open != null && entry != null && amount > 0)
            {
                SeekingRetrieval.Take(open, entry, amount);
            }
        }

        // The entry the dialog was opened for, re-found by identity after a rebuild
        private static SeekEntry Resolve(SeekEntry asked)
        {
            if (asked == null)
            {
                return null;
            }
            // First pass: the same entry object, or an entry with the same sample item.
            foreach (SeekEntry entry in SeekingIndex.Entries)
            {
                if (entry == asked || entry.Sample == asked.Sample)
                {
                    return entry;
                }
            }
            // Second pass: an entry with the same Magic flag whose sample is exactly the same item
            // for magic entries, or interchangeable with it otherwise. If nothing matches, null is
            // returned and nothing is taken.
            foreach (SeekEntry entry in SeekingIndex.Entries)
            {
                if (entry.Magic == asked.Magic
                    && (asked.Magic ? ItemIdentity.SameExact(entry.Sample, asked.Sample)
                        : ItemIdentity.Interchangeable(entry.Sample, asked.Sample)))
                {
                    return entry;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // type-to-search + game shortcut guard
        // ------------------------------------------------------------------
        private static void BlockInput()
        {
            // Update calls this every frame while the field is focused; the flag makes only the
            // first call block input.
            if (blocking)
            {
                return;
            }
            blocking = true;
            GUIManager.BlockInput(true);
        }

        private static void ReleaseInput()
        {
            if (!blocking)
            {
                return;
            }
            blocking = false;
            GUIManager.BlockInput(false);
        }

        private static void Unfocus()
        {
            if (search == null)
            {
                return;
            }
            // Ends typing and clears the event system's selection if it still points at the search
            // box.
            if (search.isFocused)
            {
                search.DeactivateInputField();
            }
            EventSystem events = EventSystem.current;
            if (events != null && events.currentSelectedGameObject == search.gameObject)
            {
                events.SetSelectedGameObject(null);
            }
        }

        // Gamepad: start the search with a left-stick click.
        private static void GamepadSearch()
        {
            // Only while this group is active and the player is not already typing.
            if (search == null || group == null || !group.IsActive || search.isFocused)
            {
                return;
            }
            if (ZInput.GetButtonDown("JoyLStick"))
            {
                search.ActivateInputField();
            }
        }

        // ------------------------------------------------------------------
        // tabs
        // ------------------------------------------------------------------
        private static void SelectTab(TabCell cell)
        {
            // Clicking the selected category again returns to All. Clicking All or Enchanted again
            // keeps that tab.
            if (cell.Kind == TabKind.Category && tab == TabKind.Category && tabCategory == cell.Category)
            {
                tab = TabKind.All; // same category again: all
                tabCategory = null;
            }
            else
            {
                tab = cell.Kind;
                tabCategory = cell.Category;
            }
            // Marks the list for rebuild and scrolls to the top on the next Update.
            shownDirty = true;
            resetView = true;
            PaintTabs();
        }

        private static void PaintTabs()
        {
            CountTabs();
            for (int i = 0; i < Tabs.Count; i++)
            {
                TabCell cell = Tabs[i];
                // A category tab is selected only when its own category is the current one. With
                // All selected, every category tab stays white, because its items are all listed.
                bool selected = cell.Kind == tab
                    && (cell.Kind != TabKind.Category || cell.Category == tabCategory);
                bool counts = selected || (tab == TabKind.All && cell.Kind == TabKind.Category);
                // The highlight is toggled only when its state differs.
                if (cell.Lit != null && cell.Lit.activeSelf != selected)
                {
                    cell.Lit.SetActive(selected);
                }
                Color colour = counts ? Color.white : DimColor;
                if (cell.Icon != null)
                {
                    cell.Icon.color = colour;
                }
                if (cell.Label != null)
                {
                    cell.Label.color = colour;
                }
                if (cell.Tooltip != null)
                {
                    // The tooltip shows the tab's title and how many entries it holds. CountTabs
                    // has just made TabCounts as long as Tabs.
                    cell.Tooltip.Set(TabTitle(cell),
                        Localization.instance.Localize("$DA_seek_tab_count", TabCounts[i].ToString()), null, default(Vector2));
                }
            }
            PaintGround();
        }

        private static void CountTabs()
        {
            // An entry counts toward every tab it fits; a magic entry in category C adds one to
            // All, to C and to Enchanted.
            if (tabCountsVersion == SeekingIndex.Version && TabCounts.Count == Tabs.Count)
            {
                return;
            }
            tabCountsVersion = SeekingIndex.Version;
            TabCounts.Clear();
            for (int i = 0; i < Tabs.Count; i++)
            {
                TabCounts.Add(0);
            }
            foreach (SeekEntry entry in SeekingIndex.Entries)
            {
                if (entry.Total <= 0)
                {
                    continue;
                }
                for (int i = 0; i < Tabs.Count; i++)
                {
                    TabCell cell = Tabs[i];
                    if (cell.Kind == TabKind.All
                        || (cell.Kind == TabKind.Enchanted && entry.Magic)
                        || (cell.Kind == TabKind.Category && entry.Category == cell.Category))
                    {
                        TabCounts[i] += 1;
                    }
                }
            }
        }

        private static string TabTitle(TabCell cell)
        {
            switch (cell.Kind)
            {
                case TabKind.Category:
                    // Returns unlocalized keys, which are passed on to the tooltip.
                    return cell.Category.NameKey;
                case TabKind.Enchanted:
                    return "$DA_seek_tab_enchanted";
                default:
                    return "$DA_seek_tab_all";
            }
        }

        private static void ToggleGround()
        {
            // Flips the player's setting and repaints the switch at once.
            ValConfig.SeekGroundItems.Value = !ValConfig.SeekGroundItems.Value;
            PaintGround();
        }

        // The whole plate hides while the feature is off server-side: a switch that
        // could not be switched on must not present as a control
        private static void PaintGround()
        {
            if (groundPlate == null || groundSwitch == null)
            {
                return;
            }
            // The plate is shown only while the server setting allows ground items. The switch
            // shows the player's own setting either way.
            bool allowed = ValConfig.SeekAllowGround.Value;
            if (groundPlate.activeSelf != allowed)
            {
                groundPlate.SetActive(allowed);
            }
            bool on = ValConfig.SeekGroundItems.Value;
            FilterPopupUI.Paint(groundSwitch, on ? CategoryState.AlwaysPick : CategoryState.Ignore);
            if (groundSwitch.Tooltip != null)
            {
                groundSwitch.Tooltip.Set("$DA_seek_ground", Localization.instance.Localize(
                    (on ? "$DA_seek_ground_on" : "$DA_seek_ground_off") + "\n$DA_seek_ground_click"),
                    null, default(Vector2));
            }
        }

        // ------------------------------------------------------------------
        // gamepad: focus in / out
        // ------------------------------------------------------------------
        // Our group only takes gamepad events while the panel is open and the
        // container group is the active one.
        internal static void SyncFocus(InventoryGui gui)
        {
            if (group == null)
            {
                return;
            }
            // Called from outside as the active group changes, so the group follows both isOpen
            // and the active group.
            group.SetActive(isOpen && gui.m_activeGroup == 0);
        }

        // Moving up off our grid lands on the player grid's bottom row, on the same column.
        private static void LeaveUpwards(InventoryGui gui, Vector2i pos)
        {
            // Acts only while the player inventory group is active and the player grid exists.
            if (gui.m_inventoryGroup == null || !gui.m_inventoryGroup.IsActive || gui.m_playerGrid == null)
            {
                return;
            }
            InventoryGrid playerGrid = gui.m_playerGrid;
            // Selects the player grid's bottom row on the same column, clamped to its width.
            // Column 7 on an eight-wide grid stays 7, and on a narrower grid it becomes the last
            // column.
            playerGrid.SetGamepadSelection(new Vector2i(
                Mathf.Clamp(pos.x, 0, Mathf.Max(0, playerGrid.GridWidth - 1)),
                Mathf.Max(0, playerGrid.m_height - 1)));
            gui.SetActiveGroup(1, true);
        }

        // Player-grid group's MoveDown lands here: enter our group on the row's column.
        internal static void EnterFromAbove(InventoryGui gui)
        {
            if (!isOpen || grid == null || gui.m_playerGrid == null)
            {
                return;
            }
            // Enters the top row on the player's selected column, clamped to 0 through Width - 1.
            Vector2i pos = gui.m_playerGrid.SelectionGridPosition;
            grid.SetGamepadSelection(new Vector2i(Mathf.Clamp(pos.x, 0, Width - 1), 0));
        }
    }
}
