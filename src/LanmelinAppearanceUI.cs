/*
 * Draws and drives an IMGUI panel beside the inventory where the local player picks a cosmetic
 * override for each of five equipment tabs (Head, Chest, Legs, Cape, Waist) and sees a rotatable
 * 3D preview. Update runs each frame: it resets transient state when the panel is turned off or
 * the inventory is closed, and otherwise refreshes the preview. OnGUI rebuilds the panel rectangle
 * from the configured position and scale on every IMGUI event, then draws the header, tabs,
 * preview, current-slot box and item grid, handles header dragging and finally places the gamepad
 * focus cursor. All state is static and shared with the gamepad navigation code through the
 * SetGamepad*, GetGamepadScrollY and RestoreGamepadScroll helpers. The Waist tab works
 * differently: it toggles entries in a multi-entry list instead of setting one override.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyviLio
{
    internal static class LanmelinAppearanceUI
    {
        /// <summary>
        /// Index of the active tab, 0 to 4, in the same order as the DrawTabs labels. It survives
        /// panel closes, and every reader clamps it before use.
        /// </summary>
        private static int SelectedSlot;
        /// <summary>
        /// Set whenever a tab or grid item is picked, and cleared by SetOtherUtilityFocus and by
        /// Update when the panel hides.
        /// </summary>
        private static bool Selecting;
        /// <summary>
        /// Stored clamped to 0..6 by SetOtherUtilityFocus; the OtherUtilityFocusIndex getter clamps
        /// it again.
        /// </summary>
        private static int OtherUtilityFocusIndexValue;
        private static bool Dragging;
        /// <summary>
        /// Only the width and height are read (270x320 unscaled); the on-screen position always
        /// comes from config through GetPanelRect.
        /// </summary>
        private static Rect PanelRect = new Rect(0f, 0f, 270f, 320f);
        private static Vector2 DragOffset;
        /// <summary>
        /// Copy of the gamepad focus taken when a header drag starts, so DrawGamepadFocus can keep
        /// drawing the cursor while the mouse owns the panel.
        /// </summary>
        private static bool KeepFocusDuringDrag;
        private static int DragFocusPart;
        private static int DragFocusTab;
        private static int DragFocusIndex;
        private static int DragFocusControl;
        /// <summary>
        /// Scroll offset of the item grid in scaled pixels. The gamepad helpers read and write it,
        /// and it is zeroed whenever the tab changes.
        /// </summary>
        private static Vector2 SelectionScroll;
        /// <summary>
        /// False while the panel is hidden. The first visible pass clamps the tab and scrolls the
        /// grid back to the top.
        /// </summary>
        private static bool Initialized;
        /// <summary>
        /// Scale from the last OnGUI pass, kept so the style factories can size fonts through
        /// ScaledFont without taking a parameter.
        /// </summary>
        private static float CurrentRenderScale = 1f;
        /// <summary>
        /// Right-button drag on the preview rotates the model. The last mouse position is kept so
        /// each MouseDrag event applies only its horizontal delta.
        /// </summary>
        private static bool PreviewRightDragging;
        private static Vector2 PreviewRightDragLastPosition;

        /// <summary>
        /// Per-frame update. The hide branch clears drag state and releases the shared drag
        /// capture, so another overlay panel can start a drag while this one is gone.
        /// </summary>
        internal static void Update()
        {
            if (!CyviLioPlugin.ShowAppearancePanel.Value ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
            {
                Selecting = false;
                Dragging = false;
                KeepFocusDuringDrag = false;
                LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.Appearance);
                Initialized = false;
                // A default rect with false tells the background helper to stop drawing the panel
                // backdrop.
                LanmelinOverlayPanelBackground.UpdateAppearance(default, false);
                return;
            }


            // Initialized is set after this block, so OnGUI and OnDragGUI in the same frame do not
            // repeat the reset.
            if (!Initialized)
            {
                SelectedSlot = Mathf.Clamp(SelectedSlot, 0, 4);
                Selecting = true;
                SelectionScroll = Vector2.zero;
            }

            Initialized = true;
            LanmelinAppearancePreview.Update(Player.m_localPlayer);
        }

        /// <summary>
        /// IMGUI calls this several times per frame (layout, repaint, input). The panel rect is
        /// recomputed from config on each call, so a config change made by dragging shows up on the
        /// next event.
        /// </summary>
        internal static void OnGUI()
        {
            if (!CyviLioPlugin.ShowAppearancePanel.Value ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
            {
                return;
            }

            // Same first-show reset as Update, covering the case where an IMGUI pass runs before
            // Update after the inventory opens.
            if (!Initialized)
            {
                SelectedSlot = Mathf.Clamp(SelectedSlot, 0, 4);
                Selecting = true;
                SelectionScroll = Vector2.zero;
                Initialized = true;

                LanmelinAppearancePreview.Update(Player.m_localPlayer);
            }

            // Layout offsets use the scale floored at 0.5, so a configured 0.3 still lays out at
            // 0.5. The value is also stored for the font helpers.
            float scale = Mathf.Max(0.5f, CyviLioPlugin.AppearanceScale.Value);
            CurrentRenderScale = scale;
            float width = PanelRect.width;
            float height = PanelRect.height;
            Rect panel = LanmelinOverlayCoordinateUtil.GetPanelRect(width, height, CyviLioPlugin.AppearanceX.Value, CyviLioPlugin.AppearanceY.Value, CyviLioPlugin.AppearanceScale.Value);

            LanmelinOverlayPanelBackground.UpdateAppearance(panel, true);

            Color previous = GUI.color;
            GUI.color = Color.white;
            GUI.Label(new Rect(panel.x + 6f * scale, panel.y + 1f * scale, panel.width - 12f * scale, 20f * scale), AppearanceText("見た目装備", "Appearance"), HeaderLabel());
            // Order matters. Widgets draw first so their buttons consume clicks. HandleDrag only
            // reacts inside the top 20 scaled pixels, which hold just the header label, because
            // the tabs start at y+20. The gamepad cursor is drawn last so it sits on top, after
            // GUI.color has been restored.
            DrawTabs(panel, scale);
            DrawPreview(panel, scale);
            DrawSelectedSlot(panel, scale);
            DrawSelection(panel, scale, Player.m_localPlayer);
            HandleDrag(panel, scale);
            GUI.color = previous;
            DrawGamepadFocus(panel, scale, Player.m_localPlayer);
        }

        /// <summary>
        /// A second pass that only handles header dragging and draws nothing. It uses the same
        /// visibility gate and first-show reset as OnGUI.
        /// </summary>
        internal static void OnDragGUI()
        {
            if (!CyviLioPlugin.ShowAppearancePanel.Value ||
                Player.m_localPlayer == null ||
                !InventoryGui.IsVisible())
            {
                return;
            }

            if (!Initialized)
            {
                SelectedSlot = Mathf.Clamp(SelectedSlot, 0, 4);
                Selecting = true;
                SelectionScroll = Vector2.zero;
                Initialized = true;
            }

            float scale = Mathf.Max(0.5f, CyviLioPlugin.AppearanceScale.Value);
            Rect panel = LanmelinOverlayCoordinateUtil.GetPanelRect(PanelRect.width, PanelRect.height, CyviLioPlugin.AppearanceX.Value, CyviLioPlugin.AppearanceY.Value, CyviLioPlugin.AppearanceScale.Value);
            HandleDrag(panel, scale);
        }

        /// <summary>
        /// Lays out five equal tabs across the panel. At scale 1 with width 270: margin 6 and gap 2
        /// give tab width (270-12-8)/5 = 50, so tab i starts at panel.x + 6 + i*52.
        /// DrawGamepadFocus repeats this formula for its cursor.
        /// </summary>
        private static void DrawTabs(Rect panel, float scale)
        {
            string[] labels =
            {
                AppearanceText("頭", "Head"),
                AppearanceText("胴", "Chest"),
                AppearanceText("脚", "Legs"),
                AppearanceText("ケープ", "Cape"),
                AppearanceText("腰", "Waist")
            };

            float margin = 6f * scale;
            float y = panel.y + 20f * scale;
            float gap = 2f * scale;
            float width = (panel.width - margin * 2f - gap * 4f) / 5f;

            for (int index = 0; index < 5; index++)
            {
                Rect rect = new Rect(panel.x + margin + index * (width + gap), y, width, 19f * scale);
                GUIStyle style = index == SelectedSlot ? SelectedButtonStyle() : ButtonStyle();

                // The button has no content. Its label is drawn afterwards with a black outline so
                // the text stays readable over the button skin.
                if (GUI.Button(rect, GUIContent.none, style))
                {
                    SelectedSlot = index;
                    // Keeps the gamepad navigator on the same tab that the mouse selected.
                    LanmelinOverlayGamepad.RememberAppearanceTab(index);
                    Selecting = true;
                    SelectionScroll = Vector2.zero;
                }

                DrawOutlinedLabel(rect, labels[index], ButtonTextStyle(), 1f * scale);
            }
        }

        /// <summary>
        /// Preview box at (6, 42), size 145x272 scaled. Right-drag rotates the model and the mouse
        /// wheel zooms it. Handled events are consumed so the inventory underneath does not react
        /// to them.
        /// </summary>
        private static void DrawPreview(Rect panel, float scale)
        {
            Rect preview = new Rect(panel.x + 6f * scale, panel.y + 42f * scale, 145f * scale, 272f * scale);
            // Tells the preview renderer the box proportions so the rendered texture fits without
            // stretching.
            LanmelinAppearancePreview.SetAspect(preview.size);

            Event ev = Event.current;
            if (ev != null)
            {
                bool over = preview.Contains(ev.mousePosition);
                // A drag can only start inside the box. After that, MouseDrag does not test
                // `over`, so the rotation continues when the cursor leaves the box.
                if (ev.type == EventType.MouseDown && ev.button == 1 && over)
                {
                    PreviewRightDragging = true;
                    PreviewRightDragLastPosition = ev.mousePosition;
                    ev.Use();
                }
                else if (ev.type == EventType.MouseDrag && PreviewRightDragging && ev.button == 1)
                {
                    float deltaX = ev.mousePosition.x - PreviewRightDragLastPosition.x;
                    PreviewRightDragLastPosition = ev.mousePosition;
                    // Horizontal motion only, negated and scaled by 0.8. Moving 10 px to the right
                    // calls RotatePreview(-8).
                    LanmelinAppearancePreview.RotatePreview(-deltaX * 0.8f);
                    ev.Use();
                }
                else if (ev.type == EventType.MouseUp && ev.button == 1 && PreviewRightDragging)
                {
                    PreviewRightDragging = false;
                    ev.Use();
                }
                if (over && ev.type == EventType.ScrollWheel)
                {
                    // Only the wheel direction counts: scrolling down (positive delta.y) zooms by
                    // +0.08 and scrolling up by -0.08, whatever the wheel magnitude.
                    LanmelinAppearancePreview.AdjustZoom(ev.delta.y > 0f ? 0.08f : -0.08f);
                    ev.Use();
                }
            }

            GUI.Box(preview, GUIContent.none);
            if (LanmelinAppearancePreview.Texture != null)
                GUI.DrawTexture(new Rect(preview.x + 2f * scale, preview.y + 2f * scale, preview.width - 4f * scale, preview.height - 20f * scale), LanmelinAppearancePreview.Texture, ScaleMode.ScaleToFit, true);
            DrawOutlinedLabel(new Rect(preview.x + 2f * scale, preview.y + preview.height - 18f * scale, preview.width - 4f * scale, 15f * scale), AppearanceText("現在の装備・見た目", "Current Gear / Appearance"), SmallCenteredLabel(), 1f * scale);
        }

        /// <summary>
        /// Box showing the selected slot's current state (icon, name) with Normal and Hidden
        /// buttons. The Other slot uses its own controller calls and returns early.
        /// </summary>
        private static void DrawSelectedSlot(Rect panel, float scale)
        {
            Player player = Player.m_localPlayer;
            LanmelinAppearanceSlot slot = (LanmelinAppearanceSlot)Mathf.Clamp(SelectedSlot, 0, 4);
            LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetSlot(slot);
            // Either the override item or, when there is no override, the item the player actually
            // has equipped in that slot.
            ItemDrop.ItemData shown = GetShownItem(player, slot, entry);
            Rect display = new Rect(panel.x + 156f * scale, panel.y + 42f * scale, panel.width - 162f * scale, 70f * scale);
            GUI.Box(display, GUIContent.none);

            if (slot == LanmelinAppearanceSlot.Other)
            {
                ItemDrop.ItemData item = LanmelinAppearanceController.GetSelectedOtherItem();
                DrawAppearanceIcon(new Rect(display.x + 3f * scale, display.y + 3f * scale, 34f * scale, 34f * scale), item);
                // The name comes from the controller's selected prefab and variant; "No selection"
                // appears when no item is selected.
                string name = item != null ? GetDisplayName(LanmelinAppearanceController.SelectedOtherPrefab, LanmelinAppearanceController.SelectedOtherVariant) : AppearanceText("選択なし", "No selection");
                DrawOutlinedLabel(new Rect(display.x + 40f * scale, display.y + 2f * scale, display.width - 43f * scale, 30f * scale), name, ItemNameStyle(), 1f * scale);

                const float OtherButtonY = 46f;
                // Normal and Hidden buttons are 48x16 at x offsets 3 and 53. DrawGamepadFocus
                // relies on this 50 px step.
                Rect normal = new Rect(display.x + 3f * scale, display.y + OtherButtonY * scale, 48f * scale, 16f * scale);
                Rect hidden = new Rect(display.x + 53f * scale, display.y + OtherButtonY * scale, 48f * scale, 16f * scale);
                if (GUI.Button(normal, GUIContent.none, ButtonStyle())) LanmelinAppearanceController.SetOtherNormal(player);
                if (GUI.Button(hidden, GUIContent.none, ButtonStyle())) LanmelinAppearanceController.SetOtherHidden(player, true);
                DrawOutlinedLabel(normal, AppearanceText("通常", "Normal"), ButtonTextStyle(), 1f * scale);
                DrawOutlinedLabel(hidden, AppearanceText("非表示", "Hidden"), AppearanceButtonTextStyle(AppearanceText("非表示", "Hidden")), 1f * scale);
                return;
            }

            Rect icon = new Rect(display.x + 3f * scale, display.y + 3f * scale, 34f * scale, 34f * scale);
            // When the entry is hidden, GetShownItem returns null, so the icon falls back to the
            // hidden override's own item, which keeps the hidden choice visible.
            DrawAppearanceIcon(icon, shown ?? GetAppearanceItem(entry));

            // Title precedence: Hidden first, then Normal when there is no override prefab,
            // otherwise the item's display name.
            string title = entry.Hidden ? AppearanceText("非表示", "Hidden") : string.IsNullOrEmpty(entry.Prefab) ? AppearanceText("通常", "Normal") : GetDisplayName(entry.Prefab, entry.Variant);
            DrawOutlinedLabel(new Rect(icon.x + icon.width + 3f * scale, display.y + 2f * scale, display.width - 42f * scale, 30f * scale), title, ItemNameStyle(), 1f * scale);

            const float ButtonY = 46f;
            Rect offRect = new Rect(display.x + 3f * scale, display.y + ButtonY * scale, 48f * scale, 16f * scale);
            Rect hideRect = new Rect(display.x + 53f * scale, display.y + ButtonY * scale, 48f * scale, 16f * scale);

            if (GUI.Button(offRect, GUIContent.none, ButtonStyle()))
            {
                // Normal removes the override so the equipped item shows again.
                LanmelinAppearanceController.ClearSlot(player, slot);
            }

            if (GUI.Button(hideRect, GUIContent.none, ButtonStyle()))
            {
                // Hidden keeps the current prefab and variant and only sets the hidden flag, so
                // the previous choice is preserved.
                LanmelinAppearanceController.SetSlot(player, slot, entry.Prefab, entry.Variant, true);
            }

            // Labels are drawn after the buttons so they appear over the button background.
            DrawOutlinedLabel(offRect, AppearanceText("通常", "Normal"), ButtonTextStyle(), 1f * scale);
            DrawOutlinedLabel(hideRect, AppearanceText("非表示", "Hidden"), AppearanceButtonTextStyle(AppearanceText("非表示", "Hidden")), 1f * scale);
        }

        /// <summary>
        /// Scrollable two-column grid of the appearance entries known for the selected tab.
        /// Clicking a cell applies it, and the active choice gets a cyan outline.
        /// </summary>
        private static void DrawSelection(Rect panel, float scale, Player player)
        {
            Rect area = new Rect(panel.x + 156f * scale, panel.y + 136f * scale, panel.width - 162f * scale, 178f * scale);
            GUI.Box(area, GUIContent.none);
            // On the Waist tab the header is narrowed (42 instead of 8) to make room for an
            // "active/limit" counter on its right.
            bool waistHeader = SelectedSlot == 4;
            DrawOutlinedLabel(new Rect(area.x + 4f * scale, area.y + 1f * scale, area.width - (waistHeader ? 42f : 8f) * scale, 16f * scale), AppearanceText("外観を選択", "Select Appearance"), AppearanceSectionHeaderStyle(), 1f * scale);

            if (waistHeader)
            {
                int waistActive = CountActiveWaistAppearances();
                DrawOutlinedLabel(new Rect(area.x + area.width - 38f * scale, area.y + 1f * scale, 34f * scale, 16f * scale), waistActive.ToString() + "/" + LanmelinAppearanceController.WaistCount.ToString(), AppearanceSectionHeaderStyle(), 1f * scale);
            }

            Rect viewport = new Rect(area.x + 3f * scale, area.y + 17f * scale, area.width - 6f * scale, 156f * scale);
            float scrollBarWidth = 10f * scale;
            // Content width is the viewport minus the scrollbar and 2 px, with a floor of 2. At
            // scale 1: area 108, viewport 102, width 90, so cells are 45 wide and rows 47 tall.
            float width = Mathf.Max(2f, viewport.width - scrollBarWidth - 2f * scale);
            Rect content = new Rect(0f, 0f, width, 0f);
            const int columns = 2;
            float cellWidth = width / (float)columns;
            float rowHeight = 47f * scale;
            List<LanmelinAppearanceEntry> known =
                LanmelinAppearanceController.GetKnownForSlot(player, (LanmelinAppearanceSlot)SelectedSlot);
            // For example, 5 entries give 3 rows = 141 px, below the 156 px viewport, so no
            // scrolling. 7 entries give 4 rows = 188 px, allowing 32 px of scroll.
            int rows = Mathf.CeilToInt((float)known.Count / (float)columns);
            content.height = Mathf.Max(viewport.height, rows * rowHeight);

            // Copies of the skin styles, so narrowing the scrollbar does not change GUI.skin for
            // other panels.
            GUIStyle verticalScrollbar = new GUIStyle(GUI.skin.verticalScrollbar);
            GUIStyle verticalThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            verticalScrollbar.fixedWidth = scrollBarWidth;
            verticalThumb.fixedWidth = scrollBarWidth;
            SelectionScroll = GUI.BeginScrollView(viewport, SelectionScroll, content, false, false, GUI.skin.horizontalScrollbar, verticalScrollbar);
            // The finally block always pairs EndScrollView with BeginScrollView. Without it, an
            // exception would leave the IMGUI clip stack unbalanced.
            try
            {
                for (int index = 0; index < known.Count; index++)
                {
                    int column = index % columns;
                    int row = index / columns;
                    LanmelinAppearanceEntry entry = known[index];
                    Rect button = new Rect(column * cellWidth, row * rowHeight, cellWidth - 3f * scale, rowHeight - 3f * scale);

                    if (GUI.Button(button, GUIContent.none, ButtonStyle()))
                    {
                        // The Waist tab toggles the prefab in the multi-entry waist list. Other
                        // tabs replace the single override and mark it not hidden.
                        if (SelectedSlot == 4)
                            LanmelinAppearanceController.ToggleOtherPrefab(player, entry.Prefab, entry.Variant);
                        else
                            LanmelinAppearanceController.SetSlot(player, (LanmelinAppearanceSlot)SelectedSlot, entry.Prefab, entry.Variant, false);
                        Selecting = true;
                    }

                    // Cell rects are in scroll-content coordinates, so the icon and outline scroll
                    // with the grid.
                    ItemDrop.ItemData entryItem = LanmelinAppearanceController.GetItemData(entry.Prefab, entry.Variant);
                    DrawAppearanceIcon(new Rect(button.x + 1f * scale, button.y + 1f * scale, button.width - 2f * scale, button.height - 2f * scale), entryItem, 1f * scale);

                    bool active;
                    // Waist highlights any visible waist entry with the same prefab, ignoring
                    // variant. Other tabs require the slot override to be visible with the same
                    // prefab and variant.
                    if (SelectedSlot == 4)
                    {
                        active = IsOtherAppearanceActive(entry);
                    }
                    else
                    {
                        LanmelinAppearanceEntry selectedEntry = LanmelinAppearanceController.GetSlot((LanmelinAppearanceSlot)SelectedSlot);
                        active = selectedEntry != null
                            && !selectedEntry.Hidden
                            && string.Equals(selectedEntry.Prefab, entry.Prefab, StringComparison.Ordinal)
                            && selectedEntry.Variant == entry.Variant;
                    }

                    if (active) DrawAppearanceActiveOutline(button);
                }
            }
            finally
            {
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Resolution order: hidden gives null; an override prefab gives that item; otherwise the
        /// equipped item, read by Player field name. The default case covers Waist and any other
        /// value.
        /// </summary>
        private static ItemDrop.ItemData GetShownItem(Player player, LanmelinAppearanceSlot slot, LanmelinAppearanceEntry entry)
        {
            if (entry != null && entry.Hidden)
            {
                return null;
            }

            if (entry != null && !string.IsNullOrEmpty(entry.Prefab))
            {
                return LanmelinAppearanceController.GetItemData(entry.Prefab, entry.Variant);
            }

            switch (slot)
            {
                case LanmelinAppearanceSlot.Head:
                    return ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                case LanmelinAppearanceSlot.Chest:
                    return ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                case LanmelinAppearanceSlot.Legs:
                    return ValheimAccess.GetEquipmentItem(player, "m_legItem");
                case LanmelinAppearanceSlot.Cape:
                    return ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
                default:
                    return ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
            }
        }

        private static ItemDrop.ItemData GetAppearanceItem(LanmelinAppearanceEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Prefab))
            {
                return null;
            }
            return LanmelinAppearanceController.GetItemData(entry.Prefab, entry.Variant);
        }

        /// <summary>
        /// Picks the icon matching the item's variant, clamped to the icon array. Variant 3 with 2
        /// icons uses index 1. Returns null when there are no icons.
        /// </summary>
        private static Sprite GetAppearanceIcon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
            {
                return null;
            }

            int variant = Mathf.Clamp(item.m_variant, 0, item.m_shared.m_icons.Length - 1);
            return item.m_shared.m_icons[variant];
        }

        /// <summary>
        /// Draws a box background and the icon inset by padding. The default padding of 4 is
        /// reduced to 1 scaled pixel in grid cells.
        /// </summary>
        private static void DrawAppearanceIcon(Rect rect, ItemDrop.ItemData item, float padding = 4f)
        {
            GUI.Box(rect, GUIContent.none, SlotStyle());
            Sprite icon = GetAppearanceIcon(item);
            LanmelinVanillaPanelStyle.DrawSprite(rect, icon, padding);
        }

        /// <summary>
        /// True when any of the WaistCount waist entries is visible and has the same prefab,
        /// compared ordinally. Variant does not matter.
        /// </summary>
        private static bool IsOtherAppearanceActive(LanmelinAppearanceEntry candidate)
        {
            if (candidate == null || string.IsNullOrEmpty(candidate.Prefab))
            {
                return false;
            }

            for (int index = 0; index < LanmelinAppearanceController.WaistCount; index++)
            {
                LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetWaistEntry(index);
                if (entry != null && !entry.Hidden && string.Equals(entry.Prefab, candidate.Prefab, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts visible waist entries whose prefab is registered for visuals. An entry that
        /// IsOtherAppearanceActive would highlight but that is not registered does not count.
        /// </summary>
        private static int CountActiveWaistAppearances()
        {
            int count = 0;
            for (int index = 0; index < LanmelinAppearanceController.WaistCount; index++)
            {
                LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetWaistEntry(index);
                if (entry != null && !entry.Hidden && !string.IsNullOrEmpty(entry.Prefab) &&
                    LanmelinAppearanceController.IsRegisteredOtherAppearancePrefabForVisual(entry.Prefab))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Draws a 2 px cyan frame whose outer edge sits 1 px outside rect, as four strips. The
        /// caller's GUI.color is restored afterwards.
        /// </summary>
        private static void DrawAppearanceActiveOutline(Rect rect)
        {
            Texture2D texture = Texture2D.whiteTexture;
            if (texture == null) return;
            Color previous = GUI.color;
            GUI.color = new Color(0.15f, 0.82f, 1f, 1f);
            Rect outline = new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f);
            GUI.DrawTexture(new Rect(outline.x, outline.y, outline.width, 2f), texture);
            GUI.DrawTexture(new Rect(outline.x, outline.yMax - 2f, outline.width, 2f), texture);
            GUI.DrawTexture(new Rect(outline.x, outline.y, 2f, outline.height), texture);
            GUI.DrawTexture(new Rect(outline.xMax - 2f, outline.y, 2f, outline.height), texture);
            GUI.color = previous;
        }


        /// <summary>
        /// Same 2 px frame as the active outline, drawn in white.
        /// </summary>
        private static void DrawOtherSelectionOutline(Rect rect)
        {
            Texture2D texture = Texture2D.whiteTexture;
            if (texture == null)
            {
                return;
            }

            Color previous = GUI.color;
            GUI.color = Color.white;

            const float Thickness = 2f;
            Rect outline = new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f);
            GUI.DrawTexture(new Rect(outline.x, outline.y, outline.width, Thickness), texture);
            GUI.DrawTexture(new Rect(outline.x, outline.yMax - Thickness, outline.width, Thickness), texture);
            GUI.DrawTexture(new Rect(outline.x, outline.y, Thickness, outline.height), texture);
            GUI.DrawTexture(new Rect(outline.xMax - Thickness, outline.y, Thickness, outline.height), texture);

            GUI.color = previous;
        }

        /// <summary>
        /// Same 2 px frame, drawn in yellow.
        /// </summary>
        private static void DrawOtherFocusOutline(Rect rect)
        {
            Texture2D texture = Texture2D.whiteTexture;
            if (texture == null)
            {
                return;
            }

            Color previous = GUI.color;
            GUI.color = Color.yellow;

            const float Thickness = 2f;
            Rect outline = new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f);
            GUI.DrawTexture(new Rect(outline.x, outline.y, outline.width, Thickness), texture);
            GUI.DrawTexture(new Rect(outline.x, outline.yMax - Thickness, outline.width, Thickness), texture);
            GUI.DrawTexture(new Rect(outline.x, outline.y, Thickness, outline.height), texture);
            GUI.DrawTexture(new Rect(outline.xMax - Thickness, outline.y, Thickness, outline.height), texture);

            GUI.color = previous;
        }

        /// <summary>
        /// Uses the same rect as OnGUI, tested against a top-left-origin mouse position. Returns
        /// false until the first visible pass has set Initialized, and again after Update clears it
        /// when the panel hides.
        /// </summary>
        internal static bool IsMouseOverPanel()
        {
            if (!Initialized || Player.m_localPlayer == null || !InventoryGui.IsVisible())
            {
                return false;
            }

            Vector2 mouse;
            if (!LanmelinOverlayMouseUtil.TryGetTopLeftMouse(out mouse))
            {
                return false;
            }

            Rect panel = LanmelinOverlayCoordinateUtil.GetPanelRect(PanelRect.width, PanelRect.height, CyviLioPlugin.AppearanceX.Value, CyviLioPlugin.AppearanceY.Value, CyviLioPlugin.AppearanceScale.Value);
            return panel.Contains(mouse);
        }

        internal static int SelectedSlotForVisuals
        {
            get
            {
                return Mathf.Clamp(SelectedSlot, 0, 4);
            }
        }

        /// <summary>
        /// Read-only view of the utility focus index, clamped to 0..6.
        /// </summary>
        internal static int OtherUtilityFocusIndex
        {
            get
            {
                return Mathf.Clamp(OtherUtilityFocusIndexValue, 0, 6);
            }
        }

        /// <summary>
        /// Clamps the index, passes it to the controller and clears Selecting.
        /// </summary>
        internal static void SetOtherUtilityFocus(int index)
        {
            OtherUtilityFocusIndexValue = Mathf.Clamp(index, 0, 6);
            LanmelinAppearanceController.SetOtherFocus(OtherUtilityFocusIndexValue);
            Selecting = false;
        }

        internal static float GetGamepadScrollY()
        {
            return SelectionScroll.y;
        }

        /// <summary>
        /// Restores a saved scroll offset, floored at 0.
        /// </summary>
        internal static void RestoreGamepadScroll(float y)
        {
            SelectionScroll.y = Mathf.Max(0f, y);
        }

        /// <summary>
        /// Scrolls the least amount needed to show the item's row. At scale 1, index 7 is in row 3
        /// (top 141, bottom 188). With scroll 0 and a 156 px viewport, 188 &gt; 156 sets scroll to
        /// 32. Index 0 with scroll 32 sets it back to 0. A count of zero or less is ignored.
        /// </summary>
        internal static void SetGamepadItemIndex(int index, int count)
        {
            if (count <= 0)
            {
                return;
            }

            int clamped = Mathf.Clamp(index, 0, count - 1);
            float rowHeight = 47f * Mathf.Max(0.5f, CyviLioPlugin.AppearanceScale.Value);
            float top = (clamped / 2) * rowHeight;
            float bottom = top + rowHeight;
            float viewport = 156f * Mathf.Max(0.5f, CyviLioPlugin.AppearanceScale.Value);

            if (top < SelectionScroll.y)
            {
                SelectionScroll.y = top;
            }
            else if (bottom > SelectionScroll.y + viewport)
            {
                SelectionScroll.y = bottom - viewport;
            }
        }

        /// <summary>
        /// Same effect as clicking a tab, but without calling RememberAppearanceTab, since the
        /// gamepad side is the caller.
        /// </summary>
        internal static void SetGamepadTab(int tab)
        {
            SelectedSlot = Mathf.Clamp(tab, 0, 4);
            Selecting = true;
            SelectionScroll = Vector2.zero;
        }

        /// <summary>
        /// Places the focus cursor over the gamepad-focused element. Part below 0 marks the whole
        /// panel, 0 the tabs, 1 the Normal/Hidden buttons, 3 the preview, and any other value an
        /// item in the grid. While a drag started with focus, the stored snapshot is used instead
        /// of the live focus.
        /// </summary>
        private static void DrawGamepadFocus(Rect panel, float scale, Player player)
        {
            bool keepDuringDrag = Dragging && KeepFocusDuringDrag;
            if (!LanmelinOverlayGamepad.IsAppearanceFocused &&
                !keepDuringDrag)
            {
                LanmelinVanillaFocusCursor.Hide();
                LanmelinAppearancePanelFocusCursor.Hide();
                return;
            }

            int part = keepDuringDrag ? DragFocusPart : LanmelinOverlayGamepad.AppearanceFocusPart;
            int tab = keepDuringDrag ? DragFocusTab : LanmelinOverlayGamepad.AppearanceTabIndex;
            int itemIndex = keepDuringDrag ? DragFocusIndex : LanmelinOverlayGamepad.AppearanceItemIndex;
            int controlIndex = keepDuringDrag ? DragFocusControl : LanmelinOverlayGamepad.AppearanceControlIndex;

            if (part < 0)
            {
                LanmelinVanillaFocusCursor.Hide();
                LanmelinAppearancePanelFocusCursor.Show(panel);
                return;
            }

            LanmelinAppearancePanelFocusCursor.Show(panel);

            int clampedTab = Mathf.Clamp(tab, 0, 4);

            if (part == 0)
            {
                float tabMargin = 6f * scale;
                float tabY = panel.y + 20f * scale;
                float tabGap = 2f * scale;
                // Same tab geometry as DrawTabs, so the cursor lines up with the drawn tab.
                float tabWidth = (panel.width - tabMargin * 2f - tabGap * 4f) / 5f;
                LanmelinVanillaFocusCursor.Show(new Rect(
                    panel.x + tabMargin + clampedTab * (tabWidth + tabGap),
                    tabY,
                    tabWidth,
                    19f * scale));
                return;
            }

            if (part == 1)
            {
                bool otherDisplay = clampedTab == 4;
                Rect display = new Rect(panel.x + 156f * scale, panel.y + 42f * scale, panel.width - 162f * scale, otherDisplay ? 90f * scale : 70f * scale);
                // Control 0 is Normal and 1 is Hidden. The 50 px step moves from x offset 3 to 53.
                int clampedControl = Mathf.Clamp(controlIndex, 0, 1);
                const float ButtonY = 46f;
                LanmelinVanillaFocusCursor.Show(new Rect(display.x + 3f * scale + clampedControl * 50f * scale, display.y + ButtonY * scale, 48f * scale, 16f * scale));
                return;
            }

            if (part == 3)
            {
                LanmelinVanillaFocusCursor.Show(new Rect(panel.x + 6f * scale, panel.y + 42f * scale, 145f * scale, 272f * scale));
                return;
            }

            List<LanmelinAppearanceEntry> known =
                LanmelinAppearanceController.GetKnownForSlot(player, (LanmelinAppearanceSlot)clampedTab);

            if (known == null || known.Count == 0)
            {
                LanmelinVanillaFocusCursor.Hide();
                return;
            }

            int clampedIndex = Mathf.Clamp(itemIndex, 0, known.Count - 1);
            // Calling this from the draw pass makes the grid scroll follow the gamepad selection
            // on every IMGUI event.
            SetGamepadItemIndex(clampedIndex, known.Count);
            Rect area = new Rect(panel.x + 156f * scale, panel.y + 136f * scale, panel.width - 162f * scale, 178f * scale);
            float scrollBarWidth = 10f * scale;
            float width = Mathf.Max(2f, area.width - 6f * scale - scrollBarWidth - 2f * scale);
            float rowHeight = 47f * scale;
            int column = clampedIndex % 2;
            int row = clampedIndex / 2;
            float scrollY = GetGamepadScrollY();
            // Turns the cell rect from scroll-content space into screen space: the viewport sits
            // at area +3/+17 and the current scroll is subtracted. Widths follow the DrawSelection
            // formula.
            LanmelinVanillaFocusCursor.Show(new Rect(
                area.x + 3f * scale + column * (width / 2f),
                area.y + 17f * scale + row * rowHeight - scrollY,
                (width / 2f) - 3f * scale,
                rowHeight - 3f * scale));
        }
        /// <summary>
        /// Left-drag on the 20 px header moves the panel by writing the configured position.
        /// Nothing happens when mouse move is disabled in config or another overlay panel holds the
        /// shared drag capture.
        /// </summary>
        private static void HandleDrag(Rect panel, float scale)
        {
            if (!CyviLioPlugin.AppearanceMouseMove.Value)
            {
                return;
            }



            if (LanmelinOverlayPanelDragCapture.IsOther(LanmelinOverlayDragOwner.Appearance))
            {
                return;
            }

            Rect handle = new Rect(panel.x, panel.y, panel.width, 20f * scale);

            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && handle.Contains(Event.current.mousePosition))
            {
                if (!LanmelinOverlayPanelDragCapture.TryBegin(
                    LanmelinOverlayDragOwner.Appearance))
                {
                    // Another panel won the capture in this pass, so this press is left alone.
                    return;
                }


                // Stores the gamepad focus so the cursor stays in place for the length of the
                // drag.
                if (LanmelinOverlayGamepad.IsAppearanceFocused)
                {
                    KeepFocusDuringDrag = true;
                    DragFocusPart = LanmelinOverlayGamepad.AppearanceFocusPart;
                    DragFocusTab = LanmelinOverlayGamepad.AppearanceTabIndex;
                    DragFocusIndex = LanmelinOverlayGamepad.AppearanceItemIndex;
                    DragFocusControl = LanmelinOverlayGamepad.AppearanceControlIndex;
                }
                else
                {
                    KeepFocusDuringDrag = false;
                }

                Dragging = true;
                LanmelinNativeInventoryFocusSuppressor.Suppress();
                DragOffset = Event.current.mousePosition - panel.position;
                // A passive control ID becomes hotControl so other IMGUI controls ignore the mouse
                // until release.
                GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                Event.current.Use();
            }
            else if (Dragging && Event.current.type == EventType.MouseDrag)
            {
                // Screen-pixel deltas are divided by the reference scale (floored at 0.01 to avoid
                // dividing by zero) to get config units. With reference scale 2, a 10 px move
                // right adds 5 to X. Y is subtracted because the config Y axis runs opposite to
                // GUI's downward y.
                float referenceScale = Mathf.Max(0.01f, LanmelinOverlayCoordinateUtil.GetReferenceScale());
                CyviLioPlugin.AppearanceX.Value += Event.current.delta.x / referenceScale;
                CyviLioPlugin.AppearanceY.Value -= Event.current.delta.y / referenceScale;
                Event.current.Use();
            }
            else if (Dragging && Event.current.type == EventType.MouseUp)
            {
                Dragging = false;
                KeepFocusDuringDrag = false;
                LanmelinOverlayPanelDragCapture.End(
                    LanmelinOverlayDragOwner.Appearance);

                GUIUtility.hotControl = 0;

                // Native inventory focus comes back only when neither this panel nor the recycle
                // panel holds gamepad focus.
                if (!LanmelinOverlayGamepad.IsAppearanceFocused &&
                    !LanmelinOverlayGamepad.IsRecycleFocused)
                {
                    LanmelinNativeInventoryFocusSuppressor.Restore();
                }

                Event.current.Use();
            }
        }

        /// <summary>
        /// Localizes the item's shared name. A result still starting with "$" counts as unresolved.
        /// A name without "$" is tried once more with the prefix, and anything else falls back to
        /// PrettyPrefabName. Localization exceptions are swallowed so that fallback is still
        /// reached.
        /// </summary>
        private static string GetDisplayName(string prefab, int variant)
        {
            ItemDrop.ItemData item = LanmelinAppearanceController.GetItemData(prefab, variant);
            if (item?.m_shared == null)
            {
                return PrettyPrefabName(prefab);
            }

            string source = item.m_shared.m_name ?? prefab;
            try
            {
                if (Localization.instance != null)
                {
                    string localized = Localization.instance.Localize(source);
                    if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal))
                    {
                        return localized;
                    }

                    if (!source.StartsWith("$", StringComparison.Ordinal))
                    {
                        localized = Localization.instance.Localize("$" + source);
                        if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal))
                        {
                            return localized;
                        }
                    }
                }
            }
            catch
            {
            }

            return PrettyPrefabName(source);
        }

        /// <summary>
        /// Makes a readable name: a "$" token keeps only the text after its last underscore, a
        /// leading "item_" is dropped, underscores become spaces and the first letter is
        /// uppercased. "item_leather_cape" becomes "Leather cape". Empty input gives "?".
        /// </summary>
        private static string PrettyPrefabName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "?";
            }

            string text = value;
            if (text.StartsWith("$", StringComparison.Ordinal))
            {
                text = text.Substring(text.LastIndexOf('_') + 1);
            }

            if (text.StartsWith("item_", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(5);
            }

            text = text.Replace('_', ' ');
            if (text.Length > 0)
            {
                text = char.ToUpper(text[0]) + text.Substring(1);
            }

            return text;
        }

        /// <summary>
        /// Scales a base font size by the last render scale (floored at 0.5) and never returns less
        /// than 1. Base 7 at scale 1.25 gives 8.75, rounded to 9.
        /// </summary>
        private static int ScaledFont(int baseSize)
        {
            int size = Mathf.RoundToInt(baseSize * Mathf.Max(0.5f, CurrentRenderScale));
            return Mathf.Max(1, size);
        }

        private static GUIStyle SectionHeaderStyle()
        {
            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = ScaledFont(8),
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
        }

        /// <summary>
        /// The German Hidden label is long, so it gets a one-point-smaller font to fit the 48 px
        /// button.
        /// </summary>
        private static GUIStyle AppearanceButtonTextStyle(string text)
        {
            int fontSize = 7;
            if (CyviLioPlugin.GetLanguageCode() == "de" &&
                string.Equals(text, "Ausgeblendet", StringComparison.Ordinal))
            {
                fontSize = 6;
            }

            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = ScaledFont(fontSize),
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip,
                normal = { textColor = Color.white }
            };
        }

        private static GUIStyle AppearanceSectionHeaderStyle()
        {
            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = ScaledFont(CyviLioPlugin.GetLanguageCode() == "de" ? 6 : 8),
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip,
                normal = { textColor = Color.white }
            };
        }

        private static GUIStyle ButtonTextStyle()
        {
            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = ScaledFont(7),
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip,
                normal = { textColor = Color.white }
            };
        }

        /// <summary>
        /// Draws four black copies shifted by `outline` left, right, up and down, then the styled
        /// text on top, which gives an outline of that width.
        /// </summary>
        private static void DrawOutlinedLabel(Rect rect, string text, GUIStyle style, float outline)
        {
            GUIStyle shadow = new GUIStyle(style);
            shadow.normal.textColor = Color.black;
            GUI.Label(new Rect(rect.x - outline, rect.y, rect.width, rect.height), text, shadow);
            GUI.Label(new Rect(rect.x + outline, rect.y, rect.width, rect.height), text, shadow);
            GUI.Label(new Rect(rect.x, rect.y - outline, rect.width, rect.height), text, shadow);
            GUI.Label(new Rect(rect.x, rect.y + outline, rect.width, rect.height), text, shadow);
            GUI.Label(rect, text, style);
        }

        private static GUIStyle HeaderLabel()
        {
            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = ScaledFont(10),
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
        }

        private static GUIStyle ButtonStyle()
        {
            return new GUIStyle(GUI.skin.button)
            {
                fontSize = ScaledFont(9),
                clipping = TextClipping.Clip
            };
        }

        /// <summary>
        /// Bold white text on the normal button style, used to mark the active tab.
        /// </summary>
        private static GUIStyle SelectedButtonStyle()
        {
            GUIStyle style = ButtonStyle();
            style.fontStyle = FontStyle.Bold;
            style.normal.textColor = Color.white;
            style.hover.textColor = Color.white;
            return style;
        }

        private static GUIStyle FocusStyle()
        {
            return new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(3, 3, 3, 3),
                normal = { background = Texture2D.whiteTexture, textColor = Color.white }
            };
        }

        private static GUIStyle SlotStyle()
        {
            return new GUIStyle(GUI.skin.box);
        }

        private static GUIStyle ItemNameStyle()
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = ScaledFont(8),
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip
            };
        }

        private static GUIStyle SmallCenteredLabel()
        {
            return new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = ScaledFont(7),
                wordWrap = true,
                clipping = TextClipping.Clip
            };
        }

        /// <summary>
        /// The Japanese text doubles as the lookup key for German, French and Korean. Any other
        /// language, and any key missing from a table, falls back to the English text.
        /// </summary>
        private static string AppearanceText(string ja, string en)
        {
            string language = CyviLioPlugin.GetLanguageCode();

            if (language == "ja")
            {
                return ja;
            }

            if (language == "de")
            {
                switch (ja)
                {
                    case "見た目装備": return "Aussehen";
                    case "頭": return "Kopf";
                    case "胴": return "Brust";
                    case "脚": return "Beine";
                    case "ケープ": return "Umhang";
                    case "その他": return "Sonstiges";
                    case "装飾品": return "Accessoire";
                    case "現在の装備・見た目": return "Aktuelle Ausrüstung / Aussehen";
                    case "通常": return "Normal";
                    case "非表示": return "Ausgeblendet";
                    case "外観を選択": return "Aussehen auswählen";
                }
            }

            if (language == "fr")
            {
                switch (ja)
                {
                    case "見た目装備": return "Apparence";
                    case "頭": return "Tête";
                    case "胴": return "Torse";
                    case "脚": return "Jambes";
                    case "ケープ": return "Cape";
                    case "その他": return "Divers";
                    case "装飾品": return "Accessoire";
                    case "現在の装備・見た目": return "Équipement / apparence actuelle";
                    case "通常": return "Normal";
                    case "非表示": return "Masqué";
                    case "外観を選択": return "Choisir l'apparence";
                }
            }

            if (language == "ko")
            {
                switch (ja)
                {
                    case "見た目装備": return "외형";
                    case "頭": return "머리";
                    case "胴": return "상체";
                    case "脚": return "다리";
                    case "ケープ": return "망토";
                    case "その他": return "기타";
                    case "装飾品": return "장신구";
                    case "現在の装備・見た目": return "현재 장비 / 외형";
                    case "通常": return "기본";
                    case "非表示": return "숨김";
                    case "外観を選択": return "외형 선택";
                }
            }

            return en;
        }
    }
}
