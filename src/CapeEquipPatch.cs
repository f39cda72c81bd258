using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class CapeEquipPatch
    {
        private static ItemDrop.ItemData PendingItem;
        private static Vector2i PendingSourcePosition;
        private static bool PendingSourceValid;

        internal static bool IsPending(ItemDrop.ItemData item)
        {
            return item != null && PendingItem == item;
        }

        private static void ClearPending()
        {
            PendingItem = null;
            PendingSourcePosition = Vector2i.zero;
            PendingSourceValid = false;
        }

        private static bool IsNormalInventoryPosition(Player player, Vector2i pos)
        {
            if (player == null) return false;
            int baseHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            return pos.y >= 0 && pos.y < baseHeight;
        }

        private static Vector2i FindFreeNormalCell(Player player, ItemDrop.ItemData moving)
        {
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return new Vector2i(-1, -1);

            int width = EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
            int baseHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);

            for (int y = 0; y < baseHeight; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ItemDrop.ItemData at = inv.GetItemAt(x, y);
                    if (at == null || at == moving)
                        return new Vector2i(x, y);
                }
            }

            return new Vector2i(-1, -1);
        }

        private static void MoveDisplacedCapeToNormalInventory(Player player, ItemDrop.ItemData displaced, Vector2i preferred, ItemDrop.ItemData incoming = null)
        {
            if (player == null || displaced == null) return;

            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return;

            Vector2i target = new Vector2i(-1, -1);

            if (IsNormalInventoryPosition(player, preferred))
            {
                ItemDrop.ItemData at = inv.GetItemAt(preferred.x, preferred.y);
                if (at == null || at == displaced || (incoming != null && at == incoming))
                    target = preferred;
            }

            if (target.x < 0)
                target = FindFreeNormalCell(player, displaced);

            if (target.x >= 0)
                displaced.m_gridPos = target;

            displaced.m_equipped = false;
            EquipmentSlotsGridUI.ClearEquipmentSlotMarker(displaced);

            if (displaced.m_customData == null)
                displaced.m_customData = new Dictionary<string, string>();

            displaced.m_customData.Remove("com.brinolix.equipmentslots.equipment.remember");
            displaced.m_customData["com.brinolix.equipmentslots.released"] = "1";
        }

        private static void SyncActualCapeAfterNativeEquip(Player player, ItemDrop.ItemData actual, Vector2i preferredDisplacedPosition)
        {
            if (player == null || actual == null) return;

            PlayerSlots slots = SlotState.Get(player);
            int slot = slots.FindCape(actual);

            if (slot < 0)
            {
                int preferred = ItemUtility.GetCapeSlot(actual);
                if (preferred >= 0 && preferred < slots.Capes.Length && slots.Capes[preferred].Empty)
                    slot = preferred;
            }

            if (slot < 0)
                slot = slots.FindEmptyCape();

            if (slot < 0)
            {
                for (int i = 0; i < slots.Capes.Length; i++)
                {
                    ItemDrop.ItemData item = slots.Capes[i].Item;
                    if (item != null && item != actual && ValheimAccess.GetEquipmentItem(player, "m_shoulderItem") != item)
                    {
                        slot = i;
                        break;
                    }
                }
            }

            if (slot < 0) slot = 0;

            ItemDrop.ItemData displaced = slots.Capes[slot].Item;
            if (displaced != null && displaced != actual)
                MoveDisplacedCapeToNormalInventory(player, displaced, preferredDisplacedPosition, actual);

            slots.Capes[slot].Capture(actual);
            ItemUtility.SetCapeSlot(actual, slot);
            actual.m_customData?.Remove("com.brinolix.equipmentslots.released");
            actual.m_equipped = true;
            slots.ActiveCape = slot;

            for (int i = 0; i < slots.Capes.Length; i++)
            {
                ItemDrop.ItemData item = slots.Capes[i].Item;
                bool equipped = item == actual;
                if (item != null) item.m_equipped = equipped;
                slots.Capes[i].Equipped = equipped;
            }

            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();

            player.m_customData["com.brinolix.equipmentslots.cape.active"] = slot.ToString();
            EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, actual);
        }

        private static bool PrepareCapeInventoryEquip(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !ItemUtility.IsCape(item))
                return true;

            PlayerSlots slots = SlotState.Get(player);
            if (slots.FindCape(item) >= 0)
                return true;

            int slot = slots.FindEmptyCape();
            if (slot < 0)
            {
                ItemDrop.ItemData victim = null;
                int victimSlot = -1;
                ItemDrop.ItemData nativeCape = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
                for (int i = 0; i < slots.Capes.Length; i++)
                {
                    ItemDrop.ItemData candidate = slots.Capes[i].Item;
                    if (candidate != null && candidate != nativeCape && !candidate.m_equipped)
                    {
                        victim = candidate;
                        victimSlot = i;
                        break;
                    }
                }

                if (victim == null) return false;

                slot = victimSlot;
                Vector2i preferred = item.m_gridPos;
                MoveDisplacedCapeToNormalInventory(player, victim, preferred, item);
                ItemUtility.ClearCapeSlot(victim);
                slots.Capes[slot].Clear();
            }

            slots.Capes[slot].Capture(item);
            ItemUtility.SetCapeSlot(item, slot);
            item.m_customData?.Remove("com.brinolix.equipmentslots.released");
            return true;
        }

        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player player) || item == null || !ItemUtility.IsCape(item))
                return true;

            if (CapeController.InternalEquip)
                return true;

            if (CapeQuickTransferGuardPatch.IsSuppressed(item))
            {
                PlayerSlots slots = SlotState.Get(player);
                if (slots.FindCape(item) < 0)
                {
                    int empty = slots.FindEmptyCape();
                    if (empty >= 0)
                    {
                        slots.Capes[empty].Capture(item);
                        ItemUtility.SetCapeSlot(item, empty);
                    }
                    else
                    {
                        ItemUtility.ClearCapeSlot(item);
                    }
                }

                __result = false;
                return false;
            }

            if (!PrepareCapeInventoryEquip(player, item))
            {
                __result = false;
                return false;
            }

            PendingItem = item;
            PendingSourcePosition = item.m_gridPos;
            PendingSourceValid = true;
            return true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!(__instance is Player player) || item == null || !ItemUtility.IsCape(item) || CapeController.InternalEquip)
                return;

            if (PendingItem != item)
            {
                ItemDrop.ItemData nativeCape = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
                if (nativeCape != null && nativeCape == item)
                    SyncActualCapeAfterNativeEquip(player, nativeCape, new Vector2i(-1, -1));
                return;
            }

            try
            {
                ItemDrop.ItemData actual = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
                if (actual == item && __result)
                {
                    Vector2i preferred = PendingSourceValid ? PendingSourcePosition : new Vector2i(-1, -1);
                    SyncActualCapeAfterNativeEquip(player, actual, preferred);
                }
                else if (actual != null)
                {
                    CapeController.SynchronizeActualCape(player, actual);
                }
            }
            finally
            {
                ClearPending();
            }
        }
    }

