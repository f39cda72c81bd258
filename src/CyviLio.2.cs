/*
 * Extends the player's equipment so that extra utility items count toward armor, damage modifiers,
 * equipment modifier values, status effects and set counts. Harmony postfixes, plus one prefix
 * that replaces the original, on Player and Humanoid add these items after the game's own
 * calculation. The items come from two places: those held in SlotState's utility slots, and
 * inventory items whose m_customData carries the released marker key. ExtraUtilityController sets
 * the equipped flags and refreshes EquipmentState. Static counters bracket profile loading and
 * EquipInventoryItems so recipe updates and startup messages are held back until restoring
 * finishes, and an Inventory.Changed postfix revalidates slot state and registers equipped
 * utilities. EquipmentSlotsInput keeps a gamepad lane/index cursor over the extra slot columns
 * while the inventory is visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CyviLio;
[HarmonyPatch(typeof(Player), "GetBodyArmor")]
internal static class ExtraUtilityArmorPatch
{
    /// <summary>
    /// Runs after the game's GetBodyArmor total. It adds the armor of each equipped item in the
    /// player's utility slots, then of each released equipped utility. For example, a base of 20
    /// with two equipped extras of 3 and 5 armor returns 28. Slot items whose m_equipped is false
    /// add nothing.
    /// </summary>
    private static void Postfix(Player __instance, ref float __result)
    {
        PlayerSlots slots = SlotState.Get(__instance);
        foreach (SlotItem slotItem in slots.Utilities)
        {
            if (slotItem.Item != null && slotItem.Item.m_equipped)
            {
                __result += slotItem.Item.GetArmor();
            }
        }
        foreach (ItemDrop.ItemData releasedItem in SlotState.GetReleasedEquippedUtilities(__instance))
        {
            __result += releasedItem.GetArmor();
        }
    }
}
[HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
internal static class ExtraUtilityDamageModsPatch
{
    /// <summary>
    /// Folds each extra utility's shared damage modifiers into the mods the game has already built,
    /// so extra items combine with worn armor by whatever rules DamageModifiers.Apply uses. Items
    /// without m_shared are skipped.
    /// </summary>
    private static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
    {
        PlayerSlots slots = SlotState.Get(__instance);
        foreach (SlotItem slotItem in slots.Utilities)
        {
            if (slotItem.Item != null && slotItem.Item.m_equipped && slotItem.Item.m_shared != null)
            {
                mods.Apply(slotItem.Item.m_shared.m_damageModifiers);
            }
        }
        foreach (ItemDrop.ItemData releasedItem in SlotState.GetReleasedEquippedUtilities(__instance))
        {
            if (releasedItem.m_shared != null)
            {
                mods.Apply(releasedItem.m_shared.m_damageModifiers);
            }
        }
    }
}
[HarmonyPatch(typeof(Player), "UpdateModifiers")]
internal static class ExtraUtilityModifiersPatch
{
    /// <summary>
    /// Harmony injects the static s_equipmentModifierSourceFields and the instance
    /// m_equipmentModifierValues through the triple-underscore parameters. After the game has
    /// filled the values array, this postfix adds the utility items on top. If either array is
    /// null, nothing is changed.
    /// </summary>
    private static void Postfix(Player __instance, FieldInfo[] ___s_equipmentModifierSourceFields, float[] ___m_equipmentModifierValues)
    {
        if (___s_equipmentModifierSourceFields == null || ___m_equipmentModifierValues == null)
        {
            return;
        }
        PlayerSlots slots = SlotState.Get(__instance);
        foreach (SlotItem slotItem in slots.Utilities)
        {
            ItemDrop.ItemData item = slotItem.Item;
            if (item != null && item.m_equipped && item.m_shared != null)
            {
                AddUtilityModifiers(item, ___s_equipmentModifierSourceFields, ___m_equipmentModifierValues);
            }
        }
        foreach (ItemDrop.ItemData releasedItem in SlotState.GetReleasedEquippedUtilities(__instance))
        {
            if (releasedItem.m_shared != null)
            {
                AddUtilityModifiers(releasedItem, ___s_equipmentModifierSourceFields, ___m_equipmentModifierValues);
            }
        }
    }
    /// <summary>
    /// Walks both arrays in parallel: field i is read from the item's shared data and, when it
    /// holds a float, added to values[i]. The loop stops at the shorter array, so lengths of 5
    /// fields and 4 values process indices 0–3 only. A field that throws on GetValue, or holds a
    /// non-float, is skipped.
    /// </summary>
    private static void AddUtilityModifiers(ItemDrop.ItemData item, FieldInfo[] sourceFields, float[] values)
    {
        if (item == null || item.m_shared == null || sourceFields == null || values == null)
        {
            return;
        }
        for (int i = 0; i < values.Length && i < sourceFields.Length; i++)
        {
            try
            {
                object value = sourceFields[i].GetValue(item.m_shared);
                if (value is float f)
                {
                    values[i] += f;
                }
            }
            catch
            {
            }
        }
    }
}
[HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
internal static class ExtraUtilityStatusEffectsPatch
{
    /// <summary>
    /// Replaces UpdateEquipmentStatusEffects for players only; for any other humanoid it returns
    /// true so the original runs. It builds the full wanted set from the eight vanilla equipment
    /// fields, the equipped extra utilities and the released equipped utilities, then diffs that
    /// set against the current one. Returning false skips the original, which would otherwise
    /// rebuild the set without the extra items.
    /// </summary>
    private static bool Prefix(Humanoid __instance)
    {
        Player player = __instance as Player;
        if ((UnityEngine.Object)player == (UnityEngine.Object)null)
        {
            return true;
        }
        // A set, so an effect supplied by several items, such as one set bonus from two pieces, is
        // added once.
        HashSet<StatusEffect> hashSet = new HashSet<StatusEffect>();
        // Read by field name through ValheimAccess; any null entry is ignored by AddEffects.
        ItemDrop.ItemData[] array = new ItemDrop.ItemData[]
        {
            ValheimAccess.GetEquipmentItem(__instance, "m_leftItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_rightItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_chestItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_legItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_helmetItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_shoulderItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_utilityItem"),
            ValheimAccess.GetEquipmentItem(__instance, "m_trinketItem")
        };
        ItemDrop.ItemData[] array2 = array;
        foreach (ItemDrop.ItemData item in array2)
        {
            AddEffects(__instance, item, hashSet);
        }
        PlayerSlots slots = SlotState.Get(player);
        foreach (SlotItem slotItem in slots.Utilities)
        {
            if (slotItem.Item != null && slotItem.Item.m_equipped)
            {
                AddEffects(__instance, slotItem.Item, hashSet);
            }
        }
        // Released utilities are found by scanning the inventory for the marker key rather than
        // through slot state.
        Inventory inventory = PlayerInventoryAccess.Get(player);
        if (inventory != null)
        {
            foreach (ItemDrop.ItemData item2 in inventory.GetAllItems())
            {
                if (item2 != null && ItemUtility.IsUtility(item2) && item2.m_equipped && item2.m_customData != null && item2.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    AddEffects(__instance, item2, hashSet);
                }
            }
        }
        HashSet<StatusEffect> equipmentStatusEffects = ValheimAccess.GetEquipmentStatusEffects(__instance);
        // Effects that no item provides any more are removed before the newly wanted ones are
        // added.
        foreach (StatusEffect statusEffect in equipmentStatusEffects)
        {
            if (!hashSet.Contains(statusEffect))
            {
                ValheimAccess.RemoveStatusEffect(__instance, statusEffect);
            }
        }
        foreach (StatusEffect statusEffect2 in hashSet)
        {
            if (!equipmentStatusEffects.Contains(statusEffect2))
            {
                ValheimAccess.AddStatusEffect(__instance, statusEffect2);
            }
        }
        equipmentStatusEffects.Clear();
        equipmentStatusEffects.UnionWith(hashSet);
        return false;
    }
    /// <summary>
    /// Adds the item's equip effect whenever it has one. The set effect is added only when
    /// HaveSetEffect reports that the humanoid meets the set requirement for this item.
    /// </summary>
    private static void AddEffects(Humanoid humanoid, ItemDrop.ItemData item, HashSet<StatusEffect> effects)
    {
        if (item == null || item.m_shared == null)
        {
            return;
        }
        if (item.m_shared.m_equipStatusEffect != null)
        {
            effects.Add(item.m_shared.m_equipStatusEffect);
        }
        if (ValheimAccess.HaveSetEffect(humanoid, item) && item.m_shared.m_setStatusEffect != null)
        {
            effects.Add(item.m_shared.m_setStatusEffect);
        }
    }
}
[HarmonyPatch(typeof(Humanoid), "GetSetCount")]
internal static class ExtraUtilitySetCountPatch
{
    /// <summary>
    /// Adds one to the game's set count for each equipped slot utility and each released equipped
    /// utility whose m_setName equals setName. For example, a vanilla count of 2 plus one matching
    /// extra returns 3. Non-players keep the original result.
    /// </summary>
    private static void Postfix(Humanoid __instance, string setName, ref int __result)
    {
        Player player = __instance as Player;
        if ((UnityEngine.Object)player == (UnityEngine.Object)null)
        {
            return;
        }
        PlayerSlots slots = SlotState.Get(player);
        foreach (SlotItem slotItem in slots.Utilities)
        {
            if (slotItem.Item != null && slotItem.Item.m_equipped && slotItem.Item.m_shared != null && slotItem.Item.m_shared.m_setName == setName)
            {
                __result++;
            }
        }
        Inventory inventory = PlayerInventoryAccess.Get(player);
        // With no inventory, only slot-held items have been counted.
        if (inventory == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item != null && ItemUtility.IsUtility(item) && item.m_equipped && item.m_shared != null && item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released") && item.m_shared.m_setName == setName)
            {
                __result++;
            }
        }
    }
}
internal static class ExtraUtilityController
{
    /// <summary>
    /// True only when the item sits in one of the player's utility slots (FindUtility returns 0 or
    /// more) and is not the item in the vanilla m_utilityItem field. So the vanilla utility is
    /// never reported as extra, even if a slot has also captured it.
    /// </summary>
    internal static bool IsExtra(Player player, ItemDrop.ItemData item)
    {
        return (UnityEngine.Object)player != (UnityEngine.Object)null && item != null && SlotState.Get(player).FindUtility(item) >= 0 && !(item == ValheimAccess.GetEquipmentItem(player, "m_utilityItem"));
    }
    /// <summary>
    /// The index must be 0–5, one of the six extra slots; a null player, a null item or an
    /// out-of-range index makes this a no-op. The slot captures the item only when it holds a
    /// different one, so re-equipping keeps the existing record. The slot index and both equipped
    /// flags are written before EquipmentState.Refresh, so the refresh sees the new state; effects
    /// and the inventory-changed notice follow.
    /// </summary>
    internal static void Equip(Player player, int index, ItemDrop.ItemData item, bool triggerEffects)
    {
        if (!((UnityEngine.Object)player == (UnityEngine.Object)null) && item != null && index >= 0 && index < 6)
        {
            PlayerSlots slots = SlotState.Get(player);
            if (slots.Utilities[index].Item != item)
            {
                slots.Utilities[index].Capture(item);
            }
            ItemUtility.SetUtilitySlot(item, index);
            item.m_equipped = true;
            slots.Utilities[index].Equipped = true;
            EquipmentState.Refresh(player);
            if (triggerEffects)
            {
                PlayEquipEffects(player, item);
            }
            ValheimAccess.InventoryChanged(player);
        }
    }
    /// <summary>
    /// Clears the item's flag and the slot's Equipped flag but leaves the item captured in the
    /// slot, so it can be equipped again at the same index. It does not check that the slot at
    /// index actually holds this item.
    /// </summary>
    internal static void Unequip(Player player, int index, ItemDrop.ItemData item, bool triggerEffects)
    {
        if (!((UnityEngine.Object)player == (UnityEngine.Object)null) && item != null && index >= 0 && index < 6)
        {
            item.m_equipped = false;
            SlotState.Get(player).Utilities[index].Equipped = false;
            EquipmentState.Refresh(player);
            if (triggerEffects)
            {
                // Unequipping plays the same TriggerEquipEffect as equipping.
                PlayEquipEffects(player, item);
            }
            ValheimAccess.InventoryChanged(player);
        }
    }
    internal static void PlayUnequipEffectForReleased(Player player, ItemDrop.ItemData item)
    {
        PlayEquipEffects(player, item);
    }
    internal static void PlayEquipEffect(Player player, ItemDrop.ItemData item)
    {
        PlayEquipEffects(player, item);
    }
    /// <summary>
    /// Looks up Humanoid.TriggerEquipEffect(ItemData) by reflection on every call; if the method is
    /// not found, nothing plays. Any exception from the lookup or the invoke is swallowed, so a
    /// failing effect never aborts the equip or unequip around it.
    /// </summary>
    private static void PlayEquipEffects(Player player, ItemDrop.ItemData item)
    {
        if ((UnityEngine.Object)player == (UnityEngine.Object)null || item == null)
        {
            return;
        }
        try
        {
            MethodInfo method = typeof(Humanoid).GetMethod("TriggerEquipEffect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[1] { typeof(ItemDrop.ItemData) }, null);
            method?.Invoke(player, new object[1] { item });
        }
        catch
        {
        }
    }
    /// <summary>
    /// Unequips each slot whose item is currently equipped, without effects. Each Unequip call
    /// refreshes state and raises InventoryChanged on its own, so three equipped slots cause three
    /// refreshes.
    /// </summary>
    internal static void UnequipAll(Player player)
    {
        if (!((UnityEngine.Object)player == (UnityEngine.Object)null))
        {
            PlayerSlots slots = SlotState.Get(player);
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                if (slots.Utilities[i].Item != null && slots.Utilities[i].Item.m_equipped)
                {
                    Unequip(player, i, slots.Utilities[i].Item, triggerEffects: false);
                }
            }
        }
    }
    internal static void RefreshAll(Player player)
    {
        if (!((UnityEngine.Object)player == (UnityEngine.Object)null))
        {
            EquipmentState.Refresh(player);
        }
    }
}
/// <summary>
/// Tracks profile loading with a nesting counter, so overlapping Begin/End pairs stay balanced. A
/// separate drop-protection flag is set by Begin but cleared only by EndDropProtection, so
/// IsDropInvalidProtected can stay true after IsLoading has turned false.
/// </summary>
internal static class EquipmentSlotsPlayerLoadState
{
    private static int LoadDepth;

    private static bool LoadDropProtection;

    internal static bool IsLoading => LoadDepth > 0;

    internal static bool IsDropInvalidProtected => IsLoading || LoadDropProtection;

    internal static void Begin()
    {
        LoadDepth++;
        LoadDropProtection = true;
    }

    internal static void End()
    {
        // Clamped at zero, so a surplus End cannot push the depth negative and leave the next
        // Begin reporting not-loading.
        LoadDepth = Math.Max(0, LoadDepth - 1);
    }

    internal static void EndDropProtection()
    {
        LoadDropProtection = false;
    }
}
[HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
internal static class EquipmentSlotsPlayerProfileLoadStatePatch
{
    /// <summary>
    /// Begin runs before the null checks, so it always pairs with the End in the Finalizer, which
    /// Harmony runs even when LoadPlayerData throws. The inventory layout is prepared only when the
    /// player and its inventory exist.
    /// </summary>
    private static void Prefix(Player player)
    {
        EquipmentSlotsPlayerLoadState.Begin();
        if ((UnityEngine.Object)player == (UnityEngine.Object)null || PlayerInventoryAccess.Get(player) == null)
        {
            return;
        }
        EquipmentSlotsGridUI.EnsureInventoryTopologyForLoad(player);
    }

    /// <summary>
    /// Order: vanilla rows are refreshed, the recipe update is scheduled for a later frame, and
    /// only then is the load depth lowered. Returning __exception unchanged lets any load failure
    /// propagate after this cleanup.
    /// </summary>
    private static Exception Finalizer(Player player, Exception __exception)
    {
        EquipmentSlotsGridUI.RefreshVanillaRowsFromSavedKey(player);
        EquipmentSlotsRecipeLoadGuard.ScheduleDeferredUpdate(player);
        EquipmentSlotsPlayerLoadState.End();
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), "HaveRequirementItems", new[]
{
    typeof(Recipe),
    typeof(bool),
    typeof(int),
    typeof(int)
})]
internal static class EquipmentSlotsHaveRequirementItemsGuardPatch
{
    // Turns only a NullReferenceException from HaveRequirementItems into a "requirements not met"
    // result; returning null tells Harmony the exception is handled. Every other exception is
    // passed through unchanged.
    private static Exception Finalizer(Exception __exception, ref bool __result)
    {
        if (__exception is NullReferenceException)
        {
            __result = false;
            return null;
        }

        return __exception;
    }
}

/// <summary>
/// Holds back UpdateKnownRecipesList while a profile is loading: the nested patch blocks the
/// method, and ScheduleDeferredUpdate calls it again through a coroutine on the plugin instance.
/// </summary>
internal static class EquipmentSlotsRecipeLoadGuard
{
    /// <summary>
    /// Marks players with a pending update; keys are held weakly. A second schedule for the same
    /// player while one is pending returns early, so at most one coroutine runs per player.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, object> Scheduled = new ConditionalWeakTable<Player, object>();

    internal static bool IsLoading => EquipmentSlotsPlayerLoadState.IsLoading;

    internal static void ScheduleDeferredUpdate(Player player)
    {
        if ((UnityEngine.Object)player == (UnityEngine.Object)null || (UnityEngine.Object)CyviLioPlugin.Instance == (UnityEngine.Object)null)
        {
            return;
        }
        object existing;
        if (Scheduled.TryGetValue(player, out existing))
        {
            return;
        }
        Scheduled.Add(player, new object());
        (CyviLioPlugin.Instance as MonoBehaviour).StartCoroutine(DeferredUpdate(player));
    }

    /// <summary>
    /// Yields once, so the call happens on a later frame, after the load finalizer has lowered the
    /// depth; by then the blocking prefix lets it through unless another load is still in progress.
    /// Only the local player is updated, and errors are logged. The finally clears the pending mark
    /// so later loads can schedule again.
    /// </summary>
    private static IEnumerator DeferredUpdate(Player player)
    {
        yield return null;
        try
        {
            if ((UnityEngine.Object)player != (UnityEngine.Object)null && (UnityEngine.Object)player == (UnityEngine.Object)Player.m_localPlayer)
            {
                MethodInfo method = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
                if (method != null)
                {
                    method.Invoke(player, null);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            if ((UnityEngine.Object)player != (UnityEngine.Object)null)
            {
                Scheduled.Remove(player);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class UpdateKnownRecipesListDuringLoadPatch
    {
        /// <summary>
        /// Returning false skips the game's recipe list update while any profile load is in
        /// progress.
        /// </summary>
        private static bool Prefix()
        {
            return !IsLoading;
        }
    }
}
[HarmonyPatch(typeof(Player), "EquipInventoryItems")]
internal static class PlayerEquipInventoryItemsPatch
{
    /// <summary>
    /// Static, not per player: while any player's restore is running, IsRestoring is true for every
    /// non-null player.
    /// </summary>
    private static int RestoreDepth;

    /// <summary>
    /// Last frame through which the local player's messages stay suppressed; -1 means none are
    /// pending.
    /// </summary>
    private static int SuppressMessageUntilFrame = -1;

    internal static bool IsRestoring(Player player)
    {
        return (UnityEngine.Object)player != (UnityEngine.Object)null && RestoreDepth > 0;
    }

    /// <summary>
    /// True during any restore, and for the local player until 180 frames after its latest restore;
    /// a restore ending at frame 1000 suppresses messages through frame 1180. IsStartupRestoring
    /// applies the same test.
    /// </summary>
    internal static bool SuppressStartupMessage(Player player)
    {
        if ((UnityEngine.Object)player == (UnityEngine.Object)null)
        {
            return false;
        }
        if (RestoreDepth > 0)
        {
            return true;
        }
        return (UnityEngine.Object)player == (UnityEngine.Object)Player.m_localPlayer && Time.frameCount <= SuppressMessageUntilFrame;
    }

    internal static bool IsStartupRestoring(Player player)
    {
        if ((UnityEngine.Object)player == (UnityEngine.Object)null)
        {
            return false;
        }
        if (RestoreDepth > 0)
        {
            return true;
        }
        return (UnityEngine.Object)player == (UnityEngine.Object)Player.m_localPlayer && Time.frameCount <= SuppressMessageUntilFrame;
    }

    /// <summary>
    /// Paired with the clamped decrement in Postfix's finally block.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if ((UnityEngine.Object)__instance != (UnityEngine.Object)null)
        {
            RestoreDepth++;
        }
    }

    private static void Postfix(Player __instance)
    {
        try
        {
            if ((UnityEngine.Object)__instance == (UnityEngine.Object)null)
            {
                return;
            }
            // Slot state is restored first, so the equipment refresh and the cape restore that
            // follow see the restored slots.
            SlotState.Restore(__instance);
            ExtraUtilityController.RefreshAll(__instance);
            CapeController.RestoreActive(__instance);
            if ((UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer)
            {
                // Math.Max keeps a later deadline that is already set from being shortened by this
                // one.
                SuppressMessageUntilFrame = Math.Max(SuppressMessageUntilFrame, Time.frameCount + 180);
            }
        }
        finally
        {
            if ((UnityEngine.Object)__instance != (UnityEngine.Object)null)
            {
                RestoreDepth = Math.Max(0, RestoreDepth - 1);
            }
        }
    }
}
[HarmonyPatch(typeof(Character), "Message")]
internal static class StartupCharacterMessageSuppressPatch
{
    /// <summary>
    /// Returning false skips Character.Message for a player whose startup messages are suppressed.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
        if (__instance is Player player && (UnityEngine.Object)player != (UnityEngine.Object)null && PlayerEquipInventoryItemsPatch.SuppressStartupMessage(player))
        {
            return false;
        }
        return true;
    }
}
[HarmonyPatch]
internal static class StartupMessageHudSuppressPatch
{
    /// <summary>
    /// Selects every method named ShowMessage on MessageHud, instance or static, so one prefix
    /// covers all overloads.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return from m in typeof(MessageHud).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            where m.Name == "ShowMessage"
            select m;
    }

    /// <summary>
    /// Takes no parameters so it fits every overload, and it checks the local player rather than
    /// the message's target.
    /// </summary>
    private static bool Prefix()
    {
        Player localPlayer = Player.m_localPlayer;
        if ((UnityEngine.Object)localPlayer != (UnityEngine.Object)null && PlayerEquipInventoryItemsPatch.SuppressStartupMessage(localPlayer))
        {
            return false;
        }
        return true;
    }
}
[HarmonyPatch(typeof(Inventory), "Changed")]
internal static class InventoryChangedPatch
{
    /// <summary>
    /// Private InventoryGui fields reached by reflection; if a field is not found, the
    /// null-conditional reads yield null and the transfer check reports false.
    /// </summary>
    private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

    private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

    /// <summary>
    /// True only while a container is open, an item is being dragged, and its source inventory is
    /// not the player's own, which is a mouse transfer out of a container. Any reflection failure
    /// returns false.
    /// </summary>
    private static bool IsContainerMouseTransferInProgress(Player player)
    {
        if ((UnityEngine.Object)player == (UnityEngine.Object)null || (UnityEngine.Object)InventoryGui.instance == (UnityEngine.Object)null)
        {
            return false;
        }
        InventoryGui gui = InventoryGui.instance;
        if (!gui.IsContainerOpen())
        {
            return false;
        }
        try
        {
            ItemDrop.ItemData draggedItem = DragItemField?.GetValue(gui) as ItemDrop.ItemData;
            Inventory sourceInventory = DragInventoryField?.GetValue(gui) as Inventory;
            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            return draggedItem != null && sourceInventory != null && sourceInventory != playerInventory;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Reacts only to changes in the local player's own inventory. It waits while a container drag
    /// or a pending left-click source item exists, so slots are not validated mid-move. Otherwise
    /// it validates slot state, then registers each equipped utility that lacks the released
    /// marker.
    /// </summary>
    private static void Postfix(Inventory __instance)
    {
        Player localPlayer = Player.m_localPlayer;
        if ((UnityEngine.Object)localPlayer == (UnityEngine.Object)null || __instance == null || PlayerInventoryAccess.Get(localPlayer) != __instance)
        {
            return;
        }
        if (IsContainerMouseTransferInProgress(localPlayer))
        {
            return;
        }
        if (EquipmentSlotsMouseLeftDownPatch.PendingSourceItem != null)
        {
            return;
        }
        SlotState.Validate(localPlayer);
        foreach (ItemDrop.ItemData item in __instance.GetAllItems())
        {
            // Items carrying the released marker are left out of registration; an item with no
            // custom data at all still goes on to the utility and equipped checks.
            if (item?.m_customData == null || !item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
            {
                if (ItemUtility.IsUtility(item) && item.m_equipped)
                {
                    SlotState.RegisterUtility(localPlayer, item);
                }
            }
        }
    }
}
/// <summary>
/// Lane 0 is the vanilla inventory; lanes 1–3 are custom columns. Lane 1 has indices 0–4, lane 2
/// has the six utility slots 0–5, and lane 3 has the two cape slots 0–1.
/// </summary>
internal static class EquipmentSlotsInput
{
    private static int Lane;

    private static int Index;

    private static bool LastInventoryOpen;

    /// <summary>
    /// A focus request stays pending until the next Update applies it, after the reset that runs
    /// when the inventory opens, so a request made just before opening survives.
    /// </summary>
    private static int FocusRequestedLane = -1;

    private static int FocusRequestedIndex = -1;

    internal static int CurrentLane => Lane;

    internal static int CurrentIndex => Index;

    internal static bool CustomFocus => Lane > 0;

    internal static void FocusUtility(int index)
    {
        if (index >= 0 && index < 6)
        {
            FocusRequestedLane = 2;
            FocusRequestedIndex = index;
        }
    }

    internal static void FocusCape(int index)
    {
        if (index >= 0 && index < 2)
        {
            FocusRequestedLane = 3;
            FocusRequestedIndex = index;
        }
    }

    /// <summary>
    /// While the player, the GUI or the visible inventory is missing, everything resets, including
    /// pending requests. The first visible call puts the cursor at lane 0, and any pending request
    /// then overrides that. Without an active gamepad, requests still move the cursor, but stick
    /// and d-pad input is ignored.
    /// </summary>
    internal static void Update()
    {
        if ((UnityEngine.Object)Player.m_localPlayer == (UnityEngine.Object)null || (UnityEngine.Object)InventoryGui.instance == (UnityEngine.Object)null || !InventoryGui.IsVisible())
        {
            LastInventoryOpen = false;
            Lane = 0;
            Index = 0;
            FocusRequestedLane = -1;
            FocusRequestedIndex = -1;
            return;
        }
        if (!LastInventoryOpen)
        {
            LastInventoryOpen = true;
            Lane = 0;
            Index = 0;
        }
        if (FocusRequestedLane >= 0)
        {
            Lane = FocusRequestedLane;
            Index = FocusRequestedIndex;
            FocusRequestedLane = -1;
            FocusRequestedIndex = -1;
        }
        if (!ZInput.IsGamepadActive())
        {
            return;
        }
        bool right = ZInput.GetButtonDown("JoyRStickRight") || ZInput.GetButtonDown("JoyDPadRight");
        bool left = ZInput.GetButtonDown("JoyRStickLeft") || ZInput.GetButtonDown("JoyDPadLeft");
        bool up = ZInput.GetButtonDown("JoyRStickUp") || ZInput.GetButtonDown("JoyDPadUp");
        bool down = ZInput.GetButtonDown("JoyRStickDown") || ZInput.GetButtonDown("JoyDPadDown");
        // Only one direction is acted on per call, checked in the order right, left, up, down.
        // Moving right steps through lanes 0, 1, 2, 3, clamping the index into the target lane's
        // range; for example, lane 2 index 4 becomes lane 3 index 1. Right in lane 3 does nothing.
        if (right)
        {
            if (Lane == 0)
            {
                Lane = 1;
                Index = 0;
            }
            else if (Lane == 1)
            {
                Lane = 2;
                Index = Mathf.Clamp(Index, 0, 5);
            }
            else if (Lane == 2)
            {
                Lane = 3;
                Index = Mathf.Clamp(Index, 0, 1);
            }
        }
        else if (left)
        {
            // Moving left clamps the index the same way; lane 2 index 5 becomes lane 1 index 4,
            // and leaving lane 1 returns to lane 0 index 0.
            if (Lane == 3)
            {
                Lane = 2;
                Index = Mathf.Clamp(Index, 0, 5);
            }
            else if (Lane == 2)
            {
                Lane = 1;
                Index = Mathf.Clamp(Index, 0, 4);
            }
            else if (Lane == 1)
            {
                Lane = 0;
                Index = 0;
            }
        }
        else if (up)
        {
            // In lanes 1 and 2, up and down step the index by two; for example, lane 2 index 3
            // goes up to 1 or down to 5, clamped at each end.
            if (Lane == 2)
            {
                Index = Mathf.Max(0, Index - 2);
            }
            else if (Lane == 3)
            {
                Index = Mathf.Max(0, Index - 1);
            }
            else if (Lane == 1)
            {
                Index = Mathf.Max(0, Index - 2);
            }
        }
        else if (down)
        {
            if (Lane == 2)
            {
                Index = Mathf.Min(5, Index + 2);
            }
            else if (Lane == 3)
            {
                Index = Mathf.Min(1, Index + 1);
            }
            else if (Lane == 1)
            {
                Index = Mathf.Min(4, Index + 2);
            }
        }
        // Pressing A in a custom lane activates the focused slot, then resets A's button status so
        // the same press is not read again elsewhere.
        if (Lane > 0 && ZInput.GetButtonDown("JoyButtonA"))
        {
            EquipmentSlotsUI.ActivateFocusedSlot(Lane, Index);
            ZInput.ResetButtonStatus("JoyButtonA");
        }
    }
}
