/*
 * Harmony patches that steer the local player's inventory clicks, drags, gamepad input and
 * container quick transfers around a block of custom slot indices 0 to 39 on the player grid. A
 * left-down prefix stores the clicked item and slot in static pending fields and blocks vanilla
 * for custom slots. The OnSelectedItem prefix then tries partial drags, container drops,
 * custom-slot drops and in-panel moves in order. Whatever it leaves goes to vanilla with a
 * MoveState that its postfix finishes. Two MoveItemToThis prefixes send container-to-player moves
 * into custom slots, and an Update postfix processes pending split and refresh work every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyviLio
{
    /// <summary>
    /// Priority 1600 is above Harmony's default, so this prefix runs ahead of the default-priority
    /// OnLeftDown prefix below. It swallows player-grid clicks made while either overlay panel is
    /// under the mouse, so a click on a panel never reaches the inventory underneath.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    [HarmonyPriority(1600)]
    internal static class LanmelinOverlayMouseBlockPatch
    {
        private static bool Prefix(InventoryGrid __instance)
        {
            // Only the player's own grid is filtered; container grids and a missing GUI fall
            // through to vanilla.
            if (InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid)
            {
                return true;
            }

            if (LanmelinAppearanceUI.IsMouseOverPanel() || LanmelinRecycleUI.IsMouseOverPanel())
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    internal static class EquipmentSlotsMouseLeftDownPatch
    {
        /// <summary>
        /// Source item and slot of the last click on a filled custom slot. Every handled path in
        /// the OnSelectedItem patch resets them to null and -1, together with PendingTargetItem.
        /// </summary>
        internal static ItemDrop.ItemData PendingSourceItem;
        internal static ItemDrop.ItemData PendingTargetItem;
        /// <summary>
        /// Set for any clicked player item, custom slot or not. It is overwritten on each such
        /// click and is not touched by the reset paths in this file.
        /// </summary>
        internal static ItemDrop.ItemData LastClickedPlayerItem;
        internal static int PendingSourceSlot = -1;

        private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Clicks on container grids, clicks with no handler and clicks made without a local
            // player or GUI are left to vanilla untouched.
            if (gui == null || player == null || __instance != gui.m_playerGrid || clickHandler == null)
            {
                return true;
            }

            // InventoryElement is looked up by name through reflection on every click. If the
            // type, the component or its Position property cannot be found, the click goes to
            // vanilla.
            Type elementType = AccessTools.TypeByName("InventoryElement");
            if (elementType == null)
            {
                return true;
            }

            Component element = clickHandler.GetComponent(elementType);
            if (element == null)
            {
                // The handler may sit on a child object of the element, so the parent chain is
                // searched as a fallback.
                element = clickHandler.GetComponentInParent(elementType);
            }
            if (element == null)
            {
                return true;
            }

            PropertyInfo positionProperty = elementType.GetProperty("Position", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (positionProperty == null)
            {
                return true;
            }

            object positionBoxed = positionProperty.GetValue(element, null);
            Vector2i slotPosition;
            // Position must unbox as a Vector2i; any other value gives up and lets vanilla take
            // the click.
            if (positionBoxed is Vector2i)
            {
                slotPosition = (Vector2i)positionBoxed;
            }
            else
            {
                return true;
            }

            // A negative index means the cell is an ordinary inventory cell, not a custom slot.
            int clickedSlotIndex = EquipmentSlotsGridUI.SlotIndexFromPosition(player, slotPosition);
            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory != null)
            {
                ItemDrop.ItemData clickedItem = inventory.GetItemAt(slotPosition.x, slotPosition.y);
                if (clickedItem != null)
                {
                    LastClickedPlayerItem = clickedItem;
                    // Only an item in a custom slot becomes the pending source. An empty custom
                    // slot leaves earlier pending values as they were.
                    if (clickedSlotIndex >= 0 && clickedSlotIndex < 40)
                    {
                        PendingSourceItem = clickedItem;
                        PendingSourceSlot = clickedSlotIndex;
                    }
                }
            }

            // Clicks on custom slots return false, so vanilla never starts its own drag from them.
            // Ordinary cells, and indices of 40 or more, proceed normally.
            if (clickedSlotIndex < 0 || clickedSlotIndex >= 40)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Captures pending split dialog info and processes pending live refreshes every frame.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class EquipmentSlotsSplitDialogCapturePatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // Runs on every InventoryGui update, whether or not a split dialog is open. The
            // pending split is captured before the live utility refresh is processed.
            CustomSlotTransferRules.CapturePendingSplit(__instance);
            LanmelinOtherUtilityVisuals.ProcessPendingLiveRefresh(Player.m_localPlayer);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class EquipmentSlotsMouseSlotMovePatch
    {
        /// <summary>
        /// Both reflection handles are resolved once, when the type is first used. A null result
        /// disables the paths that need them instead of throwing.
        /// </summary>
        private static readonly MethodInfo SetupDragItemMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        /// <summary>
        /// True while the native drag holds an equipped utility of a custom utility slot: the drag's
        /// UnequipItem call is then part of the move, not an explicit unequip.
        /// </summary>
        internal static bool ShouldPreserveEquippedUtilityDrag(Humanoid humanoid, ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the local player counts, and only while the drag field can be read.
            if (humanoid == null || item == null || gui == null || humanoid != Player.m_localPlayer || DragItemField == null)
            {
                return false;
            }

            // The item must be equipped and have a custom utility slot index of 0 or more. It must
            // also be the very instance held in the GUI's private drag field, compared by
            // reference, so another stack of the same item yields false.
            return item.m_equipped && ItemUtility.GetUtilitySlot(item) >= 0 && ReferenceEquals(DragItemField.GetValue(gui), item);
        }

        /// <summary>
        /// Clears native drag state when we handle quick transfer or wheel capture without running vanilla OnSelectedItem.
        /// </summary>
        private static void ClearNativeDrag(InventoryGui gui)
        {
            // Calling SetupDragItem with a null item, a null inventory and an amount of 1 empties
            // the GUI's drag state. Reflection failures are swallowed, so a move that was already
            // handled still completes.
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
        /// Handles a normal visible player inventory item to bounded player inventory slot partial drop.
        /// </summary>
        private static bool TryHandleNormalPlayerPartialDrag(
            InventoryGui gui,
            Player player,
            InventoryGrid grid,
            ItemDrop.ItemData targetItem,
            Vector2i targetPos,
            ItemDrop.ItemData dragItem,
            Inventory dragInventory,
            int dragAmount)
        {
            if (gui == null || player == null || grid == null || dragItem == null)
            {
                return false;
            }

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null || dragInventory != playerInventory)
            {
                return false;
            }

            // Only true partial drags qualify. With a stack of 20, amounts 1 to 19 pass, while 0
            // or 20 are returned to the caller and go on to vanilla.
            if (dragAmount <= 0 || dragAmount >= dragItem.m_stack)
            {
                return false;
            }

            // The target must lie inside the inventory width and below the base height; rows at or
            // past the base height are refused here.
            if (targetPos.x < 0 || targetPos.y < 0 ||
                targetPos.x >= EquipmentSlotsGridUI.GetInventoryWidthForPatch(player) ||
                targetPos.y >= EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player))
            {
                return false;
            }

            ItemDrop.ItemData target = targetItem;
            // Dropping onto the dragged stack's own instance is treated as no target, and the cell
            // is then resolved from the grid position.
            if (target == dragItem)
            {
                target = null;
            }

            if (target == null)
            {
                try
                {
                    // A lookup failure counts as an empty cell.
                    target = playerInventory.GetItemAt(targetPos.x, targetPos.y);
                }
                catch
                {
                    target = null;
                }
            }

            // A different kind of item in the target cell is not swapped here; returning false
            // leaves the drop to the caller and vanilla.
            if (target != null && !ItemUtility.SameItem(target, dragItem))
            {
                return false;
            }

            int moveAmount = Mathf.Min(dragAmount, dragItem.m_stack);
            if (moveAmount <= 0)
            {
                return false;
            }

            // Merge path: the move is capped by the room left in the target stack. Example:
            // dragging 5 from a stack of 20 onto a stack of 48 with a maximum of 50 moves 2,
            // leaving 50 and 18.
            if (target != null)
            {
                // A target without shared data, or one already full, refuses the merge.
                if (target.m_shared == null || target.m_shared.m_maxStackSize <= target.m_stack)
                {
                    return false;
                }

                int targetCapacity = target.m_shared.m_maxStackSize - target.m_stack;
                moveAmount = Mathf.Min(moveAmount, targetCapacity);
                if (moveAmount <= 0)
                {
                    return false;
                }

                target.m_stack += moveAmount;
            }
            else
            {
                // Split path into an empty cell: a clone carrying the moved amount, unequipped,
                // placed at the target cell, with the released marker removed.
                ItemDrop.ItemData clone = dragItem.Clone();
                if (clone == null)
                {
                    return false;
                }

                clone.m_stack = moveAmount;
                clone.m_equipped = false;
                clone.m_gridPos = targetPos;
                if (clone.m_customData != null)
                {
                    clone.m_customData.Remove("com.brinolix.equipmentslots.released");
                }

                // The clone is appended straight to the item list without any placement checks.
                // The cell is therefore checked again just before, so two items never share one
                // position. For 5 taken from 20, the clone holds 5 and the source keeps 15.
                System.Collections.Generic.List<ItemDrop.ItemData> allItems = playerInventory.GetAllItems();
                if (allItems == null)
                {
                    return false;
                }

                try
                {
                    if (playerInventory.GetItemAt(targetPos.x, targetPos.y) != null)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }

                allItems.Add(clone);
            }

            // The source loses exactly what the target or the clone gained.
            dragItem.m_stack -= moveAmount;
            if (dragItem.m_stack <= 0)
            {
                try
                {
                    // The source is removed only if it drops to zero or below; removal errors are
                    // ignored.
                    playerInventory.RemoveItem(dragItem);
                }
                catch
                {
                }
            }

            try
            {
                // The change notification is found by name through reflection. The first overload
                // named Changed that takes two bools, one bool or no arguments is invoked with
                // false values. Other overloads are skipped, and any failure is ignored.
                System.Reflection.MethodInfo[] methods = typeof(Inventory).GetMethods(
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                for (int index = 0; index < methods.Length; index++)
                {
                    if (methods[index].Name != "Changed")
                    {
                        continue;
                    }

                    System.Reflection.ParameterInfo[] pars = methods[index].GetParameters();
                    if (pars.Length == 2 && pars[0].ParameterType == typeof(bool) && pars[1].ParameterType == typeof(bool))
                    {
                        methods[index].Invoke(playerInventory, new object[] { false, false });
                        break;
                    }
                    if (pars.Length == 1 && pars[0].ParameterType == typeof(bool))
                    {
                        methods[index].Invoke(playerInventory, new object[] { false });
                        break;
                    }
                    if (pars.Length == 0)
                    {
                        methods[index].Invoke(playerInventory, null);
                        break;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Clears the drag the same way ClearNativeDrag does, but looks the method up
                // again.
                MethodInfo setup = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
                if (setup != null)
                {
                    setup.Invoke(gui, new object[] { null, null, 1 });
                }
            }
            catch
            {
            }

            // Pending split data for the dragged item and the left-down pending fields are reset.
            // Returning true tells the caller to skip vanilla.
            CustomSlotTransferRules.ClearPendingSplit(dragItem);
            EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
            EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
            EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
            return true;
        }

        /// <summary>
        /// Harmony injects the GUI's private drag item, drag inventory and drag amount through the
        /// triple-underscore parameters. The cases below are tried in order, and the first one that
        /// handles the selection returns false to skip vanilla.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, int ___m_dragAmount, ref MoveState __state)
        {
            // Set first, because Harmony runs the postfix even when this prefix skips vanilla. A
            // null state makes the postfix return at once.
            __state = null;
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || grid == null)
            {
                return true;
            }

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            // Read once and reused by the gamepad branches below.
            bool gamepadActive = ZInput.IsGamepadActive();

            // Left-CTRL equip/unequip moves normal inventory items only.
            if (mod == InventoryGrid.Modifier.Move && item != null && grid == __instance.m_playerGrid)
            {
                // The slot the item is marked for comes first. An unmarked item falls back to the
                // clicked position, and a mapping failure counts as no slot.
                int markedForCtrl = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item);
                if (markedForCtrl < 0)
                {
                    try
                    {
                        markedForCtrl = EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos);
                    }
                    catch
                    {
                        markedForCtrl = -1;
                    }
                }

                if (markedForCtrl >= 0 && CustomSlotTransferRules.TryHandleCustomSlotQuickTransfer(__instance, player, item))
                {
                    ClearNativeDrag(__instance);
                    EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                    EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                    EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                    return false;
                }

                // A Ctrl-click on a custom slot item is consumed even when the quick transfer
                // declines, so vanilla never moves such an item with the Move modifier.
                if (markedForCtrl >= 0)
                {
                    return false;
                }
            }

            // Gamepad split on a normal inventory item stays with vanilla.
            if (gamepadActive && mod == InventoryGrid.Modifier.Split && grid == __instance.m_playerGrid && item != null)
            {
                // If both checks are negative, this is an ordinary item in an ordinary cell, and
                // vanilla's gamepad split is kept.
                int splitSlot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos);
                int splitMarked = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item);
                if (splitSlot < 0 && splitMarked < 0)
                {
                    return true;
                }
            }

            // Gamepad split on a custom slot opens the split dialog.
            if (gamepadActive && mod == InventoryGrid.Modifier.Split && grid == __instance.m_playerGrid &&
                item != null && EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos) >= 0)
            {
                // The exact item-and-inventory overload of ShowSplitDialog is looked up each time.
                // If the lookup or the call fails, control falls through to the checks that
                // follow.
                MethodInfo showSplit = AccessTools.Method(
                    typeof(InventoryGui),
                    "ShowSplitDialog",
                    new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory) });
                if (showSplit != null && playerInventory != null)
                {
                    try
                    {
                        showSplit.Invoke(__instance, new object[] { item, playerInventory });
                        return false;
                    }
                    catch
                    {
                    }
                }
            }

            // A gamepad plain select, with nothing held, on a marked item in a custom slot picks
            // up the whole stack through SetupDragItem. Vanilla is skipped whether or not that
            // reflective call succeeds.
            if (gamepadActive && mod != InventoryGrid.Modifier.Move && mod != InventoryGrid.Modifier.Split &&
                grid == __instance.m_playerGrid &&
                item != null &&
                EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos) >= 0 &&
                ___m_dragItem == null && ___m_dragInventory == null &&
                EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item) >= 0 &&
                playerInventory != null)
            {
                if (SetupDragItemMethod != null)
                {
                    try
                    {
                        SetupDragItemMethod.Invoke(__instance, new object[] { item, playerInventory, item.m_stack });
                    }
                    catch
                    {
                    }
                }

                return false;
            }

            ItemDrop.ItemData dragItem = ___m_dragItem;
            Inventory dragInventory = ___m_dragInventory;
            int dragAmount = ___m_dragAmount;
            // For the player grid, the target slot is resolved from the clicked position, then
            // from the hovered element, then on gamepad from the grid's selected cell. Other grids
            // always give -1.
            int targetSlot = grid == __instance.m_playerGrid ? EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos) : -1;
            if (targetSlot < 0 && grid == __instance.m_playerGrid)
            {
                try
                {
                    targetSlot = EquipmentSlotsGridUI.SlotIndexFromHoveredElement(player, grid);
                }
                catch
                {
                }
            }

            if (gamepadActive && grid == __instance.m_playerGrid && targetSlot < 0)
            {
                Vector2i selected = InventoryFieldAccess.GetSelected(__instance.m_playerGrid);
                int selectedSlot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, selected);
                if (selectedSlot >= 0)
                {
                    targetSlot = selectedSlot;
                }
            }

            // With nothing being dragged this is a pickup, which vanilla handles.
            if (dragItem == null)
            {
                return true;
            }

            // The source slot comes from the dragged item's own slot marker, not from the cell
            // where the drag began.
            int sourceSlot = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, dragItem);

            // Partial drag within the normal player inventory.
            if (grid == __instance.m_playerGrid &&
                sourceSlot < 0 &&
                targetSlot < 0 &&
                dragInventory == playerInventory &&
                dragItem != null &&
                dragAmount > 0 &&
                dragAmount < dragItem.m_stack &&
                TryHandleNormalPlayerPartialDrag(__instance, player, grid, item, pos, dragItem, dragInventory, dragAmount))
            {
                // A partial drag between two ordinary player cells ends here if
                // TryHandleNormalPlayerPartialDrag completes it; a refusal falls through to the
                // next check.
                return false;
            }

            // Ordinary-to-ordinary moves within the player grid that were not handled above go to
            // vanilla, including full-stack drags and drags with no source inventory.
            if (grid == __instance.m_playerGrid && sourceSlot < 0 && targetSlot < 0 && (dragInventory == null || dragInventory == playerInventory))
            {
                return true;
            }

            // Partial drop from a container onto a normal player inventory slot.
            if (grid == __instance.m_playerGrid &&
                sourceSlot < 0 &&
                targetSlot < 0 &&
                dragInventory != null &&
                dragInventory != playerInventory &&
                dragItem != null &&
                dragAmount > 0 &&
                dragAmount < dragItem.m_stack &&
                pos.x >= 0 && pos.y >= 0 &&
                pos.x < EquipmentSlotsGridUI.GetInventoryWidthForPatch(player) &&
                pos.y < EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player) &&
                CustomSlotTransferRules.TryHandlePartialContainerDropToNormalInventory(
                    player,
                    dragInventory,
                    dragItem,
                    dragAmount,
                    pos))
            {
                // A partial container drop onto an ordinary player cell within the width and base
                // height is done by the transfer rules. Like every handled path, it then clears
                // the drag and resets the pending fields.
                ClearNativeDrag(__instance);
                EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                return false;
            }

            // Custom slot item dragged into a container.
            if (sourceSlot >= 0 && grid != __instance.m_playerGrid && dragInventory == playerInventory &&
                CustomSlotTransferRules.TryHandleEquippedCustomToContainer(__instance, grid, player, dragItem, dragAmount, pos))
            {
                // A custom slot item dropped onto a container grid is moved by the transfer rules.
                // If they refuse, the later checks and possibly vanilla still see the drop.
                ClearNativeDrag(__instance);
                EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                return false;
            }

            // Custom slot item dragged onto a normal inventory slot.
            if (grid == __instance.m_playerGrid && sourceSlot >= 0 && targetSlot < 0 && pos.y >= 0 &&
                pos.y < EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player) &&
                CustomSlotTransferRules.TryHandleEquippedCustomToNormalInventory(player, dragItem, pos, dragAmount))
            {
                // A custom slot item dropped on an ordinary player cell with y below the base
                // height is passed to the transfer rules with the held amount.
                ClearNativeDrag(__instance);
                EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                return false;
            }

            // Drop onto a custom slot from the normal inventory or from a container.
            if (sourceSlot < 0 && targetSlot >= 0 && targetSlot < 40)
            {
                // Every drop onto a custom slot from outside the slots stops here with vanilla
                // skipped. From a container, only an item that fits the slot is transferred; a
                // non-fitting drop is just cancelled.
                Inventory ownInventory = PlayerInventoryAccess.Get(player);
                if (dragInventory != null && dragInventory != ownInventory)
                {
                    if (EquipmentSlotsGridUI.ItemFitsMigratedSlot(dragItem, targetSlot))
                    {
                        CustomSlotTransferRules.TryHandleContainerDirectDrop(player, dragInventory, dragItem, dragAmount, targetSlot);
                        ClearNativeDrag(__instance);
                        EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                        EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                        EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                        return false;
                    }

                    ClearNativeDrag(__instance);
                    EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                    EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                    EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                    return false;
                }

                // From the player's own inventory, a fitting item is placed by the transfer rules.
                // A non-fitting item stays where it was once the drag is cleared.
                if (EquipmentSlotsGridUI.ItemFitsMigratedSlot(dragItem, targetSlot))
                {
                    CustomSlotTransferRules.TryHandleNormalInventoryDrop(player, dragItem, targetSlot, dragAmount);
                }

                ClearNativeDrag(__instance);
                EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                return false;
            }

            // Swaps/moves inside the same owned panel are handled before vanilla.
            if (targetSlot >= 0)
            {
                // A move between two slots that map to the same non-negative panel index is
                // reassigned directly. Other combinations continue on with state recorded.
                int sourcePanel = EquipmentSlotsGridUI.GetCustomPanelIndexForSlot(sourceSlot);
                int targetPanel = EquipmentSlotsGridUI.GetCustomPanelIndexForSlot(targetSlot);
                if (sourcePanel >= 0 && sourcePanel == targetPanel)
                {
                    EquipmentSlotsGridUI.AssignCustomSlotFromMouse(player, dragItem, targetSlot, dragAmount);
                    ClearNativeDrag(__instance);
                    EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
                    EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                    EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
                    return false;
                }
            }

            // Everything that reaches this point runs through vanilla. The state carries the item
            // and target slot to the postfix, and RegularInventory flags drops on an ordinary row
            // below the base height.
            __state = new MoveState
            {
                Item = dragItem,
                TargetSlot = targetSlot,
                RegularInventory = targetSlot < 0 && pos.y < EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player)
            };

            // Drops into the regular inventory lose their custom slot marker.
            if (__state.RegularInventory)
            {
                // The marker is cleared before vanilla moves the item, so it arrives as a plain
                // inventory item.
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(dragItem);
            }

            return true;
        }

        private static void Postfix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, MoveState __state)
        {
            // Only selections that reached the end of the prefix carry state, so only those are
            // finished and reset here.
            if (__state == null || __state.Item == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Swap branch: the dragged item is bound to the target slot. Any different previous
            // occupant goes back to the recorded source position, unequipped and unmarked. Slot
            // positions are then laid out again and the grid and quick bars are refreshed.
            if (__state.EquipmentSwap)
            {
                ItemDrop.ItemData sourceItem = __state.Item;
                ItemDrop.ItemData occupied = __state.OccupiedEquipment;

                if (sourceItem != null)
                {
                    EquipmentSlotsGridUI.SetOwnerAndEquipmentSlot(sourceItem, __state.TargetSlot);

                    if (sourceItem.m_customData != null)
                    {
                        sourceItem.m_customData.Remove("com.brinolix.equipmentslots.released");
                    }
                }

                if (occupied != null && occupied != sourceItem)
                {
                    occupied.m_equipped = false;
                    occupied.m_gridPos = __state.SourcePosition;

                    if (occupied.m_customData != null)
                    {
                        EquipmentSlotsGridUI.ClearEquipmentSlotMarker(occupied);
                        occupied.m_customData.Remove("com.brinolix.equipmentslots.released");
                    }
                }

                EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
                EquipmentSlotsGridUI.RefreshSlotElements(__instance, player);
                LanmelinQuickBarUI.RefreshCustomBars(player);
            }
            else if (__state.TargetSlot >= 0)
            {
                // Vanilla has already moved the item. If it is still in the player inventory, it
                // is assigned to the target slot, with 0 passed as the amount.
                Inventory inventory = PlayerInventoryAccess.Get(player);
                if (inventory != null && inventory.ContainsItem(__state.Item))
                {
                    EquipmentSlotsGridUI.AssignCustomSlotFromMouse(
                        player,
                        __state.Item,
                        __state.TargetSlot,
                        0);
                }
            }

            EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
            EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
            EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
        }

        /// <summary>
        /// Per-call hand-off from Prefix to Postfix through Harmony's __state; a new instance is
        /// made for each selection that reaches vanilla.
        /// </summary>
        private sealed class MoveState
        {
            internal ItemDrop.ItemData Item;
            internal int TargetSlot;
            internal bool RegularInventory;
            internal ItemDrop.ItemData OccupiedEquipment;
            internal Vector2i SourcePosition;
            internal bool EquipmentSwap;
        }
    }

    /// <summary>
    /// Routes direct drops from another inventory onto a custom slot of the local player's inventory.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    [HarmonyPriority(1000)]
    internal static class EquipmentSlotsContainerMoveItemToThisPatch
    {
        // Priority 1000 runs this ahead of default-priority prefixes on the five-argument
        // MoveItemToThis. Only moves into the local player's inventory from another inventory, at
        // coordinates that map to a custom slot, are taken. On success __result is true and
        // vanilla is skipped; otherwise vanilla places the item at x, y.
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null || fromInventory == null) return true;

            Inventory me = PlayerInventoryAccess.Get(player);
            if (me == null || __instance != me || fromInventory == me) return true;

            int slot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, new Vector2i(x, y));
            if (slot < 0) return true;

            if (CustomSlotTransferRules.TryHandleContainerDirectDrop(player, fromInventory, item, amount, slot))
            {
                __result = true;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Routes quick transfers from the open container into the matching custom slots of the local player.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    [HarmonyPriority(1200)]
    internal static class EquipmentSlotsContainerQuickTransferFoodMeadPatch
    {
        // Handles the two-argument MoveItemToThis, at priority 1200. It acts only when the source
        // is the open container's inventory and the guard patch marks the item as a quick
        // transfer; every other case returns true to vanilla.
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || fromInventory == null || item == null)
            {
                return true;
            }

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null || __instance != playerInventory || fromInventory == playerInventory)
            {
                return true;
            }

            if (!CustomSlotQuickTransferGuardPatch.IsQuickTransfer(item))
            {
                return true;
            }

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !gui.IsContainerOpen())
            {
                return true;
            }

            // The open container is read from a private field on every call. If its inventory
            // differs from fromInventory, the move goes to vanilla.
            FieldInfo curField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
            Container cur = curField != null ? curField.GetValue(gui) as Container : null;
            if (cur == null)
            {
                return true;
            }

            Inventory containerInv = cur.GetInventory();
            if (containerInv == null || containerInv != fromInventory)
            {
                return true;
            }

            // Categories are tested independently, so one item can match several. For slot search,
            // the branches give precedence to mead or food, then ammo, cape, equipment, special
            // and coin, while misc is checked before all of them.
            bool mead = item.m_shared != null && item.m_shared.m_isDrink;
            bool food = item.m_shared != null && !item.m_shared.m_isDrink &&
                (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
            bool ammo = QuickSlotState.IsAmmo(item);
            bool cape = ItemUtility.IsCape(item);
            bool equipment = EquipmentSlotsGridUI.GetEquipmentKind(item) != EquipmentSlotsGridUI.EquipmentKind.None;
            bool misc = ItemUtility.IsMiscOrManual(item);
            bool special = ItemUtility.IsSpecial(item);
            bool coin = ItemUtility.IsCoin(item);
            if (!mead && !food && !ammo && !cape && !equipment && !misc && !special && !coin)
            {
                return true;
            }


            // Misc items use their own quick transfer.
            if (misc)
            {
                // Misc items use a separate transfer: success skips vanilla, a refusal returns to
                // vanilla.
                return !CustomSlotTransferRules.TryQuickTransferMisc(player, fromInventory, playerInventory, item);
            }

            List<ItemDrop.ItemData> containerItems = CustomSlotTransferRules.GetInventoryItemsForQuickTransfer(fromInventory);
            List<ItemDrop.ItemData> playerItems = CustomSlotTransferRules.GetInventoryItemsForQuickTransfer(playerInventory);
            // The lists from the rules helper are edited directly below. The item must be in the
            // container list and not already in the player list.
            if (containerItems == null || playerItems == null || !containerItems.Contains(item) || playerItems.Contains(item))
            {
                return true;
            }

            // Each stack-based category has a marker key and a slot count: mead 5, food 5, ammo 3,
            // special 6 and coin 1. Capes and equipment get no key and skip merging.
            string customDataKey = null;
            int maxSlots = 0;
            if (mead)
            {
                customDataKey = "com.brinolix.equipmentslots.mead.slot";
                maxSlots = 5;
            }
            else if (food)
            {
                customDataKey = "com.brinolix.equipmentslots.food.slot";
                maxSlots = 5;
            }
            else if (ammo)
            {
                customDataKey = "com.brinolix.equipmentslots.ammo.slot";
                maxSlots = 3;
            }
            else if (special)
            {
                customDataKey = "com.brinolix.equipmentslots.special.slot";
                maxSlots = 6;
            }
            else if (coin)
            {
                customDataKey = "com.brinolix.equipmentslots.coin.slot";
                maxSlots = 1;
            }

            // Existing quick slot stacks of the same kind absorb as much as they can first.
            if (customDataKey != null && CustomSlotTransferRules.TryMergeIntoExistingQuickSlotStack(playerItems, item, customDataKey, maxSlots))
            {
                // If the source was fully drained into the existing stack, we are done.
                if (item.m_stack <= 0)
                {
                    // Fully drained: the empty source is dropped from the container list, both
                    // inventories are notified and the slot UI is refreshed.
                    containerItems.Remove(item);
                    CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(fromInventory);
                    CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(playerInventory);
                    EquipmentSlotsGridUI.RefreshSlotElements(gui, player);
                    LanmelinQuickBarUI.RefreshCustomBars(player);
                    return false;
                }

                // Only part of the stack was merged. The remainder looks for a free slot, and if
                // none is found vanilla receives the reduced stack.
                CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(fromInventory);
                CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(playerInventory);
            }

            ItemDrop.ItemData occupied = null;
            int targetSlot = -1;
            string occupiedKey = null;
            if (mead || food)
            {
                string drinkKey = mead ? "com.brinolix.equipmentslots.mead.slot" : "com.brinolix.equipmentslots.food.slot";
                int drinkMax = mead ? 5 : 5;
                // The lowest index not named in any player item's marker is chosen; unparsable or
                // out-of-range values are ignored. Example: food markers on items at 0 and 2 give
                // slot 1.
                bool[] drinkUsed = new bool[drinkMax];
                foreach (ItemDrop.ItemData slotItem in playerItems)
                {
                    string slotText;
                    int slotIndex;
                    if (slotItem?.m_customData != null && slotItem.m_customData.TryGetValue(drinkKey, out slotText) &&
                        int.TryParse(slotText, out slotIndex) && slotIndex >= 0 && slotIndex < drinkMax)
                    {
                        drinkUsed[slotIndex] = true;
                    }
                }
                for (int index = 0; index < drinkMax; index++)
                {
                    if (!drinkUsed[index]) { targetSlot = index; break; }
                }
                if (targetSlot < 0) return true;
                occupiedKey = drinkKey;
            }
            else if (ammo)
            {
                // Ammo uses the registered slot array, and the first of its three null entries is
                // chosen. A null array or a full set returns to vanilla.
                ItemDrop.ItemData[] ammoSlots = QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.ammo.slot", 3);
                if (ammoSlots == null) return true;
                for (int index = 0; index < ammoSlots.Length; index++)
                {
                    if (ammoSlots[index] == null) { targetSlot = index; break; }
                }
                if (targetSlot < 0) return true;
                occupiedKey = "com.brinolix.equipmentslots.ammo.slot";
            }
            else if (cape)
            {
                // A free cape slot is used first. Failing that, the first of the two cape slots
                // (display 13 and 14) whose marked cape is not currently equipped is reused, and
                // that cape is swapped out below.
                targetSlot = SlotState.Get(player).FindEmptyCape();
                if (targetSlot < 0)
                {
                    for (int index = 0; index < 2; index++)
                    {
                        ItemDrop.ItemData markedCape = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, 13 + index);
                        if (markedCape != null && !EquipmentSlotsGridUI.IsCurrentlyEquipped(player, markedCape))
                        {
                            targetSlot = index;
                            break;
                        }
                    }
                }
                if (targetSlot < 0) return true;
            }
            else if (equipment)
            {
                // The first of the six equipment slots that accepts this item and whose marked
                // item is absent or not equipped is chosen.
                for (int index = 0; index < 6; index++)
                {
                    if (EquipmentSlotsGridUI.EquipmentSlotMatches(item, index))
                    {
                        ItemDrop.ItemData marked = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, index);
                        if (marked == null || !EquipmentSlotsGridUI.IsCurrentlyEquipped(player, marked))
                        {
                            targetSlot = index;
                            break;
                        }
                    }
                }
                if (targetSlot < 0) return true;
            }
            else if (special)
            {
                // Same lowest-free search as for mead and food, over six special slots.
                bool[] specialUsed = new bool[6];
                foreach (ItemDrop.ItemData slotItem in playerItems)
                {
                    string slotText;
                    int slotIndex;
                    if (slotItem?.m_customData != null && slotItem.m_customData.TryGetValue("com.brinolix.equipmentslots.special.slot", out slotText) &&
                        int.TryParse(slotText, out slotIndex) && slotIndex >= 0 && slotIndex < specialUsed.Length)
                    {
                        specialUsed[slotIndex] = true;
                    }
                }
                for (int index = 0; index < specialUsed.Length; index++)
                {
                    if (!specialUsed[index]) { targetSlot = index; break; }
                }
                if (targetSlot < 0) return true;
                occupiedKey = "com.brinolix.equipmentslots.special.slot";
            }
            else if (coin)
            {
                // There is only one coin slot. If any player item already carries the coin marker,
                // the transfer goes to vanilla.
                bool used = false;
                foreach (ItemDrop.ItemData slotItem in playerItems)
                {
                    if (slotItem?.m_customData != null && slotItem.m_customData.ContainsKey("com.brinolix.equipmentslots.coin.slot"))
                    {
                        used = true;
                        break;
                    }
                }
                if (used) return true;

                targetSlot = 0;
                occupiedKey = "com.brinolix.equipmentslots.coin.slot";
            }

            if (equipment)
            {
                // An occupant that no longer fits the chosen slot, or one that is equipped,
                // cancels the custom move in favour of vanilla.
                occupied = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, targetSlot);
                if (occupied != null && !EquipmentSlotsGridUI.EquipmentSlotMatches(occupied, targetSlot))
                {
                    return true;
                }
                if (occupied != null && EquipmentSlotsGridUI.IsCurrentlyEquipped(player, occupied))
                {
                    return true;
                }
            }
            else if (cape)
            {
                occupied = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, 13 + targetSlot);
                if (occupied != null && EquipmentSlotsGridUI.IsCurrentlyEquipped(player, occupied))
                {
                    return true;
                }
            }

            // The item and any occupant trade places through direct list edits. The occupant takes
            // the item's old container position, loses its equipped flag and slot marker, and goes
            // into the container list.
            containerItems.Remove(item);
            playerItems.Add(item);
            if (occupied != null)
            {
                playerItems.Remove(occupied);
                occupied.m_gridPos = item.m_gridPos;
                occupied.m_equipped = false;
                EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(occupied);
                containerItems.Add(occupied);
            }

            if (mead || food || ammo || special || coin)
            {
                // Stack-based categories store the slot index as text under their marker key; the
                // dictionary is created if it is missing.
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[occupiedKey] = targetSlot.ToString();
            }
            else if (cape)
            {
                // Capes are captured into the tracked cape state as unequipped, and their cape
                // slot is set on the item.
                PlayerSlots state = SlotState.Get(player);
                state.Capes[targetSlot].Capture(item);
                state.Capes[targetSlot].Equipped = false;
                ItemUtility.SetCapeSlot(item, targetSlot);
            }
            else if (equipment)
            {
                EquipmentSlotsGridUI.SetOwnerAndEquipmentSlot(item, targetSlot);
            }

            item.m_equipped = false;
            // Display indices form one range from 0 to 39: equipment 0 to 5, capes 13 to 14, food
            // 15 to 19, mead 20 to 24, ammo 25 to 27, special 33 to 38 and coin 39. Example: mead
            // in slot 2 gives 22.
            int displayIndex;
            if (food)
            {
                displayIndex = 15 + targetSlot;
            }
            else if (mead)
            {
                displayIndex = 20 + targetSlot;
            }
            else if (ammo)
            {
                displayIndex = 25 + targetSlot;
            }
            else if (special)
            {
                displayIndex = 33 + targetSlot;
            }
            else if (coin)
            {
                displayIndex = 39;
            }
            else if (cape)
            {
                displayIndex = 13 + targetSlot;
            }
            else
            {
                displayIndex = targetSlot;
            }

            // The item is moved to the reserved grid position for its display index and marked for
            // it, and then the released marker is removed.
            item.m_gridPos = CustomSlotTransferRules.ReservedPosition(player, displayIndex);
            EquipmentSlotsGridUI.ApplySlotMarker(player, item, displayIndex);
            if (item.m_customData != null)
            {
                item.m_customData.Remove("com.brinolix.equipmentslots.released");
            }

            // Both inventories are notified only after all the list edits, and then the slot grid
            // and custom bars are refreshed.
            CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(fromInventory);
            CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(playerInventory);
            EquipmentSlotsGridUI.RefreshSlotElements(gui, player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            // The logged slot number is one-based.
            CyviLioPlugin.Log("Container quick-transfer -> custom slot " + (targetSlot + 1) + ": " + ItemUtility.PrefabName(item));
            return false;
        }
    }
}
