// Stand-in for the game's inventory (game assembly): a grid of items with positions and stacks, only what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private string m_name;
    private Sprite m_bkg;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return item != null && m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    // Fills stacks of the same kind first, then takes free cells, row by row, a full stack each.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        if (m_inventory.Contains(item))
        {
            return true;
        }
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (other != item && SameKind(other, item) && other.m_stack < other.m_shared.m_maxStackSize)
                {
                    int moved = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
                    other.m_stack += moved;
                    left -= moved;
                }
            }
        }
        while (left > 0)
        {
            Vector2i cell = FindEmptySlot();
            if (cell.x < 0)
            {
                item.m_stack = left;
                Changed();
                return false;
            }
            int part = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            AddItem(part == left ? item : item.Clone(), part, cell.x, cell.y, false);
            left -= part;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return item != null && AddItem(item, item.m_stack, pos.x, pos.y, true);
    }

    // Puts an amount of the item at a cell: into an empty cell, or onto a stack of the same kind with room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool added = false;
        if (at == null)
        {
            item.m_stack = amount;
            item.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.Contains(item))
            {
                m_inventory.Add(item);
            }
            added = true;
        }
        else if (at != item && SameKind(at, item) && at.m_stack + amount <= at.m_shared.m_maxStackSize)
        {
            at.m_stack += amount;
            added = true;
        }
        if (added && notify)
        {
            Changed();
        }
        return added;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    // Moves the whole item into this inventory wherever it fits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || fromInventory == this)
        {
            return;
        }
        fromInventory.m_inventory.Remove(item);
        item.m_equipped = false;
        if (!AddItem(item) && item.m_stack > 0)
        {
            fromInventory.m_inventory.Add(item);
        }
        fromInventory.Changed();
    }

    // Moves an amount of the item to a cell of this inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0 || !fromInventory.ContainsItem(item))
        {
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item)
        {
            return true;
        }
        if (fromInventory == this && at == null && amount == item.m_stack)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return false;
            }
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        ItemDrop.ItemData moving = amount == item.m_stack ? item : item.Clone();
        if (moving == item)
        {
            fromInventory.m_inventory.Remove(item);
        }
        if (!AddItem(moving, amount, x, y, false))
        {
            if (moving == item)
            {
                fromInventory.m_inventory.Add(item);
            }
            return false;
        }
        if (moving != item)
        {
            item.m_stack -= amount;
        }
        else if (fromInventory != this)
        {
            item.m_equipped = false;
        }
        Changed();
        if (fromInventory != this)
        {
            fromInventory.Changed();
        }
        return true;
    }

    // Takes every item of the dead player's inventory, each at its own cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        if (original == null)
        {
            return;
        }
        m_inventory.Clear();
        m_width = Math.Max(m_width, original.m_width);
        m_height = Math.Max(m_height, original.m_height);
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    // The items of the first row, bound to the number keys.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.y == 0)
            {
                bound.Add(item);
            }
        }
        bound.Sort((a, b) => a.m_gridPos.x.CompareTo(b.m_gridPos.x));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed()
    {
        // Only raises m_onChanged in this stub; the game also recomputes the inventory's total
        // weight on each change.
        if (m_onChanged != null)
        {
            m_onChanged();
        }
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;
    }
}
