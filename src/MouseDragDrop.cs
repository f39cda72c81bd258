/*
 * Hooks the inventory's left-click handling and Unity drop events so clicks and drops on the
 * reserved custom-slot elements reach the custom slot logic. The Harmony prefix handles quick-bar
 * and custom-slot clicks itself and skips the game's handler; when a custom-slot click is passed
 * on to the game, it records the item there as the pending source. The postfix runs drop handling
 * and clears that source, and the finalizer clears it again. Slot lookup tries handler markers
 * first, then element identity, then element bounds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyviLio
{
    /// <summary>
    /// Added to each reserved grid element by RefreshSlotElements and bound to its slot index; only
    /// OnDrop does work, the other drag callbacks are empty.
    /// </summary>
    internal sealed class EquipmentSlotsCustomSlotMouseDragHandler : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler,
        IInitializePotentialDragHandler
    {
        /// <summary>
        /// -1 until Initialize runs.
        /// </summary>
        private int SlotIndex = -1;

        internal void Initialize(int slotIndex)
        {
            SlotIndex = slotIndex;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Forwards a drop onto this element to the custom slot drop handling with the bound slot
        /// index.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            var player = Player.m_localPlayer;
            if ((Object)player == (Object)null || (Object)InventoryGui.instance == (Object)null)
            {
                return;
            }

            EquipmentSlotsMouseLeftDownPatch.HandleDrop(player, InventoryGui.instance, SlotIndex);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }
    }

    /// <summary>
    /// Patches InventoryGui.OnLeftDown(UIInputHandler).
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnLeftDown),
        new System.Type[] { typeof(UIInputHandler) })]
    internal static class EquipmentSlotsMouseLeftDownPatch
    {
        // Item, slot and stack size lifted from a custom slot by the current click;
        // AssignCustomSlotFromMouse reads the item and slot to learn where a moved item came from.
        // All three are reset after every click.
        internal static ItemDrop.ItemData PendingSourceItem;
        internal static int PendingSourceSlot = -1;
        internal static int PendingSourceAmount = -1;

        // Returning false with __result true skips the game's handler; this happens for quick-bar
        // clicks and claimed custom-slot clicks.
        private static bool Prefix(InventoryGui __instance, UIInputHandler ih, ref bool __result)
        {
            var player = Player.m_localPlayer;
            if ((Object)player == (Object)null || (Object)ih == (Object)null || (Object)__instance == (Object)null)
            {
                return true;
            }

            if (LanmelinQuickBarUI.TryHandleQuickBarClick(player, ih))
            {
                __result = true;
                return false;
            }

            var sourceSlotIndex = GetCustomSlotIndex(player, ih);
            if (HandleCustomSlotClick(player, __instance, ih, sourceSlotIndex))
            {
                __result = true;
                return false;
            }

            // Reached for a custom slot only when HandleCustomSlotClick declined it, that is, a
            // container is open and the cursor holds an item from another inventory.
            if (sourceSlotIndex >= 0)
            {
                PendingSourceItem = GetCustomSlotItem(player, __instance, sourceSlotIndex);
                PendingSourceSlot = PendingSourceItem != null ? sourceSlotIndex : -1;
                PendingSourceAmount = PendingSourceItem != null ? PendingSourceItem.m_stack : -1;
            }

            return true;
        }

        // Priority 500 is above Harmony's normal 400, so this postfix runs before normal-priority
        // postfixes.
        [HarmonyPriority(500)]
        private static void Postfix(InventoryGui __instance, UIInputHandler ih)
        {
            var player = Player.m_localPlayer;
            if ((Object)player == (Object)null)
            {
                ClearPendingSource();
                return;
            }

            EquipmentSlotsMouseDragDrop.HandleDrop(player, __instance, ih);
            ClearPendingSource();
        }

        // A Harmony finalizer runs even when the original or another patch throws, so the pending
        // source cannot carry over to the next click.
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            ClearPendingSource();
        }

        internal static void HandleDrop(Player player, InventoryGui gui, int slotIndex)
        {
            EquipmentSlotsMouseDragDrop.HandleDropSlot(player, gui, slotIndex);
        }

        // Claims a click on a custom slot, except when a container is open and the cursor item
        // comes from another inventory, which is left to the game.
        private static bool HandleCustomSlotClick(Player player, InventoryGui gui, UIInputHandler clicked, int slotIndex)
        {
            if (slotIndex < 0)
            {
                return false;
            }

            if (gui.IsContainerOpen() && gui.m_dragItem != null &&
                gui.m_dragInventory != InventoryFieldAccess.GetInventory(player))
            {
                return false;
            }

            EquipmentSlotsMouseDragDrop.HandleDrop(player, gui, clicked);
            return true;
        }

        // Resolves the slot under a clicked element: the drag-source patch's marker and panel
        // lookups first, then the first 40 grid elements by identity, returning that element index
        // as it is, then the active element among those 40 whose overlay-screen bounds contain the
        // clicked element's centre, nearest centre first. A bounds match is converted from element
        // index to grid cell and then through SlotIndexFromPosition.
        private static int GetCustomSlotIndex(Player player, UIInputHandler clicked)
        {
            if ((Object)clicked == (Object)null)
            {
                return -1;
            }

            var markerHandler = EquipmentSlotsCustomSlotMouseDragSourceRaycastPatch.GetSlotIndex(clicked.gameObject);
            if (markerHandler >= 0)
            {
                return markerHandler;
            }

            var result = EquipmentSlotsCustomSlotMouseDragSourceRaycastPatch.GetCustomSlotIndex(clicked.gameObject);
            if (result >= 0)
            {
                return result;
            }

            if ((Object)InventoryGui.instance == (Object)null ||
                (Object)InventoryGui.instance.m_playerGrid == (Object)null)
            {
                return -1;
            }

            var grid = InventoryGui.instance.m_playerGrid;
            var values = HarmonyLib.AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
            if (values == null)
            {
                return -1;
            }

            for (var i = 0; i < values.Count && i < 40; i++)
            {
                if ((Object)(values[i] as Component) == (Object)clicked ||
                    (Object)((values[i] as Component)?.gameObject) == (Object)clicked.gameObject)
                {
                    return i;
                }
            }

            var bestIndex = -1;
            var bestDistance = float.MaxValue;
            // The point tested is the clicked element's own centre; a null RectTransform uses the
            // screen centre.
            var point = GetPointerScreenPosition(clicked.gameObject.GetComponent<RectTransform>());
            for (var i = 0; i < values.Count && i < 40; i++)
            {
                if (!(values[i] is Component element))
                {
                    continue;
                }

                var rect = element.GetComponent<RectTransform>();
                if ((Object)rect == (Object)null || !rect.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                var minX = float.MaxValue;
                var maxX = float.MinValue;
                var minY = float.MaxValue;
                var maxY = float.MinValue;
                foreach (var corner in corners)
                {
                    var screen = LanmelinOverlayGamepad.InventoryWorldToOverlayScreen(corner);
                    var x = screen.x;
                    var y = screen.y;
                    minX = Mathf.Min(minX, x);
                    maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                }

                if (point.x < minX || point.x > maxX || point.y < minY || point.y > maxY)
                {
                    continue;
                }

                var center = GetGamepadScreenPoint(rect);
                var distance = (center - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0)
            {
                return EquipmentSlotsGridUI.SlotIndexFromPosition(player,
                    new Vector2i(bestIndex % Mathf.Max(1, SlotIndexWidth(player)),
                        bestIndex / Mathf.Max(1, SlotIndexWidth(player))));
            }

            return -1;
        }

        // Item for a custom slot: what GetItemMarkedForSlotForMouse finds by marker or on the
        // slot's cell, else whatever lies at the slot's cell.
        private static ItemDrop.ItemData GetCustomSlotItem(Player player, InventoryGui gui, int slotIndex)
        {
            var grid = gui?.m_playerGrid;
            var values = grid ? HarmonyLib.AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList : null;
            var element = values != null && slotIndex < values.Count ? values[slotIndex] as Component : null;
            ItemDrop.ItemData display = null;
            if (display != null && EquipmentSlotsGridUI.ItemFitsMigratedSlot(display, slotIndex))
            {
                return display;
            }

            var fromMarker = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, slotIndex);
            if (fromMarker != null)
            {
                return fromMarker;
            }

            var inventory = InventoryFieldAccess.GetInventory(player);
            if (inventory == null)
            {
                return null;
            }

            var pos = EquipmentSlotsGridUI.PositionFromSlotIndex(player, slotIndex);
            return inventory.GetItemAt(pos.x, pos.y);
        }

        private static Vector2 GetGamepadScreenPoint(RectTransform rect)
        {
            return EquipmentSlotsGridUI.GetGamepadScreenPointForRect(rect);
        }

        private static Vector2 GetPointerScreenPosition(RectTransform rect)
        {
            if ((Object)rect == null)
            {
                return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }

            return EquipmentSlotsCustomSlotMouseDragSourceRaycastPatch.GetGamepadScreenPoint(rect);
        }

        // Inventory width, or 8 without an inventory.
        private static int SlotIndexWidth(Player player)
        {
            var inventory = InventoryFieldAccess.GetInventory(player);
            return inventory != null ? InventoryFieldAccess.GetWidth(inventory) : 8;
        }

        private static void ClearPendingSource()
        {
            PendingSourceItem = null;
            PendingSourceSlot = -1;
            PendingSourceAmount = -1;
        }
    }
}
