using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterChests.Keys
{
    /// <summary>
    /// The modifier a key needs held with it. Either side's key counts.
    /// </summary>
    internal enum KeyModifier
    {
        None,
        Shift,
        Ctrl,
        Alt
    }

    /// <summary>
    /// A key's config entry with a modifier entry beside it, both read on every check so that a
    /// change applies at once.
    /// </summary>
    internal sealed class KeyBinding
    {
        private static readonly List<KeyBinding> All = new List<KeyBinding>();

        private readonly ConfigEntry<KeyModifier> _modifier;

        private KeyBinding(ConfigEntry<KeyCode> key, ConfigEntry<KeyModifier> modifier)
        {
            KeyEntry = key;
            _modifier = modifier;
        }

        public ConfigEntry<KeyCode> KeyEntry { get; }

        public KeyModifier Modifier { get { return _modifier.Value; } }

        internal static KeyBinding Bind(ConfigFile config, string section, string name, KeyCode defaultKey, KeyModifier defaultModifier, string description)
        {
            KeyBinding binding = new KeyBinding(
                config.Bind(section, name, defaultKey, description),
                config.Bind(section, name + " Modifier", defaultModifier,
                    "Held with the " + name + " key for it to act: None, Shift, Ctrl or Alt."));
            All.Add(binding);
            return binding;
        }

        /** Whether the key went down this frame with its modifier, if it has one, held. */
        public bool IsDown()
        {
            return ZInput.GetKeyDown(KeyEntry.Value) && ModifierHeld();
        }

        /** Whether any binding with a modifier has it held together with its key. */
        internal static bool AnyComboDown()
        {
            return All.Exists(b => b.Modifier != KeyModifier.None && ZInput.GetKey(b.KeyEntry.Value) && b.ModifierHeld());
        }

        private bool ModifierHeld()
        {
            switch (Modifier)
            {
                case KeyModifier.Shift: return ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
                case KeyModifier.Ctrl: return ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
                case KeyModifier.Alt: return ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
                default: return true;
            }
        }
    }
}
