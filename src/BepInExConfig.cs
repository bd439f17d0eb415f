/*
 * Registers the plugin's settings and hooks when the game loads it. Awake binds six keybinds, each
 * also added as an input button, then has the deposit, duplicates and keys features bind their
 * settings, loads translations, adds a console command and patches the game; OnDestroy removes
 * those patches. Keybind reads its setting on every call, so a remapped key applies at once, and
 * counts left and right modifier keys as one. TextInputActive lets key handlers stay quiet while
 * the player types.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BetterChests
{
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class BetterChestsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "norvedor.betterchests";

        public const string PluginName = "Better Chests";

        public const string PluginVersion = "0.7.1";

        /// <summary>
        /// Set in Awake and shared by the other classes for logging; it is null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Each key field is assigned once in Awake and then only read by the key handlers.
        /// </summary>
        internal static Keybind _restockKey;
        internal static Keybind _takeAllKey;
        internal static Keybind _depositAllKey;
        internal static Keybind _placeStacksKey;
        internal static Keybind _sortKey;
        internal static Keybind _keepItemKey;

        private Harmony _harmony;

        private void Awake()
        {
            _log = Logger;

            // Registered unconditionally, so they're shown and remappable in the Configuration Manager.
            _restockKey = BindKey("Restock", "Restock", KeyCode.R,
                "While a chest is open, or while looking at one, tops up every partial stack you carry (the hotbar included) from that chest and every chest grouped with it.");
            _takeAllKey = BindKey("Take All", "TakeAll", KeyCode.T,
                "While a chest is open, or while looking at one, moves everything in it into your inventory (the same as the \"Take all\" button).");
            _depositAllKey = BindKey("Deposit All", "DepositAll", KeyCode.F,
                "While a chest is open, or while looking at one, moves everything in your inventory into it, except your hotbar and equipped items (the same as the \"Deposit all\" button).");
            _placeStacksKey = BindKey("Place Stacks", "PlaceStacks", KeyCode.G,
                "While a chest is open, or while looking at one, moves items from your inventory (except your hotbar, equipped and marked items) onto matching stacks in the chest (the same as the \"Place stacks\" button).");
            _sortKey = BindKey("Sort", "Sort", KeyCode.H,
                "While a chest is open, or while looking at one, sorts its contents (the same as the \"Sort\" button).");
            _keepItemKey = BindKey("Keep Item", "KeepItem", KeyCode.LeftAlt,
                "Hold and right-click an item in your inventory to mark it to be kept by \"Deposit all\" and \"Place stacks\", or to unmark it. The left and right versions of Shift, Ctrl and Alt both work.");

            // This runs before PatchAll, so every feature's settings are bound before any patched
            // method can run.
            Deposit.AutoDeposit.BindConfig(Config);
            Duplicates.ChestDuplicates.BindConfig(Config);
            Keys.ChestKeys.BindConfig(Config);

            Core.Translations.Load();

            CommandManager.Instance.AddConsoleCommand(new Sorting.SortInfoCommand());

            // The plugin GUID is the Harmony id, so UnpatchSelf removes only the patches made
            // under this id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
        }

        private void OnDestroy()
        {
            // The null check covers Awake stopping before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }

        private Keybind BindKey(string configName, string buttonName, KeyCode defaultKey, string description)
        {
            // The entry lives in the "Keybinds" section; a value already saved in the config file
            // takes the place of defaultKey.
            ConfigEntry<KeyCode> key = Config.Bind("Keybinds", configName, defaultKey, description);
            // The button shares the config entry, so remapping the key changes this button too;
            // its name is "BetterChests_" plus buttonName.
            InputManager.Instance.AddButton(PluginGuid, new ButtonConfig
            {
                Name = "BetterChests_" + buttonName,
                Config = key
            });
            // Keybind keeps the entry rather than its current value.
            return new Keybind(key);
        }

        /// <summary>Whether keyboard input is being typed somewhere (a chat message, the console).</summary>
        internal static bool TextInputActive()
        {
            // Any one of these four sources is enough; Chat.instance is null-checked because it
            // may not exist yet.
            return Search.ChestSearch.Focused
                   || (Chat.instance != null && Chat.instance.HasFocus())
                   || Console.IsVisible()
                   || TextInput.IsVisible();
        }
    }

    /// <summary>
    /// A configurable keyboard key; when it is a Shift, Ctrl or Alt key, holding the one on the
    /// other side of the keyboard counts as holding it too.
    /// </summary>
    internal sealed class Keybind
    {
        private readonly ConfigEntry<KeyCode> _entry;

        public Keybind(ConfigEntry<KeyCode> entry)
        {
            _entry = entry;
        }

        public KeyCode Key => _entry.Value;

        public bool Down()
        {
            // Down matches only the exact configured key: with LeftAlt set, pressing RightAlt
            // makes Held true but Down false.
            return ZInput.GetKeyDown(_entry.Value);
        }

        public bool Held()
        {
            KeyCode key = _entry.Value;
            if (ZInput.GetKey(key))
            {
                return true;
            }

            // For example, with LeftControl configured and only RightControl pressed, OtherSide
            // gives RightControl and Held returns true.
            KeyCode? other = OtherSide(key);
            return other.HasValue && ZInput.GetKey(other.Value);
        }

        private static KeyCode? OtherSide(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                // Keys other than the six modifiers have no partner, so Held checks just the
                // configured key.
                default: return null;
            }
        }
    }
}
