/*
 * Builds four extra hotbars for cape, ammo, food and mead items by cloning the game's HotKeyBar,
 * and drives their drawing, selection, gamepad navigation, keyboard hotkeys and item use. Update
 * calls EnsureBars once the HUD exists, then RefreshCustomBars, which for each bar runs the
 * private UpdateIcons through reflection, moves the element objects onto their physical slots,
 * rewrites the shortcut labels and stores a contents snapshot. CurrentBar is the shared ownership
 * state: -1 means the vanilla bar owns gamepad selection, and 0 to 3 means a custom bar does.
 * Navigation moves ownership along NavigationOrder and hands it back to a vanilla edge slot when
 * no occupied custom bar is left. Frame-number fields stop one press from being handled twice in a
 * frame, and RefreshingBar tells outside callers which bar UpdateIcons is drawing.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    /// <summary>
    /// All state is static, so one set of bars exists at a time; Reset destroys the clones and
    /// clears the per-bar state so that the next EnsureBars builds them again.
    /// </summary>
    internal static class LanmelinQuickBarUI
    {
        private const float BarGap = 5f;
        /// <summary>
        /// Width in UI units of each of the four cursor edges; EnsureCursorVisual never uses less
        /// than 2.
        /// </summary>
        private const float CursorThickness = 3f;
        private const float QuickBarVerticalGap = 7f;

        /// <summary>
        /// Object names for the clones, indexed by bar number: 0 cape, 1 ammo, 2 food, 3 mead.
        /// Every per-bar array in this class uses the same indexing.
        /// </summary>
        private static readonly string[] BarNames = new[]
        {
            "LanmelinCapeHotBar",
            "LanmelinAmmoHotBar",
            "LanmelinFoodHotBar",
            "LanmelinMeadHotBar"
        };

        /// <summary>
        /// HotkeyBar component of each clone. An entry stays null when the clone had no HotkeyBar
        /// or the bars are not built, and every per-bar path checks for that.
        /// </summary>
        private static readonly HotkeyBar[] Bars = new HotkeyBar[4];
        private static readonly RectTransform[] BarRects = new RectTransform[4];
        private static readonly Text[] BarLabels = new Text[4];
        /// <summary>
        /// Root of each bar's selection frame, created by EnsureCursorVisual as a child of the
        /// bar's RectTransform and shown only on the bar that CurrentBar names.
        /// </summary>
        private static readonly GameObject[] CursorObjects = new GameObject[4];
        /// <summary>
        /// Frame in which custom navigation handed selection back to the vanilla bar.
        /// TryHandleVanillaEdgeNavigation returns true during that frame so the same press cannot
        /// move the vanilla bar again.
        /// </summary>
        private static int SuppressVanillaEdgeFrame = -1;
        /// <summary>
        /// Frame in which a gamepad left or right press was already handled. The navigation hook
        /// runs for several HotkeyBar instances each frame, and this keeps the move to one.
        /// </summary>
        private static int GamepadNavigationHandledFrame = -1;
        /// <summary>
        /// Frame in which a keyboard hotkey already fired, so a second call in the same frame
        /// reports success without using the item again.
        /// </summary>
        private static int KeyboardHotkeyHandledFrame = -1;
        /// <summary>
        /// Vanilla selection index recorded when edge navigation leaves the vanilla bar for a
        /// custom bar.
        /// </summary>
        private static int SavedVanillaSelected = 0;
        /// <summary>
        /// Selected index and frame number reported through RecordVanillaSelectionForNavigation.
        /// IsVanillaEdgePressReady accepts an edge press only when this record comes from the frame
        /// just before.
        /// </summary>
        private static int LastObservedVanillaSelected = -1;
        private static int LastObservedVanillaSelectionFrame = -1;
        /// <summary>
        /// Translucent background squares, one per slot of each bar, so empty slots stay visible.
        /// BuildEmptySlotVisuals rebuilds an inner array only when the slot count changes.
        /// </summary>
        private static readonly GameObject[][] EmptySlotObjects = new GameObject[4][];
        /// <summary>
        /// Overlay images for the five food slots and the five mead slots, created lazily by the
        /// overlay renderers and parented to the bar's RectTransform.
        /// </summary>
        private static readonly Image[] FoodOverlayIcons = new Image[5];
        private static readonly Image[] MeadOverlayIcons = new Image[5];

        /// <summary>
        /// FindNextBar walks positions in this array, not bar numbers. Entering from the vanilla
        /// bar starts at position 0 when moving right and at the last position when moving left.
        /// </summary>
        private static readonly int[] NavigationOrder = { 0, 1, 3, 2 }; // CAPE, AMMO, MEAD, FOOD

        /// <summary>
        /// Reflection handles to HotkeyBar's private element list, bound item list, selected index
        /// and icon refresh method. Their uses check for null, so a missing member makes those
        /// calls do nothing.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static readonly FieldInfo ItemsField = AccessTools.Field(typeof(HotkeyBar), "m_items");
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(HotkeyBar), "m_selected");
        private static readonly MethodInfo UpdateIconsMethod = AccessTools.Method(typeof(HotkeyBar), "UpdateIcons");
        /// <summary>
        /// Bar currently inside a reflected UpdateIcons call, or -1. It is set just before the call
        /// and cleared in a finally block, so IsRefreshingCustomBar reports it only during the
        /// call.
        /// </summary>
        private static int RefreshingBar = -1;
        /// <summary>
        /// Original m_gridPos of each item that ProjectPositions rewrote; RestorePositions writes
        /// these values back and clears the map.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Vector2i> ProjectedPositions = new Dictionary<ItemDrop.ItemData, Vector2i>();
        /// <summary>
        /// Physical slot index of each projected item, filled together with ProjectedPositions and
        /// cleared together with it.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, int> ProjectedSlotPositions = new Dictionary<ItemDrop.ItemData, int>();
        /// <summary>
        /// Last recorded item references and stack sizes per bar, written by RememberBarContents.
        /// ForceRefreshBar sets an entry to null to mark that bar as not yet recorded.
        /// </summary>
        private static readonly ItemDrop.ItemData[][] LastBarItems = new ItemDrop.ItemData[4][];
        private static readonly int[][] LastBarStacks = new int[4][];
        /// <summary>
        /// -2 means nothing has been recorded yet. RememberBarContents writes -1 when the player
        /// has no slot state, so the two cases stay apart.
        /// </summary>
        private static int LastCapeActive = -2;
        private static ItemDrop.ItemData LastAmmoActive = null;
        private static ItemDrop.ItemData LastNativeCapeActive = null;
        private static ItemDrop.ItemData LastNativeAmmoActive = null;
        /// <summary>
        /// Set once EnsureBars has cloned the bars, and cleared only by Reset. The public entry
        /// points return early while it is false.
        /// </summary>
        private static bool Built;
        /// <summary>
        /// Owner of gamepad selection: -1 for the vanilla bar, 0 to 3 for a custom bar.
        /// </summary>
        private static int CurrentBar = -1;
        /// <summary>
        /// Physical slot of the cursor on each bar. The value can include empty positions, so an
        /// index of 2 on the food bar is the third cell even if the first is empty. -1 means no
        /// slot.
        /// </summary>
        private static readonly int[] CurrentSlot = new int[4];
        /// <summary>
        /// Selected item per bar, kept by reference so that the cape and ammo selection can follow
        /// an item to another slot. null means nothing is selected.
        /// </summary>
        private static readonly ItemDrop.ItemData[] CurrentSelectedItems = new ItemDrop.ItemData[4];
        /// <summary>
        /// Set to 2 when an item is used through SetQuickBarSelectionForUse, and to 0 when a bar is
        /// selected or reset.
        /// </summary>
        private static readonly int[] ExplicitSelectionFrames = new int[4];
        /// <summary>
        /// Per-bar flag that blocks falling back to the item the game has equipped.
        /// SyncCursorToSelectedItem sets it when a remembered ammo item, or a released cape, leaves
        /// the bar.
        /// </summary>
        private static readonly bool[] NativeSelectionSuppressed = new bool[4];

        /// <summary>
        /// Identity comparison against the HUD child named HotKeyBar. It returns false while the
        /// HUD does not exist, because GetVanillaBar then returns null.
        /// </summary>
        internal static bool IsVanillaBar(HotkeyBar bar)
        {
            return bar != null && ReferenceEquals(bar, GetVanillaBar());
        }

        /// <summary>
        /// True only for the exact HotkeyBar instances held in Bars; a null argument is never
        /// matched against the null entries of an unbuilt array.
        /// </summary>
        internal static bool IsCustomBar(HotkeyBar bar)
        {
            if (bar == null)
                return false;

            for (int i = 0; i < Bars.Length; i++)
            {
                if (ReferenceEquals(Bars[i], bar))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the vanilla bar by child name under the HUD root on every call, so a rebuilt
        /// HUD is found without any cached reference.
        /// </summary>
        internal static HotkeyBar GetVanillaBar()
        {
            if (Hud.instance?.m_rootObject == null)
                return null;

            Transform vanilla = Hud.instance.m_rootObject.transform.Find("HotKeyBar");
            if (vanilla == null)
                return null;

            return vanilla.GetComponent<HotkeyBar>();
        }

        /// <summary>
        /// Writes the private m_selected field; reflection failures are swallowed, so callers
        /// cannot tell whether the write happened.
        /// </summary>
        private static void SetSelected(HotkeyBar bar, int value)
        {
            if (bar == null || SelectedField == null)
                return;
            try { SelectedField.SetValue(bar, value); } catch { }
        }

        /// <summary>
        /// Number of UI elements in the bar's private list, or 0 when the list is missing or
        /// unreadable. Callers turn 0 into a last index of 0 with Mathf.Max.
        /// </summary>
        private static int GetElementCount(HotkeyBar bar)
        {
            if (bar == null || ElementsField == null)
                return 0;
            try
            {
                var elements = ElementsField.GetValue(bar) as System.Collections.IList;
                return elements != null ? elements.Count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns -1 when the field is missing, unreadable or not an int. The navigation code
        /// turns a negative value into 0, the left edge.
        /// </summary>
        private static int GetSelected(HotkeyBar bar)
        {
            if (bar == null || SelectedField == null)
                return -1;
            try
            {
                object val = SelectedField.GetValue(bar);
                return val is int i ? i : -1;
            }
            catch
            {
                return -1;
            }
        }

        

        internal static int GetSelectedForNavigation(HotkeyBar bar) =>
            GetSelected(bar);

        /// <summary>
        /// Called with the vanilla bar's selection for the current frame. IsVanillaEdgePressReady
        /// needs a record stamped with the previous frame, so a call is needed on each frame the
        /// vanilla bar is checked.
        /// </summary>
        internal static void RecordVanillaSelectionForNavigation(int selected)
        {
            LastObservedVanillaSelectionFrame = UnityEngine.Time.frameCount;
            LastObservedVanillaSelected = selected;
        }

        /// <summary>
        /// Fixed-length slot arrays per bar: 2 capes, 3 ammo, 5 food, 5 mead, where null marks an
        /// empty slot. These lengths match the hotkey counts and the counts array in LayoutBars, so
        /// a slot index is also a hotkey index and a cell index.
        /// </summary>
        static ItemDrop.ItemData[] GetItems(Player player, int bar)
        {
            switch (bar)
            {
                case 0:
                    // Copies the item of each cape slot into a new two-element array. Without slot
                    // state the array stays all null, so the cape bar counts as empty.
                    var st = SlotState.Get(player);
                    var capes = new ItemDrop.ItemData[2];
                    if (st != null)
                        for (int i = 0; i < capes.Length && i < st.Capes.Length; i++)
                            capes[i] = st.Capes[i].Item;
                    return capes;
                case 1:
                    // When the registered slot set does not exist, the bar gets a zero-length
                    // array and so has no capacity at all, unlike a bar whose slots are merely
                    // empty.
                    return QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.ammo.slot", 3) ?? new ItemDrop.ItemData[0];
                case 2:
                    return QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.food.slot", 5) ?? new ItemDrop.ItemData[0];
                case 3:
                    return QuickSlotState.GetExistingRegistered(player, "com.brinolix.equipmentslots.mead.slot", 5) ?? new ItemDrop.ItemData[0];
                default:
                    return new ItemDrop.ItemData[0];
            }
        }

        /// <summary>
        /// Capacity of the bar, counting empty slots and always read for the local player. Example:
        /// the cape bar gives 2 even when both capes are missing.
        /// </summary>
        private static int GetBarCount(int bar) => GetItems(Player.m_localPlayer, bar)?.Length ?? 0;

        /// <summary>
        /// Number of non-null slots. FindNextBar skips bars where this is 0, and gamepad navigation
        /// treats such a bar as an empty segment.
        /// </summary>
        private static int GetOccupiedCount(Player player, int bar)
        {
            var items = GetItems(player, bar);
            if (items == null)
                return 0;

            int count = 0;
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Index of the first non-null slot, or -1 when the bar is empty; used when a bar is
        /// entered moving right.
        /// </summary>
        private static int FindFirstOccupiedSlot(Player player, int bar)
        {
            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Index of the last non-null slot, or -1; used when a bar is entered moving left.
        /// </summary>
        private static int FindLastOccupiedSlot(Player player, int bar)
        {
            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
            for (int i = items.Length - 1; i >= 0; i--)
            {
                if (items[i] != null)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Searches forward from current + 1, raised to 0 if lower, so current -1 searches from the
        /// start. Example: slots [a, null, c] with current 0 give 2; with current 2 they give -1.
        /// </summary>
        private static int FindNextOccupiedSlot(Player player, int bar, int current)
        {
            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
            int start = current + 1;

            if (start < 0)
                start = 0;

            for (int i = start; i < items.Length; i++)
            {
                if (items[i] != null)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Searches backward from current - 1, lowered to the last index if higher, so a stale
        /// large index still searches from the end. Example: slots [a, null, c] with current 2 give
        /// 0.
        /// </summary>
        private static int FindPreviousOccupiedSlot(Player player, int bar, int current)
        {
            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];

            int start = current - 1;
            if (start >= items.Length)
                start = items.Length - 1;

            for (int i = start; i >= 0; i--)
            {
                if (items[i] != null)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the next bar number with at least one item in the given direction (+1 right, -1
        /// left), or -1 when the row is exhausted. Example: from ammo (position 1) moving right it
        /// checks mead, then food, and skips mead if mead is empty.
        /// </summary>
        private static int FindNextBar(Player player, int current, int direction)
        {
            int orderIndex = Array.IndexOf(NavigationOrder, current);

            if (orderIndex >= 0)
            {
                for (int i = orderIndex + direction; i >= 0 && i < NavigationOrder.Length; i += direction)
                {
                    int candidate = NavigationOrder[i];
                    if (GetOccupiedCount(player, candidate) > 0)
                        return candidate;
                }

                // -1 tells the caller to hand selection back to a vanilla edge slot.
                return -1;
            }

            // Vanilla was the active edge; custom navigation begins from the outermost custom bar.
            int start = direction > 0 ? 0 : NavigationOrder.Length - 1;

            for (int i = start; i >= 0 && i < NavigationOrder.Length; i += direction)
            {
                int candidate = NavigationOrder[i];
                if (GetOccupiedCount(player, candidate) > 0)
                    return candidate;
            }

            return -1;
        }

        /// <summary>
        /// Reads the configured shortcuts into a new array on each call, so config changes apply at
        /// once. The array lengths 2, 3, 5 and 5 line up with the slot counts from GetItems.
        /// </summary>
        private static KeyboardShortcut[] GetHotkeys(int bar)
        {
            switch (bar)
            {
                case 0:
                    return new[] {
                    CyviLioPlugin.CapeHotkey1.Value,
                    CyviLioPlugin.CapeHotkey2.Value
                };
                case 1:
                    return new[] {
                    CyviLioPlugin.AmmoHotkey1.Value,
                    CyviLioPlugin.AmmoHotkey2.Value,
                    CyviLioPlugin.AmmoHotkey3.Value
                };
                case 2:
                    return new[] {
                    CyviLioPlugin.FoodHotkey1.Value,
                    CyviLioPlugin.FoodHotkey2.Value,
                    CyviLioPlugin.FoodHotkey3.Value,
                    CyviLioPlugin.FoodHotkey4.Value,
                    CyviLioPlugin.FoodHotkey5.Value
                };
                case 3:
                    return new[] {
                    CyviLioPlugin.MeadHotkey1.Value,
                    CyviLioPlugin.MeadHotkey2.Value,
                    CyviLioPlugin.MeadHotkey3.Value,
                    CyviLioPlugin.MeadHotkey4.Value,
                    CyviLioPlugin.MeadHotkey5.Value
                };
                default:
                    return Array.Empty<KeyboardShortcut>();
            }
        }

        /// <summary>
        /// Does nothing until the bars are built, so callers may run before the HUD exists.
        /// </summary>
        internal static void RefreshSelectionVisualsForController(Player player)
        {
            if (player == null || !Built)
                return;

            RefreshSelectionVisuals(player);
        }

        /// <summary>
        /// Returns true on any later call within a frame in which a hotkey already fired, so
        /// separate callers do not use the item twice. A frame with no match is checked again on
        /// each call.
        /// </summary>
        internal static bool TryHandleKeyboardHotkeysEarly(Player player)
        {
            if (KeyboardHotkeyHandledFrame == Time.frameCount)
                return true;

            bool handled = TryHandleKeyboardHotkeys(player);
            if (handled)
                KeyboardHotkeyHandledFrame = Time.frameCount;

            return handled;
        }

        /// <summary>
        /// The main key must go down this frame and every modifier must be held. Other held keys
        /// are not checked, so Alt+1 also fires while Shift is held. A shortcut with no main key
        /// never fires.
        /// </summary>
        private static bool IsKeyboardShortcutDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || ZInput.instance == null)
                return false;

            if (!ZInput.GetKeyDown(shortcut.MainKey, true))
                return false;

            if (shortcut.Modifiers != null)
            {
                foreach (var modifier in shortcut.Modifiers)
                {
                    if (modifier != KeyCode.None && !ZInput.GetKey(modifier, true))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the bars in index order and the slots in order, and stops after the first
        /// shortcut that matches an occupied slot, so only one item is used per frame.
        /// </summary>
        private static bool TryHandleKeyboardHotkeys(Player player)
        {
            if (player == null || !IsHotbarInputActive())
                return false;

            for (int bar = 0; bar < Bars.Length; bar++)
            {
                var items = GetItems(player, bar);
                var hotkeys = GetHotkeys(bar);
                // Only slots that have both an item entry and a configured shortcut are checked.
                int count = Mathf.Min(items != null ? items.Length : 0, hotkeys.Length);

                for (int index = 0; index < count; index++)
                {
                    // A shortcut on an empty slot is ignored rather than consumed.
                    if (items[index] == null)
                        continue;

                    if (!IsKeyboardShortcutDown(hotkeys[index]))
                        continue;

                    TryUse(player, bar, index);
                    // A hotkey press also moves gamepad ownership to that bar, so a later D-pad
                    // use acts on the same bar.
                    CurrentBar = bar;

                    // Cape and ammo follow the item that is actually selected or equipped after
                    // use; food and mead put the cursor on the pressed slot.
                    if (bar == 0 || bar == 1)
                    {
                        SyncCursorToSelectedItem(player, bar);
                        RefreshSelectionVisuals(player);
                    }
                    else
                    {
                        // SelectCustomBar with first set to false overwrites CurrentSlot with the
                        // last occupied slot, so the pressed index is written both before and
                        // after that call.
                        CurrentSlot[bar] = index;
                        SelectCustomBar(bar, false);
                        CurrentSlot[bar] = index;
                        UpdateCursorVisual(
                            bar,
                            index,
                            Mathf.Max(
                                40f,
                                GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f));
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the label text for a shortcut. Example: Alpha3 gives "3", and LeftAlt with Alpha1
        /// gives "Alt+1". Other modifiers use their KeyCode names, and a shortcut with no main key
        /// gives an empty label.
        /// </summary>
        private static string GetHotkeyDisplay(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
                return string.Empty;
            string mainKey = shortcut.MainKey.ToString().Replace("Alpha", "");
            if (shortcut.Modifiers != null && shortcut.Modifiers.Any())
            {
                string mods = string.Join("+", shortcut.Modifiers.Select(k => k == KeyCode.LeftAlt || k == KeyCode.RightAlt ? "Alt" : k.ToString()));
                return mods + "+" + mainKey;
            }
            return mainKey;
        }

        /// <summary>
        /// Reads the element's m_go field by reflection on its runtime type; returns null when the
        /// element or the field is missing.
        /// </summary>
        private static GameObject GetElementGameObject(object element)
        {
            if (element == null)
                return null;
            var goField = element.GetType().GetField("m_go", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return goField?.GetValue(element) as GameObject;
        }

        /// <summary>
        /// Writes one shortcut label per element of a bar, creating a small text child once and
        /// reusing it after that.
        /// </summary>
        private static void UpdateShortcutLabels(int bar)
        {
            var hotBar = Bars[bar];
            if (hotBar == null || ElementsField == null)
                return;

            IList elements = ElementsField.GetValue(hotBar) as IList;
            if (elements == null)
                return;

            var hotkeys = GetHotkeys(bar);
            var items = GetItems(Player.m_localPlayer, bar) ?? new ItemDrop.ItemData[0];

            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                GameObject go = GetElementGameObject(element);
                if (go == null)
                    continue;

                // Blanks every child Text whose name mentions a key or binding. The
                // LanmelinShortcut child also matches "shortcut", so it is blanked here and
                // written again further down on each pass.
                foreach (var text in go.GetComponentsInChildren<Text>(true))
                {
                    string n = text.gameObject.name.ToLowerInvariant();
                    if (n.Contains("key") || n.Contains("shortcut") || n.Contains("binding") || n.Contains("hotkey"))
                        text.text = string.Empty;
                }

                // Looking the child up by name avoids adding another label on every refresh.
                var keyTransform = go.transform.Find("LanmelinShortcut");
                GameObject keyObject;
                if (keyTransform == null)
                {
                    keyObject = new GameObject("LanmelinShortcut", typeof(RectTransform), typeof(Text));
                    keyObject.transform.SetParent(go.transform, false);
                }
                else
                {
                    keyObject = keyTransform.gameObject;
                }

                RectTransform keyRT = keyObject.GetComponent<RectTransform>();
                // Anchored and pivoted at the bottom centre of the element, 60 by 12 units, so the
                // label sits along the bottom edge of the cell.
                keyRT.anchorMin = new Vector2(0.5f, 0f);
                keyRT.anchorMax = new Vector2(0.5f, 0f);
                keyRT.pivot = new Vector2(0.5f, 0f);
                keyRT.anchoredPosition = new Vector2(0f, 0f);
                keyRT.sizeDelta = new Vector2(60f, 12f);
                keyRT.localScale = Vector3.one;

                Text keyText = keyObject.GetComponent<Text>();
                keyText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                keyText.fontSize = 6;
                keyText.fontStyle = FontStyle.Normal;
                keyText.alignment = TextAnchor.MiddleCenter;
                keyText.color = Color.white;
                keyText.horizontalOverflow = HorizontalWrapMode.Overflow;
                keyText.verticalOverflow = VerticalWrapMode.Overflow;
                keyText.raycastTarget = false;

                // The label for element i uses hotkey i. Elements past the item array or past the
                // hotkey list get an empty label.
                int logicalIndex = i < items.Length ? i : -1;
                keyText.text = logicalIndex >= 0 && logicalIndex < hotkeys.Length
                    ? GetHotkeyDisplay(hotkeys[logicalIndex])
                    : string.Empty;
            }
        }

        /// <summary>
        /// False while the inventory, menu, free-fly camera, map, store, console, build-piece
        /// selection, chat input or a radial menu is active, so hotbar input does not leak into
        /// them.
        /// </summary>
        private static bool IsHotbarInputActive()
        {
            if (InventoryGui.IsVisible() || Menu.IsVisible() || GameCamera.InFreeFly() || Minimap.IsOpen() || StoreGui.IsVisible() || Console.IsVisible() || Hud.IsPieceSelectionVisible())
                return false;
            if (Chat.instance != null && Chat.instance.HasFocus())
                return false;
            if (Hud.instance != null && Hud.InRadial())
                return false;
            return true;
        }

        /// <summary>
        /// Uses the item under the custom cursor on a hotbar-use or D-pad-up press. Returns true
        /// when the press belongs to a custom bar, including presses that find nothing to use.
        /// </summary>
        internal static bool HandleGamepadHotbarUse(Player player)
        {
            if (player == null || CurrentBar < 0 || CurrentBar >= Bars.Length)
                return false;

            if (!IsHotbarInputActive())
                return false;

            if (!ZInput.GetButtonDown("JoyHotbarUse") && !ZInput.GetButtonDown("JoyDPadUp"))
                return false;

            // A bar with no capacity consumes the press without doing anything.
            if (GetBarCount(CurrentBar) <= 0)
                return true;

            int bar = CurrentBar;
            int slot = CurrentSlot[bar];
            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];

            // If the stored slot is out of range or now empty, the cursor moves to the first
            // occupied slot; if there is none, the press is consumed with no effect.
            if (slot < 0 || slot >= items.Length || items[slot] == null)
            {
                slot = -1;

                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null)
                    {
                        slot = i;
                        break;
                    }
                }

                if (slot < 0)
                    return true;

                CurrentSlot[bar] = slot;
                CurrentSelectedItems[bar] = items[slot];
            }

            TryUse(player, bar, slot);

            // For cape and ammo the used slot stays selected when its item is still there after
            // use; the compact selected index and the cursor are written again to match.
            if (bar == 0 || bar == 1)
            {
                var refreshedItems = GetItems(player, bar) ?? new ItemDrop.ItemData[0];

                // Keep the used slot selected and move the cursor onto it.
                if (slot >= 0 && slot < refreshedItems.Length && refreshedItems[slot] != null)
                {
                    CurrentSlot[bar] = slot;
                    CurrentSelectedItems[bar] = refreshedItems[slot];
                    NativeSelectionSuppressed[bar] = false;
                    if (Bars[bar] != null)
                        SetSelected(Bars[bar], GetCompactSelectedIndex(player, bar));
                    float slotSize = Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);
                    UpdateCursorVisual(bar, slot, slotSize);
                }
                RefreshSelectionVisuals(player);
            }
            else
            {
                // Food and mead keep the cursor on the slot that was used, even if using it
                // emptied the slot.
                CurrentSlot[bar] = slot;
            }


            // Clears both buttons so that later code in the same frame does not treat the press as
            // new. A failure of either reset is ignored.
            try { ZInput.ResetButtonStatus("JoyHotbarUse"); } catch { }
            try { ZInput.ResetButtonStatus("JoyDPadUp"); } catch { }
            return true;
        }

        /// <summary>
        /// Example: with 8 vanilla elements, last is 7. A right press counts only when selected is
        /// at least 7 and the previous frame recorded the same 7; a left press needs selected 0
        /// recorded in the previous frame.
        /// </summary>
        private static bool IsVanillaEdgePressReady(HotkeyBar vanilla, int selected, int last, bool right, bool left)
        {
            if (vanilla == null)
                return false;

            // Important: do NOT trust the selected+button snapshot by itself.
            // Valheim can reuse the same selected index every frame while
            // JoyHotbarRight / JoyHotbarLeft stays down over a data-empty edge slot.
            // In that case selected+JoyButtonDown matches every frame, which creates
            // the loop: CAPES -> vanilla edge -> AMMO -> CAPES -> ...
            //
            // A fresh press is readable only when the previous vanilla frame already
            // observed this same selected index. This preserves a manual second press
            // after selecting the edge slot, but suppresses held auto-repeat.
            return LastObservedVanillaSelectionFrame == Time.frameCount - 1 &&
                   LastObservedVanillaSelected == selected &&
                   (
                       (right && selected >= last) ||
                       (left && selected <= 0)
                   );
        }

        /// <summary>
        /// Handles gamepad left and right presses for the bar given in instance. There are three
        /// cases: an empty custom bar, a custom bar that owns the cursor, and the vanilla bar at an
        /// outer edge. Returns true when this call used the press.
        /// </summary>
        internal static bool TryHandleGamepadNavigationBeforeHotkeyBarUpdate(Player player, HotkeyBar instance)
        {
            if (player == null || instance == null || !IsHotbarInputActive())
                return false;

            if (!ZInput.IsGamepadActive())
                return false;

            // HotkeyBar.UpdateIcons is also used for display. Handle navigation once per frame,
            // but still suppress vanilla updates when vanilla is active.
            if (GamepadNavigationHandledFrame == Time.frameCount)
                return instance == GetVanillaBar();

            // Builds the bars lazily, because the HUD may not exist when the first input arrives.
            EnsureBars();
            if (!Built)
                return false;

            bool left = ZInput.GetButtonDown("JoyHotbarLeft");
            bool right = ZInput.GetButtonDown("JoyHotbarRight");

            if (!left && !right)
                return false;

            var vanilla = GetVanillaBar();
            if (vanilla == null)
                return false;

            // Empty custom bar behaves like a vanilla-sized empty segment.
            if (CurrentBar >= 0 && CurrentBar < Bars.Length && GetOccupiedCount(player, CurrentBar) == 0)
            {
                // Only the call for the vanilla bar performs this jump, so the move happens once
                // even though every bar runs this hook.
                if (instance != vanilla)
                    return false;

                // Moving right continues toward food and moving left toward cape, skipping bars
                // with no items.
                int next = FindNextBar(player, CurrentBar, right ? 1 : -1);

                if (next >= 0)
                {
                    CurrentBar = next;
                    SelectCustomBar(CurrentBar, right);
                }
                else
                {
                    CurrentBar = -1;
                    // Leaving to the right lands on vanilla slot 0 and leaving to the left lands
                    // on the last vanilla slot. Example: with 8 elements, a left exit selects 7.
                    int edge = right ? 0 : Mathf.Max(0, GetElementCount(vanilla) - 1);
                    SetSelected(vanilla, edge);
                    // Marks this frame so TryHandleVanillaEdgeNavigation does not act on the same
                    // press.
                    SuppressVanillaEdgeFrame = Time.frameCount;
                }

                GamepadNavigationHandledFrame = Time.frameCount;
                return true;
            }

            // Custom cursor owns the state.
            if (CurrentBar >= 0 && CurrentBar < Bars.Length)
            {
                int bar = CurrentBar;

                // Only the call for the owning custom bar moves the cursor; calls for other bars
                // leave the press alone.
                if (instance != Bars[bar])
                    return false;

                var hotBar = Bars[bar];
                var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
                int slot = CurrentSlot[bar];

                // The stored slot is stale, for example because its item was used up. The cursor
                // is placed again on the first occupied slot when moving right, or on the last one
                // when moving left.
                if (slot < 0 || slot >= items.Length || items[slot] == null)
                {
                    slot = right ? FindFirstOccupiedSlot(player, bar) : FindLastOccupiedSlot(player, bar);

                    // The bar emptied out completely, so the press moves on to the next occupied
                    // bar or to the vanilla edge.
                    if (slot < 0)
                    {
                        int next = FindNextBar(player, bar, right ? 1 : -1);

                        if (next >= 0)
                        {
                            CurrentBar = next;
                            SelectCustomBar(CurrentBar, right);
                        }
                        else
                        {
                            CurrentBar = -1;
                            SetSelected(hotBar, -1);
                            int edge = right ? 0 : Mathf.Max(0, GetElementCount(vanilla) - 1);
                            SetSelected(vanilla, edge);
                            SuppressVanillaEdgeFrame = Time.frameCount;
                        }

                        GamepadNavigationHandledFrame = Time.frameCount;
                        return true;
                    }

                    CurrentSlot[bar] = slot;
                    CurrentSelectedItems[bar] = items[slot];
                    NativeSelectionSuppressed[bar] = false;

                    float slotSize = Mathf.Max(40f, vanilla.GetComponent<RectTransform>()?.rect.height ?? 40f);
                    SetSelected(hotBar, GetCompactSelectedIndex(player, bar));
                    UpdateCursorVisual(bar, slot, slotSize);
                    GamepadNavigationHandledFrame = Time.frameCount;
                    return true;
                }

                // Moving right goes to the next occupied slot on this bar, then to the next bar
                // with items, and finally to vanilla slot 0.
                if (right)
                {
                    int nextSlot = FindNextOccupiedSlot(player, bar, slot);

                    if (nextSlot >= 0)
                    {
                        CurrentSlot[bar] = nextSlot;
                        CurrentSelectedItems[bar] = items[nextSlot];
                        NativeSelectionSuppressed[bar] = false;

                        float slotSize = Mathf.Max(40f, vanilla.GetComponent<RectTransform>()?.rect.height ?? 40f);
                        SetSelected(hotBar, GetCompactSelectedIndex(player, bar));
                        UpdateCursorVisual(bar, nextSlot, slotSize);
                        GamepadNavigationHandledFrame = Time.frameCount;
                        return true;
                    }

                    int next = FindNextBar(player, bar, 1);

                    if (next >= 0)
                    {
                        CurrentBar = next;
                        SelectCustomBar(CurrentBar, true);
                        GamepadNavigationHandledFrame = Time.frameCount;
                        return true;
                    }

                    // No further custom bar and no further vanilla slots: pass to vanilla edge.
                    CurrentBar = -1;
                    // The custom bar's selection is cleared before vanilla gets slot 0, so both
                    // bars never show a selection at once.
                    SetSelected(hotBar, -1);
                    SetSelected(vanilla, 0);
                    SuppressVanillaEdgeFrame = Time.frameCount;
                    GamepadNavigationHandledFrame = Time.frameCount;
                    return true;
                }

                // Moving left mirrors the right-hand case: previous occupied slot, then the
                // previous bar with items, then the last vanilla slot.
                int previousSlot = FindPreviousOccupiedSlot(player, bar, slot);

                if (previousSlot >= 0)
                {
                    CurrentSlot[bar] = previousSlot;
                    CurrentSelectedItems[bar] = items[previousSlot];
                    NativeSelectionSuppressed[bar] = false;
                    float slotSize = Mathf.Max(40f, vanilla.GetComponent<RectTransform>()?.rect.height ?? 40f);
                    SetSelected(hotBar, GetCompactSelectedIndex(player, bar));
                    UpdateCursorVisual(bar, previousSlot, slotSize);
                    GamepadNavigationHandledFrame = Time.frameCount;
                    return true;
                }

                int previousBar = FindNextBar(player, bar, -1);

                if (previousBar >= 0)
                {
                    CurrentBar = previousBar;
                    SelectCustomBar(CurrentBar, false);
                    GamepadNavigationHandledFrame = Time.frameCount;
                    return true;
                }

                CurrentBar = -1;
                SetSelected(hotBar, -1);
                // Example: with 8 vanilla elements this selects 7; with no readable elements it
                // selects 0.
                int previousVanilla = Mathf.Max(0, GetElementCount(vanilla) - 1);
                SetSelected(vanilla, previousVanilla);
                SuppressVanillaEdgeFrame = Time.frameCount;
                GamepadNavigationHandledFrame = Time.frameCount;
                return true;
            }

            // Vanilla is active. Do not manually update vanilla here.
            // Let it draw/bounds-check naturally.
            // Only redirect true steady-state outer-edge presses.
            if (instance == vanilla && CurrentBar < 0)
            {
                // A cleared or unreadable vanilla selection counts as slot 0, so a left press can
                // leave from there.
                int selected = GetSelected(vanilla);
                if (selected < 0)
                    selected = 0;

                int last = Mathf.Max(0, GetElementCount(vanilla) - 1);
                bool atEdge = IsVanillaEdgePressReady(vanilla, selected, last, right, left);

                if (atEdge && right)
                {
                    // Passing -1, which is not in NavigationOrder, starts the search at the cape
                    // end of the row.
                    int next = FindNextBar(player, -1, 1);

                    if (next >= 0)
                    {
                        CurrentBar = next;
                        SelectCustomBar(CurrentBar, true);
                        GamepadNavigationHandledFrame = Time.frameCount;
                        return true;
                    }
                }
                else if (atEdge && left)
                {
                    // Passing Bars.Length starts the search at the food end of the row, which is
                    // the right end.
                    int next = FindNextBar(player, Bars.Length, -1);

                    if (next >= 0)
                    {
                        CurrentBar = next;
                        SelectCustomBar(CurrentBar, false);
                        GamepadNavigationHandledFrame = Time.frameCount;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Second entry point for edge presses on the vanilla bar. It differs from the vanilla
        /// branch above by recording SavedVanillaSelected and by not stamping
        /// GamepadNavigationHandledFrame.
        /// </summary>
        internal static bool TryHandleVanillaEdgeNavigation(Player player, HotkeyBar vanilla)
        {
            if (player == null || vanilla == null || !IsVanillaBar(vanilla))
                return false;

            if (!ZInput.IsGamepadActive() || !IsHotbarInputActive())
                return false;

            // In the frame a custom bar handed selection back, the press is reported as handled so
            // the vanilla bar does not step again.
            if (SuppressVanillaEdgeFrame == Time.frameCount)
                return true;

            // While a custom bar owns the cursor, the vanilla bar's presses are left to the custom
            // navigation path.
            if (CurrentBar >= 0)
                return false;

            EnsureBars();
            if (!Built)
                return false;

            bool left = ZInput.GetButtonDown("JoyHotbarLeft");
            bool right = ZInput.GetButtonDown("JoyHotbarRight");

            if (!left && !right)
                return false;

            int count = GetElementCount(vanilla);
            int last = Mathf.Max(0, count - 1);
            int selected = GetSelected(vanilla);

            if (selected < 0)
                selected = 0;

            bool atEdge = IsVanillaEdgePressReady(vanilla, selected, last, right, left);

            if (atEdge && right)
            {
                int next = FindNextBar(player, -1, 1);
                if (next >= 0)
                {
                    SavedVanillaSelected = selected;
                    CurrentBar = next;
                    SelectCustomBar(CurrentBar, true);
                    return true;
                }
            }
            else if (atEdge && left)
            {
                int next = FindNextBar(player, Bars.Length, -1);
                if (next >= 0)
                {
                    SavedVanillaSelected = selected;
                    CurrentBar = next;
                    SelectCustomBar(CurrentBar, false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Per-frame controller hook. It runs only the keyboard hotkeys, and at most once per frame
        /// because of KeyboardHotkeyHandledFrame.
        /// </summary>
        internal static void UpdateGamepadBarController(Player player)
        {
            if (player == null || !IsHotbarInputActive())
                return;

            if (KeyboardHotkeyHandledFrame != Time.frameCount)
                TryHandleKeyboardHotkeysEarly(player);
        }

        /// <summary>
        /// Redraws the vanilla bar and then only the active custom bar, with item grid positions
        /// rewritten while that bar's UpdateIcons runs.
        /// </summary>
        private static void RefreshSelectionVisuals(Player player)
        {
            if (player == null || UpdateIconsMethod == null)
                return;

            var vanilla = GetVanillaBar();

            if (vanilla != null)
            {
                try
                {
                    // While a custom bar owns the cursor, the vanilla selection is cleared before
                    // vanilla redraws, so only one highlight is visible.
                    if (CurrentBar >= 0 && CurrentBar < Bars.Length)
                        SetSelected(vanilla, -1);

                    UpdateIconsMethod.Invoke(vanilla, new object[] { player });
                }
                catch
                {
                }
            }

            if (CurrentBar < 0 || CurrentBar >= Bars.Length || Bars[CurrentBar] == null)
                return;

            // Only the active custom bar is redrawn, with its items projected
            // onto their logical slot positions for UpdateIcons.
            int bar = CurrentBar;
            RefreshingBar = bar;
            ProjectPositions(player, bar);
            try
            {
                int selected = -1;

                // Only cape and ammo draw a selection through UpdateIcons. Food and mead get -1
                // here and rely on the cursor frame alone.
                if (bar == 0 || bar == 1)
                {
                    ItemDrop.ItemData selectedItem = CurrentSelectedItems[bar];
                    var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];

                    if (selectedItem != null)
                    {
                        for (int i = 0; i < items.Length; i++)
                        {
                            if (ReferenceEquals(items[i], selectedItem))
                            {
                                // The compact index counts only occupied slots. Example: ammo
                                // slots [null, b, c] with c selected give 1, because b sits at
                                // compact index 0.
                                selected = GetCompactSelectedIndex(player, bar);
                                break;
                            }
                        }
                    }
                }

                SetSelected(Bars[bar], selected);
                UpdateIconsMethod.Invoke(Bars[bar], new object[] { player });
            }
            catch
            {
            }
            finally
            {
                // The finally block puts the grid positions back even if UpdateIcons throws, so
                // inventory items do not keep the projected positions.
                RestorePositions();
                RefreshingBar = -1;
            }
        }

        /// <summary>
        /// Moves ownership to the given bar: clears the selection on every custom bar and on the
        /// vanilla bar, then puts the cursor on the first occupied slot, or the last one when first
        /// is false.
        /// </summary>
        private static void SelectCustomBar(int index, bool first)
        {
            for (int i = 0; i < Bars.Length; i++)
                SetSelected(Bars[i], -1);

            var vanilla = GetVanillaBar();

            if (vanilla != null)
                SetSelected(vanilla, -1);

            if (index < 0 || index >= Bars.Length)
                return;

            var bar = Bars[index];
            if (bar == null)
                return;

            var items = GetItems(Player.m_localPlayer, index) ?? new ItemDrop.ItemData[0];
            int slot = -1;

            if (slot < 0)
            {
                slot = first
                    ? FindFirstOccupiedSlot(Player.m_localPlayer, index)
                    : FindLastOccupiedSlot(Player.m_localPlayer, index);
            }

            CurrentSlot[index] = slot;
            CurrentSelectedItems[index] = slot >= 0 && slot < items.Length ? items[slot] : null;
            // With no item to select, falling back to the equipped item is blocked, and the
            // explicit-selection counter is reset.
            NativeSelectionSuppressed[index] = CurrentSelectedItems[index] == null;
            ExplicitSelectionFrames[index] = 0;

            if (slot >= 0)
            {
                SetSelected(bar, GetCompactSelectedIndex(Player.m_localPlayer, index));
                float slotSize = Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);
                UpdateCursorVisual(index, slot, slotSize);
            }
            else
            {
                // An empty bar keeps ownership but shows no cursor; UpdateCursorVisual also sets
                // its CurrentSlot to -1.
                SetSelected(bar, -1);
                UpdateCursorVisual(index, -1, Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f));
            }

            RefreshSelectionVisuals(Player.m_localPlayer);
        }

        /// <summary>
        /// Returns true when the caller should skip the normal update for this bar: the vanilla bar
        /// while a custom bar owns the cursor, and every custom bar at all times.
        /// </summary>
        internal static bool ShouldSuppressVanillaHotbarUpdate(HotkeyBar bar)
        {
            if (bar == null)
                return false;

            var vanilla = GetVanillaBar();

            if (bar == vanilla && CurrentBar >= 0)
            {
                // The native bar must never claim ownership while a custom bar is active.
                // m_selected may remain stale in vanilla, so clear it before any update.
                SetSelected(bar, -1);
                return true;
            }

            if (IsCustomBar(bar))
            {
                // Never let a custom HotkeyBar update select or display slot 0 by itself.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Config entries for each bar's position and scale; an unknown index gives null, and
        /// LayoutBars then uses X 40, Y 85 and scale 1.
        /// </summary>
        private static ConfigEntry<float> GetBarX(int bar)
        {
            switch (bar)
            {
                case 0: return CyviLioPlugin.CapeHotbarX;
                case 1: return CyviLioPlugin.AmmoHotbarX;
                case 2: return CyviLioPlugin.FoodHotbarX;
                case 3: return CyviLioPlugin.MeadHotbarX;
                default: return null;
            }
        }

        private static ConfigEntry<float> GetBarY(int bar)
        {
            switch (bar)
            {
                case 0: return CyviLioPlugin.CapeHotbarY;
                case 1: return CyviLioPlugin.AmmoHotbarY;
                case 2: return CyviLioPlugin.FoodHotbarY;
                case 3: return CyviLioPlugin.MeadHotbarY;
                default: return null;
            }
        }

        private static ConfigEntry<float> GetBarScale(int bar)
        {
            switch (bar)
            {
                case 0: return CyviLioPlugin.CapeHotbarScale;
                case 1: return CyviLioPlugin.AmmoHotbarScale;
                case 2: return CyviLioPlugin.FoodHotbarScale;
                case 3: return CyviLioPlugin.MeadHotbarScale;
                default: return null;
            }
        }

        /// <summary>
        /// Keeps one translucent square per slot under the bar. The set is rebuilt when the count
        /// differs from the existing array; otherwise the squares are resized and moved to the
        /// back.
        /// </summary>
        private static void BuildEmptySlotVisuals(int barIndex, int count, float slotSize)
        {
            if (barIndex < 0 || barIndex >= Bars.Length || BarRects[barIndex] == null)
                return;

            Transform root = BarRects[barIndex].transform;

            // Any change of count destroys the old squares before new ones are made, so no
            // orphaned squares are left under the bar.
            if (EmptySlotObjects[barIndex] == null || EmptySlotObjects[barIndex].Length != count)
            {
                if (EmptySlotObjects[barIndex] != null)
                {
                    for (int i = 0; i < EmptySlotObjects[barIndex].Length; i++)
                    {
                        if (EmptySlotObjects[barIndex][i] != null)
                            UnityEngine.Object.Destroy(EmptySlotObjects[barIndex][i]);
                    }
                }

                EmptySlotObjects[barIndex] = new GameObject[count];

                for (int i = 0; i < count; i++)
                {
                    var slot = new GameObject("LanmelinEmptySlot_" + i, typeof(RectTransform), typeof(Image));
                    slot.transform.SetParent(root, false);

                    var rt = slot.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    rt.sizeDelta = new Vector2(slotSize, slotSize);
                    // Squares sit left to right from the bar's top-left corner. Example: with
                    // slotSize 40, square 2 starts at x 80.
                    rt.anchoredPosition = new Vector2((float)i * slotSize, 0f);

                    var img = slot.GetComponent<Image>();
                    // Black at 28% opacity; raycasts are off so the squares never block clicks.
                    img.color = new Color(0f, 0f, 0f, 0.28f);
                    img.raycastTarget = false;

                    EmptySlotObjects[barIndex][i] = slot;
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    if (EmptySlotObjects[barIndex][i] == null)
                        continue;

                    var rt = EmptySlotObjects[barIndex][i].GetComponent<RectTransform>();
                    rt.sizeDelta = new Vector2(slotSize, slotSize);
                    rt.anchoredPosition = new Vector2((float)i * slotSize, 0f);
                    // Moved to the first sibling so they draw behind the item elements and the
                    // cursor.
                    EmptySlotObjects[barIndex][i].transform.SetAsFirstSibling();
                }
            }
        }

                /// <summary>
                /// Creates the cursor once per bar as an empty root with four white edge images,
                /// then resizes it on each call so it follows changes in slot size.
                /// </summary>
                private static void EnsureCursorVisual(int barIndex, float slotSize)
        {
            if (barIndex < 0 || barIndex >= Bars.Length || BarRects[barIndex] == null)
                return;

            if (CursorObjects[barIndex] == null)
            {
                var cursor = new GameObject("LanmelinQuickBarCursor", typeof(RectTransform));
                cursor.transform.SetParent(BarRects[barIndex].transform, false);

                RectTransform crt = cursor.GetComponent<RectTransform>();
                crt.anchorMin = new Vector2(0f, 1f);
                crt.anchorMax = new Vector2(0f, 1f);
                crt.pivot = new Vector2(0f, 1f);

                // Valheim-like 3-pixel frame: top, bottom, left and right edges.
                for (int i = 0; i < 4; i++)
                {
                    var edge = new GameObject("Edge" + i, typeof(RectTransform), typeof(Image));
                    edge.transform.SetParent(cursor.transform, false);

                    Image img = edge.GetComponent<Image>();
                    img.color = Color.white;
                    img.raycastTarget = false;

                    RectTransform rt = edge.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                }

                CursorObjects[barIndex] = cursor;
            }

            CursorObjects[barIndex].GetComponent<RectTransform>().sizeDelta =
                new Vector2(slotSize, slotSize);

            // The root has no Image, so the four images come back in creation order and indices 0
            // to 3 map to Edge0 to Edge3.
            var images = CursorObjects[barIndex].GetComponentsInChildren<Image>(true);
            float thickness = Mathf.Max(2f, CursorThickness);

            for (int i = 0; i < images.Length; i++)
            {
                RectTransform rt = images[i].GetComponent<RectTransform>();

                switch (i)
                {
                    // Top edge, full slot width, at the top-left corner.
                    case 0:
                        rt.sizeDelta = new Vector2(slotSize, thickness);
                        rt.anchoredPosition = Vector2.zero;
                        break;

                    // Bottom edge. Example: slotSize 40 and thickness 3 place it at y -37, so it
                    // covers -37 to -40.
                    case 1:
                        rt.sizeDelta = new Vector2(slotSize, thickness);
                        rt.anchoredPosition = new Vector2(0f, -slotSize + thickness);
                        break;

                    // Left edge, full slot height, at the top-left corner.
                    case 2:
                        rt.sizeDelta = new Vector2(thickness, slotSize);
                        rt.anchoredPosition = Vector2.zero;
                        break;

                    // Right edge. Example: slotSize 40 and thickness 3 place it at x 37.
                    case 3:
                        rt.sizeDelta = new Vector2(thickness, slotSize);
                        rt.anchoredPosition = new Vector2(slotSize - thickness, 0f);
                        break;
                }
            }

            // Last sibling so the frame draws above the icons; it is shown only on the bar that
            // owns selection.
            CursorObjects[barIndex].transform.SetAsLastSibling();
            CursorObjects[barIndex].SetActive(CurrentBar == barIndex);
        }

        /// <summary>
        /// Moves a bar's cursor to a physical slot and records that slot. A negative slot, or a bar
        /// with no capacity, hides the cursor and stores -1 instead.
        /// </summary>
        private static void UpdateCursorVisual(int barIndex, int selected, float slotSize)
        {
            if (barIndex < 0 || barIndex >= Bars.Length || CursorObjects[barIndex] == null)
                return;

            if (selected < 0 || GetBarCount(barIndex) <= 0)
            {
                CurrentSlot[barIndex] = -1;
                CursorObjects[barIndex].SetActive(false);
                return;
            }

            var rt = CursorObjects[barIndex].GetComponent<RectTransform>();

            // The cursor belongs to the physical custom-bar slot, not to the
            // projected gridPos written momentarily for UpdateIcons. Use the
            // same visual slot width as Valheim's native hotbar (rect height),
            // and clamp to a stale selected index if the bar became shorter.
            int clamped = Mathf.Clamp(selected, 0, Mathf.Max(0, GetBarCount(barIndex) - 1));
            // Example: the ammo bar has capacity 3, so a selected index of 5 is clamped to 2 and
            // the cursor sits at x 2 × 40 = 80.
            rt.anchoredPosition = new Vector2((float)clamped * slotSize, 0f);
            CurrentSlot[barIndex] = clamped;
            // The position is still updated for inactive bars, but the frame is visible only on
            // the owning bar.
            CursorObjects[barIndex].SetActive(CurrentBar == barIndex);
        }

        private static void RepositionHotbarElements(int barIndex, float slotSize)
        {
            if (barIndex < 0 || barIndex >= Bars.Length || Bars[barIndex] == null || ElementsField == null)
                return;

            var elements = ElementsField.GetValue(Bars[barIndex]) as IList;
            var items = ItemsField?.GetValue(Bars[barIndex]) as IList;

            if (elements == null || items == null)
                return;

            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                GameObject go = GetElementGameObject(element);
                if (go == null)
                    continue;

                RectTransform rt = go.GetComponent<RectTransform>();
                var item = i < items.Count ? items[i] as ItemDrop.ItemData : null;

                int targetIndex = -1;

                if (item != null && ProjectedSlotPositions.TryGetValue(item, out int projectedIndex))
                    targetIndex = projectedIndex;

                bool occupied = targetIndex >= 0 && targetIndex < GetBarCount(barIndex) && item != null;

                if (rt != null && targetIndex >= 0)
                {
                    rt.anchoredPosition = new Vector2(
                        (float)targetIndex * slotSize,
                        0f);
                }

                var usedField = element?.GetType().GetField(
                    "m_used",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (usedField != null)
                {
                    try { usedField.SetValue(element, occupied); }
                    catch { }
                }

                go.SetActive(occupied);
            }
        }

        /// <summary>
        /// Clones the vanilla bar once under the same parent, then lays out all bars on every call
        /// so config changes and HUD size changes take effect.
        /// </summary>
        private static void EnsureBars()
        {
            if (Hud.instance == null || Hud.instance.m_rootObject == null)
                return;

            Transform canvasRoot = Hud.instance.m_rootObject.transform;
            var vanilla = canvasRoot.Find("HotKeyBar") as RectTransform;

            if (vanilla == null)
                return;

            if (!Built)
            {
                Transform parent = vanilla.parent != null ? vanilla.parent : canvasRoot;

                for (int i = 0; i < Bars.Length; i++)
                {
                    // The clone keeps its world placement at first; LayoutBars then sets its
                    // anchors, position and scale.
                    var clone = UnityEngine.Object.Instantiate(vanilla, parent, true);
                    clone.name = BarNames[i];

                    var hotBar = clone.GetComponent<HotkeyBar>();
                    if (hotBar == null)
                    {
                        // A clone without a HotkeyBar is destroyed and its slot stays null. Built
                        // still becomes true, so that bar is not retried until Reset.
                        UnityEngine.Object.Destroy(clone.gameObject);
                        continue;
                    }

                    // Clearing the copied elements and items keeps the clone from showing the
                    // vanilla bar's items until its first UpdateIcons.
                    ClearBarInternals(hotBar);

                    // Layout groups are disabled because every cell position in these bars is set
                    // by code and would otherwise be overridden.
                    foreach (var layout in clone.GetComponentsInChildren<LayoutGroup>(true))
                        layout.enabled = false;

                    Bars[i] = hotBar;
                    BarRects[i] = clone;
                }

                Built = true;
            }

            LayoutBars();
        }

        /// <summary>
        /// Destroys each element's GameObject from last to first, empties the element and item
        /// lists and clears the selection. An exception stops the work and is swallowed.
        /// </summary>
        private static void ClearBarInternals(HotkeyBar bar)
        {
            try
            {
                var elements = ElementsField?.GetValue(bar) as IList;

                if (elements != null)
                {
                    for (int i = elements.Count - 1; i >= 0; i--)
                    {
                        var element = elements[i];
                        var goField = element?.GetType().GetField(
                            "m_go",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                        if (goField?.GetValue(element) is GameObject go)
                            UnityEngine.Object.Destroy(go);
                    }

                    elements.Clear();
                }

                (ItemsField?.GetValue(bar) as IList)?.Clear();
                SetSelected(bar, -1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets a config change apply at once without waiting for the next refresh; does nothing
        /// before the bars exist.
        /// </summary>
        internal static void ReloadLayoutNow()
        {
            if (!Built)
                return;

            LayoutBars();
        }

        /// <summary>
        /// Places each built bar under the vanilla bar's parent from its config, sizes it to its
        /// slot count and rebuilds its empty-slot squares and cursor.
        /// </summary>
        private static void LayoutBars()
        {
            var vanilla = Hud.instance?.m_rootObject?.transform.Find("HotKeyBar") as RectTransform;

            if (vanilla == null)
                return;

            Transform parent = vanilla.parent;

            if (parent == null)
                return;

            // One slot is the vanilla bar's height, but never less than 40 units.
            float slotSize = Mathf.Max(40f, vanilla.rect.height);
            // Slot counts per bar; they match the array lengths from GetItems.
            int[] counts = { 2, 3, 5, 5 };

            for (int i = 0; i < Bars.Length; i++)
            {
                if (BarRects[i] == null)
                    continue;

                RectTransform rt = BarRects[i];

                rt.SetParent(parent, false);
                rt.localRotation = Quaternion.identity;

                var xCfg = GetBarX(i);
                var yCfg = GetBarY(i);
                var scaleCfg = GetBarScale(i);

                // Scale from config, clamped to 0.5–2. Example: a configured 3 gives 2, and 0.2
                // gives 0.5.
                float scale = scaleCfg != null ? Mathf.Clamp(scaleCfg.Value, 0.5f, 2f) : 1f;
                int count = counts[i];

                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                // Example: the ammo bar with 40-unit slots becomes 120 by 40 before scaling.
                rt.sizeDelta = new Vector2((float)count * slotSize, slotSize);
                rt.localScale = Vector3.one * scale;
                // Anchor and pivot are top-left, so the configured Y is a distance downward and is
                // negated. The defaults put the bar at (40, -85).
                rt.anchoredPosition = new Vector2(
                    xCfg != null ? xCfg.Value : 40f,
                    -(yCfg != null ? yCfg.Value : 85f));

                // Immediately below the FIRST HotKeyBar in the same HUD root, order CAPES, AMMO, FOOD, MEAD.
                rt.SetSiblingIndex(vanilla.GetSiblingIndex() + 1 + i);
                rt.gameObject.SetActive(true);

                BuildEmptySlotVisuals(i, count, slotSize);
                EnsureCursorVisual(i, slotSize);
            }
        }

        /// <summary>
        /// Rewrites each occupied item's m_gridPos to a compact row (0,0), (1,0), … for a redraw
        /// and records the original position and the physical slot. RestorePositions must follow,
        /// as the finally block in RefreshSelectionVisuals does.
        /// </summary>
        private static void ProjectPositions(Player player, int bar)
        {
            var items = GetItems(player, bar);
            if (items == null)
                return;

            int logicalIndex = 0;

            for (int slot = 0; slot < items.Length; slot++)
            {
                var item = items[slot];
                if (item == null)
                    continue;

                // Only the first original position is kept, so projecting twice before a restore
                // does not lose the real grid position.
                if (!ProjectedPositions.ContainsKey(item))
                    ProjectedPositions[item] = item.m_gridPos;

                // Keep the PHYSICAL custom-bar slot for render/select/use paths.
                // Use a compact UI index instead of gridPos.x only, so an item
                // whose native gridPos.y is non-zero does not disappear from our
                // projection.
                ProjectedSlotPositions[item] = slot;
                // Example: slots [null, b, c] give b the position (0,0) and slot 1, and c the
                // position (1,0) and slot 2.
                item.m_gridPos = new Vector2i(logicalIndex++, 0);
            }
        }

        /// <summary>
        /// Writes every recorded grid position back and empties both maps, so the next projection
        /// starts fresh.
        /// </summary>
        private static void RestorePositions()
        {
            foreach (var pair in ProjectedPositions)
            {
                if (pair.Key != null)
                    pair.Key.m_gridPos = pair.Value;
            }

            ProjectedPositions.Clear();
            ProjectedSlotPositions.Clear();
        }

        internal static ItemDrop.ItemData[] GetItemsForPatch(Player player, int bar) =>
            GetItems(player, bar);

        /// <summary>
        /// Reports the bar whose UpdateIcons is running, and false when none is running.
        /// </summary>
        internal static bool IsRefreshingCustomBar(out int index)
        {
            index = RefreshingBar;
            return index >= 0 && index < Bars.Length;
        }

        private static bool BarContentsChanged(Player player, int bar, ItemDrop.ItemData[] current)
        {
            var previousItems = LastBarItems[bar];
            var previousStacks = LastBarStacks[bar];

            if (previousItems == null || previousStacks == null)
                return true;

            if (previousItems.Length != current.Length || previousStacks.Length != current.Length)
                return true;

            // Equipment is NOT part of GetInventory().GetAllItems(). Valheim
            // equips capes/ammo through m_equipment fields. When a native
            // gamepad item becomes equipped, neither the custom bar item
            // list nor stacks may change, so compare the active equipment first.
            if (bar == 0)
            {
                if (!ReferenceEquals(ValheimAccess.GetEquipmentItem(player, "m_shoulderItem"), LastNativeCapeActive))
                    return true;
            }
            else if (bar == 1)
            {
                if (!ReferenceEquals(GetActuallyActiveAmmo(player), LastNativeAmmoActive))
                    return true;
            }

            for (int i = 0; i < current.Length; i++)
            {
                if (!ReferenceEquals(previousItems[i], current[i]))
                    return true;

                int stack = current[i] != null ? current[i].m_stack : 0;
                if (previousStacks[i] != stack)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Stores a shallow copy of the slot array and each slot's stack size, with 0 for empty
        /// slots. For cape and ammo it also records the active cape and the equipped item.
        /// </summary>
        private static void RememberBarContents(int bar, ItemDrop.ItemData[] current)
        {
            if (current == null)
                current = new ItemDrop.ItemData[0];

            // A copy is kept because the slot array could be changed after this call; the items
            // themselves are shared references.
            LastBarItems[bar] = (ItemDrop.ItemData[])current.Clone();

            var stacks = new int[current.Length];
            for (int i = 0; i < current.Length; i++)
                stacks[i] = current[i] != null ? current[i].m_stack : 0;

            LastBarStacks[bar] = stacks;

            if (bar == 0)
            {
                var pl = Player.m_localPlayer;
                var ss = SlotState.Get(pl);
                LastCapeActive      = ss != null ? ss.ActiveCape : -1;
                LastNativeCapeActive = ValheimAccess.GetEquipmentItem(pl, "m_shoulderItem");
            }
            else if (bar == 1)
            {
                LastNativeAmmoActive = LastAmmoActive = GetActuallyActiveAmmo(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Ammo in the player's m_ammoItem equipment field, or null when there is no player.
        /// </summary>
        private static ItemDrop.ItemData GetActuallyActiveAmmo(Player player)
        {
            if (player == null)
                return null;

            return ValheimAccess.GetEquipmentItem(player, "m_ammoItem");
        }

        /// <summary>
        /// Position of the selected cape or ammo item among the occupied slots only; -1 for food
        /// and mead, with no selection, or when the item has left the bar. Example: capes [null, X]
        /// with X selected give 0.
        /// </summary>
        private static int GetCompactSelectedIndex(Player player, int bar)
        {
            if (player == null || bar < 0 || bar > 1)
                return -1;

            ItemDrop.ItemData selected = CurrentSelectedItems[bar];
            if (selected == null)
                return -1;

            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
            int compact = 0;

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item == null)
                    continue;

                if (ReferenceEquals(item, selected))
                    return compact;

                compact++;
            }

            return -1;
        }


        private static int GetCompactActualCapeIndex(Player player)
        {
            if (player == null)
                return -1;

            // A released shoulder item does not count as the equipped cape.
            ItemDrop.ItemData shoulder = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            if (shoulder == null)
                return -1;

            if (shoulder.m_customData != null &&
                shoulder.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
            {
                return -1;
            }

            var items = GetItems(player, 0) ?? new ItemDrop.ItemData[0];
            int compact = 0;

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item == null)
                    continue;

                if (ReferenceEquals(item, shoulder))
                    return compact;

                compact++;
            }

            return -1;
        }

        /// <summary>
        /// Selection index for an outside renderer; the same compact index as above, so it is -1
        /// for food and mead.
        /// </summary>
        internal static int GetNativeSelectedIndexForRender(Player player, int bar)
        {
            return GetCompactSelectedIndex(player, bar);
        }

        /// <summary>
        /// Settles which cape or ammo item is selected. The remembered item wins if it is still in
        /// the bar; otherwise the game's equipped cape or ammo is used if it sits in the bar and is
        /// not released. The cursor is then moved to match.
        /// </summary>
        private static void SyncCursorToSelectedItem(Player player, int bar)
        {
            if (player == null || bar < 0 || bar > 1)
                return;

            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
            ItemDrop.ItemData selected = CurrentSelectedItems[bar];
            int index = -1;

            if (selected != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (ReferenceEquals(items[i], selected))
                    {
                        index = i;
                        break;
                    }
                }

                // The remembered item left the bar. A released item, and any
                // ammo, suppresses the native selection afterwards.
                if (index < 0)
                {
                    bool released =
                        selected.m_customData != null &&
                        selected.m_customData.ContainsKey("com.brinolix.equipmentslots.released");

                    // Once the remembered item has left, ammo always blocks the fallback, and a
                    // cape blocks it only when the item was released.
                    NativeSelectionSuppressed[bar] = released || bar == 1;
                    selected = null;
                }
            }

            if (selected == null)
            {
                // The NativeSelectionSuppressed flag does not gate this fallback, but a successful
                // fallback clears it.
                ItemDrop.ItemData native = bar == 0
                    ? ValheimAccess.GetEquipmentItem(player, "m_shoulderItem")
                    : GetActuallyActiveAmmo(player);

                // Fall back to the natively equipped cape/ammo when it sits in
                // this bar and is not a released item.
                if (native != null &&
                    (native.m_customData == null ||
                     !native.m_customData.ContainsKey("com.brinolix.equipmentslots.released")))
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (ReferenceEquals(items[i], native))
                        {
                            selected = native;
                            index = i;
                            NativeSelectionSuppressed[bar] = false;
                            break;
                        }
                    }
                }
            }

            if (selected != null && index < 0)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (ReferenceEquals(items[i], selected))
                    {
                        index = i;
                        break;
                    }
                }
            }

            // Both the item and its physical slot are stored, so stale values are replaced with
            // null and -1 when nothing matched.
            CurrentSelectedItems[bar] = selected;
            CurrentSlot[bar] = index;

            if (Bars[bar] != null)
                SetSelected(Bars[bar], GetCompactSelectedIndex(player, bar));

            if (CursorObjects[bar] == null)
                return;

            // The frame is shown only on the owning bar and only when a slot was found.
            if (CurrentBar != bar || index < 0)
            {
                CursorObjects[bar].SetActive(false);
                return;
            }

            float slotSize = Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);
            CursorObjects[bar]
                .GetComponent<RectTransform>()
                .anchoredPosition = new Vector2((float)index * slotSize, 0f);
            CursorObjects[bar].SetActive(true);
        }

        /// <summary>
        /// Records the slot just used as the bar's selection so the next refresh keeps the cursor
        /// there. Out-of-range or empty slots are ignored.
        /// </summary>
        internal static void SetQuickBarSelectionForUse(Player player, int bar, int logicalIndex)
        {
            if (player == null ||
                bar < 0 || bar >= Bars.Length)
            {
                return;
            }

            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];

            if (logicalIndex < 0 ||
                logicalIndex >= items.Length ||
                items[logicalIndex] == null)
            {
                return;
            }

            // Remember the used item so the following refresh keeps this slot selected.
            CurrentSlot[bar] = logicalIndex;
            CurrentSelectedItems[bar] = items[logicalIndex];
            // Marks this as a selection made by use; SelectCustomBar and Reset set the counter
            // back to 0.
            ExplicitSelectionFrames[bar] = 2;
            NativeSelectionSuppressed[bar] = false;

            if (Bars[bar] != null)
            {
                SetSelected(Bars[bar], GetCompactSelectedIndex(player, bar));
            }

            float slotSize = Mathf.Max(
                40f,
                GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);

            UpdateCursorVisual(bar, logicalIndex, slotSize);
        }

        /// <summary>
        /// Forgets a bar's snapshot and equipment records, drops a selected item that has left the
        /// bar, then refreshes all custom bars, not just this one.
        /// </summary>
        internal static void ForceRefreshBar(Player player, int bar)
        {
            if (player == null ||
                bar < 0 || bar >= Bars.Length)
            {
                return;
            }

            EnsureBars();

            if (!Built)
                return;

            LastBarItems[bar] = null;
            LastBarStacks[bar] = null;

            if (bar == 0)
            {
                // The -2 and null values are the same as the not-yet-recorded state after Reset.
                LastCapeActive = -2;
                LastNativeCapeActive = null;
            }
            else if (bar == 1)
            {
                LastAmmoActive = null;
                LastNativeAmmoActive = null;
            }


            var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];
            if (CurrentSelectedItems[bar] != null &&
                !items.Any(item => ReferenceEquals(item, CurrentSelectedItems[bar])))
            {
                bool released =
                    CurrentSelectedItems[bar].m_customData != null &&
                    CurrentSelectedItems[bar].m_customData.ContainsKey("com.brinolix.equipmentslots.released");

                CurrentSelectedItems[bar] = null;
                CurrentSlot[bar] = -1;
                // As in SyncCursorToSelectedItem, ammo always blocks the fallback afterwards, and
                // a cape blocks it only if it was released.
                NativeSelectionSuppressed[bar] = released || bar == 1;
            }

            RefreshCustomBars(player);
        }

        /// <summary>
        /// Shows the element's m_equiped child only on the cape cell whose bound item is the worn
        /// shoulder item. The bound list must be a List of ItemData or the method does nothing.
        /// </summary>
        private static void SyncCapeNativeEquippedIndicator(Player player)
        {
            if (player == null ||
                Bars[0] == null)
            {
                return;
            }

            ItemDrop.ItemData shoulder = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");

            // A released shoulder item must never show the "equipped"
            // indicator on a custom cape slot.
            if (shoulder != null &&
                shoulder.m_customData != null &&
                shoulder.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
            {
                shoulder = null;
            }

            try
            {
                var elements = ElementsField?.GetValue(Bars[0]) as IList;
                var items = ItemsField?.GetValue(Bars[0]) as List<ItemDrop.ItemData>;

                if (elements == null || items == null)
                    return;

                for (int i = 0; i < elements.Count; i++)
                {
                    var element = elements[i];
                    if (element == null)
                        continue;

                    var equipField = HarmonyLib.AccessTools.Field(element.GetType(), "m_equiped");
                    if (equipField == null)
                        continue;

                    var equipment = equipField.GetValue(element) as GameObject;
                    if (equipment == null)
                        continue;

                    // Element i is matched with bound item i, the order UpdateIcons used, not the
                    // physical slot order.
                    bool equippedItem =
                        shoulder != null &&
                        i < items.Count &&
                        ReferenceEquals(items[i], shoulder);

                    equipment.SetActive(equippedItem);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as the cape version, for the equipped ammo item on the ammo bar.
        /// </summary>
        private static void SyncAmmoNativeEquippedIndicator(Player player)
        {
            if (player == null ||
                Bars[1] == null)
            {
                return;
            }

            ItemDrop.ItemData active = GetActuallyActiveAmmo(player);

            // A released ammo item must not show as equipped.
            if (active != null &&
                active.m_customData != null &&
                active.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
            {
                active = null;
            }

            try
            {
                var elements = ElementsField?.GetValue(Bars[1]) as IList;
                var items = ItemsField?.GetValue(Bars[1]) as List<ItemDrop.ItemData>;

                if (elements == null || items == null)
                    return;

                for (int i = 0; i < elements.Count; i++)
                {
                    var element = elements[i];
                    if (element == null)
                        continue;

                    var equipField = HarmonyLib.AccessTools.Field(element.GetType(), "m_equiped");
                    if (equipField == null)
                        continue;

                    var equipment = equipField.GetValue(element) as GameObject;
                    if (equipment == null)
                        continue;

                    bool equippedItem =
                        active != null &&
                        i < items.Count &&
                        ReferenceEquals(items[i], active);

                    equipment.SetActive(equippedItem);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Full per-frame refresh. The order matters: sync the selection, run UpdateIcons with
        /// RefreshingBar set, reposition and fill the elements, write the labels, store the
        /// snapshot, then lay out and place the cursors.
        /// </summary>
        internal static void RefreshCustomBars(Player player)
        {
            if (player == null)
                return;

            EnsureBars();

            if (!Built)
                return;

            for (int bar = 0; bar < Bars.Length; bar++)
            {
                var hotBar = Bars[bar];
                if (hotBar == null)
                    continue;

                var items = GetItems(player, bar) ?? new ItemDrop.ItemData[0];

                // Selection is settled before UpdateIcons so that the compact index written next
                // matches the current equipment.
                if (bar == 0 || bar == 1)
                    SyncCursorToSelectedItem(player, bar);

                RefreshingBar = bar;
                try
                {
                    // Cape and ammo get their compact selected index only while they own the
                    // cursor; every other case, including food and mead, gets -1.
                    int compactSelected = bar == 0
                        ? (bar == CurrentBar ? GetCompactSelectedIndex(player, bar) : -1)
                        : (bar == 1
                            ? (bar == CurrentBar ? GetCompactSelectedIndex(player, bar) : -1)
                            : -1);
                    SetSelected(hotBar, compactSelected);
                    UpdateIconsMethod?.Invoke(hotBar, new object[] { player });
                }
                catch
                {
                }
                finally
                {
                    RefreshingBar = -1;
                }
                // RenderCustomBar runs after UpdateIcons and overwrites the element positions,
                // icons and amounts that UpdateIcons wrote.
                RenderCustomBar(bar, player);
                UpdateShortcutLabels(bar);
                RememberBarContents(bar, items);
            }

            // Layout runs again on every refresh, which also resizes the empty-slot squares and
            // cursors to the current vanilla height.
            LayoutBars();

            // Selection is written again after layout. Only the owning cape or ammo bar keeps a
            // compact index; food, mead and bars that do not own the cursor are cleared.
            for (int i = 0; i < Bars.Length; i++)
            {
                if (Bars[i] != null)
                {
                    if (i == 0)
                    {
                        int compact = i == CurrentBar ? GetCompactSelectedIndex(player, i) : -1;
                        SetSelected(Bars[i], compact);
                    }
                    else if (i == CurrentBar)
                    {
                        if (i == 1)
                            SetSelected(Bars[i], GetCompactSelectedIndex(player, i));
                        else
                            SetSelected(Bars[i], -1);
                    }
                    else
                    {
                        SetSelected(Bars[i], -1);
                    }
                }

                float slotSize = Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);
                // The cursor is shown only on the owning bar with a valid slot; UpdateCursorVisual
                // with -1 hides the others.
                if (CurrentBar == i && CurrentSlot[i] >= 0)
                {
                    UpdateCursorVisual(i, CurrentSlot[i], slotSize);
                }
                else
                {
                    UpdateCursorVisual(i, -1, slotSize);
                }
            }

            // Sync the per-cell equipped indicator after the bars are rebuilt,
            // so it always matches the actual cape/ammo equipment.
            SyncCapeNativeEquippedIndicator(player);
            SyncAmmoNativeEquippedIndicator(player);
        }

        /// <summary>
        /// Tries three icon sources in turn, each inside its own try, and returns the first
        /// non-null sprite, or null for a null item or when all three fail.
        /// </summary>
        internal static Sprite GetQuickBarIcon(ItemDrop.ItemData item)
        {
            if (item == null)
                return null;

            try
            {
                var icon = ItemUtility.Icon(item);
                if (icon != null)
                    return icon;
            }
            catch { }

            // Fallback: prefer the live computed icon,
            // then the static shared icons array.
            try
            {
                var fromGetter = item.GetIcon();
                if (fromGetter != null)
                    return fromGetter;
            }
            catch { }

            try
            {
                if (item.m_shared != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                    return item.m_shared.m_icons[0];
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Draws up to five food icons, one centred in each slot, from the logical slot array.
        /// Images are created on first use and reused after that.
        /// </summary>
        private static void RenderFoodOverlay(ItemDrop.ItemData[] desired, float slotSize)
        {
            if (BarRects.Length <= 2 || BarRects[2] == null)
                return;

            var bar = BarRects[2].GetComponent<RectTransform>();
            if (bar == null)
                return;

            if (desired == null)
                desired = new ItemDrop.ItemData[0];

            for (int i = 0; i < FoodOverlayIcons.Length; i++)
            {
                var image = FoodOverlayIcons[i];

                if (image == null)
                {
                    var go = new GameObject("LanmelinFoodIcon" + (i + 1), typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(bar, false);

                    var rt = go.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 0.5f);
                    rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(slotSize, slotSize);
                    rt.localScale = Vector3.one;

                    image = go.GetComponent<Image>();
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    image.transform.SetAsLastSibling();

                    FoodOverlayIcons[i] = image;
                }

                RectTransform irt = image.rectTransform;
                irt.sizeDelta = new Vector2(slotSize, slotSize);
                // Example: with slotSize 40, icon 1 is centred at x 60 and icon 4 at x 180.
                irt.anchoredPosition = new Vector2(
                    ((float)i * slotSize) + (slotSize * 0.5f),
                    0f);

                var item = i < desired.Length ? desired[i] : null;

                Sprite icon = GetQuickBarIcon(item);

                image.sprite = icon;
                image.overrideSprite = icon;
                // A slot with no item or no icon hides its image, so only the empty-slot square
                // shows there.
                image.gameObject.SetActive(icon != null);
            }
        }


        /// <summary>
        /// The same overlay as the food bar, drawn on the mead bar with its own five images.
        /// </summary>
        private static void RenderMeadOverlay(ItemDrop.ItemData[] desired, float slotSize)
        {
            if (BarRects.Length <= 3 || BarRects[3] == null)
                return;

            var bar = BarRects[3];

            if (desired == null)
                desired = new ItemDrop.ItemData[0];

            for (int i = 0; i < MeadOverlayIcons.Length; i++)
            {
                var image = MeadOverlayIcons[i];

                if (image == null)
                {
                    var go = new GameObject("LanmelinMeadIcon" + (i + 1), typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(bar, false);

                    var rt = go.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 0.5f);
                    rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(slotSize, slotSize);
                    rt.localScale = Vector3.one;

                    image = go.GetComponent<Image>();
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    image.transform.SetAsLastSibling();

                    MeadOverlayIcons[i] = image;
                }

                RectTransform irt = image.rectTransform;
                irt.sizeDelta = new Vector2(slotSize, slotSize);
                irt.anchoredPosition = new Vector2((float)i * slotSize + slotSize * 0.5f, 0f);

                var item = i < desired.Length ? desired[i] : null;

                Sprite icon = GetQuickBarIcon(item);

                image.sprite = icon;
                image.overrideSprite = icon;
                image.gameObject.SetActive(icon != null);
            }
        }


        /// <summary>
        /// Moves each UI element to the physical slot of the item that UpdateIcons bound to it, and
        /// shows or hides its icon and amount. Food and mead also get the overlay icons.
        /// </summary>
        private static void RenderCustomBar(int barIndex, Player player)
        {
            if (barIndex < 0 || barIndex >= Bars.Length || Bars[barIndex] == null || player == null)
                return;

            try
            {
                var hotBar = Bars[barIndex];
                var items = GetItems(player, barIndex) ?? new ItemDrop.ItemData[0];
                var elements = ElementsField?.GetValue(hotBar) as IList;
                var boundItems = ItemsField?.GetValue(hotBar) as List<ItemDrop.ItemData>;

                if (elements == null)
                    return;

                FieldInfo usedField = null;
                FieldInfo iconField = null;
                FieldInfo amountField = null;
                FieldInfo goField = null;

                for (int i = 0; i < elements.Count; i++)
                {
                    var element = elements[i];
                    if (element == null)
                        continue;

                    var type = element.GetType();

                    // The field handles are looked up from the first non-null element's type and
                    // reused for the rest of the loop.
                    if (usedField == null) usedField = AccessTools.Field(type, "m_used");
                    if (iconField == null) iconField = AccessTools.Field(type, "m_icon");
                    if (amountField == null) amountField = AccessTools.Field(type, "m_amount");
                    if (goField == null) goField = AccessTools.Field(type, "m_go");

                    GameObject elementGo = goField?.GetValue(element) as GameObject;
                    if (elementGo == null)
                        continue;

                    // The item UpdateIcons placed at element i; element i is not slot i.
                    var boundItem = boundItems != null && i < boundItems.Count ? boundItems[i] : null;

                    int targetIndex = -1;

                    // The slot is found by reference, so an item bound by UpdateIcons that is no
                    // longer in the bar gives -1.
                    if (boundItem != null)
                    {
                        for (int j = 0; j < items.Length; j++)
                        {
                            if (ReferenceEquals(items[j], boundItem))
                            {
                                targetIndex = j;
                                break;
                            }
                        }
                    }

                    var visibleItem = boundItem;

                    // An element counts as occupied only when its bound item is still in one of
                    // this bar's slots.
                    bool occupied = visibleItem != null && targetIndex >= 0;

                    if (usedField != null)
                    {
                        try { usedField.SetValue(element, occupied); }
                        catch { }
                    }

                    elementGo.SetActive(occupied);

                    RectTransform rt = elementGo.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        float slotSize = Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);

                        // Unoccupied elements go to x 0, but they are inactive at that point.
                        // Example: a bound item in slot 3 with 40-unit slots sits at x 120.
                        rt.anchoredPosition = new Vector2(
                            (float)Mathf.Max(0, targetIndex) * slotSize,
                            0f);
                    }

                    if (iconField != null)
                    {
                        var iconImage = iconField.GetValue(element) as Image;
                        if (iconImage != null)
                        {
                            // Unoccupied elements get a null sprite, so no icon from an earlier
                            // frame can stay visible.
                            Sprite icon = occupied ? GetQuickBarIcon(visibleItem) : null;

                            // Set overrideSprite alongside sprite so no stale override stays visible.
                            iconImage.sprite = icon;
                            iconImage.overrideSprite = icon;
                            iconImage.gameObject.SetActive(occupied);
                        }
                    }

                    if (amountField != null)
                    {
                        var amountObject = amountField.GetValue(element);
                        var amountComponent = amountObject as Component;
                        var amountGo = amountComponent != null ? amountComponent.gameObject : null;

                        // The amount label is shown only for stacks above one.
                        if (amountGo != null)
                            amountGo.SetActive(occupied && visibleItem.m_stack > 1);

                        if (amountObject is Text amountText)
                        {
                            amountText.text = occupied && visibleItem.m_stack > 1
                                ? visibleItem.m_stack.ToString()
                                : string.Empty;
                        }
                        else if (amountObject != null)
                        {
                            // If the amount component is not a UI Text, any writable public text
                            // property on it is set by reflection instead.
                            PropertyInfo textProperty = amountObject.GetType().GetProperty(
                                "text", BindingFlags.Public | BindingFlags.Instance);

                            if (textProperty != null && textProperty.CanWrite)
                            {
                                textProperty.SetValue(
                                    amountObject,
                                    occupied && visibleItem.m_stack > 1
                                        ? visibleItem.m_stack.ToString()
                                        : string.Empty,
                                    null);
                            }
                        }
                    }
                }

                // Food / Mead bars draw a compact 5-slot icon overlay from the
                // logical item list, keeping identical spacing and an even
                // start/end offset. Cape/ammo keep vanilla rendering.
                if (barIndex == 2 || barIndex == 3)
                {
                    // Both overlays use the same slot size as the cells and cursor, so their icons
                    // line up with them.
                    float slotSize = Mathf.Max(40f, GetVanillaBar()?.GetComponent<RectTransform>()?.rect.height ?? 40f);
                    if (barIndex == 2)
                        RenderFoodOverlay(items, slotSize);
                    else
                        RenderMeadOverlay(items, slotSize);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-frame entry point: waits for the local player, builds the bars once the HUD is
        /// present, then runs the full refresh.
        /// </summary>
        internal static void Update()
        {
            Player player = Player.m_localPlayer;

            if (player == null)
                return;

            EnsureBars();

            if (!Built)
                return;

            RefreshCustomBars(player);
        }

        internal static void OnGUI()
        {
        }

        /// <summary>
        /// Destroys the cloned bars and clears the selection and snapshot state so the next
        /// EnsureBars builds them again. The cursor, the empty-slot squares and the overlays are
        /// children of the clones and go with them.
        /// </summary>
        internal static void Reset()
        {
            CurrentBar = -1;
            // The slots are reset to 0 rather than -1; the navigation code checks whether slot 0
            // holds an item before using it.
            CurrentSlot[0] = CurrentSlot[1] = CurrentSlot[2] = CurrentSlot[3] = 0;
            RefreshingBar = -1;
            SuppressVanillaEdgeFrame = -1;
            GamepadNavigationHandledFrame = -1;
            SavedVanillaSelected = 0;
            LastObservedVanillaSelected = -1;
            LastObservedVanillaSelectionFrame = -1;
            for (int i = 0; i < Bars.Length; i++)
            {
                if (Bars[i] != null)
                    UnityEngine.Object.Destroy(Bars[i].gameObject);

                Bars[i] = null;
                BarRects[i] = null;
                CursorObjects[i] = null;
                EmptySlotObjects[i] = null;
                LastBarItems[i] = null;
                LastBarStacks[i] = null;
                CurrentSelectedItems[i] = null;
                ExplicitSelectionFrames[i] = 0;
                NativeSelectionSuppressed[i] = false;

                if (BarLabels[i] != null)
                {
                    UnityEngine.Object.Destroy(BarLabels[i].gameObject);
                    BarLabels[i] = null;
                }
            }
            // With Built false, EnsureBars will clone the vanilla bar again on the next call.
            Built = false;
            for (int i = 0; i < LastBarItems.Length; i++)
                LastBarItems[i] = null;
            for (int i = 0; i < LastBarStacks.Length; i++)
                LastBarStacks[i] = null;
            for (int i = 0; i < MeadOverlayIcons.Length; i++)
                MeadOverlayIcons[i] = null;
            LastCapeActive     = -2;
            LastAmmoActive     = null;
            LastNativeCapeActive = null;
            LastNativeAmmoActive = null;
        }

        /// <summary>
        /// Uses the item in one slot, choosing the call by bar. Empty or out-of-range slots are
        /// ignored, and any exception from the use is swallowed.
        /// </summary>
        private static void TryUse(Player player, int bar, int index)
        {
            var items = GetItems(player, bar);
            if (items == null || index < 0 || index >= items.Length || items[index] == null)
                return;

            var item = items[index];

            switch (bar)
            {
                case 0:
                    // Capes are switched through CapeController by slot index, not by item.
                    try { CapeController.Activate(player, index); } catch { }
                    break;
                case 1:
                    try {
                        // Use the item directly; Valheim's UseItem toggles an already equipped item off.
                        player.UseItem(player.GetInventory(), item, false);

                        // Immediately switch the cursor/selection to the item the player used.
                        SetQuickBarSelectionForUse(player, 1, index);

                        // Force the inventory display to update immediately.
                        EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, null);
                        // Clears the ammo snapshot and redraws all bars at once, so the new
                        // equipped item shows in the same frame.
                        ForceRefreshBar(player, 1);
                    } catch { }
                    break;
                case 2:
                    // Food and mead are used with a null inventory argument.
                    try { player.UseItem(null, item, false); } catch { }
                    break;
                case 3:
                    try { player.UseItem(null, item, false); } catch { }
                    break;
            }
        }
    }
}
