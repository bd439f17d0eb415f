// Stand-in for the game: the inventory screen with its chest panel, grids of slots, tooltips,
// the split dialog and the key-hint bar, doing what the game's screen does with clicks.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An empty component in this stub, unlike the game's UIInputHandler, which carries the pointer
/// callbacks that raise its left and right clicks; here nothing calls OnLeftClick or OnRightDown on
/// its own.
/// </summary>
public class UIInputHandler : MonoBehaviour
{
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// The anchor argument is ignored in this stub, which only stores the topic and text, unlike
    /// the game, which also keeps the anchor to place the tooltip on screen.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    public Inventory m_inventory;
    public float m_elementSpace = 70f;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public RectTransform m_tooltipAnchor;
    public GameObject m_elementPrefab;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    // The slot under the cursor, whose tooltip is built.
    public InventoryElement m_hovered;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements)
                UnityEngine.Object.Destroy(old.gameObject);
            m_elements.Clear();
            m_hovered = null;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = UnityEngine.Object.Instantiate(m_elementPrefab, m_gridRoot, false);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    element.Position = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.sprite = item?.GetIcon();
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            if (element == m_hovered && item != null)
                CreateItemTooltip(item, element.m_tooltip);
        }
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);

    public Vector2i GetButtonPos(GameObject go)
    {
        InventoryElement element = m_elements.Find(e => e.gameObject == go);
        return element != null ? element.Position : new Vector2i(-1, -1);
    }

    public InventoryElement GetElement(int x, int y) => m_elements.Find(e => e.Position.x == x && e.Position.y == y);

    // Shift moves, Ctrl splits, as the game reads its modifier keys.
    public void OnLeftClick(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? Modifier.Move
            : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Split : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    public void OnRightDown(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
}

public class SplitDialog : MonoBehaviour
{
    public Slider m_slider;
    public Button m_okButton;
    public Button m_cancelButton;
    public TMP_Text m_amount;

    public bool IsActive => gameObject.activeSelf;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public SplitDialog m_splitDialog;
    public EffectList m_moveItemEffects = new EffectList();
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;

    public void Awake()
    {
        instance = this;
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_splitDialog.m_okButton.onClick.AddListener(OnSplitOk);
        m_splitDialog.m_cancelButton.onClick.AddListener(() => m_splitDialog.gameObject.SetActive(false));
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        m_inventoryRoot.SetActive(true);
        if (m_currentContainer != null && m_currentContainer != container)
            CloseContainer();
        m_currentContainer = container;
        container?.SetInUse(true);
    }

    public void Hide()
    {
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitDialog.gameObject.SetActive(false);
        m_inventoryRoot.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
            m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || player == null)
            return;
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateSplitDialog();
    }

    public void UpdateContainer(Player player)
    {
        bool open = m_currentContainer != null && m_currentContainer.m_nview.IsValid();
        m_container.gameObject.SetActive(open);
        if (!open)
            return;
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    private void UpdateSplitDialog()
    {
        if (m_splitDialog.IsActive)
            m_splitDialog.m_amount.text = (int)m_splitDialog.m_slider.value + "/" + (int)m_splitDialog.m_slider.maxValue;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitDialog.m_slider.minValue = 1;
        m_splitDialog.m_slider.maxValue = item.m_stack;
        m_splitDialog.m_slider.value = Mathf.CeilToInt(item.m_stack / 2f);
        m_splitDialog.gameObject.SetActive(true);
    }

    private void OnSplitOk()
    {
        SetupDragItem(m_splitItem, m_splitInventory, (int)m_splitDialog.m_slider.value);
        m_splitDialog.gameObject.SetActive(false);
    }

    // With an item on the cursor a click drops it there; otherwise Shift moves the stack to the
    // other grid, Ctrl opens the split dialog and a plain click picks the stack up.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null)
        {
            DropDragged(grid.m_inventory, pos);
            return;
        }
        if (item == null)
            return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            Inventory to = grid == m_playerGrid ? m_currentContainer.GetInventory() : player.GetInventory();
            if (item.m_equipped)
                player.UnequipItem(item);
            to.MoveItemToThis(grid.m_inventory, item);
        }
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            ShowSplitDialog(item, grid.m_inventory);
        }
        else
        {
            SetupDragItem(item, grid.m_inventory, item.m_stack);
        }
    }

    private void DropDragged(Inventory to, Vector2i pos)
    {
        ItemDrop.ItemData item = m_dragItem;
        Inventory from = m_dragInventory;
        int amount = Mathf.Min(m_dragAmount, item.m_stack);
        SetupDragItem(null, null, 1);
        if (!from.ContainsItem(item))
            return;
        ItemDrop.ItemData part = amount < item.m_stack ? item.Clone() : item;
        part.m_stack = amount;
        if (part == item)
            from.RemoveItem(item);
        if (!to.AddItem(part, pos))
        {
            if (part == item)
                from.AddItem(item, item.m_gridPos);
            return;
        }
        if (part != item)
            item.m_stack -= amount;
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null)
            Player.m_localPlayer.UseItem(grid.m_inventory, item, true);
    }

    public void OnTakeAll()
    {
        if (m_currentContainer == null)
            return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public void OnStackAll()
    {
        if (m_currentContainer == null)
            return;
        SetupDragItem(null, null, 1);
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), false);
    }
}

// The bar of key hints at the bottom of the screen; its inventory group shows while the
// inventory screen does.
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_inventoryHints;

    private void Awake() => instance = this;

    private void Update() => UpdateHints();

    public void UpdateHints() => m_inventoryHints.SetActive(InventoryGui.IsVisible());
}
