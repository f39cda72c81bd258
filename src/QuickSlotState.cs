/*
 * Builds the food, mead, ammo and misc quick-slot arrays from the player's inventory. Each
 * category stores a zero-based slot index in m_customData under its own key. GetRegistered places
 * items by their existing markers first, then gives the lowest free slots to unmarked items and
 * writes their markers; when the category is full, it strips the marker instead. Items carrying
 * the released key are left out of the arrays. Each call returns a new array, and only the markers
 * on the items persist between calls.
 */
using System;
using System.Collections.Generic;

namespace CyviLio
{
    internal static class QuickSlotState
    {
        /// <summary>
        /// One marker key per category; the value is the slot index as text.
        /// </summary>
        private const string FoodKey = "com.brinolix.equipmentslots.food.slot";
        private const string MeadKey = "com.brinolix.equipmentslots.mead.slot";
        private const string AmmoKey = "com.brinolix.equipmentslots.ammo.slot";
        private const string MiscKey = "com.brinolix.equipmentslots.misc.slot";

        /// <summary>
        /// Returns a count-sized array with null for empty slots. Example with count 5 and items A
        /// marked 2, B marked 2 and C unmarked, in that order: A takes slot 2, while B and C go to
        /// the second pass, where B gets slot 0 and C slot 1, and both markers are written.
        /// </summary>
        internal static ItemDrop.ItemData[] GetRegistered(Player player, Func<ItemDrop.ItemData, bool> filter, string key, int count)
        {
            ItemDrop.ItemData[] slots = new ItemDrop.ItemData[count];
            // Without a player or an inventory, the array stays all empty.
            if (player == null || PlayerInventoryAccess.Get(player) == null)
            {
                return slots;
            }

            List<ItemDrop.ItemData> inventoryItems = PlayerInventoryAccess.Get(player).GetAllItems();
            List<ItemDrop.ItemData> unmarked = new List<ItemDrop.ItemData>();

            // Erst alle bereits fest gespeicherten Slots belegen. Erst danach freie Slots für unmarkierte
            // Neuzugänge vergeben.
            for (int i = 0; i < inventoryItems.Count; i++)
            {
                ItemDrop.ItemData item = inventoryItems[i];
                if (item == null || !filter(item))
                {
                    continue;
                }

                // Released items are skipped entirely: they are neither placed nor re-marked.
                if (item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }

                int index = GetSlot(item, key);
                // Only the first item claiming a slot keeps it; duplicate and out-of-range markers
                // are reassigned in the second pass.
                if (index >= 0 && index < count && slots[index] == null)
                {
                    slots[index] = item;
                }
                else
                {
                    unmarked.Add(item);
                }
            }

            for (int n = 0; n < unmarked.Count; n++)
            {
                ItemDrop.ItemData item = unmarked[n];
                if (item == null)
                {
                    continue;
                }

                int freeIndex = -1;
                // The lowest empty index wins, taken in inventory order of the unmarked items.
                for (int i = 0; i < count; i++)
                {
                    if (slots[i] == null)
                    {
                        freeIndex = i;
                        break;
                    }
                }

                if (freeIndex < 0)
                {
                    // Slotbereich voll -> Marker entfernen; Item bleibt normal im Vanilla-Inventar.
                    if (item.m_customData != null)
                    {
                        item.m_customData.Remove(key);
                        item.m_customData.Remove("com.brinolix.equipmentslots.released");
                    }
                    continue;
                }

                // The marker is written so the item is found at the same position on the next
                // call.
                SetSlot(item, key, freeIndex);
                if (item.m_customData != null)
                {
                    item.m_customData.Remove("com.brinolix.equipmentslots.released");
                }
                slots[freeIndex] = item;
            }

            return slots;
        }

