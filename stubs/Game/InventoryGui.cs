// Stand-in for the game's inventory screen (game assembly): InventoryGui, InventoryGrid, SplitDialog and the UI helpers they use; only what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public Transform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_infoPanel;
    public RectTransform m_skillsDialog;
    public RectTransform m_trophiesPanel;
    public RectTransform m_textsDialog;
    public RectTransform m_achievementsPanel;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public SplitDialog m_splitDialog;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public Toggle m_pvp;

    private float m_playerHeight = 340f;
    private float m_invGridHeight = 70f;
    private bool m_visible;
    private UIGroupHandler m_activeGroup;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;

    public static InventoryGui instance { get; private set; }

    private void Awake()
    {
        instance = this;
        if (m_playerGrid != null)
        {
            m_playerGrid.m_onSelected = OnSelectedItem;
        }
        if (m_containerGrid != null)
        {
            m_containerGrid.m_onSelected = OnSelectedItem;
        }
        SetRootsActive();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The PvP check box sets the local player's PvP.
    private void OnPVPChanged(bool on)
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.SetPVP(m_pvp.isOn);
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    // Opens the inventory, with the container beside it when one is given.
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        if (m_pvp != null)
        {
            m_pvp.onValueChanged = OnPVPChanged;
        }
        if (m_playerGrid != null)
        {
            m_playerGrid.m_onSelected = OnSelectedItem;
        }
        if (m_containerGrid != null)
        {
            m_containerGrid.m_onSelected = OnSelectedItem;
        }
        if (m_activeGroup == null && m_playerGrid != null && m_playerGrid.m_uiGroup != null)
        {
            m_activeGroup = m_playerGrid.m_uiGroup;
            m_activeGroup.m_active = true;
        }
        SetRootsActive();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        if (m_splitDialog != null)
        {
            m_splitDialog.gameObject.SetActive(false);
        }
        SetRootsActive();
    }

    // Opens and closes with the inventory button; while open, updates both grids and the dragged item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
            {
                ZInput.ResetButtonStatus("Inventory");
                ZInput.ResetButtonStatus("JoyButtonY");
                Show(null);
            }
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY") || ZInput.GetButtonDown("JoyButtonB"))
        {
            ZInput.ResetButtonStatus("Inventory");
            ZInput.ResetButtonStatus("JoyButtonY");
            ZInput.ResetButtonStatus("JoyButtonB");
            Hide();
            return;
        }
        if (m_splitDialog != null && m_splitDialog.IsActive && ZInput.GetButtonDown("JoyButtonA"))
        {
            ZInput.ResetButtonStatus("JoyButtonA");
            OnSplitOk();
        }
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateItemDrag();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateInventory(Player player)
    {
        if (m_playerGrid != null)
        {
            m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            if (m_container != null)
            {
                m_container.gameObject.SetActive(false);
            }
            return;
        }
        if (m_container != null)
        {
            m_container.gameObject.SetActive(true);
        }
        if (m_containerGrid != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        }
    }

    // Drops the dragged item outside the inventory when the mouse button comes up away from every grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemDrag()
    {
        if (m_dragGo != null)
        {
            m_dragGo.transform.position = Input.mousePosition;
        }
        if (m_dragItem != null && m_dragInventory != null && !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(null, null, 1);
        }
    }

    // A click on a grid cell: drops the dragged item there, or picks up, splits or moves the item in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (grid == null || player == null)
        {
            return;
        }
        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            {
                if (m_dragInventory == player.GetInventory() && grid.GetInventory() != m_dragInventory && player.IsItemEquiped(m_dragItem))
                {
                    player.UnequipItem(m_dragItem, false);
                }
                grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            }
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null)
        {
            return;
        }
        if (mod == InventoryGrid.Modifier.Move)
        {
            if (m_currentContainer == null)
            {
                return;
            }
            Inventory from = grid.GetInventory();
            Inventory to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            if (player.IsItemEquiped(item))
            {
                player.UnequipItem(item, false);
            }
            to.MoveItemToThis(from, item);
            return;
        }
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            ShowSplitDialog(item, grid.GetInventory());
            return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    // The dragged item left every grid: it goes to the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null && m_dragInventory != null && player != null && m_dragInventory.ContainsItem(m_dragItem))
        {
            player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        }
        SetupDragItem(null, null, 1);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            UnityEngine.Object.Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null)
        {
            // The dragged item is an empty object in this stub, unlike the game, which
            // instantiates a drag prefab showing the item's icon and amount.
            m_dragGo = new GameObject("DragItem");
            if (m_inventoryRoot != null)
            {
                m_dragGo.transform.SetParent(m_inventoryRoot, false);
            }
        }
    }

    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        if (m_splitDialog != null)
        {
            m_splitDialog.Setup(item);
        }
    }

    private void OnSplitOk()
    {
        if (m_splitDialog != null)
        {
            m_splitDialog.gameObject.SetActive(false);
        }
        if (m_splitItem == null || m_splitInventory == null || !m_splitInventory.ContainsItem(m_splitItem))
        {
            return;
        }
        int amount = m_splitDialog != null && m_splitDialog.m_splitSlider != null ? (int)m_splitDialog.m_splitSlider.value : 1;
        SetupDragItem(m_splitItem, m_splitInventory, Math.Max(1, amount));
        m_splitItem = null;
        m_splitInventory = null;
    }

    private void SetRootsActive()
    {
        if (m_inventoryRoot != null)
        {
            m_inventoryRoot.gameObject.SetActive(m_visible);
        }
    }
}

