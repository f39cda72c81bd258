/*
 * Harmony patches that let four custom HotkeyBar objects, told apart by GameObject name, show
 * items from extra slots instead of the normal hotbar contents. After the game runs UpdateIcons, a
 * postfix lays out, shows or hides, and re-skins each element to match its slot. An Update prefix
 * can skip the game's bar update for the frame. While a custom bar refresh is active, a
 * GetBoundItems postfix replaces the items the game binds. Hud Update hooks drive keyboard and
 * gamepad handling, and Hud OnDestroy resets the quick bar UI state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyviLio
{
    /// <summary>
    /// Runs after the game has rebuilt a bar's elements, then overrides their visibility, position,
    /// icon and stack text so each element matches its slot on a custom bar.
    /// </summary>
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class LanmelinHotkeyBarUpdateIconsPatch
    {
        private static void FillCustomBar(HotkeyBar bar, Player player, List<ItemDrop.ItemData> items)
        {
            LanmelinHotbarData.Fill(bar, player, items);
        }

        private static int GetCustomCount(int defaultCount, HotkeyBar bar)
        {
            if (!LanmelinHotbarData.IsOurs(bar)) return defaultCount;
            return LanmelinHotbarData.GetCount(bar);
        }

        /// <summary>
        /// Any failure inside is swallowed, so a missing field or a changed element type leaves the
        /// bar as the game drew it instead of throwing during UI updates. Elements are matched to
        /// slots by reference: element i shows boundItems[i], and its slot is the position where
        /// that same item object appears in slotItems.
        /// </summary>
        private static void Postfix(HotkeyBar __instance, Player player)
        {
            if (!LanmelinHotbarData.IsOurs(__instance) || __instance == null) return;
            try
            {
                // Falls back to the local player when the patched call passes no player.
                var slotItems = LanmelinHotbarData.GetItems(player ?? Player.m_localPlayer, __instance);
                var elements = AccessTools.Field(typeof(HotkeyBar), "m_elements")?.GetValue(__instance) as IList;
                var boundItems = AccessTools.Field(typeof(HotkeyBar), "m_items")?.GetValue(__instance) as List<ItemDrop.ItemData>;
                if (elements == null || boundItems == null) return;

                // The element fields are looked up from the first non-null element and then reused
                // for every later element.
                FieldInfo usedField = null;
                FieldInfo iconField = null;
                FieldInfo amountField = null;
                FieldInfo goField = null;
                for (var index = 0; index < elements.Count; index++)
                {
                    var element = elements[index];
                    if (element == null) continue;
                    var type = element.GetType();
                    usedField ??= AccessTools.Field(type, "m_used");
                    iconField ??= AccessTools.Field(type, "m_icon");
                    amountField ??= AccessTools.Field(type, "m_amount");
                    goField ??= AccessTools.Field(type, "m_go");
                    var go = goField?.GetValue(element) as GameObject;
                    if (go == null) continue;

                    // Elements past the end of the bound list count as empty.
                    var item = index < boundItems.Count ? boundItems[index] : null;
                    var slotIndex = -1;
                    if (item != null && slotItems != null)
                    {
                        for (var slotItemIndex = 0; slotItemIndex < slotItems.Length; slotItemIndex++)
                        {
                            if (slotItems[slotItemIndex] != item) continue;
                            slotIndex = slotItemIndex;
                            break;
                        }
                    }

                    // An element is shown only if its item is bound and also sits in one of this
                    // bar's slots. Anything else is hidden.
                    var active = item != null && slotIndex >= 0;
                    if (usedField != null)
                    {
                        try { usedField.SetValue(element, active); } catch { }
                    }
                    go.SetActive(active);
                    var rect = go.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        // Spacing equals the vanilla bar's height but is never less than 40. For
                        // example, a height of 70 puts slot 2 at x = 140. Hidden elements have
                        // slotIndex -1, which is clamped to x = 0.
                        var step = Mathf.Max(40f, LanmelinQuickBarUI.GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);
                        rect.anchoredPosition = new Vector2(Mathf.Max(0, slotIndex) * step, 0f);
                    }
                    if (iconField?.GetValue(element) is Image icon)
                    {
                        var sprite = active ? LanmelinQuickBarUI.GetQuickBarIcon(item) : null;
                        icon.sprite = sprite;
                        icon.overrideSprite = sprite;
                        icon.gameObject.SetActive(active);
                    }
                    // The amount shows only for stacks above one. A stack of 1 gets empty text and
                    // a hidden object. If the field is not a UI Text, any public writable "text"
                    // property is set by reflection instead, which covers other text components.
                    if (amountField != null)
                    {
                        var amountObject = amountField.GetValue(element);
                        if (amountObject is Component component)
                        {
                            component.gameObject.SetActive(active && item.m_stack > 1);
                        }
                        if (amountObject is Text amountText)
                        {
                            amountText.text = active && item.m_stack > 1 ? item.m_stack.ToString() : "";
                        }
                        else if (amountObject != null)
                        {
                            var property = amountObject.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                            if (property != null && property.CanWrite)
                            {
                                property.SetValue(amountObject, active && item.m_stack > 1 ? item.m_stack.ToString() : "", null);
                            }
                        }
                    }
                }

                // Only the ammo and cape bars get their selection index overwritten. The mode
                // argument is 1 for ammo and 0 for cape.
                if (__instance.name == "LanmelinAmmoHotBar" || __instance.name == "LanmelinCapeHotBar")
                {
                    try
                    {
                        var padAmmoBarMode = __instance.name == "LanmelinAmmoHotBar";
                        var selectedField = AccessTools.Field(typeof(HotkeyBar), "m_selected");
                        if (selectedField != null)
                        {
                            selectedField.SetValue(__instance, LanmelinQuickBarUI.GetNativeSelectedIndexForRender(player ?? Player.m_localPlayer, padAmmoBarMode ? 1 : 0));
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the method's IL unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return instructions; }
    }

    [HarmonyPatch(typeof(HotkeyBar), "Update")]
    internal static class LanmelinHotkeyBarUpdatePatch
    {
        /// <summary>
        /// Only the vanilla bar reports its selection. It is recorded after the game's own update,
        /// so navigation sees the current index.
        /// </summary>
        private static void Postfix(HotkeyBar __instance)
        {
            if (!LanmelinQuickBarUI.IsVanillaBar(__instance)) return;
            try { LanmelinQuickBarUI.RecordVanillaSelectionForNavigation(LanmelinQuickBarUI.GetSelectedForNavigation(__instance)); }
            catch { }
        }

        /// <summary>
        /// Returning false skips the game's Update. The checks run in order: gamepad navigation,
        /// then gamepad item use, and either one consumes the frame for this bar. Custom bars never
        /// run the game's update. The vanilla bar runs it unless suppression is requested.
        /// </summary>
        private static bool Prefix(HotkeyBar __instance)
        {
            if (LanmelinQuickBarUI.TryHandleGamepadNavigationBeforeHotkeyBarUpdate(Player.m_localPlayer, __instance)) return false;
            if (LanmelinQuickBarUI.HandleGamepadHotbarUse(Player.m_localPlayer)) return false;
            if (LanmelinHotbarData.IsOurs(__instance)) return false;
            return !LanmelinQuickBarUI.ShouldSuppressVanillaHotbarUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetBoundItems")]
    internal static class LanmelinQuickBarGetBoundItemsPatch
    {
        /// <summary>
        /// Acts only on the local player's inventory. While a custom bar refresh is active, the
        /// bound list the game receives is replaced by that bar's items with null slots dropped, so
        /// the list is shorter than the slot count when slots are empty. If no items come back, the
        /// list stays empty.
        /// </summary>
        private static void Postfix(Inventory __instance, List<ItemDrop.ItemData> bound)
        {
            if (__instance != Player.m_localPlayer?.GetInventory()) return;
            if (!LanmelinQuickBarUI.IsRefreshingCustomBar(out var refreshing)) return;
            bound.Clear();
            var forcedItems = LanmelinQuickBarUI.GetItemsForPatch(Player.m_localPlayer, refreshing);
            if (forcedItems == null) return;
            for (var i = 0; i < forcedItems.Length; i++)
            {
                var item = forcedItems[i];
                if (item == null) continue;
                bound.Add(item);
            }
        }
    }

    /// <summary>
    /// Maps the four custom bar names to slot counts and slot contents. Any other bar is treated as
    /// not custom, with count 0.
    /// </summary>
    internal static class LanmelinHotbarData
    {
        internal static bool IsOurs(HotkeyBar bar)
        {
            if (bar == null) return false;
            var name = bar.name;
            return name == "LanmelinFoodHotBar" || name == "LanmelinMeadHotBar" || name == "LanmelinAmmoHotBar" || name == "LanmelinCapeHotBar";
        }

        internal static int GetCount(HotkeyBar bar)
        {
            if (bar == null) return 0;
            switch (bar.name)
            {
                case "LanmelinFoodHotBar": return 5;
                case "LanmelinMeadHotBar": return 5;
                case "LanmelinAmmoHotBar": return 3;
                case "LanmelinCapeHotBar": return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Always returns an array of exactly GetCount length, all null when there is no player or
        /// the bar is unknown. Longer source arrays are cut and shorter ones leave trailing nulls;
        /// for example, an ammo source of 5 keeps the first 3.
        /// </summary>
        internal static ItemDrop.ItemData[] GetItems(Player player, HotkeyBar bar)
        {
            var count = GetCount(bar);
            var result = new ItemDrop.ItemData[count];
            if (player == null) return result;
            ItemDrop.ItemData[] items;
            switch (bar.name)
            {
                case "LanmelinFoodHotBar":
                    items = QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.food.slot", 5); break;
                case "LanmelinMeadHotBar":
                    items = QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.mead.slot", 5); break;
                case "LanmelinAmmoHotBar":
                    items = QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.ammo.slot", 3); break;
                case "LanmelinCapeHotBar":
                    items = new ItemDrop.ItemData[2];
                    // Cape items are read from the slot state's cape entries, two at most.
                    var slots = SlotState.Get(player);
                    if (slots == null) return result;
                    for (var i = 0; i < items.Length && i < slots.Capes.Length; i++) items[i] = slots.Capes[i].Item;
                    break;
                default:
                    return result;
            }
            if (items == null) return result;
            for (var i = 0; i < result.Length && i < items.Length; i++) result[i] = items[i];
            return result;
        }

        /// <summary>
        /// Unlike the GetBoundItems postfix, this keeps null entries so list positions line up with
        /// slot indices.
        /// </summary>
        internal static void Fill(HotkeyBar bar, Player player, List<ItemDrop.ItemData> items)
        {
            if (!IsOurs(bar) || player == null || items == null) return;
            items.Clear();
            var slotItems = GetItems(player, bar);
            for (var i = 0; i < slotItems.Length; i++) items.Add(slotItems[i]);
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class LanmelinQuickBarHudControllerPatch
    {
        /// <summary>
        /// Keyboard hotkeys are handled before the HUD updates. Errors are swallowed so the HUD
        /// update still runs.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                var player = Player.m_localPlayer;
                if (player != null) LanmelinQuickBarUI.TryHandleKeyboardHotkeysEarly(player);
            }
            catch { }
        }

        /// <summary>
        /// The gamepad controller state is updated first, and the selection visuals are then
        /// refreshed from it.
        /// </summary>
        private static void Postfix()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            LanmelinQuickBarUI.UpdateGamepadBarController(player);
            LanmelinQuickBarUI.RefreshSelectionVisualsForController(player);
        }
    }

    [HarmonyPatch(typeof(Hud), "OnDestroy")]
    internal static class LanmelinQuickBarHudDestroyPatch
    {
        /// <summary>
        /// Clears the quick bar UI state when the HUD is destroyed.
        /// </summary>
        private static void Postfix() => LanmelinQuickBarUI.Reset();
    }
}
