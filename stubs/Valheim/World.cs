// Stand-in for the game: network views with owners and remote calls that answer on a later
// frame, chests, the local player, input, messages, localisation and the console.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZDO
{
    // This machine's peer; the stand-in's other player is any other number.
    public const long LocalPeer = 1;
    public long m_owner = LocalPeer;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public bool IsOwner() => m_owner == LocalPeer;
}

public static class ZDOVars
{
    /// <summary>
    /// Hashed with string.GetHashCode, which on .NET Core can differ between runs; the game keys
    /// its ZDO values with a stable hash instead.
    /// </summary>
    public static readonly int s_inUse = "InUse".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private static List<(ZNetView view, string method, object[] args)> s_queued = new List<(ZNetView, string, object[])>();
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    private ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => this != null && m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.m_owner = ZDO.LocalPeer;

    public void Register<T>(string name, Action<long, T> handler) => m_functions[name] = (sender, args) => handler(sender, (T)args[0]);

    // Sent now, handled on the next frame.
    public void InvokeRPC(string method, params object[] parameters) => s_queued.Add((this, method, parameters));

    public void Destroy()
    {
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }

    // Hands every call sent before this frame to its handler.
    internal static void DeliverRPCs()
    {
        // Each call reaches only this process's own handler, with LocalPeer as the sender, whereas
        // the game sends a call over the network to the object's owner.
        List<(ZNetView view, string method, object[] args)> calls = s_queued;
        s_queued = new List<(ZNetView, string, object[])>();
        foreach ((ZNetView view, string method, object[] args) in calls)
            if (view.IsValid() && view.m_functions.TryGetValue(method, out Action<long, object[]> handler))
                handler(ZDO.LocalPeer, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID) => m_playerID = playerID;

    public long GetPlayerID() => m_playerID;
}

// Created first in the scene, so its Update starts each frame: input, then the network.
public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile(12345);

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    private void Update()
    {
        ZInput.instance.Update(Time.deltaTime);
        ZNetView.DeliverRPCs();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "$piece_chest_wood";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public GameObject m_wagon;
    public ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    /// <summary>
    /// Grants every player, where the game refuses a private chest to anyone but its creator.
    /// </summary>
    public bool CheckAccess(long playerID) => true;

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>" + ZInput.instance.GetBoundKey("Use") + "</b></color>] $piece_container_open");

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>
    /// Asks to open at once, while the game first checks guard stones and chest access;
    /// m_checkGuardStone is never read in this stub.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
            return false;
        m_nview.InvokeRPC("RPC_RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
        return true;
    }

    // The owner refuses while another player has the chest open; granting hands ownership over.
    private void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 0 || m_inUse;
        if (granted)
            m_nview.ClaimOwnership();
        m_nview.InvokeRPC("RPC_OpenResponse", granted);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
            return;
        if (granted)
            InventoryGui.instance.Show(this);
        else
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

public class TombStone : MonoBehaviour
{
}

public static class PrivateArea
{
    /// <summary>
    /// Always grants, where the game refuses points inside a ward the player has no access to.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class EffectList
{
    /// <summary>
    /// Creates nothing and returns an empty array, where the game spawns the effect prefabs.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        new GameObject[0];
}

public class Character : MonoBehaviour
{
    public bool IsTeleporting() => false;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;
    public void EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = true;
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = false;
    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
    }

