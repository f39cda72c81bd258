/*
 * Applies the drop, drag and quick-transfer rules for the player's reserved slots: equipment,
 * utility, cape, ammo and misc slots laid out in rows below the normal inventory grid. Entry
 * points take an item, a source and a target slot or cell, and then either merge stacks, split a
 * stack, move an item into or out of a reserved cell, or swap it with the current occupant,
 * equipping or unequipping items as needed. They edit inventory item lists directly through
 * reflection, then raise the inventory's change notification and run RefreshAfterManualTransfer to
 * resync slot state, positions and UI. A pending split amount captured from the split dialog is
 * shared in static fields, so CapturePendingSplit has to run before ResolvePendingSplitAmount, and
 * ClearPendingSplit drops it once a move finishes. Items placed by direct container drops are
 * tracked in a set that ConsumeDirectTransferred reads once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;
using Types = ItemDrop.ItemData.ItemType;
namespace CyviLio
{
    internal static class CustomSlotTransferRules
    {
        /// <summary>
        /// Scope guard for a run of reserved-slot edits: set Changed inside the using block, and
        /// disposal raises a single inventory-changed event for the local player. Nothing is raised
        /// if nothing changed, if there is no inventory, or while the player is loading or
        /// restoring equipped items.
        /// </summary>
        private sealed class BatchChange : IDisposable
        {
            private readonly Inventory _inventory;

            /// <summary>
            /// Set by the caller once it has moved or re-marked an item; while it stays false,
            /// Dispose does nothing.
            /// </summary>
            internal bool Changed;

            internal BatchChange(Inventory inventory)
            {
                _inventory = inventory;
            }

            public void Dispose()
            {
                if (!Changed || _inventory == null) return;

                Player player = Player.m_localPlayer;

                // During load or restore, slot state is rebuilt from saved data, so raising a
                // change then would start refresh work on half-built state.
                if (EquipmentSlotsPlayerLoadState.IsLoading) return;
                if (player != null && PlayerEquipInventoryItemsPatch.IsRestoring(player)) return;

                ValheimAccess.InventoryChanged(player);
            }
        }

        /// <summary>
        /// PendingSplitItem, PendingSplitInventory and PendingSplitAmount together remember the
        /// last split chosen in the split dialog. A later drop uses the amount only when both the
        /// item and its inventory match by reference.
        /// </summary>
        private static ItemData PendingSplitItem;

        private static Inventory PendingSplitInventory;

        /// <summary>
        /// Slider value clamped to the range 1 up to the stack size when captured; 0 means no
        /// pending split.
        /// </summary>
        private static int PendingSplitAmount;
        /// <summary>
        /// Reserved slot index ranges: 0-5 equipment, 6-12 utility, 13-14 cape, 25-27 ammo, 28-32
        /// misc. Drop handlers accept indexes below 40, and indexes outside these ranges belong to
        /// none of the groups.
        /// </summary>
        private static bool IsEquipmentSlot(int slot) => slot >= 0 && slot < 6;
        private static bool IsMiscSlot(int slot) => slot >= 28 && slot < (28 + 5);
        private static bool IsUtilitySlot(int slot) => slot >= 6 && slot < 13;
        private static bool IsCapeSlot(int slot) => slot >= 13 && slot < 15;
        private static bool IsAmmoSlot(int slot) => slot >= 25 && slot < (25 + 3);

        /// <summary>
        /// Column of a reserved slot. Reserved slots are numbered row-major with the normal
        /// inventory's width, and the width is floored at 1 so the modulo can never divide by zero.
        /// </summary>
        private static int ReservedX(Player player, int slotIndex)
        {
            int width = Mathf.Max(1, EquipmentSlotsGridUI.GetInventoryWidthForPatch(player));
            return slotIndex % width;
        }

        /// <summary>
        /// Row of a reserved slot. Reserved rows start right after the base inventory height. For
        /// example, with width 8 and base height 4, slot 13 gives row 4 + 13/8 = 5.
        /// </summary>
        private static int ReservedY(Player player, int slotIndex)
        {
            int width = Mathf.Max(1, EquipmentSlotsGridUI.GetInventoryWidthForPatch(player));
            int firstReservedRow = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            return firstReservedRow + (slotIndex / width);
        }

        /// <summary>
        /// Grid cell where an item in a reserved slot is stored. With width 8 and base height 4,
        /// slot 13 maps to (5, 5) and slot 28 maps to (4, 7).
        /// </summary>
        internal static Vector2i ReservedPosition(Player player, int slotIndex)
        {
            return new Vector2i(ReservedX(player, slotIndex), ReservedY(player, slotIndex));
        }

        /// <summary>
        /// Returns the item the game actually treats as active for the target slot. Callers compare
        /// the result by reference with the occupant to decide whether a replacement needs a real
        /// unequip and equip. It returns null when nothing counts as active, or when the player or
        /// occupant is null.
        /// </summary>
        private static ItemData GetActualActiveItem(Player player, int targetSlot, ItemData occupied)
        {
            if (player == null || occupied == null) return null;
            if (IsEquipmentSlot(targetSlot))
            {
                // Only helmet, chest and legs are read from native fields. Any other kind in an
                // equipment slot falls through, and since equipment indexes are outside the cape,
                // ammo and utility ranges it ends up returning null.
                switch (EquipmentSlotsGridUI.GetEquipmentKindForSlot(targetSlot))
                {
                    case EquipmentSlotsGridUI.EquipmentKind.Helmet: return ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                    case EquipmentSlotsGridUI.EquipmentKind.Chest: return ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                    case EquipmentSlotsGridUI.EquipmentKind.Legs: return ValheimAccess.GetEquipmentItem(player, "m_legItem");
                }
            }
            // For cape and ammo slots the native field is returned whatever the occupant is, so
            // the caller's reference comparison holds only if that same item is worn or loaded.
            if (IsCapeSlot(targetSlot)) return ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
            if (IsAmmoSlot(targetSlot)) return ValheimAccess.GetEquipmentItem(player, "m_ammoItem");
            if (IsUtilitySlot(targetSlot))
            {
                // A utility item counts as active either when it is the native utility item or
                // when it carries the equipped flag, which covers extra utility slots managed
                // outside the native field.
                if (ReferenceEquals(occupied, ValheimAccess.GetEquipmentItem(player, "m_utilityItem"))) return occupied;
                if (occupied.m_equipped) return occupied;
            }
            return null;
        }

        /// <summary>
        /// Every slot group except misc is backed by real equipment, so a replacement there has to
        /// go through the equip path instead of only moving grid positions.
        /// </summary>
        private static bool RequiresRealEquipOnReplace(int targetSlot)
        {
            return IsEquipmentSlot(targetSlot) || IsCapeSlot(targetSlot) || IsAmmoSlot(targetSlot) || IsUtilitySlot(targetSlot);
        }

        /// <summary>
        /// Removes the released marker from an item placed into a reserved slot. The released
        /// marker is what lets an item be treated as outside its custom slot.
        /// </summary>
        private static void ClearReleasedOwnership(ItemData item)
        {
            if (item == null) return;
            // A missing dictionary is created first so Remove has something to act on; afterwards
            // the item always has a non-null custom data dictionary.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData.Remove("com.brinolix.equipmentslots.released");
        }

        /// <summary>
        /// Moves an item back to a normal grid cell: sets its position, clears the equipped flag
        /// and removes its slot marker. It does not unequip anything in the game, so callers still
        /// handle native equipment.
        /// </summary>
        private static void ReleaseToNormalInventory(ItemData item, Vector2i position)
        {
            if (item == null) return;
            item.m_gridPos = position;
            item.m_equipped = false;
            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
        }
        /// <summary>
        /// Ends the GUI drag once a container item has fully left its source. If any of the item is
        /// still in the source, or the GUI is dragging some other item, the drag is kept.
        /// </summary>
        private static void ClearCompletedContainerDrag(InventoryGui gui, Inventory source, ItemData transferred)
        {
            if (gui == null || source == null || transferred == null) return;
            try
            {
                // A partial move leaves the item in the source with a smaller stack. The drag must
                // stay active then so the player still holds the remainder.
                if (source.GetAllItems().Contains(transferred)) return;

                FieldInfo dragField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

                if (!(dragField?.GetValue(gui) is ItemData dragged) || !ReferenceEquals(dragged, transferred)) return;

                MethodInfo setup = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

                // Calling the GUI's private drag setup with null item and inventory and amount 1
                // clears the drag. If the method is missing the call is skipped, and any
                // reflection error is swallowed.
                if (setup != null) setup.Invoke(gui, new object[] { null, null, 1 });
            }
            catch { }
        }

        /// <summary>
        /// Common refresh after every manual move. It restores slot state from the items, repairs
        /// reserved positions, redraws slot elements and custom bars, and then refreshes extra
        /// utility visuals. The order matters because the UI reads the restored state. It does
        /// nothing while the player is loading.
        /// </summary>
        internal static void RefreshAfterManualTransfer(Player player)
        {
            if (EquipmentSlotsPlayerLoadState.IsLoading) return;
            SlotState.Restore(player);
            EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
            EquipmentSlotsGridUI.RefreshSlotElements(InventoryGui.instance, player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            try
            {
                // The visual equipment component is read from a private Humanoid field. If the
                // field is missing or any error occurs, the visual refresh is skipped.
                FieldInfo visField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                var vis = visField != null ? visField.GetValue(player) as VisEquipment : null;
                if (vis != null) LanmelinOtherUtilityVisuals.Refresh(player, vis);
            }
            catch { }
        }

        /// <summary>
        /// Swaps two items in the player inventory without equipping anything. The incoming item
        /// takes the reserved cell of targetSlot, and the occupant goes to the incoming item's
        /// former cell. It returns false only when an argument is null.
        /// </summary>
        private static bool SwapStorageOnly(Player player, ItemData incoming, int targetSlot, ItemData occupied)
        {
            if (player == null || incoming == null || occupied == null) return false;
            // The incoming item's equipped state is read before anything moves, because re-marking
            // it below could change what IsCurrentlyEquipped reports.
            bool incomingEquipped = EquipmentSlotsGridUI.IsCurrentlyEquipped(player, incoming);
            Vector2i incomingOriginal = incoming.m_gridPos;
            // The occupant is released into the cell the incoming item just left. Both are in the
            // same inventory, so their positions simply trade places.
            ReleaseToNormalInventory(occupied, incomingOriginal);
            incoming.m_gridPos = ReservedPosition(player, targetSlot);
            EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, targetSlot);
            ClearReleasedOwnership(incoming);
            // The incoming item keeps whatever equipped state it had, while the occupant always
            // ends up unequipped.
            incoming.m_equipped = incomingEquipped;
            occupied.m_equipped = false;
            RefreshAfterManualTransfer(player);
            return true;
        }

        /// <summary>
        /// Replaces an occupant that is really equipped. The incoming item moves into the reserved
        /// slot and gets equipped, and the occupant moves to the incoming item's former cell and is
        /// unequipped. There is a special case for utility items swapping between extra utility
        /// slots.
        /// </summary>
        private static bool EquipIncomingIntoOccupiedActive(Player player, ItemData incoming, int targetSlot, ItemData occupied)
        {
            if (player == null || incoming == null || occupied == null) return false;
            Vector2i occupiedOriginal = incoming.m_gridPos;
            // The special case holds only when every one of these conditions is true: the target
            // is a utility slot, the incoming utility is equipped and marked released, and the
            // occupant is an equipped utility that is not the native one but is tracked in slot
            // state. In that case the occupant is not unequipped; it is marked released instead.
            bool reusingOccupiedNativeUtility =
                IsUtilitySlot(targetSlot) &&
                ItemUtility.IsUtility(incoming) &&
                incoming.m_equipped &&
                incoming.m_customData != null &&
                incoming.m_customData.ContainsKey("com.brinolix.equipmentslots.released") &&
                ItemUtility.IsUtility(occupied) &&
                occupied.m_equipped &&
                !ReferenceEquals(occupied, ValheimAccess.GetEquipmentItem(player, "m_utilityItem")) &&
                SlotState.Get(player).FindUtility(occupied) >= 0;

            // The incoming item is placed and marked before any unequip or equip runs, so the slot
            // restore and equip calls below see it in its new slot.
            incoming.m_gridPos = ReservedPosition(player, targetSlot);
            EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, targetSlot);
            ClearReleasedOwnership(incoming);

            // Reused path: the occupant leaves its utility slot and is marked released with value
            // "1", but its equipped flag and actual equipment stay as they are.
            if (reusingOccupiedNativeUtility)
            {
                occupied.m_gridPos = occupiedOriginal;
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(occupied);
                ItemUtility.ClearUtilitySlot(occupied);
                if (occupied.m_customData == null) occupied.m_customData = new Dictionary<string, string>();
                occupied.m_customData["com.brinolix.equipmentslots.released"] = "1";
            }
            else
            {
                // Normal path: the occupant gets the incoming item's former cell with no slot
                // marker, and is unequipped in the game by the block below.
                ReleaseToNormalInventory(occupied, occupiedOriginal);
            }

            if (!reusingOccupiedNativeUtility)
            {
                if (ItemUtility.IsUtility(occupied))
                {
                    PlayerSlots state = SlotState.Get(player);
                    int occupiedUtilitySlot = state.FindUtility(occupied);
                    // A utility item is unequipped in one of two ways. If it is in the native
                    // utility field, that field is cleared. If it only sits in an extra utility
                    // slot, the extra-slot controller unequips it. Either way its tracked slot
                    // entry is marked not equipped.
                    if (ReferenceEquals(occupied, ValheimAccess.GetEquipmentItem(player, "m_utilityItem")))
                    {
                        try { ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null); } catch { }
                        occupied.m_equipped = false;
                        if (occupiedUtilitySlot >= 0) state.Utilities[occupiedUtilitySlot].Equipped = false;
                    }
                    else if (occupiedUtilitySlot >= 0)
                    {
                        // An occupant that is neither the native utility nor tracked in a slot is
                        // not unequipped here; only its flags are left as they were.
                        try { ExtraUtilityController.Unequip(player, occupiedUtilitySlot, occupied, true); } catch { }
                        occupied.m_equipped = false;
                        state.Utilities[occupiedUtilitySlot].Equipped = false;
                    }
                }
                else
                {
                    try { player.UnequipItem(occupied, true); } catch { }
                    occupied.m_equipped = false;
                }
            }
            // Slot state is rebuilt for cape and utility changes, because those slots are tracked
            // in PlayerSlots. The later restore for cape and utility target slots covers incoming
            // items placed there.
            if (reusingOccupiedNativeUtility || ItemUtility.IsCape(occupied) || ItemUtility.IsUtility(occupied)) SlotState.Restore(player);
            if (IsCapeSlot(targetSlot) || IsUtilitySlot(targetSlot))
            {
                SlotState.Restore(player);
            }

            // Equip errors are swallowed. For armor the flag is set only after confirming below
            // that the native field really holds the item, so a failed equip does not leave a
            // false equipped flag.
            try { player.EquipItem(incoming, true); } catch { }
            if (EquipmentSlotsGridUI.GetEquipmentKind(incoming) != EquipmentSlotsGridUI.EquipmentKind.None)
            {
                EquipmentSlotsGridUI.EquipmentKind equipmentKind = EquipmentSlotsGridUI.GetEquipmentKind(incoming);

                ItemData native = null;

                switch (equipmentKind)
                {
                    case EquipmentSlotsGridUI.EquipmentKind.Helmet:
                        native = ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                        break;

                    case EquipmentSlotsGridUI.EquipmentKind.Chest:
                        native = ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                        break;

                    case EquipmentSlotsGridUI.EquipmentKind.Legs:
                        native = ValheimAccess.GetEquipmentItem(player, "m_legItem");
                        break;
                }

                if (ReferenceEquals(native, incoming)) incoming.m_equipped = true;
            }
            // The reused utility path changes equipped items without going through the game's
            // normal flow, so equipment state is refreshed and an inventory change is raised here
            // explicitly.
            if (reusingOccupiedNativeUtility)
            {
                EquipmentState.Refresh(player);
                ValheimAccess.InventoryChanged(player);
            }
            RefreshAfterManualTransfer(player);
            return true;
        }
        /// <summary>
        /// Quick transfer of a utility item held in a custom utility slot. The item is unequipped
        /// and removed from the slot, then moved into the open container or, if none is found,
        /// dropped. If part or all of it stays in the player inventory, the slot is restored. It
        /// returns false without changes when the item is not a tracked utility.
        /// </summary>
        internal static bool TryHandleEquippedUtilityQuickTransfer(InventoryGui gui, Player player, ItemData item)
        {
            if (gui == null || player == null || item == null) return false;
            if (!ItemUtility.IsUtility(item)) return false;
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null) return false;

            PlayerSlots state = SlotState.Get(player);
            int sourceSlot = state.FindUtility(item);
            if (sourceSlot < 0) return false;

            // Only an item that is currently equipped is unequipped. Only the native-field path
            // marks the slot entry not equipped, because the slot entry is cleared completely a
            // few lines later anyway.
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item))
            {
                if (ReferenceEquals(item, ValheimAccess.GetEquipmentItem(player, "m_utilityItem")))
                {
                    try { ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null); } catch { }
                    item.m_equipped = false;
                    state.Utilities[sourceSlot].Equipped = false;
                }
                else
                {
                    try { ExtraUtilityController.Unequip(player, sourceSlot, item, true); } catch { }
                    item.m_equipped = false;
                }
            }

            // Slot ownership is cleared before the move, so the move sees an ordinary inventory
            // item; RestoreUtilitySlotIfKept puts ownership back if the move fails.
            ItemUtility.ClearUtilitySlot(item);
            state.Utilities[sourceSlot].Clear();
            item.m_customData?.Remove("com.brinolix.equipmentslots.released");
            EquipmentState.Refresh(player);

            // The destination comes from the GUI's current container field. If that yields nothing
            // while a container is open, it falls back to the container grid's inventory.
            // Reflection failures leave the destination null, which leads to the drop path.
            Container container = null;
            Inventory destinationInventory = null;
            try
            {
                FieldInfo containerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
                container = containerField?.GetValue(gui) as Container;
                if (container != null) destinationInventory = container.GetInventory();
                if (destinationInventory == null && gui.IsContainerOpen())
                {
                    FieldInfo gridField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
                    InventoryGrid grid = gridField?.GetValue(gui) as InventoryGrid;
                    if (grid != null) destinationInventory = grid.GetInventory();
                }
            }
            catch { }

            // Move errors are swallowed. When any of the item is left behind,
            // RestoreUtilitySlotIfKept returns it to its original slot.
            if (destinationInventory != null)
            {
                try { destinationInventory.MoveItemToThis(playerInventory, item); } catch { }
                RestoreUtilitySlotIfKept(player, playerInventory, state, item, sourceSlot);
                RefreshAfterManualTransfer(player);
                return true;
            }

            // With no container open, the whole stack is dropped into the world.
            try { player.DropItem(playerInventory, item, item.m_stack); } catch { }
            RestoreUtilitySlotIfKept(player, playerInventory, state, item, sourceSlot);
            RefreshAfterManualTransfer(player);
            return true;
        }

        /// <summary>
        /// Undoes the slot release after a failed or partial transfer. If the item is still in the
        /// player inventory, it is captured again into the same utility slot and put back in that
        /// slot's reserved cell, which is EquipmentCount plus the utility index. It does not
        /// re-equip the item.
        /// </summary>
        private static void RestoreUtilitySlotIfKept(Player player, Inventory playerInventory, PlayerSlots state, ItemData item, int sourceSlot)
        {
            if (playerInventory == null || state == null || !playerInventory.ContainsItem(item)) return;
            state.Utilities[sourceSlot].Capture(item);
            ItemUtility.SetUtilitySlot(item, sourceSlot);
            item.m_gridPos = ReservedPosition(player, EquipmentSlotsGridUI.EquipmentCount + sourceSlot);
            EquipmentState.Refresh(player);
        }
        /// <summary>
        /// Quick transfer for any item marked in a custom slot. It moves the item into the open
        /// container, or else drops it into the world, and then clears slot ownership. It returns
        /// false when the item is not in the player inventory, has no slot marker, the container
        /// move throws, or releasing its equipment fails; the caller can then run its own handling.
        /// </summary>
        internal static bool TryHandleCustomSlotQuickTransfer(InventoryGui gui, Player player, ItemData item)
        {
            if (gui == null || player == null || item == null) return false;
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null || !playerInventory.ContainsItem(item)) return false;

            int sourceSlot = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item);
            if (sourceSlot < 0) return false;

            Inventory container = null;
            try
            {
                FieldInfo containerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
                Container currentContainer = containerField?.GetValue(gui) as Container;
                if (currentContainer != null) container = currentContainer.GetInventory();
                if (container == null && gui.IsContainerOpen())
                {
                    FieldInfo gridField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
                    InventoryGrid grid = gridField?.GetValue(gui) as InventoryGrid;
                    if (grid != null) container = grid.GetInventory();
                }
            }
            catch { }

            // If any of the item remains after the container move, for example because the
            // container was full, the item keeps its slot and the call still reports handled.
            if (container != null)
            {
                try { container.MoveItemToThis(playerInventory, item); }
                catch { return false; }

                if (playerInventory.ContainsItem(item)) return true;

                ReleaseCustomSlotAfterTransfer(player, item, sourceSlot);
                RefreshAfterManualTransfer(player);
                return true;
            }

            // Dropping into the world needs a drop prefab. A missing prefab is looked up from the
            // scene's registered prefabs and stored on the item.
            if (item.m_dropPrefab == null)
            {
                try
                {
                    GameObject recoveredPrefab = ResolveDropPrefab(item);
                    if (recoveredPrefab != null) item.m_dropPrefab = recoveredPrefab;
                }
                catch { }
            }

            // When no prefab can be found the transfer is cancelled and the item stays in its
            // slot. It returns true, so the event counts as handled even though nothing moved.
            if (item.m_dropPrefab == null)
            {
                CyviLioPlugin.Log("Custom quick-transfer cancelled: no drop prefab for " + (item.m_shared != null ? item.m_shared.m_name : "<null>"));
                return true;
            }

            // An equipped item is released first. If releasing a non-utility item fails, the
            // method returns false before anything is dropped.
            bool wasEquipped = EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item);
            if (wasEquipped && !ReleaseNativeEquipment(player, item, sourceSlot)) return false;

            bool dropped = false;
            try { dropped = player.DropItem(playerInventory, item, item.m_stack); }
            catch { dropped = false; }

            // A failed drop gives the slot marker back and tries to re-equip a formerly equipped
            // item, so the item ends up where it was.
            if (!dropped)
            {
                EquipmentSlotsGridUI.ApplySlotMarker(player, item, sourceSlot);
                if (wasEquipped) TryReequipAfterFailedTransfer(player, item, sourceSlot);
                RefreshAfterManualTransfer(player);
                return true;
            }

            ClearCustomOwnershipAfterTransfer(player, item, sourceSlot);
            RefreshAfterManualTransfer(player);
            return true;
        }
        /// <summary>
        /// Clears every slot tie of an item that fully left the player inventory. An equipped item
        /// goes through ReleaseNativeEquipment, an unequipped one has its cape or utility ownership
        /// cleared, and then the marker, released flag and equipped flag are removed.
        /// </summary>
        private static void ReleaseCustomSlotAfterTransfer(Player player, ItemData item, int sourceSlot)
        {
            if (player == null || item == null) return;

            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item)) ReleaseNativeEquipment(player, item, sourceSlot);
            else ClearCustomOwnershipAfterTransfer(player, item, sourceSlot);

            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
            item.m_customData?.Remove("com.brinolix.equipmentslots.released");
            item.m_equipped = false;
            EquipmentState.Refresh(player);
        }

        /// <summary>
        /// Finds a scene prefab whose ItemDrop matches the item. It matches either the shared
        /// display name exactly (ordinal) or the prefab name ignoring case. The first match in the
        /// prefab list wins. Empty names never match, and any exception gives null.
        /// </summary>
        private static GameObject ResolveDropPrefab(ItemData item)
        {
            if (item == null || item.m_shared == null) return null;

            string name = item.m_shared.m_name ?? string.Empty;
            string prefabName = ItemUtility.PrefabName(item);

            try
            {
                if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                {
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab == null) continue;

                        ItemDrop drop = prefab.GetComponent<ItemDrop>();

                        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                        if ((!string.IsNullOrEmpty(name) && string.Equals(drop.m_itemData.m_shared.m_name, name, StringComparison.Ordinal)) ||
                            (!string.IsNullOrEmpty(prefabName) && string.Equals(prefab.name, prefabName, StringComparison.OrdinalIgnoreCase)))
                            return prefab;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Unequips an item from whatever holds it. A utility item is taken out of the native field
        /// or its extra slot, and its slot entry and marker are cleared; this always returns true.
        /// Any other item goes through the game's unequip, and the method returns false only if
        /// that throws.
        /// </summary>
        private static bool ReleaseNativeEquipment(Player player, ItemData item, int sourceSlot)
        {
            if (player == null || item == null) return false;

            PlayerSlots state = SlotState.Get(player);

            if (ItemUtility.IsUtility(item))
            {
                int utilitySlot = state != null ? state.FindUtility(item) : -1;
                bool wasNativeUtility = ReferenceEquals(item, ValheimAccess.GetEquipmentItem(player, "m_utilityItem"));
                try
                {
                    // If the utility is neither native nor tracked, nothing is unequipped, but the
                    // slot marker and flag are still cleared below.
                    if (wasNativeUtility) ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null);
                    else if (utilitySlot >= 0) ExtraUtilityController.Unequip(player, utilitySlot, item, true);
                }
                catch { }

                if (utilitySlot >= 0 && state != null) state.Utilities[utilitySlot].Clear();
                ItemUtility.ClearUtilitySlot(item);
                item.m_equipped = false;
                EquipmentState.Refresh(player);
                return true;
            }

            try { player.UnequipItem(item, true); }
            catch { return false; }

            item.m_equipped = false;
            return true;
        }

        /// <summary>
        /// Best-effort re-equip after a failed drop. The equipped flag is set to true even if the
        /// equip call threw.
        /// </summary>
        private static void TryReequipAfterFailedTransfer(Player player, ItemData item, int sourceSlot)
        {
            if (player == null || item == null) return;
            try { player.EquipItem(item, true); }
            catch { }
            item.m_equipped = true;
        }

        /// <summary>
        /// Clears ownership without calling any unequip. Utility slot entries and markers, cape
        /// markers, the slot marker and the equipped flag are all removed, and then equipment state
        /// is refreshed.
        /// </summary>
        private static void ClearCustomOwnershipAfterTransfer(Player player, ItemData item, int sourceSlot)
        {
            if (item == null) return;
            if (ItemUtility.IsUtility(item))
            {
                PlayerSlots state = SlotState.Get(player);
                if (state != null)
                {
                    int utilitySlot = state.FindUtility(item);
                    if (utilitySlot >= 0) state.Utilities[utilitySlot].Clear();
                }
                ItemUtility.ClearUtilitySlot(item);
            }
            if (ItemUtility.IsCape(item)) ItemUtility.ClearCapeSlot(item);
            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
            item.m_equipped = false;
            EquipmentState.Refresh(player);
        }

        /// <summary>
        /// Handles dragging an item out of a reserved slot into a grid of another inventory. A
        /// full-stack drop onto an occupied cell tries a swap first. Otherwise the game's move runs
        /// with the resolved amount. A partial move leaves the source item in its slot, unequipped.
        /// A full move removes all slot ownership and equipment. It returns false when the drop
        /// targets the player's own inventory or the move does not happen.
        /// </summary>
        internal static bool TryHandleEquippedCustomToContainer(
            InventoryGui gui,
            InventoryGrid destinationGrid,
            Player player,
            ItemData item,
            int amount,
            Vector2i destinationPos)
        {
            if (gui == null || destinationGrid == null || player == null || item == null) return false;

            Inventory source = PlayerInventoryAccess.Get(player);
            if (source == null) return false;

            Inventory destination = null;
            try { destination = destinationGrid.GetInventory(); } catch { }
            if (destination == null || ReferenceEquals(destination, source)) return false;
            if (!source.ContainsItem(item)) return false;

            // A split chosen in the dialog replaces the native amount, capped at the stack size.
            // With a stack of 20 and a pending split of 7, only 7 are moved.
            int pendingAmount = ResolvePendingSplitAmount(item, source, amount);
            int requestedAmount = pendingAmount > 0 ? Mathf.Min(pendingAmount, item.m_stack) : item.m_stack;
            // A swap only makes sense when the whole stack is dragged; partial drags never
            // displace the occupant.
            if (requestedAmount >= item.m_stack &&
                TrySwapCustomSlotItemWithOccupiedInventoryCell(player, item, destination, destinationPos))
            {
                ClearCompletedContainerDrag(gui, source, item);
                ClearPendingSplit(item);
                return true;
            }

            bool moved = false;
            try { moved = destination.MoveItemToThis(source, item, requestedAmount, destinationPos.x, destinationPos.y); }
            catch { return false; }

            if (!moved) return false;

            // After a partial move the source stack stays in its slot but is unequipped. The part
            // placed in the container is read back at the target cell, and any slot marker copied
            // onto it is removed.
            if (source.ContainsItem(item) && item.m_stack > 0)
            {
                item.m_equipped = false;
                ItemData movedPart = destination.GetItemAt(destinationPos.x, destinationPos.y);
                if (movedPart != null && movedPart != item) { EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(movedPart); movedPart.m_customData.Remove("com.brinolix.equipmentslots.released"); }
                ClearPendingSplit(item);
                EquipmentState.Refresh(player);
                LanmelinQuickBarUI.RefreshCustomBars(player);
                return true;
            }

            // The item fully left: its utility slot or equipment is released the same way as in
            // the utility quick-transfer path, and then its marker and released flag are cleared.
            PlayerSlots state = SlotState.Get(player);
            int utilitySlot = ItemUtility.IsUtility(item) ? state.FindUtility(item) : -1;
            if (ItemUtility.IsUtility(item) && utilitySlot >= 0)
            {
                if (ReferenceEquals(item, ValheimAccess.GetEquipmentItem(player, "m_utilityItem")))
                {
                    try { ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null); } catch { }
                    item.m_equipped = false;
                    state.Utilities[utilitySlot].Equipped = false;
                }
                else
                {
                    try { ExtraUtilityController.Unequip(player, utilitySlot, item, true); } catch { }
                    item.m_equipped = false;
                }
                ItemUtility.ClearUtilitySlot(item);
                state.Utilities[utilitySlot].Clear();
            }
            else if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item))
            {
                try { player.UnequipItem(item, true); } catch { }
                item.m_equipped = false;
            }
            else
            {
                item.m_equipped = false;
            }

            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
            item.m_customData?.Remove("com.brinolix.equipmentslots.released");
            ClearPendingSplit(item);
            EquipmentState.Refresh(player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            return true;
        }

        /// <summary>
        /// Handles dragging an item out of a reserved slot onto a normal cell of the player
        /// inventory. Target rows at or beyond the base height belong to reserved slots and are
        /// rejected. A full-stack drag first tries a swap with the cell's occupant. Partial drags
        /// merge or split into the target. Whole moves relocate the item, pushing a different
        /// occupant to a free cell.
        /// </summary>
        internal static bool TryHandleEquippedCustomToNormalInventory(Player player, ItemData item, Vector2i targetPos, int amount = 0)
        {
            if (player == null || item == null) return false;
            if (targetPos.y < 0 || targetPos.y >= EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player)) return false;

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null) return false;

            // The amount argument is rebound to the pending split if one matches. 0 means the
            // whole stack, and anything left at 0 or below after capping is rejected.
            amount = ResolvePendingSplitAmount(item, playerInventory, amount);
            int requestedAmount = amount > 0 ? Mathf.Min(amount, item.m_stack) : item.m_stack;
            if (requestedAmount <= 0) return false;

            if (requestedAmount >= item.m_stack &&
                TrySwapCustomSlotItemWithOccupiedInventoryCell(player, item, playerInventory, targetPos))
            {
                ClearPendingSplit(item);
                return true;
            }

            // Partial drag: the source stays in its slot. The target cell can merge the amount
            // into a same-item stack with room, take a new cloned stack if it is empty, or
            // otherwise absorb the drop as a no-op that returns true.
            if (requestedAmount < item.m_stack)
            {
                ItemData occupied = playerInventory.GetItemAt(targetPos.x, targetPos.y);
                if (ReferenceEquals(occupied, item)) return false;

                if (occupied != null)
                {
                    // For example, moving 10 onto a same-item stack of 45 out of 50 merges 5,
                    // leaving the source stack 5 smaller.
                    if (ItemUtility.SameItem(occupied, item) && occupied.m_shared != null && occupied.m_shared.m_maxStackSize > occupied.m_stack)
                    {
                        int mergeable = occupied.m_shared.m_maxStackSize - occupied.m_stack;
                        int moveable = Mathf.Min(requestedAmount, mergeable);
                        if (moveable <= 0) return true;

                        occupied.m_stack += moveable;
                        item.m_stack -= moveable;
                        NotifyInventoryChanged(playerInventory);
                        RefreshAfterManualTransfer(player);
                        ClearPendingSplit(item);
                        return true;
                    }

                    return true;
                }

                // The split part is a clone holding the requested amount, with no slot marker or
                // equipped flag, and is appended straight to the inventory's item list.
                ItemData newStack = item.Clone();
                if (newStack == null) return false;

                newStack.m_stack = requestedAmount;
                newStack.m_equipped = false;
                newStack.m_gridPos = targetPos;
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(newStack);
                newStack.m_customData?.Remove("com.brinolix.equipmentslots.released");

                item.m_stack -= requestedAmount;

                List<ItemData> destinationItems = GetInventoryItems(playerInventory);
                destinationItems.Add(newStack);

                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                ClearPendingSplit(item);
                return true;
            }

            // An unequipped item simply relocates. Any different occupant of the target cell is
            // moved to the first free normal cell, and the drag is refused if there is none.
            if (!EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item))
            {
                ItemData occupied = playerInventory.GetItemAt(targetPos.x, targetPos.y);
                if (ReferenceEquals(occupied, item)) return false;

                if (occupied != null)
                {
                    Vector2i spare = FindFreeNormalInventoryCell(player, item, occupied);
                    if (spare.x < 0 || spare.y < 0) return false;
                    occupied.m_gridPos = spare;
                }

                item.m_gridPos = targetPos;
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
                RefreshAfterManualTransfer(player);
                return true;
            }

            // From here the item is equipped and the whole stack moves. It first tries to merge
            // into a same-item stack at the target. If the source becomes empty, it is removed
            // from the inventory list.
            ItemData targetOccupied = playerInventory.GetItemAt(targetPos.x, targetPos.y);
            if (ReferenceEquals(targetOccupied, item)) return false;

            if (targetOccupied != null && ItemUtility.SameItem(targetOccupied, item) && targetOccupied.m_shared != null && targetOccupied.m_shared.m_maxStackSize > targetOccupied.m_stack)
            {
                int requested = requestedAmount > 0 ? Mathf.Min(requestedAmount, item.m_stack) : item.m_stack;
                int mergeable = Mathf.Min(targetOccupied.m_shared.m_maxStackSize - targetOccupied.m_stack, requested);
                if (mergeable > 0)
                {
                    targetOccupied.m_stack += mergeable;
                    item.m_stack -= mergeable;

                    if (item.m_stack <= 0)
                    {
                        GetInventoryItems(playerInventory).Remove(item);
                        EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
                        ClearPendingSplit(item);
                    }

                    NotifyInventoryChanged(playerInventory);
                    RefreshAfterManualTransfer(player);
                    return true;
                }
            }

            // If no merge happened, an occupant is pushed to a free normal cell. Then the equipped
            // item moves and is released: native utility, extra utility, untracked utility or
            // non-utility, each in its own way.
            if (targetOccupied != null)
            {
                Vector2i spare = FindFreeNormalInventoryCell(player, item, targetOccupied);
                if (spare.x < 0 || spare.y < 0) return false;
                targetOccupied.m_gridPos = spare;
            }

            bool isAmmo = QuickSlotState.IsAmmo(item);
            bool isUtility = ItemUtility.IsUtility(item);
            item.m_gridPos = targetPos;
            if (isUtility)
            {
                int utilitySlot = SlotState.Get(player).FindUtility(item);
                if (utilitySlot >= 0)
                {
                    if (ReferenceEquals(item, ValheimAccess.GetEquipmentItem(player, "m_utilityItem")))
                    {
                        try { ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null); } catch { }
                        item.m_equipped = false;
                        SlotState.Get(player).Utilities[utilitySlot].Equipped = false;
                    }
                    else
                    {
                        try { ExtraUtilityController.Unequip(player, utilitySlot, item, true); } catch { }
                    }
                    ItemUtility.ClearUtilitySlot(item);
                    SlotState.Get(player).Utilities[utilitySlot].Clear();
                    item.m_customData?.Remove("com.brinolix.equipmentslots.released");
                    EquipmentState.Refresh(player);
                }
                else
                {
                    item.m_equipped = false;
                    ItemUtility.ClearUtilitySlot(item);
                    item.m_customData?.Remove("com.brinolix.equipmentslots.released");
                }
            }
            else
            {
                // A non-utility equipped item only loses its marker here; no unequip call is made
                // on this path.
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
            }
            RefreshAfterManualTransfer(player);
            // Ammo moving out of its slot changes what the ammo bar shows, so bar index 1 is
            // forcibly redrawn.
            if (isAmmo) LanmelinQuickBarUI.ForceRefreshBar(player, 1);

            return true;
        }

        /// <summary>
        /// Scans the normal inventory rows in row-major order and returns the first empty cell. A
        /// cell holding the moving item also counts as free, because that item is about to leave
        /// it. It returns (-1, -1) when there is no inventory, the grid size is invalid, or no cell
        /// is free.
        /// </summary>
        private static Vector2i FindFreeNormalInventoryCell(Player player, ItemData moving, ItemData excluded)
        {
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null) return new Vector2i(-1, -1);

            int width = EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
            int height = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            if (width <= 0 || height <= 0) return new Vector2i(-1, -1);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ItemData itemAtPos = playerInventory.GetItemAt(x, y);
                    if (itemAtPos == null || itemAtPos == moving) return new Vector2i(x, y);
                }
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Records the item, inventory and slider amount of an active split dialog, so a
        /// custom-slot drop later moves the chosen amount. Stacks of 1, a missing or inactive
        /// dialog, or a missing slider leave the stored split unchanged. Reflection errors are
        /// swallowed.
        /// </summary>
        internal static void CapturePendingSplit(InventoryGui gui)
        {
            if (gui == null) return;
            try
            {
                FieldInfo splitItemField =
                    AccessTools.Field(typeof(InventoryGui), "m_splitItem");

                FieldInfo splitInventoryField =
                    AccessTools.Field(typeof(InventoryGui), "m_splitInventory");

                if (!(splitItemField?.GetValue(gui) is ItemData item) || !(splitInventoryField?.GetValue(gui) is Inventory inventory) || item.m_stack <= 1)
                {
                    return;
                }

                if (gui.m_splitDialog == null ||
                    !gui.m_splitDialog.IsActive)
                {
                    return;
                }

                if (gui.m_splitDialog.m_splitSlider != null)
                {
                    // The slider value is rounded and clamped. With a 20-stack, 7.6 gives 8, 0.2
                    // gives 1 and 25 gives 20.
                    int amount = Mathf.Clamp(
                        Mathf.RoundToInt(gui.m_splitDialog.m_splitSlider.value),
                        1,
                        item.m_stack);

                    PendingSplitItem = item;
                    PendingSplitInventory = inventory;
                    PendingSplitAmount = amount;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the pending split amount only when the same item and inventory are involved and
        /// the amount still fits the current stack. Otherwise it returns nativeAmount. For example,
        /// a split of 8 recorded on a stack since reduced to 5 is ignored.
        /// </summary>
        internal static int ResolvePendingSplitAmount(ItemData item, Inventory inventory, int nativeAmount)
        {
            if (item == null || inventory == null) return nativeAmount;
            if (!ReferenceEquals(PendingSplitItem, item) || !ReferenceEquals(PendingSplitInventory, inventory)) return nativeAmount;
            if (PendingSplitAmount > 0 && PendingSplitAmount <= item.m_stack) return PendingSplitAmount;
            return nativeAmount;
        }

        /// <summary>
        /// With no argument it always clears the pending split. With an item it clears only when
        /// that item is the pending one, so finishing an unrelated move keeps another item's split.
        /// </summary>
        internal static void ClearPendingSplit(ItemData item = null)
        {
            if (item == null || ReferenceEquals(PendingSplitItem, item))
            {
                PendingSplitItem = null;
                PendingSplitInventory = null;
                PendingSplitAmount = 0;
            }
        }
        /// <summary>
        /// One-shot check: returns true and forgets the item if it was placed by a direct container
        /// drop, and false otherwise or for null.
        /// </summary>
        internal static bool ConsumeDirectTransferred(ItemData item)
        {
            if (item == null) return false;
            return DirectTransferredItems.Remove(item);
        }

        /// <summary>
        /// Private list field of Inventory holding its items. It is read once through reflection
        /// and is null if the field cannot be found.
        /// </summary>
        private static readonly FieldInfo InventoryItemsField =
            AccessTools.Field(typeof(Inventory), "m_inventory");

        /// <summary>
        /// Items placed into reserved slots by TryHandleContainerDirectDrop.
        /// ConsumeDirectTransferred removes an entry when it is read.
        /// </summary>
        private static readonly HashSet<ItemData> DirectTransferredItems = new HashSet<ItemData>();
        /// <summary>
        /// Returns the inventory's live item list, not a copy, so adding or removing entries
        /// changes the inventory directly. Callers then have to raise the change notification
        /// themselves.
        /// </summary>
        private static List<ItemData> GetInventoryItems(Inventory inventory)
        {
            if (inventory == null || InventoryItemsField == null) return null;
            return InventoryItemsField.GetValue(inventory) as List<ItemData>;
        }

        /// <summary>
        /// Raises the inventory's change event through reflection, since the list was edited
        /// directly. Methods named Changed are checked in the order reflection returns them, and
        /// the first one taking (bool, bool), (bool) or no parameters is called with false
        /// arguments. Errors are swallowed.
        /// </summary>
        private static void NotifyInventoryChanged(Inventory inventory)
        {
            if (inventory == null) return;
            try
            {
                MethodInfo[] methods = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (MethodInfo method in methods)
                {
                    if (method.Name != "Changed") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(bool) && parameters[1].ParameterType == typeof(bool))
                    {
                        method.Invoke(inventory, new object[] { false, false });
                        return;
                    }
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                    {
                        method.Invoke(inventory, new object[] { false });
                        return;
                    }
                    if (parameters.Length == 0)
                    {
                        method.Invoke(inventory, null);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles a drop from a container straight onto a reserved slot. In order it tries: merge
        /// into the slot's stack, place into an empty slot (split or whole), partial swap with the
        /// occupant, swap with an equipped occupant and equip the incoming item, or a plain storage
        /// swap. It returns false for invalid slots, for items that do not fit, or when the lists
        /// do not match the expected ownership.
        /// </summary>
        internal static bool TryHandleContainerDirectDrop(
            Player player,
            Inventory fromInventory,
            ItemData incoming,
            int amount,
            int targetSlot)
        {
            if (player == null || fromInventory == null || incoming == null) return false;

            Inventory playerInventory = PlayerInventoryAccess.Get(player);

            if (playerInventory == null || ReferenceEquals(fromInventory, playerInventory)) return false;
            if (targetSlot < 0 || targetSlot >= 40) return false;
            if (!EquipmentSlotsGridUI.ItemFitsMigratedSlot(incoming, targetSlot)) return false;
            amount = ResolvePendingSplitAmount(incoming, fromInventory, amount);
            int move = amount > 0 ? Mathf.Min(amount, incoming.m_stack) : incoming.m_stack;
            if (move <= 0) return false;

            List<ItemData> source = GetInventoryItems(fromInventory);
            List<ItemData> destination = GetInventoryItems(playerInventory);
            // The incoming item must be in the container's list and not already in the player's;
            // otherwise the drop is left to other handlers.
            if (source == null || destination == null || !source.Contains(incoming) || destination.Contains(incoming))
            {
                return false;
            }

            // When the slot's marked item is the incoming one itself, the slot is treated as
            // empty.
            ItemData currentlyMarked = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, targetSlot);
            if (ReferenceEquals(currentlyMarked, incoming)) currentlyMarked = null;

            // After a successful merge the source entry is removed only if its stack reached zero;
            // otherwise the remainder stays in the container.
            if (currentlyMarked != null &&
                TryMergeIntoExactCustomSlot(player, incoming, currentlyMarked, move))
            {
                if (incoming.m_stack <= 0) source.Remove(incoming);
                NotifyInventoryChanged(fromInventory);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                ClearCompletedContainerDrag(InventoryGui.instance, fromInventory, incoming);
                ClearPendingSplit(incoming);
                return true;
            }

            // Empty slot: the reserved cell must also be free of any unmarked item, or the drop is
            // refused.
            if (currentlyMarked == null)
            {
                Vector2i reservedPos = ReservedPosition(player, targetSlot);
                ItemData occupiedTarget = playerInventory.GetItemAt(reservedPos.x, reservedPos.y);
                if (occupiedTarget != null && !ReferenceEquals(occupiedTarget, incoming)) return false;

                // Partial drop: a clone with the moved amount goes into the slot and the container
                // keeps the rest. For example, dropping 4 of 10 leaves 6 in the container.
                if (move < incoming.m_stack)
                {
                    ItemData newStack = incoming.Clone();
                    newStack.m_stack = move;
                    newStack.m_equipped = false;
                    newStack.m_gridPos = reservedPos;
                    EquipmentSlotsGridUI.ApplySlotMarker(player, newStack, targetSlot);
                    ClearReleasedOwnership(newStack);

                    incoming.m_stack -= move;

                    destination.Add(newStack);

                    // The added item is recorded so that ConsumeDirectTransferred can report this
                    // placement once.
                    DirectTransferredItems.Add(newStack);
                }
                else
                {
                    source.Remove(incoming);

                    incoming.m_gridPos = reservedPos;
                    incoming.m_equipped = false;

                    destination.Add(incoming);

                    EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, targetSlot);

                    ClearReleasedOwnership(incoming);
                    DirectTransferredItems.Add(incoming);
                }

                NotifyInventoryChanged(fromInventory);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                ClearCompletedContainerDrag(InventoryGui.instance, fromInventory, incoming);
                return true;
            }

            // Partial drop on an occupied slot: the occupant goes back to the container and a
            // clone of the amount takes the slot. It returns true even if the swap failed, so the
            // drop counts as handled either way.
            if (move < incoming.m_stack)
            {
                Vector2i reservedPos = ReservedPosition(player, targetSlot);
                if (currentlyMarked != null &&
                    TrySwapPartialContainerDrop(player, fromInventory, incoming, move, currentlyMarked, reservedPos))
                {
                    ItemData moved = playerInventory.GetItemAt(reservedPos.x, reservedPos.y);
                    if (moved != null)
                    {
                        moved.m_gridPos = reservedPos;
                        EquipmentSlotsGridUI.ApplySlotMarker(player, moved, targetSlot);
                        ClearReleasedOwnership(moved);
                    }
                    return true;
                }
                return true;
            }

            // Whole-stack drop onto an equipped occupant: allowed only for equipment, cape and
            // utility slots. The two items trade inventories and positions, the occupant is
            // unequipped, and the incoming item is equipped.
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, currentlyMarked))
            {
                if (!IsEquipmentSlot(targetSlot) && !IsCapeSlot(targetSlot) && !IsUtilitySlot(targetSlot)) return false;
                // The occupant takes the incoming item's former cell in the container.
                Vector2i releasedPos = incoming.m_gridPos;
                source.Remove(incoming);
                destination.Add(incoming);
                destination.Remove(currentlyMarked);
                source.Add(currentlyMarked);

                currentlyMarked.m_gridPos = releasedPos;
                currentlyMarked.m_equipped = false;
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(currentlyMarked);
                currentlyMarked.m_customData?.Remove("com.brinolix.equipmentslots.released");
                incoming.m_gridPos = ReservedPosition(player, targetSlot);
                EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, targetSlot);
                ClearReleasedOwnership(incoming);
                incoming.m_equipped = false;

                if (ItemUtility.IsUtility(currentlyMarked))
                {
                    PlayerSlots state = SlotState.Get(player);
                    int occupiedUtilitySlot = state.FindUtility(currentlyMarked);
                    if (ReferenceEquals(currentlyMarked, ValheimAccess.GetEquipmentItem(player, "m_utilityItem")))
                    {
                        try { ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null); } catch { }
                        if (occupiedUtilitySlot >= 0) state.Utilities[occupiedUtilitySlot].Equipped = false;
                    }
                    else if (occupiedUtilitySlot >= 0)
                    {
                        try { ExtraUtilityController.Unequip(player, occupiedUtilitySlot, currentlyMarked, true); } catch { }
                        state.Utilities[occupiedUtilitySlot].Equipped = false;
                    }
                }
                else
                {
                    try { player.UnequipItem(currentlyMarked, true); } catch { }
                }

                // The equipped flag is set even if the equip call threw.
                try { player.EquipItem(incoming, true); } catch { }
                incoming.m_equipped = true;
                DirectTransferredItems.Add(incoming);

                NotifyInventoryChanged(fromInventory);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                ClearCompletedContainerDrag(InventoryGui.instance, fromInventory, incoming);
                return true;
            }

            // Unequipped occupant: the items trade lists and cells. The incoming item takes the
            // reserved cell with a slot marker, and the occupant goes to the container without
            // one.
            Vector2i replacementPos = ReservedPosition(player, targetSlot);
            Vector2i displacedPos = incoming.m_gridPos;

            source.Remove(incoming);
            destination.Remove(currentlyMarked);

            incoming.m_gridPos = replacementPos;
            incoming.m_equipped = false;
            EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, targetSlot);
            ClearReleasedOwnership(incoming);
            destination.Add(incoming);

            currentlyMarked.m_gridPos = displacedPos;
            currentlyMarked.m_equipped = false;
            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(currentlyMarked);
            currentlyMarked.m_customData?.Remove("com.brinolix.equipmentslots.released");
            source.Add(currentlyMarked);
            DirectTransferredItems.Add(incoming);

            NotifyInventoryChanged(fromInventory);
            NotifyInventoryChanged(playerInventory);
            RefreshAfterManualTransfer(player);
            ClearCompletedContainerDrag(InventoryGui.instance, fromInventory, incoming);
            return true;
        }

        /// <summary>
        /// inventoryWidth and inventoryHeight return the grid size, falling back to at least 1 for
        /// a null inventory, a zero size or a failed call, so scan loops always run.
        /// </summary>
        private static int inventoryWidth(Inventory inventory)
        {
            if (inventory == null) return 1;
            try { return Mathf.Max(1, inventory.GetWidth()); }
            catch { return 1; }
        }

        private static int inventoryHeight(Inventory inventory)
        {
            if (inventory == null) return 1;
            try { return Mathf.Max(1, inventory.GetHeight()); }
            catch { return 1; }
        }

        /// <summary>
        /// Handles a partial move inside a container other than the player's. The amount must be
        /// between 1 and one less than the stack. It merges into a same-item stack at the
        /// destination, or splits a clone onto an empty cell. It returns false for a different,
        /// full or unmergeable occupant.
        /// </summary>
        internal static bool TryHandleContainerInternalPartialMove(
            Inventory inventory,
            ItemData incoming,
            int amount,
            Vector2i destination)
        {
            Player player = Player.m_localPlayer;
            if (inventory == null || incoming == null || player == null) return false;

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (ReferenceEquals(inventory, playerInventory)) return false;
            if (amount <= 0 || amount >= incoming.m_stack) return false;

            List<ItemData> items = GetInventoryItems(inventory);
            if (items == null || !items.Contains(incoming)) return false;
            if (destination.x < 0 || destination.y < 0) return false;

            ItemData occupied = inventory.GetItemAt(destination.x, destination.y);
            // If the cell holds the incoming item itself, that counts as empty, and a clone is
            // split off onto it.
            if (occupied != null && !ReferenceEquals(occupied, incoming))
            {
                if (ItemUtility.SameItem(occupied, incoming) && occupied.m_shared != null && occupied.m_stack < occupied.m_shared.m_maxStackSize)
                {
                    int space = Mathf.Min(occupied.m_shared.m_maxStackSize - occupied.m_stack, amount);
                    if (space <= 0) return true;
                    occupied.m_stack += space;
                    incoming.m_stack -= space;
                    NotifyInventoryChanged(inventory);
                    return true;
                }

                return false;
            }

            ItemData newStack = incoming.Clone();
            if (newStack == null) return false;

            newStack.m_stack = amount;
            newStack.m_equipped = false;
            newStack.m_gridPos = destination;
            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(newStack);
            newStack.m_customData?.Remove("com.brinolix.equipmentslots.released");

            incoming.m_stack -= amount;
            items.Add(newStack);
            NotifyInventoryChanged(inventory);
            return true;
        }

        /// <summary>
        /// Partial drop from a container onto an occupied player cell. A clone with the amount
        /// takes the occupant's place at destinationPos, and the occupant is unequipped if needed
        /// and moved to the first free container cell. It fails when the amount is not a true
        /// partial, the lists do not hold the items, or the container has no free cell.
        /// </summary>
        internal static bool TrySwapPartialContainerDrop(
            Player player,
            Inventory fromInventory,
            ItemData incoming,
            int amount,
            ItemData occupied,
            Vector2i destinationPos)
        {
            if (player == null || fromInventory == null || incoming == null || occupied == null) return false;
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null || ReferenceEquals(fromInventory, playerInventory)) return false;

            List<ItemData> source = GetInventoryItems(fromInventory);
            List<ItemData> destination = GetInventoryItems(playerInventory);
            if (source == null || destination == null || !source.Contains(incoming) || !destination.Contains(occupied))
            {
                return false;
            }

            if (amount <= 0 || amount >= incoming.m_stack) return false;

            Vector2i freeSourcePos = Vector2i.zero;
            bool foundPos = false;
            int width = inventoryWidth(fromInventory);
            int height = inventoryHeight(fromInventory);
            // A row-major scan for the first empty cell; the outer condition stops once a cell is
            // found.
            for (int y = 0; y < height && !foundPos; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (fromInventory.GetItemAt(x, y) == null)
                    {
                        freeSourcePos = new Vector2i(x, y);
                        foundPos = true;
                        break;
                    }
                }
            }

            if (!foundPos) return false;
            // The free cell was found before the clone is made, so a full container returns false
            // before any stack is changed.
            ItemData partialStack = incoming.Clone();
            if (partialStack == null) return false;
            partialStack.m_stack = amount;
            partialStack.m_equipped = false;
            partialStack.m_gridPos = destinationPos;

            incoming.m_stack -= amount;

            // The partial stack is never equipped here, even if the occupant was.
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, occupied))
            {
                try { player.UnequipItem(occupied, true); } catch { }
            }

            destination.Remove(occupied);
            source.Add(occupied);

            occupied.m_gridPos = freeSourcePos;
            occupied.m_equipped = false;
            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(occupied);
            occupied.m_customData?.Remove("com.brinolix.equipmentslots.released");

            destination.Add(partialStack);

            NotifyInventoryChanged(fromInventory);
            NotifyInventoryChanged(playerInventory);
            RefreshAfterManualTransfer(player);
            return true;
        }

        /// <summary>
        /// Merges up to requestedAmount of incoming into target when they are the same item and
        /// target has room. A requestedAmount of 0 means the whole stack. For example, target 45 of
        /// 50 with 10 requested merges 5. Callers remove an emptied incoming stack themselves.
        /// </summary>
        internal static bool TryMergeIntoExactCustomSlot(
            Player player,
            ItemData incoming,
            ItemData target,
            int requestedAmount)
        {
            if (player == null || incoming == null || target == null || ReferenceEquals(incoming, target)) return false;
            if (!ItemUtility.SameItem(target, incoming)) return false;
            if (target.m_shared == null || target.m_shared.m_maxStackSize <= target.m_stack) return false;

            int incomingAmount = requestedAmount > 0 ? Mathf.Min(requestedAmount, incoming.m_stack) : incoming.m_stack;

            int mergeable = Mathf.Min(target.m_shared.m_maxStackSize - target.m_stack, incomingAmount);
            if (mergeable <= 0) return false;

            target.m_stack += mergeable;
            incoming.m_stack -= mergeable;

            return true;
        }

        /// <summary>
        /// Only misc or manual items that stack (max size above 1), match, and have room in the
        /// target can merge.
        /// </summary>
        private static bool CanMergeMiscStacks(ItemData target, ItemData incoming)
        {
            if (target == null || incoming == null || ReferenceEquals(target, incoming)) return false;
            if (!ItemUtility.IsMiscOrManual(target) || !ItemUtility.IsMiscOrManual(incoming)) return false;
            if (!ItemUtility.SameItem(target, incoming)) return false;
            if (target.m_shared == null) return false;
            return target.m_shared.m_maxStackSize > 1 && target.m_stack < target.m_shared.m_maxStackSize;
        }

        /// <summary>
        /// Merges into a misc slot stack, removes the source entry once it is empty, and notifies
        /// both inventories. For example, target 18 of 20 with 5 incoming moves 2 and leaves 3.
        /// </summary>
        internal static bool TryMergeIntoMiscSlot(Player player, ItemData incoming, ItemData target, Inventory sourceInventory, int amount = 0)
        {
            if (player == null || incoming == null || target == null || sourceInventory == null) return false;
            if (!CanMergeMiscStacks(target, incoming)) return false;
            int maxStack = target.m_shared.m_maxStackSize;
            int space = Mathf.Max(0, maxStack - target.m_stack);
            if (space <= 0) return false;

            int incomingAmount = amount > 0 ? Mathf.Min(amount, incoming.m_stack) : incoming.m_stack; // for left click split amount limit
            int moving = Mathf.Min(space, incomingAmount);
            if (moving <= 0) return false;

            target.m_stack += moving;
            incoming.m_stack -= moving;

            if (incoming.m_stack <= 0)
            {
                List<ItemData> source = GetInventoryItems(sourceInventory);
                if (source != null) source.Remove(incoming);
            }

            NotifyInventoryChanged(sourceInventory);
            NotifyInventoryChanged(PlayerInventoryAccess.Get(player));
            RefreshAfterManualTransfer(player);
            return true;
        }

        /// <summary>
        /// Fills quick-slot stacks in slot order. For each slot, the first item whose custom data
        /// under slotKey parses to that slot number is the target. Same-item stacks with room take
        /// as much as fits. It returns whether anything merged and leaves emptied incoming entries
        /// in the list.
        /// </summary>
        internal static bool TryMergeIntoExistingQuickSlotStack(
            List<ItemData> playerItems,
            ItemData incoming,
            string slotKey,
            int slotCount)
        {
            if (playerItems == null ||
                incoming == null ||
                string.IsNullOrEmpty(slotKey) ||
                slotCount <= 0)
            {
                return false;
            }

            bool changed = false;

            // The loop stops early once incoming is empty.
            for (int slot = 0; slot < slotCount && incoming.m_stack > 0; slot++)
            {
                ItemData target = null;

                foreach (ItemData item in playerItems)
                {
                    if (item == null || item.m_customData == null) continue;

                    if (item.m_customData.TryGetValue(slotKey, out string value) &&
                        int.TryParse(value, out int markedSlot) &&
                        markedSlot == slot)
                    {
                        target = item;
                        break;
                    }
                }

                if (target == null || ReferenceEquals(target, incoming)) continue;
                if (!ItemUtility.SameItem(target, incoming)) continue;
                if (target.m_shared == null) continue;

                int space = target.m_shared.m_maxStackSize - target.m_stack;
                if (space <= 0) continue;

                int moving = Mathf.Min(space, incoming.m_stack);
                if (moving <= 0) continue;

                target.m_stack += moving;
                incoming.m_stack -= moving;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Quick transfer of a misc item from a container. It first tops up the existing misc slot
        /// stacks, then places any remainder into the first empty misc slot. It returns true only
        /// if the item was fully placed. If stacks were only topped up, the change is still saved
        /// but it returns false so other handling can continue.
        /// </summary>
        internal static bool TryQuickTransferMisc(
            Player player,
            Inventory fromInventory,
            Inventory playerInventory,
            ItemData incoming)
        {
            if (player == null ||
                fromInventory == null ||
                playerInventory == null ||
                incoming == null)
            {
                return false;
            }

            if (!ItemUtility.IsMiscOrManual(incoming)) return false;

            List<ItemData> source = GetInventoryItems(fromInventory);
            List<ItemData> destination = GetInventoryItems(playerInventory);

            if (source == null ||
                destination == null ||
                !source.Contains(incoming) ||
                destination.Contains(incoming))
            {
                return false;
            }

            bool changed = false;

            ItemData[] miscSlots =
                QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.misc.slot", 5);

            for (int i = 0; i < miscSlots.Length && incoming.m_stack > 0; i++)
            {
                ItemData target = miscSlots[i];

                if (!CanMergeMiscStacks(target, incoming)) continue;

                int space = target.m_shared.m_maxStackSize - target.m_stack;
                int moving = Mathf.Min(space, incoming.m_stack);

                if (moving <= 0) continue;

                target.m_stack += moving;
                incoming.m_stack -= moving;
                changed = true;
            }

            if (incoming.m_stack <= 0)
            {
                source.Remove(incoming);
                NotifyInventoryChanged(fromInventory);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                return true;
            }

            // The misc slots are read again because the merges above may have changed the slot
            // registry.
            miscSlots =
                QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.misc.slot", 5);

            int emptySlot = -1;

            for (int i = 0; i < miscSlots.Length; i++)
            {
                if (miscSlots[i] == null)
                {
                    emptySlot = i;
                    break;
                }
            }

            // Misc slot i sits at reserved index 28 + i, and the remaining stack moves there
            // whole.
            if (emptySlot >= 0)
            {
                int slotIndex = 28 + emptySlot;

                source.Remove(incoming);
                destination.Add(incoming);

                incoming.m_gridPos = ReservedPosition(player, slotIndex);
                incoming.m_equipped = false;

                EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, slotIndex);
                ClearReleasedOwnership(incoming);

                changed = true;

                NotifyInventoryChanged(fromInventory);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                return true;
            }

            if (changed)
            {
                NotifyInventoryChanged(fromInventory);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
            }

            return false;
        }

        /// <summary>
        /// Partial drop from a container onto a normal player cell. It merges into a same-item
        /// stack, swaps with another occupant, or clones the amount onto an empty cell.
        /// </summary>
        internal static bool TryHandlePartialContainerDropToNormalInventory(
            Player player,
            Inventory fromInventory,
            ItemData incoming,
            int amount,
            Vector2i destinationPos)
        {
            if (player == null || fromInventory == null || incoming == null) return false;
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null || ReferenceEquals(fromInventory, playerInventory)) return false;
            if (amount <= 0 || amount >= incoming.m_stack) return false;
            if (destinationPos.x < 0 || destinationPos.y < 0) return false;

            List<ItemData> source = GetInventoryItems(fromInventory);
            List<ItemData> destination = GetInventoryItems(playerInventory);
            if (source == null || destination == null || !source.Contains(incoming) || destination.Contains(incoming)) return false;

            ItemData occupied = playerInventory.GetItemAt(destinationPos.x, destinationPos.y);
            if (occupied != null)
            {
                if (!ReferenceEquals(occupied, incoming) && ItemUtility.SameItem(occupied, incoming) && occupied.m_shared != null && occupied.m_shared.m_maxStackSize > occupied.m_stack)
                {
                    int space = occupied.m_shared.m_maxStackSize - occupied.m_stack;
                    // At least one item always stays in the source. For example, with stack 6,
                    // amount 5 and space 2, it moves 2.
                    int move = Mathf.Min(amount, Mathf.Min(space, incoming.m_stack - 1));
                    occupied.m_stack += move;
                    incoming.m_stack -= move;
                    NotifyInventoryChanged(fromInventory);
                    NotifyInventoryChanged(playerInventory);
                    RefreshAfterManualTransfer(player);
                    return true;
                }
                // A swap failure is ignored, and the drop still counts as handled.
                TrySwapPartialContainerDrop(player, fromInventory, incoming, amount, occupied, destinationPos);
                return true;
            }

            // Since amount is below the stack, keep equals amount here; the stack - 1 cap just
            // ensures the source is never emptied.
            int keep = Mathf.Min(amount, incoming.m_stack - 1);
            if (keep <= 0) return false;

            ItemData splitStack = incoming.Clone();
            if (splitStack == null) return false;
            splitStack.m_stack = keep;
            splitStack.m_equipped = false;
            splitStack.m_gridPos = destinationPos;
            splitStack.m_customData?.Remove("com.brinolix.equipmentslots.released");

            incoming.m_stack -= keep;
            destination.Add(splitStack);
            NotifyInventoryChanged(fromInventory);
            NotifyInventoryChanged(playerInventory);
            RefreshAfterManualTransfer(player);
            return true;
        }

        /// <summary>
        /// Swaps a reserved-slot item with a different item sitting on the destination cell,
        /// provided that item fits the reserved slot. Inside the player inventory it reuses
        /// EquipIncomingIntoOccupiedActive or SwapStorageOnly with the occupant as the incoming
        /// item. Across inventories it trades list entries directly.
        /// </summary>
        internal static bool TrySwapCustomSlotItemWithOccupiedInventoryCell(
            Player player,
            ItemData dragged,
            Inventory destinationInventory,
            Vector2i destinationPos)
        {
            if (player == null || dragged == null || destinationInventory == null) return false;
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null) return false;
            int slotIndex = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, dragged);
            if (slotIndex < 0) return false;

            ItemData occupied = destinationInventory.GetItemAt(destinationPos.x, destinationPos.y);
            if (occupied == null || ReferenceEquals(occupied, dragged)) return false;
            if (!EquipmentSlotsGridUI.ItemFitsMigratedSlot(occupied, slotIndex)) return false;

            if (ItemUtility.SameItem(occupied, dragged)) return false;
            // A swap is handled as an equip change only when the slot is equipment-backed and the
            // dragged item is the one the game actually treats as active there.
            bool nativeEquipped = RequiresRealEquipOnReplace(slotIndex) && ReferenceEquals(GetActualActiveItem(player, slotIndex, dragged), dragged);

            if (ReferenceEquals(destinationInventory, playerInventory))
            {
                if (nativeEquipped) return EquipIncomingIntoOccupiedActive(player, occupied, slotIndex, dragged);
                return SwapStorageOnly(player, occupied, slotIndex, dragged);
            }

            List<ItemData> source = GetInventoryItems(playerInventory);
            List<ItemData> destination = GetInventoryItems(destinationInventory);
            if (source == null || destination == null || !source.Contains(dragged) || !destination.Contains(occupied))
            {
                return false;
            }

            int releasedUtilitySlot = -1;
            // Utility details are read before the lists change, since the lookups depend on the
            // item still being in its slot.
            bool wasEquipped = nativeEquipped && EquipmentSlotsGridUI.IsCurrentlyEquipped(player, dragged);
            bool wasNativeUtility = wasEquipped &&
                ItemUtility.IsUtility(dragged) &&
                ReferenceEquals(dragged, ValheimAccess.GetEquipmentItem(player, "m_utilityItem"));

            if (wasEquipped && ItemUtility.IsUtility(dragged)) releasedUtilitySlot = SlotState.Get(player).FindUtility(dragged);
            source.Remove(dragged);
            destination.Remove(occupied);

            destination.Add(dragged);
            source.Add(occupied);
            dragged.m_gridPos = destinationPos;
            dragged.m_equipped = false;
            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(dragged);
            if (dragged.m_customData != null) dragged.m_customData.Remove("com.brinolix.equipmentslots.released");
            occupied.m_gridPos = ReservedPosition(player, slotIndex);
            occupied.m_equipped = false;
            EquipmentSlotsGridUI.ApplySlotMarker(player, occupied, slotIndex);
            ClearReleasedOwnership(occupied);

            // For an equipped dragged item, the item is unequipped in the same way as elsewhere,
            // slot state is restored, the occupant is equipped, and for armor the flag is
            // confirmed against the native field.
            if (wasEquipped)
            {
                if (ItemUtility.IsUtility(dragged))
                {
                    if (wasNativeUtility)
                    {
                        try { ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null); } catch { }
                        if (releasedUtilitySlot >= 0) SlotState.Get(player).Utilities[releasedUtilitySlot].Equipped = false;
                    }
                    else if (releasedUtilitySlot >= 0)
                    {
                        try { ExtraUtilityController.Unequip(player, releasedUtilitySlot, dragged, true); } catch { }
                        SlotState.Get(player).Utilities[releasedUtilitySlot].Equipped = false;
                    }
                }
                else
                {
                    try { player.UnequipItem(dragged, true); } catch { }
                }

                SlotState.Restore(player);
                try { player.EquipItem(occupied, true); } catch { }
                if (EquipmentSlotsGridUI.GetEquipmentKind(occupied) != EquipmentSlotsGridUI.EquipmentKind.None)
                {
                    EquipmentSlotsGridUI.EquipmentKind equipmentKind = EquipmentSlotsGridUI.GetEquipmentKind(occupied);
                    string itemFieldName = equipmentKind == EquipmentSlotsGridUI.EquipmentKind.Legs ? "m_legItem" :
                        equipmentKind == EquipmentSlotsGridUI.EquipmentKind.Chest ? "m_chestItem" :
                        equipmentKind == EquipmentSlotsGridUI.EquipmentKind.Helmet ? "m_helmetItem" :
                        string.Empty;
                    if (!string.IsNullOrEmpty(itemFieldName) && ReferenceEquals(ValheimAccess.GetEquipmentItem(player, itemFieldName), occupied)) occupied.m_equipped = true;
                }
            }

            NotifyInventoryChanged(destinationInventory);
            NotifyInventoryChanged(playerInventory);
            RefreshAfterManualTransfer(player);
            return true;
        }

        /// <summary>
        /// Handles dropping a player inventory item onto a reserved slot. Partial drops merge into
        /// or split into the slot. Misc slots merge or split. Whole drops merge, fill an empty
        /// slot, equip-swap with an active occupant, or swap storage. It returns false for slots
        /// outside 0-39 or items that do not fit.
        /// </summary>
        internal static bool TryHandleNormalInventoryDrop(Player player, ItemData incoming, int targetSlot, int amount = 0)
        {
            if (player == null || incoming == null) return false;
            if (targetSlot < 0 || targetSlot >= 40) return false;
            if (!EquipmentSlotsGridUI.ItemFitsMigratedSlot(incoming, targetSlot)) return false;

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null) return false;

            int requested = amount > 0 ? Mathf.Min(amount, incoming.m_stack) : incoming.m_stack;
            if (requested > 0 && requested < incoming.m_stack)
            {
                ItemData exactTarget = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, targetSlot);
                if (exactTarget != null && !ReferenceEquals(exactTarget, incoming))
                {
                    if (TryMergeIntoExactCustomSlot(player, incoming, exactTarget, requested))
                    {
                        if (incoming.m_stack <= 0) GetInventoryItems(playerInventory).Remove(incoming);
                        NotifyInventoryChanged(playerInventory);
                        RefreshAfterManualTransfer(player);
                        ClearPendingSplit(incoming);
                        return true;
                    }

                    return true;
                }

                // Empty slot with a partial amount: a clone takes the slot. For equipment-backed
                // slots the clone copies the source's equipped state, and otherwise it starts
                // unequipped.
                if (exactTarget == null)
                {
                    ItemData split = incoming.Clone();
                    if (split == null) return false;
                    split.m_stack = requested;
                    split.m_gridPos = ReservedPosition(player, targetSlot);
                    split.m_customData?.Remove("com.brinolix.equipmentslots.released");
                    bool currentlyEquipped = EquipmentSlotsGridUI.IsCurrentlyEquipped(player, incoming);
                    bool explicitEquipSlot = RequiresRealEquipOnReplace(targetSlot);
                    split.m_equipped = explicitEquipSlot ? currentlyEquipped : false;

                    incoming.m_stack -= requested;
                    EquipmentSlotsGridUI.ApplySlotMarker(player, split, targetSlot);
                    ClearReleasedOwnership(split);
                    GetInventoryItems(playerInventory).Add(split);
                    NotifyInventoryChanged(playerInventory);
                    RefreshAfterManualTransfer(player);
                    ClearPendingSplit(incoming);
                    return true;
                }
            }

            if (IsMiscSlot(targetSlot))
            {
                if (playerInventory == null) return false;

                int incomingAmount = amount > 0 ? Mathf.Min(amount, incoming.m_stack) : incoming.m_stack; // for left click split amount limit
                ItemData target = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, targetSlot);

                if (target != null && CanMergeMiscStacks(target, incoming))
                {
                    TryMergeIntoMiscSlot(player, incoming, target, playerInventory, incomingAmount);
                    return true;
                }

                // A misc slot with no occupant and a partial amount gets a cloned stack. A full
                // amount falls through to the general placement below.
                if (target == null && incomingAmount < incoming.m_stack)
                {
                    ItemData newStack = incoming.Clone();
                    newStack.m_stack = incomingAmount;
                    newStack.m_equipped = false;
                    incoming.m_stack -= incomingAmount;
                    newStack.m_gridPos = ReservedPosition(player, targetSlot);
                    EquipmentSlotsGridUI.ApplySlotMarker(player, newStack, targetSlot);
                    ClearReleasedOwnership(newStack);
                    GetInventoryItems(playerInventory).Add(newStack);
                    NotifyInventoryChanged(playerInventory);
                    RefreshAfterManualTransfer(player);
                    return true;
                }
            }
            ItemData occupied = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, targetSlot);
            if (occupied != null && TryMergeIntoExactCustomSlot(player, incoming, occupied, requested))
            {
                if (incoming.m_stack <= 0) GetInventoryItems(playerInventory).Remove(incoming);
                NotifyInventoryChanged(playerInventory);
                RefreshAfterManualTransfer(player);
                ClearPendingSplit(incoming);
                return true;
            }
            if (occupied != null && IsMiscSlot(targetSlot) && CanMergeMiscStacks(occupied, incoming))
            {
                TryMergeIntoMiscSlot(player, incoming, occupied, PlayerInventoryAccess.Get(player), amount);
                return true;
            }

            // Empty slot, whole stack: the item is re-marked inside a batch, so a single inventory
            // change fires. Equipment-backed slots keep the item's current equipped state.
            if (occupied == null)
            {
                bool wasCurrentlyEquipped = EquipmentSlotsGridUI.IsCurrentlyEquipped(player, incoming);
                using (BatchChange batch = new BatchChange(PlayerInventoryAccess.Get(player)))
                {
                    incoming.m_gridPos = ReservedPosition(player, targetSlot);
                    EquipmentSlotsGridUI.ApplySlotMarker(player, incoming, targetSlot);
                    ClearReleasedOwnership(incoming);
                    if (RequiresRealEquipOnReplace(targetSlot)) incoming.m_equipped = wasCurrentlyEquipped;
                    batch.Changed = true;
                }
                RefreshAfterManualTransfer(player);
                return true;
            }
            // An occupant the game really treats as active is replaced through the equip path; an
            // equipped utility occupant is too, even if GetActualActiveItem did not match it.
            if (ReferenceEquals(GetActualActiveItem(player, targetSlot, occupied), occupied) && RequiresRealEquipOnReplace(targetSlot))
            {
                return EquipIncomingIntoOccupiedActive(player, incoming, targetSlot, occupied);
            }
            if (IsUtilitySlot(targetSlot) && EquipmentSlotsGridUI.IsCurrentlyEquipped(player, occupied))
            {
                return EquipIncomingIntoOccupiedActive(player, incoming, targetSlot, occupied);
            }
            return SwapStorageOnly(player, incoming, targetSlot, occupied);
        }
        /// <summary>
        /// GetInventoryItemsForQuickTransfer and NotifyInventoryChangedForQuickTransfer expose the
        /// reflective list access and change notification to other code.
        /// </summary>
        internal static List<ItemData> GetInventoryItemsForQuickTransfer(Inventory inventory)
        {
            return GetInventoryItems(inventory);
        }

        internal static void NotifyInventoryChangedForQuickTransfer(Inventory inventory)
        {
            NotifyInventoryChanged(inventory);
        }

        /// <summary>
        /// Places an item just moved in by a quick transfer into a fitting reserved slot. Armor
        /// goes to the first free matching equipment slot and utilities to the first empty utility
        /// slot. Capes, ammo, drinks, food and misc go to their own handlers. Items carrying the
        /// released marker are left alone.
        /// </summary>
        internal static void AdoptQuickTransfer(Player player, ItemData item)
        {
            if (player == null || item == null) return;

            if (!CustomSlotQuickTransferGuardPatch.IsQuickTransfer(item)) return;
            if (item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released")) return;

            if (EquipmentSlotsGridUI.GetEquipmentKind(item) != EquipmentSlotsGridUI.EquipmentKind.None)
            {
                for (int slot = 0; slot < 6; slot++)
                {
                    if (EquipmentSlotsGridUI.EquipmentSlotMatches(item, slot) &&
                        EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, slot) == null)
                    {
                        item.m_gridPos = ReservedPosition(player, slot);
                        EquipmentSlotsGridUI.ApplySlotMarker(player, item, slot);
                        item.m_equipped = false;
                        return;
                    }
                }

                return;
            }

            if (ItemUtility.IsUtility(item))
            {
                PlayerSlots state = SlotState.Get(player);
                // A free utility slot i captures the item at reserved index 6 + i. When all
                // utility slots are full, the item stays where it landed.
                int utilitySlot = state.FindEmptyUtility();
                if (utilitySlot >= 0)
                {
                    state.Utilities[utilitySlot].Capture(item);
                    ItemUtility.SetUtilitySlot(item, utilitySlot);
                    item.m_gridPos = ReservedPosition(player, 6 + utilitySlot);
                    item.m_equipped = false;
                }
                return;
            }

            if (ItemUtility.IsCape(item))
            {
                EquipmentSlotsGridUI.AdoptPickedUpCape(player, item);
                return;
            }

            if (QuickSlotState.IsAmmo(item))
            {
                QuickSlotState.GetAmmo(player);
                return;
            }

            if (item.m_shared != null && item.m_shared.m_isDrink)
            {
                QuickSlotState.GetMead(player);
                return;
            }

            // Food is any non-drink item that restores health, stamina or eitr. Drinks were
            // handled just above, so the drink check only keeps the two branches apart.
            if (item.m_shared != null &&
                !item.m_shared.m_isDrink &&
                (item.m_shared.m_food > 0f ||
                 item.m_shared.m_foodStamina > 0f ||
                 item.m_shared.m_foodEitr > 0f))
            {
                QuickSlotState.GetFood(player);
                return;
            }

            if (ItemUtility.IsMiscOrManual(item))
            {
                QuickSlotState.GetMisc(player);
                return;
            }

            // Items matching no category only get the special slot markers re-checked.
            EquipmentSlotsGridUI.EnsureSpecialMarkers(player);
        }
    }
}
