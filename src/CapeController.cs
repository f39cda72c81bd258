/*
 * Keeps a player's two cape slots in step with the single cape the game actually wears in its
 * shoulder field, and stores which slot is active. Activate and EquipFromInventory start from a
 * slot index and call EquipCapeInternal, which swaps the worn cape and then reads the shoulder
 * field back to set the slot flags. SynchronizeActualCape works the other way, from the worn cape
 * to the slots. RestoreActive re-equips the slot saved under ActiveCapeKey, which SetActiveIndex
 * writes and GetActiveIndex reads. The static InternalEquip flag is raised only around equip and
 * unequip calls made in this class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyviLio
{
    internal static class CapeController
    {
        /// <summary>
        /// Key in the player's custom data under which the active slot index is stored as text;
        /// removing the key means no slot is active.
        /// </summary>
        private const string ActiveCapeKey =
            "com.brinolix.equipmentslots.cape.active";

        /// <summary>
        /// True only while this class is inside a player EquipItem or UnequipItem call. Each raise
        /// is paired with a finally that lowers it, so an exception from the game call cannot leave
        /// it set.
        /// </summary>
        internal static bool InternalEquip;

        /// <summary>
        /// Toggles the cape in slot index. If it is already the worn shoulder item, it is taken off
        /// and every record of it being active is cleared; otherwise it replaces whatever cape is
        /// worn. Indexes outside 0..1 and empty slots are ignored.
        /// </summary>
        internal static void Activate(
            Player player,
            int index
        )
        {
            if (player == null ||
                index < 0 ||
                index >= 2)
            {
                return;
            }

            PlayerSlots slots =
                SlotState.Get(player);

            ItemDrop.ItemData cape =
                slots.Capes[index].Item;

            if (cape == null)
            {
                return;
            }

            ItemDrop.ItemData current =
                ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            // Reference comparison: the slot item must be the very object held in the shoulder
            // field.
            if (current == cape)
            {
                InternalEquip = true;

                try
                {
                    player.UnequipItem(
                        cape,
                        true
                    );
                }
                finally
                {
                    InternalEquip = false;
                }

                // Cleared after the unequip so the item flag, the slot flag, the active index and
                // the stored key all agree that no slot cape is worn.
                cape.m_equipped = false;
                slots.Capes[index].Equipped = false;
                slots.ActiveCape = -1;

                if (player.m_customData != null)
                {
                    player.m_customData.Remove(
                        ActiveCapeKey
                    );
                }

                // Re-runs the game's equipment setup and inventory change handling before the
                // custom quick bars are redrawn.
                EquipmentState.Refresh(player);
                ValheimAccess.InventoryChanged(player);

                LanmelinQuickBarUI.RefreshCustomBars(player);
                return;
            }

            // Example: slot 1 holds cape B while cape A is worn. A is unequipped with effects, B
            // is equipped, and slot 1 becomes active only if the shoulder field then holds B.
            EquipCapeInternal(
                player,
                index,
                cape,
                current,
                true
            );
        }

        /// <summary>
        /// Unlike Activate, this never takes a cape off. It equips the slot's cape only when that
        /// cape is not already worn. It then always reconciles the slots with what the shoulder
        /// field holds, passing the slot's cape as the preferred item.
        /// </summary>
        internal static void EquipFromInventory(
            Player player,
            int index
        )
        {
            if (player == null ||
                index < 0 ||
                index >= 2)
            {
                return;
            }

            ItemDrop.ItemData cape =
                SlotState.Get(player)
                    .Capes[index]
                    .Item;

            if (cape == null)
            {
                return;
            }

            ItemDrop.ItemData vanillaCape =
                ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            if (vanillaCape != cape)
            {
                EquipCapeInternal(
                    player,
                    index,
                    cape,
                    vanillaCape,
                    true
                );
            }

            SynchronizeActualCape(
                player,
                cape
            );
        }

        /// <summary>
        /// Works from the worn cape back to the slots. A worn cape already in a slot makes that
        /// slot active. A cape in no slot is captured into the first empty slot and tagged with
        /// that index, unless its custom data carries the released marker. When no cape is worn,
        /// nothing happens, not even the UI refresh.
        /// </summary>
        internal static void SynchronizeActualCape(
            Player player,
            ItemDrop.ItemData preferred
        )
        {
            if (player == null)
            {
                return;
            }

            ItemDrop.ItemData actual =
                ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            if (actual == null)
            {
                return;
            }

            PlayerSlots slots =
                SlotState.Get(player);

            int existing = slots.FindCape(actual);

            // A cape carrying this marker is never captured into a slot, and it never clears the
            // active index here.
            bool releaseProtected =
                actual.m_customData != null &&
                actual.m_customData.ContainsKey(
                    "com.brinolix.equipmentslots.released"
                );

            if (existing < 0 && !releaseProtected)
            {
                int empty = slots.FindEmptyCape();

                if (empty >= 0)
                {
                    slots.Capes[empty].Capture(actual);
                    ItemUtility.SetCapeSlot(actual, empty);
                    existing = empty;
                }
            }

            if (existing >= 0)
            {
                slots.ActiveCape = existing;

                // Only the slot holding the worn object gets true. Every other filled slot's item
                // flag and every other slot flag are set false, so a cape left in another slot no
                // longer reads as equipped.
                for (int index = 0;
                     index < slots.Capes.Length;
                     index++)
                {
                    ItemDrop.ItemData item =
                        slots.Capes[index].Item;

                    bool actualEquipped =
                        item == actual;

                    if (item != null)
                    {
                        item.m_equipped = actualEquipped;
                    }

                    slots.Capes[index].Equipped =
                        actualEquipped;
                }

                SetActiveIndex(player, existing);
            }
            else if (!releaseProtected && preferred != null &&
                     preferred == actual)
            {
                // Reached when the worn cape is the preferred one but sits in no slot and no slot
                // was empty, so no slot can be active and the stored index is dropped.
                slots.ActiveCape = -1;

                if (player.m_customData != null)
                {
                    player.m_customData.Remove(
                        ActiveCapeKey
                    );
                }
            }

            LanmelinQuickBarUI.RefreshCustomBars(player);

            EquipmentSlotsGridUI.RefreshSlotElements(
                InventoryGui.instance,
                player
            );
        }

        /// <summary>
        /// Swaps the worn cape for target, then trusts only the shoulder field. If the game did not
        /// end up wearing target, the slot flag is cleared, and the active index is reset if it
        /// pointed at this slot. effects is passed through to both game calls.
        /// </summary>
        private static void EquipCapeInternal(
            Player player,
            int index,
            ItemDrop.ItemData target,
            ItemDrop.ItemData current,
            bool effects
        )
        {
            if (player == null || target == null)
            {
                return;
            }

            if (current != null && current != target)
            {
                InternalEquip = true;

                try
                {
                    player.UnequipItem(
                        current,
                        effects
                    );
                }
                finally
                {
                    InternalEquip = false;
                }

                // Cleared directly so the old cape stops reading as equipped, even though it may
                // still sit in another slot.
                current.m_equipped = false;
            }

            InternalEquip = true;

            try
            {
                player.EquipItem(
                    target,
                    effects
                );
            }
            finally
            {
                InternalEquip = false;
            }

            // Read back instead of assuming that the EquipItem call placed target in the shoulder
            // field.
            if (ValheimAccess.GetEquipmentItem(player, "m_shoulderItem") == target)
            {
                target.m_equipped = true;
                slotsSetEquipped(
                    player,
                    index,
                    target
                );
            }
            else
            {
                target.m_equipped = false;

                PlayerSlots slots =
                    SlotState.Get(player);

                // Guards the array access; the ActiveCape comparison below runs either way.
                if (index >= 0 && index < slots.Capes.Length)
                {
                    slots.Capes[index].Equipped = false;
                }

                if (slots.ActiveCape == index)
                {
                    slots.ActiveCape = -1;
                }
            }

            EquipmentState.Refresh(player);
            ValheimAccess.InventoryChanged(player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
        }

        /// <summary>
        /// Flags every slot whose item is the same object as target, so a cape present in two slots
        /// would mark both. It then records index as active, both in memory and in custom data.
        /// index is not range-checked here.
        /// </summary>
        private static void slotsSetEquipped(
            Player player,
            int index,
            ItemDrop.ItemData target
        )
        {
            PlayerSlots slots =
                SlotState.Get(player);

            for (int capeIndex = 0;
                 capeIndex < slots.Capes.Length;
                 capeIndex++)
            {
                slots.Capes[capeIndex].Equipped =
                    slots.Capes[capeIndex].Item == target;
            }

            slots.ActiveCape = index;
            SetActiveIndex(player, index);
        }

        /// <summary>
        /// Re-equips the cape of the stored slot without effects. It returns early when the worn
        /// cape has the released marker; when the stored index is missing, unparsable or outside
        /// 0..1; when that slot is empty; or when that slot is already both active and worn.
        /// </summary>
        internal static void RestoreActive(
            Player player
        )
        {
            if (player == null)
            {
                return;
            }

            ItemDrop.ItemData currentVanillaCape =
                ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            if (currentVanillaCape != null &&
                currentVanillaCape.m_customData != null &&
                currentVanillaCape.m_customData.ContainsKey(
                    "com.brinolix.equipmentslots.released"
                ))
            {
                return;
            }

            PlayerSlots slots =
                SlotState.Get(player);

            int desiredIndex =
                GetActiveIndex(player);

            if (desiredIndex < 0 ||
                desiredIndex >= 2)
            {
                return;
            }

            ItemDrop.ItemData desired =
                slots.Capes[desiredIndex].Item;

            if (desired == null)
            {
                return;
            }

            if (slots.ActiveCape == desiredIndex &&
                ValheimAccess.GetEquipmentItem(player, "m_shoulderItem") == desired)
            {
                return;
            }

            // Set before equipping and kept whether or not the equip succeeds; the slots' Equipped
            // flags are not touched on this path.
            slots.ActiveCape = desiredIndex;

            ItemDrop.ItemData current =
                ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            if (current != null && current != desired)
            {
                player.UnequipItem(
                    current,
                    false
                );
            }

            // Checked again after the unequip so the equip call is skipped when desired is already
            // worn.
            if (ValheimAccess.GetEquipmentItem(player, "m_shoulderItem") !=
                desired)
            {
                player.EquipItem(
                    desired,
                    false
                );
            }
        }

        /// <summary>
        /// Creates the custom data dictionary when it is absent. The index is stored as its decimal
        /// text, so 1 is stored as "1".
        /// </summary>
        private static void SetActiveIndex(
            Player player,
            int index
        )
        {
            if (player.m_customData == null)
            {
                player.m_customData =
                    new Dictionary<string, string>();
            }

            player.m_customData[ActiveCapeKey] =
                index.ToString();
        }

        /// <summary>
        /// Returns -1 when there is no dictionary, no key, or text that does not parse as an
        /// integer. A parsed value is returned unchecked, so callers test the 0..1 range
        /// themselves.
        /// </summary>
        private static int GetActiveIndex(
            Player player
        )
        {
            if (player.m_customData == null)
            {
                return -1;
            }

            if (!player.m_customData.TryGetValue(
                    ActiveCapeKey,
                    out string text
                ))
            {
                return -1;
            }

            if (!int.TryParse(
                    text,
                    out int index
                ))
            {
                return -1;
            }

            return index;
        }
    }
}