// One inventory shown as a grid of cells; each cell carries a UIInputHandler.
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<Vector2i> OnMoveToLowerInventoryGrid;

    private Inventory m_inventory;
    private Player m_player;
    private ItemDrop.ItemData m_dragItem;
    private Vector2i m_selected;
    private readonly List<UIInputHandler> m_elements = new List<UIInputHandler>();

    internal void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        m_player = player;
        m_dragItem = dragItem;
        UpdateGamepad();
        UpdateGui();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetGamepadSelectedItem()
    {
        return m_inventory != null ? m_inventory.GetItemAt(m_selected.x, m_selected.y) : null;
    }

    // Moves the selection with the d-pad and selects with A, while this grid's group is active.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGamepad()
    {
        if (m_inventory == null || !ZInput.IsGamepadActive() || (m_uiGroup != null && !m_uiGroup.m_active))
        {
            return;
        }
        if (ZInput.GetButtonDown("JoyDPadLeft"))
        {
            SetGamepadSelection(new Vector2i(m_selected.x - 1, m_selected.y));
        }
        if (ZInput.GetButtonDown("JoyDPadRight"))
        {
            SetGamepadSelection(new Vector2i(m_selected.x + 1, m_selected.y));
        }
        if (ZInput.GetButtonDown("JoyDPadUp"))
        {
            SetGamepadSelection(new Vector2i(m_selected.x, m_selected.y - 1));
        }
        if (ZInput.GetButtonDown("JoyDPadDown"))
        {
            if (m_selected.y >= m_inventory.GetHeight() - 1 && OnMoveToLowerInventoryGrid != null)
            {
                OnMoveToLowerInventoryGrid(m_selected);
            }
            else
            {
                SetGamepadSelection(new Vector2i(m_selected.x, m_selected.y + 1));
            }
        }
        if (ZInput.GetButtonDown("JoyButtonA") && m_onSelected != null)
        {
            m_onSelected(this, GetGamepadSelectedItem(), m_selected, Modifier.Select);
        }
        if (ZInput.GetButtonDown("JoyButtonX") && m_onSelected != null)
        {
            m_onSelected(this, GetGamepadSelectedItem(), m_selected, Modifier.Move);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetGamepadSelection(Vector2i pos)
    {
        if (m_inventory == null)
        {
            return;
        }
        m_selected = new Vector2i(Mathf.Clamp(pos.x, 0, m_inventory.GetWidth() - 1), Mathf.Clamp(pos.y, 0, m_inventory.GetHeight() - 1));
    }

    // One cell per slot of the inventory, laid out row by row; the cell under the pointer (where it was drawn) is the selected one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui()
    {
        if (m_inventory == null)
        {
            return;
        }
        int count = m_inventory.GetWidth() * m_inventory.GetHeight();
        Transform root = m_gridRoot != null ? (Transform)m_gridRoot : transform;
        while (m_elements.Count < count)
        {
            int index = m_elements.Count;
            GameObject cell = new GameObject("Element" + index);
            RectTransform rect = cell.AddComponent<RectTransform>();
            rect.SetParent(root, false);
            rect.sizeDelta = new Vector2(m_elementSpace, m_elementSpace);
            // Each cell here is built in code, with a bare Image and no icon, count or durability
            // bar, unlike the game, which instantiates an element prefab per cell and fills those
            // in.
            cell.AddComponent<Image>();
            UIInputHandler handler = cell.AddComponent<UIInputHandler>();
            handler.m_onLeftDown = OnLeftDown;
            cell.AddComponent<UITooltip>();
            m_elements.Add(handler);
        }
        while (m_elements.Count > count)
        {
            UIInputHandler last = m_elements[m_elements.Count - 1];
            m_elements.RemoveAt(m_elements.Count - 1);
            if (last != null)
            {
                UnityEngine.Object.Destroy(last.gameObject);
            }
        }
        int width = m_inventory.GetWidth();
        for (int i = 0; i < m_elements.Count; i++)
        {
            UIInputHandler element = m_elements[i];
            if (element == null)
            {
                continue;
            }
            int x = i % width;
            int y = i / width;
            RectTransform rect = element.GetComponent<RectTransform>();
            if (!ZInput.IsGamepadActive() && rect != null && element.gameObject.activeInHierarchy && Contains(rect, Input.mousePosition))
            {
                m_selected = new Vector2i(x, y);
            }
            if (rect != null)
            {
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
            }
            ItemDrop.ItemData item = m_inventory.GetItemAt(x, y);
            element.gameObject.name = item != null ? "Element" + i + ":" + item.m_shared.m_name : "Element" + i;
            element.GetComponent<UITooltip>().Set(item != null ? item.m_shared.m_name : "", item != null ? item.m_shared.m_name : "");
        }
    }

    // The pointer is over the element's rectangle on screen.
    private static bool Contains(RectTransform rect, Vector3 point)
    {
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return point.x >= corners[0].x && point.x <= corners[2].x && point.y >= corners[0].y && point.y <= corners[2].y;
    }

    // A cell was clicked: selects it; shift splits, control moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        int index = m_elements.IndexOf(clickHandler);
        if (index < 0 || m_inventory == null || m_onSelected == null)
        {
            return;
        }
        Vector2i pos = new Vector2i(index % m_inventory.GetWidth(), index / m_inventory.GetWidth());
        Modifier mod = Modifier.Select;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            mod = Modifier.Split;
        }
        else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            mod = Modifier.Move;
        }
        m_onSelected(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    // Puts an amount of the item at a cell; an item of another kind there goes to where the dropped one came from.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null)
        {
            return false;
        }
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item)
        {
            return true;
        }
        if (there != null && amount == item.m_stack
            && (there.m_shared.m_name != item.m_shared.m_name || there.m_shared.m_maxStackSize <= 1 || there.m_stack + amount > there.m_shared.m_maxStackSize))
        {
            Vector2i from = item.m_gridPos;
            if (fromInventory == m_inventory)
            {
                // Within one grid the two trade cells.
                item.m_gridPos = pos;
                return m_inventory.MoveItemToThis(m_inventory, there, there.m_stack, from.x, from.y);
            }
            fromInventory.RemoveItem(item);
            bool swapped = fromInventory.MoveItemToThis(m_inventory, there, there.m_stack, from.x, from.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            if (!fromInventory.ContainsItem(item) && !m_inventory.ContainsItem(item))
            {
                fromInventory.AddItem(item, item.m_stack, from.x, from.y, true);
            }
            return swapped;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// Forwards a left press on its element to whoever listens.
public class UIInputHandler : MonoBehaviour, IPointerDownHandler
{
    public Action<UIInputHandler> m_onLeftDown;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && m_onLeftDown != null)
        {
            m_onLeftDown(this);
        }
    }
}