#if false // repeated in another built file (see README)
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipmentArmorEquipPatch
    {
        private static ItemDrop.ItemData PendingItem;
        private static Vector2i PendingSourcePosition;
        private static bool PendingSourceValid;

        internal static bool IsPending(ItemDrop.ItemData item)
        {
            return item != null && PendingItem == item;
        }

        private static void ClearPending()
        {
            PendingItem = null;
            PendingSourcePosition = Vector2i.zero;
            PendingSourceValid = false;
        }

        private static int BaseForKind(EquipmentSlotsGridUI.EquipmentKind kind)
        {
            switch (kind)
            {
                case EquipmentSlotsGridUI.EquipmentKind.Helmet:
                    return 0;
                case EquipmentSlotsGridUI.EquipmentKind.Chest:
                    return 2;
                case EquipmentSlotsGridUI.EquipmentKind.Legs:
                    return 4;
                default:
                    return -1;
            }
        }

        private static ItemDrop.ItemData GetEquipmentForKind(Player player, EquipmentSlotsGridUI.EquipmentKind kind)
        {
            if (player == null) return null;
            switch (kind)
            {
                case EquipmentSlotsGridUI.EquipmentKind.Helmet:
                    return ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                case EquipmentSlotsGridUI.EquipmentKind.Chest:
                    return ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                case EquipmentSlotsGridUI.EquipmentKind.Legs:
                    return ValheimAccess.GetEquipmentItem(player, "m_legItem");
                default:
                    return null;
            }
        }

        private static bool IsNormalInventoryPosition(Player player, Vector2i pos)
        {
            if (player == null) return false;
            int baseHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            return pos.y >= 0 && pos.y < baseHeight;
        }

        private static Vector2i FindFreeNormalCell(Player player, ItemDrop.ItemData moving)
        {
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return new Vector2i(-1, -1);

            int width = EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
            int baseHeight = EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);

            for (int y = 0; y < baseHeight; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ItemDrop.ItemData at = inv.GetItemAt(x, y);
                    if (at == null || at == moving)
                        return new Vector2i(x, y);
                }
            }

            return new Vector2i(-1, -1);
        }

        private static void MoveDisplacedArmorToNormalInventory(Player player, ItemDrop.ItemData displaced, Vector2i preferred, ItemDrop.ItemData incoming = null)
        {
            if (player == null || displaced == null) return;
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return;

            Vector2i target = new Vector2i(-1, -1);
            if (IsNormalInventoryPosition(player, preferred))
            {
                ItemDrop.ItemData at = inv.GetItemAt(preferred.x, preferred.y);
                if (at == null || at == displaced || (incoming != null && at == incoming))
                    target = preferred;
            }

            if (target.x < 0)
                target = FindFreeNormalCell(player, displaced);

            if (target.x >= 0)
                displaced.m_gridPos = target;

            displaced.m_equipped = false;
            EquipmentSlotsGridUI.ClearEquipmentSlotMarker(displaced);
            if (displaced.m_customData == null)
                displaced.m_customData = new Dictionary<string, string>();
            displaced.m_customData.Remove("com.brinolix.equipmentslots.equipment.remember");
            displaced.m_customData["com.brinolix.equipmentslots.released"] = "1";
        }

        private static void SyncNativeArmorAfterEquip(Player player, ItemDrop.ItemData actual)
        {
            if (player == null || actual == null) return;

            int baseSlot = BaseForKind(EquipmentSlotsGridUI.GetEquipmentKind(actual));
            if (baseSlot < 0) return;

            int target = -1;
            int remembered = EquipmentSlotsGridUI.GetRememberedOrActiveEquipmentSlot(actual);
            if (remembered >= baseSlot && remembered < baseSlot + 2 && EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, remembered) == null)
                target = remembered;

            if (target < 0)
            {
                for (int i = baseSlot; i < baseSlot + 2; i++)
                {
                    if (EquipmentSlotsGridUI.EquipmentSlotMatches(actual, i) && EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, i) == null)
                    {
                        target = i;
                        break;
                    }
                }
            }

            if (target < 0)
            {
                EquipmentSlotsGridUI.ClearEquipmentSlotMarker(actual);
                if (actual.m_customData == null)
                    actual.m_customData = new Dictionary<string, string>();
                actual.m_customData["com.brinolix.equipmentslots.released"] = "1";
                actual.m_equipped = true;
                SyncEquippedArmorState(player);
                EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
                EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, actual);
                return;
            }

            ItemDrop.ItemData displaced = EquipmentSlotsGridUI.GetItemMarkedForSlotForMouse(player, target);
            if (displaced != null && displaced != actual)
            {
                Vector2i preferred = PendingSourceValid ? PendingSourcePosition : new Vector2i(-1, -1);
                MoveDisplacedArmorToNormalInventory(player, displaced, preferred, actual);
            }

            EquipmentSlotsGridUI.SetOwnerAndEquipmentSlot(actual, target);
            actual.m_customData?.Remove("com.brinolix.equipmentslots.released");
            actual.m_equipped = true;
            SyncEquippedArmorState(player);
            EquipmentSlotsGridUI.EnsureSlotPositionsAfterExternalEquipmentSwap(player);
            EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, actual);
        }

        private static void SyncEquippedArmorState(Player player)
        {
            if (player == null) return;
            Inventory inv = PlayerInventoryAccess.Get(player);
            if (inv == null) return;

            ItemDrop.ItemData native = GetEquipmentForKind(player, EquipmentSlotsGridUI.EquipmentKind.Helmet);
            ItemDrop.ItemData nativeChest = GetEquipmentForKind(player, EquipmentSlotsGridUI.EquipmentKind.Chest);
            ItemDrop.ItemData nativeLegs = GetEquipmentForKind(player, EquipmentSlotsGridUI.EquipmentKind.Legs);

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null) continue;
                EquipmentSlotsGridUI.EquipmentKind kind = EquipmentSlotsGridUI.GetEquipmentKind(item);
                if (kind == EquipmentSlotsGridUI.EquipmentKind.Helmet)
                    item.m_equipped = item == native;
                else if (kind == EquipmentSlotsGridUI.EquipmentKind.Chest)
                    item.m_equipped = item == nativeChest;
                else if (kind == EquipmentSlotsGridUI.EquipmentKind.Legs)
                    item.m_equipped = item == nativeLegs;
            }
        }

        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!(__instance is Player player) || item == null || !item.IsEquipable() || ItemUtility.IsUtility(item) || ItemUtility.IsCape(item) || QuickSlotState.IsAmmo(item))
                return;

            EquipmentSlotsGridUI.EquipmentKind kind = EquipmentSlotsGridUI.GetEquipmentKind(item);
            if (kind == EquipmentSlotsGridUI.EquipmentKind.None)
                return;

            PendingItem = item;
            PendingSourcePosition = item.m_gridPos;
            PendingSourceValid = true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!(__instance is Player player) || item == null || PendingItem != item)
                return;

            try
            {
                EquipmentSlotsGridUI.EquipmentKind kind = EquipmentSlotsGridUI.GetEquipmentKind(item);
                ItemDrop.ItemData actual = GetEquipmentForKind(player, kind);
                if (actual == item)
                    SyncNativeArmorAfterEquip(player, actual);
            }
            finally
            {
                ClearPending();
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class HumanoidEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            if (!(__instance is Player player) || item == null || !ItemUtility.IsUtility(item))
                return true;

            PlayerSlots slots = SlotState.Get(player);
            bool trinket = ItemUtility.IsTrinket(item);

            if (PlayerEquipInventoryItemsPatch.IsRestoring(player))
            {
                bool released = item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released");
                int rememberedSlot = ItemUtility.GetUtilitySlot(item);
                if ((rememberedSlot >= 0 && rememberedSlot < slots.Utilities.Length) || released)
                {
                    if (rememberedSlot >= 0 && rememberedSlot < slots.Utilities.Length)
                    {
                        slots.Utilities[rememberedSlot].Capture(item);
                        ItemUtility.SetUtilitySlot(item, rememberedSlot);
                    }

                    item.m_equipped = true;
                    if (trinket && !released)
                        ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                    if (!released && ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem") == null)
                        ValheimAccess.SetEquipmentItem(__instance, "m_utilityItem", item);

                    EquipmentState.Refresh(player);
                    __result = true;
                    return false;
                }
            }

            bool transferred = item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released");
            if (!PlayerEquipInventoryItemsPatch.IsRestoring(player) && transferred && item.m_equipped)
            {
                __instance.UnequipItem(item, triggerEquipEffects);
                if (item.m_equipped)
                {
                    item.m_equipped = false;
                    EquipmentState.Refresh(player);
                    ValheimAccess.InventoryChanged(player);
                    LanmelinOtherUtilityVisuals.RefreshLiveNow(player);
                }
                __result = true;
                return false;
            }

            int existing = slots.FindUtility(item);
            if (existing >= 0)
            {
                if (trinket)
                    ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                if (ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem") == null)
                {
                    ItemDrop.ItemData preferredNative = null;
                    for (int i = 0; i < slots.Utilities.Length; i++)
                    {
                        ItemDrop.ItemData candidate = slots.Utilities[i].Item;
                        if (candidate != null && candidate != item && candidate.m_equipped)
                        {
                            preferredNative = candidate;
                            break;
                        }
                    }
                    ValheimAccess.SetEquipmentItem(__instance, "m_utilityItem", preferredNative ?? item);
                }
                if (item.m_equipped)
                {
                    __result = true;
                    return false;
                }

                ExtraUtilityController.Equip(player, existing, item, triggerEquipEffects);
                __result = true;
                return false;
            }

            int empty = slots.FindEmptyUtility();
            if (empty >= 0)
            {
                item.m_customData?.Remove("com.brinolix.equipmentslots.released");
                slots.Utilities[empty].Capture(item);
                ItemUtility.SetUtilitySlot(item, empty);
                ExtraUtilityController.Equip(player, empty, item, triggerEquipEffects);
                if (trinket)
                    ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                __result = true;
                return false;
            }

            int victimSlot = -1;
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData candidate = slots.Utilities[i].Item;
                if (candidate != null && candidate != item && !candidate.m_equipped)
                {
                    victimSlot = i;
                    break;
                }
            }

            if (victimSlot < 0)
            {
                ItemUtility.ClearUtilitySlot(item);
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData["com.brinolix.equipmentslots.released"] = "1";
                item.m_equipped = true;
                if (triggerEquipEffects)
                    ExtraUtilityController.PlayEquipEffect(player, item);
                EquipmentState.Refresh(player);
                ValheimAccess.InventoryChanged(player);
                LanmelinOtherUtilityVisuals.RefreshLiveNow(player);
                __result = true;
                return false;
            }

            if (victimSlot >= 0)
            {
                ItemDrop.ItemData victim = slots.Utilities[victimSlot].Item;
                Vector2i preferred = item.m_gridPos;
                if (victim != null && victim != item)
                {
                    try { ExtraUtilityController.Unequip(player, victimSlot, victim, triggerEquipEffects); } catch { }
                    ItemUtility.ClearUtilitySlot(victim);
                    if (victim.m_customData == null) victim.m_customData = new Dictionary<string, string>();
                    victim.m_gridPos = preferred;
                    victim.m_customData.Remove("com.brinolix.equipmentslots.released");
                    slots.Utilities[victimSlot].Clear();
                }

                if (victim == null || victim != item)
                {
                    if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                    item.m_customData.Remove("com.brinolix.equipmentslots.released");
                    slots.Utilities[victimSlot].Capture(item);
                    ItemUtility.SetUtilitySlot(item, victimSlot);
                    ExtraUtilityController.Equip(player, victimSlot, item, triggerEquipEffects);
                    if (trinket)
                        ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", item);
                    __result = true;
                    return false;
                }
            }

            return true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player player) || item == null || !__result)
                return;

            if (ItemUtility.IsUtility(item))
            {
                SlotState.RegisterUtility(player, item);
                int slot = SlotState.Get(player).FindUtility(item);
                if (slot >= 0 && item == SlotState.Get(player).Utilities[slot].Item && ZInput.IsGamepadActive())
                    EquipmentSlotsInput.FocusUtility(slot);
            }

            if (ItemUtility.IsCape(item))
            {
                SlotState.RegisterCape(player, item);
                int slot = SlotState.Get(player).FindCape(item);
                if (slot >= 0 && ZInput.IsGamepadActive())
                    EquipmentSlotsInput.FocusCape(slot);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class LanmelinAppearancePreviewEquipRefreshPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer && item != null)
            {
                LanmelinAppearancePreview.Invalidate();
                LanmelinOtherUtilityVisuals.RefreshLiveNow(__instance as Player);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class LanmelinAppearancePreviewUnequipRefreshPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer && item != null)
                LanmelinAppearancePreview.Invalidate();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class HumanoidUnequipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __state)
        {
            __state = false;
            if (!(__instance is Player player) || item == null || !ItemUtility.IsUtility(item))
                return true;

            if (item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
            {
                __state = true;
                PlayerSlots slots = SlotState.Get(player);
                int releasedSlot = slots.FindUtility(item);
                if (releasedSlot >= 0 && releasedSlot < slots.Utilities.Length && slots.Utilities[releasedSlot].Item == item)
                    slots.Utilities[releasedSlot].Clear();
                ItemUtility.ClearUtilitySlot(item);
                if (ItemUtility.IsTrinket(item) && item == ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem"))
                    ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", null);
                return true;
            }

            int slot = SlotState.Get(player).FindUtility(item);
            if (slot < 0)
                return true;

            if (ItemUtility.IsTrinket(item) && item == ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem"))
                ValheimAccess.SetEquipmentItem(__instance, "m_trinketItem", null);

            if (item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem"))
            {
                ExtraUtilityController.Unequip(player, slot, item, true);
                return false;
            }

            return true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
        {
            if (!__state || item == null)
                return;

            if (item.m_equipped)
                return;

            ItemUtility.ClearUtilitySlot(item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    internal static class HumanoidIsItemEquippedPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player player) || item == null || __result)
                return;

            if (SlotState.Get(player).FindUtility(item) >= 0)
                __result = item.m_equipped;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    internal static class HumanoidUnequipAllPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            if (!(__instance is Player player))
                return;

            ExtraUtilityController.UnequipAll(player);
        }
    }
#endif

    [HarmonyPatch(typeof(Player), nameof(Player.UnequipDeathDropItems))]
    internal static class PlayerUnequipDeathDropPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == null)
                return;

            Inventory inv = PlayerInventoryAccess.Get(__instance);
            if (inv == null)
                return;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_customData == null) continue;
                int marked = EquipmentSlotsGridUI.GetMarkedSlotIndexForDeath(__instance, item);
                if (marked < 0) continue;

                item.m_customData["com.brinolix.equipmentslots.deathreturn"] = "1";
                if (item.m_equipped)
                    item.m_customData["com.brinolix.equipmentslots.deathreturn.equipped"] = "1";
            }

            ExtraUtilityController.UnequipAll(__instance);

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_customData == null) continue;
                if (!item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn")) continue;
                item.m_customData["com.brinolix.equipmentslots.deathreturn.keep"] = "1";
                item.m_equipped = true;

                if (EquipmentSlotsGridUI.GetEquipmentKind(item) != EquipmentSlotsGridUI.EquipmentKind.None)
                {
                    int baseSlot = EquipmentSlotsGridUI.GetEquipmentKind(item) == EquipmentSlotsGridUI.EquipmentKind.Helmet ? 0 : (EquipmentSlotsGridUI.GetEquipmentKind(item) == EquipmentSlotsGridUI.EquipmentKind.Chest ? 2 : 4);
                    EquipmentSlotsGridUI.SetDeathReturnEquipmentSlot(item, baseSlot);
                }
            }
        }
    }

