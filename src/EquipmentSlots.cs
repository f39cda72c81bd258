/*
 * Reads and writes private game fields through reflection handles that are looked up once, and
 * keeps per-player equipment slot bookkeeping. PlayerInventoryAccess returns a player's Inventory.
 * InventoryFieldAccess reads an inventory's grid size and reads or sets an InventoryGrid's
 * selected cell. PlayerSlots holds six utility slots and two cape slots, each a SlotItem that
 * records an item with its names and equipped state. The accessors return null, 0 or (0,0), or do
 * nothing, when their argument is null or their field was not found.
 */
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace CyviLio
{
    internal static class PlayerInventoryAccess
    {
        /// <summary>
        /// If the name does not resolve, AccessTools yields null and Get returns null for every
        /// player.
        /// </summary>
        private static readonly FieldInfo InventoryField =
            AccessTools.Field(typeof(Player), "m_inventory");

        internal static Inventory Get(Player player)
        {
            if (player == null || InventoryField == null)
                return null;

            return InventoryField.GetValue(player) as Inventory;
        }
    }

    internal static class InventoryFieldAccess
    {
        private static readonly FieldInfo HeightField =
            AccessTools.Field(typeof(Inventory), "m_height");

        private static readonly FieldInfo WidthField =
            AccessTools.Field(typeof(Inventory), "m_width");

        private static readonly FieldInfo SelectedField =
            AccessTools.Field(typeof(InventoryGrid), "m_selected");

        internal static int GetHeight(Inventory inv)
        {
            if (inv == null || HeightField == null)
                return 0;

            object value = HeightField.GetValue(inv);
            // A boxed value of another type reads as 0 instead of throwing on the cast.
            return value is int ? (int)value : 0;
        }

        internal static void SetHeight(Inventory inv, int value)
        {
            if (inv == null || HeightField == null)
                return;

            HeightField.SetValue(inv, value);
        }

        internal static int GetWidth(Inventory inv)
        {
            if (inv == null || WidthField == null)
                return 0;

            object value = WidthField.GetValue(inv);
            return value is int ? (int)value : 0;
        }

        internal static Vector2i GetSelected(InventoryGrid grid)
        {
            if (grid == null || SelectedField == null)
                return new Vector2i(0, 0);

            object value = SelectedField.GetValue(grid);
            // The fallback equals cell (0,0), so callers cannot tell a failed read from a real
            // selection at the origin.
            return value is Vector2i ? (Vector2i)value : new Vector2i(0, 0);
        }

        internal static void SetSelected(InventoryGrid grid, Vector2i value)
        {
            if (grid == null || SelectedField == null)
                return;

            SelectedField.SetValue(grid, value);
        }
    }

    internal sealed class SlotItem
    {
        internal ItemDrop.ItemData Item;
        internal string PrefabName;
        internal string SharedName;
        internal bool Equipped;

        internal bool Empty
        {
            get { return Item == null; }
        }

        internal void Capture(ItemDrop.ItemData item)
        {
            Item = item;
            // Equipped and the names are snapshots taken here, so later changes to the item are
            // not reflected. Capturing null resets Item and Equipped but keeps the previous names,
            // while Clear resets all four.
            Equipped = item != null && item.m_equipped;

            if (item != null)
            {
                PrefabName = ItemUtility.PrefabName(item);
                SharedName = item.m_shared != null ? item.m_shared.m_name : "";
            }
        }

        internal void Clear()
        {
            Item = null;
            PrefabName = "";
            SharedName = "";
            Equipped = false;
        }
    }

    internal sealed class PlayerSlots
    {
        /// <summary>
        /// The constructor fills every element, so no slot is ever null and the Find methods can
        /// read Item directly.
        /// </summary>
        internal readonly SlotItem[] Utilities = new SlotItem[6];
        internal readonly SlotItem[] Capes = new SlotItem[2];
        /// <summary>
        /// Starts at -1, the value the Find methods use for no slot.
        /// </summary>
        internal int ActiveCape = -1;

        internal PlayerSlots()
        {
            for (int i = 0; i < Utilities.Length; i++)
                Utilities[i] = new SlotItem();
            for (int i = 0; i < Capes.Length; i++)
                Capes[i] = new SlotItem();
        }

        /// <summary>
        /// Matches by reference, so two identical stacks stay distinct. Returns the lowest matching
        /// index, or -1 for a null or absent item.
        /// </summary>
        internal int FindUtility(ItemDrop.ItemData item)
        {
            if (item == null)
                return -1;

            for (int i = 0; i < Utilities.Length; i++)
            {
                if (Utilities[i].Item == item)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the first slot whose Item is null: with slots 0 and 1 filled it returns 2, and
        /// with all six filled it returns -1.
        /// </summary>
        internal int FindEmptyUtility()
        {
            for (int i = 0; i < Utilities.Length; i++)
            {
                if (Utilities[i].Empty)
                    return i;
            }

            return -1;
        }

        internal int FindCape(ItemDrop.ItemData item)
        {
            if (item == null)
                return -1;

            for (int i = 0; i < Capes.Length; i++)
            {
                if (Capes[i].Item == item)
                    return i;
            }

            return -1;
        }

        internal int FindEmptyCape()
        {
            for (int i = 0; i < Capes.Length; i++)
            {
                if (Capes[i].Empty)
                    return i;
            }

            return -1;
        }
    }
}