public class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;

    public bool IsActive
    {
        get { return gameObject.activeInHierarchy; }
    }

    internal void Setup(ItemDrop.ItemData item)
    {
        gameObject.SetActive(true);
        if (m_splitSlider != null)
        {
            m_splitSlider.value = Mathf.Max(1, item.m_stack / 2);
        }
    }
}

// A group of UI elements that gamepad input goes to while it is active.
public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_enableWhenActiveAndGamepad;

    internal bool m_active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_enableWhenActiveAndGamepad != null)
        {
            m_enableWhenActiveAndGamepad.SetActive(m_active && ZInput.IsGamepadActive());
        }
    }
}

// A tooltip shown, on the canvas, while the pointer is over its element when it has a text; one at a time.
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private static UITooltip m_current;
    private static GameObject m_tooltip;

    private RectTransform m_anchor;
    private Vector2 m_fixedPosition;
    private string m_topic = "";
    private string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnHoverStart(gameObject);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this)
        {
            HideTooltip();
        }
    }

    private static void HideTooltip()
    {
        if (m_tooltip != null)
        {
            UnityEngine.Object.Destroy(m_tooltip);
        }
        m_tooltip = null;
        m_current = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        if (string.IsNullOrEmpty(m_text))
        {
            return;
        }
        m_current = this;
        // This stub makes an empty 300 by 200 object and shows neither topic nor text. The game
        // instantiates its tooltip prefab and writes both into it.
        m_tooltip = new GameObject("Tooltip");
        RectTransform rect = m_tooltip.AddComponent<RectTransform>();
        rect.sizeDelta = new Vector2(300f, 200f);
        Canvas canvas = GetComponentInParent<Canvas>();
        m_tooltip.transform.SetParent(canvas != null ? canvas.transform : transform, false);
        m_anchor = transform as RectTransform;
    }

    // Keeps the tooltip at its anchor, or at the fixed position when there is no anchor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_current != this || m_tooltip == null)
        {
            return;
        }
        if (m_anchor != null)
        {
            m_tooltip.transform.position = m_anchor.position;
        }
        else
        {
            m_tooltip.transform.position = new Vector3(m_fixedPosition.x, m_fixedPosition.y, 0f);
        }
    }
}
