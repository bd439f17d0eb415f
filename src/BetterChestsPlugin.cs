/*
 * Sets the mod up when it loads. It binds the seven hotkeys to config entries and registers each
 * as a Jotunn input button, then lets the other parts bind their own settings and loads
 * translations. It applies the Harmony patches and, only if patching reports success, adds the
 * sort info console command. Each hotkey is wrapped in a Keybind that other code reads through the
 * static fields: Down for one-shot actions, Held for the two modifier keys. TextInputActive is the
 * shared check that keeps the hotkeys from firing while the player is typing.
 */
using BepInEx;
using BepInEx.Configuration;
using BetterChests.Core;
using BetterChests.Deposit;
using BetterChests.Duplicates;
using BetterChests.Keys;
using BetterChests.Restock;
using BetterChests.Search;
using BetterChests.Sorting;
using BetterChests.UI;
using BetterChests.Upgrades;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BetterChests
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class BetterChestsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "norvedor.betterchests";
        public const string PluginName = "Better Chests";
        public const string PluginVersion = "1.1.1";

        /// <summary>
        /// Set first in Awake, so everything after it can log through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource _log;
        private Harmony _harmony;

        /// <summary>
        /// Shared with the rest of the mod: the first five are pressed once for an action, the last
        /// two are held alongside another input.
        /// </summary>
        internal static Keybind _restockKey;
        internal static Keybind _takeAllKey;
        internal static Keybind _depositAllKey;
        internal static Keybind _placeStacksKey;
        internal static Keybind _sortKey;
        internal static Keybind _sortGroupKey;
        internal static Keybind _keepItemKey;

        private void Awake()
        {
            _log = Logger;

            _restockKey = BindKey("Restock", "Restock", KeyCode.R,
                "While a chest is open, or while looking at one, tops up every partial stack you carry (the " +
                "hotbar included) from that chest and every chest grouped with it.");
            _takeAllKey = BindKey("Take All", "TakeAll", KeyCode.T,
                "While a chest is open, or while looking at one, moves everything in it into your inventory (the " +
                "same as the \"Take all\" button).");
            _depositAllKey = BindKey("Deposit All", "DepositAll", KeyCode.F,
                "While a chest is open, or while looking at one, moves everything in your inventory into it, " +
                "except your hotbar and equipped items (the same as the \"Deposit all\" button).");
            _placeStacksKey = BindKey("Place Stacks", "PlaceStacks", KeyCode.G,
                "While a chest is open, or while looking at one, moves items from your inventory (except your " +
                "hotbar, equipped and marked items) onto matching stacks in the chest (the same as the " +
                "\"Place stacks\" button).");
            _sortKey = BindKey("Sort", "Sort", KeyCode.H,
                "While a chest is open, or while looking at one, sorts its contents (the same as the \"Sort\" " +
                "button).");
            // Bound as a plain key with no modifier of its own, so callers test it with Held
            // rather than Down.
            _sortGroupKey = BindHeldKey("Sort Group Modifier", "SortGroupModifier", KeyCode.LeftShift,
                "Hold with the Sort key or button to sort the chest's whole group: each item is gathered into a " +
                "chest of its own as far as the chests allow, and every chest is sorted. The left and right " +
                "versions of Shift, Ctrl and Alt both work.");
            _keepItemKey = BindHeldKey("Keep Item", "KeepItem", KeyCode.LeftAlt,
                "Hold and right-click an item in your inventory to mark it to be kept by \"Deposit all\" and " +
                "\"Place stacks\", or to unmark it. The left and right versions of Shift, Ctrl and Alt both " +
                "work.");

            // Bound before patching: Enabled and similar properties dereference these entries, so
            // they must exist before any patched code can read them.
            AutoDeposit.BindConfig(Config);
            ChestDuplicates.BindConfig(Config);
            UpgradeMaterials.BindConfig(Config);
            ChestKeys.BindConfig(Config);
            Translations.Load();

            _harmony = new Harmony(PluginGuid);
            // When patching fails, Awake stops here and the console command is never added, though
            // the keybinds and settings stay bound.
            if (!SafePatcher.PatchAll(_harmony, Config, Logger))
                return;

            CommandManager.Instance.AddConsoleCommand(new SortInfoCommand());
        }

        private void OnDestroy()
        {
            // Null only if Awake never got as far as creating the Harmony instance; UnpatchAll with
            // this instance's ID removes only the patches made under it.
            _harmony?.UnpatchAll(_harmony.Id);
        }

        /// <summary>
        /// Goes through KeyBinding, which carries a modifier alongside the key, and keeps both so
        /// that Down and Label honour that modifier.
        /// </summary>
        private Keybind BindKey(string configName, string buttonName, KeyCode defaultKey, string description)
        {
            KeyBinding binding = KeyBinding.Bind(
                Config, "Keybinds", configName, defaultKey, KeyModifier.None, description);
            Register(binding.KeyEntry, buttonName);
            return new Keybind(binding.KeyEntry, binding);
        }

        private Keybind BindHeldKey(string configName, string buttonName, KeyCode defaultKey, string description)
        {
            // A bare config entry with no modifier, so the Keybind gets a null binding and tests
            // the key alone.
            ConfigEntry<KeyCode> entry = Config.Bind("Keybinds", configName, defaultKey, description);
            Register(entry, buttonName);
            return new Keybind(entry, null);
        }

        private static void Register(ConfigEntry<KeyCode> entry, string buttonName)
        {
            // Registers a Jotunn button named BetterChests_ plus the given name, backed by the
            // same config entry as the keybind.
            InputManager.Instance.AddButton(PluginGuid, new ButtonConfig
            {
                Name = "BetterChests_" + buttonName,
                Config = entry
            });
        }

        internal static bool TextInputActive()
        {
            // True while the chest search box, the chat, the console or a text input dialog is
            // taking keystrokes; the chat instance may not exist, hence its null check.
            return ChestSearch.Focused || (Chat.instance != null && Chat.instance.HasFocus()) ||
                   Console.IsVisible() || TextInput.IsVisible();
        }
    }

    /// <summary>
    /// Puts a key's config entry, plus an optional KeyBinding that carries a modifier, behind one
    /// interface for pressing, holding and labelling.
    /// </summary>
    internal sealed class Keybind
    {
        private readonly ConfigEntry<KeyCode> _entry;
        private readonly KeyBinding _binding;

        public Keybind(ConfigEntry<KeyCode> entry, KeyBinding binding)
        {
            _entry = entry;
            _binding = binding;
        }

        /// <summary>
        /// Read from the entry on every call, so a changed config value applies at once.
        /// </summary>
        public KeyCode Key { get { return _entry.Value; } }

        public string Label
        {
            get
            {
                // With a modifier set, the modifier's enum name comes first, joined by " + " to
                // the key's display name; held keys have no binding, so they always show the key
                // alone.
                return _binding == null || _binding.Modifier == KeyModifier.None
                    ? KeyHintUI.KeyName(Key)
                    : _binding.Modifier + " + " + KeyHintUI.KeyName(Key);
            }
        }

        /** Whether it has been pressed this frame, with any modifier this key has needed. */
        public bool Down()
        {
            // Without a binding only the key itself is tested, on the frame it went down.
            return _binding == null ? ZInput.GetKeyDown(_entry.Value) : _binding.IsDown();
        }

        /** Whether it is being held this frame. For Shift, Ctrl and Alt the key on the other side counts too. */
        public bool Held()
        {
            KeyCode mine = _entry.Value;
            if (ZInput.GetKey(mine))
                return true;
            // Example: configured as LeftAlt while the player holds RightAlt, the first test
            // fails, OtherSide gives RightAlt and this test passes. Any modifier in the binding is
            // not checked here.
            return OtherSide(mine) is KeyCode other && ZInput.GetKey(other);
        }

        /// <summary>
        /// Pairs each left Shift, Ctrl and Alt with its right counterpart and back; every other key
        /// gets null and is tested on its own.
        /// </summary>
        private static KeyCode? OtherSide(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                default: return null;
            }
        }
    }
}
