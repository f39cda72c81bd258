/*
 * Positions the container panel, read from InventoryGui's private m_container, at an X/Y kept in
 * plugin config in the inventory root's local space, and lets the user drag it by a header band.
 * Update, LateUpdate and OnGUI are per-frame entry points sharing static state: Update notices the
 * panel opening and starts a short wait, LateUpdate applies the stored position once it ends, and
 * OnGUI edits X/Y while dragging. The patch-facing methods run after vanilla redraws the
 * container, including a pending reset that adopts vanilla's placement as the stored position.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    internal static class LanmelinEquipmentContainerUI
    {
        /// <summary>
        /// Null if the field is not found, in which case GetContainer returns null and every entry
        /// point does nothing.
        /// </summary>
        private static readonly FieldInfo ContainerField = AccessTools.Field(typeof(InventoryGui), "m_container");

        /// <summary>
        /// Slot height, read only by GetBrinolixExtraRowsOffset.
        /// </summary>
        private static readonly FieldInfo InvGridHeightField =
            AccessTools.Field(typeof(InventoryGui), "m_invGridHeight");

        /// <summary>
        /// True from a header MouseDown until MouseUp, or until the inventory or container is
        /// hidden.
        /// </summary>
        private static bool Dragging;
        /// <summary>
        /// Tracks the hidden-to-shown transition so the open wait starts once per opening.
        /// </summary>
        private static bool WasVisible;
        /// <summary>
        /// Unscaled time after which LateUpdate starts applying the stored position; -1 means no
        /// wait is pending.
        /// </summary>
        private static float PositionApplyAt = -1f;
        /// <summary>
        /// Container position in root-local space, recorded by LateUpdate and cleared when the
        /// container hides, so ReapplyDetachedWorldPosition only acts on an anchor from the current
        /// showing.
        /// </summary>
        private static bool DetachedAnchorValid;
        private static Vector3 DetachedAnchorLocal;
        /// <summary>
        /// The container's first seen local scale, captured once and used as the base for every
        /// later scale change.
        /// </summary>
        private static bool BaseScaleCaptured;
        private static Vector3 BaseLocalScale = Vector3.one;
        internal static bool IsDragging => Dragging;

        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            // Runs before anything reads ContainerX/Y so old stored values are converted to root
            // space first.
            MigrateContainerToRootSpace(gui, container);

            // Scale is applied every frame, even when hidden; ApplyDetachedScale itself returns on
            // a null container.
            ApplyDetachedScale(gui, container);

            // Hiding resets the open state, so the next opening waits again and a stale anchor is
            // not reapplied.
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                WasVisible = false;
                PositionApplyAt = -1f;
                DetachedAnchorValid = false;
                return;
            }

            // Moves the container last among its siblings so it draws above them.
            container.SetAsLastSibling();

            if (!WasVisible)
            {
                WasVisible = true;
                // Example: opening at unscaled time 10.0 sets 10.35; LateUpdate leaves vanilla's
                // placement alone until then.
                PositionApplyAt = Time.unscaledTime + 0.35f;
                if (!CyviLioPlugin.ContainerResetRequested)
                {
                    // Records the native spot only when nothing is stored yet; while a reset is
                    // pending the patch records it instead.
                    EnsureInitialPosition(gui, container);
                }
            }

            container.SetAsLastSibling();
        }

        internal static void LateUpdate()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                return;
            }

            if (CyviLioPlugin.ContainerResetRequested)
            {
                return;
            }

            if (Dragging)
            {
                return;
            }

            // Example: with 10.35 pending, a frame at 10.2 does nothing and one at 10.4 clears the
            // wait and applies the position.
            if (PositionApplyAt >= 0f && Time.unscaledTime >= PositionApplyAt)
            {
                PositionApplyAt = -1f;
            }

            if (PositionApplyAt < 0f)
            {
                // After the wait, the stored position is reapplied every frame and the resulting
                // spot recorded as the anchor.
                ApplySavedPosition(gui, container);
                CaptureDetachedWorldAnchor(gui, container);
            }
        }

        internal static void OnGUI()
        {
            InventoryGui gui = InventoryGui.instance;
            // Leaving the inventory mid-drag ends the drag and releases the shared capture, so the
            // next MouseDown starts fresh.
            if (gui == null || gui.m_inventoryRoot == null || !InventoryGui.IsVisible())
            {
                Dragging = false;
                LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.Container);
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                if (Dragging)
                {
                    Dragging = false;
                    LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.Container);
                    // Also drops IMGUI hot control, which was only claimed when a drag began.
                    GUIUtility.hotControl = 0;
                }

                return;
            }

            if (CyviLioPlugin.ContainerMouseMove == null || !CyviLioPlugin.ContainerMouseMove.Value)
            {
                return;
            }

            Event e = Event.current;
            if (e == null)
            {
                return;
            }

            // Another panel owns the shared drag capture, so this one ignores the mouse.
            if (LanmelinOverlayPanelDragCapture.IsOther(LanmelinOverlayDragOwner.Container))
            {
                return;
            }

            if (Dragging)
            {
                if (e.type == EventType.MouseDrag && e.button == 0)
                {
                    RectTransform invRootDrag = gui.m_inventoryRoot as RectTransform;
                    // e.delta is in screen pixels with y pointing down; y is flipped and the
                    // vector converted into root-local units so X/Y stay in the root's space.
                    // Example: root lossy scale 2, mouse moved 10 px right and 4 px down gives
                    // (10,-4) and then (5,-2).
                    Vector3 deltaRoot = invRootDrag != null
                        ? invRootDrag.InverseTransformVector(new Vector3(e.delta.x, -e.delta.y, 0f))
                        : new Vector3(e.delta.x, -e.delta.y, 0f);
                    // Flag is raised only around the config writes and lowered in finally even if
                    // a write throws.
                    CyviLioPlugin.WritingContainerPosition = true;
                    try
                    {
                        CyviLioPlugin.ContainerX.Value += deltaRoot.x;
                        CyviLioPlugin.ContainerY.Value += deltaRoot.y;
                    }
                    finally
                    {
                        CyviLioPlugin.WritingContainerPosition = false;
                    }
                    // The panel follows the mouse at once, and clearing the wait keeps LateUpdate
                    // from deferring this drag.
                    ApplySavedPosition(gui, container);
                    PositionApplyAt = -1f;
                    e.Use();
                    return;
                }

                if (e.type == EventType.MouseUp && e.button == 0)
                {
                    Dragging = false;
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

            Vector2 mousePos = e.mousePosition;
            // Cantos mundo (pixels): header no topo; escala UI x escala Canvas.
            Vector3[] worldCorners = new Vector3[4];
            container.GetWorldCorners(worldCorners);
            float minX = worldCorners[0].x;
            float maxX = worldCorners[2].x;
            // IMGUI mouse positions have their origin at the top-left while the corners are
            // treated as screen pixels with origin at the bottom-left; corner 1 is the top-left
            // one, so its y is flipped.
            float top = (Screen.height - worldCorners[1].y);
            float lossyY = Mathf.Max(0.01f, container.lossyScale.y);
            // The 34-unit header is scaled by the panel's world y scale and capped at the panel's
            // height; e.g. lossy 0.5 gives a 17 px band.
            float headerPx = Mathf.Min(DragHeaderHeight * lossyY, Mathf.Max(0f, worldCorners[1].y - worldCorners[0].y));
            Rect headerRect = new Rect(minX, top, maxX - minX, headerPx);
            if (!headerRect.Contains(mousePos))
            {
                return;
            }

            // Escreve XY inicial so se ainda nao ha cache.
            EnsureInitialPosition(gui, container);
            // If another owner already holds the capture, the drag is not started and the event is
            // left unused.
            if (!LanmelinOverlayPanelDragCapture.TryBegin(LanmelinOverlayDragOwner.Container))
            {
                return;
            }

            Dragging = true;
            // Claiming hot control routes later mouse events here until MouseUp resets it to zero.
            GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
            e.Use();
        }

        private const float DragHeaderHeight = 34f;
        private const float OpenAnimationWait = 0.35f;

        /// <summary>
        /// Called after vanilla UpdateContainer; on the opening call it starts the wait, but if
        /// Update already saw the opening the wait is not restarted.
        /// </summary>
        internal static void ApplyAfterUpdateContainer(InventoryGui gui)
        {
            if (gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                return;
            }

            container.SetAsLastSibling();

            if (CyviLioPlugin.ContainerResetRequested)
            {
                ResetToNativePositionAfterUpdate(gui);
                return;
            }

            EnsureInitialPosition(gui, container);

            // Mesmo frame da abertura: aplica XY so depois da espera.
            if (!WasVisible)
            {
                WasVisible = true;
                PositionApplyAt = Time.unscaledTime + OpenAnimationWait;
            }
        }

        /// <summary>
        /// Unlike LateUpdate, applies the stored position immediately with no open wait, or records
        /// the current spot if nothing is stored.
        /// </summary>
        internal static void ApplySavedPositionAfterVanillaUpdate(InventoryGui gui)
        {
            if (gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                return;
            }

            if (CyviLioPlugin.ContainerResetRequested)
            {
                return;
            }

            if (!CyviLioPlugin.ContainerPositionInitialized.Value)
            {
                EnsureInitialPosition(gui, container);
            }
            else
            {
                ApplySavedPosition(gui, container);
            }
        }

        private static void CaptureDetachedWorldAnchor(InventoryGui gui, RectTransform container)
        {
            // Skipped while dragging; any exception leaves the previous anchor in place.
            if (gui == null || container == null || gui.m_inventoryRoot == null || Dragging)
            {
                return;
            }

            try
            {
                RectTransform invRoot = gui.m_inventoryRoot as RectTransform;
                if (invRoot == null)
                {
                    return;
                }

                DetachedAnchorLocal = invRoot.InverseTransformPoint(container.position);
                DetachedAnchorValid = true;
            }
            catch
            {
            }
        }

        internal static void ReapplyDetachedWorldPosition(InventoryGui gui)
        {
            if (gui == null || gui.m_inventoryRoot == null || Dragging || !DetachedAnchorValid)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                return;
            }

            try
            {
                RectTransform invRoot = gui.m_inventoryRoot as RectTransform;
                if (invRoot == null)
                {
                    return;
                }

                // Converts the anchor back through the root's current transform, so the panel
                // keeps its place relative to the root when the root moves or rescales.
                Vector3 worldPos = invRoot.TransformPoint(DetachedAnchorLocal);
                container.position = worldPos;
            }
            catch
            {
            }
        }

        private static void ApplyDetachedScale(InventoryGui gui, RectTransform container)
        {
            if (gui == null || container == null)
            {
                return;
            }

            try
            {
                if (!BaseScaleCaptured)
                {
                    BaseLocalScale = container.localScale;
                    // A near-zero captured scale would make the panel invisible forever, so it
                    // falls back to one.
                    if (BaseLocalScale.sqrMagnitude < 0.000001f)
                    {
                        BaseLocalScale = Vector3.one;
                    }

                    BaseScaleCaptured = true;
                }

                // Config scale is clamped to 0.4–1.5; with no config entry the base scale is used
                // unchanged.
                float uiScale = CyviLioPlugin.ContainerScale != null
                    ? Mathf.Clamp(CyviLioPlugin.ContainerScale.Value, 0.4f, 1.5f)
                    : 1f;

                // Dividing by the parent's world scale cancels it, so the panel's world scale is
                // base × config. Example: base 1, config 2.0 clamped to 1.5, parent lossy 0.5
                // gives local 3.0 and world 1.5. Parent scales are taken as absolute values
                // floored at 0.0001 to avoid dividing by zero.
                Vector3 parentLossy = container.parent != null
                    ? container.parent.lossyScale
                    : Vector3.one;
                float parentX = Mathf.Max(0.0001f, Mathf.Abs(parentLossy.x));
                float parentY = Mathf.Max(0.0001f, Mathf.Abs(parentLossy.y));
                float parentZ = Mathf.Max(0.0001f, Mathf.Abs(parentLossy.z));

                container.localScale = new Vector3(
                    BaseLocalScale.x * uiScale / parentX,
                    BaseLocalScale.y * uiScale / parentY,
                    BaseLocalScale.z * uiScale / parentZ);
            }
            catch
            {
            }
        }

        internal static void ReapplyDetachedScale(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                return;
            }

            ApplyDetachedScale(gui, container);
        }

        private static RectTransform GetContainer(InventoryGui gui)
        {
            if (gui == null || ContainerField == null)
            {
                return null;
            }

            try
            {
                // Returns null if the value is not a RectTransform or reflection throws.
                return ContainerField.GetValue(gui) as RectTransform;
            }
            catch
            {
                return null;
            }
        }

        // Mesmo espaco raiz do inventario: mover so altera position.x/y (sem tocar anchors/size).
        private static void MigrateContainerToRootSpace(InventoryGui gui, RectTransform container)
        {
            // Runs each frame until the stored format version reaches 3, then returns immediately.
            if (container == null || gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            if (CyviLioPlugin.ContainerCoordinateFormatVersion.Value >= 3)
            {
                return;
            }

            try
            {
                RectTransform invRoot = gui.m_inventoryRoot as RectTransform;
                if (invRoot == null)
                {
                    return;
                }

                if (CyviLioPlugin.ContainerPositionInitialized.Value)
                {
                    // Stored X/Y are taken as local to the container's current parent, taken to
                    // world space, then into root-local space; without a RectTransform parent the
                    // current world position is used.
                    RectTransform oldParent = container.parent as RectTransform;
                    Vector3 oldLocal = new Vector3(
                        CyviLioPlugin.ContainerX.Value,
                        CyviLioPlugin.ContainerY.Value,
                        0f);
                    Vector3 worldPos = oldParent != null
                        ? oldParent.TransformPoint(oldLocal)
                        : container.position;
                    Vector3 newLocal = invRoot.InverseTransformPoint(worldPos);
                    CyviLioPlugin.ContainerX.Value = newLocal.x;
                    CyviLioPlugin.ContainerY.Value = newLocal.y;
                }
                else
                {
                    // With nothing stored, the current on-screen spot becomes the stored position.
                    Vector3 local = invRoot.InverseTransformPoint(container.position);
                    CyviLioPlugin.ContainerX.Value = local.x;
                    CyviLioPlugin.ContainerY.Value = local.y;
                    CyviLioPlugin.ContainerPositionInitialized.Value = true;
                }

                // Version is saved only after a successful conversion; if anything throws, the
                // version stays below 3 and the migration retries next frame.
                CyviLioPlugin.ContainerCoordinateFormatVersion.Value = 3;
                CyviLioPlugin.Instance.Config.Save();
            }
            catch
            {
            }
        }

        // Grava XY so na primeira vez; nunca corrige cache.
        private static void EnsureInitialPosition(InventoryGui gui, RectTransform container)
        {
            // Callers check the root for null; this check only covers a missing config entry.
            if (CyviLioPlugin.ContainerPositionInitialized == null)
            {
                return;
            }

            if (CyviLioPlugin.ContainerResetRequested)
            {
                return;
            }

            if (CyviLioPlugin.ContainerPositionInitialized.Value)
            {
                return;
            }

            // Later calls return early once the initialized flag is set, so a drag or reset is
            // never overwritten here.
            RectTransform invRoot = gui.m_inventoryRoot as RectTransform;
            if (invRoot == null)
            {
                return;
            }

            Vector3 local = invRoot.InverseTransformPoint(container.position);
            SetStoredContainerPosition(local.x, local.y);
        }

        private static void SetStoredContainerPosition(float x, float y)
        {
            CyviLioPlugin.WritingContainerPosition = true;
            try
            {
                CyviLioPlugin.ContainerX.Value = x;
                CyviLioPlugin.ContainerY.Value = y;
                CyviLioPlugin.ContainerPositionInitialized.Value = true;
            }
            finally
            {
                CyviLioPlugin.WritingContainerPosition = false;
            }

            // Saved after the flag is lowered, on every call, including each reset.
            CyviLioPlugin.Instance.Config.Save();
        }

        /// <summary>
        /// Vanilla has just placed the container natively; because LateUpdate and
        /// EnsureInitialPosition skip while a reset is pending, that placement is still intact here
        /// and is taken as the new stored position.
        /// </summary>
        internal static void ResetToNativePositionAfterUpdate(InventoryGui gui)
        {
            if (!CyviLioPlugin.ContainerResetRequested || gui == null || gui.m_inventoryRoot == null)
            {
                return;
            }

            RectTransform container = GetContainer(gui);
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                return;
            }

            RectTransform invRoot = gui.m_inventoryRoot as RectTransform;
            if (invRoot == null)
            {
                return;
            }

            Vector3 baseLocal = invRoot.InverseTransformPoint(container.position);
            SetStoredContainerPosition(baseLocal.x, baseLocal.y);

            // Clearing the request re-enables LateUpdate and drags; reapplying the just-stored
            // point leaves the panel where vanilla put it.
            CyviLioPlugin.ContainerResetRequested = false;
            ApplySavedPosition(gui, container);
            container.SetAsLastSibling();
        }

        // Rebaixa um slot por linha em falta.
        private static float GetBrinolixExtraRowsOffset(InventoryGui gui)
        {
            try
            {
                if (InvGridHeightField == null)
                {
                    return 0f;
                }

                float slotH = Convert.ToSingle(InvGridHeightField.GetValue(gui));
                Player p = Player.m_localPlayer;
                // Offset is (9 − stored rows, floored at 0) × slot height; e.g. 7 rows with a
                // 70-unit slot gives 140, nine or more rows give 0, and any failure gives 0.
                int rows = EquipmentSlotsGridUI.ReadStoredVanillaRows(p);
                int extra = Mathf.Max(0, 9 - rows);
                return extra * slotH;
            }
            catch
            {
                return 0f;
            }
        }

        private static void ApplySavedPosition(InventoryGui gui, RectTransform container)
        {
            if (gui == null || gui.m_inventoryRoot == null || container == null)
            {
                return;
            }

            RectTransform invRoot = gui.m_inventoryRoot as RectTransform;
            if (invRoot == null)
            {
                return;
            }

            Vector3 local = new Vector3(
                CyviLioPlugin.ContainerX.Value,
                CyviLioPlugin.ContainerY.Value,
                0f);
            // z is fixed at 0 in root space, so only the stored X/Y decide placement while anchors
            // and size stay untouched.
            container.position = invRoot.TransformPoint(local);
            container.SetAsLastSibling();
        }
    }
}