    // Food is eaten from whichever inventory holds it; gear is worn or taken off.
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Eating only removes one item and shows a message; the game also applies the food and
        // refuses it when the player cannot eat more.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveOneItem(item);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_consumed", Localization.instance.Localize(item.m_shared.m_name)));
            return true;
        }
        if (!item.IsEquipable() || !m_inventory.ContainsItem(item))
            return false;
        if (item.m_equipped)
            UnequipItem(item);
        else
            EquipItem(item);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item.m_shared.m_questItem)
            return false;
        UnequipItem(item);
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack)
            inventory.RemoveItem(item);
        else
            item.m_stack -= amount;
        ItemDrop.DropItem(item, amount, transform.position + transform.forward * 0.7f + Vector3.up, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public GameObject m_hovering;
    public HashSet<string> m_knownRecipes = new HashSet<string>();

    // The game's debug keys, acting only in debug mode.
    private static readonly KeyCode[] DebugKeys = { KeyCode.B, KeyCode.H, KeyCode.K, KeyCode.Z };

    public GameObject GetHoverObject() => m_hovering;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>
    /// Chat, text input and the console always report closed in this stub, so only the inventory
    /// panel can block input; in the game each of them blocks it while open.
    /// </summary>
    public bool TakeInput() =>
        !InventoryGui.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus());

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance.ShowMessage(type, msg, amount, icon);

    public void Update()
    {
        if (this != m_localPlayer)
            return;
        if (m_debugMode)
            foreach (KeyCode key in DebugKeys)
                if (ZInput.GetKeyDown(key))
                    Message(MessageHud.MessageType.TopLeft, "Debug key " + key);
        if (TakeInput() && ZInput.GetButtonDown("Use") && m_hovering != null)
        {
            Container chest = m_hovering.GetComponentInParent<Container>();
            if (chest != null)
                chest.Interact(this, false, false);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() => instance = this;

    /// <summary>
    /// Prints "[Type] text", plus " xN" for a positive amount, to standard output instead of
    /// showing it on screen, and ignores the icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("[" + type + "] " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    private static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>();

    private void Awake() => instance = this;

    public static bool IsVisible() => false;

    public static void AddCommand(string name, Action<string[]> run) => s_commands[name] = run;

    public void Print(string text) => System.Console.WriteLine("[Console] " + text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && s_commands.TryGetValue(words[0], out Action<string[]> run))
            run(words[1..]);
        else
            Print("Unknown command " + text);
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private static readonly Regex Token = new Regex(@"\$[A-Za-z_][A-Za-z0-9_]*");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["msg_inuse"] = "It's in use",
        ["msg_consumed"] = "Consumed $1",
        ["piece_container_open"] = "Open",
        ["piece_chest_wood"] = "Chest",
        ["item_quality"] = "Quality",
        ["item_stack"] = "Stack",
    };

    public void AddWord(string key, string text) => m_translations[key] = text;

    // Tokens become their words first, then $1, $2... become the arguments.
    public string Localize(string text, params string[] words)
    {
        if (text == null)
            return "";
        string result = Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
        for (int i = words.Length; i > 0; i--)
            result = result.Replace("$" + i, words[i - 1]);
        return result;
    }
}

public class ZInput
{
    public static readonly ZInput instance = new ZInput();
    public readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private readonly HashSet<KeyCode> m_held = new HashSet<KeyCode>();
    private readonly HashSet<KeyCode> m_pressed = new HashSet<KeyCode>();
    private readonly HashSet<KeyCode> m_down = new HashSet<KeyCode>();

    public class ButtonDef
    {
        public KeyCode m_key;
        public bool m_down;
    }

    private ZInput()
    {
        AddButton("Use", KeyCode.E);
    }

    public void AddButton(string name, KeyCode key) => m_buttons[name] = new ButtonDef { m_key = key };
    public void Setbutton(string name, KeyCode key) => m_buttons[name].m_key = key;
    public string GetBoundKey(string name) => m_buttons[name].m_key.ToString();

    // The device's side: a key goes down at the next update and stays held until released.
    public void PressKey(KeyCode key) => m_pressed.Add(key);
    public void ReleaseKey(KeyCode key)
    {
        m_pressed.Remove(key);
        m_held.Remove(key);
    }

    public static bool GetKeyDown(KeyCode key) => instance.m_down.Contains(key);
    public static bool GetKey(KeyCode key) => instance.m_held.Contains(key);
    public static bool GetButtonDown(string name) => instance.m_buttons.TryGetValue(name, out ButtonDef button) && button.m_down;

    public static void ResetButtonStatus(string name)
    {
        if (instance.m_buttons.TryGetValue(name, out ButtonDef button))
            button.m_down = false;
    }

    public void Update(float dt)
    {
        m_down.Clear();
        foreach (KeyCode key in m_pressed)
            if (m_held.Add(key))
                m_down.Add(key);
        foreach (ButtonDef button in m_buttons.Values)
        {
            button.m_down = m_down.Contains(button.m_key);
        }
    }
}

// Per-object material values, as the game overrides them for highlights.
public class MaterialMan
{
    public static readonly MaterialMan instance = new MaterialMan();
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    public void SetValue(GameObject go, int nameID, Color value)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values))
            m_values[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values) && values.Remove(nameID) && values.Count == 0)
            m_values.Remove(go);
    }
}
