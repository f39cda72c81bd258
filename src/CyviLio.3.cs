/*
 * Builds extra UI around the game's inventory screen: cloned panel backgrounds behind the overlay
 * panels, IMGUI background and outline drawing, and gamepad focus handling. A panel background is
 * made once by cloning the player panel's "Bkg" child into the inventory root, then moved and
 * resized on each update from a top-left screen rect, and switched on or off by a config flag. The
 * focus suppressor saves and clears the native inventory's focus state, and Restore puts back
 * exactly what it saved. Three Harmony prefixes hook InventoryGui, UIGroupHandler and EventSystem
 * updates to turn trigger chords into panel moves or to skip native input handling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;


namespace CyviLio
{
    /// <summary>
    /// Keeps one cloned background per overlay panel (appearance and recycle) under the inventory
    /// root. Each Update call creates it lazily if needed, reorders it among the native panels and
    /// fits it to the given screen rect.
    /// </summary>
    internal static class LanmelinOverlayPanelBackground
    {
        /// <summary>
        /// Null until the first visible update, and set back to null by Clear.
        /// </summary>
        private static State Appearance;
        private static State Recycle;

        internal static void UpdateAppearance(Rect rect, bool visible)
        {
            Update(ref Appearance, "LanmelinAppearancePanelBackground", rect, visible);
        }

        internal static void UpdateRecycle(Rect rect, bool visible)
        {
            Update(ref Recycle, "LanmelinRecyclePanelBackground", rect, visible);
        }

        /// <summary>
        /// RequestedVisible records the caller's wish separately from the config flag, so a
        /// hidden-by-flag background can be shown later by RefreshVisibility without another Update
        /// call.
        /// </summary>
        private static void Update(ref State state, string name, Rect rect, bool visible)
        {
            InventoryGui gui = InventoryGui.instance;
            // The root is only deactivated, not destroyed, so the next visible call reuses the
            // same object.
            if (gui == null || gui.m_inventoryRoot == null || !InventoryGui.IsVisible() || !visible)
            {
                if (state != null)
                    state.RequestedVisible = false;
                if (state?.Root != null)
                    state.Root.SetActive(false);
                return;
            }

            // Because Unity overrides == on objects, a root destroyed elsewhere (for example by a
            // scene change) also compares as null here and is rebuilt.
            if (state == null || state.Root == null)
            {
                // Without a "Bkg" child on the player panel nothing is built and state stays
                // unchanged, so a later call tries again.
                Transform source = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                if (source == null)
                    return;

                GameObject root = new GameObject(name, typeof(RectTransform));
                root.transform.SetParent(gui.m_inventoryRoot, false);

                RectTransform rootRect = root.GetComponent<RectTransform>();
                // Centre anchors and pivot make anchoredPosition an offset from the parent's
                // centre, which is the form ScreenRectToParentSpace produces.
                rootRect.anchorMin = new Vector2(0.5f, 0.5f);
                rootRect.anchorMax = new Vector2(0.5f, 0.5f);
                rootRect.pivot = new Vector2(0.5f, 0.5f);

                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, root.transform);
                RectTransform cloneRect = clone.GetComponent<RectTransform>();
                if (cloneRect != null)
                {
                    // Stretching the clone over the root means that only the root's sizeDelta has
                    // to change to resize the visible background.
                    cloneRect.anchorMin = Vector2.zero;
                    cloneRect.anchorMax = Vector2.one;
                    cloneRect.pivot = new Vector2(0.5f, 0.5f);
                    cloneRect.offsetMin = Vector2.zero;
                    cloneRect.offsetMax = Vector2.zero;
                    cloneRect.localScale = Vector3.one;
                }

                // The clone goes first under the root, and the root first under the inventory
                // root; the reflection step below may then move the root to another index.
                clone.transform.SetAsFirstSibling();
                root.transform.SetAsFirstSibling();
                state = new State
                {
                    Root = root,
                    Rect = rootRect,
                    RequestedVisible = true
                };
            }

            state.RequestedVisible = true;

            try
            {
                // Finds the smallest sibling index among the listed native panels that share the
                // root's parent and sets the root to that index. Fields are looked up by name, so
                // a field that is absent or holds another type is skipped; any exception leaves
                // the first-sibling order set earlier.
                int minSiblingIndex = int.MaxValue;
                string[] panelFieldNames = new string[]
                {
                    "m_infoPanel",
                    "m_skillsDialog",
                    "m_trophiesPanel",
                    "m_textsDialog",
                    "m_achievementsPanel",
                    "m_crafting"
                };

                for (int p = 0; p < panelFieldNames.Length; p++)
                {
                    FieldInfo field = typeof(InventoryGui).GetField(
                        panelFieldNames[p],
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    // The field may hold a Transform, a GameObject or any Component; each is
                    // reduced to its transform, and any other value gives null and is ignored.
                    object value = field != null ? field.GetValue(gui) : null;
                    Transform panelTransform =
                        value as Transform ??
                        (value as GameObject)?.transform ??
                        (value as Component)?.transform;

                    if (panelTransform != null &&
                        panelTransform.parent == state.Root.transform.parent)
                    {
                        minSiblingIndex = Mathf.Min(minSiblingIndex, panelTransform.GetSiblingIndex());
                    }
                }

                if (minSiblingIndex != int.MaxValue)
                    state.Root.transform.SetSiblingIndex(Mathf.Max(0, minSiblingIndex));
            }
            catch {}

            Vector2 localCenter;
            Vector2 localSize;
            // rect arrives in top-left screen coordinates and is turned into a centre-relative
            // size and offset in the inventory root's local units.
            ScreenRectToParentSpace(gui.m_inventoryRoot as RectTransform, rect, out localCenter, out localSize);
            state.Rect.sizeDelta = localSize;
            state.Rect.anchoredPosition = localCenter;
            state.Rect.localScale = Vector3.one;
            // A null config entry counts as off.
            state.Root.SetActive(CyviLioPlugin.PanelBackground != null && CyviLioPlugin.PanelBackground.Value);
        }

        /// <summary>
        /// Assumes the parent is centred on screen and scaled evenly by lossyScale.x. Example: on a
        /// 1920x1080 screen with scale 2, a 400x200 rect centred at (1160, 340) gives local centre
        /// ((1160-960)/2, -(340-540)/2) = (100, 100) and size 200x100. Y is negated because screen
        /// rect y grows downward while UI y grows upward.
        /// </summary>
        private static void ScreenRectToParentSpace(RectTransform parent, Rect screenRect, out Vector2 localCenter, out Vector2 localSize)
        {
            float scale = 1f;
            if (parent != null)
            {
                try
                {
                    // The lower bound of 0.0001 keeps the divisions below away from zero, and
                    // non-finite values fall back to 1.
                    scale = Mathf.Max(0.0001f, parent.lossyScale.x);
                    if (float.IsNaN(scale) || float.IsInfinity(scale))
                        scale = 1f;
                }
                catch
                {
                    scale = 1f;
                }
            }

            localCenter = new Vector2(
                (screenRect.center.x - Screen.width * 0.5f) / scale,
                -(screenRect.center.y - Screen.height * 0.5f) / scale);
            localSize = new Vector2(
                screenRect.width / scale,
                screenRect.height / scale);
        }

        /// <summary>
        /// Re-applies the active state from the config flag, inventory visibility and each panel's
        /// last request, without moving anything.
        /// </summary>
        internal static void RefreshVisibility()
        {
            bool enabled = CyviLioPlugin.PanelBackground != null && CyviLioPlugin.PanelBackground.Value;
            bool inventoryVisible = InventoryGui.IsVisible();

            if (Appearance?.Root != null)
                Appearance.Root.SetActive(enabled && inventoryVisible && Appearance.RequestedVisible);

            if (Recycle?.Root != null)
                Recycle.Root.SetActive(enabled && inventoryVisible && Recycle.RequestedVisible);
        }

        /// <summary>
        /// Destroys both roots and drops their state, so the next Update builds fresh objects.
        /// </summary>
        internal static void Clear()
        {
            Clear(ref Appearance);
            Clear(ref Recycle);
        }

        private static void Clear(ref State state)
        {
            if (state?.Root != null)
                UnityEngine.Object.Destroy(state.Root);

            state = null;
        }

        /// <summary>
        /// Root is the container under the inventory root, Rect its RectTransform, and
        /// RequestedVisible the last visibility the caller asked for while the inventory was open.
        /// </summary>
        private sealed class State
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal bool RequestedVisible;
        }
    }

    /// <summary>
    /// IMGUI drawing helpers that reuse the game's player panel background sprite, tinted to match
    /// the current panel background colour.
    /// </summary>
    internal static class LanmelinVanillaPanelStyle
    {
        /// <summary>
        /// The cache is keyed by sprite and texture; CachedUv is the sprite's texture rect scaled
        /// to the 0..1 range.
        /// </summary>
        private static Sprite CachedBackground;
        private static Texture2D CachedTexture;
        private static Rect CachedUv;
        private static bool Tried;

        /// <summary>
        /// GUI.color is set to the tint only for this draw and then restored, so later IMGUI
        /// drawing is not tinted. When no sprite has been found yet, a plain GUI box is drawn
        /// instead.
        /// </summary>
        internal static void DrawBackground(Rect rect)
        {
            EnsureBackground();

            if (CachedBackground != null && CachedTexture != null)
            {
                Color old = GUI.color;
                GUI.color = GetCurrentBackgroundColor();
                GUI.DrawTextureWithTexCoords(rect, CachedTexture, CachedUv, true);
                GUI.color = old;
            }
            else
            {
                GUI.Box(rect, GUIContent.none);
            }
        }

        /// <summary>
        /// Insets the rect by padding on every side, clamps width and height to at least 1, and
        /// treats negative padding as 0; a 100x60 rect with padding 8 draws 84x44 at (x+8, y+8).
        /// UVs come from the sprite's textureRect, so a sprite packed in an atlas draws only its
        /// own region.
        /// </summary>
        internal static void DrawSprite(Rect rect, Sprite sprite, float padding)
        {
            if (sprite == null || sprite.texture == null)
                return;

            float safePadding = Mathf.Max(0f, padding);
            Rect drawRect = new Rect(
                rect.x + safePadding,
                rect.y + safePadding,
                Mathf.Max(1f, rect.width - safePadding * 2f),
                Mathf.Max(1f, rect.height - safePadding * 2f));

            Rect r = sprite.textureRect;
            Rect uv = new Rect(
                r.x / sprite.texture.width,
                r.y / sprite.texture.height,
                r.width / sprite.texture.width,
                r.height / sprite.texture.height);

            GUI.DrawTextureWithTexCoords(drawRect, sprite.texture, uv, true);
        }

        /// <summary>
        /// Leaves the old cache in place when the source is missing, and recomputes UVs only when
        /// the sprite or texture changed. Example: textureRect (256, 0, 128, 64) in a 512x256
        /// texture gives uv (0.5, 0, 0.25, 0.25).
        /// </summary>
        private static void EnsureBackground()
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                Transform source = gui != null && gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                Image image = source != null ? source.GetComponent<Image>() : null;
                Sprite sprite = image != null ? image.sprite : null;

                if (sprite == null || sprite.texture == null)
                    return;
                if (CachedBackground == sprite && CachedTexture == sprite.texture)
                    return;

                CachedBackground = sprite;
                CachedTexture = sprite.texture;

                Rect r = sprite.textureRect;
                CachedUv = new Rect(
                    r.x / CachedTexture.width,
                    r.y / CachedTexture.height,
                    r.width / CachedTexture.width,
                    r.height / CachedTexture.height);
            }
            catch {}
        }

        /// <summary>
        /// Finds the CanvasRenderer by type name and calls its parameterless GetColor through
        /// reflection. Returns true only when alpha is above 0.001, so an invisible renderer makes
        /// the caller fall back to the Image colour; any failure returns false.
        /// </summary>
        private static bool TryGetCanvasRendererColor(Image image, out Color color)
        {
            color = Color.white;
            if (image == null)
                return false;

            try
            {
                Component canvasRenderer = image.GetComponent("CanvasRenderer");
                if (canvasRenderer == null)
                    return false;

                MethodInfo getColor = AccessTools.Method(canvasRenderer.GetType(), "GetColor", Type.EmptyTypes);
                if (getColor == null)
                    return false;

                object rawColor = getColor.Invoke(canvasRenderer, null);
                if (!(rawColor is Color))
                    return false;

                color = (Color)rawColor;
                return color.a > 0.001f;
            }
            catch {}

            return false;
        }

        /// <summary>
        /// Checks direct children named "Bkg(Clone)" and then "Bkg" first, then any descendant
        /// Image, inactive ones included, whose object name matches either one case-insensitively.
        /// Returns null when nothing matches or an exception occurs.
        /// </summary>
        private static Image FindBackgroundImage(GameObject root)
        {
            if (root == null)
                return null;

            try
            {
                Transform clone = root.transform.Find("Bkg(Clone)") ?? root.transform.Find("Bkg");
                if (clone != null)
                {
                    Image direct = clone.GetComponent<Image>();
                    if (direct != null)
                        return direct;
                }

                Image[] images = root.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    Image image = images[i];
                    if (image == null)
                        continue;

                    string name = image.gameObject.name;
                    if (string.Equals(name, "Bkg", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Bkg(Clone)", StringComparison.OrdinalIgnoreCase))
                        return image;
                }
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Tint priority: the first entry in EquipmentSlotsGridUI.Panels whose Root yields a
        /// background image, then the game's own player "Bkg" image, then white. For either image
        /// the CanvasRenderer colour wins when it is visible; otherwise Image.color is used. Later
        /// panels are not checked once one has a background.
        /// </summary>
        private static Color GetCurrentBackgroundColor()
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                Transform source = gui != null && gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                Image vanillaSource = source != null ? source.GetComponent<Image>() : null;

                FieldInfo panelsField = AccessTools.Field(typeof(EquipmentSlotsGridUI), "Panels");
                // Panels is read as a static field; a null or non-list value skips straight to the
                // game's own image.
                IList panels = panelsField?.GetValue(null) as IList;
                if (panels != null)
                {
                    for (int i = 0; i < panels.Count; i++)
                    {
                        object panel = panels[i];
                        if (panel == null)
                            continue;

                        // Each panel's "Root" is read by reflection, so the panel's type is not
                        // needed here.
                        FieldInfo rootField = panel.GetType().GetField("Root", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        GameObject root = rootField?.GetValue(panel) as GameObject;
                        Image background = FindBackgroundImage(root);
                        if (background != null)
                        {
                            Color rendererColor;
                            if (TryGetCanvasRendererColor(background, out rendererColor))
                                return rendererColor;

                            return background.color;
                        }
                    }
                }

                if (vanillaSource != null)
                {
                    Color rendererColor;
                    if (TryGetCanvasRendererColor(vanillaSource, out rendererColor))
                        return rendererColor;

                    return vanillaSource.color;
                }
            }
            catch {}

            return Color.white;
        }
    }

    internal static class LanmelinOverlayMouseUtil
    {
        /// <summary>
        /// Converts Input.mousePosition, which has a bottom-left origin, to the top-left origin
        /// used by IMGUI rects; on a 1080-high screen y 100 becomes 980. Returns false with
        /// position zero if reading input throws.
        /// </summary>
        internal static bool TryGetTopLeftMouse(out Vector2 position)
        {
            position = Vector2.zero;
            try
            {
                Vector3 p = Input.mousePosition;
                position = new Vector2(p.x, Screen.height - p.y);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Draws a white outline, tinted by the current GUI.color, with IMGUI; because GUI.DrawTexture
    /// only draws inside OnGUI, Show has to be called in every GUI pass where the outline should
    /// appear.
    /// </summary>
    internal static class LanmelinVanillaFocusCursor
    {
        private static Rect CurrentRect;
        private static bool Visible;

        internal static void Show(Rect screenRect)
        {
            // A closed or missing inventory hides the cursor and clears its rect.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                Hide();
                return;
            }

            CurrentRect = screenRect;
            Visible = true;
            DrawOutline(CurrentRect);
        }

        internal static void Hide()
        {
            Visible = false;
            CurrentRect = new Rect();
        }

        internal static void Clear()
        {
            Hide();
        }

        /// <summary>
        /// Draws four 2-pixel strips (top, bottom, left, right) inside the rect's edges, and skips
        /// rects with zero or negative size.
        /// </summary>
        private static void DrawOutline(Rect rect)
        {
            if (!Visible)
                return;
            if (rect.width <= 0.0f || rect.height <= 0.0f)
                return;

            Texture2D tex = Texture2D.whiteTexture;
            if (tex == null)
                return;

            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 2.0f), tex);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2.0f, rect.width, 2.0f), tex);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 2.0f, rect.height), tex);
            GUI.DrawTexture(new Rect(rect.xMax - 2.0f, rect.y, 2.0f, rect.height), tex);
        }
    }

    /// <summary>
    /// Same pattern as the vanilla cursor, but 3 pixels thick in yellow with GUI.color restored
    /// afterwards, and with no inventory visibility check.
    /// </summary>
    internal static class LanmelinAppearancePanelFocusCursor
    {
        private static bool Visible;
        private static Rect CurrentRect;

        internal static void Show(Rect rect)
        {
            CurrentRect = rect;
            Visible = true;
            Draw();
        }

        internal static void Hide()
        {
            Visible = false;
            CurrentRect = new Rect();
        }

        internal static void Clear()
        {
            Hide();
        }

        private static void Draw()
        {
            if (!Visible)
                return;
            if (CurrentRect.width <= 0.0f || CurrentRect.height <= 0.0f)
                return;

            Texture2D tex = Texture2D.whiteTexture;
            if (tex == null)
                return;

            Color oldColor = GUI.color;
            GUI.color = Color.yellow;
            GUI.DrawTexture(new Rect(CurrentRect.x, CurrentRect.y, CurrentRect.width, 3.0f), tex);
            GUI.DrawTexture(new Rect(CurrentRect.x, CurrentRect.yMax - 3.0f, CurrentRect.width, 3.0f), tex);
            GUI.DrawTexture(new Rect(CurrentRect.x, CurrentRect.y, 3.0f, CurrentRect.height), tex);
            GUI.DrawTexture(new Rect(CurrentRect.xMax - 3.0f, CurrentRect.y, 3.0f, CurrentRect.height), tex);
            GUI.color = oldColor;
        }
    }

    /// <summary>
    /// Takes focus away from the native inventory by clearing InventoryGui's active group and the
    /// EventSystem selection, setting each UI group's m_active to false and hiding its gamepad
    /// frame. Each item is saved only once per cycle, so repeated Suppress calls never overwrite
    /// the values Restore will put back.
    /// </summary>
    internal static class LanmelinNativeInventoryFocusSuppressor
    {
        /// <summary>
        /// Holds only frames that were active when captured, so Restore re-enables exactly these
        /// and leaves frames that were already hidden as they were.
        /// </summary>
        private static readonly List<GameObject> HiddenFrames = new List<GameObject>();
        private static readonly Dictionary<UIGroupHandler, bool> PreviousActiveStates = new Dictionary<UIGroupHandler, bool>();
        private static readonly Dictionary<UIGroupHandler, GameObject> PreviousFrames = new Dictionary<UIGroupHandler, GameObject>();
        private static FieldInfo ActiveGroupField;
        private static object PreviousActiveGroup;
        private static bool ActiveGroupCaptured;
        private static GameObject PreviousEventSystemSelection;
        private static bool EventSystemSelectionCaptured;
        private static bool Suppressed;

        internal static void Suppress()
        {
            Suppressed = true;

            try
            {
                InventoryGui gui = InventoryGui.instance;
                // The active group is captured once per cycle; Restore resets the flag and the
                // cached field.
                if (!ActiveGroupCaptured && gui != null)
                {
                    ActiveGroupField = AccessTools.Field(typeof(InventoryGui), "m_activeGroup");
                    if (ActiveGroupField != null)
                    {
                        PreviousActiveGroup = ActiveGroupField.GetValue(gui);
                        ActiveGroupCaptured = true;
                        ActiveGroupField.SetValue(gui, null);
                    }
                }

                if (!EventSystemSelectionCaptured)
                {
                    try
                    {
                        // The flag is set before reading, so even a throw counts as captured, and
                        // Restore then reselects whatever value was recorded, possibly null.
                        EventSystemSelectionCaptured = true;
                        PreviousEventSystemSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                        if (EventSystem.current != null)
                            EventSystem.current.SetSelectedGameObject(null);
                    }
                    catch {}
                }

                if (gui == null || gui.m_uiGroups == null)
                    return;

                for (int i = 0; i < gui.m_uiGroups.Length; i++)
                {
                    UIGroupHandler group = gui.m_uiGroups[i];
                    if (group == null)
                        continue;

                    // Only a bool m_active field is saved and cleared; groups without one are left
                    // alone.
                    if (!PreviousActiveStates.ContainsKey(group))
                    {
                        FieldInfo activeField = AccessTools.Field(group.GetType(), "m_active");
                        if (activeField != null && activeField.FieldType == typeof(bool))
                        {
                            bool active = (bool)activeField.GetValue(group);
                            PreviousActiveStates[group] = active;
                            activeField.SetValue(group, false);
                        }
                    }

                    // A group's frame is recorded once, on the first call that finds it; a frame
                    // that turns active again after capture is not hidden by later calls.
                    FieldInfo frameField = AccessTools.Field(group.GetType(), "m_enableWhenActiveAndGamepad");
                    GameObject frame = frameField != null ? frameField.GetValue(group) as GameObject : null;
                    if (frame != null && !PreviousFrames.ContainsKey(group))
                    {
                        PreviousFrames[group] = frame;
                        if (frame.activeSelf)
                        {
                            if (!HiddenFrames.Contains(frame))
                                HiddenFrames.Add(frame);
                            frame.SetActive(false);
                        }
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Does nothing unless Suppress ran. Puts back the group flags, the active group, the
        /// selection and then the frames, each step wrapped so one failure does not stop the rest,
        /// and clears all saved state so the next Suppress captures fresh values.
        /// </summary>
        internal static void Restore()
        {
            if (!Suppressed)
                return;

            foreach (KeyValuePair<UIGroupHandler, bool> item in PreviousActiveStates)
            {
                try
                {
                    if (item.Key == null)
                        continue;

                    FieldInfo activeField = AccessTools.Field(item.Key.GetType(), "m_active");
                    if (activeField != null && activeField.FieldType == typeof(bool))
                        activeField.SetValue(item.Key, item.Value);
                }
                catch {}
            }
            PreviousActiveStates.Clear();

            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (ActiveGroupCaptured && gui != null && ActiveGroupField != null)
                    ActiveGroupField.SetValue(gui, PreviousActiveGroup);
            }
            catch {}
            PreviousActiveGroup = null;
            ActiveGroupField = null;
            ActiveGroupCaptured = false;

            if (EventSystemSelectionCaptured)
            {
                try
                {
                    if (EventSystem.current != null)
                        EventSystem.current.SetSelectedGameObject(PreviousEventSystemSelection);
                }
                catch {}
            }
            PreviousEventSystemSelection = null;
            EventSystemSelectionCaptured = false;

            foreach (KeyValuePair<UIGroupHandler, GameObject> item in PreviousFrames)
            {
                try
                {
                    GameObject frame = item.Value;
                    if (frame == null || !HiddenFrames.Contains(frame))
                        continue;

                    frame.SetActive(true);
                }
                catch {}
            }
            HiddenFrames.Clear();
            PreviousFrames.Clear();
            Suppressed = false;
        }

        /// <summary>
        /// Same effect as Restore.
        /// </summary>
        internal static void Clear()
        {
            Restore();
        }
    }

    /// <summary>
    /// Prefix on InventoryGui.Update that always returns true, so the original Update still runs.
    /// It turns gamepad trigger chords into panel focus moves: LT held with RT pressed moves
    /// forward, and RT held with LT pressed moves back.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    [HarmonyPriority(8000)]
    internal static class LanmelinAppearanceTriggerChordPatch
    {
        /// <summary>
        /// Frame of the last handled chord, so at most one move happens per frame even if the
        /// prefix runs twice.
        /// </summary>
        private static int LastHandledFrame = -1;
        /// <summary>
        /// True when the appearance panel was entered with a container open, so moving back returns
        /// to the container grid rather than the player inventory.
        /// </summary>
        private static bool AppearanceEnteredFromContainer;

        private static bool Prefix()
        {
            InventoryGui gui = InventoryGui.instance;
            // Leaving gamepad mode or closing the inventory drops any pending container return.
            if (gui == null || !InventoryGui.IsVisible() || !ZInput.IsGamepadActive())
            {
                AppearanceEnteredFromContainer = false;
                return true;
            }

            // Trigger reads are wrapped in Begin/EndOwnInputRead, and the finally makes sure End
            // runs on every return path.
            LanmelinOverlayGamepad.BeginOwnInputRead();
            try
            {
                bool leftHeld = ZInput.GetButton("JoyLTrigger");
                bool rightHeld = ZInput.GetButton("JoyRTrigger");
                bool rightDown = ZInput.GetButtonDown("JoyRTrigger");
                bool leftDown = ZInput.GetButtonDown("JoyLTrigger");

                if (Time.frameCount == LastHandledFrame)
                    return true;

                if (leftHeld && rightDown)
                {
                    if (TryMovePanel(gui, true))
                    {
                        LastHandledFrame = Time.frameCount;
                        // After a move, the pressed trigger's status is reset so later reads of
                        // the same press do not act on it again.
                        ZInput.ResetButtonStatus("JoyRTrigger");
                        return true;
                    }
                }

                if (rightHeld && leftDown)
                {
                    if (TryMovePanel(gui, false))
                    {
                        LastHandledFrame = Time.frameCount;
                        ZInput.ResetButtonStatus("JoyLTrigger");
                        return true;
                    }
                }
            }
            finally
            {
                LanmelinOverlayGamepad.EndOwnInputRead();
            }

            return true;
        }

        /// <summary>
        /// Checked in order: if appearance has focus, forward goes to crafting and back goes to the
        /// container (if entered from one that is still open) or to the player inventory at the
        /// saved position. If a container is open, or the player inventory is active, forward
        /// enters appearance. If a native right panel is active, forward goes to the inventory and
        /// back to crafting. If crafting is active, forward goes to the native right panel and back
        /// to appearance. Returns false when the panel setting is off, the direction or state has
        /// no case, or a target is missing.
        /// </summary>
        private static bool TryMovePanel(InventoryGui gui, bool forward)
        {
            if (gui == null || !CyviLioPlugin.ShowAppearancePanel.Value)
                return false;

            if (LanmelinOverlayGamepad.IsAppearanceFocused)
            {
                if (forward)
                {
                    UIGroupHandler craftingGroup = LanmelinOverlayGamepad.FindCraftingGroup();
                    if (craftingGroup == null)
                        return false;

                    LanmelinOverlayGamepad.LeaveAppearanceTo(craftingGroup, null);
                    return true;
                }

                Vector2i? returnPosition = LanmelinOverlayGamepad.ReturnInventoryPositionForEarlyEntry;
                if (AppearanceEnteredFromContainer && gui.IsContainerOpen())
                {
                    UIGroupHandler containerGroup = null;
                    try
                    {
                        InventoryGrid containerGrid = LanmelinOverlayGamepad.GetOpenContainerGrid();
                        if (containerGrid != null)
                        {
                            // The container grid's UI group is read from m_uiGroup by reflection;
                            // if it is not found, the flag is still cleared and control falls
                            // through to the player inventory.
                            FieldInfo groupField = AccessTools.Field(containerGrid.GetType(), "m_uiGroup");
                            containerGroup = groupField != null ? groupField.GetValue(containerGrid) as UIGroupHandler : null;
                        }
                    }
                    catch {}

                    AppearanceEnteredFromContainer = false;
                    if (containerGroup != null)
                    {
                        LanmelinOverlayGamepad.LeaveAppearanceTo(containerGroup, null);
                        return true;
                    }
                }

                AppearanceEnteredFromContainer = false;
                LanmelinOverlayGamepad.LeaveAppearanceTo(
                    LanmelinOverlayGamepad.FindPlayerInventoryGroup(),
                    returnPosition);
                return true;
            }

            if (gui.IsContainerOpen())
            {
                if (!forward)
                    return false;

                AppearanceEnteredFromContainer = true;
                LanmelinOverlayGamepad.EnterAppearanceFromTriggerChord(gui);
                return true;
            }

            if (LanmelinOverlayGamepad.IsPlayerInventoryControllerActive())
            {
                if (!forward)
                    return false;

                AppearanceEnteredFromContainer = false;
                LanmelinOverlayGamepad.EnterAppearanceFromTriggerChord(gui);
                return true;
            }

            if (LanmelinOverlayGamepad.IsNativeRightSidePanelActive())
            {
                if (forward)
                {
                    LanmelinOverlayGamepad.ActivatePlayerInventoryFromTriggerChord();
                    return true;
                }

                UIGroupHandler craftingGroup = LanmelinOverlayGamepad.FindCraftingGroup();
                if (craftingGroup == null)
                    return false;

                LanmelinOverlayGamepad.ActivateNativeGroupFromTriggerChord(craftingGroup);
                return true;
            }

            UIGroupHandler activeGroup = LanmelinOverlayGamepad.GetActiveInventoryGroupForTriggerChord();
            UIGroupHandler crafting = LanmelinOverlayGamepad.FindCraftingGroup();
            if (crafting != null && activeGroup != null && activeGroup == crafting)
            {
                if (forward)
                {
                    UIGroupHandler nativeRight = LanmelinOverlayGamepad.FindNativeRightGroup();
                    if (nativeRight == null)
                        return false;

                    LanmelinOverlayGamepad.ActivateNativeGroupFromTriggerChord(nativeRight);
                    return true;
                }

                LanmelinOverlayGamepad.EnterAppearanceFromTriggerChord(gui);
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(UIGroupHandler), "Update")]
    [HarmonyPriority(2000)]
    internal static class LanmelinUIGroupHandlerAppearanceIsolationPatch
    {
        /// <summary>
        /// Returning false skips every UIGroupHandler.Update while the appearance panel has focus,
        /// so native groups do not react to gamepad input at that time.
        /// </summary>
        private static bool Prefix()
        {
            return !LanmelinOverlayGamepad.IsAppearanceFocused;
        }
    }


    /// <summary>
    /// Maps panel positions given in 1920x1080 reference units to IMGUI screen rects.
    /// </summary>
    internal static class LanmelinOverlayCoordinateUtil
    {
        private const float ReferenceWidth = 1920f;
        private const float ReferenceHeight = 1080f;

        /// <summary>
        /// Uses the smaller axis ratio, so a 2560x1080 screen gives min(1.333, 1) = 1. Results that
        /// are non-finite or not positive fall back to 1.
        /// </summary>
        internal static float GetReferenceScale()
        {
            float scaleX = Screen.width / ReferenceWidth;
            float scaleY = Screen.height / ReferenceHeight;
            float scale = Mathf.Min(scaleX, scaleY);
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0.0f)
                return 1.0f;
            return scale;
        }

        /// <summary>
        /// The position is an offset of the centre from screen centre in reference units, with y
        /// positive upward, so it is subtracted for IMGUI. Size is base times user scale (at least
        /// 0.5) and is not reference-scaled. Example: on 1280x720 (scale 0.667), base 400x300,
        /// position (300, 150) and scale 1 give centre (840, 260) and rect (640, 110, 400, 300).
        /// </summary>
        internal static Rect GetPanelRect(
            float baseWidth,
            float baseHeight,
            float positionX,
            float positionY,
            float userScale)
        {
            float referenceScale = GetReferenceScale();
            float safeUserScale = Mathf.Max(0.5f, userScale);
            float width = baseWidth * safeUserScale;
            float height = baseHeight * safeUserScale;
            float centerX = (Screen.width * 0.5f) + (positionX * referenceScale);
            float centerY = (Screen.height * 0.5f) - (positionY * referenceScale);

            return new Rect(centerX - (width * 0.5f), centerY - (height * 0.5f), width, height);
        }
    }

    [HarmonyPatch(typeof(EventSystem), "Update")]
    [HarmonyPriority(5000)]
    internal static class LanmelinPanelDragEventSystemIsolationPatch
    {
        /// <summary>
        /// Returning false skips EventSystem.Update for the frame. With the configuration manager
        /// open, it skips during a panel drag over the visible inventory and otherwise only while
        /// the mouse is over that window. With it closed, it skips only while dragging with the
        /// inventory visible.
        /// </summary>
        private static bool Prefix()
        {
            if (CyviLioPlugin.IsConfigurationManagerOpen())
            {
                if (LanmelinOverlayPanelDragCapture.IsDragging && InventoryGui.IsVisible())
                    return false;
                return !CyviLioPlugin.IsMouseOverConfigurationManagerWindow();
            }

            if (!LanmelinOverlayPanelDragCapture.IsDragging)
                return true;
            if (!InventoryGui.IsVisible())
                return true;

            return false;
        }
    }
}
