// Stand-in for the Jotunn mod library: input buttons registered with the game's input, console
// commands, English translations, the input field that GUIManager makes and the plugin attributes.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped in this stub, while Jotunn checks the mod and its version
        /// between server and client when they connect.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Configs;
    using Jotunn.Entities;

    public class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        // The button follows its setting, so a remapped key applies at once.
        public void AddButton(string modGuid, ButtonConfig button)
        {
            ZInput.instance.AddButton(button.Name, button.Config.Value);
            button.Config.SettingChanged += (sender, args) => ZInput.instance.Setbutton(button.Name, button.Config.Value);
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command)
        {
            global::Console.AddCommand(command.Name, command.Run);
            System.Console.WriteLine("[Info   :   Jotunn] Added console command " + command.Name);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            // Other languages are dropped here, while Jotunn keeps every language and applies the
            // one the game is set to.
            if (language != "English")
                return;
            foreach (KeyValuePair<string, string> pair in translations)
                Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        // A box with a text and a placeholder child, anchored and sized in its parent.
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = new GameObject("InputField", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            // contentType, placeholderText and fontSize are ignored in this stub, while Jotunn
            // applies them together with the game's font and styling.
            InputField field = go.AddComponent<InputField>();
            field.textComponent = Label(go.transform, "Text");
            field.placeholder = Label(go.transform, "Placeholder");
            return go;
        }

        private static Text Label(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<Text>();
        }
    }
}

// Settings shown by the configuration manager; IsAdminOnly marks those synced from the server.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
