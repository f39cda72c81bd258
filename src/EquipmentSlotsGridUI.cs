/*
 * Turns the rows below the player's regular inventory into forty reserved cells, shown as movable
 * side panels for equipment, utility, cape, food, mead, ammo, misc, special and coin, and keeps
 * item markers, grid positions and panel visuals in step. Each item records its slot as a string
 * marker in m_customData; GetMarkedSlotIndex turns those markers into a flat slot index 0–39, and
 * SlotPosition turns that index into a grid cell starting at row nine. Update builds the panels
 * once per InventoryGui, then each frame raises the inventory height, restores and migrates
 * markers, moves marked items onto their cells and moves the grid's own elements over the panel
 * tiles. Save helpers move reserved items into the vanilla rows for the save and put them back
 * afterwards. Gamepad helpers score on-screen candidates to move the selection between panels and
 * the regular grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyviLio
{
    /// <summary>
    /// All state is static: one set of panels for the current InventoryGui, plus per-player tables
    /// for the base height and for positions saved across a save.
    /// </summary>
    internal static class EquipmentSlotsGridUI
    {
        /// <summary>
        /// Panel sizes. The slot ranges they imply are fixed throughout the file: equipment 0–5,
        /// utility 6–12, cape 13–14, food 15–19, mead 20–24, ammo 25–27, misc 28–32, special 33–38,
        /// coin 39, which adds up to forty cells.
        /// </summary>
        internal const int EquipmentCount = 6;
        internal const int UtilityCount = 7;
        internal const int CapeCount = 2;
        internal const int FoodCount = 5;
        internal const int MeadCount = 5;
        internal const int AmmoCount = 3;
        internal const int MiscCount = 5;
        internal const int SpecialCount = 6;
        internal const int CoinCount = 1;
        /// <summary>
        /// Forty reserved cells spread over five extra rows below the base rows; with an eight-wide
        /// inventory that is exactly 5 × 8 cells.
        /// </summary>
        internal const int ReservedCount = 40;
        internal const int ReservedRows = 5;
        /// <summary>
        /// Upper bound used by every slot-index range check in this file.
        /// </summary>
        internal const int ReservedCells = ReservedCount;
        /// <summary>
        /// Base height per Player, kept in a weak table so an entry does not keep its Player alive;
        /// EnsureBaseHeight sets the value to 9.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, BaseInventoryState> BaseHeights =
            new ConditionalWeakTable<Player, BaseInventoryState>();
        /// <summary>
        /// Panels in the order Build adds them; an index into this list is what GetCustomPanelIndex
        /// and GetCustomPanelIndexForSlot return.
        /// </summary>
        private static readonly List<Panel> Panels = new List<Panel>();
        /// <summary>
        /// Key under which the base height is mirrored into player.m_customData.
        /// </summary>
        private const string BaseHeightKey = "com.brinolix.equipmentslots.baseheight";
        /// <summary>
        /// First-seen localScale of each native grid element, keyed by instance ID, so
        /// RefreshSlotElements always scales from a fixed base instead of compounding its own
        /// result every frame. Cleared by DestroyAll.
        /// </summary>
        private static readonly Dictionary<int, Vector3> NativeElementBaseScales = new Dictionary<int, Vector3>();
        /// <summary>
        /// Per-item markers kept in m_customData: the active equipment slot, and the remembered
        /// equipment slot, which stays when the active one is cleared.
        /// </summary>
        private const string EquipmentSlotKey = "com.brinolix.equipmentslots.equipment.slot";
        private const string EquipmentRememberKey = "com.brinolix.equipmentslots.equipment.remember";
        /// <summary>
        /// Death-return flag; a companion key with the ".equipped" suffix records that the item was
        /// equipped before death.
        /// </summary>
        private const string EquipmentDeathReturnKey = "com.brinolix.equipmentslots.deathreturn";
        /// <summary>
        /// Slot markers for the special and coin panels, holding the index within the panel.
        /// </summary>
        private const string SpecialSlotKey = "com.brinolix.equipmentslots.special.slot";
        private const string CoinSlotKey = "com.brinolix.equipmentslots.coin.slot";
        /// <summary>
        /// Set on an item once it is taken out of a custom slot; while it is present, the adoption
        /// and marker passes leave the item in the regular inventory.
        /// </summary>
        internal const string ReleasedMarkerKey = "com.brinolix.equipmentslots.released";
        /// <summary>
        /// Flag plus the original X/Y cell, written by PrepareSaveCompatibility when it moves a
        /// reserved item into a vanilla row for saving.
        /// </summary>
        internal const string SaveRelocatedMarkerKey = "com.brinolix.equipmentslots.save.relocated";
        private const string SaveRelocatedXKey = "com.brinolix.equipmentslots.save.x";
        private const string SaveRelocatedYKey = "com.brinolix.equipmentslots.save.y";
        /// <summary>
        /// player.m_customData key holding the purchased vanilla row count, always kept within 4–6.
        /// </summary>
        private const string VanillaRowsKey = "CyviLio_VanillaRows";
        private const int VanillaMinRows = 4;
        private const int VanillaPurchasedMaxRows = 6;
        /// <summary>
        /// Full-stretch container under the inventory root that parents every panel.
        /// </summary>
        private static RectTransform LayoutRoot;
        /// <summary>
        /// True between Build and DestroyAll; most entry points do nothing while it is false.
        /// </summary>
        private static bool Built;
        /// <summary>
        /// Panel tile size, gap and header height in panel-local units; the literal 70 (64 + 6), 22
        /// and 32 used in the slot geometry below rely on these values.
        /// </summary>
        private const float Tile = 64f;
        private const float Gap = 6f;
        private const float Header = 22f;
        /// <summary>
        /// Signature of the X/Y/scale config values last applied; null forces the next
        /// ApplyConfiguredLayoutIfChanged to reposition every panel.
        /// </summary>
        private static string LastAppliedLayout;
        /// <summary>
        /// Panel currently being dragged by its header.
        /// </summary>
        private static Panel DraggingPanel;
        private static Vector2 DragStartPosition;
        /// <summary>
        /// InventoryGui and player grid the panels were built for; a change in either one makes
        /// Update rebuild.
        /// </summary>
        private static InventoryGui CurrentGui;
        private static InventoryGrid CurrentGrid;
        /// <summary>
        /// (-1, -1) result for "no cell"; callers test x &lt; 0.
        /// </summary>
        private static readonly Vector2i Empty = new Vector2i(-1, -1);
        /// <summary>
        /// Original cells of items moved by PrepareSaveCompatibility, consumed and removed again by
        /// RestoreAfterCompatibleSave.
        /// </summary>
        private static readonly Dictionary<Player, Dictionary<ItemDrop.ItemData, Vector2i>> SaveRestorePositions =
            new Dictionary<Player, Dictionary<ItemDrop.ItemData, Vector2i>>();

        /// <summary>
        /// Armor kinds the six equipment slots accept; None covers every other item.
        /// </summary>
        internal enum EquipmentKind
        {
            None = 0,
            Helmet = 1,
            Chest = 2,
            Legs = 3
        }

        /// <summary>
        /// One on-screen panel covering the contiguous slot range [SlotStart, SlotStart + Count),
        /// laid out Columns wide. X, Y and Scale are config entries whose values are offsets added
        /// to DefaultX/DefaultY and a scale factor.
        /// </summary>
        private sealed class Panel
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal int SlotStart;
            internal int Count;
            internal int Columns;
            internal BepInEx.Configuration.ConfigEntry<float> X;
            internal BepInEx.Configuration.ConfigEntry<float> Y;
            internal BepInEx.Configuration.ConfigEntry<float> Scale;
            internal BepInEx.Configuration.ConfigEntry<bool> DragEnabled;
            internal GameObject TitleOverlay;
            internal float DefaultX;
            internal float DefaultY;
        }

        /// <summary>
        /// A Height of -1 means not yet set; EnsureBaseHeight replaces it with 9.
        /// </summary>
        private sealed class BaseInventoryState
        {
            internal int Height = -1;
        }

        /// <summary>
        /// Collects inventory edits made inside a using block and raises a single inventory-changed
        /// notification when disposed, and only if some edit set Changed.
        /// </summary>
        private sealed class ValheimInventoryBatch : IDisposable
        {
            private readonly Inventory inventory;
            internal bool Changed;

            internal ValheimInventoryBatch(Inventory inventory)
            {
                this.inventory = inventory;
            }

            public void Dispose()
            {
                // Nothing to report when no edit was flagged or there is no inventory.
                if (!Changed || inventory == null)
                {
                    return;
                }

                var player = Player.m_localPlayer;
                // No notification is raised while the player is loading or while an equipment
                // restore for the local player is running.
                if (EquipmentSlotsPlayerLoadState.IsLoading ||
                    player != null && PlayerEquipInventoryItemsPatch.IsRestoring(player))
                {
                    return;
                }

                ValheimAccess.InventoryChanged(player);
            }
        }

        /// <summary>
        /// Column count of the player's inventory, read through the inventory accessor.
        /// </summary>
        private static int Width(Player player)
        {
            return InventoryFieldAccess.GetWidth(PlayerInventoryAccess.Get(player));
        }

        /// <summary>
        /// Maps a flat slot index to a grid cell below the base rows by counting row-major from
        /// base height × width. Example with width 8 and base height 9: slot 10 → linear 72 + 10 =
        /// 82 → (82 % 8, 82 / 8) = (2, 10). Width is floored to 1 so a zero width cannot divide by
        /// zero.
        /// </summary>
        private static Vector2i SlotPosition(Player player, int slotIndex)
        {
            int width = Mathf.Max(1, Width(player));
            int baseOffset = GetBaseHeightValue(player) * width;
            return new Vector2i((baseOffset + slotIndex) % width, (baseOffset + slotIndex) / width);
        }

        /// <summary>
        /// Inverse of SlotPosition: returns the slot index for a grid cell, or -1 for a null
        /// player, a non-positive width, or a cell outside the forty reserved cells. Example with
        /// width 8: (2, 10) → 82 − 72 = 10; any cell in rows 0–8 gives a negative index and so -1.
        /// </summary>
        internal static int SlotIndexFromPosition(Player player, Vector2i pos)
        {
            if (player == null)
            {
                return -1;
            }

            int width = Width(player);
            if (width <= 0)
            {
                return -1;
            }

            int baseOffset = GetBaseHeightValue(player) * width;
            int linear = pos.x + pos.y * width;
            int index = linear - baseOffset;
            if (index < 0 || index >= ReservedCells)
            {
                return -1;
            }

            return index;
        }

        /// <summary>
        /// Indexes outside 0–39 give Empty rather than a cell beyond the reserved rows.
        /// </summary>
        internal static Vector2i PositionFromSlotIndex(Player player, int index)
        {
            if (index < 0 || index >= ReservedCells)
            {
                return Empty;
            }

            return SlotPosition(player, index);
        }

        /// <summary>
        /// True only for the player grid the panels were built against.
        /// </summary>
        internal static bool IsOurGrid(InventoryGrid grid)
        {
            return grid != null && grid == CurrentGrid;
        }

        internal static Vector2 GetGamepadScreenPointForRect(RectTransform rt)
        {
            return GamepadScreenPoint(rt);
        }

        /// <summary>
        /// True only while the panels are built for this exact InventoryGui instance.
        /// </summary>
        internal static bool IsCurrentGui(InventoryGui gui)
        {
            return gui != null && Built && gui == CurrentGui;
        }

        /// <summary>
        /// Finds which reserved slot the mouse is over by reading the grid's private m_elements
        /// list, where element baseOffset + i draws slot i. It first raycasts through the current
        /// EventSystem and accepts a hit on an element or any of its children, then falls back to
        /// testing the mouse position against each active element's corner bounds. Any exception is
        /// swallowed and gives -1, as does a pointer over no reserved element.
        /// </summary>
        internal static int SlotIndexFromHoveredElement(Player player, InventoryGrid grid)
        {
            if (player == null || grid == null)
            {
                return -1;
            }

            try
            {
                // m_elements is private, so it is read through Harmony's AccessTools on each call.
                var values = AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
                var width = Width(player);
                var baseOffset = GetBaseHeightValue(player) * width;
                // Gives up when the grid has no elements yet or the geometry is not usable.
                if (values == null || values.Count == 0 || width <= 0 || baseOffset < 0)
                {
                    return -1;
                }

                if (!TryGetZInputPointerPosition(out var point))
                {
                    return -1;
                }

                Camera uiCamera = null;
                var eventSystem = UnityEngine.EventSystems.EventSystem.current;
                if (eventSystem != null)
                {
                    var pointer = new UnityEngine.EventSystems.PointerEventData(eventSystem) { position = point };
                    var hits = new List<UnityEngine.EventSystems.RaycastResult>();
                    eventSystem.RaycastAll(pointer, hits);
                    for (var hitIndex = 0; hitIndex < hits.Count; hitIndex++)
                    {
                        var hit = hits[hitIndex].gameObject;
                        if (hit == null || hit.GetComponentInParent<Component>() == null)
                        {
                            continue;
                        }

                        // Only the forty elements starting at baseOffset are considered, and only
                        // while they exist in the list.
                        for (var elementIndex = baseOffset; elementIndex < values.Count && elementIndex < baseOffset + ReservedCells; elementIndex++)
                        {
                            var element = values[elementIndex] as Component;
                            if (element == null)
                            {
                                continue;
                            }

                            var rect = element.transform;
                            if (hit.transform != rect && !hit.transform.IsChildOf(rect))
                            {
                                continue;
                            }

                            var custom = elementIndex - baseOffset;
                            if (custom >= 0 && custom < ReservedCells)
                            {
                                return custom;
                            }
                        }
                    }
                }

                // Fall back to the element bounds when no raycast hit a reserved element.
                for (var elementIndex = baseOffset; elementIndex < values.Count && elementIndex < baseOffset + ReservedCells; elementIndex++)
                {
                    if (!(values[elementIndex] is Component element))
                    {
                        continue;
                    }

                    var rect = element.GetComponent<RectTransform>();
                    if (rect == null || !element.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Axis-aligned bounds built from the element's four world corners.
                    var corners = new Vector3[4];
                    rect.GetWorldCorners(corners);
                    var xMin = float.MaxValue;
                    var xMax = float.MinValue;
                    var yMin = float.MaxValue;
                    var yMax = float.MinValue;
                    for (var i = 0; i < 4; i++)
                    {
                        var p = corners[i];
                        if (uiCamera != null)
                        {
                            p = uiCamera.WorldToScreenPoint(p);
                        }

                        if (p.x < xMin) xMin = p.x;
                        if (p.x > xMax) xMax = p.x;
                        if (p.y < yMin) yMin = p.y;
                        if (p.y > yMax) yMax = p.y;
                    }

                    if (point.x < xMin || point.x > xMax || point.y < yMin || point.y > yMax)
                    {
                        continue;
                    }

                    var index = elementIndex - baseOffset;
                    if (index >= 0 && index < ReservedCells)
                    {
                        return index;
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Reads Input.mousePosition and rejects NaN or infinite coordinates; any exception from
        /// the input system also gives false with a zero position.
        /// </summary>
        private static bool TryGetZInputPointerPosition(out Vector2 position)
        {
            position = Vector2.zero;
            try
            {
                var p = Input.mousePosition;
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.x) || float.IsInfinity(p.y))
                {
                    return false;
                }

                position = new Vector2(p.x, p.y);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the index in Panels of the panel that owns a GameObject. A panel wins first by
        /// hierarchy, when the object is its root or below it; otherwise the object's centre is
        /// converted into panel-local space and must lie inside the panel and within 44.8 units of
        /// one of its slot centres. -1 when no panel matches.
        /// </summary>
        internal static int GetCustomPanelIndex(GameObject go)
        {
            if (go == null)
            {
                return -1;
            }

            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel?.Root == null || panel.Rect == null)
                {
                    continue;
                }

                if (go.transform == panel.Root.transform || go.transform.IsChildOf(panel.Root.transform))
                {
                    return i;
                }

                var goRect = go.GetComponent<RectTransform>();
                if (goRect == null)
                {
                    continue;
                }

                // Objects outside the panel hierarchy are matched by where their centre falls in
                // panel space.
                var worldCenter = goRect.TransformPoint(goRect.rect.center);
                var panelLocal = panel.Rect.InverseTransformPoint(worldCenter);
                var panelWidth = panel.Rect.rect.width;
                var panelHeight = panel.Rect.rect.height;
                // The panel pivot is top-left, so inside means x in 0..width and y in −height..0.
                if (panelLocal.x < 0f || panelLocal.x > panelWidth || panelLocal.y > 0f || panelLocal.y < -panelHeight)
                {
                    continue;
                }

                for (var slot = 0; slot < panel.Count; slot++)
                {
                    var center = GetPanelSlotLocalCenter(panel, slot);
                    // 44.8 is 0.7 of a 64-unit tile, so a centre within that radius of a slot
                    // centre counts as being on that slot.
                    if (Vector2.Distance(panelLocal, center) <= 44.8f)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Resolves the slot an item occupies, trying in order: its own slot marker, the utility
        /// and cape tables in SlotState, and finally its grid cell when that cell is in the
        /// reserved rows and the item fits the slot there. Table indices are offset by 6 and 13 to
        /// reach flat slot indices; -1 means the item counts as part of the regular inventory.
        /// </summary>
        internal static int GetMarkedSlotIndexForMouse(Player player, ItemDrop.ItemData item)
        {
            var value = GetMarkedSlotIndex(player, item);
            if (value >= 0)
            {
                return value;
            }

            if (player == null || item == null)
            {
                return -1;
            }

            var state = SlotState.Get(player);
            if (state != null)
            {
                // The SlotState tables can hold utilities and capes whose item markers are
                // missing.
                var utilityIndex = state.FindUtility(item);
                if (utilityIndex >= 0)
                {
                    return 6 + utilityIndex;
                }

                var capeState = state.FindCape(item);
                if (capeState >= 0)
                {
                    return 13 + capeState;
                }
            }

            var height = GetBaseHeightValue(player);
            // Last resort for an unmarked item: only a cell in the reserved rows counts.
            if (item.m_gridPos.y >= height)
            {
                var slotIndex = SlotIndexFromPosition(player, item.m_gridPos);
                if (slotIndex >= 0 && ItemFitsMigratedSlot(item, slotIndex))
                {
                    return slotIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes every slot marker from the item and sets the released flag, so the adoption and
        /// marker passes keep it out of the panels. An item without customData is left untouched
        /// and gets no released flag.
        /// </summary>
        internal static void ClearCustomSlotMarkerForMouse(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
            {
                return;
            }

            item.m_customData.Remove(EquipmentSlotKey);
            item.m_customData.Remove("com.brinolix.equipmentslots.utility.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.cape.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.food.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.mead.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.ammo.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
            item.m_customData.Remove(SpecialSlotKey);
            item.m_customData.Remove(CoinSlotKey);
            item.m_customData[ReleasedMarkerKey] = "1";
        }

        /// <summary>
        /// Moves or splits an item between two slots of the same panel. The source slot comes from
        /// the pending left-click source when this item is the one lifted, otherwise from its
        /// marker; a missing or unchanged source, or a target in another panel, does nothing. A
        /// positive amount below the stack size splits; otherwise the whole stack moves, merging
        /// into a different occupant where the transfer rules allow, or else swapping slots with
        /// it. Every path that changes something ends by restoring SlotState, re-placing items and
        /// refreshing the elements and quick bars.
        /// </summary>
        internal static void AssignCustomSlotFromMouse(Player player, ItemDrop.ItemData item, int slotIndex, int amount = 0)
        {
            if (player == null || item == null || slotIndex < 0 || slotIndex >= ReservedCells)
            {
                return;
            }

            // During a click the pending source slot is the slot the item was lifted from, which
            // can differ from what its marker says by now.
            var sourceIndex = EquipmentSlotsMouseLeftDownPatch.PendingSourceItem == item
                ? EquipmentSlotsMouseLeftDownPatch.PendingSourceSlot
                : GetMarkedSlotIndex(player, item);
            if (sourceIndex < 0)
            {
                return;
            }

            if (sourceIndex == slotIndex)
            {
                return;
            }

            var sourcePanel = FindPanelForSlot(sourceIndex);
            var targetPanel = FindPanelForSlot(slotIndex);
            // Moves are confined to one panel; drops onto another panel are ignored.
            if (sourcePanel == null || targetPanel == null || sourcePanel != targetPanel)
            {
                return;
            }

            // Example: stack 20 with amount 5 requests 5 and splits; amount 0 or 30 requests the
            // full 20 and does not split.
            var requested = amount > 0 ? Mathf.Min(amount, item.m_stack) : item.m_stack;
            var splitting = requested > 0 && requested < item.m_stack;
            var occupant = GetItemMarkedForSlot(player, slotIndex);
            if (splitting)
            {
                if (occupant != null)
                {
                    // Splitting onto a slot the item itself holds does nothing.
                    if (occupant == item)
                    {
                        return;
                    }

                    // With an occupant, the split only tries a merge of the requested amount; if
                    // the merge is refused nothing changes.
                    if (CustomSlotTransferRules.TryMergeIntoExactCustomSlot(player, item, occupant, requested))
                    {
                        SlotState.Restore(player);
                        EnsureSlotPositions(player);
                        RefreshSlotElements(CurrentGui, player);
                        LanmelinQuickBarUI.RefreshCustomBars(player);
                    }

                    return;
                }

                // Empty target: the requested part becomes a new unequipped item marked for the
                // target slot, placed on its cell and appended directly to the inventory's item
                // list, and the source stack shrinks by the same amount.
                var clone = item.Clone();
                if (clone == null)
                {
                    return;
                }

                clone.m_stack = requested;
                clone.m_gridPos = SlotPosition(player, slotIndex);
                clone.m_equipped = false;
                clone.m_customData?.Remove(ReleasedMarkerKey);
                ApplySlotMarker(player, clone, slotIndex);
                item.m_stack -= requested;
                PlayerInventoryAccess.Get(player).GetAllItems().Add(clone);
                SlotState.Restore(player);
                EnsureSlotPositions(player);
                RefreshSlotElements(CurrentGui, player);
                LanmelinQuickBarUI.RefreshCustomBars(player);
                return;
            }

            // Whole-stack move onto a different occupant: a merge is tried first, and if the
            // merged-away item's stack reaches zero it is removed from the inventory and released.
            if (occupant != null && occupant != item)
            {
                if (CustomSlotTransferRules.TryMergeIntoExactCustomSlot(player, item, occupant, item.m_stack))
                {
                    if (item.m_stack <= 0)
                    {
                        PlayerInventoryAccess.Get(player).GetAllItems().Remove(item);
                        ClearCustomSlotMarkerForMouse(item);
                    }
                    SlotState.Restore(player);
                    EnsureSlotPositions(player);
                    RefreshSlotElements(CurrentGui, player);
                    LanmelinQuickBarUI.RefreshCustomBars(player);
                    return;
                }

                // No merge: the occupant takes the source slot, which turns the move into a swap.
                ApplySlotMarker(player, occupant, sourceIndex);
                occupant.m_customData?.Remove(ReleasedMarkerKey);
            }

            // The moved item takes the target slot in both the plain move and the swap.
            ApplySlotMarker(player, item, slotIndex);
            item.m_customData?.Remove(ReleasedMarkerKey);
            SlotState.Restore(player);
            EnsureSlotPositions(player);
            RefreshSlotElements(CurrentGui, player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
        }

        /// <summary>
        /// Places an item already in the player inventory into one of the six equipment slots, only
        /// when the item fits the slot and no item is marked for it yet. The cell change and marker
        /// run inside a batch, so one inventory-changed event is raised; any failed check returns
        /// false without changes.
        /// </summary>
        internal static bool MoveCursorItemToEmptyEquipmentSlot(Player player, ItemDrop.ItemData item, int slotIndex)
        {
            if (player == null || item == null || slotIndex < 0 || slotIndex >= EquipmentCount)
            {
                return false;
            }

            if (!ItemFitsMigratedSlot(item, slotIndex))
            {
                return false;
            }

            if (GetItemMarkedForSlot(player, slotIndex) != null)
            {
                return false;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null || !inv.ContainsItem(item))
            {
                return false;
            }

            // Dispose raises the change notification unless the player is loading or restoring
            // equipment.
            using (var batch = new ValheimInventoryBatch(inv))
            {
                item.m_gridPos = SlotPosition(player, slotIndex);
                ApplySlotMarker(player, item, slotIndex);
                item.m_customData?.Remove(ReleasedMarkerKey);
                batch.Changed = true;
            }
            SlotState.Restore(player);
            EnsureSlotPositions(player);
            RefreshSlotElements(CurrentGui, player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            return true;
        }

        /// <summary>
        /// Re-establishes inventory height, slot state and positions after other code swapped
        /// equipment, without running the marker migrations of RestoreSlotStateAndMigrate.
        /// </summary>
        internal static void EnsureSlotPositionsAfterExternalEquipmentSwap(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureFullInventoryHeight(player);
            SlotState.Restore(player);
            EnsureSlotPositions(player);
        }

        /// <summary>
        /// Linear scan for the first item whose marker resolves to slotIndex; with duplicate
        /// markers the earliest item in the inventory list wins.
        /// </summary>
        private static ItemDrop.ItemData GetItemMarkedForSlot(Player player, int slotIndex)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return null;
            }

            foreach (var item in inv.GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }

                if (GetMarkedSlotIndex(player, item) == slotIndex)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Like GetItemMarkedForSlot, but when no marker matches it also accepts an item lying on
        /// the slot's cell, provided the item fits the slot. GetItemAt is asked first; the loop
        /// then covers another item whose grid position is the same cell.
        /// </summary>
        internal static ItemDrop.ItemData GetItemMarkedForSlotForMouse(Player player, int slotIndex)
        {
            var marked = GetItemMarkedForSlot(player, slotIndex);
            if (marked != null)
            {
                return marked;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null || slotIndex < 0 || slotIndex >= ReservedCells)
            {
                return null;
            }

            var target = SlotPosition(player, slotIndex);
            var atPosition = inv.GetItemAt(target.x, target.y);
            if (atPosition != null && ItemFitsMigratedSlot(atPosition, slotIndex))
            {
                return atPosition;
            }

            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item == atPosition)
                {
                    continue;
                }

                if (item.m_gridPos.x == target.x && item.m_gridPos.y == target.y && ItemFitsMigratedSlot(item, slotIndex))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Places the tooltip relative to the combined bounds of all panels in LayoutRoot space:
        /// horizontally at the midpoint of the leftmost and rightmost edges, vertically below the
        /// lowest panel edge by half the tooltip height plus 42 units. The configured TooltipX/Y
        /// offsets are in screen-scaled units and are divided by the overlay scale here. The
        /// tooltip keeps its current z.
        /// </summary>
        internal static bool TryGetTooltipPosition(int panelIndex, Transform tooltip, out Vector3 position)
        {
            position = Vector3.zero;
            if (Panels.Count == 0 || tooltip == null || LayoutRoot == null)
            {
                return false;
            }

            // Tooltip offsets are stored relative to the bottom center of the combined panel bounds.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue;
            var found = false;
            for (var i = 0; i < Panels.Count; i++)
            {
                var rect = Panels[i]?.Rect;
                if (rect == null)
                {
                    continue;
                }

                // anchoredPosition is the top-left corner (pivot 0,1), so the right edge is x +
                // scaled width and the bottom edge is y − scaled height.
                var p = rect.anchoredPosition;
                var s = rect.sizeDelta * Mathf.Max(0.01f, rect.localScale.x);
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x + s.x);
                minY = Mathf.Min(minY, p.y - s.y);
                found = true;
            }

            if (!found)
            {
                return false;
            }

            var tooltipRect = tooltip as RectTransform;
            // The root's lossy scale converts between screen-scaled config units and LayoutRoot
            // units; it is floored at 0.01 so the divisions below stay finite.
            var overlayScaleX = Mathf.Max(0.01f, LayoutRoot.lossyScale.x);
            var overlayScaleY = Mathf.Max(0.01f, LayoutRoot.lossyScale.y);
            // Tooltip height converted into LayoutRoot units; 60 is used when the tooltip has no
            // RectTransform.
            var tooltipHeight = (tooltipRect == null ? 60f : tooltipRect.rect.height * Mathf.Max(0.01f, tooltipRect.lossyScale.y)) / overlayScaleY;
            var panelCenterX = (minX + maxX) * 0.5f;
            var panelBottom = minY - tooltipHeight * 0.5f - 42f / overlayScaleY;

            // One-time conversion of offsets saved in format 2, which were points in the inventory
            // root's local space, into format-3 offsets from the panel anchor. The version is set
            // to 3 and the config saved even when the conversion throws.
            if (CyviLioPlugin.TooltipCoordinateFormatVersion.Value == 2)
            {
                try
                {
                    var container = InventoryGui.instance != null ? InventoryGui.instance.m_inventoryRoot as RectTransform : null;
                    if (container != null)
                    {
                        var oldWorld = container.TransformPoint(new Vector3(CyviLioPlugin.TooltipX.Value, CyviLioPlugin.TooltipY.Value, 0f));
                        var overlayLocal = LayoutRoot.InverseTransformPoint(oldWorld);
                        CyviLioPlugin.TooltipX.Value = (overlayLocal.x - panelCenterX) * overlayScaleX;
                        CyviLioPlugin.TooltipY.Value = (overlayLocal.y - panelBottom) * overlayScaleY;
                    }
                }
                catch
                {
                }

                CyviLioPlugin.TooltipCoordinateFormatVersion.Value = 3;
                try { CyviLioPlugin.Instance.Config.Save(); } catch { }
            }

            var local = new Vector3(panelCenterX + CyviLioPlugin.TooltipX.Value / overlayScaleX,
                panelBottom + CyviLioPlugin.TooltipY.Value / overlayScaleY, 0f);
            var world = LayoutRoot.TransformPoint(local);
            position = new Vector3(world.x, world.y, tooltip.position.z);
            return true;
        }

        /// <summary>
        /// Per-frame driver. It hides the panels when the inventory is closed, rebuilds them when
        /// the InventoryGui or its player grid changed, and otherwise shows them. It then raises
        /// the inventory height so the reserved rows exist, restores and migrates markers, moves
        /// marked items onto their cells, applies any changed layout config, moves the grid
        /// elements over the panels and refreshes the titles. EnsureSlotPositions depends on the
        /// height step, since it does nothing while the inventory has fewer than 14 rows.
        /// </summary>
        internal static void Update()
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (player == null || gui == null || !InventoryGui.IsVisible() || gui.m_playerGrid == null)
            {
                // A closed inventory only hides the panels; they are kept for the next open.
                if (Built && CurrentGui != null)
                {
                    HidePanels();
                }

                return;
            }

            if (!Built || CurrentGui != gui || CurrentGrid != gui.m_playerGrid)
            {
                Build(gui, player);
            }
            else
            {
                ShowPanels();
            }

            EnsureFullInventoryHeight(player);
            RestoreSlotStateAndMigrate(player);
            EnsureSlotPositions(player);
            ApplyConfiguredLayoutIfChanged();
            RefreshSlotElements(gui, player);
            RefreshPanelTitleLocalization();
        }

        /// <summary>
        /// Re-applies localized title text and the fixed 16-point bold style every frame, so a
        /// language change shows without a rebuild.
        /// </summary>
        internal static void RefreshPanelTitleLocalization()
        {
            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel?.TitleOverlay == null)
                {
                    continue;
                }

                var text = panel.TitleOverlay.transform.Find("Text")?.GetComponent<Text>();
                if (text != null)
                {
                    text.text = LocalizePanelTitle(GetPanelTitle(panel));
                    text.fontSize = 16;
                    text.fontStyle = FontStyle.Bold;
                }
            }
        }

        /// <summary>
        /// Maps a panel back to its English title key by its first slot index, since Panel does not
        /// store its title.
        /// </summary>
        private static string GetPanelTitle(Panel panel)
        {
            if (panel == null)
            {
                return string.Empty;
            }

            switch (panel.SlotStart)
            {
                case 0: return "Equipment";
                case 6: return "Utility";
                case 13: return "Cape";
                case 28: return "Misc";
                case 25: return "Ammo";
                case 33: return "Special";
                case 39: return "Coin";
                case 15: return "Food";
                case 20: return "Mead";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Second refresh of element positions later in the frame, only when already built for the
        /// current GUI and grid; it never builds.
        /// </summary>
        internal static void LateUpdate()
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (player == null || gui == null || !InventoryGui.IsVisible() || gui.m_playerGrid == null)
            {
                return;
            }

            if (!Built || CurrentGui != gui || CurrentGrid != gui.m_playerGrid)
            {
                return;
            }

            RefreshSlotElements(gui, player);
        }

        /// <summary>
        /// Lets a drag handler outside this class push changed position config to the panels at
        /// once.
        /// </summary>
        internal static void ApplyConfiguredLayoutForExternalDrag()
        {
            if (!Built || CurrentGui == null || !InventoryGui.IsVisible())
            {
                return;
            }

            ApplyConfiguredLayoutIfChanged();
        }

        /// <summary>
        /// Re-positions and re-scales every panel, but only when the config signature differs from
        /// the one last applied. Position is default plus offset, with Y negated because panel Y
        /// grows downward; scale is floored at 0.1. Example: DefaultX −650 with X offset 30 and
        /// DefaultY 250 with Y offset 10 gives anchoredPosition (−620, −260).
        /// </summary>
        private static void ApplyConfiguredLayoutIfChanged()
        {
            var signature = CaptureLayoutSignature();
            if (signature == LastAppliedLayout)
            {
                return;
            }

            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel == null || panel.Rect == null)
                {
                    continue;
                }

                var xOffset = panel.X != null ? panel.X.Value : 0f;
                var yOffset = panel.Y != null ? panel.Y.Value : 0f;
                var scale = panel.Scale != null ? Mathf.Max(0.1f, panel.Scale.Value) : 1f;
                var defaultX = panel.DefaultX;
                var defaultY = panel.DefaultY;
                panel.Rect.anchoredPosition = new Vector2(defaultX + xOffset, -(defaultY + yOffset));
                panel.Rect.localScale = Vector3.one * scale;
            }

            LastAppliedLayout = signature;
        }

        /// <summary>
        /// Joins each panel's X, Y, scale and defaults with "|" using the invariant culture, so the
        /// comparison does not depend on the current decimal separator.
        /// </summary>
        private static string CaptureLayoutSignature()
        {
            return string.Join("|", Panels.Select(p =>
            {
                if (p == null)
                {
                    return "null";
                }

                var xValue = p.X != null ? p.X.Value : 0f;
                var yValue = p.Y != null ? p.Y.Value : 0f;
                var scaleValue = p.Scale != null ? p.Scale.Value : 1f;
                return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", xValue, yValue, scaleValue, p.DefaultX + ":" + p.DefaultY);
            }));
        }

        /// <summary>
        /// Builds from a patch callback when the panels are missing or belong to another GUI or
        /// grid; an up-to-date set is never rebuilt.
        /// </summary>
        internal static void BuildForPatch(InventoryGui gui)
        {
            var player = Player.m_localPlayer;
            if (gui != null && player != null && gui.m_playerGrid != null)
            {
                if (!Built || CurrentGui != gui || CurrentGrid != gui.m_playerGrid)
                {
                    Build(gui, player);
                }
            }
        }

        /// <summary>
        /// Tears down any previous panels, records the GUI and grid, fixes the base height and
        /// raises the inventory height, then creates the layout root and the nine panels. Each
        /// AddPanel call passes the panel's first slot index, slot count, column count and default
        /// position. Clearing LastAppliedLayout makes the final call apply config offsets and
        /// scales immediately.
        /// </summary>
        internal static void Build(InventoryGui gui, Player player)
        {
            // DestroyAll also clears the captured element scales, so they are taken again from the
            // new grid.
            DestroyAll();
            CurrentGui = gui;
            CurrentGrid = gui.m_playerGrid;
            EnsureBaseHeight(player);
            EnsureFullInventoryHeight(player);

            EnsureLayoutRoot(gui);

            AddPanel(gui, "Equipment", 0, EquipmentCount, 2, -650f, 250f, CyviLioPlugin.EquipmentScale, CyviLioPlugin.EquipmentX, CyviLioPlugin.EquipmentY, CyviLioPlugin.EquipmentMouseMove);
            AddPanel(gui, "Utility", 6, 6, 2, -650f, 20f, CyviLioPlugin.UtilityScale, CyviLioPlugin.UtilityX, CyviLioPlugin.UtilityY, CyviLioPlugin.UtilityMouseMove);
            AddPanel(gui, "Cape", 13, CapeCount, 2, -650f, -210f, CyviLioPlugin.CapeScale, CyviLioPlugin.CapeX, CyviLioPlugin.CapeY, CyviLioPlugin.CapeMouseMove);
            AddPanel(gui, "Misc", 28, MiscCount, 5, -450f, 260f, CyviLioPlugin.MiscScale, CyviLioPlugin.MiscX, CyviLioPlugin.MiscY, CyviLioPlugin.MiscMouseMove);
            AddPanel(gui, "Ammo", 25, AmmoCount, 3, 300f, 260f, CyviLioPlugin.AmmoScale, CyviLioPlugin.AmmoX, CyviLioPlugin.AmmoY, CyviLioPlugin.AmmoMouseMove);
            AddPanel(gui, "Special", 33, SpecialCount, 6, -250f, 130f, CyviLioPlugin.SpecialScale, CyviLioPlugin.SpecialX, CyviLioPlugin.SpecialY, CyviLioPlugin.SpecialMouseMove);
            AddPanel(gui, "Coin", 39, CoinCount, 1, 420f, 130f, CyviLioPlugin.CoinScale, CyviLioPlugin.CoinX, CyviLioPlugin.CoinY, CyviLioPlugin.CoinMouseMove);
            AddPanel(gui, "Food", 15, FoodCount, 5, -250f, -150f, CyviLioPlugin.FoodScale, CyviLioPlugin.FoodX, CyviLioPlugin.FoodY, CyviLioPlugin.FoodMouseMove);
            AddPanel(gui, "Mead", 20, MeadCount, 5, 150f, -150f, CyviLioPlugin.MeadScale, CyviLioPlugin.MeadX, CyviLioPlugin.MeadY, CyviLioPlugin.MeadMouseMove);

            Built = true;
            LastAppliedLayout = null;
            ApplyConfiguredLayoutIfChanged();
        }

        /// <summary>
        /// Forces a full re-apply of the configured layout by clearing the signature, then moves
        /// the grid elements again for the local player.
        /// </summary>
        internal static void ReloadLayoutNow()
        {
            if (!Built || CurrentGui == null || CurrentGrid == null)
            {
                return;
            }

            LastAppliedLayout = null;
            ApplyConfiguredLayoutIfChanged();

            if (Player.m_localPlayer != null)
            {
                RefreshSlotElements(CurrentGui, Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Creates the full-stretch layout root under the inventory root unless one already exists
        /// there. It becomes the first sibling, so it draws behind the other content of the
        /// inventory root.
        /// </summary>
        private static void EnsureLayoutRoot(InventoryGui gui)
        {
            if (gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            // An existing root is kept while it is still under this GUI's inventory root.
            if (LayoutRoot != null && LayoutRoot.transform.IsChildOf(gui.m_inventoryRoot))
            {
                return;
            }

            var root = new GameObject("LanmelinEquipmentLayoutRoot", typeof(RectTransform));
            root.transform.SetParent(gui.m_inventoryRoot, false);
            LayoutRoot = root.GetComponent<RectTransform>();
            LayoutRoot.anchorMin = Vector2.zero;
            LayoutRoot.anchorMax = Vector2.one;
            LayoutRoot.offsetMin = Vector2.zero;
            LayoutRoot.offsetMax = Vector2.zero;
            LayoutRoot.pivot = new Vector2(0.5f, 0.5f);
            root.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// Creates one panel under LayoutRoot with a computed size, a hidden title overlay, an
        /// optional copy of the inventory background and a hidden drag handle, and registers it in
        /// Panels. The panel has no slot visuals of its own; RefreshSlotElements moves the grid's
        /// elements over it.
        /// </summary>
        private static void AddPanel(InventoryGui gui, string title, int slotStart, int count, int columns, float defaultX, float defaultY, BepInEx.Configuration.ConfigEntry<float> scale, BepInEx.Configuration.ConfigEntry<float> x, BepInEx.Configuration.ConfigEntry<float> y, BepInEx.Configuration.ConfigEntry<bool> dragEnabled)
        {
            var panel = new GameObject("Lanmelin" + title + "Panel", typeof(RectTransform));
            panel.transform.SetParent(LayoutRoot, false);
            var rect = panel.GetComponent<RectTransform>();
            // Center anchor, top-left pivot; Y grows negative downward.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0f, 1f);
            // Size from the tile grid. Example: Equipment with 6 slots in 2 columns has 3 rows,
            // width 2·64 + 6 + 12 = 146 and height 22 + 3·64 + 2·6 + 12 = 238.
            var rows = Mathf.CeilToInt((float)count / columns);
            var width = columns * Tile + (columns - 1) * Gap + 12f;
            var height = Header + rows * Tile + (rows - 1) * Gap + 12f;
            rect.sizeDelta = new Vector2(width, height);
            // Initial placement uses the same formula as ApplyConfiguredLayoutIfChanged.
            rect.anchoredPosition = new Vector2(defaultX + x.Value, -(defaultY + y.Value));
            rect.localScale = Vector3.one * Mathf.Max(0.1f, scale.Value);
            // Each new panel moves to the front of LayoutRoot's children, so it draws behind the
            // panels added before it.
            panel.transform.SetAsFirstSibling();

            // Title overlay spanning the top Header units of the panel; it starts inactive and
            // ShowPanels activates it.
            var overlay = new GameObject("Title", typeof(RectTransform));
            overlay.transform.SetParent(panel.transform, false);
            var overlayRect = overlay.GetComponent<RectTransform>();
            overlayRect.anchorMin = new Vector2(0f, 1f);
            overlayRect.anchorMax = new Vector2(1f, 1f);
            overlayRect.pivot = new Vector2(0.5f, 1f);
            overlayRect.offsetMin = new Vector2(0f, -Mathf.Max(Header, Header));
            overlayRect.offsetMax = Vector2.zero;
            overlayRect.localScale = Vector3.one;
            overlay.transform.SetAsLastSibling();

            var bg = new GameObject("Background", typeof(RectTransform), typeof(Image));
            bg.transform.SetParent(overlay.transform, false);
            var bgRect = bg.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero;
            bgRect.offsetMax = Vector2.zero;
            var bgImage = bg.GetComponent<Image>();
            bgImage.color = new Color(0.08f, 0.08f, 0.08f, 0.82f);
            bgImage.raycastTarget = false;

            var labelObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            labelObject.transform.SetParent(overlay.transform, false);
            var labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var label = labelObject.GetComponent<Text>();
            label.text = LocalizePanelTitle(title);
            // Font choice: the IMGUI label font when available, else the first font found on the
            // native player UI texts, else the built-in Arial; lookups that throw are ignored.
            Font textFont = null;
            try
            {
                var nativeTexts = gui.m_player != null ? gui.m_player.GetComponentsInChildren<Text>(true) : null;
                if (nativeTexts != null)
                {
                    for (var textIndex = 0; textIndex < nativeTexts.Length; textIndex++)
                    {
                        if (nativeTexts[textIndex] != null && nativeTexts[textIndex].font != null)
                        {
                            textFont = nativeTexts[textIndex].font;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }

            Font guiFont = null;
            try
            {
                guiFont = GUI.skin != null && GUI.skin.label != null ? GUI.skin.label.font : null;
            }
            catch
            {
            }

            label.font = guiFont ?? textFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            label.fontSize = 16;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.raycastTarget = false;
            // The title stays hidden until ShowPanels activates it.
            overlay.SetActive(false);

            // Reuse the inventory background for each custom panel.
            var sourceBackground = gui.m_player.Find("Bkg");
            if (sourceBackground != null)
            {
                // Unity names the copy "Bkg(Clone)", which is the name
                // RefreshPanelBackgroundVisibility looks for first.
                var extraBg = UnityEngine.Object.Instantiate(sourceBackground.gameObject, panel.transform);
                var extraBgRect = extraBg.GetComponent<RectTransform>();
                if (extraBgRect != null)
                {
                    extraBgRect.anchorMin = Vector2.zero;
                    extraBgRect.anchorMax = Vector2.one;
                    extraBgRect.offsetMin = Vector2.zero;
                    extraBgRect.offsetMax = Vector2.zero;
                }
                extraBg.transform.SetAsFirstSibling();
                // The copy is shown only when the panel background option is on.
                extraBg.SetActive(CyviLioPlugin.PanelBackground != null && CyviLioPlugin.PanelBackground.Value);
            }

            // Inactive strip under the header; the drag itself is handled by HandlePanelDragging
            // hit-testing the header area.
            var handle = new GameObject("DragHandle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(panel.transform, false);
            var handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = new Vector2(0f, 1f);
            handleRect.anchorMax = new Vector2(1f, 1f);
            handleRect.pivot = new Vector2(0.5f, 1f);
            handleRect.offsetMin = new Vector2(2f, -20f);
            handleRect.offsetMax = new Vector2(-2f, -2f);
            var handleImage = handle.GetComponent<Image>();
            handleImage.color = new Color(0.08f, 0.08f, 0.08f, 0.82f);
            handleImage.raycastTarget = false;
            handle.SetActive(false);

            // DefaultX/DefaultY are kept so later config changes always offset from the same
            // origin.
            Panels.Add(new Panel
            {
                Root = panel,
                Rect = rect,
                SlotStart = slotStart,
                Count = count,
                Columns = columns,
                X = x,
                Y = y,
                Scale = scale,
                DragEnabled = dragEnabled,
                TitleOverlay = overlay,
                DefaultX = defaultX,
                DefaultY = defaultY
            });
        }

        /// <summary>
        /// Returns the title translated for the current language code; other codes, and titles not
        /// listed, fall back to the English text.
        /// </summary>
        private static string LocalizePanelTitle(string title)
        {
            var lang = CyviLioPlugin.GetLanguageCode();
            switch (title)
            {
                case "Equipment": return lang == "ja" ? "装備" : lang == "de" ? "Ausrüstung" : lang == "fr" ? "Équipement" : lang == "ko" ? "장비" : "Equipment";
                case "Utility": return lang == "ja" ? "ユーティリティ" : lang == "de" ? "Utility" : lang == "fr" ? "Utilitaires" : lang == "ko" ? "유틸리티" : "Utility";
                case "Cape": return lang == "ja" ? "ケープ" : lang == "de" ? "Umhang" : lang == "fr" ? "Cape" : lang == "ko" ? "망토" : "Cape";
                case "Misc": return lang == "ja" ? "その他" : lang == "de" ? "Sonstiges" : lang == "fr" ? "Divers" : lang == "ko" ? "기타" : "Misc";
                case "Ammo": return lang == "ja" ? "矢弾" : lang == "de" ? "Munition" : lang == "fr" ? "Munitions" : lang == "ko" ? "화살/탄약" : "Ammo";
                case "Special": return lang == "ja" ? "特殊" : lang == "de" ? "Spezial" : lang == "fr" ? "Spécial" : lang == "ko" ? "특수" : "Special";
                case "Coin": return lang == "ja" ? "コイン" : lang == "de" ? "Münzen" : lang == "fr" ? "Pièces" : lang == "ko" ? "코인" : "Coin";
                case "Food": return lang == "ja" ? "食べ物" : lang == "de" ? "Essen" : lang == "fr" ? "Nourriture" : lang == "ko" ? "음식" : "Food";
                case "Mead": return lang == "ja" ? "ミード" : lang == "de" ? "Met" : lang == "fr" ? "Hydromel" : lang == "ko" ? "미드" : "Mead";
                default: return title;
            }
        }

        /// <summary>
        /// IMGUI pass while the inventory is open: restyles titles, syncs background visibility,
        /// draws the gamepad selection outline and handles header dragging.
        /// </summary>
        internal static void OnGUI()
        {
            if (!Built || CurrentGui == null || !InventoryGui.IsVisible())
            {
                return;
            }

            UpdatePanelTitleFonts();
            RefreshPanelBackgroundVisibility();
            DrawGamepadSelectionOutline();
            HandlePanelDragging(CurrentGui);
        }

        /// <summary>
        /// IMGUI entry that only handles header dragging.
        /// </summary>
        internal static void OnDragGUI()
        {
            if (!Built || CurrentGui == null || !InventoryGui.IsVisible())
            {
                return;
            }

            HandlePanelDragging(CurrentGui);
        }

        /// <summary>
        /// Shows or hides both the title background and the copied inventory background of every
        /// panel from the background option; a null option counts as off.
        /// </summary>
        internal static void RefreshPanelBackgroundVisibility()
        {
            var visible = CyviLioPlugin.PanelBackground != null && CyviLioPlugin.PanelBackground.Value;
            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel == null)
                {
                    continue;
                }

                var titleBackground = panel.TitleOverlay != null ? panel.TitleOverlay.transform.Find("Background") : null;
                if (titleBackground != null)
                {
                    titleBackground.gameObject.SetActive(visible);
                }

                // The copy's name is tried first, then the plain name.
                var extraBackground = panel.Root != null ? panel.Root.transform.Find("Bkg(Clone)") ?? panel.Root.transform.Find("Bkg") : null;
                if (extraBackground != null)
                {
                    extraBackground.gameObject.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// Applies the IMGUI label font to the titles and syncs the title backgrounds; exceptions
        /// are swallowed so a missing skin cannot break the GUI pass.
        /// </summary>
        private static void UpdatePanelTitleFonts()
        {
            try
            {
                var guiFont = GUI.skin != null && GUI.skin.label != null ? GUI.skin.label.font : null;
                for (var i = 0; i < Panels.Count; i++)
                {
                    var panel = Panels[i];
                    if (panel == null || panel.TitleOverlay == null)
                    {
                        continue;
                    }

                    var titleBackground = panel.TitleOverlay.transform.Find("Background");
                    if (titleBackground != null)
                    {
                        titleBackground.gameObject.SetActive(CyviLioPlugin.PanelBackground != null && CyviLioPlugin.PanelBackground.Value);
                    }

                    var label = panel.TitleOverlay.transform.Find("Text")?.GetComponent<Text>();
                    if (label == null)
                    {
                        continue;
                    }

                    if (guiFont != null)
                    {
                        label.font = guiFont;
                    }

                    label.fontSize = 16;
                    label.fontStyle = FontStyle.Bold;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When a gamepad is active and the grid's selected cell is a reserved slot, draws a white
        /// box over that slot's tile in screen space. The tile offset inside the panel is 6 +
        /// col·70 across and 22 + 6 + row·70 down, scaled by the panel's world scale; IMGUI
        /// measures y from the top, hence Screen.height minus the top corner. Example: slot 9 in
        /// Utility (start 6, 2 columns) is local 3 → col 1, row 1 → offset (76, 98).
        /// </summary>
        private static void DrawGamepadSelectionOutline()
        {
            if (!ZInput.IsGamepadActive() || InventoryGui.instance?.m_playerGrid == null || Player.m_localPlayer == null)
            {
                return;
            }

            var selected = InventoryFieldAccess.GetSelected(InventoryGui.instance.m_playerGrid);
            var slotIndex = SlotIndexFromPosition(Player.m_localPlayer, selected);
            if (slotIndex < 0)
            {
                return;
            }

            var panel = FindPanelForSlot(slotIndex);
            if (panel == null || panel.Rect == null)
            {
                return;
            }

            var local = slotIndex - panel.SlotStart;
            var col = local % Mathf.Max(1, panel.Columns);
            var row = local / Mathf.Max(1, panel.Columns);

            var corners = new Vector3[4];
            panel.Rect.GetWorldCorners(corners);
            // corners[0] is the bottom-left and corners[1] the top-left corner.
            var panelScreenX = corners[0].x;
            var panelScreenYTop = Screen.height - corners[1].y;
            var scale = Mathf.Max(0.01f, panel.Rect.lossyScale.x);

            var xOffset = 6f + col * 70f;
            var yOffset = 22f + 6f + row * 70f;

            var x = panelScreenX + xOffset * scale;
            var y = panelScreenYTop + yOffset * scale;
            var size = Tile * scale;
            DrawWhiteOutline(new Rect(x, y, size, size));
        }

        /// <summary>
        /// Draws four 2-pixel white strips along the edges of rect; a rect with no width or height
        /// draws nothing.
        /// </summary>
        private static void DrawWhiteOutline(Rect rect)
        {
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            var tex = Texture2D.whiteTexture;
            if (tex == null)
            {
                return;
            }

            const float border = 2f;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, border), tex);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - border, rect.width, border), tex);
            GUI.DrawTexture(new Rect(rect.x, rect.y, border, rect.height), tex);
            GUI.DrawTexture(new Rect(rect.xMax - border, rect.y, border, rect.height), tex);
        }

        /// <summary>
        /// Draws IMGUI header boxes labelled with a title taken from the panel's GameObject name
        /// with its prefix and "Panel" suffix stripped, and syncs the copied background's
        /// visibility.
        /// </summary>
        private static void DrawPanelHeaders()
        {
            var style = GUI.skin != null ? GUI.skin.box : null;
            var label = GUI.skin != null ? new GUIStyle(GUI.skin.label) : null;
            if (label != null)
            {
                label.fontSize = 12;
                label.fontStyle = FontStyle.Bold;
                label.alignment = TextAnchor.MiddleCenter;
                label.wordWrap = false;
                label.clipping = TextClipping.Clip;
                label.normal.textColor = Color.white;
            }

            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel == null || panel.Rect == null)
                {
                    continue;
                }

                var extraBackground = panel.Root != null ? panel.Root.transform.Find("Bkg(Clone)") : null;
                if (extraBackground == null && panel.Root != null)
                {
                    extraBackground = panel.Root.transform.Find("Bkg");
                }

                if (extraBackground != null)
                {
                    extraBackground.gameObject.SetActive(CyviLioPlugin.PanelBackground != null && CyviLioPlugin.PanelBackground.Value);
                }

                var corners = new Vector3[4];
                panel.Rect.GetWorldCorners(corners);
                var left = corners[0].x;
                var right = corners[3].x;
                var top = Screen.height - corners[1].y;
                var height = Header * Mathf.Max(0.01f, panel.Rect.lossyScale.y);
                var rect = new Rect(left, top, Mathf.Max(1f, right - left), Mathf.Max(18f, height));
                var title = LocalizePanelTitle(panel.Root != null ? panel.Root.name.Replace("Lanmelin", "").Replace("Panel", "") : "Panel");

                if (style != null)
                {
                    GUI.Box(rect, GUIContent.none, style);
                }

                if (label != null)
                {
                    GUI.Label(rect, title, label);
                }
            }
        }

        /// <summary>
        /// IMGUI drag of a panel by its header. A left mouse-down inside an enabled panel's header
        /// (its top Header units, scaled) claims the shared overlay drag capture and marks the
        /// panel as dragging. Each later MouseDrag adds the pointer delta to the panel's X and Y
        /// config values, which ApplyConfiguredLayoutIfChanged then applies, and MouseUp releases
        /// the capture and hotControl.
        /// </summary>
        private static void HandlePanelDragging(InventoryGui gui)
        {
            var e = Event.current;
            if (e == null || gui == null)
            {
                return;
            }

            // Nothing happens while another owner holds the shared capture.
            if (LanmelinOverlayPanelDragCapture.IsOther(LanmelinOverlayDragOwner.Container))
            {
                return;
            }

            if (DraggingPanel != null)
            {
                // The capture is claimed again on every event; if that fails, the event is ignored
                // without ending the drag.
                if (!LanmelinOverlayPanelDragCapture.TryBegin(LanmelinOverlayDragOwner.Container))
                {
                    return;
                }

                if (e.type == EventType.MouseDrag && e.button == 0)
                {
                    // Y is added directly: IMGUI delta grows downward, and a larger Y offset moves
                    // the panel down because anchored Y is its negation.
                    DraggingPanel.X.Value += e.delta.x;
                    DraggingPanel.Y.Value += e.delta.y;
                    e.Use();
                    return;
                }

                if (e.type == EventType.MouseUp && e.button == 0)
                {
                    DraggingPanel = null;
                    LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.Container);
                    GUIUtility.hotControl = 0;
                    e.Use();
                }

                return;
            }

            if (e.type != EventType.MouseDown || e.button != 0)
            {
                return;
            }

            if (LanmelinOverlayPanelDragCapture.IsOther(LanmelinOverlayDragOwner.Container))
            {
                return;
            }

            var mouse = e.mousePosition;
            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel == null || panel.Rect == null || panel.DragEnabled == null || !panel.DragEnabled.Value)
                {
                    continue;
                }

                var corners = new Vector3[4];
                panel.Rect.GetWorldCorners(corners);
                var headerHeight = Header * Mathf.Max(0.01f, panel.Rect.lossyScale.y);
                var left = corners[0].x;
                // corners[2] is the top-right corner; the header rect is measured from the top in
                // IMGUI coordinates.
                var right = corners[2].x;
                var top = Screen.height - corners[1].y;
                var header = new Rect(left, top, right - left, headerHeight);
                if (!header.Contains(mouse))
                {
                    continue;
                }

                if (!LanmelinOverlayPanelDragCapture.TryBegin(LanmelinOverlayDragOwner.Container))
                {
                    return;
                }

                DraggingPanel = panel;
                // Taking hotControl keeps other IMGUI controls from reacting while the panel is
                // dragged.
                GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                e.Use();
                return;
            }
        }

        /// <summary>
        /// Null-safe access to a panel's default position; 0 for a null panel.
        /// </summary>
        private static float GetPanelDefaultX(Panel panel)
        {
            if (panel == null)
            {
                return 0f;
            }
            return panel.DefaultX;
        }

        private static float GetPanelDefaultY(Panel panel)
        {
            if (panel == null)
            {
                return 0f;
            }
            return panel.DefaultY;
        }

        /// <summary>
        /// Reads a float field of InventoryGui by reflection, public or not. Returns fallback when
        /// the GUI is null, the field is missing or not a float, the value is not a positive finite
        /// number, or reading throws.
        /// </summary>
        private static float GetInventoryGuiFloatField(InventoryGui gui, string fieldName, float fallback)
        {
            if (gui == null)
            {
                return fallback;
            }

            try
            {
                var field = typeof(InventoryGui).GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    var value = field.GetValue(gui);
                    if (value is float)
                    {
                        var configured = (float)value;
                        if (configured > 0f && !float.IsNaN(configured) && !float.IsInfinity(configured))
                        {
                            return configured;
                        }
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Estimates the inventory background size as if the grid were eight columns wide: height
        /// from m_playerHeight or the background rect, width reduced by one element spacing for
        /// each column above 8. Example: width 600, 10 columns, spacing 70 → 600 − 2·70 = 460.
        /// Non-positive or non-finite results fall back to 400 wide and four element rows high.
        /// </summary>
        private static void GetCanonicalInventoryBkgSize(Player player, RectTransform bkg, InventoryGrid grid, out float width, out float height)
        {
            var gui = CurrentGui;
            height = GetInventoryGuiFloatField(gui, "m_playerHeight", bkg != null ? bkg.rect.height : 0f);
            width = bkg != null ? bkg.rect.width : 0f;
            if (grid != null && width > 0f)
            {
                try
                {
                    var inventoryWidth = Mathf.Max(1, InventoryFieldAccess.GetWidth(PlayerInventoryAccess.Get(player)));
                    var elementSpace = grid.m_elementSpace;
                    if (inventoryWidth > 8 && elementSpace > 0f)
                    {
                        width = width - (inventoryWidth - 8) * elementSpace;
                    }
                }
                catch
                {
                }
            }

            if (width <= 0f || float.IsNaN(width) || float.IsInfinity(width))
            {
                width = 400f;
            }

            if (height <= 0f || float.IsNaN(height) || float.IsInfinity(height))
            {
                var elementSpace = GetInventoryGuiFloatField(gui, "m_invGridHeight", grid != null ? grid.m_elementSpace : Tile);
                height = 4f * elementSpace;
            }
        }

        private static float GetSideX()
        {
            return 0f;
        }

        /// <summary>
        /// Reconciles slots after an inventory update while the panels exist and the player is not
        /// loading. Releasing items moved into the regular rows comes before EnsureSlotPositions,
        /// because that step moves every still-marked item back onto its slot cell.
        /// </summary>
        internal static void RefreshForInventoryUpdate(Player player, ItemDrop.ItemData dragItem)
        {
            if (CurrentGui == null || CurrentGrid == null || player == null)
            {
                return;
            }

            if (EquipmentSlotsPlayerLoadState.IsLoading)
            {
                return;
            }

            EnsureFullInventoryHeight(player);

            ReleaseMarkersMovedBackToInventory(player);
            RestoreSlotStateAndMigrate(player);
            EnsureSlotPositions(player);
            RefreshSlotElements(CurrentGui, player);
        }

        /// <summary>
        /// Moves the player grid's own element objects for cells baseOffset to baseOffset + 39 so
        /// each sits over its tile in the owning panel, scaled to match, and gives each a drag
        /// handler bound to its slot index. Elements whose slot has no panel are hidden. Other
        /// elements below the base rows are hidden too and the grid root is sized to the base rows,
        /// so the reserved rows do not also show inside the normal grid.
        /// </summary>
        internal static void RefreshSlotElements(InventoryGui gui, Player player)
        {
            if (gui?.m_playerGrid == null || player == null)
            {
                return;
            }

            var values = GetElements(gui.m_playerGrid);
            var inv = PlayerInventoryAccess.Get(player);
            if (values == null || inv == null)
            {
                return;
            }

            var width = Width(player);
            var height = GetBaseHeightValue(player);
            if (width <= 0 || height < 0)
            {
                return;
            }

            var baseOffset = height * width;
            if (baseOffset < 0 || baseOffset + ReservedCells > values.Count)
            {
                // The reserved custom grid slots are not all present.
                return;
            }

            for (var i = 0; i < ReservedCells; i++)
            {
                if (!(values[baseOffset + i] is Component component))
                {
                    continue;
                }

                var rt = component.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }

                // Every reserved element is repositioned into its custom panel.
                var customIndex = i < ReservedCells ? i : -1;
                if (customIndex < 0)
                {
                    component.gameObject.SetActive(false);
                    continue;
                }

                // A slot that no panel covers keeps its element hidden.
                var panel = FindPanelForSlot(customIndex);
                if (panel == null || panel.Rect == null)
                {
                    component.gameObject.SetActive(false);
                    continue;
                }

                // Tile centre in panel space, converted to world space and then into the grid
                // root's local space, where the element's anchored position is measured.
                var localCenter = GetPanelSlotLocalCenter(panel, customIndex - panel.SlotStart);
                var targetWorld = panel.Rect.TransformPoint(localCenter);
                var targetLocal = gui.m_playerGrid.m_gridRoot.InverseTransformPoint(targetWorld);

                var rectTransform = rt;
                rectTransform.anchorMax = rectTransform.anchorMin = new Vector2(0f, 1f);
                // Centre pivot, so the element's centre rather than its corner lands on the tile
                // centre.
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = targetLocal;

                // The base scale is captured once per element; a near-zero first scale is treated
                // as 1.
                var id = component.gameObject.GetInstanceID();
                if (!NativeElementBaseScales.TryGetValue(id, out var baseScale))
                {
                    baseScale = rt.localScale;
                    if (baseScale.sqrMagnitude < 0.000001f)
                    {
                        baseScale = Vector3.one;
                    }

                    NativeElementBaseScales[id] = baseScale;
                }

                // Scale the element from its first-seen scale by the panel scale relative to its parent.
                var parentScale = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
                var panelScale = panel.Rect.lossyScale;
                var safeParentX = Mathf.Max(0.0001f, Mathf.Abs(parentScale.x));
                var safeParentY = Mathf.Max(0.0001f, Mathf.Abs(parentScale.y));
                var safeParentZ = Mathf.Max(0.0001f, Mathf.Abs(parentScale.z));
                // Example: base scale 1, panel world scale 0.8 and parent world scale 0.5 give
                // local scale 1.6, which is world scale 0.8 like the panel.
                rt.localScale = new Vector3(
                    baseScale.x * panelScale.x / safeParentX,
                    baseScale.y * panelScale.y / safeParentY,
                    baseScale.z * panelScale.z / safeParentZ);

                var elementObject = component.gameObject;
                // The handler goes on the element's UIInputHandler object when there is one, else
                // on the element itself; Initialize runs on every refresh, so the bound index
                // stays current.
                var inputHandler = component.gameObject.GetComponentInChildren<UIInputHandler>();
                if (inputHandler != null)
                {
                    elementObject = inputHandler.gameObject;
                }
                var dragHandler = elementObject.GetComponent<EquipmentSlotsCustomSlotMouseDragHandler>();
                if (dragHandler == null)
                {
                    dragHandler = elementObject.AddComponent<EquipmentSlotsCustomSlotMouseDragHandler>();
                }
                dragHandler.Initialize(customIndex);
                component.gameObject.SetActive(true);
            }

            // Hide other elements that lie below the base inventory rows.
            var reserveStart = height * width;
            var reserveEnd = reserveStart + 40;
            // The forty reserved elements are exempt from the hiding below.
            var valid = new HashSet<GameObject>();
            for (var i = reserveStart; i < values.Count && i < reserveEnd; i++)
            {
                var c = values[i] as Component;
                if (c != null)
                {
                    valid.Add(c.gameObject);
                }
            }

            // Cut-off in grid-root units: any other element whose anchored y lies below −(height −
            // 0.5) element rows is hidden. Example: height 9 and spacing 70 give −595.
            var hideTop = -(height - 0.5f) * gui.m_playerGrid.m_elementSpace;
            for (var i = 0; i < values.Count; i++)
            {
                if (!(values[i] is Component c))
                {
                    continue;
                }

                if (valid.Contains(c.gameObject))
                {
                    continue;
                }

                var rt = c.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }

                if (rt.anchoredPosition.y < hideTop)
                {
                    c.gameObject.SetActive(false);
                }
            }

            // The grid root is sized to the base rows only.
            if (gui.m_playerGrid.m_gridRoot != null)
            {
                gui.m_playerGrid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * gui.m_playerGrid.m_elementSpace);
            }
        }

        /// <summary>
        /// Writes the grid's selected cell; false when the grid is missing or the write throws.
        /// </summary>
        internal static bool TrySetGamepadSelection(Player player, Vector2i pos)
        {
            try
            {
                if (InventoryGui.instance?.m_playerGrid == null)
                {
                    return false;
                }

                InventoryFieldAccess.SetSelected(InventoryGui.instance.m_playerGrid, pos);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Index into Panels of the panel owning a slot, or -1.
        /// </summary>
        internal static int GetCustomPanelIndexForSlot(int slotIndex)
        {
            var panel = FindPanelForSlot(slotIndex);
            return panel != null ? Panels.IndexOf(panel) : -1;
        }

        /// <summary>
        /// First panel whose slot range contains slotIndex, or null when no panel covers it. The
        /// ranges built by Build do not overlap, so the order of Panels does not change the result.
        /// </summary>
        private static Panel FindPanelForSlot(int slotIndex)
        {
            for (var i = 0; i < Panels.Count; i++)
            {
                var panel = Panels[i];
                if (panel == null || slotIndex < panel.SlotStart || slotIndex >= panel.SlotStart + panel.Count)
                {
                    continue;
                }

                return panel;
            }

            return null;
        }

        /// <summary>
        /// Tile centre in panel-local units. Example: local index 3 in a 2-column panel → col 1,
        /// row 1 → (6 + 70 + 32, −(28 + 70 + 32)) = (108, −130).
        /// </summary>
        private static Vector2 GetPanelSlotLocalCenter(Panel panel, int localIndex)
        {
            var col = localIndex % panel.Columns;
            var row = localIndex / panel.Columns;
            // 64px tiles with a 6px gap, below the 22px header.
            var x = 6f + col * 70f + 32f;
            var y = -(22f + 6f + row * 70f + 32f);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Reads the grid's private m_elements list by reflection; null when the field is missing.
        /// </summary>
        private static System.Collections.IList GetElements(InventoryGrid grid)
        {
            return AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
        }

        /// <summary>
        /// Runs the marker reconciliation steps in a fixed order: adopt released items that now sit
        /// on a fitting reserved cell, put saved equipment back on its cells, reload SlotState,
        /// clean quick-slot markers, migrate cape and equipment markers, apply death-return data
        /// and tag the armor being worn. Saved equipment is placed a second time because the later
        /// passes can rewrite equipment markers. The cape restore's exceptions are ignored, and
        /// save relocation flags are cleared last.
        /// </summary>
        private static void RestoreSlotStateAndMigrate(Player player)
        {
            if (player == null)
            {
                return;
            }

            AdoptReleasedItemsIntoReservedSlots(player);
            RestoreSavedEquipmentSlotItems(player);
            SlotState.Restore(player);
            EnsureQuickSlotMarkers(player);
            MigrateLegacyCapeEquipmentMarker(player);
            MigrateEquipmentSlotMarkers(player);
            RestoreDeathRememberedEquipment(player);
            TagCurrentEquipment(player);
            RestoreSavedEquipmentSlotItems(player);

            try
            {
                CapeController.RestoreActive(player);
            }
            catch
            {
            }

            ClearLoadedSaveRelocationMarkers(player);
        }

        /// <summary>
        /// For each armor item that is not released, takes its marked slot or else its remembered
        /// slot and, when that is an equipment slot of the same kind, rewrites both markers and
        /// moves the item onto the slot's cell. Iterates a copy of the item list and skips items no
        /// longer in the inventory.
        /// </summary>
        private static void RestoreSavedEquipmentSlotItems(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (player == null || inv == null)
            {
                return;
            }

            var width = Width(player);
            if (width <= 0)
            {
                return;
            }

            var height = GetBaseHeightValue(player);
            var items = inv.GetAllItems().ToArray();
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item == null || !inv.ContainsItem(item))
                {
                    continue;
                }

                if (item.m_customData != null && item.m_customData.ContainsKey(ReleasedMarkerKey))
                {
                    continue;
                }

                var kind = GetEquipmentKind(item);
                if (kind == EquipmentKind.None)
                {
                    continue;
                }

                var slotIndex = GetMarkedSlotIndex(player, item);
                if (slotIndex < 0)
                {
                    slotIndex = GetRememberedEquipmentSlot(item);
                }

                if (slotIndex < 0 || slotIndex >= EquipmentCount || !EquipmentSlotMatches(item, slotIndex))
                {
                    continue;
                }

                SetOwnerAndEquipmentSlot(item, slotIndex);

                var wanted = SlotPosition(player, slotIndex);
                var occupant = inv.GetItemAt(wanted.x, wanted.y);
                // An occupant marked for another slot keeps the cell and the item stays where it
                // is; an unmarked occupant, or one marked for this same slot, is pushed to the
                // first free regular cell, and with no free cell the item stays put.
                if (occupant != null && occupant != item)
                {
                    var occupantMarked = GetMarkedSlotIndex(player, occupant);
                    if (occupantMarked >= 0 && occupantMarked != slotIndex)
                    {
                        continue;
                    }

                    var alternative = FindRegularFreeCell(inv, width, height);
                    if (alternative.x < 0)
                    {
                        continue;
                    }

                    occupant.m_gridPos = alternative;
                }

                item.m_gridPos = wanted;
            }
        }

        /// <summary>
        /// Drops the save-relocated flag from items that are back on a reserved row and have a slot
        /// marker. Items still in the regular rows keep it, which makes
        /// ReleaseMarkersMovedBackToInventory skip them.
        /// </summary>
        private static void ClearLoadedSaveRelocationMarkers(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var height = GetBaseHeightValue(player);
            foreach (var item in inv.GetAllItems())
            {
                if (item?.m_customData == null || !item.m_customData.ContainsKey(SaveRelocatedMarkerKey))
                {
                    continue;
                }

                if (item.m_gridPos.y < height || GetMarkedSlotIndex(player, item) < 0)
                {
                    continue;
                }

                item.m_customData.Remove(SaveRelocatedMarkerKey);
            }
        }

        /// <summary>
        /// Gives a slot back to released items that now sit on a reserved cell they fit: the marker
        /// for that cell is applied and the released flag removed. Equipable items landing in the
        /// six equipment slots are then equipped, and a cape landing on slot 13 or 14 activates
        /// cape index slot − 13; failures of either call are ignored.
        /// </summary>
        private static void AdoptReleasedItemsIntoReservedSlots(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var width = Width(player);
            var height = GetBaseHeightValue(player);
            if (width <= 0)
            {
                return;
            }

            foreach (var item in inv.GetAllItems())
            {
                // Only released items at or below the base rows qualify.
                if (item?.m_customData == null ||
                    !item.m_customData.ContainsKey(ReleasedMarkerKey) ||
                    item.m_gridPos.y < height)
                {
                    continue;
                }

                // Same mapping as SlotIndexFromPosition. Example with width 8 and height 9: cell
                // (4, 9) → 4 + 72 − 72 = 4.
                var index = item.m_gridPos.x + item.m_gridPos.y * width - height * width;
                if (index < 0 || index >= ReservedCells || !ItemFitsMigratedSlot(item, index))
                {
                    continue;
                }

                ApplySlotMarker(player, item, index);
                item.m_customData.Remove(ReleasedMarkerKey);
                if (index < EquipmentCount && item.IsEquipable())
                {
                    try
                    {
                        player.EquipItem(item, true);
                    }
                    catch
                    {
                    }

                    continue;
                }

                if (index >= 13 && index < 15 && ItemUtility.IsCape(item))
                {
                    var capeIndex = index - EquipmentCount - UtilityCount;
                    try
                    {
                        CapeController.Activate(player, capeIndex);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Handles items carrying the death-return marker in three passes over the same list. Armor
        /// that was equipped before death is re-marked and equipped, while other items with a
        /// remembered slot get that slot again; utilities and capes that were equipped are then
        /// registered in SlotState and re-equipped or activated; finally every death-return key is
        /// removed. The cape slots are then mirrored to the worn shoulder item and EquipmentState
        /// is refreshed when any flag changed.
        /// </summary>
        private static void RestoreDeathRememberedEquipment(Player player)
        {
            if (player == null)
            {
                return;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var items = inv.GetAllItems();
            foreach (var item in items)
            {
                if (item?.m_customData == null || !item.m_customData.ContainsKey(EquipmentDeathReturnKey))
                {
                    continue;
                }

                var wasEquippedBeforeDeath = item.m_customData.ContainsKey(EquipmentDeathReturnKey + ".equipped");
                var slot = GetRememberedEquipmentSlot(item);
                var kind = GetEquipmentKind(item);
                if (wasEquippedBeforeDeath && kind != EquipmentKind.None)
                {
                    // Always the first of the kind's two slots: helmet 0, chest 2, legs 4.
                    slot = kind == EquipmentKind.Helmet ? 0 : kind == EquipmentKind.Chest ? 2 : 4;
                    SetOwnerAndEquipmentSlot(item, slot);
                    item.m_customData.Remove(EquipmentDeathReturnKey);
                    try
                    {
                        player.EquipItem(item, false);
                    }
                    catch
                    {
                    }
                }
                else if (slot >= 0)
                {
                    SetOwnerAndEquipmentSlot(item, slot);
                }
            }

            // Armor handled above already lost its marker, so this pass only sees the remaining
            // items.
            foreach (var item in items)
            {
                if (item?.m_customData == null || !item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn"))
                {
                    continue;
                }

                var wasEquippedBeforeDeath = item.m_customData.ContainsKey("com.brinolix.equipmentslots.deathreturn.equipped");
                if (!wasEquippedBeforeDeath)
                {
                    continue;
                }

                // A utility is registered, then equipped into the SlotState slot it received.
                if (wasEquippedBeforeDeath && ItemUtility.IsUtility(item))
                {
                    SlotState.RegisterUtility(player, item);
                    var slots = SlotState.Get(player);
                    var idx = slots.FindUtility(item);
                    if (idx >= 0)
                    {
                        ExtraUtilityController.Equip(player, idx, item, false);
                    }
                }

                if (wasEquippedBeforeDeath && ItemUtility.IsCape(item))
                {
                    SlotState.RegisterCape(player, item);
                    var slots = SlotState.Get(player);
                    var idx = slots.FindCape(item);
                    if (idx >= 0)
                    {
                        try
                        {
                            CapeController.Activate(player, idx);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            foreach (var item in items)
            {
                if (item?.m_customData != null)
                {
                    // ToList copies the matching keys first, because a Dictionary cannot be
                    // modified while its key collection is being enumerated.
                    foreach (var key in item.m_customData.Keys.Where(k => k.StartsWith(EquipmentDeathReturnKey, StringComparison.Ordinal)).ToList())
                    {
                        item.m_customData.Remove(key);
                    }
                }
            }

            // Final cape slot mirror: at most one cape may be Equipped (matches m_shoulderItem).
            var shoulder = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
            var slotsStore = SlotState.Get(player);
            var newActive = -1;
            var anyCapeChanged = false;
            for (var i = 0; i < slotsStore.Capes.Length; i++)
            {
                var c = slotsStore.Capes[i].Item;
                if (c == null)
                {
                    continue;
                }

                var shouldBeEquipped = c == shoulder;
                if (c.m_equipped != shouldBeEquipped)
                {
                    c.m_equipped = shouldBeEquipped;
                    anyCapeChanged = true;
                }

                if (slotsStore.Capes[i].Equipped != shouldBeEquipped)
                {
                    slotsStore.Capes[i].Equipped = shouldBeEquipped;
                    anyCapeChanged = true;
                }

                if (shouldBeEquipped)
                {
                    newActive = i;
                }
            }

            // The active cape index follows the one cape that matched the shoulder item, or -1
            // when none did.
            slotsStore.ActiveCape = newActive;
            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            if (newActive >= 0)
            {
                // The active cape index is kept as a string in player data; without an equipped
                // cape the key is removed.
                player.m_customData["com.brinolix.equipmentslots.cape.active"] = newActive.ToString();
            }
            else
            {
                player.m_customData.Remove("com.brinolix.equipmentslots.cape.active");
            }

            if (anyCapeChanged)
            {
                EquipmentState.Refresh(player);
            }
        }

        /// <summary>
        /// Strips food, mead, ammo and misc markers from items that no longer qualify for those
        /// panels, then calls the QuickSlotState getters and EnsureSpecialMarkers. Only removal
        /// happens in the loop itself.
        /// </summary>
        private static void EnsureQuickSlotMarkers(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv != null)
            {
                foreach (var item in inv.GetAllItems())
                {
                    if (item?.m_customData == null)
                    {
                        continue;
                    }

                    if (!QuickSlotState.IsFoodForMarkerCleanup(item))
                    {
                        item.m_customData.Remove("com.brinolix.equipmentslots.food.slot");
                    }

                    if (!QuickSlotState.IsMeadForMarkerCleanup(item))
                    {
                        item.m_customData.Remove("com.brinolix.equipmentslots.mead.slot");
                    }

                    if (!QuickSlotState.IsAmmoForMarkerCleanup(item))
                    {
                        item.m_customData.Remove("com.brinolix.equipmentslots.ammo.slot");
                    }

                    if (!ItemUtility.IsMiscOrManual(item))
                    {
                        item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
                    }
                }
            }

            QuickSlotState.GetFood(player);
            QuickSlotState.GetMead(player);
            QuickSlotState.GetAmmo(player);
            QuickSlotState.GetMisc(player);
            EnsureSpecialMarkers(player);
        }

        /// <summary>
        /// Keeps special and coin markers consistent. Released items lose their special, coin and
        /// misc markers; items that are not special, or not misc, lose those markers. Special items
        /// without a marker receive the lowest free special index 0–5, and a special item also
        /// loses any misc marker. The first coin item that is not released gets coin slot 0 unless
        /// it already has a coin marker.
        /// </summary>
        internal static void EnsureSpecialMarkers(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var items = inv.GetAllItems();
            foreach (var item in items)
            {
                if (item?.m_customData == null)
                {
                    continue;
                }

                if (item.m_customData.ContainsKey(ReleasedMarkerKey))
                {
                    item.m_customData.Remove(SpecialSlotKey);
                    item.m_customData.Remove(CoinSlotKey);
                    item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
                    continue;
                }

                if (!ItemUtility.IsSpecial(item))
                {
                    item.m_customData.Remove(SpecialSlotKey);
                }

                if (!ItemUtility.IsMiscOrManual(item))
                {
                    item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
                }
            }

            // Indices already claimed; unparsable or out-of-range markers are ignored here.
            // Example: markers 0 and 2 in use → the next unmarked special item gets 1 and the one
            // after gets 3.
            const int limit = SpecialCount;
            var used = new bool[limit];
            foreach (var item in items)
            {
                if (item?.m_customData != null && item.m_customData.TryGetValue(SpecialSlotKey, out var value) &&
                    int.TryParse(value, out var index) && index >= 0 && index < limit)
                {
                    used[index] = true;
                }
            }

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || !ItemUtility.IsSpecial(item))
                {
                    continue;
                }

                if (item.m_customData != null && item.m_customData.ContainsKey(ReleasedMarkerKey))
                {
                    continue;
                }

                if (item.m_customData == null)
                {
                    item.m_customData = new Dictionary<string, string>();
                }

                if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.misc.slot"))
                {
                    item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
                }

                if (item.m_customData.ContainsKey(SpecialSlotKey))
                {
                    continue;
                }

                // First unclaimed index, or -1 when all six are taken.
                var free = Array.IndexOf(used, false);
                if (free < 0)
                {
                    // Never fall back to Misc.
                    item.m_customData.Remove(SpecialSlotKey);
                    continue;
                }

                item.m_customData[SpecialSlotKey] = free.ToString();
                used[free] = true;
            }

            foreach (var item in items)
            {
                if (item == null || !ItemUtility.IsCoin(item))
                {
                    continue;
                }

                if (item.m_customData != null && item.m_customData.ContainsKey(ReleasedMarkerKey))
                {
                    continue;
                }

                if (item.m_customData == null)
                {
                    item.m_customData = new Dictionary<string, string>();
                }

                if (item.m_customData.ContainsKey(CoinSlotKey))
                {
                    // Only the first eligible coin item is examined, marked or not; the loop stops
                    // there.
                    break;
                }

                item.m_customData[CoinSlotKey] = "0";
                break;
            }
        }

        /// <summary>
        /// Normalises equipment markers 0–5: capes and non-armor items lose the marker, and armor
        /// is moved into its kind's pair while keeping its left or right position within the pair.
        /// Example: a chest marked 5 becomes 2 + 1 = 3; a helmet marked 3 becomes 0 + 1 = 1. A
        /// marker that is already right only gains a remembered slot when none exists.
        /// </summary>
        private static void MigrateEquipmentSlotMarkers(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var items = inv.GetAllItems();
            foreach (var item in items)
            {
                if (item?.m_customData == null || !item.m_customData.TryGetValue(EquipmentSlotKey, out var value))
                {
                    continue;
                }

                // Unparsable or out-of-range values are left untouched here.
                if (!int.TryParse(value, out var slot) || slot < 0 || slot >= EquipmentCount)
                {
                    continue;
                }

                if (ItemUtility.IsCape(item))
                {
                    item.m_customData.Remove(EquipmentSlotKey);
                    continue;
                }

                var kind = GetEquipmentKind(item);
                if (kind == EquipmentKind.None)
                {
                    item.m_customData.Remove(EquipmentSlotKey);
                    continue;
                }

                var normalizedSlot = (kind == EquipmentKind.Helmet ? 0 :
                    kind == EquipmentKind.Chest ? 2 : 4) + (slot % 2);
                if (normalizedSlot != slot)
                {
                    SetOwnerAndEquipmentSlot(item, normalizedSlot);
                }
                else if (!item.m_customData.ContainsKey(EquipmentRememberKey))
                {
                    item.m_customData[EquipmentRememberKey] = slot.ToString();
                }
            }
        }

        /// <summary>
        /// Converts capes whose equipment marker holds 3 into cape slots: the equipment marker is
        /// dropped and, when the cape has no cape slot, the first empty cape slot is assigned; with
        /// both cape slots taken it gets none.
        /// </summary>
        private static void MigrateLegacyCapeEquipmentMarker(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var slots = SlotState.Get(player);
            foreach (var item in inv.GetAllItems())
            {
                if (item?.m_customData == null || !ItemUtility.IsCape(item))
                {
                    continue;
                }

                if (!item.m_customData.TryGetValue(EquipmentSlotKey, out var value))
                {
                    continue;
                }

                if (value != "3")
                {
                    continue;
                }

                item.m_customData.Remove(EquipmentSlotKey);
                if (ItemUtility.GetCapeSlot(item) < 0)
                {
                    var empty = slots.FindEmptyCape();
                    if (empty >= 0)
                    {
                        ItemUtility.SetCapeSlot(item, empty);
                    }
                }
            }
        }

        /// <summary>
        /// True when the item is in any of the player's native equipment fields, or is a utility
        /// flagged equipped, or is flagged equipped and also has a slot or the released flag. An
        /// m_equipped flag alone on an unmarked, unreleased non-utility item does not count.
        /// </summary>
        internal static bool IsCurrentlyEquipped(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            if (item == ValheimAccess.GetEquipmentItem(player, "m_helmetItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_chestItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_legItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_shoulderItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_utilityItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_ammoItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_leftItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_rightItem"))
            {
                return true;
            }

            if (ItemUtility.IsUtility(item) && item.m_equipped)
            {
                return true;
            }

            if (item.m_equipped)
            {
                var hasMarker = GetMarkedSlotIndexForMouse(player, item) >= 0;
                var hasRelease = item.m_customData != null && item.m_customData.ContainsKey(ReleasedMarkerKey);
                if (hasMarker || hasRelease)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes equipment markers for the helmet, chest and legs being worn, skipping released
        /// items and doing nothing during load or equipment restore. Each item keeps its active or
        /// remembered slot when no earlier item in this pass took it, otherwise it gets the first
        /// free compatible slot. The worn utility and trinket items then lose any equipment marker.
        /// </summary>
        private static void TagCurrentEquipment(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (EquipmentSlotsPlayerLoadState.IsLoading ||
                PlayerEquipInventoryItemsPatch.IsRestoring(player) ||
                PlayerEquipInventoryItemsPatch.IsStartupRestoring(player))
            {
                return;
            }

            var equipmentItems = new[]
            {
                ValheimAccess.GetEquipmentItem(player, "m_helmetItem"),
                ValheimAccess.GetEquipmentItem(player, "m_chestItem"),
                ValheimAccess.GetEquipmentItem(player, "m_legItem")
            };
            var occupied = new HashSet<int>();
            for (var i = 0; i < equipmentItems.Length; i++)
            {
                var item = equipmentItems[i];
                if (item == null)
                {
                    continue;
                }

                if (item.m_customData != null && item.m_customData.ContainsKey(ReleasedMarkerKey))
                {
                    continue;
                }

                var slot = GetRememberedOrActiveEquipmentSlot(item);
                if (slot >= 0 && !occupied.Contains(slot))
                {
                    SetOwnerAndEquipmentSlot(item, slot);
                    occupied.Add(slot);
                    continue;
                }

                var fallback = FindFreeCompatibleEquipmentSlot(player, item, occupied);
                if (fallback >= 0)
                {
                    SetOwnerAndEquipmentSlot(item, fallback);
                    occupied.Add(fallback);
                }
            }

            ClearEquipmentSlotMarker(ValheimAccess.GetEquipmentItem(player, "m_utilityItem"));
            ClearEquipmentSlotMarker(ValheimAccess.GetEquipmentItem(player, "m_trinketItem"));
        }

        internal static void ClearEquipmentSlotMarker(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return;
            }

            item.m_customData.Remove(EquipmentSlotKey);
        }

        /// <summary>
        /// Classifies an equipable item by the name of its item type, compared case-insensitively;
        /// anything other than Helmet, Chest or Legs is None.
        /// </summary>
        internal static EquipmentKind GetEquipmentKind(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || !item.IsEquipable())
            {
                return EquipmentKind.None;
            }

            var typeName = Enum.GetName(typeof(ItemDrop.ItemData.ItemType), item.m_shared.m_itemType);
            if (string.Equals(typeName, "Helmet", StringComparison.OrdinalIgnoreCase))
            {
                return EquipmentKind.Helmet;
            }

            if (string.Equals(typeName, "Chest", StringComparison.OrdinalIgnoreCase))
            {
                return EquipmentKind.Chest;
            }

            if (string.Equals(typeName, "Legs", StringComparison.OrdinalIgnoreCase))
            {
                return EquipmentKind.Legs;
            }

            return EquipmentKind.None;
        }

        /// <summary>
        /// Slots 0–1 are helmet, 2–3 chest, 4–5 legs; anything outside 0–5 is None.
        /// </summary>
        internal static EquipmentKind GetEquipmentKindForSlot(int slot)
        {
            if (slot < 0 || slot >= EquipmentCount)
            {
                return EquipmentKind.None;
            }

            if (slot < 2)
            {
                return EquipmentKind.Helmet;
            }

            if (slot < 4)
            {
                return EquipmentKind.Chest;
            }

            return EquipmentKind.Legs;
        }

        /// <summary>
        /// True only when item and slot resolve to the same kind other than None.
        /// </summary>
        internal static bool EquipmentSlotMatches(ItemDrop.ItemData item, int slot)
        {
            var kind = GetEquipmentKind(item);
            return kind != EquipmentKind.None && kind == GetEquipmentKindForSlot(slot);
        }

        /// <summary>
        /// Prefers the active marker, then the remembered one; each counts only when it parses,
        /// lies in 0–5 and matches the item's kind.
        /// </summary>
        internal static int GetRememberedOrActiveEquipmentSlot(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return -1;
            }

            if (item.m_customData.TryGetValue(EquipmentSlotKey, out var value) &&
                int.TryParse(value, out var active) &&
                active >= 0 && active < EquipmentCount && EquipmentSlotMatches(item, active))
            {
                return active;
            }

            if (item.m_customData.TryGetValue(EquipmentRememberKey, out value) &&
                int.TryParse(value, out var remembered) &&
                remembered >= 0 && remembered < EquipmentCount && EquipmentSlotMatches(item, remembered))
            {
                return remembered;
            }

            return -1;
        }

        /// <summary>
        /// Active marker only, with the same checks.
        /// </summary>
        private static int GetActiveEquipmentSlot(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return -1;
            }

            if (!item.m_customData.TryGetValue(EquipmentSlotKey, out var value) ||
                !int.TryParse(value, out var active) ||
                active < 0 || active >= EquipmentCount || !EquipmentSlotMatches(item, active))
            {
                return -1;
            }

            return active;
        }

        /// <summary>
        /// Remembered marker only, with the same checks.
        /// </summary>
        private static int GetRememberedEquipmentSlot(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return -1;
            }

            if (!item.m_customData.TryGetValue(EquipmentRememberKey, out var value) ||
                !int.TryParse(value, out var remembered) ||
                remembered < 0 || remembered >= EquipmentCount || !EquipmentSlotMatches(item, remembered))
            {
                return -1;
            }

            return remembered;
        }

        /// <summary>
        /// Picks a slot for an armor item that is not in occupied: the remembered slot first, then
        /// the active slot, then the lowest slot of the item's kind. A null occupied set counts
        /// every slot as free; -1 when the item is not armor or every matching slot is taken.
        /// </summary>
        internal static int FindFreeCompatibleEquipmentSlot(Player player, ItemDrop.ItemData item, HashSet<int> occupied = null)
        {
            var kind = GetEquipmentKind(item);
            if (kind == EquipmentKind.None)
            {
                return -1;
            }

            var remembered = GetRememberedEquipmentSlot(item);
            if (remembered >= 0)
            {
                if (occupied == null || !occupied.Contains(remembered))
                {
                    return remembered;
                }
            }

            var active = GetActiveEquipmentSlot(item);
            if (active >= 0 && (occupied == null || !occupied.Contains(active)))
            {
                return active;
            }

            for (var i = 0; i < EquipmentCount; i++)
            {
                if (GetEquipmentKindForSlot(i) != kind)
                {
                    continue;
                }

                if (occupied == null || !occupied.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Writes the same index to both the active and remembered markers; out-of-range slots are
        /// ignored.
        /// </summary>
        internal static void SetOwnerAndEquipmentSlot(ItemDrop.ItemData item, int slot)
        {
            if (item == null || slot < 0 || slot >= EquipmentCount)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            item.m_customData[EquipmentSlotKey] = slot.ToString();
            item.m_customData[EquipmentRememberKey] = slot.ToString();
        }

        /// <summary>
        /// Exposes GetMarkedSlotIndex, including its clamping of equipment markers, to the death
        /// handling.
        /// </summary>
        internal static int GetMarkedSlotIndexForDeath(Player player, ItemDrop.ItemData item)
        {
            return GetMarkedSlotIndex(player, item);
        }

        /// <summary>
        /// Same writes as SetOwnerAndEquipmentSlot; the death-return flag itself is not set here.
        /// </summary>
        internal static void SetDeathReturnEquipmentSlot(ItemDrop.ItemData item, int slot)
        {
            if (item == null || slot < 0 || slot >= EquipmentCount)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            item.m_customData[EquipmentSlotKey] = slot.ToString();
            item.m_customData[EquipmentRememberKey] = slot.ToString();
        }

        /// <summary>
        /// True when the item has any slot marker key at all; unlike GetMarkedSlotIndex the values
        /// are not parsed.
        /// </summary>
        private static bool HasOurSlotMarker(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item?.m_customData == null)
            {
                return false;
            }

            if (item.m_customData.ContainsKey(EquipmentSlotKey))
            {
                return true;
            }

            if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.utility.slot")) return true;
            if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.cape.slot")) return true;
            if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.food.slot")) return true;
            if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.mead.slot")) return true;
            if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.ammo.slot")) return true;
            if (item.m_customData.ContainsKey("com.brinolix.equipmentslots.misc.slot")) return true;
            if (item.m_customData.ContainsKey(SpecialSlotKey)) return true;
            if (item.m_customData.ContainsKey(CoinSlotKey)) return true;
            return false;
        }

        /// <summary>
        /// Converts an item's markers into a flat slot index, checking equipment, utility, cape,
        /// food, mead, ammo, misc, special and coin in that order and adding each panel's start (0,
        /// 6, 13, 15, 20, 25, 28, 33, 39). The first marker that parses wins. An equipment value is
        /// clamped into 0–5, so 9 reads as 5; other values are added to their start unchecked, so a
        /// food marker of 2 gives 17.
        /// </summary>
        private static int GetMarkedSlotIndex(Player player, ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return -1;
            }

            if (item.m_customData.TryGetValue(EquipmentSlotKey, out var equipment) &&
                int.TryParse(equipment, out var slot))
            {
                return Mathf.Clamp(slot, 0, EquipmentCount - 1);
            }

            slot = ItemUtility.GetUtilitySlot(item);
            if (slot >= 0)
            {
                return 6 + slot;
            }

            slot = ItemUtility.GetCapeSlot(item);
            if (slot >= 0)
            {
                return 13 + slot;
            }

            slot = GetQuickMarker(item, "com.brinolix.equipmentslots.food.slot");
            if (slot >= 0) return 15 + slot;
            slot = GetQuickMarker(item, "com.brinolix.equipmentslots.mead.slot");
            if (slot >= 0) return 20 + slot;
            slot = GetQuickMarker(item, "com.brinolix.equipmentslots.ammo.slot");
            if (slot >= 0) return 25 + slot;
            slot = GetQuickMarker(item, "com.brinolix.equipmentslots.misc.slot");
            if (slot >= 0) return 28 + slot;
            slot = GetQuickMarker(item, SpecialSlotKey);
            if (slot >= 0) return 33 + slot;
            slot = GetQuickMarker(item, CoinSlotKey);
            if (slot >= 0) return 39 + slot;
            return -1;
        }

        /// <summary>
        /// Integer stored under key, or -1 when the key is absent or does not parse; negative
        /// stored values are returned as they are.
        /// </summary>
        private static int GetQuickMarker(ItemDrop.ItemData item, string key)
        {
            if (item?.m_customData == null)
            {
                return -1;
            }

            if (!item.m_customData.TryGetValue(key, out var text) ||
                !int.TryParse(text, out var value))
            {
                return -1;
            }

            return value;
        }

        /// <summary>
        /// True when the item is the helmet, chest or legs being worn.
        /// </summary>
        private static bool IsNativeArmorEquipped(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            return item == ValheimAccess.GetEquipmentItem(player, "m_helmetItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_chestItem") ||
                item == ValheimAccess.GetEquipmentItem(player, "m_legItem");
        }

        /// <summary>
        /// Resolves bad or duplicate equipment markers. Unparsable or out-of-range markers are
        /// removed; a marker whose slot does not match the item's kind is removed and the item,
        /// when on a reserved row, is queued. When two items claim one slot, a worn item displaces
        /// an unworn one and otherwise the first one seen keeps it; the loser loses its marker and
        /// is queued. Queued items left with no marker and still in the reserved rows move to the
        /// first free regular cell when there is one.
        /// </summary>
        private static void NormalizeEquipmentOverflow(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var kept = new Dictionary<int, ItemDrop.ItemData>();
            var losers = new List<ItemDrop.ItemData>();
            foreach (var item in inv.GetAllItems())
            {
                if (item?.m_customData == null ||
                    !item.m_customData.TryGetValue(EquipmentSlotKey, out var value))
                {
                    continue;
                }

                if (!int.TryParse(value, out var slot) || slot < 0 || slot >= EquipmentCount)
                {
                    item.m_customData.Remove(EquipmentSlotKey);
                    continue;
                }

                if (!EquipmentSlotMatches(item, slot))
                {
                    item.m_customData.Remove(EquipmentSlotKey);
                    if (item.m_gridPos.y >= GetBaseHeightValue(player))
                    {
                        losers.Add(item);
                    }

                    continue;
                }

                if (kept.TryGetValue(slot, out var existing))
                {
                    var equipped = IsNativeArmorEquipped(player, item);
                    var existingEquipped = IsNativeArmorEquipped(player, existing);
                    if (equipped && !existingEquipped)
                    {
                        existing.m_customData?.Remove(EquipmentSlotKey);
                        losers.Add(existing);
                        kept[slot] = item;
                    }
                    else
                    {
                        item.m_customData.Remove(EquipmentSlotKey);
                        losers.Add(item);
                    }

                    continue;
                }

                kept[slot] = item;
            }

            var width = Width(player);
            var height = GetBaseHeightValue(player);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            foreach (var item in losers.Distinct())
            {
                if (item == null || !inv.ContainsItem(item) || GetMarkedSlotIndex(player, item) >= 0)
                {
                    continue;
                }

                if (item.m_gridPos.y < height)
                {
                    continue;
                }

                var target = FindRegularFreeCell(inv, width, height);
                if (target.x >= 0)
                {
                    item.m_gridPos = target;
                }
            }
        }

        /// <summary>
        /// Normalises equipment markers before tagging the worn armor, so the tagging reads the
        /// cleaned markers.
        /// </summary>
        private static void EnsureSlotOwners(Player player)
        {
            if (player == null || PlayerInventoryAccess.Get(player) == null)
            {
                return;
            }

            NormalizeEquipmentOverflow(player);
            TagCurrentEquipment(player);
        }

        /// <summary>
        /// Number of vanilla rows items must fit within for a save; 4 without a player.
        /// </summary>
        private static int GetVanillaInventoryHeightForSave(Player player)
        {
            if (player == null)
            {
                return 4;
            }

            return ReadStoredVanillaRows(player);
        }

        /// <summary>
        /// Strips every slot, released, save-relocation and remembered-equipment key from an item.
        /// </summary>
        private static void ClearAllCustomSlotMarkersForSaveDrop(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
            {
                return;
            }

            // ClearCustomSlotMarkerForMouse also sets ReleasedMarkerKey; remove it again here
            // together with the save relocation markers.
            ClearCustomSlotMarkerForMouse(item);
            item.m_customData.Remove(ReleasedMarkerKey);
            item.m_customData.Remove(SaveRelocatedMarkerKey);
            item.m_customData.Remove(SaveRelocatedXKey);
            item.m_customData.Remove(SaveRelocatedYKey);
            item.m_customData.Remove(EquipmentRememberKey);
        }

        /// <summary>
        /// Runs only during shutdown save preparation. After PrepareForSave it moves unequipped
        /// items below the purchased vanilla rows into free vanilla cells, so they lie within those
        /// rows when saved. Items with a marker go first in slot order, the rest by row and then
        /// column. Each moved item records its old cell in its own data and in SaveRestorePositions
        /// for RestoreAfterCompatibleSave.
        /// </summary>
        internal static void PrepareSaveCompatibility(Player player)
        {
            if (!EquipmentSlotsShutdownSaveState.IsPreparing)
            {
                return;
            }

            if (player == null)
            {
                return;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            PrepareForSave(player);

            var width = Width(player);
            var vanillaHeight = GetVanillaInventoryHeightForSave(player);
            if (width <= 0 || vanillaHeight <= 0)
            {
                return;
            }

            // Move items below the vanilla rows into free vanilla cells, marked items first,
            // remembering their previous positions.
            var candidates = inv.GetAllItems()
                .Where(item => item != null && item.m_gridPos.y >= vanillaHeight && !IsCurrentlyEquipped(player, item))
                .OrderBy(item => GetMarkedSlotIndex(player, item) < 0 ? 1 : 0)
                .ThenBy(item => GetMarkedSlotIndex(player, item) >= 0 ? GetMarkedSlotIndex(player, item) : int.MaxValue)
                .ThenBy(item => item.m_gridPos.y)
                .ThenBy(item => item.m_gridPos.x)
                .ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            // Occupied vanilla cells are taken from item grid positions, not from GetItemAt.
            var currentPositions = new HashSet<Vector2i>(inv.GetAllItems()
                .Where(item => item != null && item.m_gridPos.y >= 0 && item.m_gridPos.y < vanillaHeight)
                .Select(item => item.m_gridPos));
            var freeVanillaPositions = new List<Vector2i>();
            for (var row = 0; row < vanillaHeight; row++)
            {
                for (var col = 0; col < width; col++)
                {
                    var position = new Vector2i(col, row);
                    if (!currentPositions.Contains(position))
                    {
                        freeVanillaPositions.Add(position);
                    }
                }
            }

            var assignments = new Dictionary<ItemDrop.ItemData, Vector2i>();
            // Example: 3 free vanilla cells and 5 candidates → the first 3 in sort order move and
            // 2 stay in the reserved rows.
            var assignedCount = Mathf.Min(freeVanillaPositions.Count, candidates.Count);
            for (var i = 0; i < assignedCount; i++)
            {
                var item = candidates[i];
                if (item == null || !inv.ContainsItem(item))
                {
                    continue;
                }

                assignments[item] = item.m_gridPos;
                item.m_gridPos = freeVanillaPositions[i];
                if (item.m_customData == null)
                {
                    item.m_customData = new Dictionary<string, string>();
                }

                item.m_customData[SaveRelocatedMarkerKey] = "1";
                item.m_customData[SaveRelocatedXKey] = assignments[item].x.ToString(CultureInfo.InvariantCulture);
                item.m_customData[SaveRelocatedYKey] = assignments[item].y.ToString(CultureInfo.InvariantCulture);
            }

            if (assignments.Count > 0)
            {
                SaveRestorePositions[player] = assignments;
            }

            // When free cells ran out, SlotState is validated and the counts of moved and kept
            // items are logged.
            if (assignedCount < candidates.Count)
            {
                SlotState.Validate(player);
                CyviLioPlugin.Log(
                    "Shutdown save rescue: returned " + assignments.Count + " expanded item(s) to vanilla inventory; kept " +
                    (candidates.Count - assignedCount) + " item(s) in reserved rows for save/load.");
            }
        }

        /// <summary>
        /// Puts items moved by PrepareSaveCompatibility back on their recorded cells and clears
        /// their relocation flag; the stored X/Y keys stay. Outside shutdown preparation it also
        /// raises the height again, re-places slot items and raises an inventory-changed event. A
        /// player with no recorded moves is left alone.
        /// </summary>
        internal static void RestoreAfterCompatibleSave(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (!SaveRestorePositions.TryGetValue(player, out var previous))
            {
                return;
            }

            // The entry is removed before restoring, so a second call does nothing.
            SaveRestorePositions.Remove(player);
            foreach (var entry in previous)
            {
                if (entry.Key == null)
                {
                    continue;
                }

                entry.Key.m_gridPos = entry.Value;
                entry.Key.m_customData?.Remove(SaveRelocatedMarkerKey);
            }

            if (!EquipmentSlotsShutdownSaveState.IsPreparing)
            {
                EnsureFullInventoryHeight(player);
                EnsureSlotPositions(player);
                ValheimAccess.InventoryChanged(player);
            }
        }

        /// <summary>
        /// Every item with custom data found in the regular rows is treated as taken out of its
        /// slot: all slot markers are removed and the released flag set. The pending left-click
        /// source and save-relocated items are skipped, so an item in the middle of a click or
        /// parked for a save keeps its slot.
        /// </summary>
        private static void ReleaseMarkersMovedBackToInventory(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var baseHeight = GetBaseHeightValue(player);
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_customData == null || item == EquipmentSlotsMouseLeftDownPatch.PendingSourceItem ||
                    item.m_gridPos.y >= baseHeight || item.m_customData.ContainsKey(SaveRelocatedMarkerKey))
                {
                    continue;
                }

                var left = ValheimAccess.GetEquipmentItem(player, "m_leftItem");
                var right = ValheimAccess.GetEquipmentItem(player, "m_rightItem");
                var inHand = item == left || item == right;
                var pending = EquipmentArmorEquipPatch.IsPending(item);

                var helmet = ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                var chest = ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                var legs = ValheimAccess.GetEquipmentItem(player, "m_legItem");
                var nativeArmor = item == helmet || item == chest || item == legs;
                var currentlyEquipped = IsCurrentlyEquipped(player, item);

                // An item flagged equipped that is not really equipped, not waiting for an armor
                // equip, not in hand and not worn armor is unequipped before release.
                if (item.m_equipped && !currentlyEquipped && !pending && !inHand && !nativeArmor)
                {
                    try
                    {
                        player.UnequipItem(item, false);
                    }
                    catch
                    {
                    }
                }

                item.m_customData.Remove(EquipmentSlotKey);
                item.m_customData.Remove("com.brinolix.equipmentslots.utility.slot");
                item.m_customData[ReleasedMarkerKey] = "1";
                item.m_customData.Remove("com.brinolix.equipmentslots.cape.slot");
                item.m_customData.Remove("com.brinolix.equipmentslots.food.slot");
                item.m_customData.Remove("com.brinolix.equipmentslots.mead.slot");
                item.m_customData.Remove("com.brinolix.equipmentslots.ammo.slot");
                item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
                item.m_customData.Remove(SpecialSlotKey);
                item.m_customData.Remove(CoinSlotKey);
            }
        }

        /// <summary>
        /// Moves each marked item onto its slot cell, and needs at least 14 rows (base 9 + 5
        /// reserved). It normalises owners, builds a table of which item holds each of the 40
        /// slots, fills empty equipment slots from remembered markers and empty slots from unmarked
        /// items already on a fitting reserved cell, then sends unmarked items in the reserved rows
        /// to free regular cells. Finally marked items move to their cells, and any other item
        /// sitting on a destination is pushed into a cell the moved items vacated.
        /// </summary>
        private static void EnsureSlotPositions(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var width = Width(player);
            var invHeight = InventoryFieldAccess.GetHeight(inv);
            // Fixed at 9, the same value GetBaseHeightValue returns.
            var baseHeight = 9;
            if (width <= 0 || invHeight < baseHeight + ReservedRows)
            {
                return;
            }

            EnsureSlotOwners(player);

            var current = new List<ItemDrop.ItemData>();
            var reserved = inv.GetAllItems().ToArray();
            for (var slotIndex = 0; slotIndex < ReservedCells; slotIndex++)
            {
                // First item marked for each slot; later duplicates are not in the table.
                var position = reserved.FirstOrDefault(item =>
                    item != null && GetMarkedSlotIndex(player, item) == slotIndex);
                current.Add(position);
            }

            for (var i = 0; i < reserved.Length; i++)
            {
                var item = reserved[i];
                // Released items and items that already have a slot are not candidates for a
                // remembered slot.
                if (item == null || item.m_customData == null || item.m_customData.ContainsKey(ReleasedMarkerKey) ||
                    GetMarkedSlotIndex(player, item) >= 0)
                {
                    continue;
                }

                var remembered = GetRememberedEquipmentSlot(item);
                if (remembered >= 0 && remembered < EquipmentCount && current[remembered] == null &&
                    EquipmentSlotMatches(item, remembered))
                {
                    current[remembered] = item;
                    ApplySlotMarker(player, item, remembered);
                }
            }

            // Items with no marker key at all that lie on a reserved cell they fit are adopted
            // into that slot.
            for (var i = 0; i < reserved.Length; i++)
            {
                var item = reserved[i];
                if (item == null || HasOurSlotMarker(player, item))
                {
                    continue;
                }

                // Same row-major mapping as SlotIndexFromPosition.
                var index = item.m_gridPos.x + item.m_gridPos.y * width - baseHeight * width;
                if (index >= 0 && index < ReservedCells && current[index] == null && ItemFitsMigratedSlot(item, index))
                {
                    current[index] = item;
                    ApplySlotMarker(player, item, index);
                }
            }

            // Move unmarked items parked on reserved rows back into the regular inventory.
            foreach (var item in reserved)
            {
                // Anything still unmarked in the reserved rows goes to the first free regular
                // cell; with none free it stays.
                if (item == null || !inv.ContainsItem(item) || item.m_gridPos.y < baseHeight ||
                    GetMarkedSlotIndex(player, item) >= 0)
                {
                    continue;
                }

                var free = FindRegularFreeCell(inv, width, baseHeight);
                if (free.x >= 0)
                {
                    item.m_gridPos = free;
                }
            }

            var positions = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var destinations = new HashSet<ItemDrop.ItemData>();
            for (var i = 0; i < current.Count; i++)
            {
                var item = current[i];
                if (item == null)
                {
                    continue;
                }

                if (!inv.ContainsItem(item))
                {
                    continue;
                }

                // Destination cell for each item in the slot table that is still in the inventory.
                positions[item] = SlotPosition(player, i);
                destinations.Add(item);
            }

            if (positions.Count == 0)
            {
                return;
            }

            var destinationCells = new HashSet<Vector2i>(positions.Values);
            // Items that do not move but sit on a destination cell would overlap a moved item;
            // they are collected for eviction.
            var blocked = new List<ItemDrop.ItemData>();
            foreach (var item in reserved)
            {
                if (item == null || destinations.Contains(item))
                {
                    continue;
                }

                if (destinationCells.Contains(item.m_gridPos))
                {
                    blocked.Add(item);
                }
            }

            // Cells vacated by moving items that are not themselves destinations; blocked items
            // take these in order.
            var evictionCells = new List<Vector2i>();
            foreach (var item in destinations)
            {
                var cell = item.m_gridPos;
                if (!destinationCells.Contains(cell) && !evictionCells.Contains(cell))
                {
                    evictionCells.Add(cell);
                }
            }

            // With fewer vacated cells than blocked items, nothing is moved at all.
            if (blocked.Count > evictionCells.Count)
            {
                return;
            }

            var needsMove = false;
            foreach (var pair in positions)
            {
                if (pair.Key.m_gridPos != pair.Value)
                {
                    needsMove = true;
                    break;
                }
            }

            // Nothing to do when every item already sits on its cell and nothing is blocked.
            if (!needsMove && blocked.Count == 0)
            {
                return;
            }

            // All writes happen in one batch, so a single inventory-changed event follows.
            using (var batch = new ValheimInventoryBatch(inv))
            {
                foreach (var pair in positions)
                {
                    pair.Key.m_gridPos = pair.Value;
                    batch.Changed = true;
                }

                for (var i = 0; i < blocked.Count; i++)
                {
                    blocked[i].m_gridPos = evictionCells[i];
                    batch.Changed = true;
                }
            }
        }

        /// <summary>
        /// Row-major scan of rows 0 to baseHeight − 1 for the first empty cell; Empty when all are
        /// full.
        /// </summary>
        private static Vector2i FindRegularFreeCell(Inventory inv, int width, int baseHeight)
        {
            for (var y = 0; y < baseHeight; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return Empty;
        }

        /// <summary>
        /// Decides whether an item may sit in a slot by the slot's range: 0–5 matching armor that
        /// is neither utility nor cape, 6–12 utility, 13–14 cape, 15–19 non-drink items with any of
        /// m_food, m_foodStamina or m_foodEitr above zero, 20–24 drinks, 25–27 ammo, 28–32 misc but
        /// not special, 33–38 special, 39 and above coin. An item without shared data fits nowhere.
        /// </summary>
        internal static bool ItemFitsMigratedSlot(ItemDrop.ItemData item, int slotIndex)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            if (slotIndex < EquipmentCount)
            {
                return !ItemUtility.IsUtility(item) && !ItemUtility.IsCape(item) && EquipmentSlotMatches(item, slotIndex);
            }

            if (slotIndex < 13)
            {
                return ItemUtility.IsUtility(item);
            }

            if (slotIndex < 15)
            {
                return ItemUtility.IsCape(item);
            }

            if (slotIndex < 20)
            {
                return !item.m_shared.m_isDrink && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
            }

            if (slotIndex < 25)
            {
                return item.m_shared.m_isDrink;
            }

            if (slotIndex < 28)
            {
                return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
            }

            if (slotIndex < 33)
            {
                return ItemUtility.IsMiscOrManual(item) && !ItemUtility.IsSpecial(item);
            }

            if (slotIndex < 39)
            {
                return ItemUtility.IsSpecial(item);
            }

            return ItemUtility.IsCoin(item);
        }

        private static bool IsTrophyType(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>
        /// Makes slotIndex the item's only panel marker: every panel marker is removed, then the
        /// one for the slot's panel is written with the index relative to that panel. Equipment
        /// slots also clear the released flag and write active and remembered markers; other slots
        /// remove the active equipment marker but keep the remembered one. Example: slot 22 →
        /// relative 16 → past utility 7, cape 2 and food 5 → mead index 2. Any index from 39 up
        /// writes coin 0.
        /// </summary>
        internal static void ApplySlotMarker(Player player, ItemDrop.ItemData item, int slotIndex)
        {
            if (player == null || item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            item.m_customData.Remove("com.brinolix.equipmentslots.utility.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.cape.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.food.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.mead.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.ammo.slot");
            item.m_customData.Remove("com.brinolix.equipmentslots.misc.slot");
            item.m_customData.Remove(SpecialSlotKey);
            item.m_customData.Remove(CoinSlotKey);
            if (slotIndex < EquipmentCount)
            {
                item.m_customData.Remove(ReleasedMarkerKey);
                SetOwnerAndEquipmentSlot(item, slotIndex);
                return;
            }

            item.m_customData.Remove(EquipmentSlotKey);
            var relative = slotIndex - EquipmentCount;
            if (relative < UtilityCount)
            {
                ItemUtility.SetUtilitySlot(item, relative);
                return;
            }

            if (relative < UtilityCount + CapeCount)
            {
                ItemUtility.SetCapeSlot(item, relative - UtilityCount);
                return;
            }

            if (relative < UtilityCount + CapeCount + FoodCount)
            {
                SetQuickMarker(item, "com.brinolix.equipmentslots.food.slot", relative - UtilityCount - CapeCount);
                return;
            }

            if (relative < UtilityCount + CapeCount + FoodCount + MeadCount)
            {
                SetQuickMarker(item, "com.brinolix.equipmentslots.mead.slot", relative - UtilityCount - CapeCount - FoodCount);
                return;
            }

            if (relative < UtilityCount + CapeCount + FoodCount + MeadCount + AmmoCount)
            {
                SetQuickMarker(item, "com.brinolix.equipmentslots.ammo.slot", relative - UtilityCount - CapeCount - FoodCount - MeadCount);
                return;
            }

            if (relative < UtilityCount + CapeCount + FoodCount + MeadCount + AmmoCount + MiscCount)
            {
                SetQuickMarker(item, "com.brinolix.equipmentslots.misc.slot", relative - UtilityCount - CapeCount - FoodCount - MeadCount - AmmoCount);
                return;
            }

            if (relative < UtilityCount + CapeCount + FoodCount + MeadCount + AmmoCount + MiscCount + SpecialCount)
            {
                SetQuickMarker(item, SpecialSlotKey, relative - UtilityCount - CapeCount - FoodCount - MeadCount - AmmoCount - MiscCount);
                return;
            }

            SetQuickMarker(item, CoinSlotKey, 0);
        }

        /// <summary>
        /// Stores value as a string under key, creating the dictionary when needed.
        /// </summary>
        private static void SetQuickMarker(ItemDrop.ItemData item, string key, int value)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            item.m_customData[key] = value.ToString();
        }

        /// <summary>
        /// True when the item's markers resolve to a slot index.
        /// </summary>
        internal static bool IsBackingItem(Player player, ItemDrop.ItemData item)
        {
            return player != null && item != null && GetMarkedSlotIndex(player, item) >= 0;
        }

        /// <summary>
        /// Raises the inventory's private m_height to base height + 5 when it is lower, never
        /// lowering it; a non-positive width or base height skips it.
        /// </summary>
        internal static void EnsureInventoryTopologyForLoad(Player player)
        {
            if (player == null)
            {
                return;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            var width = Width(player);
            var baseHeight = GetBaseHeightValue(player);
            if (width <= 0 || baseHeight <= 0)
            {
                return;
            }

            var fi = AccessTools.Field(typeof(Inventory), "m_height");
            if (fi == null)
            {
                return;
            }

            var requiredHeight = baseHeight + ReservedRows;
            if (InventoryFieldAccess.GetHeight(inv) < requiredHeight)
            {
                fi.SetValue(inv, requiredHeight);
            }
        }

        /// <summary>
        /// Raises the height unless the player is loading.
        /// </summary>
        internal static void PrepareInventoryForVanillaUpdate(Player player)
        {
            if (EquipmentSlotsPlayerLoadState.IsLoading)
            {
                return;
            }

            EnsureFullInventoryHeight(player);
        }

        /// <summary>
        /// Assigns a utility item to a utility slot, unequipped: its own stored slot when that slot
        /// is empty, otherwise the first empty one, after clearing any slot that already held this
        /// item. With no room its utility marker is cleared and false returned. On success the item
        /// moves to the slot's cell, 6 + index.
        /// </summary>
        internal static bool AdoptPickedUpUtility(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !ItemUtility.IsUtility(item))
            {
                return false;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return false;
            }

            var slots = SlotState.Get(player);
            for (var i = 0; i < slots.Utilities.Length; i++)
            {
                if (slots.Utilities[i].Item == item)
                {
                    slots.Utilities[i].Clear();
                }
            }

            var slot = ItemUtility.GetUtilitySlot(item);
            var destination = -1;
            if (slot >= 0 && slot < slots.Utilities.Length && slots.Utilities[slot].Empty)
            {
                destination = slot;
            }
            else
            {
                destination = slots.FindEmptyUtility();
            }

            if (destination < 0)
            {
                ItemUtility.ClearUtilitySlot(item);
                item.m_equipped = false;
                return false;
            }

            item.m_equipped = false;
            slots.Utilities[destination].Capture(item);
            slots.Utilities[destination].Equipped = false;
            ItemUtility.SetUtilitySlot(item, destination);
            item.m_gridPos = SlotPosition(player, 6 + destination);
            item.m_customData?.Remove(ReleasedMarkerKey);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            return true;
        }

        /// <summary>
        /// Like AdoptPickedUpUtility for capes, except that any stored cape slot is cleared first
        /// and the first empty cape slot is always used; clearing the active cape's slot leaves no
        /// cape active. Returns false when both cape slots are full.
        /// </summary>
        internal static bool AdoptPickedUpCape(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !ItemUtility.IsCape(item))
            {
                return false;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return false;
            }

            var slots = SlotState.Get(player);
            for (var i = 0; i < slots.Capes.Length; i++)
            {
                if (slots.Capes[i].Item == item)
                {
                    slots.Capes[i].Clear();
                    if (slots.ActiveCape == i)
                    {
                        slots.ActiveCape = -1;
                    }
                }
            }

            ItemUtility.ClearCapeSlot(item);
            var destination = slots.FindEmptyCape();
            if (destination < 0)
            {
                return false;
            }

            item.m_equipped = false;
            slots.Capes[destination].Capture(item);
            slots.Capes[destination].Equipped = false;
            ItemUtility.SetCapeSlot(item, destination);
            item.m_gridPos = SlotPosition(player, 13 + destination);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            return true;
        }

        /// <summary>
        /// Places armor in an equipment slot: the remembered slot when it matches and is free or
        /// already holds this item, otherwise the first matching slot that is free or holds it. The
        /// item ends unequipped either way; on success both markers are written, the released flag
        /// removed and the item moved to the slot's cell.
        /// </summary>
        internal static bool AdoptPickedUpEquipment(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            if (GetEquipmentKind(item) == EquipmentKind.None)
            {
                return false;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return false;
            }

            // Clear any existing equipment marker on this item.
            for (var i = 0; i < EquipmentCount; i++)
            {
                if (GetItemMarkedForSlotForMouse(player, i) == item)
                {
                    ClearEquipmentSlotMarker(item);
                    break;
                }
            }

            var dest = -1;
            var remembered = GetRememberedEquipmentSlot(item);
            if (remembered >= 0 && EquipmentSlotMatches(item, remembered) &&
                (GetItemMarkedForSlotForMouse(player, remembered) ?? item) == item)
            {
                dest = remembered;
            }

            if (dest < 0)
            {
                for (var i = 0; i < EquipmentCount; i++)
                {
                    if (!EquipmentSlotMatches(item, i))
                    {
                        continue;
                    }

                    if ((GetItemMarkedForSlotForMouse(player, i) ?? item) != item)
                    {
                        continue;
                    }

                    dest = i;
                    break;
                }
            }

            if (dest < 0)
            {
                // No free matching equipment slot.
                item.m_equipped = false;
                return false;
            }

            item.m_equipped = false;
            SetOwnerAndEquipmentSlot(item, dest);
            item.m_customData?.Remove(ReleasedMarkerKey);
            item.m_gridPos = SlotPosition(player, dest);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            return true;
        }

        /// <summary>
        /// Same reconciliation as RefreshForInventoryUpdate, without the element refresh and the
        /// loading check. A failed reflective read of the drag fields falls through to
        /// reconciliation.
        /// </summary>
        internal static void ReconcileBeforeVanillaRefresh(Player player)
        {
            // Skip while an item from another inventory is being dragged into an open container.
            if (player != null && InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen())
            {
                try
                {
                    var dragField = HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_dragItem");
                    var dragInvField = HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
                    var dragItem = dragField?.GetValue(InventoryGui.instance) as ItemDrop.ItemData;
                    var dragInv = dragInvField?.GetValue(InventoryGui.instance) as Inventory;
                    if (dragItem != null && dragInv != null && dragInv != PlayerInventoryAccess.Get(player))
                    {
                        return;
                    }
                }
                catch
                {
                }
            }

            EnsureFullInventoryHeight(player);
            ReleaseMarkersMovedBackToInventory(player);
            RestoreSlotStateAndMigrate(player);
            EnsureSlotPositions(player);
        }

        /// <summary>
        /// Full reconciliation before saving; EnsureSlotOwners runs again after placement, so
        /// equipment markers are normalised in the saved data.
        /// </summary>
        internal static void PrepareForSave(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureFullInventoryHeight(player);
            RestoreSlotStateAndMigrate(player);
            EnsureSlotPositions(player);
            EnsureSlotOwners(player);
        }

        /// <summary>
        /// After a save, raises the height again and re-places slot items without any marker
        /// migration.
        /// </summary>
        internal static void RestoreAfterSave(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureFullInventoryHeight(player);
            EnsureSlotPositions(player);
        }

        /// <summary>
        /// Writes the base height to the weak table and mirrors it into player data as a string.
        /// </summary>
        internal static void SetBaseHeight(Player player, int rows)
        {
            if (player == null)
            {
                return;
            }

            var state = BaseHeights.GetOrCreateValue(player);
            // The base height is always nine rows, regardless of the requested value.
            state.Height = 9;

            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            player.m_customData[BaseHeightKey] = state.Height.ToString();
        }

        /// <summary>
        /// Purchased vanilla row count: the player's "invrows" unique key when it parses to 4–6,
        /// else the stored copy in player data within the same range, else 4. An exception from
        /// either read also gives 4.
        /// </summary>
        internal static int ReadStoredVanillaRows(Player player)
        {
            if (player == null)
            {
                return 4;
            }

            try
            {
                if (player.TryGetUniqueKeyValue("invrows", out var unique) && int.TryParse(unique, out var uniqueRows) && uniqueRows >= 4 && uniqueRows <= VanillaPurchasedMaxRows)
                {
                    return uniqueRows;
                }

                if (player.m_customData != null && player.m_customData.TryGetValue(VanillaRowsKey, out var text) &&
                    int.TryParse(text, out var stored) && stored >= 4 && stored <= VanillaPurchasedMaxRows)
                {
                    return stored;
                }
            }
            catch
            {
            }

            return 4;
        }

        /// <summary>
        /// Stores rows clamped to 4–6 as a string in player data.
        /// </summary>
        private static void StoreVanillaRows(Player player, int rows)
        {
            if (player == null)
            {
                return;
            }

            rows = Mathf.Clamp(rows, 4, VanillaPurchasedMaxRows);
            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            player.m_customData[VanillaRowsKey] = rows.ToString();
        }

        /// <summary>
        /// Copies a valid invrows value (4–6) into player data; a missing, unparsable or
        /// out-of-range value leaves the stored copy unchanged.
        /// </summary>
        internal static void RefreshVanillaRowsFromSavedKey(Player player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                if (!player.TryGetUniqueKeyValue("invrows", out var text))
                {
                    return;
                }

                if (!int.TryParse(text, out var rows))
                {
                    return;
                }

                if (rows < 4 || rows > VanillaPurchasedMaxRows)
                {
                    return;
                }

                StoreVanillaRows(player, rows);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For the local player, copies a valid invrows value (4–6) into player data. A value above
        /// 6 is instead replaced by a valid stored copy, written back through the game's
        /// AddUniqueKeyValue found by reflection. Missing or unparsable keys, and values below 4,
        /// change nothing.
        /// </summary>
        internal static void SynchronizeVanillaRowsAfterSpawn(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                if (!player.TryGetUniqueKeyValue("invrows", out var text) ||
                    !int.TryParse(text, out var actual))
                {
                    return;
                }

                if (actual >= 4 && actual <= VanillaPurchasedMaxRows)
                {
                    StoreVanillaRows(player, actual);
                    return;
                }

                // A value above the supported maximum is replaced by the stored vanilla row count.
                if (actual > VanillaPurchasedMaxRows &&
                    player.m_customData != null &&
                    player.m_customData.TryGetValue(VanillaRowsKey, out var storedText) &&
                    int.TryParse(storedText, out var stored) &&
                    stored >= 4 && stored <= VanillaPurchasedMaxRows)
                {
                    StoreVanillaRows(player, stored);
                    // AddUniqueKeyValue is called by reflection; when it cannot be found the key
                    // is left as it is.
                    var method = AccessTools.Method(typeof(Player), "AddUniqueKeyValue", new Type[]
                    {
                        typeof(string),
                        typeof(string)
                    });
                    method?.Invoke(player, new object[]
                    {
                        "invrows",
                        stored.ToString()
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// With the one-shot restore option on, writes invrows = 6 through reflection and stores 6
        /// in player data; false when the option is off, the method is missing or the call throws.
        /// </summary>
        internal static bool PrepareVanillaRowsRecoveryBeforeSpawn(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            if (CyviLioPlugin.RestoreVanillaRowsOnce == null ||
                !CyviLioPlugin.RestoreVanillaRowsOnce.Value)
            {
                return false;
            }

            try
            {
                var method = AccessTools.Method(typeof(Player), "AddUniqueKeyValue", new Type[]
                {
                    typeof(string),
                    typeof(string)
                });
                if (method == null)
                {
                    return false;
                }

                method.Invoke(player, new object[] { "invrows", "6" });
                StoreVanillaRows(player, VanillaPurchasedMaxRows);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With the one-shot restore option on, stores 6 once invrows reads 6 or more, and returns
        /// whether it did.
        /// </summary>
        internal static bool RestoreVanillaRowsOnceIfRequested(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            if (CyviLioPlugin.RestoreVanillaRowsOnce == null ||
                !CyviLioPlugin.RestoreVanillaRowsOnce.Value)
            {
                return false;
            }

            try
            {
                if (!player.TryGetUniqueKeyValue("invrows", out var text) ||
                    !int.TryParse(text, out var actual) ||
                    actual < VanillaPurchasedMaxRows)
                {
                    return false;
                }

                StoreVanillaRows(player, VanillaPurchasedMaxRows);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Completes the one-shot restore after a save: when invrows is at least 6 it stores 6,
        /// turns the option off and saves the config, so the restore does not repeat.
        /// </summary>
        internal static void ConfirmVanillaRowsRecoveryAfterSave(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (CyviLioPlugin.RestoreVanillaRowsOnce == null ||
                !CyviLioPlugin.RestoreVanillaRowsOnce.Value)
            {
                return;
            }

            try
            {
                if (!player.TryGetUniqueKeyValue("invrows", out var text) ||
                    !int.TryParse(text, out var actual) ||
                    actual < VanillaPurchasedMaxRows)
                {
                    return;
                }

                StoreVanillaRows(player, VanillaPurchasedMaxRows);
                CyviLioPlugin.RestoreVanillaRowsOnce.Value = false;
                CyviLioPlugin.Instance.Config.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records a row count for the local player outside loading, only when it is 4–6 and not
        /// below a valid current invrows value. Example: key 6 and rows 5 → ignored; key 5 and rows
        /// 6 → stored.
        /// </summary>
        internal static void CaptureVanillaRows(Player player, int rows)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // Do not store heights during world load transitions.
            if (EquipmentSlotsPlayerLoadState.IsLoading)
            {
                return;
            }

            if (rows < 4 || rows > VanillaPurchasedMaxRows)
            {
                return;
            }

            // Do not store a value below the current invrows key.
            if (player.TryGetUniqueKeyValue("invrows", out var currentText) &&
                int.TryParse(currentText, out var current) &&
                current >= 4 && current <= VanillaPurchasedMaxRows &&
                rows < current)
            {
                return;
            }

            StoreVanillaRows(player, rows);
        }

        /// <summary>
        /// Sets the stored base height to 9 and mirrors it into player data; when it is already 9
        /// nothing is written, so player data is set once per Player object.
        /// </summary>
        private static void EnsureBaseHeight(Player player)
        {
            if (player == null)
            {
                return;
            }

            var state = BaseHeights.GetOrCreateValue(player);
            if (state.Height == 9)
            {
                return;
            }

            state.Height = 9;
            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            player.m_customData[BaseHeightKey] = state.Height.ToString();
        }

        /// <summary>
        /// Base height after EnsureBaseHeight, so 9 for any non-null player.
        /// </summary>
        private static int GetBaseHeightValue(Player player)
        {
            EnsureBaseHeight(player);
            return BaseHeights.GetOrCreateValue(player).Height;
        }

        /// <summary>
        /// Raises the inventory's private m_height by reflection to base height + ReservedRows (9 +
        /// 5 = 14) when lower, so the reserved rows exist as real cells; a taller inventory is left
        /// alone.
        /// </summary>
        private static void EnsureFullInventoryHeight(Player player)
        {
            if (player == null)
            {
                return;
            }

            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return;
            }

            EnsureBaseHeight(player);
            var fi = AccessTools.Field(typeof(Inventory), "m_height");
            if (fi == null)
            {
                return;
            }

            var desired = GetBaseHeightValue(player) + ReservedRows;
            if (InventoryFieldAccess.GetHeight(inv) < desired)
            {
                fi.SetValue(inv, desired);
            }
        }

        /// <summary>
        /// Out-parameter form of the base height for patch code.
        /// </summary>
        internal static void GetBaseHeight(Player player, out int height)
        {
            height = GetBaseHeightValue(player);
        }

        internal static int GetBaseHeightValueForPatch(Player player)
        {
            return GetBaseHeightValue(player);
        }

        /// <summary>
        /// Inventory width read by reflection, falling back to 8 when the inventory or field is
        /// missing or the value is not a positive int.
        /// </summary>
        internal static int GetInventoryWidthForPatch(Player player)
        {
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null)
            {
                return 8;
            }

            var fi = AccessTools.Field(typeof(Inventory), "m_width");
            if (fi == null)
            {
                return 8;
            }

            var raw = fi.GetValue(inv);
            if (raw is int value && value > 0)
            {
                return value;
            }

            return 8;
        }

        internal static void PrepareForSaveForPatch(Player player)
        {
            PrepareForSave(player);
        }

        /// <summary>
        /// Centre of rt converted to overlay screen space by the gamepad overlay; zero for null or
        /// on any exception.
        /// </summary>
        private static Vector2 GamepadScreenPoint(RectTransform rt)
        {
            if (rt == null)
                return Vector2.zero;
            try
            {
                var center = rt.rect.center;
                return LanmelinOverlayGamepad.InventoryWorldToOverlayScreen(rt.TransformPoint(center));
            }
            catch
            {
                return Vector2.zero;
            }
        }

        /// <summary>
        /// Screen centre of a slot's tile, computed from the panel and tile layout rather than from
        /// a grid element; false for an invalid slot, a slot without a panel, or an exception.
        /// </summary>
        private static bool TryGetCustomSlotScreenCenter(Player player, int slotIndex, out Vector2 screenCenter)
        {
            screenCenter = Vector2.zero;
            if (player == null || slotIndex < 0 || slotIndex >= ReservedCells)
            {
                return false;
            }

            try
            {
                var panel = FindPanelForSlot(slotIndex);
                if (panel == null || panel.Rect == null)
                {
                    return false;
                }

                var local = slotIndex - panel.SlotStart;
                if (local < 0 || local >= panel.Count)
                {
                    return false;
                }

                var localCenter = GetPanelSlotLocalCenter(panel, local);
                var world = panel.Rect.TransformPoint(localCenter);
                screenCenter = LanmelinOverlayGamepad.InventoryWorldToOverlayScreen(world);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Steps within the current panel's grid when the step stays inside it; right from the last
        /// column, or down past the last filled row, does not. Otherwise it scores the tile centres
        /// of every slot in other panels: a candidate must lie at least 8 units ahead, and score =
        /// forward + 1.35 × sideways offset + 0.00015 × squared distance, lowest winning.
        /// </summary>
        private static bool TryFindAdjacentCustomSlot(Player player, int currentSlot, Vector2 direction, out int targetSlot)
        {
            targetSlot = -1;
            if (player == null || currentSlot < 0 || currentSlot >= ReservedCells)
            {
                return false;
            }

            var panel = FindPanelForSlot(currentSlot);
            if (panel == null || panel.Count <= 0 || panel.Columns <= 0)
            {
                return false;
            }

            var local = currentSlot - panel.SlotStart;
            if (local < 0 || local >= panel.Count)
            {
                return false;
            }

            var column = local % panel.Columns;
            var row = local / panel.Columns;
            var panelCandidate = -1;
            if (direction == Vector2.left && column > 0)
            {
                panelCandidate = currentSlot - 1;
            }
            else if (direction == Vector2.right && column + 1 < panel.Columns && local + 1 < panel.Count)
            {
                panelCandidate = currentSlot + 1;
            }
            else if (direction == Vector2.up && row > 0)
            {
                panelCandidate = currentSlot - panel.Columns;
            }
            else if (direction == Vector2.down && local + panel.Columns < panel.Count)
            {
                panelCandidate = currentSlot + panel.Columns;
            }

            if (panelCandidate >= 0 && panelCandidate < ReservedCells)
            {
                targetSlot = panelCandidate;
                return true;
            }

            if (!TryGetCustomSlotScreenCenter(player, currentSlot, out var origin))
            {
                return false;
            }

            var best = float.MaxValue;
            var bestIndex = -1;
            for (var i = 0; i < ReservedCells; i++)
            {
                if (i == currentSlot)
                {
                    continue;
                }

                var candidatePanel = FindPanelForSlot(i);
                if (candidatePanel == null || candidatePanel == panel ||
                    !TryGetCustomSlotScreenCenter(player, i, out var center))
                {
                    continue;
                }

                var vector = center - origin;
                var forward = Vector2.Dot(vector, direction);
                if (forward < 8f)
                {
                    continue;
                }

                // Sideways offset is the size of the 2D cross product with the unit direction.
                // Example: vector (100, 20) going right → forward 100, lateral 20, score 100 + 27
                // + 1.56 = 128.56.
                var lateral = Mathf.Abs(vector.x * direction.y - vector.y * direction.x);
                var score = forward + lateral * 1.35f + vector.sqrMagnitude * 0.00015f;
                if (score < best)
                {
                    best = score;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            targetSlot = bestIndex;
            return true;
        }

        /// <summary>
        /// Finds the best regular grid element in a direction, starting from a custom slot's tile
        /// or, when currentSlot is negative, from the selected cell. Reserved elements and inactive
        /// elements are skipped, and the same scoring as TryFindAdjacentCustomSlot is used.
        /// </summary>
        private static bool TryFindNativeInventoryNeighbor(Player player, int currentSlot, Vector2 direction, out int encoded)
        {
            encoded = -1;
            if (player == null || CurrentGrid == null)
            {
                return false;
            }

            var elements = GetElements(CurrentGrid);
            if (elements == null)
            {
                return false;
            }

            var width = Mathf.Max(1, Width(player));
            var height = Mathf.Max(1, InventoryFieldAccess.GetHeight(PlayerInventoryAccess.Get(player)));
            Vector2 origin;
            if (currentSlot >= 0)
            {
                if (!TryGetCustomSlotScreenCenter(player, currentSlot, out origin))
                {
                    return false;
                }
            }
            else
            {
                var selected = InventoryFieldAccess.GetSelected(CurrentGrid);
                var index = selected.x + selected.y * width;
                if (index < 0 || index >= elements.Count)
                {
                    return false;
                }

                var current = elements[index] as Component;
                var currentRect = current != null ? current.GetComponent<RectTransform>() : null;
                if (currentRect == null)
                {
                    return false;
                }
                origin = GamepadScreenPoint(currentRect);
            }

            var customStart = GetBaseHeightValue(player) * width;
            var best = float.MaxValue;
            var bestIndex = -1;
            for (var i = 0; i < elements.Count && i < width * height; i++)
            {
                if (i >= customStart && i < customStart + ReservedCells)
                {
                    continue;
                }

                var candidate = elements[i] as Component;
                if (candidate == null || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var candidateRect = candidate.GetComponent<RectTransform>();
                if (candidateRect == null)
                {
                    continue;
                }

                var vector = GamepadScreenPoint(candidateRect) - origin;
                var forward = Vector2.Dot(vector, direction);
                if (forward < 8f)
                {
                    continue;
                }

                var lateral = Mathf.Abs(vector.x * direction.y - vector.y * direction.x);
                var score = forward + lateral * 1.35f + vector.sqrMagnitude * 0.00015f;
                if (score < best)
                {
                    best = score;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            // Regular elements are encoded as −100000 − index so they cannot be confused with slot
            // indices. Example: element 17 → −100017; TryGetNavigationScreenCenter decodes it.
            encoded = -100000 - bestIndex;
            return true;
        }

        /// <summary>
        /// Slots 0–12, the equipment and utility ranges.
        /// </summary>
        private static bool IsEquipmentOrUtilitySlot(int slot)
        {
            return slot >= 0 && slot < 13;
        }

        /// <summary>
        /// Direction search from an equipment or utility slot, or from the selected regular cell
        /// when slot is negative. The origin is the element at that cell and candidates are every
        /// other active element, scored with the usual formula but in world space. A winner in the
        /// reserved range comes back as a slot index, any other as −100000 − index. Only the first
        /// set flag counts, and no flag gives -1.
        /// </summary>
        private static int FindPublicEquipmentUtilityNeighbor(Player player, int slot, bool left, bool right, bool up, bool down)
        {
            if (player == null || CurrentGrid == null)
            {
                return -1;
            }
            Vector2 direction = Vector2.zero;
            if (left)
            {
                direction = Vector2.left;
            }
            else if (right)
            {
                direction = Vector2.right;
            }
            else if (up)
            {
                direction = Vector2.up;
            }
            else if (down)
            {
                direction = Vector2.down;
            }
            else
            {
                return -1;
            }

            var elements = GetElements(CurrentGrid);
            if (elements == null)
            {
                return -1;
            }

            var width = Mathf.Max(1, Width(player));
            var height = Mathf.Max(1, InventoryFieldAccess.GetHeight(PlayerInventoryAccess.Get(player)));
            var selected = slot >= 0 ? PositionFromSlotIndex(player, slot) : InventoryFieldAccess.GetSelected(CurrentGrid);
            var index = selected.x + selected.y * width;
            if (index < 0 || index >= elements.Count)
            {
                return -1;
            }

            var current = elements[index] as Component;
            var currentRect = current != null ? current.GetComponent<RectTransform>() : null;
            if (currentRect == null)
            {
                return -1;
            }

            // World-space centres here, unlike the overlay screen points used by the other
            // searches.
            var originWorld = currentRect.TransformPoint(currentRect.rect.center);
            var origin = new Vector2(originWorld.x, originWorld.y);
            var best = float.MaxValue;
            var bestIndex = -1;

            Vector2i encoded;
            int mapped;
            for (var i = 0; i < elements.Count && i < width * height; i++)
            {
                if (i == index)
                {
                    continue;
                }

                var candidate = elements[i] as Component;
                if (candidate == null || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var candidateRect = candidate.GetComponent<RectTransform>();
                if (candidateRect == null)
                {
                    continue;
                }

                var candidateWorld = candidateRect.TransformPoint(candidateRect.rect.center);
                var vector = new Vector2(candidateWorld.x, candidateWorld.y) - origin;
                var forward = Vector2.Dot(vector, direction);
                if (forward < 8f)
                {
                    continue;
                }

                var lateral = Mathf.Abs(vector.x * direction.y - vector.y * direction.x);
                var score = forward + lateral * 1.35f + vector.sqrMagnitude * 0.00015f;
                if (score < best)
                {
                    best = score;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return -1;
            }

            encoded = new Vector2i(bestIndex % width, bestIndex / width);
            mapped = SlotIndexFromPosition(player, encoded);
            if (mapped >= 0)
            {
                return mapped;
            }

            return -100000 - bestIndex;
        }

        /// <summary>
        /// Entry point for gamepad navigation. Equipment, utility and regular-cell origins go to
        /// FindPublicEquipmentUtilityNeighbor; other custom slots try their own panel and the other
        /// panels first, then the regular grid, and give -1 when neither finds anything. Slots from
        /// 40 up fall through to a scan of all elements, where reserved elements are scored at
        /// their panel tile centres. The result is a slot index or an encoded regular element.
        /// </summary>
        internal static int FindGamepadNeighbor(Player player, int slot, bool left, bool right, bool up, bool down)
        {
            if (player == null || CurrentGrid == null)
            {
                return -1;
            }

            if (IsEquipmentOrUtilitySlot(slot) || slot < 0)
            {
                return FindPublicEquipmentUtilityNeighbor(player, slot, left, right, up, down);
            }

            Vector2 direction = Vector2.zero;
            if (left)
            {
                direction = Vector2.left;
            }
            else if (right)
            {
                direction = Vector2.right;
            }
            else if (up)
            {
                direction = Vector2.down;
            }
            else if (down)
            {
                direction = Vector2.up;
            }
            else
            {
                return -1;
            }

            if (slot >= 0 && slot < ReservedCells)
            {
                if (TryFindAdjacentCustomSlot(player, slot, direction, out var adjacent))
                {
                    return adjacent;
                }

                if (TryFindNativeInventoryNeighbor(player, slot, direction, out var nativeFromCustom))
                {
                    return nativeFromCustom;
                }
                return -1;
            }

            var elements = GetElements(CurrentGrid);
            if (elements == null)
            {
                return -1;
            }

            var width = Mathf.Max(1, Width(player));
            var height = Mathf.Max(1, InventoryFieldAccess.GetHeight(PlayerInventoryAccess.Get(player)));
            var selected = InventoryFieldAccess.GetSelected(CurrentGrid);
            var index = selected.x + selected.y * width;
            if (index < 0 || index >= elements.Count)
            {
                return -1;
            }

            var current = elements[index] as Component;
            var currentRect = current != null ? current.GetComponent<RectTransform>() : null;
            if (currentRect == null)
            {
                return -1;
            }

            var origin = GamepadScreenPoint(currentRect);
            var best = float.MaxValue;
            var bestIndex = -1;
            var baseHeight = GetBaseHeightValue(player);
            var customStart = baseHeight * width;

            for (var i = 0; i < elements.Count && i < width * height; i++)
            {
                if (i == index)
                {
                    continue;
                }

                // Reserved elements are scored at their panel tile centre rather than at the
                // element's own position.
                if (i >= customStart && i < customStart + ReservedCells)
                {
                    var customLocal = i - customStart;
                    if (customLocal >= 0 && customLocal < ReservedCells && TryGetCustomSlotScreenCenter(player, customLocal, out var customCenter))
                    {
                        var vectorCustom = customCenter - origin;
                        var forwardCustom = Vector2.Dot(vectorCustom, direction);
                        if (forwardCustom < 8f)
                        {
                            continue;
                        }

                        var lateralCustom = Mathf.Abs(vectorCustom.x * direction.y - vectorCustom.y * direction.x);
                        var scoreCustom = forwardCustom + lateralCustom * 1.35f + vectorCustom.sqrMagnitude * 0.00015f;
                        if (scoreCustom < best)
                        {
                            best = scoreCustom;
                            bestIndex = i;
                        }
                    }
                    continue;
                }

                var candidate = elements[i] as Component;
                if (candidate == null || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var candidateRect = candidate.GetComponent<RectTransform>();
                if (candidateRect == null)
                {
                    continue;
                }

                var candidateCenter = GamepadScreenPoint(candidateRect);
                var vector = candidateCenter - origin;
                var forward = Vector2.Dot(vector, direction);
                if (forward < 8f)
                {
                    continue;
                }

                var lateral = Mathf.Abs(vector.x * direction.y - vector.y * direction.x);
                var score = forward + lateral * 1.35f + vector.sqrMagnitude * 0.00015f;
                if (score < best)
                {
                    best = score;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return -1;
            }

            // A winner in the reserved rows is returned as a slot index, any other element
            // encoded.
            var encoded = new Vector2i(bestIndex % width, bestIndex / width);
            var mapped = SlotIndexFromPosition(player, encoded);
            if (mapped >= 0)
            {
                return mapped;
            }

            return -100000 - bestIndex;
        }

        /// <summary>
        /// Decodes a navigation result: non-negative values are slot indices mapped to their cell,
        /// values at or below −100000 are regular element indices, and anything in between is
        /// invalid. The centre returned is that of the active element at the cell.
        /// </summary>
        internal static bool TryGetNavigationScreenCenter(Player player, int encoded, out Vector2 screenCenter)
        {
            screenCenter = Vector2.zero;
            if (player == null || CurrentGrid == null)
            {
                return false;
            }

            var elements = GetElements(CurrentGrid);
            if (elements == null)
            {
                return false;
            }

            var width = Mathf.Max(1, Width(player));
            var height = Mathf.Max(1, InventoryFieldAccess.GetHeight(PlayerInventoryAccess.Get(player)));
            Vector2i position;
            if (encoded >= 0)
            {
                position = PositionFromSlotIndex(player, encoded);
            }
            else if (encoded <= -100000)
            {
                var rawIndex = -100000 - encoded;
                if (rawIndex < 0 || rawIndex >= elements.Count)
                {
                    return false;
                }

                position = new Vector2i(rawIndex % width, rawIndex / width);
            }
            else
            {
                return false;
            }

            var index = position.x + position.y * width;
            if (index < 0 || index >= elements.Count)
            {
                return false;
            }

            var selected = elements[index] as Component;
            var selectedRect = selected != null ? selected.GetComponent<RectTransform>() : null;
            if (selectedRect == null || !selected.gameObject.activeInHierarchy)
            {
                return false;
            }

            screenCenter = GamepadScreenPoint(selectedRect);
            return true;
        }

        /// <summary>
        /// Scores every active element, reserved ones included, from an arbitrary screen origin
        /// with the usual formula and returns the best cell and its score; false when no element
        /// lies ahead.
        /// </summary>
        internal static bool TryFindGamepadTargetFromScreen(Vector2 origin, Vector2 direction, Player player, out Vector2i target, out float score)
        {
            target = default(Vector2i);
            score = float.MaxValue;

            if (player == null || CurrentGrid == null)
            {
                return false;
            }

            var elements = GetElements(CurrentGrid);
            if (elements == null)
            {
                return false;
            }

            var width = Mathf.Max(1, Width(player));
            var height = Mathf.Max(1, InventoryFieldAccess.GetHeight(PlayerInventoryAccess.Get(player)));
            var bestIndex = -1;

            for (var i = 0; i < elements.Count && i < width * height; i++)
            {
                var element = elements[i] as Component;
                if (element == null || !element.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var rt = element.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }

                var center = GamepadScreenPoint(rt);
                var vector = center - origin;
                var forward = Vector2.Dot(vector, direction);
                if (forward < 8f)
                {
                    continue;
                }

                var lateral = Mathf.Abs(vector.x * direction.y - vector.y * direction.x);
                var value = forward + lateral * 1.35f + vector.sqrMagnitude * 0.00015f;
                if (value < score)
                {
                    score = value;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            target = new Vector2i(bestIndex % width, bestIndex / width);
            return true;
        }

        /// <summary>
        /// Tears everything down only when the destroyed GUI is the one the panels were built for.
        /// </summary>
        internal static void OnInventoryGuiDestroy(InventoryGui gui)
        {
            if (CurrentGui == gui)
            {
                DestroyAll();
            }
        }

        /// <summary>
        /// Activates each panel and its title overlay.
        /// </summary>
        private static void ShowPanels()
        {
            foreach (var panel in Panels)
            {
                if (panel?.Root != null)
                {
                    panel.Root.SetActive(true);
                }

                if (panel?.TitleOverlay != null)
                {
                    panel.TitleOverlay.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Deactivates panels without destroying them, so reopening the inventory only needs
        /// ShowPanels.
        /// </summary>
        private static void HidePanels()
        {
            foreach (var panel in Panels)
            {
                if (panel?.Root != null)
                {
                    panel.Root.SetActive(false);
                }

                if (panel?.TitleOverlay != null)
                {
                    panel.TitleOverlay.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Destroys every panel and the layout root and resets all UI fields, so the next Update or
        /// BuildForPatch rebuilds. The per-player base-height and save-position tables are not
        /// cleared.
        /// </summary>
        private static void DestroyAll()
        {
            foreach (var panel in Panels)
            {
                if (panel?.Root != null)
                {
                    UnityEngine.Object.Destroy(panel.Root);
                }

                if (panel?.TitleOverlay != null)
                {
                    UnityEngine.Object.Destroy(panel.TitleOverlay);
                }
            }

            if (LayoutRoot != null)
            {
                UnityEngine.Object.Destroy(LayoutRoot.gameObject);
            }

            LayoutRoot = null;
            Panels.Clear();
            NativeElementBaseScales.Clear();
            Built = false;
            LastAppliedLayout = null;
            CurrentGui = null;
            CurrentGrid = null;
        }
    }
}
