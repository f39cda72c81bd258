/*
 * Draws three draggable IMGUI panels beside the inventory for armor, utility and cape slots, and
 * turns clicks or keyboard focus into equip actions. While the inventory is shown and the
 * appearance option is on, Update reloads panel positions from config and moves a panel being
 * dragged, writing its new position back to config. Draw lays out slot boxes from fixed sizes
 * times a per-panel scale, and handles clicks. Draw's panel indices 0, 1 and 2 match focus lanes
 * 1, 2 and 3. Two Harmony postfixes on UITooltip record the hovered custom panel and rescale and
 * move the game tooltip.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    internal static class EquipmentSlotsUI
    {
        /// <summary>
        /// Starting positions in GUI pixels. The sizes given here are replaced on each Draw by the
        /// computed panel size.
        /// </summary>
        static Rect EquipmentRect = new Rect(455, 40, 104, 176);
        static Rect UtilityRect = new Rect(565, 40, 104, 176);
        static Rect CapeRect = new Rect(675, 40, 56, 108);

        /// <summary>
        /// Layout units before scaling; a panel's size comes only from these values, its slot count
        /// and its column count.
        /// </summary>
        const float SlotSize = 48;
        const float Gap = 4;
        const float HeaderHeight = 20;
        const float PanelPadding = 4;

        /// <summary>
        /// Shared drag state. DragPanel is a panel index (0 equipment, 1 utility, 2 cape).
        /// DragOffset is the cursor position relative to the panel's top-left corner when the drag
        /// began, so the panel does not jump to the cursor.
        /// </summary>
        static bool Initialized;
        static Vector2 DragOffset;
        static bool Dragging;
        static int DragPanel;

        /// <summary>
        /// Leaving the inventory or turning the appearance option off cancels any drag and hides
        /// the overlay background. Otherwise, positions are reapplied from config on every call
        /// before dragging is processed.
        /// </summary>
        internal static void Update()
        {
            if (Player.m_localPlayer == null ||
                InventoryGui.instance == null ||
                !InventoryGui.IsVisible() ||
                !CyviLioPlugin.ShowAppearancePanel.Value)
            {
                Initialized = false;
                Dragging = false;
                LanmelinOverlayPanelBackground.UpdateAppearance(new Rect(), false);
                return;
            }

            if (!Initialized)
            {
                Initialized = true;
            }

            ApplyConfigPositions();
            UpdateDragging();
        }

        /// <summary>
        /// A config value of exactly 0 selects the built-in default: EquipmentX = 0 gives x 455,
        /// and EquipmentX = 300 gives 300. A drag that stores 0 therefore reads back as the
        /// default.
        /// </summary>
        static void ApplyConfigPositions()
        {
            EquipmentRect.x = CyviLioPlugin.EquipmentX.Value == 0
                ? 455
                : CyviLioPlugin.EquipmentX.Value;

            EquipmentRect.y = CyviLioPlugin.EquipmentY.Value == 0
                ? 40
                : CyviLioPlugin.EquipmentY.Value;

            UtilityRect.x = CyviLioPlugin.UtilityX.Value == 0
                ? 565
                : CyviLioPlugin.UtilityX.Value;

            UtilityRect.y = CyviLioPlugin.UtilityY.Value == 0
                ? 40
                : CyviLioPlugin.UtilityY.Value;

            CapeRect.x = CyviLioPlugin.CapeX.Value == 0
                ? 675
                : CyviLioPlugin.CapeX.Value;

            CapeRect.y = CyviLioPlugin.CapeY.Value == 0
                ? 40
                : CyviLioPlugin.CapeY.Value;
        }

        /// <summary>
        /// Applies the config positions immediately, without the visibility and option checks that
        /// Update makes.
        /// </summary>
        internal static void ReloadLayoutNow()
        {
            if (Player.m_localPlayer == null ||
                InventoryGui.instance == null)
            {
                return;
            }

            ApplyConfigPositions();
            Initialized = true;
        }

        /// <summary>
        /// Handles keyboard-focus activation. Lane 1 takes off the worn helmet, chest or leg item
        /// shown at that index, lane 2 toggles the utility item, and lane 3 toggles the cape
        /// through CapeController. Out-of-range indexes and empty slots do nothing.
        /// </summary>
        internal static void ActivateFocusedSlot(int lane, int index)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            PlayerSlots slots = SlotState.Get(player);
            if (slots == null)
            {
                return;
            }

            if (lane == 1)
            {
                ItemDrop.ItemData item = GetVanillaEquipment(
                    player,
                    index
                );

                if (item != null)
                {
                    player.UnequipItem(
                        item,
                        true
                    );
                }
            }
            else if (lane == 2 &&
                     index >= 0 &&
                     index < slots.Utilities.Length)
            {
                ItemDrop.ItemData item = slots.Utilities[index].Item;

                if (item != null)
                {
                    ToggleUtility(
                        player,
                        item
                    );
                }
            }
            else if (lane == 3 &&
                     index >= 0 &&
                     index < slots.Capes.Length &&
                     slots.Capes[index].Item != null)
            {
                CapeController.Activate(
                    player,
                    index
                );
            }
        }

        /// <summary>
        /// Draws the panels in a fixed order with 5, 7 and 2 slots. A click consumed by an earlier
        /// panel is no longer a MouseDown event when the later panels check it.
        /// </summary>
        internal static void Draw()
        {
            Player player = Player.m_localPlayer;

            if (player == null ||
                InventoryGui.instance == null ||
                !InventoryGui.IsVisible())
            {
                return;
            }

            PlayerSlots slots = SlotState.Get(player);
            if (slots == null)
            {
                return;
            }

            DrawPanel(
                ref EquipmentRect,
                "Equipment",
                5,
                0,
                slots
            );

            DrawPanel(
                ref UtilityRect,
                "Utility",
                7,
                1,
                slots
            );

            DrawPanel(
                ref CapeRect,
                "Cape",
                2,
                2,
                slots
            );
        }

        static void DrawPanel(
            ref Rect rect,
            string title,
            int count,
            int panelIndex,
            PlayerSlots slots
        )
        {
            // Scales at or below 0.05 fall back to 1, so 0 or a negative config value never
            // collapses a panel.
            float configuredScale = panelIndex == 0
                ? CyviLioPlugin.EquipmentScale.Value
                : panelIndex == 1
                    ? CyviLioPlugin.UtilityScale.Value
                    : CyviLioPlugin.CapeScale.Value;

            float scale = configuredScale > 0.05f
                ? configuredScale
                : 1f;

            bool allowMouseMove = panelIndex == 0
                ? CyviLioPlugin.EquipmentMouseMove.Value
                : panelIndex == 1
                    ? CyviLioPlugin.UtilityMouseMove.Value
                    : CyviLioPlugin.CapeMouseMove.Value;

            // Example: the equipment panel has 5 slots in 2 columns, so 3 rows. Its width is 4*2 +
            // 2*48 + 4 = 108 and its height is 20 + 4 + 3*48 + 2*4 + 4 = 180. The cape panel, one
            // column of 2 slots, is 56 by 128.
            int columns = panelIndex == 2 ? 1 : 2;
            int rows = Mathf.CeilToInt((float)count / columns);

            float panelWidth =
                PanelPadding * 2
                + columns * SlotSize
                + (columns - 1) * Gap;

            float panelHeight =
                HeaderHeight
                + PanelPadding
                + rows * SlotSize
                + (rows - 1) * Gap
                + PanelPadding;

            // The stored size is unscaled while the drawn box is scaled, and the box's origin
            // stays at the unscaled rect.x and rect.y.
            rect.width = panelWidth;
            rect.height = panelHeight;

            GUI.Box(
                new Rect(
                    rect.x,
                    rect.y,
                    panelWidth * scale,
                    panelHeight * scale
                ),
                ""
            );

            GUI.Label(
                new Rect(
                    rect.x + PanelPadding,
                    rect.y,
                    panelWidth * scale - PanelPadding * 2,
                    HeaderHeight * scale
                ),
                title
            );

            for (int i = 0; i < count; i++)
            {
                int column = i % columns;
                int row = i / columns;

                // Offsets inside the panel are scaled, but the panel origin is not. Example at
                // scale 1: equipment slot 3 is in column 1, row 1, so it sits at x + 56, y + 76.
                Rect slot = new Rect(
                    rect.x + (
                        PanelPadding
                        + column * (SlotSize + Gap)
                    ) * scale,
                    rect.y + (
                        HeaderHeight
                        + PanelPadding
                        + row * (SlotSize + Gap)
                    ) * scale,
                    SlotSize * scale,
                    SlotSize * scale
                );

                ItemDrop.ItemData item = null;

                // Equipment slots show the worn armor remembered for that index; utility and cape
                // slots show the stored slot items.
                if (panelIndex == 0)
                {
                    item = GetVanillaEquipment(
                        Player.m_localPlayer,
                        i
                    );
                }
                else if (panelIndex == 1)
                {
                    item = slots.Utilities[i].Item;
                }
                else
                {
                    item = slots.Capes[i].Item;
                }

                // Highlights the slot when keyboard focus is on it; focus lanes are numbered as
                // panel index plus 1.
                bool custom = EquipmentSlotsInput.CustomFocus &&
                    EquipmentSlotsInput.CurrentLane == panelIndex + 1 &&
                    EquipmentSlotsInput.CurrentIndex == i;

                if (custom)
                {
                    GUI.Box(
                        new Rect(
                            slot.x - 2,
                            slot.y - 2,
                            slot.width + 4,
                            slot.height + 4
                        ),
                        ""
                    );
                }

                GUI.Box(slot, "");
                DrawItem(slot, item);

                // Marks the active cape with a dot in the bottom 15 pixels of its slot.
                if (panelIndex == 2 && slots.ActiveCape == i)
                {
                    GUI.Label(
                        new Rect(
                            slot.x,
                            slot.y + slot.height - 15,
                            slot.width,
                            15
                        ),
                        "●"
                    );
                }

                // Any left click inside a slot is consumed, including clicks on empty slots and on
                // equipment slots, which react only through ActivateFocusedSlot.
                if (Event.current.type == EventType.MouseDown &&
                    Event.current.button == 0 &&
                    slot.Contains(Event.current.mousePosition))
                {
                    if (panelIndex == 1 && item != null)
                    {
                        ToggleUtility(
                            Player.m_localPlayer,
                            item
                        );
                    }
                    else if (panelIndex == 2 && item != null)
                    {
                        CapeController.Activate(
                            Player.m_localPlayer,
                            i
                        );
                    }

                    Event.current.Use();
                }
            }

            // A drag starts only from the header strip, and only when that panel's mouse-move
            // option is on; UpdateDragging then moves the panel.
            if (allowMouseMove &&
                Event.current.type == EventType.MouseDown &&
                Event.current.button == 0)
            {
                Rect titleRect = new Rect(
                    rect.x,
                    rect.y,
                    panelWidth * scale,
                    HeaderHeight * scale
                );

                if (titleRect.Contains(Event.current.mousePosition))
                {
                    Dragging = true;
                    DragPanel = panelIndex;
                    DragOffset =
                        Event.current.mousePosition -
                        new Vector2(rect.x, rect.y);

                    Event.current.Use();
                }
            }
        }

        /// <summary>
        /// Maps an equipment panel index to a worn armor piece by asking the grid UI which slot
        /// each piece is remembered in. Only helmet, chest and legs are checked, in that order, so
        /// if two report the same index the earlier one wins. Indexes outside 0..5 return null.
        /// </summary>
        static ItemDrop.ItemData GetVanillaEquipment(
            Player player,
            int index
        )
        {
            if (player == null ||
                index < 0 ||
                index >= 6)
            {
                return null;
            }

            ItemDrop.ItemData helmet =
                ValheimAccess.GetEquipmentItem(player, "m_helmetItem");

            ItemDrop.ItemData chest =
                ValheimAccess.GetEquipmentItem(player, "m_chestItem");

            ItemDrop.ItemData legs =
                ValheimAccess.GetEquipmentItem(player, "m_legItem");

            if (helmet != null &&
                EquipmentSlotsGridUI.GetRememberedOrActiveEquipmentSlot(helmet) == index)
            {
                return helmet;
            }

            if (chest != null &&
                EquipmentSlotsGridUI.GetRememberedOrActiveEquipmentSlot(chest) == index)
            {
                return chest;
            }

            if (legs != null &&
                EquipmentSlotsGridUI.GetRememberedOrActiveEquipmentSlot(legs) == index)
            {
                return legs;
            }

            return null;
        }

        /// <summary>
        /// Draws the item's icon scaled to fit with alpha blending, or the item's prefab name as
        /// text when there is no icon or no texture.
        /// </summary>
        static void DrawItem(
            Rect rect,
            ItemDrop.ItemData item
        )
        {
            if (item == null)
            {
                return;
            }

            Sprite icon = ItemUtility.Icon(item);

            if (icon == null || icon.texture == null)
            {
                GUI.Label(
                    rect,
                    ItemUtility.PrefabName(item)
                );

                return;
            }

            GUI.DrawTexture(
                rect,
                icon.texture,
                ScaleMode.ScaleToFit,
                true
            );
        }

        /// <summary>
        /// Makes sure the item is registered in a utility slot, then toggles it. The item held in
        /// the game's own utility field is toggled through the player; any other item goes through
        /// ExtraUtilityController, with the direction chosen by its m_equipped flag. If registering
        /// still leaves the item in no slot, nothing happens.
        /// </summary>
        static void ToggleUtility(
            Player player,
            ItemDrop.ItemData item
        )
        {
            if (player == null || item == null)
            {
                return;
            }

            PlayerSlots slots = SlotState.Get(player);
            int slot = slots.FindUtility(item);

            // Searched again after registering because RegisterUtility does not return the slot.
            if (slot < 0)
            {
                SlotState.RegisterUtility(player, item);
                slot = slots.FindUtility(item);
            }

            if (slot < 0)
            {
                return;
            }

            if (item == ValheimAccess.GetEquipmentItem(player, "m_utilityItem"))
            {
                if (player.IsItemEquiped(item))
                {
                    player.UnequipItem(item, true);
                }
                else
                {
                    player.EquipItem(item, true);
                }
            }
            else
            {
                if (item.m_equipped)
                {
                    ExtraUtilityController.Unequip(
                        player,
                        slot,
                        item,
                        true
                    );
                }
                else
                {
                    ExtraUtilityController.Equip(
                        player,
                        slot,
                        item,
                        true
                    );
                }
            }
        }

        /// <summary>
        /// Moves the dragged panel on each MouseDrag and writes its new top-left corner straight
        /// into the config entries, which ApplyConfigPositions reads back on the next Update.
        /// MouseUp ends the drag.
        /// </summary>
        static void UpdateDragging()
        {
            if (!Dragging)
            {
                return;
            }

            if (Event.current.type == EventType.MouseDrag)
            {
                Vector2 position =
                    Event.current.mousePosition - DragOffset;

                if (DragPanel == 0)
                {
                    EquipmentRect.position = position;
                    CyviLioPlugin.EquipmentX.Value =
                        position.x;
                    CyviLioPlugin.EquipmentY.Value =
                        position.y;
                }
                else if (DragPanel == 1)
                {
                    UtilityRect.position = position;
                    CyviLioPlugin.UtilityX.Value =
                        position.x;
                    CyviLioPlugin.UtilityY.Value =
                        position.y;
                }
                else
                {
                    CapeRect.position = position;
                    CyviLioPlugin.CapeX.Value =
                        position.x;
                    CyviLioPlugin.CapeY.Value =
                        position.y;
                }

                Event.current.Use();
            }

            if (Event.current.type == EventType.MouseUp)
            {
                Dragging = false;
                Event.current.Use();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
    internal static class InventoryTooltipHoverPatch
    {
        /// <summary>
        /// Panel index that the grid UI reports for the most recently hovered object; it is
        /// overwritten on every hover start.
        /// </summary>
        internal static int CustomPanel = -1;

        private static void Postfix(
            UITooltip __instance,
            GameObject go
        )
        {
            CustomPanel = EquipmentSlotsGridUI.GetCustomPanelIndex(go);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UITooltip), "LateUpdate")]
    internal static class InventoryTooltipOffsetPatch
    {
        /// <summary>
        /// The tooltip's own scale, captured once per tooltip object. Applying the multiplier every
        /// frame then scales from this base instead of compounding. A captured scale near zero
        /// falls back to one.
        /// </summary>
        private static Transform LastTooltipTransform;
        private static Vector3 BaseTooltipScale = Vector3.one;

        /// <summary>
        /// Runs first among the postfixes on LateUpdate. It acts only while this tooltip is the
        /// current one, its tooltip object exists and the inventory is open.
        /// </summary>
        [HarmonyLib.HarmonyPriority(
            HarmonyLib.Priority.First
        )]
        private static void Postfix(
            UITooltip __instance,
            UITooltip ___m_current,
            GameObject ___m_tooltip
        )
        {
            if (__instance == null ||
                ___m_current != __instance ||
                ___m_tooltip == null)
            {
                return;
            }

            if (!InventoryGui.IsVisible())
            {
                return;
            }

            Vector3 position;

            try
            {
                Transform tooltipTransform = ___m_tooltip.transform;

                if (LastTooltipTransform != tooltipTransform)
                {
                    LastTooltipTransform = tooltipTransform;
                    BaseTooltipScale = tooltipTransform.localScale;

                    if (BaseTooltipScale.sqrMagnitude < 0.000001f)
                    {
                        BaseTooltipScale = Vector3.one;
                    }
                }

                // The configured multiplier is clamped to 0.4..1.5, so 2.0 becomes 1.5; a null
                // config entry means 1.
                float tooltipScale =
                    CyviLioPlugin.TooltipScale != null
                        ? Mathf.Clamp(
                            CyviLioPlugin
                                .TooltipScale.Value,
                            0.4f,
                            1.5f
                        )
                        : 1f;

                tooltipTransform.localScale =
                    BaseTooltipScale * tooltipScale;
            }
            catch
            {
            }

            // When the grid UI supplies a position, the anchor field is cleared and the
            // fixed-position field is set to the same x and y through reflection. The transform is
            // also moved there directly. Reflection failures are swallowed, and the direct move
            // still happens.
            if (EquipmentSlotsGridUI.TryGetTooltipPosition(
                    -1,
                    ___m_tooltip.transform,
                    out position
                ))
            {
                try
                {
                    System.Reflection.FieldInfo anchorField =
                        HarmonyLib.AccessTools.Field(
                            typeof(UITooltip),
                            "m_anchor"
                        );

                    System.Reflection.FieldInfo fixedPositionField =
                        HarmonyLib.AccessTools.Field(
                            typeof(UITooltip),
                            "m_fixedPosition"
                        );

                    if (anchorField != null)
                    {
                        anchorField.SetValue(
                            __instance,
                            null
                        );
                    }

                    if (fixedPositionField != null)
                    {
                        fixedPositionField.SetValue(
                            __instance,
                            new Vector2(
                                position.x,
                                position.y
                            )
                        );
                    }
                }
                catch
                {
                }

                ___m_tooltip.transform.position = position;
            }
        }
    }
}
