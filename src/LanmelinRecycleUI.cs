/*
 * Runs the recycle slot on the inventory screen: a small movable IMGUI panel with one slot that
 * holds an item from the player's own inventory, chosen for recycling or deletion through
 * LanmelinRecycleController. An item arrives from the game's native drag in one of three ways: a
 * drop outside the grid, a left click on the slot, or the gamepad path. The item is selected and
 * the drag is ended by calling SetupDragItem with nulls. Clicking the filled slot hands the item
 * back as a native drag, and a right click empties it. Delete or Backspace recycles or deletes the
 * selection, else the last clicked player item, else the dragged item. Every accept and delete
 * path here refuses items that are currently equipped.
 */
using System;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace CyviLio
{
    internal static class LanmelinRecycleUI
    {
        /// <summary>
        /// Only width and height are read here; the panel's position comes from the RecycleX and
        /// RecycleY settings through GetPanelRect.
        /// </summary>
        private static Rect PanelRect = new Rect(0f, 0f, 140f, 58f);
        /// <summary>
        /// True only while Update last found the panel enabled and the inventory open;
        /// IsMouseOverPanel reports false otherwise.
        /// </summary>
        private static bool Initialized;
        /// <summary>
        /// Set only by BeginConfirmationForGamepad. It is cleared after a hotkey delete, a return
        /// drag, a right-click clear or ClearConfirmation.
        /// </summary>
        private static bool ConfirmPending;
        private static bool Dragging;
        private static Vector2 DragOffset;
        private static readonly System.Reflection.FieldInfo DragItemField =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        private static readonly System.Reflection.FieldInfo DragInventoryField =
            AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

        private static readonly System.Reflection.MethodInfo SetupDragItemMethod =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>
        /// Set on the first call in a frame where Delete or Backspace went down, and reset on any
        /// call where neither did, so repeated calls within that frame act once.
        /// </summary>
        private static bool DeleteHotkeyHandledThisFrame;

        /// <summary>
        /// Uses the IMGUI event's mouse position when an event exists, otherwise a top-left-origin
        /// mouse from LanmelinOverlayMouseUtil. If neither is available it reports not hovered.
        /// </summary>
        internal static bool IsRecycleSlotHovered()
        {
            if (!CyviLioPlugin.ShowRecyclePanel.Value ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
                return false;

            Vector2 mouse;
            if (Event.current != null)
                mouse = Event.current.mousePosition;
            else if (!LanmelinOverlayMouseUtil.TryGetTopLeftMouse(out mouse))
                return false;

            float scale = Mathf.Max(0.5f, CyviLioPlugin.RecycleScale.Value);
            Rect panel = LanmelinOverlayCoordinateUtil.GetPanelRect(PanelRect.width, PanelRect.height, CyviLioPlugin.RecycleX.Value, CyviLioPlugin.RecycleY.Value, CyviLioPlugin.RecycleScale.Value);
            // The slot sits 4 units in and 10 down from the panel corner and is 36 square, all
            // scaled. With scale 1.5 and a panel at (100,200) it spans (106,215) sized 54 by 54.
            // HandleDrag rebuilds the same rectangle, so both must change together.
            Rect icon = new Rect(panel.x + 4f * scale, panel.y + 10f * scale, 36f * scale, 36f * scale);

            return icon.Contains(mouse);
        }

        internal static bool IsMouseOverPanel()
        {
            if (!Initialized ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
                return false;

            Vector2 overlayMouse;
            if (!LanmelinOverlayMouseUtil.TryGetTopLeftMouse(out overlayMouse))
                return false;

            Rect panel = LanmelinOverlayCoordinateUtil.GetPanelRect(PanelRect.width, PanelRect.height, CyviLioPlugin.RecycleX.Value, CyviLioPlugin.RecycleY.Value, CyviLioPlugin.RecycleScale.Value);
            // Tests the whole panel, header strip included, whereas IsRecycleSlotHovered tests
            // only the slot.
            return panel.Contains(overlayMouse);
        }

        internal static void BeginReturnDrag(Player player)
        {
            if (player == null || LanmelinRecycleController.Selected == null || InventoryGui.instance == null)
                return;

            // The selection must still be in the player's inventory, because that inventory is
            // passed to SetupDragItem as the drag source.
            Inventory returnInventory = PlayerInventoryAccess.Get(player);
            if (returnInventory == null || !returnInventory.ContainsItem(LanmelinRecycleController.Selected))
                return;

            // Use Valheim's native drag handling so the existing
            // InventoryGui.UpdateDragItem pipeline handles drop placement.
            try
            {
                // Passing the selection's full m_stack starts the native drag with the whole
                // stack.
                if (SetupDragItemMethod != null)
                    SetupDragItemMethod.Invoke(InventoryGui.instance, new object[] {
                        LanmelinRecycleController.Selected,
                        returnInventory,
                        (object)LanmelinRecycleController.Selected.m_stack
                    });
            }
            catch
            {
                // SetupDragItem failed; keep the selection so the item can
                // still be deleted later.
                return;
            }

            // Reached only when the invoke did not throw; from here the item is held by the native
            // drag and no longer by the selection.
            ConfirmPending = false;
            LanmelinRecycleController.Selected = null;
            LanmelinRecycleController.Preview = null;
        }

        /// <summary>
        /// Returns true when the dragged item was taken into the selection and the native drag was
        /// ended. Returns false, leaving the drag untouched, when the panel is off, the pointer is
        /// not over the slot, or the item is foreign or equipped.
        /// </summary>
        internal static bool TryAcceptOutsideDrop(InventoryGui gui)
        {
            if (!CyviLioPlugin.ShowRecyclePanel.Value ||
                gui == null ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
                return false;

            ItemDrop.ItemData draggedItem = null;
            Inventory draggedInventory = null;

            // Each reflection read is guarded separately, so a failure leaves just that value
            // null, which the check below then rejects.
            try { draggedItem = DragItemField?.GetValue(gui) as ItemDrop.ItemData; } catch { }
            try { draggedInventory = DragInventoryField?.GetValue(gui) as Inventory; } catch { }

            Inventory playerInventory =
                PlayerInventoryAccess.Get(Player.m_localPlayer);

            // Comparing by reference with the player's inventory rejects items dragged from any
            // other inventory.
            if (draggedItem == null ||
                draggedInventory == null ||
                draggedInventory != playerInventory)
                return false;

            if (!IsRecycleSlotHovered())
                return false;

            // If the dragged item is a currently-equipped gear item, do not
            // accept it into a selection. Let Valheim's normal drop handling
            // run so the item can be dropped (and unequipped via the native
            // dropOutside path).
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(Player.m_localPlayer, draggedItem))
                return false;

            // The item stays in the player's inventory and only the selection records it.
            // SetupDragItem with a null item, a null inventory and amount 1 then ends the native
            // drag.
            LanmelinRecycleController.Select(draggedItem);

            try
            {
                if (SetupDragItemMethod != null)
                    SetupDragItemMethod.Invoke(gui, new object[] { null, null, 1 });
            }
            catch { }

            return true;
        }

        /// <summary>
        /// While the panel is disabled or the inventory is closed, this stops any panel move,
        /// releases the shared drag capture, marks the panel uninitialized and hides its
        /// background. Otherwise it marks the panel initialized and drops the selection once its
        /// item is no longer in the player's inventory.
        /// </summary>
        internal static void Update()
        {
            if (!CyviLioPlugin.ShowRecyclePanel.Value ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
            {
                Dragging = false;
                LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.Recycle);
                Initialized = false;
                LanmelinOverlayPanelBackground.UpdateRecycle(default(Rect), false);
                return;
            }

            Initialized = true;

            Inventory playerInventory =
                PlayerInventoryAccess.Get(Player.m_localPlayer);
            if (playerInventory == null)
                return;

            if (LanmelinRecycleController.Selected != null &&
                !playerInventory.ContainsItem(LanmelinRecycleController.Selected))
            {
                LanmelinRecycleController.Clear();
            }
        }

        /// <summary>
        /// Gamepad counterpart of TryAcceptOutsideDrop. It has no panel-setting, visibility or
        /// hover checks, so it takes whatever the player is dragging from their own inventory
        /// unless that item is equipped.
        /// </summary>
        internal static bool TryAcceptGamepadDraggedItem(Player player)
        {
            if (player == null || InventoryGui.instance == null)
                return false;

            Inventory playerInventory = PlayerInventoryAccess.Get(player);
            if (playerInventory == null)
                return false;

            ItemDrop.ItemData draggedItem = null;
            Inventory draggedInventory = null;

            try { draggedItem = DragItemField?.GetValue(InventoryGui.instance) as ItemDrop.ItemData; } catch { }
            try { draggedInventory = DragInventoryField?.GetValue(InventoryGui.instance) as Inventory; } catch { }

            // Only accept items being dragged from the player's own inventory.
            if (draggedItem == null || draggedInventory != playerInventory)
                return false;

            // Do not accept currently-equipped gear items into recycle/delete
            // selection. Let the normal equipped-item logic run.
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, draggedItem))
                return false;

            LanmelinRecycleController.Select(draggedItem);

            try
            {
                if (SetupDragItemMethod != null)
                    SetupDragItemMethod.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Hides the native drag ghost while focused is true and shows it again when false.
        /// m_dragGo is looked up on every call, and any failure is swallowed.
        /// </summary>
        internal static void SetGamepadFocusVisual(bool focused)
        {
            // Visual indicator only. Valheim already uses the native drag ghost
            // while InventoryGui.m_dragItem is active.
            try
            {
                if (InventoryGui.instance == null)
                    return;

                GameObject dragGo = null;
                try
                {
                    dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo")
                        ?.GetValue(InventoryGui.instance) as GameObject;
                }
                catch { }

                if (dragGo != null)
                    dragGo.SetActive(!focused);
            }
            catch { }
        }

        /// <summary>
        /// Yields null when InventoryGui.instance is null or the field is missing, because reading
        /// an instance field on a null target throws and is caught here.
        /// </summary>
        internal static ItemDrop.ItemData GetGamepadDraggedItem()
        {
            try
            {
                return DragItemField?.GetValue(InventoryGui.instance) as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        internal static void UpdateGamepad()
        {
            // Gamepad clicks are routed through InventoryGui.UIInputHandler.OnLeftDown.
            // No additional panel-specific gamepad handling is required here.
        }

        /// <summary>
        /// Input.GetKeyDown is true only on the frame a key goes down, so holding Delete acts once
        /// rather than every frame.
        /// </summary>
        internal static void UpdateDeleteHotkey()
        {
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible())
            {
                DeleteHotkeyHandledThisFrame = false;
                return;
            }

            if (!Input.GetKeyDown(KeyCode.Delete) && !Input.GetKeyDown(KeyCode.Backspace))
            {
                DeleteHotkeyHandledThisFrame = false;
                return;
            }

            // Guard the actual delete/recycle action so one Delete press
            // removes only one item.
            if (DeleteHotkeyHandledThisFrame)
                return;
            DeleteHotkeyHandledThisFrame = true;

            Player player = Player.m_localPlayer;
            // Chooses the item in priority order: the recycle selection, then the player item last
            // clicked in the grid, then the native drag item, whichever is first non-null.
            ItemDrop.ItemData item =
                LanmelinRecycleController.Selected ??
                EquipmentSlotsMouseLeftDownPatch.LastClickedPlayerItem;

            if (item == null)
            {
                try
                {
                    item = GetGamepadDraggedItem();
                }
                catch { }
            }

            // An equipped or missing item returns with all state unchanged, including
            // LastClickedPlayerItem.
            if (item == null || EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item))
                return;

            LanmelinRecycleController.RecycleOrDelete(item, player);

            // Forgetting the clicked item keeps a later press from acting on the same reference
            // again.
            EquipmentSlotsMouseLeftDownPatch.LastClickedPlayerItem = null;
            ConfirmPending = false;
        }

        /// <summary>
        /// Same item choice as UpdateDeleteHotkey, but driven by the IMGUI KeyDown event. Unlike
        /// the hotkey path, it ends any native drag both before and after RecycleOrDelete.
        /// </summary>
        internal static void OnGUI()
        {
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible())
                return;

            Event current = Event.current;
            if (current == null ||
                current.type != EventType.KeyDown ||
                (current.keyCode != KeyCode.Delete && current.keyCode != KeyCode.Backspace))
                return;

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item =
                LanmelinRecycleController.Selected ??
                EquipmentSlotsMouseLeftDownPatch.LastClickedPlayerItem;

            if (item == null)
            {
                try
                {
                    item = GetGamepadDraggedItem();
                }
                catch { }
            }

            if (item == null || EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item))
                return;

            ClearNativeDrag();
            LanmelinRecycleController.RecycleOrDelete(item, player);
            ClearNativeDrag();

            EquipmentSlotsMouseLeftDownPatch.LastClickedPlayerItem = null;
            ConfirmPending = false;
            // Use marks the key event as consumed, so later OnGUI handlers in this pass see
            // EventType.Used instead of KeyDown.
            current.Use();
        }

        internal static void OnDragGUI()
        {
            // Not used while drag payload is pure item + source inventory.
        }

        /// <summary>
        /// Read-only view of ConfirmPending for gamepad code.
        /// </summary>
        internal static bool ConfirmPendingForGamepad
        {
            get { return ConfirmPending; }
        }

        internal static void BeginConfirmationForGamepad()
        {
            ConfirmPending = true;
        }

        /// <summary>
        /// Only reads the drag state and does not end it; callers do that with ClearNativeDrag.
        /// Both the item and its source inventory must be readable for it to return true.
        /// </summary>
        private static bool TryTakeNativeDraggedItem(out ItemDrop.ItemData item, out Inventory inventory)
        {
            item = null;
            inventory = null;

            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
                return false;

            try { item = DragItemField?.GetValue(gui) as ItemDrop.ItemData; } catch { }
            try { inventory = DragInventoryField?.GetValue(gui) as Inventory; } catch { }

            return item != null && inventory != null;
        }

        private static void ClearNativeDrag()
        {
            try
            {
                if (SetupDragItemMethod != null)
                    SetupDragItemMethod.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
            }
            catch { }
        }

        /// <summary>
        /// Handles one IMGUI event. A left press on the top strip, 8 units high and outside the
        /// slot, starts moving the panel; drag events shift the position settings; release ends the
        /// move. Presses on the slot then select, return or clear the item.
        /// </summary>
        private static void HandleDrag(Rect panel, float scale)
        {
            if (!CyviLioPlugin.RecycleMouseMove.Value) return;
            // The shared capture lets only one overlay panel move at a time, so this panel ignores
            // the event while another owns it.
            if (LanmelinOverlayPanelDragCapture.IsOther(LanmelinOverlayDragOwner.Recycle)) return;

            Rect dragHandle = new Rect(panel.x, panel.y, panel.width, 8f * scale);
            Rect recycleSlot = new Rect(panel.x + 4f * scale, panel.y + 10f * scale, 36f * scale, 36f * scale);

            if (Event.current.type == EventType.MouseDown &&
                Event.current.button == 0 &&
                dragHandle.Contains(Event.current.mousePosition) &&
                !recycleSlot.Contains(Event.current.mousePosition))
            {
                if (!LanmelinOverlayPanelDragCapture.TryBegin(LanmelinOverlayDragOwner.Recycle)) return;
                Dragging = true;
                DragOffset = Event.current.mousePosition - panel.position;
                // Claiming hotControl routes the following MouseDrag and MouseUp events to this
                // move even when the pointer leaves the strip.
                GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                Event.current.Use();
            }
            else if (Dragging && Event.current.type == EventType.MouseDrag)
            {
                // Deltas are divided by the reference scale to turn screen pixels into setting
                // units: at scale 2, a 10-pixel move right adds 5 to RecycleX. Y is subtracted
                // because IMGUI y grows downward. The 0.01 floor avoids division by zero.
                float cScale = Mathf.Max(0.01f, LanmelinOverlayCoordinateUtil.GetReferenceScale());
                CyviLioPlugin.RecycleX.Value +=
                    Event.current.delta.x / cScale;
                CyviLioPlugin.RecycleY.Value -=
                    Event.current.delta.y / cScale;
                Event.current.Use();
            }
            else if (Dragging && Event.current.type == EventType.MouseUp)
            {
                Dragging = false;
                LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.Recycle);
                GUIUtility.hotControl = 0;
                Event.current.Use();
            }

            Rect slot = new Rect(panel.x + 4f * scale, panel.y + 10f * scale, 36f * scale, 36f * scale);
            if (Event.current.type == EventType.MouseDown && slot.Contains(Event.current.mousePosition))
            {
                ItemDrop.ItemData dragged;
                Inventory draggedInv;

                // A left click during a native drag takes the item only if it comes from the
                // player's inventory and is not equipped. A left click with no drag but a held
                // selection returns the selection as a drag, and a right click empties the slot.
                if (Event.current.button == 0 &&
                    TryTakeNativeDraggedItem(out dragged, out draggedInv))
                {
                    Inventory playerInv = PlayerInventoryAccess.Get(Player.m_localPlayer);

                    if (draggedInv == playerInv && dragged != null &&
                        !EquipmentSlotsGridUI.IsCurrentlyEquipped(Player.m_localPlayer, dragged))
                    {
                        LanmelinRecycleController.Select(dragged);
                        ClearNativeDrag();
                        Event.current.Use();
                        return;
                    }
                }
                else if (Event.current.button == 0 &&
                         LanmelinRecycleController.Selected != null)
                {
                    BeginReturnDrag(Player.m_localPlayer);
                    Event.current.Use();
                    return;
                }
                else if (Event.current.button == 1)
                {
                    LanmelinRecycleController.Clear();
                    ConfirmPending = false;
                    Event.current.Use();
                }
            }
        }

        private static void DrawIcon(Rect rect, ItemDrop.ItemData item)
        {
            Sprite sprite = GetIcon(item);
            LanmelinVanillaPanelStyle.DrawSprite(rect, sprite, 3f);
        }

        /// <summary>
        /// Clamps the variant into the icon array, so m_variant 3 with two icons gives index 1 and
        /// a negative variant gives 0. Returns null when there are no icons.
        /// </summary>
        private static Sprite GetIcon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
                return null;
            int variant = Mathf.Clamp(item.m_variant, 0, item.m_shared.m_icons.Length - 1);
            return item.m_shared.m_icons[variant];
        }

        private static GUIStyle HeaderLabel()
        {
            return new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 9, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip };
        }

        private static GUIStyle ButtonStyle()
        {
            return new GUIStyle(GUI.skin.button) { fontSize = 8, clipping = TextClipping.Clip };
        }

        private static GUIStyle ItemNameStyle()
        {
            return new GUIStyle(GUI.skin.label) { fontSize = 8, fontStyle = FontStyle.Bold, wordWrap = true, clipping = TextClipping.Clip };
        }

        private static GUIStyle SmallLabel()
        {
            return new GUIStyle(GUI.skin.label) { fontSize = 7, wordWrap = true, clipping = TextClipping.Clip };
        }

        private static GUIStyle CenteredLabel()
        {
            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 9,
                clipping = TextClipping.Clip
            };
        }

        private static GUIStyle SmallRightLabel()
        {
            return new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontSize = 9 };
        }

        /// <summary>
        /// Localizes the shared name as is and, if it has no leading '$', once more with one. A
        /// result counts only if it is non-empty and no longer starts with '$'. Otherwise the
        /// shared name, or the prefab name when m_name is null, is prettified.
        /// </summary>
        private static string LocalizeItemName(ItemDrop.ItemData item)
        {
            string prefab = ItemUtility.PrefabName(item);
            if (item == null || item.m_shared == null)
                return PrettyPrefabName(prefab);

            string sharedName = item.m_shared.m_name ?? prefab;
            try
            {
                if (Localization.instance != null)
                {
                    string localized = Localization.instance.Localize(sharedName);
                    if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal))
                        return localized;

                    if (!sharedName.StartsWith("$", StringComparison.Ordinal))
                    {
                        localized = Localization.instance.Localize("$" + sharedName);
                        if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal))
                            return localized;
                    }
                }
            }
            catch { }

            return PrettyPrefabName(sharedName);
        }

        /// <summary>
        /// For a '$' token it keeps only the text after the last underscore. It then strips a
        /// leading "item_" and turns underscores into spaces: "$item_axe_bronze" becomes "bronze",
        /// "item_wood_shield" becomes "wood shield", and null or empty gives "?".
        /// </summary>
        private static string PrettyPrefabName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "?";

            string text = value;
            if (text.StartsWith("$", StringComparison.Ordinal))
                text = text.Substring(text.LastIndexOf('_') + 1);

            if (text.StartsWith("item_", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(5);

            return text.Replace('_', ' ');
        }

        internal static void ClearConfirmation()
        {
            ConfirmPending = false;
        }

        private static GUIStyle SlotStyle()
        {
            return new GUIStyle(GUI.skin.box);
        }

        /// <summary>
        /// Returns ja for Japanese and en for unlisted languages. German, French and Korean get
        /// their own fixed word only when ja equals the one Japanese label compared here, and
        /// otherwise fall back to en.
        /// </summary>
        private static string RecycleText(string ja, string en)
        {
            string lang = CyviLioPlugin.GetLanguageCode();
            if (lang == "ja") return ja;
            if (lang == "de") return ja == "リサイクル" ? "Recycling" : en;
            if (lang == "fr") return ja == "リサイクル" ? "Recyclage" : en;
            if (lang == "ko") return ja == "リサイクル" ? "재활용" : en;
            return en;
        }
    }
}
