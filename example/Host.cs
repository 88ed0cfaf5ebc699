// The host's part: the stand-in game that loads the plug-in through the stand-in loader, starts
// the stand-in world with the local player at the origin, and takes one player action per line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLootAPI;
using GUIFramework;
using Jotunn.Managers;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Runs a text-driven session: Run splits a line into words, Execute acts on World, the engine
/// steps once, and new player messages are echoed. Pieces are addressed by session numbers "#n",
/// handed out in first-seen order and kept until the next Start.
/// </summary>
public class Host
{
    /// <summary>
    /// Every line the host prints goes here through Say.
    /// </summary>
    private readonly TextWriter output;
    /// <summary>
    /// A view's index plus one is its "#n" number. Entries are only cleared in Start, never
    /// removed, so numbers stay fixed even after a piece is destroyed; Piece then reports that
    /// number as gone.
    /// </summary>
    private readonly List<ZNetView> numbered = new List<ZNetView>();
    /// <summary>
    /// How many of the player's messages have already been echoed; ShowMessages prints only the
    /// ones past this index.
    /// </summary>
    private int messagesShown;

    public Host(TextWriter output) { this.output = output; }

    private static Localization Loc => Localization.instance;
    private void Say(string line) => output.WriteLine(line);

    /// <summary>Loads the plug-in (once per process) and starts a fresh world.</summary>
    public void Start()
    {
        // The lookup makes Start safe to call again: the plug-in loads only the first time, and
        // later calls only reset the settings and the world. Settings reads this same key, so
        // Start must run before Settings or Run are used.
        if (!Chainloader.PluginInfos.ContainsKey("DvergerAutomation"))
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "DvergerAutomation.dll"));
        // A new world starts from the default settings.
        foreach (ConfigEntryBase entry in Settings.Entries()) entry.BoxedValue = entry.DefaultValue;
        // Numbering starts again at #1 for the new world, because the views numbered in the old
        // one belong to that world.
        World.Start();
        numbered.Clear();
        messagesShown = 0;
        Say("World started; the player stands at (0, 0).");
        // Each piece registered with the PieceManager is printed as its prefab name followed by
        // its localized name in brackets.
        Say("Hammer pieces: " + string.Join(", ", PieceManager.Instance.Pieces.Select(p => $"{p.PiecePrefab.name} ({Loc.Localize(p.Piece.m_name)})")));
    }

    /// <summary>
    /// Indexing the plug-in dictionary throws KeyNotFoundException if the plug-in has not been
    /// loaded by Start yet.
    /// </summary>
    public static ConfigFile Settings => Chainloader.PluginInfos["DvergerAutomation"].Instance.Config;

    /// <summary>One player action; unknown commands and bad arguments print a line and go on.</summary>
    public void Run(string line)
    {
        // Empty entries are dropped, so doubled spaces do not create empty arguments. A blank
        // line, or one whose first word starts with "#", returns before the engine steps, so it
        // uses up no time.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        try
        {
            // Only the command word is lowercased; arguments such as prefab and item names are
            // passed on exactly as typed.
            Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
        }
        catch (HostError e)
        {
            // Only HostError is caught here; any other exception leaves Run before the step below.
            Say("? " + e.Message);
        }
        // The step happens even after a reported error, so every non-blank line advances the world
        // by one step, and messages raised during that step are echoed.
        Engine.Step();
        ShowMessages();
    }

    /// <summary>
    /// Marks a bad command or argument; Run prints its message after "? " and carries on.
    /// </summary>
    private sealed class HostError : Exception { public HostError(string message) : base(message) { } }

    private void Execute(string command, string[] args)
    {
        // Taken once per command, so every branch below works on the same player object.
        Player player = World.Player;
        switch (command)
        {
            case "place":
            {
                Need(args, 3, "place <prefab> <x> <z>");
                // Pieces always go down at height 0. A null result means the prefab name is
                // unknown.
                GameObject go = World.Place(args[0], new Vector3(Number(args[1]), 0f, Number(args[2])));
                if (go == null) throw new HostError($"there is no prefab named '{args[0]}'");
                // NumberOf gives a newly placed piece the next free number, so "place" prints the
                // number later commands use.
                Say($"#{NumberOf(go.GetComponent<ZNetView>())} {Name(go)} placed at ({args[1]}, {args[2]})");
                break;
            }
            case "give":
            {
                Need(args, 2, "give <item> <n>");
                GameObject item = ItemPrefab(args[0]);
                int n = Count(args[1]);
                // When AddItem returns false, only the localized inventory-full message is
                // printed.
                if (!player.GetInventory().AddItem(item, n)) Say(Loc.Localize("$inventory_full"));
                else Say($"Gave {n} {Loc.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}");
                break;
            }
            case "put":
            {
                Need(args, 3, "put <piece> <item> <n>");
                // The search includes inactive children, and the first Container found is used.
                Container box = Piece(args[0]).GetComponentInChildren<Container>(true) ?? throw new HostError("that piece holds nothing");
                GameObject item = ItemPrefab(args[1]);
                int n = Count(args[2]);
                if (!box.GetInventory().AddItem(item, n)) Say("It does not fit.");
                else Say($"Put {n} {Loc.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)} into {Name(box.m_nview.gameObject)}");
                break;
            }
            case "show":
                Need(args, 1, "show <piece>|me");
                // "me" is a keyword for the pack; any other value is read as a piece number.
                if (args[0] == "me") ShowInventory("Pack", player.GetInventory());
                else Show(Piece(args[0]));
                break;
            case "use":
            {
                Need(args, 1, "use <piece> [switch]");
                GameObject go = Piece(args[0]);
                // With a switch index, that Switch is used; without one, the first Interactable
                // that is not a Switch. Both flags are passed as false.
                bool done = args.Length > 1 ? Switch(go, args[1]).Interact(player, false, false) : Interactable(go).Interact(player, false, false);
                if (!done) Say("Nothing happens.");
                break;
            }
            case "hover":
            {
                Need(args, 1, "hover <piece> [switch]");
                GameObject go = Piece(args[0]);
                Hoverable target = args.Length > 1 ? Switch(go, args[1]) : Hoverable(go);
                Say(target.GetHoverText());
                break;
            }
            case "drop":
            {
                Need(args, 2, "drop <item> <n>");
                GameObject prefab = ItemPrefab(args[0]);
                int n = Count(args[1]);
                string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // The count is checked before anything is removed, so asking for too many leaves
                // the pack untouched.
                if (player.GetInventory().CountItems(name) < n) throw new HostError("you do not carry that many");
                // The template for the dropped stack is taken before RemoveItem, which may take
                // this very instance out of the pack.
                ItemDrop.ItemData sample = player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);
                player.GetInventory().RemoveItem(name, n);
                // The stack lands one unit in front of the player, along the player's forward
                // direction.
                ItemDrop drop = ItemDrop.DropItem(sample, n, player.transform.position + player.transform.forward, Quaternion.identity);
                Say($"#{NumberOf(drop.m_nview)} dropped {n} {Loc.Localize(name)} at your feet");
                break;
            }
            case "goto":
                Need(args, 2, "goto <x> <z>");
                // Only x and z are set; height is always 0.
                player.transform.position = new Vector3(Number(args[0]), 0f, Number(args[1]));
                Say($"You stand at ({args[0]}, {args[1]}).");
                break;
            case "wait":
                Need(args, 1, "wait <seconds>");
                // Engine.Run covers the given seconds, and Run then adds its usual single step
                // after the command.
                Engine.Run(Number(args[0]));
                Say($"{args[0]} s pass.");
                break;
            case "set":
            {
                Need(args, 2, "set <setting> <value>");
                // Convert.ChangeType uses the invariant culture, so "1.5" is read with a dot. The
                // value is read back after assignment, so a ranged setting shows its clamped
                // value: "set ScanRadius 500" prints 100.
                ConfigEntryBase entry = Settings.Find(args[0]) ?? throw new HostError($"there is no setting named '{args[0]}'");
                try { entry.BoxedValue = Convert.ChangeType(args[1], entry.SettingType, CultureInfo.InvariantCulture); }
                catch (FormatException) { throw new HostError($"'{args[1]}' is not a {entry.SettingType.Name}"); }
                Say($"{entry.Definition.Section}.{entry.Definition.Key} = {entry.BoxedValue}");
                break;
            }
            case "destroy":
            {
                Need(args, 1, "destroy <piece>");
                GameObject go = Piece(args[0]);
                WearNTear wear = go.GetComponent<WearNTear>();
                // A piece with WearNTear is destroyed through that component; anything else is
                // removed directly through ZNetScene.
                if (wear != null) wear.Destroy(); else ZNetScene.instance.Destroy(go);
                Say($"{Name(go)} is destroyed.");
                break;
            }
            case "list":
                // Live assigns numbers to new views and returns them in number order, so the list
                // is ordered by "#n".
                foreach (ZNetView view in Live()) Say($"#{NumberOf(view)} {Name(view.gameObject)} at {Where(view.transform.position)}");
                break;
            case "panel":
                Panel();
                break;
            case "search":
                // All arguments are joined with single spaces, so "search" with no words clears
                // the field. The engine steps before printing so the window can react to the new
                // text.
                SearchField().text = string.Join(" ", args);
                Engine.Step();
                Panel();
                break;
            case "tab":
            {
                Need(args, 1, "tab <n>");
                List<Button> tabs = TabCells();
                int n = Count(args[0]);
                // Tabs are numbered from 1, and only active tab buttons are counted (see
                // TabCells).
                if (n < 1 || n > tabs.Count) throw new HostError($"there are {tabs.Count} tabs");
                tabs[n - 1].onClick.Invoke();
                Engine.Step();
                Panel();
                break;
            }
            case "click":
                Click(args);
                break;
            case "toggle":
            {
                Need(args, 1, "toggle <sorter|seeker>");
                // Only these two button names can be toggled; any other word is rejected.
                string name = args[0] == "sorter" ? "DA_ChestToggleSorter" : args[0] == "seeker" ? "DA_ChestToggleSeeker" : throw new HostError("toggle sorter or toggle seeker");
                Transform button = World.Gui.m_container.Find(name);
                // The button must exist, and both it and the container panel must be active.
                if (button == null || !World.Gui.m_container.gameObject.activeSelf || !button.gameObject.activeSelf) throw new HostError("that button is not shown");
                button.GetComponent<Button>().onClick.Invoke();
                Engine.Step();
                Panel();
                break;
            }
            case "enchant":
                Enchant(args);
                break;
            case "close":
                World.Gui.Hide();
                Say("The window closes.");
                break;
            case "help":
                Say("place give put show use hover drop goto wait set destroy list panel search tab click toggle close enchant");
                break;
            default:
                throw new HostError($"unknown command '{command}' (try help)");
        }
    }

    // ---------------------------------------------------------------- the windows

    private GameObject SeekPanel()
    {
        // The seeking panel is looked up as a sibling of the container panel. Null means it is
        // missing or inactive, and callers turn that into "not open".
        Transform panel = World.Gui.m_container.parent.Find("DA_SeekingPanel");
        return panel != null && panel.gameObject.activeSelf ? panel.gameObject : null;
    }

    /// <summary>
    /// Any missing link in the chain yields null, which ends in the HostError.
    /// </summary>
    private GuiInputField SearchField()
        => SeekPanel()?.transform.Find("DA_SeekSearch")?.GetComponent<GuiInputField>() ?? throw new HostError("the Seeking Table's window is not open");

    private List<Button> TabCells()
    {
        Transform strip = SeekPanel()?.transform.Find("DA_SeekTabs") ?? throw new HostError("the Seeking Table's window is not open");
        // Passing false leaves inactive buttons out, so hidden tabs get no number; the list order
        // is the order "tab n" uses.
        return strip.GetComponentsInChildren<Button>(false).ToList();
    }

    /// <summary>
    /// The seeking window is checked first and takes precedence over an open container window; if
    /// neither is shown, one line says so.
    /// </summary>
    private void Panel()
    {
        InventoryGui gui = World.Gui;
        GameObject seek = SeekPanel();
        if (seek != null)
        {
            Say("== " + Text(seek, "DA_SeekStatus") + " | " + Text(seek, "DA_SeekDetail"));
            GuiInputField field = SearchField();
            // The placeholder hint is added only when the field is empty and the placeholder is a
            // TMP_Text.
            Say("search: '" + field.text + "'" + (field.text.Length == 0 && field.placeholder is TMP_Text hint ? " (" + hint.text + ")" : ""));
            int n = 0;
            foreach (Button tab in TabCells())
            {
                UITooltip tip = tab.GetComponent<UITooltip>();
                TMP_Text label = tab.GetComponentInChildren<TMP_Text>(true);
                Image icon = tab.transform.Find("DA_Icon")?.GetComponent<Image>();
                // The tab's face is its label text, or else its icon's sprite name, or else empty.
                string face = label != null ? label.text : icon != null && icon.sprite != null ? icon.sprite.name : "";
                // "*" after the tab number marks a tab whose DA_Lit child is active.
                bool lit = tab.transform.Find("DA_Lit")?.gameObject.activeSelf == true;
                Say($"  tab {++n}{(lit ? "*" : " ")} {Loc.Localize(tip.m_topic)} [{face}]: {tip.m_text.Replace("\n", " / ")}");
            }
            InventoryGrid grid = seek.transform.Find("ContainerScroll/ContainerGrid").GetComponent<InventoryGrid>();
            Inventory shown = grid.m_inventory;
            int cells = 0;
            // Cells are walked row by row, with i = y × width + x: for width 8, i = 10 is column 2
            // of row 1. A null inventory skips the loop.
            for (int i = 0; shown != null && i < shown.GetWidth() * shown.GetHeight(); i++)
            {
                ItemDrop.ItemData item = shown.GetItemAt(i % shown.GetWidth(), i / shown.GetWidth());
                if (item == null) continue;
                // The amount text is read from the grid element with the same index, and it is
                // printed only when that text is enabled.
                TMP_Text amount = i < grid.m_elements.Count ? grid.m_elements[i].transform.Find("amount")?.GetComponent<TMP_Text>() : null;
                Say($"  cell {i}: {ItemName(item)}{(amount != null && amount.enabled ? " x" + amount.text : "")}");
                cells++;
            }
            if (cells == 0) Say("  (no items listed)");
            return;
        }
        // A container window counts as open only when a current container is set and the container
        // panel is active.
        if (gui.m_currentContainer != null && gui.m_container.gameObject.activeSelf)
        {
            Say("== " + gui.m_containerName.text);
            ShowInventory("  holds", gui.m_currentContainer.GetInventory());
            foreach (string name in new[] { "DA_ChestToggleSorter", "DA_ChestToggleSeeker" })
            {
                Transform button = gui.m_container.Find(name);
                if (button == null || !button.gameObject.activeSelf) { Say($"  {name}: hidden"); continue; }
                UITooltip tip = button.GetComponent<UITooltip>();
                // "[struck]" marks a button whose DA_Strike child is active.
                bool struck = button.Find("DA_Strike")?.gameObject.activeSelf == true;
                Say($"  {name}: {tip.m_topic} - {tip.m_text.Replace("\n", " / ")}{(struck ? " [struck]" : "")}");
            }
            return;
        }
        Say("No window is open.");
    }

    /// <summary>
    /// Returns an empty string when the child or its TMP_Text is missing.
    /// </summary>
    private static string Text(GameObject root, string child) => root.transform.Find(child)?.GetComponent<TMP_Text>()?.text ?? "";

    private void Click(string[] args)
    {
        Need(args, 1, "click <cell> [move|split <n>]");
        GameObject seek = SeekPanel() ?? throw new HostError("the Seeking Table's window is not open");
        InventoryGrid grid = seek.transform.Find("ContainerScroll/ContainerGrid").GetComponent<InventoryGrid>();
        // Only a non-negative whole number is accepted as a cell.
        int cell = int.TryParse(args[0], out int c) && c >= 0 ? c : throw new HostError($"'{args[0]}' is not a cell number");
        // Hovered is set before Click so the grid treats the cell as the one under the pointer.
        grid.Hovered = cell;
        string mode = args.Length > 1 ? args[1] : "";
        if (mode == "split")
        {
            Need(args, 3, "click <cell> split <n>");
            int amount = Count(args[2]);
            grid.Click(cell, InventoryGrid.Modifier.Split);
            // The slider is set only if the split dialog actually opened, capped at its maximum
            // and then confirmed: "split 50" with a slider maximum of 20 moves 20.
            if (World.Gui.m_splitDialog.m_root.activeSelf)
            {
                World.Gui.m_splitDialog.m_splitSlider.value = Mathf.Min(amount, World.Gui.m_splitDialog.m_splitSlider.maxValue);
                World.Gui.OnSplitOk();
            }
        }
        else grid.Click(cell, mode == "move" ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select);
        // Click steps and prints on its own, and Run then steps once more after it returns.
        Engine.Step();
        ShowMessages();
        Panel();
    }

    // ---------------------------------------------------------------- lookups

    private List<ZNetView> Live()
    {
        // The player's own view is left out. New views get their numbers in ZDO id order: with #1
        // and #2 already taken, views with ids 7 and 5 become #3 and #4 respectively.
        List<ZNetView> live = ZNetScene.instance.Instances().FindAll(v => v.GetComponent<Player>() == null);
        live.Sort((a, b) => a.GetZDO().m_uid.ID.CompareTo(b.GetZDO().m_uid.ID));
        foreach (ZNetView view in live) NumberOf(view);
        return live.OrderBy(NumberOf).ToList();
    }

    private int NumberOf(ZNetView view)
    {
        // Comparing as object bypasses Unity's == override, which treats a destroyed object as
        // equal to null, so a destroyed view still finds its own slot.
        int at = numbered.FindIndex(v => v == (object)view);
        if (at < 0) { numbered.Add(view); at = numbered.Count - 1; }
        // Numbers start at 1.
        return at + 1;
    }

    private GameObject Piece(string reference)
    {
        // Calling Live first numbers any pieces that appeared since the last lookup.
        Live();
        // Both "3" and "#3" are accepted; anything that does not parse becomes -1 and is rejected.
        int n = int.TryParse(reference.TrimStart('#'), out int parsed) ? parsed : -1;
        if (n < 1 || n > numbered.Count) throw new HostError($"there is no piece #{reference} (see list)");
        ZNetView view = numbered[n - 1];
        // Here Unity's == is used, so a destroyed view counts as gone.
        if (view == null || !view.IsValid()) throw new HostError($"#{n} is gone");
        return view.gameObject;
    }

    private static GameObject ItemPrefab(string name)
        => ObjectDB.instance.GetItemPrefab(name) ?? throw new HostError($"there is no item named '{name}'");

    private static Switch Switch(GameObject go, string index)
    {
        // Includes inactive children. Switch indexes start at 0, unlike piece numbers.
        Switch[] switches = go.GetComponentsInChildren<Switch>(true);
        int n = int.TryParse(index, out int i) ? i : -1;
        if (n < 0 || n >= switches.Length) throw new HostError($"that piece has {switches.Length} switches (0 to {switches.Length - 1})");
        return switches[n];
    }

    /// <summary>
    /// Looks on the root object first, then in all children including inactive ones. Switches are
    /// skipped because they are reached by index.
    /// </summary>
    private static Interactable Interactable(GameObject go)
        => go.GetComponents<Interactable>().FirstOrDefault(i => !(i is Switch))
           ?? go.GetComponentsInChildren<Interactable>(true).FirstOrDefault(i => !(i is Switch))
           ?? throw new HostError("nothing to use there");

    private static Hoverable Hoverable(GameObject go)
        => go.GetComponents<Hoverable>().FirstOrDefault(h => !(h is Switch))
           ?? go.GetComponentsInChildren<Hoverable>(true).FirstOrDefault(h => !(h is Switch))
           ?? throw new HostError("nothing to read there");

    /// <summary>
    /// The prefab name, followed in brackets by the localized piece name, or by the item name with
    /// "x" and its stack size; with neither, only the prefab name is shown.
    /// </summary>
    private static string Name(GameObject go)
    {
        Piece piece = go.GetComponent<Piece>();
        ItemDrop drop = go.GetComponent<ItemDrop>();
        string shown = piece != null ? Loc.Localize(piece.m_name) : drop != null ? Loc.Localize(drop.m_itemData.m_shared.m_name) + " x" + drop.m_itemData.m_stack : "";
        return $"{Utils.GetPrefabName(go)}{(shown.Length > 0 ? " (" + shown + ")" : "")}";
    }

    /// <summary>
    /// Only x and z are shown, with at most one decimal: 3 shows as "3" and 2.5 as "2.5".
    /// </summary>
    private static string Where(Vector3 at) => $"({at.x:0.#}, {at.z:0.#})";

    private void Show(GameObject go)
    {
        Say(Name(go) + " at " + Where(go.transform.position));
        // Only the root's hover text is used, and its continuation lines are indented to match.
        Hoverable hover = go.GetComponents<Hoverable>().FirstOrDefault(h => !(h is Switch));
        if (hover != null) Say("  " + hover.GetHoverText().Replace("\n", "\n  "));
        // Every container, including inactive children, that has an inventory is printed, titled
        // with its width × height.
        foreach (Container box in go.GetComponentsInChildren<Container>(true))
            if (box.GetInventory() != null) ShowInventory("  " + Loc.Localize(box.m_name) + $" ({box.GetInventory().GetWidth()}x{box.GetInventory().GetHeight()})", box.GetInventory());
    }

    private void ShowInventory(string title, Inventory inventory)
    {
        // Items are sorted by row, then column, so the list follows the grid.
        List<ItemDrop.ItemData> items = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        Say(title + ": " + (items.Count == 0 ? "empty" : string.Join(", ", items.Select(i => $"{ItemName(i)} x{i.m_stack}"))));
    }

    /// <summary>An item's name, and for an Epic Loot magic item its magic name and effects.</summary>
    private static string ItemName(ItemDrop.ItemData item)
    {
        // Without magic data only the localized name is returned; with it, the magic name and the
        // effect types are added.
        MagicItem magic = EpicLoot.GetMagicItem(item);
        string name = Loc.Localize(item.m_shared.m_name);
        return magic == null ? name : $"{name} ({magic.DisplayName}: {string.Join(", ", magic.Effects.Select(e => e.EffectType))})";
    }

    /// <summary>Stands for Epic Loot's enchanting: makes the first such item in a piece's storage, or
    /// in the pack, magic by writing the custom data Epic Loot's stand-in reads.</summary>
    private void Enchant(string[] args)
    {
        Need(args, 5, "enchant <piece>|me <item> <magic name> <effect,effect> <Item:amount,...>");
        // Without Epic Loot this prints a hint and returns without reporting an error and without
        // changing anything.
        if (!EpicLoot.IsLoaded()) { Say("Epic Loot is not loaded: start the game with the argument epicloot."); return; }
        Inventory inventory = args[0] == "me" ? World.Player.GetInventory()
            : (Piece(args[0]).GetComponentInChildren<Container>(true) ?? throw new HostError("that piece holds nothing")).GetInventory();
        string name = ItemPrefab(args[1]).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // The first matching item in row-by-row grid order is the one enchanted.
        ItemDrop.ItemData item = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .FirstOrDefault(i => i.m_shared.m_name == name) ?? throw new HostError($"there is no {args[1]} there");
        // The whole cost list is checked before any data is written, so one bad entry such as
        // "Wood" or "Wood:0" leaves the item unchanged; "Wood:5,Stone:2" passes.
        foreach (string part in args[4].Split(','))
        {
            string[] pair = part.Split(':');
            if (pair.Length != 2) throw new HostError($"'{part}' is not Item:amount");
            ItemPrefab(pair[0]);
            Count(pair[1]);
        }
        // The magic data is stored as "name|effects", and the cost string is stored exactly as
        // typed.
        item.m_customData[EpicLoot.MagicKey] = args[2] + "|" + args[3];
        item.m_customData[EpicLoot.CostKey] = args[4];
        // Changed is called after the custom data is written.
        inventory.Changed();
        Say($"{Loc.Localize(name)} is now magic: {ItemName(item)}");
    }

    private void ShowMessages()
    {
        Player player = World.Player;
        // Without a player there is nothing to print.
        if (player == null) return;
        // Only messages added since the last call are printed, each after "> ".
        for (; messagesShown < player.Messages.Count; messagesShown++) Say("> " + player.Messages[messagesShown]);
    }

    /// <summary>
    /// Only a minimum number of arguments is checked; extra arguments are ignored.
    /// </summary>
    private static void Need(string[] args, int count, string usage)
    {
        if (args.Length < count) throw new HostError("usage: " + usage);
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same on every machine.
    /// </summary>
    private static float Number(string text)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new HostError($"'{text}' is not a number");

    /// <summary>
    /// Zero and negative numbers are rejected along with anything that is not a whole number.
    /// </summary>
    private static int Count(string text)
        => int.TryParse(text, out int v) && v > 0 ? v : throw new HostError($"'{text}' is not a positive whole number");
}
