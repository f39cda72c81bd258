/*
 * Keeps per-player utility and cape slot tables and syncs them with the slot markers stored on
 * items. The tables live in a ConditionalWeakTable keyed by the Player object, so each player gets
 * one PlayerSlots, created on first Get. Restore rebuilds the tables from the inventory in three
 * steps: marked items first, then equipped unmarked items through RegisterUtility and
 * RegisterCape, then the active cape and the equipped flags. Validate empties slots whose item is
 * neither in the inventory nor a backing item of EquipmentSlotsGridUI.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyviLio
{
    internal static class SlotState
    {
        /// <summary>
        /// Weak keys: an entry does not keep a Player alive and goes away once that player object
        /// is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, State> States =
            new ConditionalWeakTable<Player, State>();

        private sealed class State
        {
            internal readonly PlayerSlots Slots = new PlayerSlots();
        }

        internal static PlayerSlots Get(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // GetOrCreateValue builds State with its parameterless constructor on first access, so
            // a non-null player always gets a table.
            return States.GetOrCreateValue(player).Slots;
        }

        internal static void RegisterUtility(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !ItemUtility.IsUtility(item))
            {
                return;
            }

            // Items carrying the released key are not registered into a utility slot.
            if (item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
            {
                return;
            }

            PlayerSlots slots = Get(player);
            // An item already in a slot is left unchanged, so repeated calls register it only
            // once.
            if (slots.FindUtility(item) >= 0)
            {
                return;
            }

            int fixedSlot = ItemUtility.GetUtilitySlot(item);
            // A stored marker is honored only when it is in range and that slot is empty; the
            // marker is kept as it is.
            if (fixedSlot >= 0 && fixedSlot < slots.Utilities.Length && slots.Utilities[fixedSlot].Empty)
            {
                slots.Utilities[fixedSlot].Capture(item);
                return;
            }

            int slot = slots.FindEmptyUtility();
            if (slot < 0)
            {
                // Keine freie Utility-Slot -> Marker entfernen, Item bleibt normale Utility.
                ItemUtility.ClearUtilitySlot(item);
                return;
            }

            slots.Utilities[slot].Capture(item);
            // The marker is written so that Restore puts the item back into the same slot.
            ItemUtility.SetUtilitySlot(item, slot);
            // Log numbers are one-based, e.g. index 0 is logged as U1.
            CyviLioPlugin.Log("Utility registered: " + ItemUtility.PrefabName(item) + " -> U" + (slot + 1));
        }

        /// <summary>
        /// Same steps as RegisterUtility, but without the released check; the first cape registered
        /// becomes the active one when none is set.
        /// </summary>
        internal static void RegisterCape(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !ItemUtility.IsCape(item))
            {
                return;
            }

            PlayerSlots slots = Get(player);
            if (slots.FindCape(item) >= 0)
            {
                return;
            }

            int fixedSlot = ItemUtility.GetCapeSlot(item);
            if (fixedSlot >= 0 && fixedSlot < slots.Capes.Length && slots.Capes[fixedSlot].Empty)
            {
                slots.Capes[fixedSlot].Capture(item);
                return;
            }

            int slot = slots.FindEmptyCape();
            if (slot < 0)
            {
                // Keine freie Cape-Slot -> Marker entfernen, Item bleibt normales Cape.
                ItemUtility.ClearCapeSlot(item);
                return;
            }

            slots.Capes[slot].Capture(item);
            ItemUtility.SetCapeSlot(item, slot);
            if (slots.ActiveCape < 0)
            {
                slots.ActiveCape = slot;
            }
            CyviLioPlugin.Log("Cape registered: " + ItemUtility.PrefabName(item) + " -> C" + (slot + 1));
        }

        internal static void Restore(Player player)
        {
            if (player == null || PlayerInventoryAccess.Get(player) == null)
            {
                return;
            }

            PlayerSlots slots = Get(player);
            // The equipped shoulder item is read before the tables are cleared, and it later
            // decides ActiveCape.
            ItemDrop.ItemData realCape = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
            int savedActiveCape = -1;
            string savedActiveText;
            if (player.m_customData != null &&
                player.m_customData.TryGetValue("com.brinolix.equipmentslots.cape.active", out savedActiveText))
            {
                int.TryParse(savedActiveText, out savedActiveCape);
            }

            // The tables are cleared fully so that no entry from an earlier state survives the
            // rebuild.
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                slots.Utilities[i].Clear();
            }
            for (int i = 0; i < slots.Capes.Length; i++)
            {
                slots.Capes[i].Clear();
            }
            slots.ActiveCape = -1;

            List<ItemDrop.ItemData> inventoryItems = PlayerInventoryAccess.Get(player).GetAllItems();

            // Zuerst alle Utilities/Capes mit gespeichertem Slot-Marker in ihre Slots uebernehmen,
            // erst danach ausgeruestete Items ohne Marker registrieren.
            foreach (ItemDrop.ItemData item in inventoryItems)
            {
                if (item != null && item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }

                // An item holding both markers is captured in both tables; each capture needs an
                // in-range empty slot, and the first claimant wins.
                int fixedUtility = ItemUtility.GetUtilitySlot(item);
                if (fixedUtility >= 0 && fixedUtility < slots.Utilities.Length && slots.Utilities[fixedUtility].Empty)
                {
                    slots.Utilities[fixedUtility].Capture(item);
                }

                int fixedCape = ItemUtility.GetCapeSlot(item);
                if (fixedCape >= 0 && fixedCape < slots.Capes.Length && slots.Capes[fixedCape].Empty)
                {
                    slots.Capes[fixedCape].Capture(item);
                }
            }

            foreach (ItemDrop.ItemData item in inventoryItems)
            {
                if (item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }

                // Only equipped items without a marker are added here, after every marked item, so
                // marked items keep priority for their slots.
                if (ItemUtility.IsUtility(item) && ItemUtility.GetUtilitySlot(item) < 0 && item.m_equipped)
                {
                    RegisterUtility(player, item);
                }
                if (ItemUtility.IsCape(item) && ItemUtility.GetCapeSlot(item) < 0 && item.m_equipped)
                {
                    RegisterCape(player, item);
                }
            }

            // A released real cape leaves no active cape.
            bool realCapeWasReleased = realCape != null && realCape.m_customData != null &&
                realCape.m_customData.ContainsKey("com.brinolix.equipmentslots.released");

            if (realCape != null && !realCapeWasReleased)
            {
                // Der echte ausgeruestete Cape bestimmt den aktiven Cape-Slot.
                slots.ActiveCape = slots.FindCape(realCape);
            }
            else
            {
                slots.ActiveCape = -1;
            }

            // Equipped flags are taken from the items after all captures, e.g. a slot whose item
            // is not equipped ends up with Equipped false.
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                slots.Utilities[i].Equipped = item != null && item.m_equipped;
            }
            for (int i = 0; i < slots.Capes.Length; i++)
            {
                ItemDrop.ItemData item = slots.Capes[i].Item;
                slots.Capes[i].Equipped = item != null && item.m_equipped;
            }
        }

        internal static void Validate(Player player)
        {
            if (player == null || PlayerInventoryAccess.Get(player) == null)
            {
                return;
            }

            PlayerSlots slots = Get(player);

            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                // The utility slot is cleared but the item keeps its marker; capes below also lose
                // their marker.
                if (item != null && !IsStoredAnywhere(player, item))
                {
                    slots.Utilities[i].Clear();
                }
            }

            for (int i = 0; i < slots.Capes.Length; i++)
            {
                ItemDrop.ItemData item = slots.Capes[i].Item;
                if (item != null && !IsStoredAnywhere(player, item))
                {
                    ItemUtility.ClearCapeSlot(item);
                    slots.Capes[i].Clear();
                    // The active cape resets to -1 when its slot is emptied.
                    if (slots.ActiveCape == i)
                    {
                        slots.ActiveCape = -1;
                    }
                }
            }
        }

        /// <summary>
        /// True when this exact instance is in the inventory list or is a backing item of the grid
        /// UI.
        /// </summary>
        private static bool IsStoredAnywhere(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory != null && inventory.GetAllItems().Contains(item))
            {
                return true;
            }

            return EquipmentSlotsGridUI.IsBackingItem(player, item);
        }

        /// <summary>
        /// Lazy iterator: nothing runs until it is enumerated, and the inventory is read during
        /// enumeration.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> GetReleasedEquippedUtilities(Player player)
        {
            if (player == null)
            {
                yield break;
            }

            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory == null)
            {
                yield break;
            }

            ItemDrop.ItemData vanillaUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            ItemDrop.ItemData vanillaTrinket = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");

            foreach (ItemDrop.ItemData stored in inventory.GetAllItems())
            {
                // The current vanilla utility and trinket items are skipped, so only other
                // equipped utilities remain.
                if (stored == null || stored == vanillaUtility || stored == vanillaTrinket)
                {
                    continue;
                }

                if (!ItemUtility.IsUtility(stored) || !stored.m_equipped)
                {
                    continue;
                }

                // Only items carrying the released key are yielded.
                if (stored.m_customData == null || !stored.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }

                yield return stored;
            }
        }
    }
}
