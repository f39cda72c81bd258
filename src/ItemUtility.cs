/*
 * Classifies items and stores their slot markers. The Is* predicates sort an item into utility,
 * cape, coin, special, misc or manual-misc groups by its item type and by substring matches on its
 * prefab and display names. Several of these groups exclude one another, which keeps an item on a
 * single page. Slot positions are kept as decimal text in the item's m_customData under fixed
 * keys. GetSlot returns -1 for any missing or unparsable value, and SetSlot creates the dictionary
 * when it is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyviLio
{
    internal static class ItemUtility
    {
        /// <summary>
        /// Keys in m_customData whose value is the zero-based slot index as text, e.g. "2" for the
        /// third slot.
        /// </summary>
        internal const string UtilitySlotKey = "com.brinolix.equipmentslots.utility.slot";
        internal const string CapeSlotKey = "com.brinolix.equipmentslots.cape.slot";

        /// <summary>
        /// Drops the "(Clone)" suffix that Unity appends to instantiated objects, so "X(Clone)" and
        /// "X" compare equal; returns "" when there is no drop prefab.
        /// </summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return "";
            }

            return item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
        }

        internal static bool IsUtility(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Trinkets count as utility too, so they share the utility slots.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility || IsTrinket(item);
        }

        internal static bool IsTrinket(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Matched by enum name, so no Trinket member has to exist at compile time; an
            // undefined value gives null from GetName and therefore false.
            string typeName = Enum.GetName(typeof(ItemDrop.ItemData.ItemType), item.m_shared.m_itemType);
            return string.Equals(typeName, "Trinket", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsCape(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string prefab = PrefabName(item);
            string name = item.m_shared.m_name ?? "";
            // Any case-insensitive "cape" in either name counts, e.g. a prefab named "MyCape" or a
            // display name containing "Cape".
            return prefab.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsSpecial(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Items already served by the cape, utility or coin pages are never special; food and
            // drinks are ruled out next.
            if (IsCape(item) || IsUtility(item) || IsCoin(item))
            {
                return false;
            }

            if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f || item.m_shared.m_isDrink)
            {
                return false;
            }

            string prefab = PrefabName(item);
            string name = item.m_shared.m_name ?? "";
            string all = prefab + " " + name;

            // These are plain substring tests on prefab plus name, so short tokens such as "key"
            // or "boss" also match any longer word that contains them.
            bool keyLike =
                all.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("crypt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("sealbreaker", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("blackcore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("black core", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("surtlingcore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("dragonegg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("dragon egg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("yagluthdrop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("queendrop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                // Licht-Items (Fackel/Laterne) ebenfalls als Spezial erfassen.
                all.IndexOf("LanmelinLight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("Lantern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                all.IndexOf("Brinolix's Light", StringComparison.OrdinalIgnoreCase) >= 0;

            bool questItem = item.m_shared.m_questItem;
            // Only non-equipable items qualify: a name match or the quest flag makes them special,
            // while an equipable item with a matching name stays out.
            return (!item.IsEquipable() && (keyLike || questItem));
        }

        internal static bool IsMisc(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Misc requires the Misc item type and excludes special items and coins.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Misc &&
                !IsSpecial(item) &&
                !IsCoin(item);
        }

        /// <summary>
        /// Broader than IsMisc. Any item type passes unless the item is helmet, chest or legs
        /// armor, utility, cape, special, coin, food, drink or ammo, so weapons and shields can
        /// also reach the misc slots.
        /// </summary>
        internal static bool IsManualMiscCandidate(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Rüstungsteile (Helm, Brust, Beine) gehören nicht in Misc.
            if (GetArmorKind(item) != 0)
            {
                return false;
            }

            // Utility, Cape, Special und echte Münzen bleiben in ihren speziellen Seiten.
            if (IsUtility(item) || IsCape(item) || IsSpecial(item) || IsCoin(item))
            {
                return false;
            }

            // Hunger, Met und Munition separat behandeln.
            if (!item.m_shared.m_isDrink)
            {
                if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
                {
                    return false;
                }
            }

            // Manuelle Misc ist kein Drink und nicht zusätzlich Fressen.
            if (item.m_shared.m_isDrink)
            {
                return false;
            }

            if (QuickSlotState.IsAmmo(item))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 1 for helmet, 2 for chest, 3 for legs and 0 otherwise; the only caller here
        /// tests for non-zero.
        /// </summary>
        private static int GetArmorKind(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0;
            }
            string itemType = Enum.GetName(typeof(ItemDrop.ItemData.ItemType), item.m_shared.m_itemType);
            if (string.Equals(itemType, "Helmet", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            if (string.Equals(itemType, "Chest", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            if (string.Equals(itemType, "Legs", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
            return 0;
        }

        /// <summary>
        /// Serves as the filter for the misc quick slots in QuickSlotState.GetMisc.
        /// </summary>
        internal static bool IsMiscOrManual(ItemDrop.ItemData item)
        {
            return IsMisc(item) || IsManualMiscCandidate(item);
        }

        internal static bool IsCoin(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string prefab = PrefabName(item);
            string name = item.m_shared.m_name ?? "";
            // Any prefab or display name containing "coin" in any case counts, e.g. "Coins".
            return prefab.Equals("Coins", StringComparison.OrdinalIgnoreCase) ||
                prefab.IndexOf("coin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("coin", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static Sprite Icon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
            {
                return null;
            }

            // Quality is 1-based and is clamped into the icon array, e.g. quality 3 with two icons
            // uses index 1, and quality 0 uses index 0.
            int icon = Mathf.Clamp(item.m_quality - 1, 0, item.m_shared.m_icons.Length - 1);
            return item.m_shared.m_icons[icon];
        }

        internal static int GetUtilitySlot(ItemDrop.ItemData item)
        {
            return GetSlot(item, UtilitySlotKey);
        }

        internal static void SetUtilitySlot(ItemDrop.ItemData item, int slot)
        {
            SetSlot(item, UtilitySlotKey, slot);
        }

        internal static void ClearUtilitySlot(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null)
            {
                item.m_customData.Remove(UtilitySlotKey);
            }
        }

        /// <summary>
        /// Out-parameter form of GetUtilitySlot; yields -1 when no marker is set.
        /// </summary>
        internal static void GetUtilitySlotValue(ItemDrop.ItemData item, out int slot)
        {
            slot = GetUtilitySlot(item);
        }

        internal static int GetCapeSlot(ItemDrop.ItemData item)
        {
            return GetSlot(item, CapeSlotKey);
        }

        internal static void SetCapeSlot(ItemDrop.ItemData item, int slot)
        {
            SetSlot(item, CapeSlotKey, slot);
        }

        internal static void ClearCapeSlot(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null)
            {
                item.m_customData.Remove(CapeSlotKey);
            }
        }

        /// <summary>
        /// Returns -1 for no slot: a null item, no dictionary, a missing key or text that is not an
        /// integer. Negative or too-large stored values are returned unchanged, so callers check
        /// bounds themselves.
        /// </summary>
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
                item.m_customData = new Dictionary<string, string>();
            }

            // Overwrites any earlier marker under this key.
            item.m_customData[key] = slot.ToString();
        }

        /// <summary>
        /// Reference-equal items match. Otherwise two items match when both prefab name and m_name
        /// are ordinally equal, so two separate instances of one item type count as the same.
        /// </summary>
        internal static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a == b)
            {
                return true;
            }

            return string.Equals(PrefabName(a), PrefabName(b), StringComparison.Ordinal) &&
                a.m_shared != null && b.m_shared != null &&
                string.Equals(a.m_shared.m_name, b.m_shared.m_name, StringComparison.Ordinal);
        }
    }
}
