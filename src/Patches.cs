/*
 * Adds Harmony hooks that route inventory events into the custom equipment and utility slot layer
 * for the local player. Slot indices 0 to 5 are equipment slots and 6 to 11 are utility slots, and
 * EquipmentSlotsGridUI maps them to grid positions below a base height. Drag-and-drop drops, world
 * pickups and AddItem calls are caught first, and the matching CustomSlotTransferRules or
 * EquipmentSlotsGridUI helper either takes over or hands back to the game. Spawn, resize, save and
 * shutdown hooks keep the row count and saved positions in step. Pickup hooks share a pending-item
 * field, and drop hooks share the pending fields on EquipmentSlotsMouseLeftDownPatch, so those
 * calls must pair up in order.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    /// <summary>
    /// Hooks the four-argument InventoryGrid.DropItem overload. The prefix chooses whether a custom
    /// transfer replaces the game's drop. The postfix always runs afterwards, whether or not the
    /// game's drop ran, so it can update slot markers and clear the pending drag state.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "DropItem", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) })]
    internal static class EquipmentSlotsDropItemPatch
    {
        // Carries the prefix's decision to the postfix through Harmony's __state parameter, so the
        // postfix does not have to recompute slot indices after the drop has moved the item.
        private struct VisualRefreshState
        {
            internal bool ShouldRefreshUtility;
        }

        // Returning false skips the game's drop because a custom helper already moved the item.
        // Returning true lets the game handle it. Checks run in order: drops on a grid that is not
        // the player grid, partial-stack splits inside the player grid, drops that resolve to no
        // custom slot, and then drops onto a custom slot from the main inventory or from a
        // container.
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref VisualRefreshState __state)
        {
            // Resets the state first, so every early return below leaves the utility refresh flag
            // false unless the block after this sets it.
            __state = default(VisualRefreshState);

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui != null && player != null && __instance == gui.m_playerGrid && item != null)
            {
                // A utility refresh is needed when either end of the drag touches indices 6 to 11.
                // For example, moving an item marked for slot 8 to a plain cell still refreshes,
                // because the source was a utility slot.
                int markedSlot = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item);
                int targetSlot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos);
                bool sourceUtility = ItemUtility.GetUtilitySlot(item) >= 0 || markedSlot >= 6 && markedSlot < 12;
                bool targetUtility = targetSlot >= 6 && targetSlot < 12;
                __state.ShouldRefreshUtility = sourceUtility || targetUtility;
            }

            // Re-reads the singletons because the block above may have skipped when any of them
            // was null. A missing GUI, player or item always falls back to the game's drop.
            InventoryGui vanillaGui = InventoryGui.instance;
            Player vanillaPlayer = Player.m_localPlayer;
            if (vanillaGui == null || vanillaPlayer == null || item == null)
                return true;

            Inventory vanillaInventory = PlayerInventoryAccess.Get(vanillaPlayer);

            // On a grid that is not the player grid, the only custom case is an item from the main
            // inventory dropped onto an occupied container cell. Every other drop there goes to
            // the game's drop.
            if (__instance != vanillaGui.m_playerGrid)
            {
                if (vanillaInventory != null && fromInventory == vanillaInventory)
                {
                    Inventory? sourceContainer = null;
                    try
                    {
                        // m_inventory is private on InventoryGrid, so it is read by reflection. A
                        // missing field or a failed read leaves sourceContainer null and skips the
                        // swap.
                        System.Reflection.FieldInfo inventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
                        sourceContainer = inventoryField != null ? inventoryField.GetValue(__instance) as Inventory : null;
                    }
                    catch { }

                    if (sourceContainer != null && sourceContainer != vanillaInventory)
                    {
                        // The swap helper is called with the container behind the hovered grid, so
                        // a custom-slot item can trade places with the item already in that
                        // container cell.
                        if (CustomSlotTransferRules.TrySwapCustomSlotItemWithOccupiedInventoryCell(vanillaPlayer, item, sourceContainer, pos))
                            return false;
                    }
                }
                return true;
            }

            try
            {
                System.Reflection.FieldInfo inventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
                Inventory? grid = inventoryField != null ? inventoryField.GetValue(__instance) as Inventory : null;
                // Handles splitting part of a stack inside the player grid. The condition amount <
                // item.m_stack means a whole-stack move never enters this block.
                if (grid != null && fromInventory == grid && item != null && amount > 0 && amount < item.m_stack)
                {
                    ItemDrop.ItemData target = grid.GetItemAt(pos.x, pos.y);
                    // Dropping a partial stack back onto its own cell does nothing and blocks the
                    // game's drop.
                    if (target == item)
                        return false;
                    if (target != null)
                    {
                        // Merges into a matching stack that has room. Example: max 20, target 15,
                        // item 10, amount 4 gives space 5 and transfer = min(4, min(5, 9)) = 4.
                        // The item - 1 cap always leaves at least one in the source.
                        if (ItemUtility.SameItem(target, item) && target.m_shared != null && target.m_shared.m_maxStackSize > target.m_stack)
                        {
                            int space = target.m_shared.m_maxStackSize - target.m_stack;
                            int transfer = Mathf.Min(amount, Mathf.Min(space, item.m_stack - 1));
                            if (transfer > 0)
                            {
                                target.m_stack += transfer;
                                item.m_stack -= transfer;
                                CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(grid);
                                return false;
                            }
                        }
                        // An occupied cell that cannot take the merge (a different item or a full
                        // stack) blocks the drop, so partial splits never swap with another item.
                        return false;
                    }
                    // An empty target cell receives a clone holding the split amount. The clone is
                    // unequipped so the split copy never carries the source's equipped flag.
                    ItemDrop.ItemData split = item.Clone();
                    if (split != null)
                    {
                        split.m_stack = amount;
                        split.m_equipped = false;
                        split.m_gridPos = pos;
                        item.m_stack -= amount;
                        System.Collections.Generic.List<ItemDrop.ItemData>? items = CustomSlotTransferRules.GetInventoryItemsForQuickTransfer(grid);
                        if (items == null)
                            return true;
                        items.Add(split);
                        CustomSlotTransferRules.NotifyInventoryChangedForQuickTransfer(grid);
                        return false;
                    }
                }
            }
            catch { }

            // Resolves the custom slot from the grid position first and, failing that, from the
            // hovered slot element. A result below zero means the drop is not aimed at a custom
            // slot.
            int old = EquipmentSlotsGridUI.SlotIndexFromPosition(vanillaPlayer, pos);
            if (old < 0)
                old = EquipmentSlotsGridUI.SlotIndexFromHoveredElement(vanillaPlayer, __instance);
            if (old < 0)
            {
                Inventory? mainInventory = PlayerInventoryAccess.Get(vanillaPlayer);
                if (mainInventory != null && fromInventory == mainInventory
                    && CustomSlotTransferRules.TrySwapCustomSlotItemWithOccupiedInventoryCell(
                        vanillaPlayer, item, mainInventory, pos))
                    return false;
                // Partial stack from container to normal inventory (or fallback grid drops without hovering a marked slot).
                Inventory? mainInv = PlayerInventoryAccess.Get(vanillaPlayer);
                // Partial-stack drops from a container onto a normal cell are handled by the
                // transfer rules. Only when that helper declines does the game's drop run.
                if (mainInv != null && fromInventory != mainInv
                    && CustomSlotTransferRules.TryHandlePartialContainerDropToNormalInventory(
                        vanillaPlayer, fromInventory, item, amount, pos))
                    return false;
                return true;
            }

            Inventory? sourceInventory = PlayerInventoryAccess.Get(vanillaPlayer);
            if (sourceInventory == null)
                return true;

            // Normal inventory -> equipment/utility custom slot.
            if (fromInventory == sourceInventory)
            {
                // When the custom handler accepts, PendingTargetItem is cleared so the mouse-down
                // patch does not act again on a target this drop already resolved.
                if (CustomSlotTransferRules.TryHandleNormalInventoryDrop(vanillaPlayer, item, old, amount))
                {
                    EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                    return false;
                }
                return true;
            }

            // Container inventory -> equipment/utility custom slot.
            // This allows whole stacks and partial stacks to move directly to an empty custom equipment slot.
            if (CustomSlotTransferRules.TryHandleContainerDirectDrop(
                vanillaPlayer,
                fromInventory,
                item,
                amount,
                old))
            {
                EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
                return false;
            }

            return true;
        }

        // Runs after every DropItem call on the player grid, including calls the prefix skipped.
        // It keeps the slot markers in line with where the item ended up, then clears the pending
        // drag fields shared with EquipmentSlotsMouseLeftDownPatch.
        private static void Postfix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, VisualRefreshState __state)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null ||
                player == null ||
                __instance != gui.m_playerGrid ||
                item == null)
                return;

            // The refresh covers only the quick bar, based on the decision recorded in the prefix
            // before the drop changed any slot state.
            if (__state.ShouldRefreshUtility)
                LanmelinOtherUtilityVisuals.RequestLiveRefresh(player, forceUtilityVisualRefresh: false);

            // Read before the early exit below because both branches after it compare
            // fromInventory with this value.
            Inventory? vanillaInventory = PlayerInventoryAccess.Get(player);

            // Direct container -> custom equipment/utility drops do not use the
            // normal InventoryGrid drag path. Their transfer helpers already
            // removed the source item and added the custom item to the main inventory.
            if (CustomSlotTransferRules.ConsumeDirectTransferred(item))
                return;

            // When the position maps to no custom slot, slot is -1 and the else branch may clear
            // the item's marker.
            int slot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos);
            ItemDrop.ItemData? knownSource = EquipmentSlotsMouseLeftDownPatch.PendingSourceItem;
            if (knownSource != null && knownSource == item)
                item = knownSource;

            if (slot >= 0)
            {
                // If the target is really an extra container slot, but the item
                // already belongs to the main inventory and we're dropping to a
                // higher index, prefer our main-inventory marker logic instead.
                bool targetLooksLikeExtraContainerSlot = pos.x >= 0 && pos.x < EquipmentSlotsGridUI.GetInventoryWidthForPatch(player)
                    && pos.y >= 0 && pos.y < EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
                // An item counts as already in the main inventory when it came from another
                // inventory but the main list now holds it, meaning an earlier step in this drop
                // added it.
                bool itemAlreadyInMainInventory = fromInventory != vanillaInventory && vanillaInventory != null && vanillaInventory.ContainsItem(item);
                // Items that now belong to the main inventory and were dropped below the extra
                // container-like area are passed through the normal-inventory drop rule again, so
                // they get a main-inventory marker.
                if (!targetLooksLikeExtraContainerSlot && itemAlreadyInMainInventory)
                {
                    CustomSlotTransferRules.TryHandleNormalInventoryDrop(player, item, slot, amount);
                }
                else if (fromInventory == vanillaInventory)
                {
                    // The marker is reassigned only when the item had no marker, or when the old
                    // and new slots are on different custom panels. A move within the same panel
                    // keeps its existing marker.
                    int oldForThisDrag = EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, item);
                    int oldPanel = EquipmentSlotsGridUI.GetCustomPanelIndexForSlot(oldForThisDrag);
                    int newPanel = EquipmentSlotsGridUI.GetCustomPanelIndexForSlot(slot);
                    if (oldForThisDrag < 0 || oldPanel < 0 || oldPanel != newPanel)
                        EquipmentSlotsGridUI.AssignCustomSlotFromMouse(player, item, slot, 0);
                }
            }
            else
            {
                // Dropping a main-inventory item onto a regular row (y below the base height)
                // removes any custom-slot marker it carried, so the item goes back to being a
                // plain grid item.
                if (fromInventory == vanillaInventory && pos.y < EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player))
                    EquipmentSlotsGridUI.ClearCustomSlotMarkerForMouse(item);
            }

            // These fields are always reset at the end of the postfix, so a drag's state never
            // carries over into the next drop.
            EquipmentSlotsMouseLeftDownPatch.PendingSourceItem = null;
            EquipmentSlotsMouseLeftDownPatch.PendingTargetItem = null;
            EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot = -1;
        }
    }

    /// <summary>
    /// Wraps the player grid's UpdateGui. The inventory is brought to the expected shape before the
    /// game draws it, and the custom slot elements are redrawn afterwards. Grids that are not the
    /// player grid are ignored.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class EquipmentSlotsInventoryGridUpdateGuiPatch
    {
        /// <summary>
        /// Runs before the game's layout pass, so the game reads the inventory height and positions
        /// the custom slot rows need.
        /// </summary>
        private static void Prefix(InventoryGrid __instance)
        {
            if (InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid)
                return;

            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            EquipmentSlotsGridUI.PrepareInventoryForVanillaUpdate(player);
        }

        /// <summary>
        /// Runs after the game has rebuilt its elements, so the custom slot visuals are applied on
        /// top and are not overwritten.
        /// </summary>
        private static void Postfix(InventoryGrid __instance)
        {
            if (InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid)
                return;

            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            EquipmentSlotsGridUI.RefreshSlotElements(InventoryGui.instance, player);
        }
    }

    /// <summary>
    /// When the config option is on, raises the local player's maximum carry weight to a fixed
    /// large value.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    internal static class EquipmentSlotsCarryWeightPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // A config entry that is missing or off leaves the game's result unchanged.
            if (CyviLioPlugin.InfiniteCarryWeight == null || !CyviLioPlugin.InfiniteCarryWeight.Value)
                return;

            // Only the local player is affected, so other Player instances keep their normal
            // limit.
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            __result = 999999f;
        }
    }

    /// <summary>
    /// Prepares the inventory as soon as a Player object wakes, before any later hook reads its
    /// rows.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class EquipmentSlotsPlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
                return;
            EquipmentSlotsGridUI.PrepareInventoryForVanillaUpdate(__instance);
        }
    }

    /// <summary>
    /// After spawning, strips the death-return markers from kept items. Items that were not marked
    /// as equipped are unequipped, unless they are utility or equipment items, which the custom
    /// slots manage themselves.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class EquipmentSlotsDeathKeepCleanupPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
                return;

            Inventory? inventory = PlayerInventoryAccess.Get(__instance);
            if (inventory == null)
                return;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Only items that carry the keep key are processed. All other items are left
                // untouched.
                if (item == null || item.m_customData == null || !item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn.keep"))
                    continue;

                if (!item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn.equipped"))
                {
                    // The equipped flag is cleared only when the item is neither a utility nor a
                    // custom-slot equipment kind. Those two kinds keep their flag because their
                    // slot state owns it.
                    if (!ItemUtility.IsUtility(item) && EquipmentSlotsGridUI.GetEquipmentKind(item) == EquipmentSlotsGridUI.EquipmentKind.None)
                        item.m_equipped = false;
                }

                // All three death-return keys are removed, so the next spawn never processes the
                // same item again.
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.keep");
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.equipped");
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn");
            }
        }
    }

    /// <summary>
    /// Wraps Player.SetInventorySize for the local player. The prefix records the row count the
    /// game asked for, and the postfix forces the mod's base height again.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class EquipmentSlotsPlayerSetInventorySizePatch
    {
        /// <summary>
        /// Captured before the game applies the new size, while the requested row count is still
        /// the argument.
        /// </summary>
        private static void Prefix(Player __instance, int rows)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            EquipmentSlotsGridUI.CaptureVanillaRows(__instance, rows);
        }

        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            // Skipped while a player load is in progress, so the load's own row handling is not
            // disturbed by a height change partway through.
            if (EquipmentSlotsPlayerLoadState.IsLoading)
                return;

            // Resets the base height to 9 after every resize, then reshapes the inventory to
            // match.
            EquipmentSlotsGridUI.SetBaseHeight(__instance, 9);
            EquipmentSlotsGridUI.PrepareInventoryForVanillaUpdate(__instance);
        }
    }

    /// <summary>
    /// A second OnSpawned hook for the local player, which runs row recovery around the game's
    /// spawn logic.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class EquipmentSlotsVanillaRowsSpawnPatch
    {
        /// <summary>
        /// Runs before the game's spawn logic so the row recovery can be prepared while the
        /// inventory is still in its loaded state.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            EquipmentSlotsGridUI.PrepareVanillaRowsRecoveryBeforeSpawn(__instance);
        }

        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            // Order matters here: rows are synchronized and restored first, then the base height
            // is fixed and the inventory reshaped. Drop protection ends last, so DropInvalidItems
            // stays suppressed until the layout is final.
            EquipmentSlotsGridUI.SynchronizeVanillaRowsAfterSpawn(__instance);
            EquipmentSlotsGridUI.RestoreVanillaRowsOnceIfRequested(__instance);

            EquipmentSlotsGridUI.SetBaseHeight(__instance, 9);
            EquipmentSlotsGridUI.PrepareInventoryForVanillaUpdate(__instance);
            EquipmentSlotsPlayerLoadState.EndDropProtection();
        }
    }

    /// <summary>
    /// Hooks the positional AddItem overload on the local player's inventory and grows its height
    /// before the game checks bounds, so items added at saved positions in custom-slot rows are not
    /// rejected or moved.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class EquipmentSlotsInventoryAddItemLoadPatch
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item, ref int x, ref int y)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || PlayerInventoryAccess.Get(player) != __instance || item == null)
                return;

            // Skips resizing if the inventory has no m_height field, because the height accessors
            // below depend on it.
            if (AccessTools.Field(typeof(Inventory), "m_height") == null)
                return;

            // Keep the inventory tall enough for the custom slot rows so saved
            // utility/equipment positions are not clamped while items are added.
            int panelHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player) + 5;
            // Raises the height to at least the base height plus 5 rows of custom panel.
            if (InventoryFieldAccess.GetHeight(__instance) < panelHeight)
                InventoryFieldAccess.SetHeight(__instance, panelHeight);
            // Covers positions beyond that panel. For example, y = 14 with a height of 14 grows
            // the height to 15, so row 14 becomes valid.
            if (y >= InventoryFieldAccess.GetHeight(__instance))
                InventoryFieldAccess.SetHeight(__instance, y + 1);
        }
    }

    /// <summary>
    /// Holds the item that the current world pickup is adding, so AddItem prefixes can tell a world
    /// pickup apart from other additions. Begin is called before the pickup and Clear after it.
    /// </summary>
    internal static class WorldPickupUtilityState
    {
        /// <summary>
        /// Per-thread, so a pickup running on one thread never sees another thread's pending item.
        /// </summary>
        [ThreadStatic]
        private static ItemDrop.ItemData? PendingItem;

        /// <summary>
        /// Takes the first available source in order: the explicit item data, then the ItemDrop's
        /// data, then an ItemDrop component on the game object.
        /// </summary>
        internal static void Begin(Humanoid humanoid, GameObject? go, ItemDrop? drop, ItemDrop.ItemData? item)
        {
            // Cleared first, so a non-local humanoid or a call with no usable argument leaves
            // nothing pending.
            PendingItem = null;

            if (humanoid == null || humanoid != Player.m_localPlayer)
                return;

            if (item != null)
            {
                PendingItem = item;
                return;
            }

            if (drop != null && drop.m_itemData != null)
            {
                PendingItem = drop.m_itemData;
                return;
            }

            if (go != null)
            {
                ItemDrop? goDrop = go.GetComponent<ItemDrop>();
                if (goDrop != null && goDrop.m_itemData != null)
                    PendingItem = goDrop.m_itemData;
            }
        }

        internal static ItemDrop.ItemData? GetPending()
        {
            return PendingItem;
        }

        internal static bool IsPending(ItemDrop.ItemData? item)
        {
            return item != null && PendingItem == item;
        }

        internal static void Clear()
        {
            PendingItem = null;
        }
    }

    [HarmonyPatch]
    internal static class HumanoidPickupWorldUtilityPatch
    {
        /// <summary>
        /// Targets every Humanoid method named Pickup, public or not, so all overloads share one
        /// prefix and one postfix.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return typeof(Humanoid)
                .GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Where(m => m.Name == "Pickup");
        }

        /// <summary>
        /// Argument types differ between overloads, so each argument is matched by runtime type
        /// rather than by position. If two arguments share a type, the later one wins.
        /// </summary>
        private static void Prefix(Humanoid __instance, object[] __args)
        {
            GameObject? go = null;
            ItemDrop? drop = null;
            ItemDrop.ItemData? item = null;

            if (__args != null)
            {
                for (int i = 0; i < __args.Length; i++)
                {
                    object? arg = __args[i];

                    if (arg is GameObject g)
                        go = g;
                    else if (arg is ItemDrop d)
                        drop = d;
                    else if (arg is ItemDrop.ItemData data)
                        item = data;
                }
            }

            WorldPickupUtilityState.Begin(__instance, go, drop, item);
        }

        /// <summary>
        /// After the pickup, an item that reached the inventory without a custom slot is adopted:
        /// equipment kinds first, then utility items. Items that already have a slot are left as
        /// they are.
        /// </summary>
        private static void Postfix()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData? pending = WorldPickupUtilityState.GetPending();

            try
            {
                Inventory? inv = PlayerInventoryAccess.Get(player);
                // ContainsItem confirms the pickup actually succeeded. A failed pickup adopts
                // nothing.
                if (player != null && inv != null && pending != null && inv.ContainsItem(pending))
                {
                    if (EquipmentSlotsGridUI.GetEquipmentKind(pending) != EquipmentSlotsGridUI.EquipmentKind.None && EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, pending) < 0)
                        EquipmentSlotsGridUI.AdoptPickedUpEquipment(player, pending);
                    else if (ItemUtility.IsUtility(pending) && ItemUtility.GetUtilitySlot(pending) < 0)
                        EquipmentSlotsGridUI.AdoptPickedUpUtility(player, pending);
                }
            }
            catch
            {
            }
            finally
            {
                // Always cleared, even when adoption throws, so the pending item never leaks into
                // later AddItem calls.
                WorldPickupUtilityState.Clear();
            }
        }
    }

    /// <summary>
    /// Takes over the single-argument AddItem for a utility item arriving from a world pickup. The
    /// item goes straight into a free utility slot instead of a grid cell. If no slot is free, the
    /// game's add runs.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    internal static class EquipmentSlotsWorldPickupUtilityAddItemPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result, System.Collections.Generic.List<ItemDrop.ItemData> ___m_inventory)
        {
            Player player = Player.m_localPlayer;
            // Applies only when the target is the local player's inventory and the item is the one
            // pending from the current pickup.
            if (player == null || __instance == null || item == null || __instance != PlayerInventoryAccess.Get(player) || !WorldPickupUtilityState.IsPending(item) || !ItemUtility.IsUtility(item))
                return true;

            PlayerSlots? slots = SlotState.Get(player);
            if (slots == null)
                return true;

            // Reuses the item's remembered utility slot when that slot is empty, and otherwise
            // takes the first empty one. For example, a remembered slot 2 that is taken falls back
            // to FindEmptyUtility.
            int preferred = ItemUtility.GetUtilitySlot(item);
            int target = -1;
            if (preferred >= 0 && preferred < slots.Utilities.Length && slots.Utilities[preferred].Empty)
                target = preferred;
            else
                target = slots.FindEmptyUtility();

            if (target < 0 || ___m_inventory == null)
                return true;

            // The item is added to the private list directly, which bypasses the game's grid
            // placement. A Contains check avoids adding it twice.
            if (!___m_inventory.Contains(item))
                ___m_inventory.Add(item);

            item.m_equipped = false;
            slots.Utilities[target].Capture(item);
            slots.Utilities[target].Equipped = false;
            ItemUtility.SetUtilitySlot(item, target);
            // Utility slot n sits at custom index 6 + n, and its grid position is derived from
            // that index.
            item.m_gridPos = EquipmentSlotsGridUI.PositionFromSlotIndex(player, 6 + target);
            item.m_customData?.Remove("com.brinolix.equipmentslots.released");

            try
            {
                // Calls the inventory's private Changed method by reflection. If the method is
                // missing or the call throws, the player-level change notification is used
                // instead.
                var changed = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
                if (changed != null)
                    changed.Invoke(__instance, new object[] { false, false });
                else
                    ValheimAccess.InventoryChanged(player);
            }
            catch
            {
                ValheimAccess.InventoryChanged(player);
            }

            LanmelinQuickBarUI.RefreshCustomBars(player);
            // Reports success to the caller while skipping the game's add, because the item is
            // already in the list.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// The equipment counterpart of the utility pickup prefix. Its higher Harmony priority makes it
    /// run before other prefixes on this AddItem overload.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    [HarmonyPriority(Priority.First + 300)]
    internal static class EquipmentSlotsWorldPickupArmorAddItemPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result, System.Collections.Generic.List<ItemDrop.ItemData> ___m_inventory)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || item == null ||
                __instance != PlayerInventoryAccess.Get(player) ||
                !WorldPickupUtilityState.IsPending(item) ||
                EquipmentSlotsGridUI.GetEquipmentKind(item) == EquipmentSlotsGridUI.EquipmentKind.None)
                return true;

            if (___m_inventory == null)
                return true;

            // If the free compatible slot is missing or already marked by another item, any of the
            // six equipment slots that matches and has no marked item is still accepted. Otherwise
            // the game adds the item normally.
            int target = EquipmentSlotsGridUI.FindFreeCompatibleEquipmentSlot(player, item, null);
            if (target < 0 || EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, target) != null)
            {
                bool hasFreeMarkedTarget = false;

                for (int allowed = 0; allowed < 6; allowed++)
                {
                    if (!EquipmentSlotsGridUI.EquipmentSlotMatches(item, allowed))
                        continue;

                    if (EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, allowed) == null)
                    {
                        hasFreeMarkedTarget = true;
                        break;
                    }
                }

                if (!hasFreeMarkedTarget)
                    return true;
            }

            // Adoption must succeed before the item is added to the list. A refusal leaves the
            // game to place it in a grid cell.
            if (!EquipmentSlotsGridUI.AdoptPickedUpEquipment(player, item))
                return true;

            if (!___m_inventory.Contains(item))
                ___m_inventory.Add(item);

            try
            {
                var changed = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
                if (changed != null)
                    changed.Invoke(__instance, new object[] { false, false });
                else
                    ValheimAccess.InventoryChanged(player);
            }
            catch
            {
                ValheimAccess.InventoryChanged(player);
            }

            __result = true;
            return false;
        }
    }

    /// <summary>
    /// After any positional AddItem into the local inventory, attaches a custom-slot marker. Quick
    /// transfers come first, then utility, then equipment, then capes. The first adopter that
    /// succeeds stops the chain.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class EquipmentSlotsPickupMarkerPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || item == null)
                return;
            if (PlayerInventoryAccess.Get(player) != __instance || EquipmentSlotsPlayerLoadState.IsLoading)
                return;

            // Container -> equipment/utility custom slot transfers are adopted
            // by the quick transfer rules instead of the pickup marker logic.
            if (CustomSlotQuickTransferGuardPatch.IsQuickTransfer(item))
            {
                // Quick-transfer items are adopted only by the transfer rules, so the pickup
                // adopters below never claim them as well.
                CustomSlotTransferRules.AdoptQuickTransfer(player, item);
                return;
            }

            if (ItemUtility.IsUtility(item) && EquipmentSlotsGridUI.AdoptPickedUpUtility(player, item))
                return;

            if (EquipmentSlotsGridUI.GetEquipmentKind(item) != EquipmentSlotsGridUI.EquipmentKind.None && EquipmentSlotsGridUI.AdoptPickedUpEquipment(player, item))
                return;

            // Capes are adopted only when the cape quick-transfer guard has not suppressed them.
            if (ItemUtility.IsCape(item) && !CapeQuickTransferGuardPatch.IsSuppressed(item) && EquipmentSlotsGridUI.AdoptPickedUpCape(player, item))
                return;

            // A cape that was not adopted loses its released flag, so it behaves as a fresh item
            // the next time it is checked.
            if (ItemUtility.IsCape(item) && item.m_customData != null)
                item.m_customData.Remove("com.brinolix.equipmentslots.released");
        }
    }

    /// <summary>
    /// Replaces the game's DropInvalidItems for the local player. Instead of dropping items that
    /// fall outside the grid, it reshapes the inventory and reconciles the slot state. Other
    /// humanoids keep the game's behaviour.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    internal static class EquipmentSlotsDropInvalidItemsPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            Player? player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
                return true;

            // During drop protection, which ends in the spawn postfix, the check is skipped
            // entirely.
            if (EquipmentSlotsPlayerLoadState.IsDropInvalidProtected)
                return false;

            // Validate real inventory rows instead of letting vanilla
            // DropInvalidItems remove a saved utility/equipment item.
            EquipmentSlotsGridUI.PrepareInventoryForVanillaUpdate(player);
            EquipmentSlotsGridUI.ReconcileBeforeVanillaRefresh(player);

            // Always skips the game's method for the local player, so saved utility and equipment
            // items in the extra rows are never dropped.
            return false;
        }
    }

    /// <summary>
    /// A flag that is true while Game.Shutdown runs, so other code can tell a shutdown save from a
    /// normal one.
    /// </summary>
    internal static class EquipmentSlotsShutdownSaveState
    {
        private static bool Preparing;

        internal static bool IsPreparing => Preparing;

        internal static void Begin()
        {
            Preparing = true;
        }

        internal static void End()
        {
            Preparing = false;
        }
    }

    /// <summary>
    /// Sets the flag before the shutdown work and clears it afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class EquipmentSlotsGameShutdownPatch
    {
        private static void Prefix()
        {
            EquipmentSlotsShutdownSaveState.Begin();
        }

        private static void Postfix()
        {
            EquipmentSlotsShutdownSaveState.End();
        }
    }

    /// <summary>
    /// Wraps Player.Save. The inventory is put into a layout compatible with the save before
    /// writing, then restored and the row recovery confirmed afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class EquipmentSlotsPlayerSavePatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == null)
                return;

            // Runs before the game serializes the inventory, so the written data uses the
            // compatible layout.
            EquipmentSlotsGridUI.PrepareSaveCompatibility(__instance);
        }

        private static void Postfix(Player __instance)
        {
            if (__instance == null)
                return;

            // Restores the custom layout first, and only then confirms the row recovery, on the
            // state that was actually saved.
            EquipmentSlotsGridUI.RestoreAfterCompatibleSave(__instance);
            EquipmentSlotsGridUI.ConfirmVanillaRowsRecoveryAfterSave(__instance);
        }
    }
}