#if false // repeated in another built file (see README)
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
    internal static class ExtraUtilityDurabilityPatch
    {
        private static void Postfix(Humanoid __instance, float dt)
        {
            if (!(__instance is Player player))
                return;

            PlayerSlots slots = SlotState.Get(player);
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                if (item != null && item.m_equipped && item.m_shared != null && item.m_shared.m_useDurability && item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem"))
                    ValheimAccess.DrainEquippedItemDurability(__instance, item, dt);
            }

            List<ItemDrop.ItemData> released = SlotState.GetReleasedEquippedUtilities(player);
            foreach (ItemDrop.ItemData item in released)
            {
                if (item.m_shared != null && item.m_shared.m_useDurability)
                    ValheimAccess.DrainEquippedItemDurability(__instance, item, dt);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight))]
    internal static class ExtraUtilityWeightPatch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (!(__instance is Player player))
                return;

            PlayerSlots slots = SlotState.Get(player);
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                if (item != null && item.m_equipped && item.m_shared != null && item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem"))
                    __result += item.m_shared.m_weight;
            }

            List<ItemDrop.ItemData> released = SlotState.GetReleasedEquippedUtilities(player);
            foreach (ItemDrop.ItemData item in released)
            {
                if (item.m_shared != null)
                    __result += item.m_shared.m_weight;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
    internal static class ExtraUtilityEitrPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            PlayerSlots slots = SlotState.Get(__instance);
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                if (item != null && item.m_equipped && item.m_shared != null && item != ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem"))
                    __result += item.m_shared.m_eitrRegenModifier;
            }

            List<ItemDrop.ItemData> released = SlotState.GetReleasedEquippedUtilities(__instance);
            foreach (ItemDrop.ItemData item in released)
            {
                if (item.m_shared != null)
                    __result += item.m_shared.m_eitrRegenModifier;
            }
        }
    }
#endif
}
