/*
 * Keeps the extra armour and utility slots consistent by patching the game's equip, unequip,
 * equipped-check, unequip-all, tombstone, grave-transfer and equipment-update methods. For armour,
 * a prefix on EquipItem records a snapshot: the incoming item, its grid cell, and the worn piece
 * of the same kind with its marked slot. The postfix uses that snapshot to place the item into one
 * of its set's two slots, swap it into the inactive set, or hand it to native handling, and it
 * always clears the snapshot. Utility equips and unequips mostly bypass the game and go through
 * PlayerSlots, ExtraUtilityController and a released marker kept in custom data. On death, worn or
 * slot-mapped items are tagged before the tombstone is built, and the tags are used to detach them
 * from native equipment fields as the inventory moves to the grave.
 */
using System;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace CyviLio
{
    /// <summary>
    /// Prefix/postfix pair around Humanoid.EquipItem for helmet, chest and leg pieces. The static
    /// Pending fields carry data from the prefix to the postfix of one call, so they mean something
    /// only between the two. The postfix resets them in a finally block, which keeps one call's
    /// snapshot from reaching the next.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EquipmentArmorEquipPatch
    {
        /// <summary>
        /// Handle passed to the current EquipItem call. It is compared by reference, so a second,
        /// identical item is never mistaken for it.
        /// </summary>
        private static ItemDrop.ItemData PendingItem;
        /// <summary>
        /// Normal-grid cell the incoming item occupied before equipping. A piece that gets
        /// displaced is sent back to this cell, so the two items effectively trade places.
        /// </summary>
        private static Vector2i PendingSourcePosition;
        /// <summary>
        /// Needed because Vector2i.zero is itself a real cell and cannot mark "no position
        /// recorded".
        /// </summary>
        private static bool PendingSourceValid;
        /// <summary>
        /// Piece of the same kind the game had in its native field before the call ran, read in the
        /// prefix because the original method replaces it.
        /// </summary>
        private static ItemDrop.ItemData PendingPreviousActiveArmor;
        /// <summary>
        /// Slot index marked on that previous piece, or -1 when nothing of that kind was worn.
        /// </summary>
        private static int PendingPreviousActiveArmorSlot = -1;

        /// <summary>
        /// Returns false for null, so callers need no separate null check.
        /// </summary>
        internal static bool IsPending(ItemDrop.ItemData item)
        {
            return item != null && object.ReferenceEquals(PendingItem, item);
        }

        private static void ClearPending()
        {
            PendingItem = null;
            PendingSourcePosition = Vector2i.zero;
            PendingSourceValid = false;
            PendingPreviousActiveArmor = null;
            PendingPreviousActiveArmorSlot = -1;
        }

        /// <summary>
        /// Each armour kind owns two consecutive slot indices, base and base+1: helmets 0–1, chest
        /// 2–3, legs 4–5. The value -1 means the kind is not armour, and every caller stops on it.
        /// </summary>
        private static int BaseForKind(EquipmentSlotsGridUI.EquipmentKind kind)
        {
            switch (kind)
            {
                case EquipmentSlotsGridUI.EquipmentKind.Helmet: return 0;
                case EquipmentSlotsGridUI.EquipmentKind.Chest: return 2;
                case EquipmentSlotsGridUI.EquipmentKind.Legs: return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Reads the game's own equipment field for the kind by field name. Any other kind returns
        /// null.
        /// </summary>
        private static ItemDrop.ItemData GetEquipmentForKind(Player player, EquipmentSlotsGridUI.EquipmentKind kind)
        {
            if (player == null) return null;
            switch (kind)
            {
                case EquipmentSlotsGridUI.EquipmentKind.Helmet: return ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                case EquipmentSlotsGridUI.EquipmentKind.Chest: return ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                case EquipmentSlotsGridUI.EquipmentKind.Legs: return ValheimAccess.GetEquipmentItem(player, "m_legItem");
                default: return null;
            }
        }

        /// <summary>
        /// Rows below the base height are ordinary inventory, and rows at or above it hold the
        /// reserved equipment cells. For example, with a base height of 4, y=3 is normal and y=4 is
        /// not.
        /// </summary>
        private static bool IsNormalInventoryPosition(Player player, Vector2i pos)
        {
            if (player == null) return false;
            int normalRows = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            return pos.y >= 0 && pos.y < normalRows;
        }

        /// <summary>
        /// Scans row by row from the top-left and returns the first empty cell, or the cell already
        /// holding `moving`, so the item counts its own cell as free. It returns (-1,-1) when the
        /// normal grid is full.
        /// </summary>
        private static Vector2i FindFreeNormalCell(Player player, ItemDrop.ItemData moving)
        {
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return new Vector2i(-1, -1);
            int width = EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
            int normalRows = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            for (int y = 0; y < normalRows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ItemDrop.ItemData at = inv.GetItemAt(x, y);
                    if (at == null || object.ReferenceEquals(at, moving)) return new Vector2i(x, y);
                }
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Sends a piece that loses its set slot back to ordinary inventory. It uses the preferred
        /// cell when that cell is in the normal grid and is empty or holds the displaced or
        /// incoming item. Otherwise it takes the first free cell. In every case it strips the
        /// equipped flag, the slot marker and the remember key, and sets the released marker.
        /// </summary>
        private static void MoveDisplacedArmorToNormalInventory(Player player, ItemDrop.ItemData displaced, Vector2i preferred, ItemDrop.ItemData incoming = null)
        {
            if (player == null || displaced == null) return;
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return;

            Vector2i target = new Vector2i(-1, -1);
            if (IsNormalInventoryPosition(player, preferred))
            {
                ItemDrop.ItemData at = inv.GetItemAt(preferred.x, preferred.y);
                // The incoming item counts as free because it is leaving that cell. For example,
                // equipping a helmet from (2,1) puts the replaced helmet at (2,1).
                if (at == null || object.ReferenceEquals(at, displaced) || (incoming != null && object.ReferenceEquals(at, incoming))) target = preferred;
            }
            if (target.x < 0) target = FindFreeNormalCell(player, displaced);
            // When no cell is free, target stays (-1,-1) and the grid position is left as it was,
            // but the equipment state is still cleared below.
            if (target.x >= 0) displaced.m_gridPos = target;

            displaced.m_equipped = false;
            EquipmentSlotsGridUI.ClearEquipmentSlotMarker(displaced);
            // Items that never stored custom data have a null dictionary, so one is created before
            // writing the released marker.
            if (displaced.m_customData == null) displaced.m_customData = new Dictionary<string, string>();
            displaced.m_customData.Remove("com.brinolix.equipmentslots.equipment.remember");
            displaced.m_customData["com.brinolix.equipmentslots.released"] = "1";
        }

        /// <summary>
        /// Handles an equip when both slots of the set are taken. The new piece goes into the
        /// inactive slot, the previously worn piece stays in its own slot, and the inactive slot's
        /// former occupant moves to the incoming item's old cell. Several conditions must hold: a
        /// different piece was worn, it sits in this kind's pair, and the source cell was recorded
        /// and lies in the normal grid. Returning false lets the caller fall back to native
        /// replacement with nothing changed.
        /// </summary>
        private static bool TrySwapInventoryArmorWithInactiveSetSlot(Player player, ItemDrop.ItemData actual, int baseSlot)
        {
            ItemDrop.ItemData previous = PendingPreviousActiveArmor;
            int previousSlot = PendingPreviousActiveArmorSlot;
            if (player == null || actual == null || previous == null || object.ReferenceEquals(previous, actual) ||
                previousSlot < baseSlot || previousSlot >= baseSlot + 2 || !PendingSourceValid ||
                !IsNormalInventoryPosition(player, PendingSourcePosition))
                return false;

            // The actual equipped item, not gamepad focus, selects the target set.
            // Use the other slot exclusively to inform the preserving replacement.
            int inactiveSlot = previousSlot == baseSlot ? baseSlot + 1 : baseSlot;
            // Example: the chest pair is 2–3 and the previous chest is marked for slot 2, so
            // inactiveSlot is 3, and the item marked for slot 3 is the one that leaves.
            ItemDrop.ItemData displaced = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, inactiveSlot);
            // Bails out when there is nothing to displace, or when the occupant is one of the two
            // pieces already being moved, so no item is written to two places.
            if (displaced == null || object.ReferenceEquals(displaced, actual) || object.ReferenceEquals(displaced, previous))
                return false;

            // Mirror the successful manual path exactly: move both pieces between
            // reserved equipment cells without creating a second instance or
            // sending either item through normal inventory.
            previous.m_gridPos = CustomSlotTransferRules.ReservedPosition(player, previousSlot);
            EquipmentSlotsGridUI.SetOwnerAndEquipmentSlot(previous, previousSlot);
            previous.m_customData?.Remove("com.brinolix.equipmentslots.released");
            // The previous piece keeps its slot marker and reserved cell but is unequipped. Its
            // released marker is dropped so it is not treated as inventory overflow.
            previous.m_equipped = false;

            // The displaced piece becomes plain inventory: it gets no marker, no remember key and
            // no released marker.
            displaced.m_gridPos = PendingSourcePosition;
            displaced.m_equipped = false;
            EquipmentSlotsGridUI.ClearEquipmentSlotMarker(displaced);
            if (displaced.m_customData != null)
            {
                displaced.m_customData.Remove("com.brinolix.equipmentslots.equipment.remember");
                displaced.m_customData.Remove("com.brinolix.equipmentslots.released");
            }

            // The new piece takes the inactive slot's reserved cell and is the only one of the
            // three left equipped.
            actual.m_gridPos = CustomSlotTransferRules.ReservedPosition(player, inactiveSlot);
            EquipmentSlotsGridUI.SetOwnerAndEquipmentSlot(actual, inactiveSlot);
            actual.m_customData?.Remove("com.brinolix.equipmentslots.released");
            actual.m_equipped = true;

            // Equipped flags are re-derived from the native fields first, then slot positions are
            // corrected, and only then is the UI refreshed, so the refresh sees the final state.
            SyncEquippedArmorState(player);
            EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
            EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, actual);
            CyviLioPlugin.Log("[ArmorSetSwap] Equipped inventory armor into inactive set slot " + inactiveSlot + "; former active armor remains in slot " + previousSlot + "; displaced spare moved to inventory cell (" + PendingSourcePosition.x + "," + PendingSourcePosition.y + ").");
            return true;
        }

        /// <summary>
        /// Chooses a set slot for armour the game has just equipped. It uses the remembered slot if
        /// that slot is in the pair and empty. Otherwise it takes the first pair slot that matches
        /// the item and is empty. If neither exists, it tries the inactive-set swap and finally
        /// native replacement. For example, a chest remembered for slot 3 with slot 3 empty goes to
        /// 3 even if slot 2 is also empty.
        /// </summary>
        private static void SyncNativeArmorAfterEquip(Player player, ItemDrop.ItemData actual)
        {
            if (player == null || actual == null) return;
            EquipmentSlotsGridUI.EquipmentKind kind = EquipmentSlotsGridUI.GetEquipmentKind(actual);
            int baseSlot = BaseForKind(kind);
            if (baseSlot < 0) return;

            // Normal armor equipment must continue to allow two complete sets,
            // exactly like the custom equipment commands. Honor the remembered
            // slot first, then prefer the inactive/free member of the same set
            // over the slot that conflicts with this exchange. Do not force an
            // incoming Legs piece into the unrelated inactive Helmet set when
            // that set is occupied or forbidden.
            int desired = -1;
            int remembered = EquipmentSlotsGridUI.GetRememberedOrActiveEquipmentSlot(actual);
            if (remembered >= baseSlot && remembered < baseSlot + 2 &&
                (EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, remembered) ?? actual) == actual)
                desired = remembered;
            if (desired < 0)
            {
                // The loop runs upward from the base slot, so when both slots are free and match,
                // the base slot wins.
                for (int candidate = baseSlot; candidate < baseSlot + 2; candidate++)
                {
                    if (!EquipmentSlotsGridUI.EquipmentSlotMatches(actual, candidate)) continue;
                    if ((EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, candidate) ?? actual) == actual)
                    {
                        desired = candidate;
                        break;
                    }
                }
            }

            // Reached when every matching slot of the pair is occupied, or when no slot of the
            // pair matches the item.
            if (desired < 0)
            {
                if (TrySwapInventoryArmorWithInactiveSetSlot(player, actual, baseSlot)) return;

                // If the two set slots are occupied (or a ward/tag prevents a
                // safe marker), let native equipment perform the replacement.
                // Keep only the actual inventory handle equipped.
                EquipmentSlotsGridUI.ClearEquipmentSlotMarker(actual);
                // The released marker records that this piece is worn while it has no set slot,
                // which keeps later code from looking for a slot marker on it.
                if (actual.m_customData == null) actual.m_customData = new Dictionary<string, string>();
                actual.m_customData["com.brinolix.equipmentslots.released"] = "1";
                actual.m_equipped = true;
                SyncEquippedArmorState(player);
                EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
                EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, actual);
                return;
            }

            // Re-reads the chosen slot. Anything found there other than the new piece goes back to
            // ordinary inventory, preferring the cell the new piece came from.
            ItemDrop.ItemData displaced = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, desired);
            if (displaced != null && !object.ReferenceEquals(displaced, actual))
                MoveDisplacedArmorToNormalInventory(player, displaced, PendingSourceValid ? PendingSourcePosition : new Vector2i(-1, -1), actual);

            // The new piece now owns the slot, so the released marker would contradict that and is
            // removed.
            EquipmentSlotsGridUI.SetOwnerAndEquipmentSlot(actual, desired);
            actual.m_customData?.Remove("com.brinolix.equipmentslots.released");
            actual.m_equipped = true;
            SyncEquippedArmorState(player);
            EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
            EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, actual);
        }

        /// <summary>
        /// Treats the native helmet, chest and leg fields as the source of truth. Every inventory
        /// item of those kinds is marked equipped only if it is the same reference as its field.
        /// For example, with helmets in slots 0 and 1 and the native helmet being the slot-1 one,
        /// the slot-0 helmet ends up unequipped. Items of other kinds are not touched.
        /// </summary>
        private static void SyncEquippedArmorState(Player player)
        {
            if (player == null) return;
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return;

            ItemDrop.ItemData helmet = GetEquipmentForKind(player, EquipmentSlotsGridUI.EquipmentKind.Helmet);
            ItemDrop.ItemData chest = GetEquipmentForKind(player, EquipmentSlotsGridUI.EquipmentKind.Chest);
            ItemDrop.ItemData legs = GetEquipmentForKind(player, EquipmentSlotsGridUI.EquipmentKind.Legs);

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null) continue;
                EquipmentSlotsGridUI.EquipmentKind kind = EquipmentSlotsGridUI.GetEquipmentKind(item);
                if (kind == EquipmentSlotsGridUI.EquipmentKind.Helmet) item.m_equipped = object.ReferenceEquals(item, helmet);
                else if (kind == EquipmentSlotsGridUI.EquipmentKind.Chest) item.m_equipped = object.ReferenceEquals(item, chest);
                else if (kind == EquipmentSlotsGridUI.EquipmentKind.Legs) item.m_equipped = object.ReferenceEquals(item, legs);
            }
        }

        /// <summary>
        /// Utilities, capes and ammo are excluded here because other patches manage them. For
        /// armour, the snapshot must be taken before the original method runs, since afterwards the
        /// native field already holds the new piece.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            Player player = __instance as Player;
            if (player == null || item == null || !item.IsEquipable() ||
                ItemUtility.IsUtility(item) || ItemUtility.IsCape(item) || QuickSlotState.IsAmmo(item))
                return;

            EquipmentSlotsGridUI.EquipmentKind armorKind = EquipmentSlotsGridUI.GetEquipmentKind(item);
            if (armorKind == EquipmentSlotsGridUI.EquipmentKind.None) return;
            PendingItem = item;
            PendingSourcePosition = item.m_gridPos;
            PendingSourceValid = true;
            EquipmentSlotsGridUI.EquipmentKind selectedKind = EquipmentSlotsGridUI.GetEquipmentKind(item);
            PendingPreviousActiveArmor = GetEquipmentForKind(player, selectedKind);
            // The marked slot of the previous piece is what
            // TrySwapInventoryArmorWithInactiveSetSlot checks against the pair range.
            PendingPreviousActiveArmorSlot = PendingPreviousActiveArmor != null ? EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, PendingPreviousActiveArmor) : -1;
        }

        /// <summary>
        /// Acts only for the item the prefix recorded, and only if the game actually put that item
        /// into the native field. If the equip was refused, the slots stay as they were. The
        /// finally block clears the snapshot even when syncing throws.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            Player player = __instance as Player;
            if (player == null || item == null || !object.ReferenceEquals(PendingItem, item)) return;
            try
            {
                EquipmentSlotsGridUI.EquipmentKind armorKind = EquipmentSlotsGridUI.GetEquipmentKind(item);
                ItemDrop.ItemData actual = GetEquipmentForKind(player, armorKind);
                if (object.ReferenceEquals(actual, item))
                    SyncNativeArmorAfterEquip(player, actual);
            }
            finally
            {
                ClearPending();
            }
        }
    }

    /// <summary>
    /// Takes over EquipItem for the player's utility items. Returning false skips the game's
    /// method, and __result reports success. The cases run in order: toggle off or clean up a
    /// released item, reapply saved state during a restore, re-equip an item already in a slot,
    /// fill an empty slot, wear the item from inventory when every slot is busy, or replace the
    /// first unequipped occupant.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class HumanoidEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            Player player = __instance as Player;
            if (player == null || item == null || !ItemUtility.IsUtility(item)) return true;
            PlayerSlots slots = SlotState.Get(player);

            // Outside a restore, a released item is one worn from ordinary inventory. Equipping it
            // again while it is equipped acts as taking it off.
            if (item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released")
                && !PlayerEquipInventoryItemsPatch.IsRestoring(player))
            {
                if (item.m_equipped)
                {
                    int dropSlot = slots.FindUtility(item);
                    if (dropSlot >= 0 && dropSlot < slots.Utilities.Length) slots.Utilities[dropSlot].Clear();
                    if (item == ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem")) ValheimAccess.SetEquipmentItem(__instance, "m_utilityItem", null);
                    if (item == ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem")) ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", null);
                    item.m_equipped = false;
                    ItemUtility.ClearUtilitySlot(item);
                    item.m_customData.Remove("com.brinolix.equipmentslots.released");
                    EquipmentState.Refresh(player);
                    ExtraUtilityController.PlayUnequipEffectForReleased(player, item);
                    ValheimAccess.InventoryChanged(player);
                    // Reporting success while skipping the original keeps the game from putting
                    // the item back into its native fields.
                    __result = true;
                    return false;
                }
                // A released item that is not currently worn drops any stale slot and marker, then
                // falls through to normal placement below.
                int releasedSlot = slots.FindUtility(item);
                if (releasedSlot >= 0 && releasedSlot < slots.Utilities.Length) slots.Utilities[releasedSlot].Clear();
                ItemUtility.ClearUtilitySlot(item);
                item.m_customData.Remove("com.brinolix.equipmentslots.released");
            }

            bool trinket = ItemUtility.IsTrinket(item);

            // During a restore, the saved state is reapplied without effects. The condition holds
            // when the saved slot is in range or when the item carries the released marker.
            if (PlayerEquipInventoryItemsPatch.IsRestoring(player))
            {
                bool preserveReleased = item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released");
                int savedSlot = ItemUtility.GetUtilitySlot(item);
                if (savedSlot >= 0 && savedSlot < slots.Utilities.Length || preserveReleased)
                {
                    if (savedSlot >= 0 && savedSlot < slots.Utilities.Length) { slots.Utilities[savedSlot].Capture(item); ItemUtility.SetUtilitySlot(item, savedSlot); }
                    item.m_equipped = true;
                    // Released items are never written into native fields. They stay in their grid
                    // cell while counting as worn.
                    if (trinket && !preserveReleased) ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                    // The first restored utility fills the native utility field; any later ones
                    // are kept only in PlayerSlots.
                    if (!preserveReleased && ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem") == null)
                        ValheimAccess.SetEquipmentItem(__instance, "m_utilityItem", item);
                    EquipmentState.Refresh(player);
                    __result = true;
                    return false;
                }
            }

            // An item already held in a slot keeps that slot. Only the native fields are
            // reasserted.
            int existing = slots.FindUtility(item);
            if (existing >= 0)
            {
                if (trinket) ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                // If the native utility field is empty, it is filled with another equipped slot
                // item when one exists, and with this item otherwise.
                if (ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem") == null)
                {
                    ItemDrop.ItemData other = null;
                    for (int i = 0; i < slots.Utilities.Length; i++)
                    {
                        ItemDrop.ItemData candidate = slots.Utilities[i].Item;
                        if (candidate != null && candidate != item && candidate.m_equipped) { other = candidate; break; }
                    }
                    ValheimAccess.SetEquipmentItem(__instance, "m_utilityItem", other != null ? other : item);
                }
                // Already worn, so no effects are replayed. Only the last equipped custom utility
                // is updated.
                if (item.m_equipped)
                {
                    ItemDrop.ItemData previousUtility = ExtraUtilityController.GetLastEquippedCustomUtility(player);
                    ExtraUtilityController.RecordLastEquippedCustomUtility(item);
                    __result = true;
                    return false;
                }
                ExtraUtilityController.Equip(player, existing, item, triggerEquipEffects);
                __result = true;
                return false;
            }

            // A free slot takes the item. Its index is stored on the item as well so it can be
            // found again after a restore.
            int empty = slots.FindEmptyUtility();
            if (empty >= 0)
            {
                if (item.m_customData != null) item.m_customData.Remove("com.brinolix.equipmentslots.released");
                slots.Utilities[empty].Capture(item);
                ItemUtility.SetUtilitySlot(item, empty);
                ExtraUtilityController.Equip(player, empty, item, triggerEquipEffects);
                if (trinket) ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                __result = true;
                return false;
            }

            // Only an occupant that is not equipped may be replaced, so a slot holding a worn
            // utility is never taken over.
            int overflow = -1;
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData candidate = slots.Utilities[i].Item;
                if (candidate != null && candidate != item && !candidate.m_equipped) { overflow = i; break; }
            }
            // Every slot holds a worn item. The new item is then worn from its inventory cell with
            // the released marker and is not added to PlayerSlots. For example, equipping one more
            // utility when all slots are in use leaves it in its grid cell, equipped.
            if (overflow < 0)
            {
                ItemUtility.ClearUtilitySlot(item);
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData["com.brinolix.equipmentslots.released"] = "1";
                item.m_equipped = true;
                if (triggerEquipEffects) ExtraUtilityController.PlayEquipEffect(player, item);
                EquipmentState.Refresh(player);
                ValheimAccess.InventoryChanged(player);
                LanmelinOtherUtilityVisuals.RefreshLiveNow(player);
                __result = true;
                return false;
            }

            if (overflow >= 0)
            {
                ItemDrop.ItemData old = slots.Utilities[overflow].Item;
                // Captured before anything moves so the old occupant can take the incoming item's
                // former cell.
                Vector2i oldInventoryPosition = item.m_gridPos;
                if (old != null && old != item)
                {
                    // Exceptions from unequipping the old occupant are ignored so the exchange
                    // still completes.
                    try { ExtraUtilityController.Unequip(player, overflow, old, triggerEquipEffects); } catch { }
                    ItemUtility.ClearUtilitySlot(old);
                    if (old.m_customData == null) old.m_customData = new Dictionary<string, string>();
                    old.m_gridPos = oldInventoryPosition;
                    old.m_customData.Remove("com.brinolix.equipmentslots.released");
                    slots.Utilities[overflow].Clear();
                }

                if (old == null || old != item)
                {
                    if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                    item.m_customData.Remove("com.brinolix.equipmentslots.released");
                    slots.Utilities[overflow].Capture(item);
                    ItemUtility.SetUtilitySlot(item, overflow);
                    ExtraUtilityController.Equip(player, overflow, item, triggerEquipEffects);
                    if (trinket) ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                    __result = true;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// After a successful equip, the utility or cape is registered with SlotState, and when a
        /// gamepad is active, focus moves to its slot. Capes are skipped during a restore.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = __instance as Player;
            if (player == null || item == null || !__result) return;
            if (ItemUtility.IsUtility(item))
            {
                SlotState.RegisterUtility(player, item);
                int index = SlotState.Get(player).FindUtility(item);
                // Released overflow utilities are not in any slot, so index is -1 and focus does
                // not move.
                if (index >= 0 && item == SlotState.Get(player).Utilities[index].Item && ZInput.IsGamepadActive())
                    EquipmentSlotsInput.FocusUtility(index);
            }

            if (ItemUtility.IsCape(item))
            {
                if (PlayerEquipInventoryItemsPatch.IsRestoring(player))
                    return;
                SlotState.RegisterCape(player, item);
                int index = SlotState.Get(player).FindCape(item);
                if (index >= 0 && ZInput.IsGamepadActive()) EquipmentSlotsInput.FocusCape(index);
            }
        }
    }

    /// <summary>
    /// After the local player equips anything, the appearance preview is invalidated. Utility items
    /// also request a live refresh of their visuals.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class LanmelinAppearancePreviewEquipRefreshPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer && item != null)
            {
                LanmelinAppearancePreview.Invalidate();
                if (ItemUtility.IsUtility(item))
                    LanmelinOtherUtilityVisuals.RequestLiveRefresh(__instance as Player, true);
            }
        }
    }

    /// <summary>
    /// Same refresh as on equip, run after unequipping, so the preview does not keep showing the
    /// removed item.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class LanmelinAppearancePreviewUnequipRefreshPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer && item != null)
            {
                LanmelinAppearancePreview.Invalidate();
                if (ItemUtility.IsUtility(item))
                    LanmelinOtherUtilityVisuals.RequestLiveRefresh(__instance as Player, true);
            }
        }
    }

    /// <summary>
    /// Takes over UnequipItem for the player's utilities that the mod tracks. Returning false skips
    /// the game's method. Items the mod does not track, and the item held in the native utility
    /// field, still go through the game.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class HumanoidUnequipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            Player player = __instance as Player;
            if (player == null || item == null || !ItemUtility.IsUtility(item)) return true;

            // Valheim's drag/new-item inventory paths call the generic equipment
            // unequip API even for Utility items. That API is not this mod's
            // explicit unequip command: the item may be a second Utility slot,
            // and native drag code intentionally calls dest_inventory.UnequipItem(item)
            // before moving the item.  Let the handleless drag path preserve the
            // complete custom state instead of treating a drag as an explicit
            // unequip and releasing an extra Utility into the inventory.
            if (EquipmentSlotsMouseSlotMovePatch.ShouldPreserveEquippedUtilityDrag(__instance, item))
                return false;

            // Preserve Utility equipment state while Equip Inventory items is
            // deserializing a swap.  The normal inventory is momentarily rebuilt;
            // an item released into normal inventory is not a failed equip and
            // must not be routed back through Valheim's equipment path.
            if (PlayerEquipInventoryItemsPatch.IsRestoring(player))
            {
                int savedSlot = ItemUtility.GetUtilitySlot(item);
                bool preserveReleased = item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released");
                if (savedSlot >= 0 || preserveReleased)
                {
                    // A released Utility remains in normal inventory, but both
                    // flags must survive the game's inventory clear/restore.
                    return false;
                }
            }

            // From here on, drags and restores have already been handled.
            PlayerSlots slots = SlotState.Get(player);

            int index = slots.FindUtility(item);
            bool intentionallyReleased = item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released");
            // A released item outside every slot and every native field is unknown to the game's
            // equipment, so it is unequipped here without calling the original.
            if (index < 0 && intentionallyReleased && item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem") &&
                item != ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem"))
            {
                item.m_equipped = false;
                ItemUtility.ClearUtilitySlot(item);
                if (item.m_customData != null) item.m_customData.Remove("com.brinolix.equipmentslots.released");
                EquipmentState.Refresh(player);
                ExtraUtilityController.PlayUnequipEffectForReleased(player, item);
                ValheimAccess.InventoryChanged(player);
                return false;
            }
            // Items in no slot and without the released marker belong to the game.
            if (index < 0) return true;

            // The trinket field is cleared before deciding who finishes the unequip, so a stale
            // reference is not left behind.
            if (ItemUtility.IsTrinket(item) && item == ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem"))
                ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", null);

            // Extra-slot items are not in the native utility field, so the game could not unequip
            // them. The mod does it instead, either as a plain release or through the controller
            // with effects.
            if (item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem"))
            {
                if (intentionallyReleased)
                {
                    item.m_equipped = false;
                    ItemUtility.ClearUtilitySlot(item);
                    if (item.m_customData != null) item.m_customData.Remove("com.brinolix.equipmentslots.released");
                    slots.Utilities[index].Clear();
                    EquipmentState.Refresh(player);
                    ExtraUtilityController.PlayUnequipEffectForReleased(player, item);
                    ValheimAccess.InventoryChanged(player);
                    return false;
                }
                ExtraUtilityController.Unequip(player, index, item, true);
                return false;
            }

            // The item in the native utility field goes through the game's own unequip.
            return true;
        }
    }

    /// <summary>
    /// Only turns a false result into true. A utility held in an extra slot reports its own
    /// equipped flag, so items outside the native fields still count as worn.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
    internal static class HumanoidIsItemEquippedPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = __instance as Player;
            if (player == null || item == null || __result) return;
            if (SlotState.Get(player).FindUtility(item) >= 0) __result = item.m_equipped;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
    internal static class HumanoidUnequipAllPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player == null) return;

            // Items tagged for death return that were not equipped at the time
            // of tagging lose their temporary equipped state.
            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory != null)
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_customData == null) continue;
                    if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn") &&
                        !item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn.equipped"))
                        item.m_equipped = false;
                }
            }

            // Extra utility slots are unequipped before the game clears its native equipment.
            ExtraUtilityController.UnequipAll(player);
        }
    }

    /// <summary>
    /// Runs before the local player's tombstone is created. Every item that is worn, or that sits
    /// in a mapped equipment slot, is tagged with the death-return key plus subkeys for its slot,
    /// its native fields, its worn state and overflow. Tagged items are forced to equipped and
    /// given the keep marker.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class EquipmentSlotsDeathTombstonePreparePatch
    {
        // Stored on the real inventory handle.
        private const string DeathReturnKey = "com.brinolix.equipmentslots.deathreturn";
        private const GlobalKeys TombStoneGlobalKey = (GlobalKeys)23;

        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Inventory inventory = PlayerInventoryAccess.Get(__instance);
            if (inventory == null || inventory.NrOfItems() <= 0) return;

            CyviLioPlugin.Log("[DeathReturn] Player.CreateTombStone entered; inventory items=" + inventory.NrOfItems() + ".");

            try
            {
                // When this global key is set, nothing is tagged. If the check throws, the error
                // is logged and tagging continues.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(TombStoneGlobalKey))
                {
                    CyviLioPlugin.Log("[DeathReturn] Global key 23 prevents tomb creation; no temporary markers applied.");
                    return;
                }
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("[DeathReturn] Could not check global key 23: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Equipment slots 0-39 live inside Player.m_inventory, but the
            // mod's custom Utility state is mirrored in PlayerSlots instead of
            // serialized as extra equipped handles. Equip Inventory items can
            // place equipped Utility handles at normal inventory coordinates.
            // Treat every equipped Utility outside a mapped equipment slot as
            // death overflow; never infer active state from only a position test.
            int tagged = 0;
            // Counters used only for the log line.
            int overflow = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null) continue;
                // A released item is worn from ordinary inventory, so it never counts as occupying
                // a mapped slot.
                bool inventoryOverflowReleased = item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released");
                int itemSlot = EquipmentSlotsGridUI.SlotIndexFromPosition(__instance, item.m_gridPos);
                int customSlot = EquipmentSlotsGridUI.GetMarkedSlotIndexForDeath(__instance, item);
                int slot = inventoryOverflowReleased ? -1 : itemSlot;
                // If the position gives no slot, the marked slot is used, but only for items in
                // the reserved rows. An item in the normal grid stays at -1.
                if (slot < 0 && !inventoryOverflowReleased && item.m_gridPos.y >= EquipmentSlotsGridUI.GetBaseHeightValueForPatch(__instance)) slot = customSlot;
                bool mappedEquipment = slot >= 0 && slot < 40;
                bool wasEquipped = item.m_equipped || EquipmentSlotsGridUI.IsCurrentlyEquipped(__instance, item);
                bool utilityOverflow = ItemUtility.IsUtility(item) && wasEquipped && !mappedEquipment;
                // Items that are neither mapped nor worn are left untagged and travel to the grave
                // unchanged.
                if (!mappedEquipment && !wasEquipped) continue;
                tagged++;
                if (utilityOverflow) overflow++;

                // Subkeys from any earlier death are removed first, so stale flags cannot survive
                // into this tag.
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[DeathReturnKey] = "1";
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.equipped");
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.overflow");
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.keep");
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.slot");
                // Forget prior native slot ownership as well.
                for (int e = 0; e < EquipmentFields.Length; e++)
                    item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.native." + EquipmentFields[e]);
                // The slot is stored as a decimal string, since custom data holds only strings.
                if (mappedEquipment) item.m_customData["com.brinolix.equipmentslots.deathreturn.slot"] = slot.ToString();
                // Identify native occupants by reference now.
                for (int e = 0; e < EquipmentFields.Length; e++)
                {
                    // Native occupants are matched by reference against each listed field, so a
                    // copy with equal values is not recorded.
                    if (item == ValheimAccess.GetEquipmentItem(__instance, EquipmentFields[e]))
                        item.m_customData["com.brinolix.equipmentslots.deathreturn.native." + EquipmentFields[e]] = "1";
                }
                // The equipped subkey is what the unequip-all prefix checks. Tagged items without
                // it get their forced equipped flag reset there.
                if (wasEquipped) item.m_customData["com.brinolix.equipmentslots.deathreturn.equipped"] = "1";
                if (utilityOverflow) item.m_customData["com.brinolix.equipmentslots.deathreturn.overflow"] = "1";

                item.m_customData["com.brinolix.equipmentslots.deathreturn.keep"] = "1";
                item.m_equipped = true;
            }
            CyviLioPlugin.Log("[DeathReturn] Snapshot complete: tagged=" + tagged + ", equipped inventory Utility overflow=" + overflow + ".");
        }
        /// <summary>
        /// Native equipment field names read and written through ValheimAccess by name, here and in
        /// the grave transfer.
        /// </summary>
        private static readonly string[] EquipmentFields = new string[] {
            "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem", "m_ammoItem", "m_leftItem", "m_rightItem"
        };
    }

    /// <summary>
    /// Acts only when the local player's own inventory is being moved to a grave. Each tagged item
    /// is unequipped and loses its keep marker. Overflow utilities also lose their released marker
    /// and stored slot. Every native field still pointing to the item is cleared.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave", new Type[] { typeof(Inventory) })]
    internal static class EquipmentSlotsDeathGraveTransferPatch
    {
        private const string DeathReturnKey = "com.brinolix.equipmentslots.deathreturn";
        private static readonly string[] EquipmentFields = new string[] {
            "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem", "m_ammoItem", "m_leftItem", "m_rightItem"
        };

        private static void Prefix(Inventory __instance, Inventory original)
        {
            Player player = Player.m_localPlayer;
            if (player == null || original == null || PlayerInventoryAccess.Get(player) != original) return;
            int forced = 0;
            int overflow = 0;
            foreach (ItemDrop.ItemData item in original.GetAllItems())
            {
                if (item == null || item.m_customData == null || !item.m_customData.ContainsKey(DeathReturnKey)) continue;
                forced++;
                item.m_equipped = false;
                item.m_customData.Remove("com.brinolix.equipmentslots.deathreturn.keep");
                if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn.overflow"))
                {
                    overflow++;
                    item.m_customData.Remove("com.brinolix.equipmentslots.released");
                    ItemUtility.ClearUtilitySlot(item);
                }
                // Clear live native references to this handle so stale
                // references do not restore it through the wrong equipment field.
                for (int e = 0; e < EquipmentFields.Length; e++)
                {
                    if (item == ValheimAccess.GetEquipmentItem(player, EquipmentFields[e]))
                    {
                        try { ValheimAccess.SetEquipmentItem(player, EquipmentFields[e], null); }
                        catch { }
                    }
                }
            }
            CyviLioPlugin.Log("[DeathReturn] Inventory.MoveInventoryToGrave intercepted: forced=" + forced + ", overflow Utility=" + overflow + ".");
        }
    }

    /// <summary>
    /// After the game's equipment update, each equipped utility held in PlayerSlots that uses
    /// durability and is not in a native utility or trinket field is drained for the frame's dt
    /// through ValheimAccess. Released overflow items are
    /// not in PlayerSlots, so this loop does not drain them.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    internal static class ExtraUtilityDurabilityPatch
    {
        private static void Postfix(Humanoid __instance, float dt)
        {
            Player player = __instance as Player;
            if (player == null) return;
            PlayerSlots slots = SlotState.Get(player);
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                if (item != null && item.m_equipped && item.m_shared != null && item.m_shared.m_useDurability &&
                    item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem") &&
                    item != ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem"))
                    ValheimAccess.DrainEquippedItemDurability(__instance, item, dt);
            }
        }
    }
}
