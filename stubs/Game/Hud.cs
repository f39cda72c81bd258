// Stand-in for the game's HUD (game assembly): Hud and the HotkeyBar that shows the bound items; only what the plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public GameObject m_rootObject;

    public static Hud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    // Shown while there is a local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_rootObject != null)
        {
            m_rootObject.SetActive(Player.m_localPlayer != null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Always false in this stub, unlike the game's Hud, which reports whether its radial menu is
    /// open.
    /// </summary>
    public static bool InRadial()
    {
        return false;
    }

    /// <summary>
    /// Always false in this stub, unlike the game's Hud, which returns true while the build-piece
    /// selection menu is shown.
    /// </summary>
    public static bool IsPieceSelectionVisible()
    {
        return false;
    }
}

// The quick bar: one element per item of the inventory's first row; with a gamepad, the selected one is marked.
public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public Text m_amount;
        public GameObject m_equiped;
        public GameObject m_selection;
    }

    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private readonly List<ElementData> m_elements = new List<ElementData>();
    private int m_selected;

    // Moves the selection with the hotbar buttons and uses the selected item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || InventoryGui.IsVisible())
        {
            return;
        }
        if (ZInput.GetButtonDown("JoyHotbarLeft"))
        {
            m_selected = Mathf.Max(0, m_selected - 1);
        }
        if (ZInput.GetButtonDown("JoyHotbarRight"))
        {
            m_selected = Mathf.Min(m_elements.Count - 1, m_selected + 1);
        }
        UpdateIcons(player);
        if (ZInput.GetButtonDown("JoyHotbarUse") && m_selected >= 0 && m_selected < m_items.Count)
        {
            player.UseItem(player.GetInventory(), m_items[m_selected], false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        if (player == null)
        {
            return;
        }
        player.GetInventory().GetBoundItems(m_items);
        while (m_elements.Count < m_items.Count)
        {
            // Elements stand left to right, one square of the bar's height each.
            GameObject go = new GameObject("Element" + m_elements.Count);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(transform, false);
            float size = ((RectTransform)transform).rect.height;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(m_elements.Count * size, 0f);
            ElementData element = new ElementData();
            element.m_go = go;
            GameObject icon = new GameObject("icon");
            icon.transform.SetParent(go.transform, false);
            element.m_icon = icon.AddComponent<Image>();
            GameObject amount = new GameObject("amount");
            amount.transform.SetParent(go.transform, false);
            element.m_amount = amount.AddComponent<Text>();
            element.m_equiped = new GameObject("equiped");
            element.m_equiped.transform.SetParent(go.transform, false);
            element.m_selection = new GameObject("selected");
            element.m_selection.transform.SetParent(go.transform, false);
            m_elements.Add(element);
        }
        while (m_elements.Count > m_items.Count)
        {
            ElementData last = m_elements[m_elements.Count - 1];
            m_elements.RemoveAt(m_elements.Count - 1);
            UnityEngine.Object.Destroy(last.m_go);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ElementData element = m_elements[i];
            ItemDrop.ItemData item = m_items[i];
            element.m_used = item != null;
            element.m_go.name = item != null ? "Element" + i + ":" + item.m_shared.m_name : "Element" + i;
            element.m_icon.sprite = item != null ? item.GetIcon() : null;
            element.m_icon.gameObject.SetActive(item != null);
            element.m_amount.text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
            element.m_equiped.SetActive(item != null && item.m_equipped);
            element.m_selection.SetActive(ZInput.IsGamepadActive() && i == m_selected);
        }
    }
}
