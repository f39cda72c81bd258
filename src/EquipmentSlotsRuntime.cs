/*
 * Makes items held in six extra utility slots count for a player. Harmony patches add their
 * weight, eitr regen, body armour, damage modifiers, stat modifiers, equip and set status effects,
 * and set counts to the game's own results. Utility items marked with the released key in
 * m_customData count toward effects and set counts as well. ExtraUtilityController changes the
 * slots and remembers the last equipped extra item. Load and restore hooks use static depth
 * counters and a frame deadline to hold back recipe updates and startup messages.
 * EquipmentSlotsInput moves gamepad focus across the extra lanes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    [HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight")]
    internal static class ExtraUtilityWeightPatch
    {
        /// <summary>
        /// Postfix that adds the weight of every equipped extra utility item to the game's total;
        /// other humanoids keep the original result. Example: a base of 12 plus extra items
        /// weighing 1 and 0.5 gives 13.5.
        /// </summary>
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            Player player = __instance as Player;

            if (player == null)
            {
                return;
            }

            // An item counts only while it is both present and flagged m_equipped, so a slot that
            // still holds an unequipped item adds nothing. The item also held in the native utility
            // field is already in the game's total (IsExtra is false for it).
            foreach (SlotItem slot in SlotState.Get(player).Utilities)
            {
                if (slot.Item != null && slot.Item.m_equipped && ExtraUtilityController.IsExtra(player, slot.Item) && slot.Item.m_shared != null)
                {
                    __result += slot.Item.m_shared.m_weight;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    internal static class ExtraUtilityEitrPatch
    {
        /// <summary>
        /// Adds each equipped extra item's m_eitrRegenModifier to the summed regen modifier, in the
        /// same way as the weight postfix.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            foreach (SlotItem slot in SlotState.Get(__instance).Utilities)
            {
                if (slot.Item != null && slot.Item.m_equipped && ExtraUtilityController.IsExtra(__instance, slot.Item) && slot.Item.m_shared != null)
                {
                    __result += slot.Item.m_shared.m_eitrRegenModifier;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    internal static class ExtraUtilityArmorPatch
    {
        /// <summary>
        /// Adds GetArmor() of each equipped extra item to body armour; unlike the other postfixes
        /// it does not check m_shared first.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            foreach (SlotItem slot in SlotState.Get(__instance).Utilities)
            {
                if (slot.Item != null && slot.Item.m_equipped)
                {
                    __result += slot.Item.GetArmor();
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
    internal static class ExtraUtilityDamageModsPatch
    {
        /// <summary>
        /// mods is taken by ref, so each Apply merges an extra item's damage modifiers into the set
        /// the caller receives after the original method has run.
        /// </summary>
        private static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
        {
            foreach (SlotItem slot in SlotState.Get(__instance).Utilities)
            {
                if (slot.Item != null && slot.Item.m_equipped && slot.Item.m_shared != null)
                {
                    mods.Apply(slot.Item.m_shared.m_damageModifiers);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateModifiers")]
    internal static class ExtraUtilityModifiersPatch
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameters with the private fields
        /// s_equipmentModifierSourceFields and m_equipmentModifierValues. Index i of the value
        /// array is paired with field i, which is read from each extra item's m_shared.
        /// </summary>
        private static void Postfix(
            Player __instance,
            FieldInfo[] ___s_equipmentModifierSourceFields,
            float[] ___m_equipmentModifierValues)
        {
            if (___s_equipmentModifierSourceFields == null || ___m_equipmentModifierValues == null)
            {
                return;
            }

            foreach (SlotItem slot in SlotState.Get(__instance).Utilities)
            {
                ItemDrop.ItemData item = slot.Item;
                if (item == null || !item.m_equipped || !ExtraUtilityController.IsExtra(__instance, item) || item.m_shared == null)
                {
                    continue;
                }

                // Stops at the shorter array so neither index can go out of range. Example: if
                // field 2 reads 0.05 on an item and value 2 was -0.1, it becomes -0.05.
                for (int i = 0; i < ___m_equipmentModifierValues.Length && i < ___s_equipmentModifierSourceFields.Length; i++)
                {
                    try
                    {
                        object value = ___s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
                        // Fields that are not floats are skipped. A failed read is swallowed, so
                        // only that one entry is skipped.
                        if (value is float)
                        {
                            ___m_equipmentModifierValues[i] += (float)value;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    internal static class ExtraUtilityStatusEffectsPatch
    {
        /// <summary>
        /// For players this rebuilds the equipment status effects in full and returns false so the
        /// original does not run; other humanoids run the original. Sources are the eight vanilla
        /// equipment fields, the equipped extra slots and equipped released utility items. The new
        /// set is then diffed against the current one.
        /// </summary>
        private static bool Prefix(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player == null)
            {
                return true;
            }

            // A HashSet, so an effect granted by several items is added only once.
            HashSet<StatusEffect> effects = new HashSet<StatusEffect>();
            ItemDrop.ItemData[] vanillaItems = new[]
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

            foreach (ItemDrop.ItemData item in vanillaItems)
            {
                AddEffects(__instance, item, effects);
            }

            PlayerSlots slots = SlotState.Get(player);
            foreach (SlotItem extra in slots.Utilities)
            {
                if (extra.Item != null && extra.Item.m_equipped)
                {
                    AddEffects(__instance, extra.Item, effects);
                }
            }

            // Utility items still equipped in the inventory but carrying the released marker keep
            // granting effects even though they are in no slot.
            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item != null
                        && ItemUtility.IsUtility(item)
                        && item.m_equipped
                        && item.m_customData != null
                        && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                    {
                        AddEffects(__instance, item, effects);
                    }
                }
            }

            // Effects no longer granted are removed before new ones are added. old is then cleared
            // and refilled, so it ends up holding exactly the rebuilt set for the next comparison.
            HashSet<StatusEffect> old = ValheimAccess.GetEquipmentStatusEffects(__instance);
            foreach (StatusEffect existing in old)
            {
                if (!effects.Contains(existing))
                {
                    ValheimAccess.RemoveStatusEffect(__instance, existing);
                }
            }

            foreach (StatusEffect next in effects)
            {
                if (!old.Contains(next))
                {
                    ValheimAccess.AddStatusEffect(__instance, next);
                }
            }

            old.Clear();
            old.UnionWith(effects);
            return false;
        }

        /// <summary>
        /// Skips items with no item or shared data. The equip effect is added whenever one is set.
        /// The set effect is added only when HaveSetEffect reports the set as complete for this
        /// humanoid.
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
        /// Adds one to the game's set count for each equipped extra slot item whose m_setName
        /// matches, and for each equipped released utility item that matches. Example: a vanilla
        /// count of 2 plus one matching extra item returns 3, which can complete a set that needs
        /// three pieces.
        /// </summary>
        private static void Postfix(Humanoid __instance, string setName, ref int __result)
        {
            Player player = __instance as Player;
            if (player == null)
            {
                return;
            }

            foreach (SlotItem slot in SlotState.Get(player).Utilities)
            {
                if (slot.Item != null
                    && slot.Item.m_equipped
                    && ExtraUtilityController.IsExtra(player, slot.Item)
                    && slot.Item.m_shared != null
                    && slot.Item.m_shared.m_setName == setName)
                {
                    __result += 1;
                }
            }

            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item != null
                        && ItemUtility.IsUtility(item)
                        && item.m_equipped
                        && item.m_shared != null
                        && item.m_customData != null
                        && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released")
                        && item.m_shared.m_setName == setName)
                    {
                        __result += 1;
                    }
                }
            }
        }
    }

    internal static class ExtraUtilityController
    {
        /// <summary>
        /// Static and shared by all players. It caches the extra utility item that was equipped
        /// most recently.
        /// </summary>
        private static ItemDrop.ItemData LastEquippedCustomUtilityItem;

        /// <summary>
        /// Returns the cached item while it is still equipped and still found in this player's
        /// extra slots. Otherwise it scans from the highest slot down, caches and returns the first
        /// equipped item, and clears the cache when none is found. Example: with a stale cache and
        /// items equipped in slots 1 and 4, it returns the item in slot 4.
        /// </summary>
        internal static ItemDrop.ItemData GetLastEquippedCustomUtility(Player player)
        {
            if (player == null)
            {
                return null;
            }

            PlayerSlots slots = SlotState.Get(player);
            if (slots == null || slots.Utilities == null)
            {
                return null;
            }

            if (LastEquippedCustomUtilityItem != null
                && LastEquippedCustomUtilityItem.m_equipped
                && slots.FindUtility(LastEquippedCustomUtilityItem) >= 0)
            {
                return LastEquippedCustomUtilityItem;
            }

            for (int i = slots.Utilities.Length - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = slots.Utilities[i].Item;
                if (item != null && item.m_equipped)
                {
                    LastEquippedCustomUtilityItem = item;
                    return item;
                }
            }

            LastEquippedCustomUtilityItem = null;
            return null;
        }

        /// <summary>
        /// Ignores items that are not equipped at the time of the call, so the cache is only ever
        /// set to an item that is equipped at that moment.
        /// </summary>
        internal static void RecordLastEquippedCustomUtility(ItemDrop.ItemData item)
        {
            if (item != null && item.m_equipped)
            {
                LastEquippedCustomUtilityItem = item;
            }
        }

        /// <summary>
        /// True when the item sits in one of the player's extra slots and is not the vanilla
        /// m_utilityItem. An item held in both places counts as vanilla.
        /// </summary>
        internal static bool IsExtra(Player player, ItemDrop.ItemData item)
        {
            return player != null
                && item != null
                && SlotState.Get(player).FindUtility(item) >= 0
                && item != ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
        }

        /// <summary>
        /// Accepts indexes 0 to 5, matching the six utility slots. The item is captured only when a
        /// different item is in the slot, so equipping the same item again does not capture it
        /// again. Slot data, flags and cache are set before Refresh, and the inventory-changed call
        /// comes last, once all state already shows the new equipment.
        /// </summary>
        internal static void Equip(Player player, int index, ItemDrop.ItemData item, bool triggerEffects)
        {
            if (player == null || item == null || index < 0 || index >= 6)
            {
                return;
            }

            PlayerSlots slots = SlotState.Get(player);
            if (slots.Utilities[index].Item != item)
            {
                slots.Utilities[index].Capture(item);
            }

            ItemUtility.SetUtilitySlot(item, index);
            item.m_equipped = true;
            slots.Utilities[index].Equipped = true;
            LastEquippedCustomUtilityItem = item;
            EquipmentState.Refresh(player);
            if (triggerEffects)
            {
                PlayEquipEffects(player, item);
            }
            ValheimAccess.InventoryChanged(player);
        }

        /// <summary>
        /// Clears only the equipped flags and keeps the item in its slot. The cache is left as it
        /// is, and GetLastEquippedCustomUtility later skips the item because m_equipped is false.
        /// </summary>
        internal static void Unequip(Player player, int index, ItemDrop.ItemData item, bool triggerEffects)
        {
            if (player == null || item == null || index < 0 || index >= 6)
            {
                return;
            }

            item.m_equipped = false;
            SlotState.Get(player).Utilities[index].Equipped = false;
            EquipmentState.Refresh(player);
            if (triggerEffects)
            {
                PlayEquipEffects(player, item);
            }
            ValheimAccess.InventoryChanged(player);
        }

        /// <summary>
        /// Uses the same effect routine that equipping uses.
        /// </summary>
        internal static void PlayUnequipEffectForReleased(Player player, ItemDrop.ItemData item)
        {
            PlayEquipEffects(player, item);
        }

        internal static void PlayEquipEffect(Player player, ItemDrop.ItemData item)
        {
            PlayEquipEffects(player, item);
        }

        /// <summary>
        /// Finds Humanoid.TriggerEquipEffect(ItemData) by reflection on every call, whether it is
        /// public or not. If it is missing or throws, nothing happens and the equip or unequip has
        /// still taken effect.
        /// </summary>
        private static void PlayEquipEffects(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return;
            }

            try
            {
                MethodInfo method = typeof(Humanoid).GetMethod(
                    "TriggerEquipEffect",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(ItemDrop.ItemData) },
                    null);
                if (method != null)
                {
                    method.Invoke(player, new object[] { item });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unequips every occupied and equipped extra slot with effects turned off. Each call
        /// refreshes state and raises inventory changed again.
        /// </summary>
        internal static void UnequipAll(Player player)
        {
            if (player == null)
            {
                return;
            }

            PlayerSlots slots = SlotState.Get(player);
            for (int i = 0; i < slots.Utilities.Length; i++)
            {
                if (slots.Utilities[i].Item != null && slots.Utilities[i].Item.m_equipped)
                {
                    Unequip(player, i, slots.Utilities[i].Item, false);
                }
            }
        }

        internal static void RefreshAll(Player player)
        {
            if (player == null)
            {
                return;
            }

            EquipmentState.Refresh(player);
        }
    }

    // Tracks whether PlayerProfile.LoadPlayerData is running, and keeps
    // DropInvalid protected after a load until it is explicitly ended.
    internal static class EquipmentSlotsPlayerLoadState
    {
        /// <summary>
        /// Nesting depth of LoadPlayerData calls. IsLoading stays true until every Begin has been
        /// matched by End.
        /// </summary>
        private static int LoadDepth;
        /// <summary>
        /// Set by Begin and left set after End. Only EndDropProtection clears it, so the protection
        /// can outlast the load.
        /// </summary>
        private static bool LoadDropProtection;

        internal static bool IsLoading
        {
            get { return LoadDepth > 0; }
        }

        internal static bool IsDropInvalidProtected
        {
            get { return IsLoading || LoadDropProtection; }
        }

        internal static void Begin()
        {
            LoadDepth += 1;
            LoadDropProtection = true;
        }

        internal static void End()
        {
            // Clamped at zero so an extra End cannot push the depth negative and make IsLoading
            // wrong for the next load.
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
        /// Begin runs first, even for a null player, and so is always paired with the End in the
        /// finalizer. The inventory topology step needs an inventory and is skipped without one.
        /// </summary>
        private static void Prefix(Player player)
        {
            EquipmentSlotsPlayerLoadState.Begin();
            if (player == null || PlayerInventoryAccess.Get(player) == null)
            {
                return;
            }

            EquipmentSlotsGridUI.EnsureInventoryTopologyForLoad(player);
        }

        /// <summary>
        /// A finalizer runs whether or not LoadPlayerData threw, and returning __exception passes
        /// any error on unchanged. End is called last, so IsLoading is still true during the
        /// refresh and scheduling steps, and recipe-list updates are still skipped there.
        /// </summary>
        private static Exception Finalizer(Player player, Exception __exception)
        {
            EquipmentSlotsGridUI.RefreshVanillaRowsFromSavedKey(player);
            EquipmentSlotsRecipeLoadGuard.ScheduleDeferredUpdate(player);
            EquipmentSlotsPlayerLoadState.End();
            return __exception;
        }
    }

    // Turns a NullReferenceException thrown by Player.HaveRequirementItems
    // into a false result.
    [HarmonyPatch(typeof(Player), "HaveRequirementItems", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class EquipmentSlotsHaveRequirementItemsGuardPatch
    {
        // Only a NullReferenceException is swallowed and turned into false, meaning the
        // requirements are not met. Every other exception is passed on as it is.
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

    // Skips Player.UpdateKnownRecipesList while a player is loading and runs it
    // once, one frame after the load has finished.
    internal static class EquipmentSlotsRecipeLoadGuard
    {
        internal static bool IsLoading
        {
            get { return EquipmentSlotsPlayerLoadState.IsLoading; }
        }

        /// <summary>
        /// Only one deferred update is pending per player. A coroutine needs the plugin instance to
        /// run on, so without it nothing is scheduled.
        /// </summary>
        internal static void ScheduleDeferredUpdate(Player player)
        {
            if (player == null || CyviLioPlugin.Instance == null)
            {
                return;
            }

            object unused;
            if (Scheduled.TryGetValue(player, out unused))
            {
                return;
            }

            Scheduled.Add(player, new object());
            CyviLioPlugin.Instance.StartCoroutine(DeferredUpdate(player));
        }

        private static System.Collections.IEnumerator DeferredUpdate(Player player)
        {
            // Waits one frame, which runs after the finalizer has ended the load. Only the local
            // player is updated, and errors are logged instead of stopping the coroutine.
            yield return null;
            try
            {
                if (player != null && player == Player.m_localPlayer)
                {
                    MethodInfo update = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
                    if (update != null)
                    {
                        update.Invoke(player, null);
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                // The entry is removed in finally, so a later load can schedule again even if the
                // update threw.
                if (player != null)
                {
                    Scheduled.Remove(player);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        internal static class UpdateKnownRecipesListDuringLoadPatch
        {
            /// <summary>
            /// Skips UpdateKnownRecipesList while any load is in progress. The deferred reflective
            /// call goes through this prefix too, so it is also skipped if another load has begun
            /// by then.
            /// </summary>
            private static bool Prefix()
            {
                return !IsLoading;
            }
        }

        /// <summary>
        /// Keys are held weakly, so an entry disappears once its Player is collected. TryGetValue
        /// is checked before Add because Add throws on a duplicate key.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, object> Scheduled =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Player, object>();
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    internal static class PlayerEquipInventoryItemsPatch
    {
        /// <summary>
        /// RestoreDepth is shared by all players, so a restore in progress makes this true for any
        /// non-null player.
        /// </summary>
        internal static bool IsRestoring(Player player)
        {
            return player != null && RestoreDepth > 0;
        }

        // True while saved equipment is being replayed, and for the local player
        // until 180 frames after the replay has finished.
        internal static bool SuppressStartupMessage(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (RestoreDepth > 0)
            {
                return true;
            }

            // Example: a restore that finishes on frame 1000 suppresses messages up to and
            // including frame 1180.
            return player == Player.m_localPlayer
                && Time.frameCount <= SuppressMessageUntilFrame;
        }

        /// <summary>
        /// Returns the same result as SuppressStartupMessage.
        /// </summary>
        internal static bool IsStartupRestoring(Player player)
        {
            if (player == null)
            {
                return false;
            }

            return RestoreDepth > 0
                || (player == Player.m_localPlayer && Time.frameCount <= SuppressMessageUntilFrame);
        }

        private static void Prefix(Player __instance)
        {
            if (__instance != null)
            {
                RestoreDepth += 1;
            }
        }

        /// <summary>
        /// Once the game has replayed the saved equipment, the extra slots are restored, refreshed
        /// and the active cape is set up again. Only then does the suppression window open for the
        /// local player, so messages stay hidden both during the replay and for a while after it.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                SlotState.Restore(__instance);

                ExtraUtilityController.RefreshAll(__instance);
                CapeController.RestoreActive(__instance);

                if (__instance == Player.m_localPlayer)
                {
                    // Math.Max keeps the later deadline if restores overlap.
                    SuppressMessageUntilFrame = Math.Max(SuppressMessageUntilFrame, Time.frameCount + 180);
                }
            }
            finally
            {
                if (__instance != null)
                {
                    // Decremented in finally, paired with the prefix, so an exception cannot leave
                    // RestoreDepth raised and hide messages for good.
                    RestoreDepth = Math.Max(0, RestoreDepth - 1);
                }
            }
        }

        private static int RestoreDepth;
        /// <summary>
        /// Starts at -1 so no frame falls inside the window before the first restore.
        /// </summary>
        private static int SuppressMessageUntilFrame = -1;
    }

    [HarmonyPatch(typeof(Character), "Message")]
    internal static class StartupCharacterMessageSuppressPatch
    {
        /// <summary>
        /// Returning false drops the player's own message while the suppression window is open.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            Player player = __instance as Player;
            if (player != null && PlayerEquipInventoryItemsPatch.SuppressStartupMessage(player))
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
        /// Patches every MessageHud method named ShowMessage, whatever its overload. The
        /// parameterless prefix fits them all.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return typeof(MessageHud).GetMethods(
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "ShowMessage");
        }

        private static bool Prefix()
        {
            // MessageHud has no player of its own, so the check uses the local player.
            Player player = Player.m_localPlayer;
            if (player != null && PlayerEquipInventoryItemsPatch.SuppressStartupMessage(player))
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
        /// Private drag fields read by reflection. If either cannot be found, it stays null and no
        /// drag is detected.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

        /// <summary>
        /// True only while a container is open and an item is being dragged from an inventory other
        /// than the player's. Any failed read counts as no transfer.
        /// </summary>
        private static bool IsContainerMouseTransferInProgress(Player player)
        {
            if (player == null || InventoryGui.instance == null)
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
                object draggedObject = DragItemField == null ? null : DragItemField.GetValue(gui);
                object sourceObject = DragInventoryField == null ? null : DragInventoryField.GetValue(gui);
                ItemDrop.ItemData dragged = draggedObject as ItemDrop.ItemData;
                Inventory sourceInventory = sourceObject as Inventory;
                Inventory playerInventory = PlayerInventoryAccess.Get(player);
                return dragged != null && sourceInventory != null && sourceInventory != playerInventory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only for changes to the local player's own inventory. It validates slot state, then
        /// registers each equipped utility item that is not marked released, so the extra slots
        /// follow the inventory.
        /// </summary>
        private static void Postfix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || PlayerInventoryAccess.Get(player) != __instance)
            {
                return;
            }

            // Ignore changes raised while an item is being dragged out of an open container.
            if (IsContainerMouseTransferInProgress(player))
            {
                return;
            }

            // Ignore changes raised while a mouse pickup is pending.
            if (EquipmentSlotsMouseLeftDownPatch.PendingSourceItem != null)
            {
                return;
            }

            SlotState.Validate(player);
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                if (item != null && item.m_customData != null && item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }

                if (ItemUtility.IsUtility(item) && item.m_equipped)
                {
                    SlotState.RegisterUtility(player, item);
                }
            }
        }
    }

    internal static class EquipmentSlotsInput
    {
        /// <summary>
        /// Lane 0 is the vanilla grid, lane 1 has indexes 0 to 4, lane 2 has the six utility slots
        /// and lane 3 has the two cape slots. CustomFocus is true for every lane above 0.
        /// </summary>
        private static int Lane;
        private static int Index;
        private static bool LastInventoryOpen;
        /// <summary>
        /// -1 means no focus request is pending. A request made by FocusUtility or FocusCape is
        /// applied on the next Update.
        /// </summary>
        private static int FocusRequestedLane = -1;
        private static int FocusRequestedIndex = -1;

        internal static int CurrentLane
        {
            get { return Lane; }
        }

        internal static int CurrentIndex
        {
            get { return Index; }
        }

        internal static bool CustomFocus
        {
            get { return Lane > 0; }
        }

        internal static void FocusUtility(int index)
        {
            if (index < 0 || index >= 6)
            {
                return;
            }

            FocusRequestedLane = 2;
            FocusRequestedIndex = index;
        }

        internal static void FocusCape(int index)
        {
            if (index < 0 || index >= 2)
            {
                return;
            }

            FocusRequestedLane = 3;
            FocusRequestedIndex = index;
        }

        /// <summary>
        /// Called once per frame. While the inventory is hidden, focus and any pending request are
        /// cleared. On the first frame the inventory is open again, focus goes back to lane 0.
        /// </summary>
        internal static void Update()
        {
            if (Player.m_localPlayer == null || InventoryGui.instance == null || !InventoryGui.IsVisible())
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

            // A pending focus request is applied before the gamepad check, so clicking a slot
            // moves focus with a mouse too.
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

            // Only one direction is handled per frame, in the order right, left, up, down.
            bool right = ZInput.GetButtonDown("JoyRStickRight") || ZInput.GetButtonDown("JoyDPadRight");
            bool left = ZInput.GetButtonDown("JoyRStickLeft") || ZInput.GetButtonDown("JoyDPadLeft");
            bool up = ZInput.GetButtonDown("JoyRStickUp") || ZInput.GetButtonDown("JoyDPadUp");
            bool down = ZInput.GetButtonDown("JoyRStickDown") || ZInput.GetButtonDown("JoyDPadDown");

            if (right)
            {
                // Moving sideways clamps the index to the new lane's range. Example: right from
                // lane 1 index 4 goes to lane 2 index 4, and right again goes to lane 3 with the
                // index clamped to 1.
                if (Lane == 0) { Lane = 1; Index = 0; }
                else if (Lane == 1) { Lane = 2; Index = Mathf.Clamp(Index, 0, 5); }
                else if (Lane == 2) { Lane = 3; Index = Mathf.Clamp(Index, 0, 1); }
            }
            else if (left)
            {
                if (Lane == 3) { Lane = 2; Index = Mathf.Clamp(Index, 0, 5); }
                else if (Lane == 2) { Lane = 1; Index = Mathf.Clamp(Index, 0, 4); }
                else if (Lane == 1) { Lane = 0; Index = 0; }
            }
            else if (up)
            {
                // Lanes 1 and 2 move in steps of two and lane 3 in steps of one, clamped at each
                // end. Example: down from lane 2 index 3 gives 5, and pressing down again stays on
                // 5.
                if (Lane == 2) Index = Mathf.Max(0, Index - 2);
                else if (Lane == 3) Index = Mathf.Max(0, Index - 1);
                else if (Lane == 1) Index = Mathf.Max(0, Index - 2);
            }
            else if (down)
            {
                if (Lane == 2) Index = Mathf.Min(5, Index + 2);
                else if (Lane == 3) Index = Mathf.Min(1, Index + 1);
                else if (Lane == 1) Index = Mathf.Min(4, Index + 2);
            }

            // The confirm press acts only when focus is off the vanilla grid.
            if (Lane > 0 && ZInput.GetButtonDown("JoyButtonA"))
            {
                EquipmentSlotsUI.ActivateFocusedSlot(Lane, Index);
                // Consume the confirm press once the focused slot has handled it.
                ZInput.ResetButtonStatus("JoyButtonA");
            }
        }
    }

}