        /// <summary>
        /// Read-only variant: it uses only existing markers, applies no filter and writes nothing,
        /// so unmarked items and every claim after the first per slot are missing from the result.
        /// </summary>
        internal static ItemDrop.ItemData[] GetExistingRegistered(Player player, string key, int count)
        {
            ItemDrop.ItemData[] slots = new ItemDrop.ItemData[count];
            if (player == null || PlayerInventoryAccess.Get(player) == null)
            {
                return slots;
            }

            List<ItemDrop.ItemData> inventoryItems = PlayerInventoryAccess.Get(player).GetAllItems();
            for (int n = 0; n < inventoryItems.Count; n++)
            {
                ItemDrop.ItemData item = inventoryItems[n];
                if (item == null || item.m_customData == null ||
                    item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }

                string text;
                int index;
                if (item.m_customData.TryGetValue(key, out text) && int.TryParse(text, out index) &&
                    index >= 0 && index < count && slots[index] == null)
                {
                    slots[index] = item;
                }
            }

            return slots;
        }

        internal static ItemDrop.ItemData[] GetFood(Player player)
        {
            // Five food slots; mead and misc also use five, and ammo uses three.
            return GetRegistered(player, IsFood, FoodKey, 5);
        }

        internal static ItemDrop.ItemData[] GetMead(Player player)
        {
            return GetRegistered(player, IsMead, MeadKey, 5);
        }

        internal static ItemDrop.ItemData[] GetAmmo(Player player)
        {
            return GetRegistered(player, IsAmmo, AmmoKey, 3);
        }

        internal static ItemDrop.ItemData[] GetMisc(Player player)
        {
            return GetRegistered(player, ItemUtility.IsMiscOrManual, MiscKey, 5);
        }

        internal static bool IsFoodForMarkerCleanup(ItemDrop.ItemData item)
        {
            return IsFood(item);
        }

        /// <summary>
        /// Unlike IsMead, only real drinks count here, so an item that stays in the mead slots only
        /// because of its marker does not pass.
        /// </summary>
        internal static bool IsMeadForMarkerCleanup(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_isDrink;
        }

        internal static bool IsAmmoForMarkerCleanup(ItemDrop.ItemData item)
        {
            return IsAmmo(item);
        }

        private static int GetSlot(ItemDrop.ItemData item, string key)
        {
            if (item == null || item.m_customData == null)
            {
                return -1;
            }

            string text;
            int value;
            if (!item.m_customData.TryGetValue(key, out text) || !int.TryParse(text, out value))
            {
                return -1;
            }

            return value;
        }

        private static void SetSlot(ItemDrop.ItemData item, string key, int slot)
        {
            if (item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            }

            item.m_customData[key] = slot.ToString();
        }

        private static bool IsFood(ItemDrop.ItemData item)
        {
            // Drinks are excluded even when they carry food values, which leaves them to the mead
            // slots.
            if (item == null || item.m_shared == null || item.m_shared.m_isDrink)
            {
                return false;
            }

            return item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        }

        private static bool IsMead(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Echte Valheim-Tränke.
            if (item.m_shared.m_isDrink)
            {
                return true;
            }

            // Items, die bereits einen gültigen Met-Slot-Marker tragen, bleiben dort.
            int meadSlot = GetSlot(item, MeadKey);
            // A non-drink item stays in the mead slots as long as its marker is between 0 and 4,
            // the range of GetMead's five slots.
            return meadSlot >= 0 && meadSlot < 5;
        }

        internal static bool IsAmmo(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string typeName = Enum.GetName(typeof(ItemDrop.ItemData.ItemType), item.m_shared.m_itemType);
            // Matches the Ammo type, a type named AmmoNonEquipable, or any type name containing
            // "Ammo" in any case.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || string.Equals(typeName, "AmmoNonEquipable", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(typeName) && typeName.IndexOf("Ammo", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsTrophyType(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Trophy;
        }

        private static bool IsMisc(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Misc &&
                !ItemUtility.IsSpecial(item) &&
                !ItemUtility.IsCoin(item);
        }
    }
}
