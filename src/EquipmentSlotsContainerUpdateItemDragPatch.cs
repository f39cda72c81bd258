/*
 * Intercepts InventoryGui.UpdateItemDrag when the left button is released, to route drops that
 * involve the extra equipment slots. Whenever this code does not claim a case, the game's own
 * handling runs. Drag state is read from the GUI's private fields by reflection. A drop from the
 * normal inventory onto an extra slot goes to CustomSlotTransferRules. A slot-marked item dropped
 * on a normal cell is tried by those rules first, then by a local fallback that swaps and releases
 * slot state. Drops from any other inventory onto an extra slot use a direct container drop, and
 * every claimed drop ends by clearing the drag.
 */
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    [HarmonyPriority(1200)]
    internal static class EquipmentSlotsContainerUpdateItemDragPatch
    {
        /// <summary>
        /// Returning true lets the original UpdateItemDrag run. Returning false skips it, and this
        /// happens only after the prefix has handled or cancelled the drop.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            // Only the frame in which the left button is released matters; a drag still in
            // progress is left to the game.
            if (__instance == null || !ZInput.GetMouseButtonUp(0))
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return true;
            }

            // If a reflected field was not found, the ?. yields null and the null check below
            // hands control back to the game.
            ItemDrop.ItemData dragItem = DragItemField?.GetValue(__instance) as ItemDrop.ItemData;
            Inventory dragInventory = DragInventoryField?.GetValue(__instance) as Inventory;

            if (dragItem == null || dragInventory == null)
            {
                return true;
            }

            Inventory normalInventory = PlayerInventoryAccess.Get(player);
            if (normalInventory == null)
            {
                return true;
            }

            // Extra slots are hit-tested against the player grid only.
            InventoryGrid targetGrid = __instance.m_playerGrid;
            if (targetGrid == null)
            {
                return true;
            }

            // A negative index means the cursor is not over an extra slot.
            int targetExtendedSlot = EquipmentSlotsGridUI.SlotIndexFromHoveredElement(player, targetGrid);

            // Dragging from the normal player inventory.
            // If the target is an extended slot, let the transfer rules handle the drop.
            if (ReferenceEquals(dragInventory, normalInventory))
            {
                if (targetExtendedSlot >= 0)
                {
                    if (CustomSlotTransferRules.TryHandleNormalInventoryDrop(
                            player,
                            dragItem,
                            targetExtendedSlot))
                    {
                        // The pending mouse-down values are reset so a finished drop leaves no
                        // source item or slot for EquipmentSlotsMouseLeftDownPatch to act on.
                        ClearDrag(__instance);
                        EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                        EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                        EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                        return false;
                    }

                    // A refused drop onto an extra slot falls back to the game's handling rather
                    // than being cancelled.
                    return true;
                }

                // If this item currently occupies an extended slot, allow dragging it
                // back from its current slot into a cell of the normal inventory grid.
                if (EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, dragItem) >= 0)
                {
                    Vector2i hoveredPos = InventoryFieldAccess.GetSelected(targetGrid);
                    int normalInventoryHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);

                    // Only rows below the base height count as normal inventory; for example, with
                    // a base height of 4, a hovered y of 4 or more skips this branch.
                    if (hoveredPos.y >= 0 && hoveredPos.y < normalInventoryHeight)
                    {
                        bool handled = CustomSlotTransferRules.TryHandleEquippedCustomToNormalInventory(
                            player,
                            dragItem,
                            hoveredPos);

                        if (!handled)
                        {
                            // The local fallback is tried only after the transfer rules decline.
                            handled = TryHandleAnyCustomToNormalInventory(
                                player,
                                dragItem,
                                hoveredPos);
                        }

                        if (handled)
                        {
                            ClearDrag(__instance);
                            EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                            EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                            EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                            return false;
                        }
                    }
                }
            }

            // A normal-inventory drag reaches this point only when no extra slot was hovered, so
            // it returns to the game here. Drags from any other inventory continue only for
            // indexes 0 through 38.
            int slot = EquipmentSlotsGridUI.SlotIndexFromHoveredElement(player, targetGrid);
            if (slot < 0 || slot >= 39)
            {
                return true;
            }

            // An item that does not fit the slot is dropped from the drag and the original is
            // skipped, so nothing moves.
            if (!EquipmentSlotsGridUI.ItemFitsMigratedSlot(dragItem, slot))
            {
                ClearDrag(__instance);
                return false;
            }

            // Amount stays 0 if m_dragAmount is missing or does not hold an int.
            int amount = 0;
            if (DragAmountField != null)
            {
                object amountValue = DragAmountField.GetValue(__instance);
                if (amountValue is int a)
                {
                    amount = a;
                }
            }

            // The result is ignored: the drag is cleared and the original skipped whether or not
            // the direct drop succeeded.
            CustomSlotTransferRules.TryHandleContainerDirectDrop(
                player,
                dragInventory,
                dragItem,
                amount,
                slot);

            ClearDrag(__instance);
            return false;
        }

        /// <summary>
        /// Moves an item that carries an extra-slot marker into a normal inventory cell, then
        /// releases its utility or cape slot state and refreshes equipment. Any occupant of the
        /// target cell is moved to the first free cell. Returns false and changes nothing if the
        /// row is outside the normal rows, the item has no marker, the item already sits at the
        /// target, or no free cell exists for the occupant.
        /// </summary>
        private static bool TryHandleAnyCustomToNormalInventory(
            Player player,
            ItemDrop.ItemData item,
            Vector2i targetPos)
        {
            if (player == null || item == null)
            {
                return false;
            }

            int normalInventoryHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);

            if (targetPos.y < 0 || targetPos.y >= normalInventoryHeight)
            {
                return false;
            }

            if (EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item) < 0)
            {
                return false;
            }

            Inventory normalInventory = PlayerInventoryAccess.Get(player);
            if (normalInventory == null)
            {
                return false;
            }

            ItemDrop.ItemData occupant = normalInventory.GetItemAt(targetPos.x, targetPos.y);

            if (ReferenceEquals(occupant, item))
            {
                return false;
            }

            if (occupant != null)
            {
                Vector2i fallbackFreeCell = FindFreeNormalInventoryCellForAnyCustom(player, item, occupant);

                if (fallbackFreeCell.x < 0 || fallbackFreeCell.y < 0)
                {
                    return false;
                }

                // The occupant is moved by setting its grid position directly; the moving item
                // then takes the target cell below.
                occupant.m_gridPos = fallbackFreeCell;
            }

            // The item's kind is captured before any slot state is released, and isAmmo is used
            // again after the refreshes.
            bool isUtility = ItemUtility.IsUtility(item);
            bool isCape = ItemUtility.IsCape(item);
            bool isAmmo = QuickSlotState.IsAmmo(item);

            item.m_gridPos = targetPos;

            // Release the item from its custom utility or cape slot state.
            if (isUtility)
            {
                PlayerSlots slots = SlotState.Get(player);
                // A negative index means the item is in no tracked utility slot, so the whole
                // release is skipped.
                int oldUtilityIndex = slots.FindUtility(item);

                if (oldUtilityIndex >= 0)
                {
                    // The game's utility field is cleared only when it holds this very item, so a
                    // different equipped utility is kept.
                    if (ValheimAccess.GetEquipmentItem(player, "m_utilityItem") == item)
                    {
                        try
                        {
                            ValheimAccess.SetEquipmentItem(player, "m_utilityItem", null);
                        }
                        catch
                        {
                        }
                    }

                    item.m_equipped = false;

                    // Errors from unequipping are swallowed, so the slot records are still cleared
                    // afterwards.
                    try
                    {
                        ExtraUtilityController.Unequip(player, oldUtilityIndex, item, true);
                    }
                    catch
                    {
                    }

                    ItemUtility.ClearUtilitySlot(item);
                    slots.Utilities[oldUtilityIndex].Clear();
                }
            }
            else if (isCape)
            {
                if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item))
                {
                    try
                    {
                        player.UnequipItem(item, true);
                    }
                    catch
                    {
                    }
                }

                item.m_equipped = false;
                ItemUtility.ClearCapeSlot(item);

                PlayerSlots slots = SlotState.Get(player);
                int capeIndex = slots.FindCape(item);
                if (capeIndex >= 0)
                {
                    slots.Capes[capeIndex].Clear();
                    // If the cleared cape slot was the active one, no cape slot stays active.
                    if (slots.ActiveCape == capeIndex)
                    {
                        slots.ActiveCape = -1;
                    }
                }
            }
            else
            {
                item.m_equipped = false;
            }

            EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
            // The released marker key is removed from custom data; the ?. covers a null
            // m_customData.
            item.m_customData?.Remove("com.brinolix.equipmentslots.released");

            // Equipment state is refreshed only after all slot records are cleared, and before the
            // transfer rules' own refresh.
            EquipmentState.Refresh(player);
            CustomSlotTransferRules.RefreshAfterManualTransfer(player);

            // Only ammo triggers a quick bar redraw, with 1 passed as the bar argument.
            if (isAmmo)
            {
                LanmelinQuickBarUI.ForceRefreshBar(player, 1);
            }

            return true;
        }
        /// <summary>
        /// Scans the normal rows top to bottom and left to right, returning the first cell that is
        /// empty or held by the moving item and never one held by excluded. Returns (-1,-1) when
        /// there is no inventory, a size is not positive, or no cell qualifies. Example: width 8,
        /// height 4, cells (0,0) and (1,0) filled, moving item at (2,0): returns (2,0), so the
        /// occupant takes the moving item's old cell.
        /// </summary>
        private static Vector2i FindFreeNormalInventoryCellForAnyCustom(
            Player player,
            ItemDrop.ItemData moving,
            ItemDrop.ItemData excluded)
        {
            Inventory normalInventory = PlayerInventoryAccess.Get(player);
            if (normalInventory == null)
            {
                return new Vector2i(-1, -1);
            }

            int width = EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
            int height = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);

            if (width <= 0 || height <= 0)
            {
                return new Vector2i(-1, -1);
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ItemDrop.ItemData occupant = normalInventory.GetItemAt(x, y);
                    if (!ReferenceEquals(occupant, excluded) && (occupant == null || ReferenceEquals(occupant, moving)))
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Ends the drag by calling SetupDragItem with no item or inventory and an amount of 1.
        /// Does nothing if that method was not found, and ignores any error it throws.
        /// </summary>
        private static void ClearDrag(InventoryGui gui)
        {
            if (gui == null || SetupDragItemMethod == null)
            {
                return;
            }

            try
            {
                SetupDragItemMethod.Invoke(gui, new object[] { null, null, 1 });
            }
            catch
            {
            }
        }

        /// <summary>
        /// These private InventoryGui members are resolved once by name. Each is null when not
        /// found, which the code above treats as nothing to act on.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DragItemField =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        private static readonly System.Reflection.FieldInfo DragInventoryField =
            AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

        private static readonly System.Reflection.FieldInfo DragAmountField =
            AccessTools.Field(typeof(InventoryGui), "m_dragAmount");

        private static readonly System.Reflection.MethodInfo SetupDragItemMethod =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    }
}
