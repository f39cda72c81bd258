/*
 * Harmony patches that let a controller use extra equipment slots in the inventory and the
 * add-on's overlays. While the appearance or recycle overlay has focus, prefixes on ZInput make
 * button reads return false and stick reads return zero. The exception is an own-input read window
 * from LanmelinOverlayGamepad, which EquipmentSlotsGamepadPatch opens around its own reads.
 * InventoryGrid.UpdateGamepad is prefixed twice: the higher-priority patch handles JoyUse drops of
 * container items onto equipment slots, and the other moves the selection. Minimap patches toggle
 * the map from the raw JoyMap action.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyviLio
{
    /// <summary>
    /// Decides which ZInput reads the isolation prefixes suppress; both checks read
    /// LanmelinOverlayGamepad's focus flags and own-input flag on every call.
    /// </summary>
    internal static class LanmelinControllerInputIsolation
    {
        internal static bool ShouldBlockButton(string name)
        {
            // Reads made by the add-on itself between BeginOwnInputRead and EndOwnInputRead pass
            // through, so its overlay navigation still sees the buttons that are hidden from the
            // game.
            if (LanmelinOverlayGamepad.IsOwnInputRead)
            {
                return false;
            }

            // Only own ZInput while an overlay (appearance/recycle) is focused.
            if (!LanmelinOverlayGamepad.IsAppearanceFocused && !LanmelinOverlayGamepad.IsRecycleFocused)
            {
                return false;
            }

            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // JoyMap is never blocked, so the map button still reaches the game while an overlay
            // has focus.
            if (string.Equals(name, "JoyMap", StringComparison.Ordinal))
            {
                return false;
            }

            // Only names starting with Joy are blocked. For example, JoyButtonA is blocked while
            // the recycle overlay is focused, but a name without that prefix passes.
            return name.StartsWith("Joy", StringComparison.Ordinal);
        }

        internal static bool ShouldBlockStick()
        {
            return !LanmelinOverlayGamepad.IsOwnInputRead && (LanmelinOverlayGamepad.IsAppearanceFocused || LanmelinOverlayGamepad.IsRecycleFocused);
        }
    }

    /// <summary>
    /// Priority 3000 orders this prefix ahead of lower-priority prefixes on the same method.
    /// Returning false skips the original GetButtonDown and reports the button as not pressed.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
    [HarmonyPriority(3000)]
    internal static class LanmelinZInputGetButtonDownIsolationPatch
    {
        private static bool Prefix(string name, ref bool __result)
        {
            if (!LanmelinControllerInputIsolation.ShouldBlockButton(name))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The same rule as the GetButtonDown patch, applied to the held state of a button.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetButton")]
    [HarmonyPriority(3000)]
    internal static class LanmelinZInputGetButtonIsolationPatch
    {
        private static bool Prefix(string name, ref bool __result)
        {
            if (!LanmelinControllerInputIsolation.ShouldBlockButton(name))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The same rule as the GetButtonDown patch, applied to button release.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
    [HarmonyPriority(3000)]
    internal static class LanmelinZInputGetButtonUpIsolationPatch
    {
        private static bool Prefix(string name, ref bool __result)
        {
            if (!LanmelinControllerInputIsolation.ShouldBlockButton(name))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    // Re-drives the map toggle from the raw JoyMap action when Minimap.Update did not toggle it natively.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class LanmelinMinimapJoyMapRecoveryPatch
    {
        /// <summary>
        /// These are resolved once when the class is initialised. Each may be null, and every
        /// helper checks for null before using one.
        /// </summary>
        private static readonly MethodInfo GetButtonDefMethod =
            AccessTools.Method(typeof(ZInput), "GetButtonDef", new Type[] { typeof(string) });
        private static readonly FieldInfo MapModeField =
            AccessTools.Field(typeof(Minimap), "m_mode");
        private static readonly MethodInfo SetMapModeMethod =
            AccessTools.Method(typeof(Minimap), "SetMapMode");

        /// <summary>
        /// Reads the JoyMap binding's input action directly through its WasPressedThisFrame method,
        /// without going through ZInput.GetButtonDown. ButtonAction is looked up as a property
        /// first and then as a field. Any missing member or exception yields false, and the postfix
        /// then does nothing.
        /// </summary>
        private static bool ReadRawJoyMapDown()
        {
            try
            {
                ZInput zInput = ZInput.instance;
                if (zInput == null || GetButtonDefMethod == null)
                {
                    return false;
                }

                object buttonDef = GetButtonDefMethod.Invoke(zInput, new object[] { "JoyMap" });
                if (buttonDef == null)
                {
                    return false;
                }

                object buttonAction = null;
                PropertyInfo actionProperty = AccessTools.Property(buttonDef.GetType(), "ButtonAction");
                if (actionProperty != null)
                {
                    buttonAction = actionProperty.GetValue(buttonDef, null);
                }
                if (buttonAction == null)
                {
                    FieldInfo actionField = AccessTools.Field(buttonDef.GetType(), "ButtonAction");
                    if (actionField != null)
                    {
                        buttonAction = actionField.GetValue(buttonDef);
                    }
                }

                if (buttonAction == null)
                {
                    return false;
                }

                MethodInfo pressedMethod = AccessTools.Method(buttonAction.GetType(), "WasPressedThisFrame", Type.EmptyTypes);
                return pressedMethod != null && (bool)pressedMethod.Invoke(buttonAction, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the boxed m_mode value, or null when the minimap or field is missing or the read
        /// throws. Callers compare these boxed values with Equals.
        /// </summary>
        private static object ReadMapMode(Minimap minimap)
        {
            try
            {
                return minimap != null && MapModeField != null ? MapModeField.GetValue(minimap) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Withholds a toggle when the game has no map, when the inventory, console, text input or
        /// menu is visible, when chat has focus, when Minimap is in text input, or when the build
        /// search box is focused. Any exception counts as not allowed, which stops the recovery
        /// from toggling.
        /// </summary>
        private static bool NativeMapToggleIsAllowed()
        {
            try
            {
                if (Game.m_noMap)
                {
                    return false;
                }

                if (InventoryGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
                {
                    return false;
                }

                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return false;
                }

                MethodInfo inTextInputMethod = AccessTools.Method(typeof(Minimap), "InTextInput", Type.EmptyTypes);
                if (inTextInputMethod != null && (bool)inTextInputMethod.Invoke(null, null))
                {
                    return false;
                }

                Hud hud = Hud.instance;
                if (hud != null)
                {
                    FieldInfo buildUiField = AccessTools.Field(typeof(Hud), "m_buildUi");
                    object buildUi = buildUiField != null ? buildUiField.GetValue(hud) : null;
                    if (buildUi != null)
                    {
                        PropertyInfo searchFieldProperty = AccessTools.Property(buildUi.GetType(), "SearchFieldFocused");
                        if (searchFieldProperty != null && searchFieldProperty.PropertyType == typeof(bool) &&
                            (bool)searchFieldProperty.GetValue(buildUi, null))
                        {
                            return false;
                        }

                        // Covers builds that expose SearchFieldFocused as a field rather than a
                        // property; this is checked only when no property of that name exists.
                        if (searchFieldProperty == null)
                        {
                            FieldInfo searchFieldField = buildUi.GetType().GetField(
                                "SearchFieldFocused",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (searchFieldField != null && searchFieldField.FieldType == typeof(bool) && (bool)searchFieldField.GetValue(buildUi))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Switches between Large and None by enum name. A current mode of Large targets None;
        /// anything else, such as Small or null, targets Large. It reports success only when m_mode
        /// reads back as different from before.
        /// </summary>
        private static bool TryToggleMap(Minimap minimap, object currentMode)
        {
            try
            {
                if (minimap == null || SetMapModeMethod == null)
                {
                    return false;
                }

                ParameterInfo[] parameters = SetMapModeMethod.GetParameters();
                // Requires exactly one enum parameter so that Enum.Parse can build the argument;
                // otherwise nothing is invoked.
                if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum)
                {
                    return false;
                }

                Type modeType = parameters[0].ParameterType;
                string targetName = currentMode != null &&
                                    string.Equals(currentMode.ToString(), "Large", StringComparison.OrdinalIgnoreCase)
                    ? "None"
                    : "Large";
                object target = Enum.Parse(modeType, targetName, true);
                SetMapModeMethod.Invoke(minimap, new[] { target });

                object after = ReadMapMode(minimap);
                return after != null && !Equals(after, currentMode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Harmony passes this through __state from Prefix to Postfix within the same Update call.
        /// </summary>
        private struct State
        {
            internal bool RawJoyMapDown;
            internal object ModeBefore;
        }

        private static void Prefix(Minimap __instance, out State __state)
        {
            // The raw press is sampled before Minimap.Update runs, and only when a gamepad is
            // active and a toggle is allowed. ModeBefore is the baseline that the postfix compares
            // against.
            __state = new State
            {
                RawJoyMapDown = ZInput.IsGamepadActive() &&
                                NativeMapToggleIsAllowed() &&
                                ReadRawJoyMapDown(),
                ModeBefore = ReadMapMode(__instance)
            };
        }

        private static void Postfix(Minimap __instance, State __state)
        {
            // The allowed check is repeated after Update, so a state change during Update also
            // cancels the recovery.
            if (!__state.RawJoyMapDown || !NativeMapToggleIsAllowed())
            {
                return;
            }

            object modeAfter = ReadMapMode(__instance);
            // A changed mode means Update already handled the press itself, and toggling again
            // here would undo it.
            if (!Equals(modeAfter, __state.ModeBefore))
            {
                return;
            }

            TryToggleMap(__instance, modeAfter);
        }
    }

    [HarmonyPatch]
    [HarmonyPriority(3000)]
    internal static class LanmelinZInputStickAxisIsolationPatch
    {
        /// <summary>
        /// Patches every static float method with one of these names, so each matching stick-axis
        /// overload in the loaded ZInput is covered. A name with no match adds no target.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = new string[]
            {
                "GetJoyLeftStickX",
                "GetJoyLeftStickY",
                "GetJoyRightStickX",
                "GetJoyRightStickY"
            };

            return typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => names.Contains(m.Name) && m.ReturnType == typeof(float));
        }

        /// <summary>
        /// Zero reads as a centred stick. During own-input reads, or when no overlay is focused,
        /// the original method runs.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (!LanmelinControllerInputIsolation.ShouldBlockStick())
            {
                return true;
            }

            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    internal static class EquipmentSlotsGamepadPatch
    {
        /// <summary>
        /// Moves controller focus from this grid to the grid below it. If InventoryGrid has an
        /// OnMoveToLowerInventoryGrid delegate, it is invoked either with no argument or with the
        /// selected position, depending on its signature; any other signature returns false.
        /// Without a delegate, the open container grid is selected directly when it is active.
        /// Exceptions return false.
        /// </summary>
        private static bool TryMoveToLowerInventoryGrid(InventoryGrid grid, Vector2i selected)
        {
            if (grid == null)
            {
                return false;
            }

            try
            {
                FieldInfo callbackField = AccessTools.Field(typeof(InventoryGrid), "OnMoveToLowerInventoryGrid");
                if (callbackField == null)
                {
                    return false;
                }

                Delegate callback = callbackField.GetValue(grid) as Delegate;
                if (callback != null)
                {
                    ParameterInfo[] parameters = callback.Method.GetParameters();
                    if (parameters.Length == 0)
                    {
                        callback.DynamicInvoke(Array.Empty<object>());
                    }
                    else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Vector2i))
                    {
                        callback.DynamicInvoke(new object[] { selected });
                    }
                    else
                    {
                        return false;
                    }

                    return true;
                }

                InventoryGui gui = InventoryGui.instance;
                FieldInfo watchedContainerField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
                InventoryGrid lower = gui != null && watchedContainerField != null
                    ? watchedContainerField.GetValue(gui) as InventoryGrid
                    : null;
                if (lower != null && lower.gameObject.activeInHierarchy)
                {
                    // Width defaults to 8 when the container's inventory can't be read. The column
                    // is clamped into that width, and row 0 is the top row of the lower grid. For
                    // example, selected.x 9 with width 8 gives column 7.
                    int width = 8;
                    FieldInfo inventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
                    Inventory inventory = inventoryField != null ? inventoryField.GetValue(lower) as Inventory : null;
                    if (inventory != null)
                    {
                        width = Mathf.Max(1, InventoryFieldAccess.GetWidth(inventory));
                    }

                    int column = Mathf.Clamp(selected.x, 0, width - 1);
                    Vector2i target = new Vector2i(column, 0);
                    MethodInfo selectMethod = AccessTools.Method(typeof(InventoryGrid), "SetGamepadSelection", new Type[] { typeof(Vector2i) });
                    if (selectMethod != null)
                    {
                        selectMethod.Invoke(lower, new object[] { target });
                    }
                    else
                    {
                        // Used when SetGamepadSelection can't be found by reflection.
                        LanmelinOverlayGamepad.SetNativeGridGamepadSelection(lower, target);
                    }

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Handles controller navigation for the player grid and the open container grid. It acts
        /// only while an overlay is focused or LanmelinOverlayGamepad reports the grid as
        /// controller-active; in every other case it returns true and the native UpdateGamepad
        /// runs.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || __instance == null)
            {
                return true;
            }

            bool isPlayerGrid = __instance == gui.m_playerGrid;
            bool isContainerGrid = false;
            if (gui.IsContainerOpen())
            {
                try
                {
                    // If this comparison throws, isContainerGrid stays false and the native code
                    // handles the grid.
                    isContainerGrid = __instance == LanmelinOverlayGamepad.GetOpenContainerGrid();
                }
                catch
                {
                }
            }

            if (!isPlayerGrid && !isContainerGrid)
            {
                return true;
            }

            if (!LanmelinOverlayGamepad.IsAppearanceFocused && !LanmelinOverlayGamepad.IsRecycleFocused &&
                !LanmelinOverlayGamepad.IsGridControllerActive(__instance))
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return true;
            }

            if (isPlayerGrid)
            {
                try
                {
                    FieldInfo dragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
                    FieldInfo dragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
                    ItemDrop.ItemData dragItem = dragItemField != null ? dragItemField.GetValue(gui) as ItemDrop.ItemData : null;
                    Inventory dragInventory = dragInventoryField != null ? dragInventoryField.GetValue(gui) as Inventory : null;
                    Inventory playerInventory = PlayerInventoryAccess.Get(player);
                    // Applies only to a native drag that started in the player's own inventory.
                    // These reads come before the own-input window, so while an overlay is focused
                    // they are blocked and this branch does not act. Otherwise, with the selection
                    // on a base-grid cell, a direction press goes first to
                    // TryHandleStorageEntryWhileNativeDrag.
                    if (dragItem != null && dragInventory == playerInventory)
                    {
                        bool left = ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft");
                        bool right = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight");
                        bool up = ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp");
                        bool down = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown");
                        Vector2i dragSelected = InventoryFieldAccess.GetSelected(gui.m_playerGrid);
                        if (EquipmentSlotsGridUI.SlotIndexFromPosition(player, dragSelected) < 0 &&
                            (left || right || up || down) &&
                            LanmelinOverlayGamepad.TryHandleStorageEntryWhileNativeDrag(gui.m_playerGrid, player, left, right, up, down))
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                }
            }

            Vector2i selected = InventoryFieldAccess.GetSelected(__instance);
            int slot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, selected);
            // While an overlay is focused, the reads below are wrapped in an own-input window so
            // the isolation patches let them through. The finally block closes the window on every
            // exit, including the early returns and exceptions.
            bool ownInput = LanmelinOverlayGamepad.IsAppearanceFocused || LanmelinOverlayGamepad.IsRecycleFocused;
            if (ownInput)
            {
                LanmelinOverlayGamepad.BeginOwnInputRead();
            }

            try
            {
                bool left = ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft");
                bool right = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight");
                bool up = ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp");
                bool down = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown");
                if (LanmelinOverlayGamepad.TryHandle(__instance, player, selected, left, right, up, down))
                {
                    return false;
                }

                // While an overlay is focused, input that TryHandle declined is still kept from
                // the native grid.
                if (ownInput)
                {
                    return false;
                }
            }
            finally
            {
                if (ownInput)
                {
                    LanmelinOverlayGamepad.EndOwnInputRead();
                }
            }

            // Container grids stop here; quick transfer and equipment-slot neighbours apply only
            // to the player grid.
            if (!isPlayerGrid)
            {
                return true;
            }

            // X pressed with the left trigger held quick-transfers an item that has a marked
            // custom slot. The item comes from the grid's gamepad selection, or from the inventory
            // cell at selected when the selection gives null.
            if (ZInput.GetButtonDown("JoyButtonX") && ZInput.GetButton("JoyLTrigger"))
            {
                ItemDrop.ItemData selectedItem = null;
                try
                {
                    selectedItem = __instance.GetGamepadSelectedItem();
                }
                catch
                {
                }

                if (selectedItem == null)
                {
                    try
                    {
                        selectedItem = __instance.GetInventory()?.GetItemAt(selected.x, selected.y);
                    }
                    catch
                    {
                    }
                }

                if (selectedItem != null && EquipmentSlotsGridUI.GetMarkedSlotIndexForMouse(player, selectedItem) >= 0 &&
                    CustomSlotTransferRules.TryHandleCustomSlotQuickTransfer(InventoryGui.instance, player, selectedItem))
                {
                    return false;
                }
            }

            // Reached only when no overlay is focused, so these reads are not blocked.
            bool directionalLeft = ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft");
            bool directionalRight = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight");
            bool directionalUp = ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp");
            bool directionalDown = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown");
            if (!directionalLeft && !directionalRight && !directionalUp && !directionalDown)
            {
                return true;
            }

            int target = EquipmentSlotsGridUI.FindGamepadNeighbor(player, slot, directionalLeft, directionalRight, directionalUp, directionalDown);
            // Values of -100000 and below encode a base-grid slot as -100000 minus its index. For
            // example, target -100013 with width 8 gives slot 13, which is row 13/8 = 1 and column
            // 13%8 = 5.
            if (target <= -100000)
            {
                int lowerSlot = -100000 - target;
                int width = EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
                InventoryFieldAccess.SetSelected(__instance, new Vector2i(lowerSlot % width, lowerSlot / width));
                return false;
            }

            // A non-negative target is an equipment slot index. Values from -99999 to -1 mean
            // there is no neighbour, and native navigation runs.
            if (target >= 0)
            {
                InventoryFieldAccess.SetSelected(
                    __instance,
                    EquipmentSlotsGridUI.PositionFromSlotIndex(player, target));
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Priority 1400 makes this prefix run before EquipmentSlotsGamepadPatch, which has the default
    /// priority, so a JoyUse drop onto an equipment slot is handled before that patch's navigation.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    [HarmonyPriority(1400)]
    internal static class EquipmentSlotsContainerControllerDropPatch
    {
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragAmountField = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        private static readonly MethodInfo SetupDragItemMethod =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        private static bool Prefix(InventoryGrid __instance)
        {
            if (__instance == null || !ZInput.IsGamepadActive())
            {
                return true;
            }

            if (!ZInput.GetButtonDown("JoyUse"))
            {
                return true;
            }

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || __instance != gui.m_playerGrid)
            {
                return true;
            }

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null)
            {
                return true;
            }

            ItemDrop.ItemData dragItem = DragItemField != null ? DragItemField.GetValue(gui) as ItemDrop.ItemData : null;
            Inventory dragInventory = DragInventoryField != null ? DragInventoryField.GetValue(gui) as Inventory : null;
            // Only drags from another inventory, such as an open container, are handled here;
            // drags within the player's own inventory keep the native behaviour.
            if (dragItem == null || dragInventory == null || dragInventory == playerInventory)
            {
                return true;
            }

            Vector2i playerSelected = InventoryFieldAccess.GetSelected(__instance);
            int playerSlot = EquipmentSlotsGridUI.SlotIndexFromPosition(player, playerSelected);
            // Only equipment slot indices 0 to 39 are accepted, and the dragged item must fit that
            // slot.
            if (playerSlot < 0 || playerSlot >= 40)
            {
                return true;
            }

            if (!EquipmentSlotsGridUI.ItemFitsMigratedSlot(dragItem, playerSlot))
            {
                return true;
            }

            // A positive m_dragAmount replaces the full stack. For example, a stack of 20 with a
            // drag amount of 5 moves 5, while a drag amount of 0 moves all 20.
            int amount = dragItem.m_stack;
            if (DragAmountField != null)
            {
                try
                {
                    object amountValue = DragAmountField.GetValue(gui);
                    if (amountValue is int)
                    {
                        int storedAmount = (int)amountValue;
                        if (storedAmount > 0)
                        {
                            amount = storedAmount;
                        }
                    }
                }
                catch
                {
                }
            }

            if (!CustomSlotTransferRules.TryHandleContainerDirectDrop(player, dragInventory, dragItem, amount, playerSlot))
            {
                return true;
            }

            // The drag is cleared only after the transfer succeeds; a failed transfer leaves both
            // the drag and the native UpdateGamepad as they are.
            ClearDrag(gui);
            return false;
        }

        private static void ClearDrag(InventoryGui gui)
        {
            if (gui == null || SetupDragItemMethod == null)
            {
                return;
            }

            try
            {
                // Ends the drag by passing a null item and null inventory with amount 1 to
                // SetupDragItem.
                SetupDragItemMethod.Invoke(gui, new object[] { null, null, 1 });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Attached to each custom slot through Initialize; a left press on the slot is routed through
    /// the player grid's m_onSelected callback.
    /// </summary>
    internal sealed class EquipmentSlotsCustomSlotMouseDragHandler : MonoBehaviour, IPointerDownHandler
    {
        private static readonly FieldInfo SelectedCallbackField = AccessTools.Field(typeof(InventoryGrid), "m_onSelected");

        /// <summary>
        /// Stays -1 until Initialize runs, and presses are ignored while it is negative.
        /// </summary>
        private int _slotIndex = -1;

        public void Initialize(int slotIndex)
        {
            _slotIndex = slotIndex;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (_slotIndex < 0)
            {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || gui.m_playerGrid == null || SelectedCallbackField == null)
            {
                return;
            }

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null)
            {
                return;
            }

            Vector2i position = EquipmentSlotsGridUI.PositionFromSlotIndex(player, _slotIndex);
            // For an empty slot, item is null, and the callback is still invoked with null.
            ItemDrop.ItemData item = playerInventory.GetItemAt(position.x, position.y);
            try
            {
                Delegate callback = SelectedCallbackField.GetValue(gui.m_playerGrid) as Delegate;
                if (callback == null)
                {
                    return;
                }

                // Shift on a stack larger than 1 opens the split dialog instead of selecting,
                // provided ShowSplitDialog can be found; otherwise it falls through to a plain
                // Select.
                if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && item != null && item.m_stack > 1)
                {
                    MethodInfo splitMethod = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog", new[] { typeof(ItemDrop.ItemData), typeof(Inventory) });
                    if (splitMethod != null)
                    {
                        splitMethod.Invoke(gui, new object[] { item, playerInventory });
                        return;
                    }
                }

                InventoryGrid.Modifier modifier = InventoryGrid.Modifier.Select;
                callback.DynamicInvoke(gui.m_playerGrid, item, position, modifier);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "SetGamepadSelection")]
    internal static class EquipmentSlotsGamepadSelectionPatch
    {
        /// <summary>
        /// A position that maps to an equipment slot is left as it is; any other position is
        /// clamped into the base grid. For example, width 8 and base height 4 turn (10, 6) into (7,
        /// 3).
        /// </summary>
        private static void Prefix(InventoryGrid __instance, ref Vector2i pos)
        {
            if (InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (EquipmentSlotsGridUI.SlotIndexFromPosition(player, pos) >= 0)
            {
                return;
            }

            pos.x = Mathf.Clamp(pos.x, 0, Mathf.Max(0, EquipmentSlotsGridUI.GetInventoryWidthForPatch(player) - 1));
            pos.y = Mathf.Clamp(pos.y, 0, EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player) - 1);
        }

    }

    internal enum LanmelinOverlayDragOwner
    {
        None,
        Appearance,
        Recycle,
        Container,
        NativeWindow
    }

    internal enum LanmelinAppearanceSlot
    {
        Head,
        Chest,
        Legs,
        Cape,
        Other
    }
}
