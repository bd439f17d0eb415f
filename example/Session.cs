// Plays the player's commands against the stand-in world, printing what each one shows. Each
// command is followed by a few frames, so that answers sent over the network arrive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BetterChests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Shared state for Start and Run: Start must run first, since the commands read the player,
    /// the inventory screen and the plugin's config, and none of these exist before it. Chests and
    /// _plugin live for the whole run.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// Run calls Frames with this after every command, even one that failed. A command whose
        /// effect takes longer needs an explicit "wait".
        /// </summary>
        private const int SettleFrames = 3;
        /// <summary>
        /// Keyed by the name given to "chest". A second chest with the same name replaces the
        /// entry, so the first can no longer be named. An unknown name throws KeyNotFoundException,
        /// which Run reports.
        /// </summary>
        private static readonly Dictionary<string, Container> Chests = new Dictionary<string, Container>();
        /// <summary>
        /// Set once in Start; "set" reaches the plugin's config through it.
        /// </summary>
        private static BetterChestsPlugin _plugin;

        /// <summary>
        /// Read on every use rather than cached, so these follow whatever instance exists at that
        /// moment.
        /// </summary>
        private static Player Player => global::Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// The plugin is added before the world loads, so whatever its Awake sets up is in place
        /// when the world's objects are created. One frame then runs before the first command.
        /// </summary>
        public static void Start()
        {
            // The loader puts each plugin on its manager object, which runs its Awake.
            BepInPlugin info = typeof(BetterChestsPlugin).GetCustomAttribute<BepInPlugin>();
            // Name and version come from the plugin's BepInPlugin attribute, printed in the
            // loader's log format.
            System.Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
            _plugin = new GameObject("BepInEx_Manager").AddComponent<BetterChestsPlugin>();
            GameWorld.Load();
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Echoes a command, runs it through Do, and then lets SettleFrames frames pass.
        /// </summary>
        public static void Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are neither echoed nor followed by frames.
            if (line.Length == 0 || line.StartsWith("#"))
                return;
            System.Console.WriteLine("> " + line);
            // Removing empty entries lets words be split by several spaces. The trimmed line is
            // not empty, so words[0] always exists.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest keeps inner spacing: "type  iron  ore" gives "iron  ore". Only "type",
            // "console" and "set" use it.
            string rest = line.Substring(words[0].Length).Trim();
            // Only these errors are printed, and the loop goes on. ArgumentException also covers
            // ArgumentOutOfRangeException and the errors raised by Element, Find and Key. Any
            // other exception leaves Run and ends Main's loop.
            try
            {
                Do(words[0], words, rest);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException or ArgumentException)
            {
                System.Console.WriteLine("[Example] can't run \"" + line + "\": " + e.Message);
            }
            Frames(SettleFrames);
        }

        /// <summary>
        /// w[0] is the command, so arguments start at w[1]. "interact" calls this again with a
        /// built word array.
        /// </summary>
        private static void Do(string command, string[] w, string rest)
        {
            switch (command)
            {
                case "chest":
                    // "chest n x z" gives 5, 2 and piece_chest_wood. "chest n x z p" (5 words)
                    // takes prefab p. "chest n x z a b" takes a and b as the numbers. Seven words
                    // take numbers and prefab. The height is always 0.
                    Chests[w[1]] = GameWorld.AddChest(w[1], new Vector3(F(w[2]), 0f, F(w[3])),
                        w.Length > 5 ? I(w[4]) : 5, w.Length > 5 ? I(w[5]) : 2, w.Length > 6 ? w[6] : w.Length == 5 ? w[4] : "piece_chest_wood");
                    break;
                case "player":
                    Player.transform.position = new Vector3(F(w[1]), 0f, F(w[2]));
                    // An optional fourth word turns the player about the vertical axis, in
                    // degrees.
                    Player.transform.rotation = Quaternion.Euler(0f, w.Length > 3 ? F(w[3]) : 0f, 0f);
                    break;
                case "give":
                    // The last number passed is w[4] with five words, w[6] with seven, and
                    // otherwise 1. "give chestA Wood 10 3 1" places the item at slot 3,1 with 1.
                    ItemDrop.ItemData item = GameWorld.CreateItem(w[2], I(w[3]), w.Length == 5 ? I(w[4]) : w.Length > 6 ? I(w[6]) : 1);
                    Inventory inventory = InventoryOf(w[1]);
                    // Six or seven words put the item at slot w[4],w[5]. Otherwise the inventory
                    // picks the slot. A refused item is only reported.
                    if (w.Length > 5 ? !inventory.AddItem(item, new Vector2i(I(w[4]), I(w[5]))) : !inventory.AddItem(item))
                        System.Console.WriteLine("[Example] no room for " + w[2]);
                    break;
                case "equip":
                    Player.EquipItem(Find(w[1]));
                    break;
                case "inuse":
                    GameWorld.UseElsewhere(Chests[w[1]]);
                    break;
                case "look":
                    // "none" clears the hover. Hover text is printed only while a chest is
                    // hovered.
                    Player.m_hovering = w[1] == "none" ? null : Chests[w[1]].gameObject;
                    if (Player.m_hovering != null)
                        System.Console.WriteLine("[Hover] " + Chests[w[1]].GetHoverText());
                    break;
                case "press":
                    // ToArray parses every name before any key goes down, so a bad name presses
                    // nothing. All keys are held together for one frame, so "press LeftShift S" is
                    // a combo. Names ignore case.
                    KeyCode[] keys = w.Skip(1).Select(Key).ToArray();
                    foreach (KeyCode key in keys)
                        ZInput.instance.PressKey(key);
                    Frames(1);
                    foreach (KeyCode key in keys)
                        ZInput.instance.ReleaseKey(key);
                    break;
                case "hold":
                    // "hold" and "release" keep a key down across several commands and their
                    // settle frames.
                    ZInput.instance.PressKey(Key(w[1]));
                    break;
                case "release":
                    ZInput.instance.ReleaseKey(Key(w[1]));
                    break;
                case "interact":
                    Player.m_hovering = Chests[w[1]].gameObject;
                    // Presses whatever key the "Use" button is mapped to. The KeyCode's enum name
                    // parses back through Key.
                    Do("press", new[] { "press", ZInput.instance.m_buttons["Use"].m_key.ToString() }, "");
                    break;
                case "close":
                    Gui.Hide();
                    break;
                case "click":
                    // Inactive buttons are searched too, but only one active in the hierarchy is
                    // taken. A missing, hidden or non-interactable button is reported instead of
                    // throwing.
                    Button button = Gui.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == w[1] && b.gameObject.activeInHierarchy);
                    if (button == null || !button.interactable)
                        System.Console.WriteLine("[Example] no button " + w[1] + " to click");
                    else
                        button.onClick.Invoke();
                    break;
                case "focus":
                    SearchBox().ActivateInputField();
                    break;
                case "type":
                    // Replaces the whole text with rest, then leaves the field.
                    SearchBox().text = rest;
                    SearchBox().DeactivateInputField();
                    break;
                case "slot":
                    // A fifth word "split" holds LeftControl, and any other fifth word holds
                    // LeftShift. The frame after the press lets input read the modifier as held
                    // before the click.
                    KeyCode? modifier = w.Length > 4 ? (w[4] == "split" ? KeyCode.LeftControl : KeyCode.LeftShift) : null;
                    if (modifier != null)
                    {
                        ZInput.instance.PressKey(modifier.Value);
                        Frames(1);
                    }
                    InventoryGrid grid = Grid(w[1]);
                    grid.OnLeftClick(Element(grid, w).GetComponent<UIInputHandler>());
                    if (modifier != null)
                        ZInput.instance.ReleaseKey(modifier.Value);
                    break;
                case "rclick":
                    Grid(w[1]).OnRightDown(Element(Grid(w[1]), w).GetComponent<UIInputHandler>());
                    break;
                case "hover":
                    // Both grids are cleared first, so only the chosen slot counts as hovered. The
                    // frame lets its tooltip update.
                    Gui.m_playerGrid.m_hovered = Gui.m_containerGrid.m_hovered = null;
                    Grid(w[1]).m_hovered = Element(Grid(w[1]), w);
                    Frames(1);
                    UITooltip tooltip = Grid(w[1]).m_hovered.m_tooltip;
                    // An empty slot is judged by the inventory, not the tooltip. Line breaks
                    // become " | " to keep one output line.
                    System.Console.WriteLine(Grid(w[1]).m_inventory.GetItemAt(I(w[2]), I(w[3])) == null ? "[Tooltip] none, the slot is empty"
                        : "[Tooltip] " + Localization.instance.Localize(tooltip.m_topic) + ": " + Localization.instance.Localize(tooltip.m_text).Replace("\n", " | "));
                    break;
                case "drop":
                    Player.DropItem(Player.GetInventory(), Find(w[1]), I(w[2]));
                    break;
                case "wait":
                    // Counts 60 frames per second, rounded up: 0.5 gives 30 frames and 0.01 gives
                    // 1.
                    Frames(Mathf.CeilToInt(F(w[1]) * 60f));
                    break;
                case "console":
                    global::Console.instance.TryRunCommand(rest);
                    break;
                case "set":
                    // Everything before the last space names the setting, so a key may hold
                    // spaces. "set Features.Sort Group true" splits at the first dot into section
                    // "Features" and key "Sort Group". With no dot, Substring(0, -1) throws
                    // ArgumentOutOfRangeException, which Run reports.
                    string setting = rest.Substring(0, rest.LastIndexOf(' '));
                    int dot = setting.IndexOf('.');
                    ConfigEntryBase entry = _plugin.Config[setting.Substring(0, dot), setting.Substring(dot + 1)];
                    entry.SetSerializedValue(w[w.Length - 1]);
                    // Prints the value as stored after the text was parsed.
                    System.Console.WriteLine("[Example] " + setting + " = " + entry.BoxedValue);
                    break;
                case "debug":
                    // Any word but "on" turns debug mode off.
                    global::Player.m_debugMode = w[1] == "on";
                    break;
                case "show":
                    Show(w[1]);
                    break;
                default:
                    System.Console.WriteLine("[Example] unknown command " + command);
                    break;
            }
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.RunFrame();
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under every locale.
        /// </summary>
        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        private static int I(string text) => int.Parse(text, CultureInfo.InvariantCulture);
        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
        /// <summary>
        /// "player" is reserved, so a chest named "player" can't be reached here.
        /// </summary>
        private static Inventory InventoryOf(string target) => target == "player" ? Player.GetInventory() : Chests[target].GetInventory();
        /// <summary>
        /// Any name but "player" means the open container's grid, whichever chest that is.
        /// </summary>
        private static InventoryGrid Grid(string name) => name == "player" ? Gui.m_playerGrid : Gui.m_containerGrid;
        /// <summary>
        /// The first input field under the inventory screen, hidden ones included.
        /// </summary>
        private static InputField SearchBox() => Gui.GetComponentsInChildren<InputField>(true).First();

        /// <summary>
        /// w[2] and w[3] are the slot's coordinates, and w[1] names the grid in the message.
        /// </summary>
        private static InventoryElement Element(InventoryGrid grid, string[] w) =>
            grid.GetElement(I(w[2]), I(w[3])) ?? throw new ArgumentException("no slot " + w[2] + "," + w[3] + " in the " + w[1] + " grid");

        /// <summary>
        /// The first carried item whose drop prefab has this name, in the inventory's own order.
        /// </summary>
        private static ItemDrop.ItemData Find(string prefab) =>
            Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab) ?? throw new ArgumentException("the player carries no " + prefab);

        private static void Show(string what)
        {
            switch (what)
            {
                case "panel":
                    ShowPanel();
                    break;
                case "hints":
                    // Without includeInactive only active texts are listed, so a hidden hint line
                    // is left out.
                    foreach (TMP_Text hint in KeyHints.instance.m_inventoryHints.GetComponentsInChildren<TMP_Text>())
                        System.Console.WriteLine("[Hints] " + hint.text);
                    break;
                case "glow":
                    foreach (KeyValuePair<string, Container> chest in Chests)
                        if (chest.Value != null && MaterialMan.instance.m_values.ContainsKey(chest.Value.gameObject))
                            System.Console.WriteLine("[Glow] " + chest.Key);
                    break;
                default:
                    System.Console.WriteLine("[Show] " + what + ": " + Items(InventoryOf(what)));
                    break;
            }
        }

        /// <summary>
        /// Sorted by row, then column. Quality is shown only above 1.
        /// </summary>
        private static string Items(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems()
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => i.m_gridPos + " " + Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack +
                    (i.m_quality > 1 ? " q" + i.m_quality : "") + (i.m_equipped ? " (equipped)" : "")));

        // What the open panel shows: its title and size, the buttons of its row from left to right,
        // the search box, the grid's columns, and the slots that are framed.
        private static void ShowPanel()
        {
            // The inventory screen without a container panel also counts as closed.
            if (!InventoryGui.IsVisible() || !Gui.m_container.gameObject.activeSelf)
            {
                System.Console.WriteLine("[Panel] closed");
                return;
            }
            RectTransform panel = Gui.m_container;
            System.Console.WriteLine("[Panel] " + Gui.m_containerName.text + ", " + panel.rect.width + " x " + panel.rect.height);
            // The row is the parent of the Take all button. Its active buttons are listed by
            // anchored x, so they read left to right.
            Transform row = Gui.m_takeAllButton.transform.parent;
            System.Console.WriteLine("[Panel] row " + row.name + ": " + string.Join(" | ", row.GetComponentsInChildren<Button>()
                .OrderBy(b => ((RectTransform)b.transform).anchoredPosition.x)
                .Select(b => b.GetComponentInChildren<TMP_Text>().text)));
            InputField search = Gui.GetComponentsInChildren<InputField>(true).FirstOrDefault();
            // A missing or hidden search box reads "none".
            System.Console.WriteLine("[Panel] search box: " + (search == null || !search.gameObject.activeInHierarchy ? "none" : "in " + search.transform.parent.name + " \"" + search.text + "\""));
            // Columns are the distinct x positions among the slots: 8 slots at 4 positions give 4
            // columns.
            int columns = Gui.m_containerGrid.m_elements.Select(e => ((RectTransform)e.transform).anchoredPosition.x).Distinct().Count();
            System.Console.WriteLine("[Panel] grid: " + columns + " columns, " + Gui.m_containerGrid.m_elements.Count + " slots");
            System.Console.WriteLine("[Panel] shows: " + Items(Gui.m_containerGrid.m_inventory));
            // The chest grid comes first. Only active children named BetterChests_ are listed, as
            // marks framing a slot.
            foreach (InventoryGrid grid in new[] { Gui.m_containerGrid, Gui.m_playerGrid })
                foreach (InventoryElement element in grid.m_elements)
                    foreach (Transform child in element.transform)
                        if (child.name.StartsWith("BetterChests_") && child.gameObject.activeSelf)
                            System.Console.WriteLine("[Panel] " + (grid == Gui.m_playerGrid ? "player" : "chest") + " slot " + element.Position + ": " + child.name);
            if (Gui.m_dragItem != null)
                System.Console.WriteLine("[Panel] dragging " + Gui.m_dragAmount + " " + Localization.instance.Localize(Gui.m_dragItem.m_shared.m_name));
            if (Gui.m_splitDialog.IsActive)
                System.Console.WriteLine("[Panel] split dialog: " + Gui.m_splitDialog.m_amount.text);
        }
    }
}
