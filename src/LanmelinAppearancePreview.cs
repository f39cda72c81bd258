/*
 * Renders a copy of the player's character into a RenderTexture, using a clone of the player
 * prefab placed far above the world at Origin with its own camera and light. Update is the
 * per-frame entry: it rebuilds through Clear and Create when the configured mode changes or a
 * delayed VRM refresh falls due. It then either copies bone poses from a live alternate avatar
 * onto its clone, or pushes model index, equipment, appearance overrides, colors and hold pose
 * into the clone's VisEquipment. Zoom and rotation calls re-frame and re-enable the camera, and
 * Tick turns it off in frames nobody asked for a render. All state is static and reset together by
 * Destroy.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    /// <summary>
    /// Keeps exactly one preview at a time in static fields, so every caller shares the same
    /// holder, camera and texture. Its methods create and destroy GameObjects and components, which
    /// Unity allows only on the main thread.
    /// </summary>
    internal static class LanmelinAppearancePreview
    {
        /// <summary>
        /// Spawn point for the clone, camera and light. The camera's far plane is 12 units, so
        /// geometry farther than that from the preview camera is never drawn into the texture.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 5000f, 0f);
        /// <summary>
        /// Vertical field of view in degrees, used both by the camera and by the framing math in
        /// FrameCameraToModel.
        /// </summary>
        private const float FieldOfView = 26f;
        /// <summary>
        /// Starting model yaw in degrees; RotatePreview later keeps Yaw within 0 to 360, and Create
        /// reuses the current Yaw so a rebuild keeps the user's rotation.
        /// </summary>
        private const float DefaultYaw = -18f;

        /// <summary>
        /// Root of everything the preview creates; destroying it in Destroy takes the clone, camera
        /// and light with it.
        /// </summary>
        private static GameObject Holder;
        /// <summary>
        /// Transform that framing measures and RotatePreview turns: the player clone, or the
        /// alternate avatar clone once one is built.
        /// </summary>
        private static Transform Model;
        /// <summary>
        /// Target of CopyHoldPose: the first clone animator with a controller, or the animator
        /// under the alternate clone root.
        /// </summary>
        private static Animator Animator;
        /// <summary>
        /// VisEquipment on the player clone; every equipment and color call goes through it, and
        /// Create treats a null value after setup as a failed preview.
        /// </summary>
        private static VisEquipment Vis;
        private static Camera Camera;
        /// <summary>
        /// Backing store of Texture; created by EnsureTexture and released by ReleaseTexture, and
        /// attached to Camera whenever both exist at creation time.
        /// </summary>
        private static RenderTexture TextureValue;
        /// <summary>
        /// Frame number of the last render request; Tick disables the camera once this is more than
        /// one frame old, and the initial -10 makes it stale from the start.
        /// </summary>
        private static int LastFrame = -10;
        /// <summary>
        /// Mode actually built by Create; it stays "バニラ" whenever an alternate avatar could not be
        /// cloned, and Update, framing and ApplyChosenAppearance branch on it.
        /// </summary>
        private static string ActivePreviewMode = "";
        /// <summary>
        /// Mode string read from config when Create ran. Update rebuilds only when config differs
        /// from this, so a requested mode that fell back to "バニラ" is not rebuilt again every frame
        /// while config stays the same.
        /// </summary>
        private static string RequestedPreviewMode = "";
        /// <summary>
        /// Maps each live source transform to its counterpart in the alternate clone;
        /// SyncAlternatePreviewPose walks it every frame.
        /// </summary>
        private static System.Collections.Generic.Dictionary<Transform, Transform> AlternateTransformMap = new System.Collections.Generic.Dictionary<Transform, Transform>();
        /// <summary>
        /// Frame of the last pose copy, so several calls in one frame copy only once; -1 forces the
        /// next call to run.
        /// </summary>
        private static int LastAlternatePoseSyncFrame = -1;
        /// <summary>
        /// Model index last pushed into Vis; -1 guarantees the first ApplySourceModel call applies
        /// it.
        /// </summary>
        private static int LastAppliedSourceModel = -1;
        /// <summary>
        /// Equipment hash last passed on to SetupVisEquipment; int.MinValue makes the first
        /// comparison in Update differ.
        /// </summary>
        private static int LastNativeVisualSignature = int.MinValue;
        private static float Yaw = DefaultYaw;
        /// <summary>
        /// Base texture size; EnsureTexture doubles it to 290 by 544 pixels.
        /// </summary>
        private static Vector2 Aspect = new Vector2(145f, 272f);
        private static float Zoom = 1f;
        /// <summary>
        /// Last config zoom seen, so a wheel zoom is overridden only when the configured value
        /// itself changes; -999 lies outside the clamped 0.5 to 3 range and never matches the first
        /// read.
        /// </summary>
        private static float LastConfigZoom = -999f;
        /// <summary>
        /// Set when Create throws or finds no VisEquipment; Update then returns early until Clear
        /// resets it, and Update only calls Clear itself while Holder exists, which Destroy has
        /// already nulled.
        /// </summary>
        private static bool Failed;
        private static Transform AlternateVisualRoot;
        private static Transform AlternateSourceRoot;
        /// <summary>
        /// When set, Update skips CopyHoldPose; the pose comes from SyncAlternatePreviewPose
        /// instead.
        /// </summary>
        private static bool AlternateModelUsesFrozenPose;
        /// <summary>
        /// Earliest frame at which a pending VRM refresh may rebuild, set by Invalidate.
        /// </summary>
        private static int PreviewRefreshNotBeforeFrame = -1;
        private static bool PreviewRefreshPending;
        /// <summary>
        /// While set, FrameCameraToModel only recomputes distance from Zoom; Create and Destroy
        /// clear it so the next build is measured again.
        /// </summary>
        private static bool HasStableFraming;
        private static Vector3 StableFramingTarget;
        private static float StableFramingBaseDistance;

        /// <summary>
        /// Null until the first successful Update has run EnsureTexture, and null again after
        /// Destroy.
        /// </summary>
        internal static RenderTexture Texture { get { return TextureValue; } }
        internal static void SetAspect(Vector2 size) { }

        /// <summary>
        /// Folds each native armor slot and each extra utility slot into one int with the
        /// multiply-by-31 scheme, four values per slot: prefab name hash, variant, quality and
        /// equipped flag. Changing any of them, or moving an item between slots, changes the
        /// result, because empty slots still multiply in zeros and position matters. Arithmetic
        /// wraps on overflow in the default unchecked context. Update uses the value only for
        /// equality.
        /// </summary>
        private static int GetNativeVisualSignature(Player player)
        {
            int h = 17;
            string[] nativeSlots = new string[] { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem" };
            for (int i = 0; i < nativeSlots.Length; i++)
            {
                ItemDrop.ItemData item = ValheimAccess.GetEquipmentItem(player, nativeSlots[i]);
                string prefab = item != null ? ItemUtility.PrefabName(item) : null;
                // A missing item and an item with an empty prefab name both contribute 0 here.
                h = h * 31 + (!string.IsNullOrEmpty(prefab) ? prefab.GetStableHashCode() : 0);
                h = h * 31 + (item != null ? item.m_variant : 0);
                h = h * 31 + (item != null ? item.m_quality : 0);
                // Equipped state counts separately, so unequipping an item that still sits in the
                // field also changes the signature.
                h = h * 31 + ((item != null && item.m_equipped) ? 1 : 0);
            }

            // Extra utility slots from SlotState extend the hash; a null state or array
            // contributes nothing, and a null entry counts as an empty slot.
            PlayerSlots state = SlotState.Get(player);
            if (state != null && state.Utilities != null)
            {
                for (int i = 0; i < state.Utilities.Length; i++)
                {
                    ItemDrop.ItemData item = state.Utilities[i] != null ? state.Utilities[i].Item : null;
                    string prefab = item != null ? ItemUtility.PrefabName(item) : null;
                    h = h * 31 + (!string.IsNullOrEmpty(prefab) ? prefab.GetStableHashCode() : 0);
                    h = h * 31 + (item != null ? item.m_variant : 0);
                    h = h * 31 + (item != null ? item.m_quality : 0);
                    h = h * 31 + ((item != null && item.m_equipped) ? 1 : 0);
                }
            }
            return h;
        }

        /// <summary>
        /// Called every frame the preview is shown. Order matters: mode check and rebuild first,
        /// then texture and zoom, then either alternate pose sync or native equipment sync, and the
        /// camera is enabled last so it renders the state just applied. Any exception is logged and
        /// the existing preview is kept rather than marked failed.
        /// </summary>
        internal static void Update(Player player)
        {
            if (player == null) return;
            // A null config entry means "バニラ"; an empty value or the exact string "ヴァルキリー" is
            // mapped to it too, the same mapping Create applies, so this value compares like with
            // like against RequestedPreviewMode.
            string requestedMode = CyviLioPlugin.AppearancePreviewModel != null
                ? CyviLioPlugin.AppearancePreviewModel.Value
                : "バニラ";
            if (string.IsNullOrEmpty(requestedMode) || string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                requestedMode = "バニラ";

            // Clear resets Failed as well, so a mode change while Holder is alive also lets a
            // failed state be retried.
            if (Holder != null && !string.Equals(RequestedPreviewMode, requestedMode, StringComparison.Ordinal))
            {
                // The requested mode changed; rebuild the preview.
                Clear();
            }
            if (Failed) return;
            try
            {
                // A pending VRM refresh rebuilds the preview once its delay has
                // passed, keeping the current zoom.
                if (PreviewRefreshPending && Holder != null
                    && Time.frameCount >= PreviewRefreshNotBeforeFrame
                    && string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                {
                    // Create resets Zoom from config, so the user's current zoom is saved and
                    // restored. Example: config 1, wheel zoom at 2.2; after the rebuild Zoom is
                    // 2.2 and LastConfigZoom is 1, so the check below keeps 2.2.
                    float preservedZoom = Zoom;
                    PreviewRefreshPending = false;
                    Clear();
                    // If Create fails it returns without rendering this frame; Failed then decides
                    // whether later frames retry.
                    if (!Create(player)) return;
                    Zoom = Mathf.Clamp(preservedZoom, 0.5f, 3f);
                    LastConfigZoom = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
                }
                else if (!string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                {
                    // Switching away from VRM drops any scheduled VRM refresh, so it cannot fire
                    // later.
                    PreviewRefreshPending = false;
                }
                // Builds lazily on the first call and after any Clear; a false result from Create
                // skips this frame.
                if (Holder == null && !Create(player)) return;
                // Cheap when the texture already exists at the right size; it reallocates only on
                // a size change.
                EnsureTexture();
                float cfg = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
                // Config zoom wins only when it changes. Example: config 1 and wheel zoom 2 keep
                // Zoom 2 each frame; changing config to 1.5 sets Zoom 1.5 once.
                if (!Mathf.Approximately(cfg, LastConfigZoom)) { Zoom = cfg; LastConfigZoom = cfg; }
                bool usingVRM = string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase);
                bool usingValkyr = string.Equals(ActivePreviewMode, "ヴァルキリー", StringComparison.Ordinal);
                if (usingVRM || usingValkyr) { SyncAlternatePreviewPose(); }
                // Renderers outside the cloned VRM root are hidden again every frame
                // so that nothing else paints over the preview.
                if (usingVRM) { SuppressOutsideVRMPreviewRenderers(); }
                // Native path for "バニラ": the preview is the stripped player clone dressed through
                // its VisEquipment.
                if (!usingVRM && !usingValkyr)
                {
                    // Model index comes first so later equipment calls attach to the right body.
                    ApplySourceModel(player);
                    int nativeVisualSignature = GetNativeVisualSignature(player);
                    if (nativeVisualSignature != LastNativeVisualSignature)
                    {
                        // SetupVisEquipment is invoked on the live player with the preview
                        // VisEquipment and false, only when the signature changed rather than
                        // every frame. Chosen appearance is applied afterwards on every frame, so
                        // its overrides replace whatever this call set.
                        MethodInfo setupMethod = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment"); if (setupMethod != null && Vis != null) { setupMethod.Invoke(player, new object[] { Vis, false }); }
                        LastNativeVisualSignature = nativeVisualSignature;
                    }
                    // Each step has its own try, so a failing overlay does not stop the color
                    // copy, pose copy or camera step.
                    try { ApplyChosenAppearance(player); }
                    catch (Exception exception) { CyviLioPlugin.Log("Appearance preview visual overlay failed: " + exception); }
                    try { CopyPreviewSkinAndHairColors(player); }
                    catch (Exception exception) { CyviLioPlugin.Log("Preview skin/hair color sync failed: " + exception.Message); }
                    if (!AlternateModelUsesFrozenPose) { CopyHoldPose(player); }
                }
                // Enables the camera only for this frame; Tick turns it off again once LastFrame
                // falls more than a frame behind.
                if (Camera != null && TextureValue != null) { FrameCameraToModel(); Camera.enabled = true; LastFrame = Time.frameCount; }
            }
            catch (Exception exception) { CyviLioPlugin.Log("Character preview update failed; preview retained: " + (exception.InnerException ?? exception)); }
        }

        /// <summary>
        /// Reads the live player's model index through GetPlayerModel, clamps it to 0 or 1 (a
        /// returned 3 becomes 1) and pushes it into Vis both by calling SetModel and by writing
        /// m_modelIndex directly. Work is skipped while the index matches LastAppliedSourceModel. A
        /// missing method or non-int result returns before caching, so the read is retried next
        /// frame.
        /// </summary>
        private static void ApplySourceModel(Player sourcePlayer)
        {
            if (sourcePlayer == null || Vis == null) return;
            try
            {
                MethodInfo getModel = AccessTools.Method(typeof(Player), "GetPlayerModel");
                if (getModel == null) return;
                object result = getModel.Invoke(sourcePlayer, null);
                if (!(result is int)) return;
                int model = Mathf.Clamp((int)result, 0, 1);
                if (model == LastAppliedSourceModel) return;

                MethodInfo setModel = AccessTools.Method(typeof(VisEquipment), "SetModel", new Type[] { typeof(int) });
                if (setModel != null) setModel.Invoke(Vis, new object[] { model });
                FieldInfo modelField = AccessTools.Field(typeof(VisEquipment), "m_modelIndex");
                if (modelField != null && modelField.FieldType == typeof(int)) modelField.SetValue(Vis, model);
                LastAppliedSourceModel = model;
            }
            catch (Exception exception) { CyviLioPlugin.Log("Appearance preview model sync failed: " + exception.Message); }
        }

        /// <summary>
        /// First copies name-matched appearance fields onto a Player on Model when GetComponent
        /// finds one there, then copies the live VisEquipment's m_skinColor and m_hairColor Vector3
        /// values into Vis through SetSkinColor and SetHairColor. Each color is copied only when
        /// its field and setter both exist and the value is a Vector3, so one missing member skips
        /// only that color.
        /// </summary>
        private static void CopyPreviewSkinAndHairColors(Player sourcePlayer)
        {
            if (sourcePlayer == null || Vis == null) return;
            try
            {
                Player target = Model != null ? Model.GetComponent<Player>() : null;
                if (target != null) CopyCharacterAppearance(sourcePlayer, target);

                VisEquipment sourceVis = sourcePlayer.GetComponentInChildren<VisEquipment>(true);
                if (sourceVis == null) return;
                FieldInfo skinField = AccessTools.Field(typeof(VisEquipment), "m_skinColor");
                FieldInfo hairField = AccessTools.Field(typeof(VisEquipment), "m_hairColor");
                MethodInfo setSkin = AccessTools.Method(typeof(VisEquipment), "SetSkinColor", new Type[] { typeof(Vector3) });
                MethodInfo setHair = AccessTools.Method(typeof(VisEquipment), "SetHairColor", new Type[] { typeof(Vector3) });
                if (skinField != null && setSkin != null && skinField.GetValue(sourceVis) is Vector3)
                {
                    Vector3 color = (Vector3)skinField.GetValue(sourceVis);
                    setSkin.Invoke(Vis, new object[] { color });
                }
                if (hairField != null && setHair != null && hairField.GetValue(sourceVis) is Vector3)
                {
                    Vector3 color = (Vector3)hairField.GetValue(sourceVis);
                    setHair.Invoke(Vis, new object[] { color });
                }
            }
            catch (Exception exception) { CyviLioPlugin.Log("Preview skin/hair color copy failed: " + exception.Message); }
        }

        /// <summary>
        /// Runs only with the appearance panel shown, and after ApplyAccessoryVisual in
        /// ApplyChosenAppearance, so whenever it reaches SetUtilityItem its value replaces the
        /// utility hash set there. An equipped utility for which IsBeltStrengthPrefab is false
        /// returns early and keeps its own visual. Example: a BeltStrength prefab equipped with a
        /// visible BeltStrength appearance sets the BeltStrength hash; the same item without a
        /// visible appearance sets 0.
        /// </summary>
        private static void ApplyPreviewNativeBeltVisibility(Player player)
        {
            if (player == null || Vis == null || CyviLioPlugin.ShowAppearancePanel == null || !CyviLioPlugin.ShowAppearancePanel.Value) return;
            ItemDrop.ItemData utility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            string prefab = string.Empty;
            if (utility != null && utility.m_shared != null)
            {
                // A throwing PrefabName leaves prefab empty, so the BeltStrength rule below still
                // applies.
                try { prefab = ItemUtility.PrefabName(utility) ?? string.Empty; }
                catch { }
            }
            if (utility == null || (!string.IsNullOrEmpty(prefab) && !LanmelinAppearanceController.IsBeltStrengthPrefab(prefab))) return;
            int hash = utility != null && LanmelinAppearanceController.HasVisibleBeltStrengthAppearance() ? "BeltStrength".GetStableHashCode() : 0;
            try
            {
                MethodInfo setUtility = AccessTools.Method(typeof(VisEquipment), "SetUtilityItem", new Type[] { typeof(int) });
                if (setUtility != null) setUtility.Invoke(Vis, new object[] { hash });
            }
            catch (Exception exception) { CyviLioPlugin.Log("Preview native BeltStrength visibility apply failed: " + exception.Message); }
        }
        /// <summary>
        /// Places the camera at the cached base distance divided by Zoom from the cached target and
        /// points it there. Errors are swallowed and leave the camera where it was.
        /// </summary>
        private static void FrameCameraToModel()
        {
            if (Camera == null || Model == null) return;
            try
            {
                if (!HasStableFraming)
                {
                    // Default framing for "バニラ" and for bounds that cannot be measured: a target
                    // 0.92 above Origin and a distance at which a view half-height of 2.18 units
                    // fits the field of view. With 26 degrees, tan(13°) ≈ 0.231, giving about 9.44
                    // units, inside the 12-unit far plane.
                    Vector3 fallbackTarget = Origin + new Vector3(0f, 0.92f, 0f);
                    float fallbackDistance = 2.18f / Mathf.Tan(FieldOfView * Mathf.Deg2Rad * 0.5f);

                    // Only alternate modes are measured from renderer bounds; "バニラ" keeps the
                    // fixed default above.
                    if (ActivePreviewMode != "バニラ")
                    {
                        // Placeholder bounds, used only if no renderer qualifies; the first
                        // qualifying renderer replaces them.
                        Bounds previewBounds = new Bounds(Model.position + Vector3.up * 0.9f, new Vector3(0.5f, 1.8f, 0.5f));
                        bool initialized = false;
                        Renderer[] renderers = Model.GetComponentsInChildren<Renderer>(true);
                        for (int i = 0; i < renderers.Length; i++)
                        {
                            Renderer renderer = renderers[i];
                            if (renderer == null || !renderer.enabled) continue;
                            string rendererName = renderer.transform != null ? renderer.transform.name : string.Empty;
                            // Name match is case-insensitive on the renderer's own transform name,
                            // so a mesh named "SwordBelt" is skipped too.
                            if (rendererName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0
                                || rendererName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0
                                || rendererName.IndexOf("knife", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }
                            if (!initialized) { previewBounds = renderer.bounds; initialized = true; }
                            else { previewBounds.Encapsulate(renderer.bounds); }
                        }

                        if (initialized)
                        {
                            fallbackTarget = previewBounds.center;
                            // Vertical distance is the bounds height over twice the tangent of
                            // half the field of view. Example: 1.8 units over 0.462 gives about 3.90.
                            float heightDistance = previewBounds.size.y / (2f * Mathf.Tan(FieldOfView * Mathf.Deg2Rad * 0.5f));
                            // Horizontal fit narrows the angle by the camera aspect when it is
                            // below 1. Example: aspect 0.533 gives 13.86°, tan(6.93°) ≈ 0.1216, so
                            // a 0.8-unit-wide model needs 0.8 / 0.243 ≈ 3.29 units; the larger of
                            // the two distances wins, here 3.90.
                            float aspectAwareFov = (FieldOfView * Mathf.Deg2Rad) * Mathf.Min(Camera.aspect, 1f);
                            float horizontalDistance = previewBounds.size.x / (2f * Mathf.Tan(aspectAwareFov * 0.5f));
                            fallbackDistance = Mathf.Max(heightDistance, horizontalDistance);
                        }
                    }

                    // Held weapons are left out of the bounds. The framing is sampled
                    // once and kept while the user turns the model, so it does not drift.
                    StableFramingTarget = fallbackTarget;
                    StableFramingBaseDistance = fallbackDistance;
                    HasStableFraming = true;
                }

                // Zoom is clamped again to 0.5–3 here. Example: a base of 9.44 at zoom 2 puts the
                // camera 4.72 units from the target.
                float distance = StableFramingBaseDistance / Mathf.Clamp(Zoom, 0.5f, 3f);
                // The camera always sits on the world +Z side of the target, so turning the model,
                // not the camera, changes which side is seen.
                Camera.transform.position = StableFramingTarget + new Vector3(0f, 0f, distance);
                Camera.transform.LookAt(StableFramingTarget);
            }
            catch { }
        }

        /// <summary>
        /// Adds to the zoom within 0.5 to 3 and re-renders at once: from 2.9, a delta of 0.5 gives
        /// 3. The config value is untouched, so Update keeps this zoom until the config itself
        /// changes.
        /// </summary>
        internal static void AdjustZoom(float delta)
        {
            Zoom = Mathf.Clamp(Zoom + delta, 0.5f, 3f);
            if (Camera != null) { FrameCameraToModel(); Camera.enabled = true; LastFrame = Time.frameCount; }
        }

        /// <summary>
        /// NaN or infinite input is rejected, since Mathf.Repeat would carry it into Yaw and every
        /// later rotation. Yaw wraps into 0 to 360: from -18, a delta of -10 gives 332. The
        /// rotation is an absolute world yaw on Model, which SyncAlternatePreviewPose never
        /// overwrites because it skips the source root.
        /// </summary>
        internal static void RotatePreview(float deltaYaw)
        {
            if (Model == null || float.IsNaN(deltaYaw) || float.IsInfinity(deltaYaw)) return;
            Yaw = Mathf.Repeat(Yaw + deltaYaw, 360f);
            Model.rotation = Quaternion.Euler(0f, Yaw, 0f);
            if (Camera != null) { FrameCameraToModel(); Camera.enabled = true; LastFrame = Time.frameCount; }
        }

        /// <summary>
        /// Discards any wheel zoom and re-syncs LastConfigZoom, so the next Update sees no config
        /// change.
        /// </summary>
        internal static void ResetZoomToConfig()
        {
            Zoom = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
            LastConfigZoom = Zoom;
            if (Camera != null) { FrameCameraToModel(); Camera.enabled = true; LastFrame = Time.frameCount; }
        }

        /// <summary>
        /// Expected once per frame. One frame of grace: with LastFrame 100 the camera stays on at
        /// frame 101 and turns off at 102, so the texture stops updating while no caller asks for
        /// it.
        /// </summary>
        internal static void Tick()
        {
            if (Camera != null && Camera.enabled && Time.frameCount - LastFrame > 1) Camera.enabled = false;
        }

        /// <summary>
        /// Has effect only for VRM, configured or active. Update acts on the flag only while Holder
        /// exists and the chosen mode is VRM, and then rebuilds the preview once, keeping zoom.
        /// </summary>
        internal static void Invalidate()
        {
            if (string.Equals(CyviLioPlugin.AppearancePreviewModel != null ? CyviLioPlugin.AppearancePreviewModel.Value : "バニラ", "VRM", StringComparison.OrdinalIgnoreCase) || string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase))
            {
                // Schedule a VRM preview rebuild a couple of frames from now.
                PreviewRefreshPending = true;
                PreviewRefreshNotBeforeFrame = Time.frameCount + 2;
            }
        }
        /// <summary>
        /// Differs from Destroy only by resetting Failed, which lets the next Update try Create
        /// again.
        /// </summary>
        internal static void Clear() { Destroy(); Failed = false; }

        /// <summary>
        /// Builds the whole preview under an inactive Holder, strips the clone down to visuals,
        /// tries an alternate avatar for the configured mode, then adds camera and light and
        /// activates everything. Returns false with Failed set on any exception or when no
        /// VisEquipment survives; a missing Game instance or player prefab returns false without
        /// setting Failed, so Update retries next frame.
        /// </summary>
        private static bool Create(Player sourcePlayer)
        {
            GameObject playerPrefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (playerPrefab == null) return false;
            try
            {
                // Drops any old texture first; EnsureTexture below then allocates a new one and
                // attaches it to the new camera.
                ReleaseTexture();
                Holder = new GameObject("CyviLio_AppearancePreview");
                // The holder stays inactive while the clone is stripped, so components removed
                // before activation never get Awake or OnEnable on the copy.
                Holder.SetActive(false);
                Holder.transform.position = Origin;

                // The static m_forceDisableInit flag is set to true for the whole setup and
                // restored to its earlier value in the finally block, even when setup throws, so
                // it is never left changed for other code.
                FieldInfo forceDisable = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
                object oldForce = forceDisable != null ? forceDisable.GetValue(null) : null;
                if (forceDisable != null) forceDisable.SetValue(null, true);
                try
                {
                    // Uses the current Yaw, so a rebuild keeps the user's rotation.
                    GameObject clone = UnityEngine.Object.Instantiate(playerPrefab, Origin, Quaternion.Euler(0f, Yaw, 0f), Holder.transform);
                    clone.name = "Character";
                    Model = clone.transform;
                    HasStableFraming = false;

                    FieldInfo visualField = AccessTools.Field(typeof(Character), "m_visual");
                    // m_visual is read before Strip, which destroys the Character components
                    // holding it; Vis is captured before Strip too, and Strip keeps VisEquipment.
                    GameObject prefabVisual = visualField != null ? visualField.GetValue(clone.GetComponent<Player>()) as GameObject : null;
                    Vis = clone.GetComponent<VisEquipment>();
                    Strip(clone);
                    // Fallback: first descendant named "Visual", searched depth first.
                    if (prefabVisual == null) prefabVisual = FindDeepChild(clone.transform, "Visual")?.gameObject;

                    string requestedPreview = CyviLioPlugin.AppearancePreviewModel != null ? CyviLioPlugin.AppearancePreviewModel.Value : "バニラ";
                    if (string.IsNullOrEmpty(requestedPreview) || string.Equals(requestedPreview, "ヴァルキリー", StringComparison.Ordinal))
                        requestedPreview = "バニラ";
                    // Alternate state is reset before the attempt, so a failed
                    // TryReplacePreviewVisual leaves the preview in plain "バニラ" form.
                    ActivePreviewMode = "バニラ";
                    RequestedPreviewMode = requestedPreview;
                    AlternateVisualRoot = null;
                    AlternateSourceRoot = null;
                    AlternateTransformMap = new System.Collections.Generic.Dictionary<Transform, Transform>();
                    LastAlternatePoseSyncFrame = -1;
                    AlternateModelUsesFrozenPose = false;

                    bool alternatePreviewApplied = false;
                    if (!string.Equals(requestedPreview, "バニラ", StringComparison.Ordinal))
                        alternatePreviewApplied = TryReplacePreviewVisual(sourcePlayer, clone, prefabVisual, requestedPreview);
                    // Also covers a requested alternate mode that failed; the log points at the
                    // diagnostic TryReplacePreviewVisual already wrote.
                    if (!alternatePreviewApplied)
                    {
                        if (!string.Equals(requestedPreview, "バニラ", StringComparison.Ordinal))
                            CyviLioPlugin.Log("Alternate preview mode '" + requestedPreview + "' could not be created; keeping the vanilla preview. See the preceding diagnostic for the cause.");
                        if (prefabVisual == null && clone.transform.Find("Visual") != null)
                            prefabVisual = clone.transform.Find("Visual").gameObject;
                        CopyCharacterAppearance(sourcePlayer, clone.GetComponent<Player>());
                        ActivePreviewMode = "バニラ";
                    }
                    if (Vis == null) Vis = clone.GetComponent<VisEquipment>();

                    // Every clone animator keeps animating while off-screen, updates with normal
                    // time and fires no animation events. The first one with a controller becomes
                    // Animator for CopyHoldPose.
                    Animator[] animators = clone.GetComponentsInChildren<Animator>(true);
                    for (int i = 0; i < animators.Length; i++)
                    {
                        Animator a = animators[i];
                        if (a == null) continue;
                        a.updateMode = AnimatorUpdateMode.Normal;
                        a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        a.fireEvents = false;
                        if (Animator == null && a.runtimeAnimatorController != null) Animator = a;
                    }
                    // With an alternate avatar, framing, rotation and pose copying target its
                    // clone root instead of the player clone.
                    if (AlternateVisualRoot != null)
                    {
                        Model = AlternateVisualRoot;
                        Animator = AlternateVisualRoot.GetComponentInChildren<Animator>(true);
                    }

                    GameObject cameraObject = new GameObject("Camera");
                    cameraObject.transform.SetParent(Holder.transform, false);
                    Camera = cameraObject.AddComponent<Camera>();
                    // Transparent black clear, so only the character shows on whatever UI draws
                    // the texture. Layer 5 is Unity's built-in UI layer and is culled. The camera
                    // starts disabled; Update enables it per frame.
                    Camera.clearFlags = CameraClearFlags.SolidColor;
                    Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                    Camera.fieldOfView = FieldOfView;
                    Camera.nearClipPlane = 0.3f;
                    Camera.farClipPlane = 12f;
                    Camera.cullingMask = ~(1 << 5);
                    Camera.depth = -50f;
                    Camera.allowHDR = false;
                    Camera.allowMSAA = false;
                    Camera.enabled = false;
                    // Provisional framing; target and base distance are measured again once the
                    // holder is active and the texture sets the camera aspect.
                    FrameCameraToModel();

                    // Warm point light above, to the side of and in front of the model, with
                    // shadows off.
                    GameObject lightObject = new GameObject("Light");
                    lightObject.transform.SetParent(Holder.transform, false);
                    lightObject.transform.position = Origin + new Vector3(1.2f, 2.2f, 2.5f);
                    Light l = lightObject.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.range = 10f;
                    l.intensity = 1.3f;
                    l.color = new Color(1f, 0.93f, 0.82f);
                    l.shadows = LightShadows.None;

                    // Components are matched by the exact type name "EffectArea" and removed
                    // before activation.
                    StripPreviewEffectAreas(Holder);
                    // Activation comes only after stripping; SkipIntro must follow it, because it
                    // skips animators that are not active and enabled.
                    Holder.SetActive(true);
                    SkipIntro(clone);
                }
                finally { if (forceDisable != null) forceDisable.SetValue(null, oldForce); }

                // The finally block has already restored the flag; without VisEquipment nothing
                // can be dressed, so the build is torn down and Failed stays set until Clear.
                if (Vis == null)
                {
                    CyviLioPlugin.Log("The player prefab has no VisEquipment; no character preview.");
                    Failed = true;
                    Destroy();
                    return false;
                }
                // Zoom starts from config on every build; Update's VRM refresh path replaces it
                // afterwards with the preserved zoom.
                Zoom = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
                LastConfigZoom = Zoom;
                // The holder is active now and the texture sets the camera aspect, so framing is
                // measured again here and the new Zoom applied.
                EnsureTexture();
                HasStableFraming = false;
                FrameCameraToModel();
                return true;
            }
            catch (Exception exception)
            {
                Failed = true;
                CyviLioPlugin.Log("Appearance preview setup failed: " + exception);
                Destroy();
                return false;
            }
        }

        /// <summary>
        /// Finds the live transform rooting the alternate avatar attached to player, from the
        /// assembly whose name the code checks. Three passes return the first candidate passing
        /// validPlayerRig: parameterless instance methods from a name list on that assembly's
        /// components under the player, static methods with those names taking nothing or the
        /// player, then fields and properties from a second name list. Returns null when the
        /// assembly is absent or nothing qualifies.
        /// </summary>
        internal static Transform TryGetValkyrPreviewModelRoot(Player player)
        {
            if (player == null) return null;
            System.Reflection.Assembly assembly = System.Linq.Enumerable.FirstOrDefault(AppDomain.CurrentDomain.GetAssemblies(), delegate(System.Reflection.Assembly a) { return string.Equals(a.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase); });
            if (assembly == null) return null;

            // Accepts a Transform, a GameObject or any Component and returns its transform;
            // anything else, including null, gives null.
            Func<object, Transform> toTransform = delegate(object value) {
                Transform t = value as Transform; if (t != null) return t;
                GameObject go = value as GameObject; if (go != null) return go.transform;
                Component c = value as Component; if (c != null) return c.transform;
                return null;
            };
            // The player's own transform is rejected. Any descendant is accepted as is; an outside
            // object must be in the player's loaded scene and hold an enabled renderer with a
            // mesh, skinned or through a MeshFilter. Any exception counts as rejection.
            Func<Transform, bool> validPlayerRig = delegate(Transform candidate) {
                if (candidate == null || candidate == player.transform) return false;
                if (candidate.IsChildOf(player.transform)) return true;
                try {
                    if (!candidate.gameObject.scene.IsValid() || !candidate.gameObject.scene.isLoaded || candidate.gameObject.scene != player.gameObject.scene) return false;
                    // Outside the player hierarchy, accept only a root with an enabled renderer that has a mesh.
                    return System.Linq.Enumerable.Any(candidate.GetComponentsInChildren<Renderer>(true), delegate(Renderer r) {
                        return r != null && r.enabled && ((r is SkinnedMeshRenderer && ((SkinnedMeshRenderer)r).sharedMesh != null)
                            || (r is MeshRenderer && r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null));
                    });
                } catch { return false; }
            };

            string[] methodNames = new string[] { "GetPlayerModel", "GetVisual", "get_Visual", "GetModel", "get_ValkyrBody", "GetValkyrBody" };
            // Collected once, including inactive children, and reused by the first and third
            // passes.
            Component[] components = player.GetComponentsInChildren<Component>(true);
            foreach (Component comp in components)
            {
                if (comp == null) continue;
                Type type = comp.GetType(); if (!string.Equals(type.Assembly.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string methodName in methodNames)
                {
                    foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        // Names match case-insensitively and only parameterless methods are
                        // invoked; a throwing call moves on to the next candidate.
                        if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase) || method.GetParameters().Length != 0) continue;
                        try { Transform root = toTransform(method.Invoke(comp, null)); if (validPlayerRig(root)) return root; } catch { }
                    }
                }
            }
            foreach (Type type in SafeGetTypes(assembly))
            {
                if (type == null) continue;
                foreach (string methodName in methodNames)
                {
                    foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase)) continue;
                        System.Reflection.ParameterInfo[] p = method.GetParameters(); object[] args;
                        // Static candidates take no arguments or exactly one parameter the player
                        // fits; other signatures are skipped.
                        if (p.Length == 0) args = null;
                        else if (p.Length == 1 && p[0].ParameterType.IsInstanceOfType(player)) args = new object[] { player };
                        else continue;
                        try { Transform root = toTransform(method.Invoke(null, args)); if (validPlayerRig(root)) return root; } catch { }
                    }
                }
            }
            string[] fieldNames = new string[] { "ValkyrBody", "valkyrBody", "CurrentModel", "m_bodyModel", "Model", "model", "Visual", "visual" };
            foreach (Component comp in components)
            {
                if (comp == null) continue;
                Type type = comp.GetType(); if (!string.Equals(type.Assembly.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string fieldName in fieldNames)
                {
                    try {
                        // The same name is tried as a field and then as a property; indexed
                        // properties are skipped, and any exception moves on to the next name.
                        System.Reflection.FieldInfo field = type.GetField(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                        Transform root = field != null ? toTransform(field.GetValue(comp)) : null; if (validPlayerRig(root)) return root;
                        System.Reflection.PropertyInfo property = type.GetProperty(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                        root = property != null && property.GetIndexParameters().Length == 0 ? toTransform(property.GetValue(comp, null)) : null; if (validPlayerRig(root)) return root;
                    } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// When only some types load, the ones that did are still searched; any other failure
        /// yields an empty sequence instead of an exception.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Type> SafeGetTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { return System.Linq.Enumerable.Where(exception.Types, delegate(Type t) { return t != null; }); }
            catch { return System.Linq.Enumerable.Empty<Type>(); }
        }

        /// <summary>
        /// True when at least one enabled renderer not forced off could draw: a skinned renderer
        /// with a mesh and at least one non-null bone, or a mesh renderer whose MeshFilter has a
        /// mesh. Inactive children are included in the search.
        /// </summary>
        private static bool HasRenderablePreviewGeometry(GameObject root)
        {
            if (root == null) return false;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || renderer.forceRenderingOff) continue;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null && skinned.sharedMesh != null && skinned.bones != null && skinned.bones.Length > 0
                    && System.Linq.Enumerable.Any(skinned.bones, delegate(Transform bone) { return bone != null; }))
                    return true;
                MeshRenderer meshRenderer = renderer as MeshRenderer;
                if (meshRenderer != null)
                {
                    MeshFilter meshFilter = meshRenderer.GetComponent<MeshFilter>();
                    if (meshFilter != null && meshFilter.sharedMesh != null) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Climbs from candidate toward the player until a level contains every bone and root bone
        /// of the skinned renderers under candidate, and returns that level. Example: a "Body" mesh
        /// whose bones sit under a sibling "Armature" fails at Body and succeeds at their shared
        /// parent. Candidates outside the player, or with no qualifying level below the player,
        /// come back unchanged.
        /// </summary>
        private static Transform FindPreviewRigRootContainingBones(Transform candidate, Player player)
        {
            if (candidate == null || player == null || !candidate.IsChildOf(player.transform)) return candidate;
            Transform testRoot = candidate;
            while (testRoot != null && testRoot != player.transform)
            {
                bool containsRig = true;
                // Renderers are always gathered from candidate, not from testRoot, so the same
                // bones are checked as the level rises.
                SkinnedMeshRenderer[] skinnedRenderers = candidate.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < skinnedRenderers.Length && containsRig; i++)
                {
                    SkinnedMeshRenderer renderer = skinnedRenderers[i];
                    // Renderers without a mesh do not constrain the rig root.
                    if (renderer == null || renderer.sharedMesh == null) continue;
                    Transform[] bones = renderer.bones;
                    for (int j = 0; j < bones.Length; j++)
                    {
                        if (bones[j] != null && bones[j] != testRoot && !bones[j].IsChildOf(testRoot)) { containsRig = false; break; }
                    }
                    if (renderer.rootBone != null && renderer.rootBone != testRoot && !renderer.rootBone.IsChildOf(testRoot)) containsRig = false;
                }
                if (containsRig) return testRoot;
                Transform parent = testRoot.parent;
                if (parent == null || parent == player.transform || !parent.IsChildOf(player.transform)) break;
                testRoot = parent;
            }
            return candidate;
        }

        /// <summary>
        /// Clones the live alternate avatar under the preview player root, rewires its skinned
        /// bones and the preview VisEquipment sockets to the clone, and hides the native body when
        /// the clone can draw. Success records the clone in AlternateVisualRoot and the mode in
        /// ActivePreviewMode. Failure logs the reason and returns false; once the clone exists it
        /// is destroyed and the socket fields restored, so Create falls back to "バニラ".
        /// </summary>
        private static bool TryReplacePreviewVisual(Player sourcePlayer, GameObject previewPlayerRoot, GameObject vanillaVisual, string requestedMode)
        {
            if (sourcePlayer == null || previewPlayerRoot == null || Vis == null) return false;
            Transform sourceModel = null;
            bool useFrozenPose = false;
            // The alternate's assembly must be loaded before its root is searched.
            if (string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
            {
                if (!System.Linq.Enumerable.Any(AppDomain.CurrentDomain.GetAssemblies(), delegate(System.Reflection.Assembly a) { return string.Equals(a.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase); }))
                {
                    CyviLioPlugin.Log("Valkyr preview requested, but LokiValkyr is not loaded.");
                    return false;
                }
                sourceModel = TryGetValkyrPreviewModelRoot(sourcePlayer);
                if (sourceModel == null)
                {
                    CyviLioPlugin.Log("Valkyr preview requested, but no LokiValkyr live model root could be resolved.");
                    return false;
                }
                // Both alternate modes use a frozen pose: the clone is posed only by copying the
                // source's transforms.
                useFrozenPose = true;
            }
            else if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
            {
                GameObject vrmObject = TryGetDisplayedVrmObject(sourcePlayer);
                if (vrmObject == null)
                {
                    CyviLioPlugin.Log("VRM preview requested, but EnhancedValheimVRM returned no displayed VRM object for this Player. Preview falls back to vanilla until an avatar is available.");
                    return false;
                }
                sourceModel = vrmObject.transform;
                useFrozenPose = true;
            }
            else return false;
            if (sourceModel == null)
            {
                CyviLioPlugin.Log("Alternate preview source model root is null for mode " + requestedMode + ".");
                return false;
            }
            // VRM roots are cloned as returned; other roots are widened so the clone contains the
            // whole rig.
            if (!string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                sourceModel = FindPreviewRigRootContainingBones(sourceModel, sourcePlayer);
            if (sourceModel == null)
            {
                CyviLioPlugin.Log("Alternate preview could not find a model root for mode " + requestedMode + ".");
                return false;
            }
            Transform previewModelSource = sourceModel;
            // The live VisEquipment supplies the socket transforms mapped below.
            VisEquipment sourceVisual = sourcePlayer.GetComponentInChildren<VisEquipment>(true);
            if (sourceVisual == null)
            {
                CyviLioPlugin.Log("Alternate preview could not find source VisEquipment for mode " + requestedMode + ".");
                return false;
            }

            // Current preview socket values are saved, so the catch block can put them back if
            // anything below throws.
            string[] transformFieldNames = new string[]
            {
                "m_leftHand", "m_rightHand", "m_helmet", "m_backShield", "m_backMelee", "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir"
            };
            System.Collections.Generic.Dictionary<string, Transform> oldTransforms = new System.Collections.Generic.Dictionary<string, Transform>(StringComparer.Ordinal);
            for (int i = 0; i < transformFieldNames.Length; i++)
            {
                FieldInfo field = AccessTools.Field(typeof(VisEquipment), transformFieldNames[i]);
                if (field != null)
                    oldTransforms[transformFieldNames[i]] = field.GetValue(Vis) as Transform;
            }

            GameObject clone = null;
            try
            {
                System.Collections.Generic.Dictionary<Transform, Transform> transformMap = new System.Collections.Generic.Dictionary<Transform, Transform>();
                // Parented without keeping world position and given the source's local transform,
                // so the clone sits relative to the preview root as the source sits relative to
                // its own parent.
                clone = UnityEngine.Object.Instantiate(sourceModel.gameObject, previewPlayerRoot.transform, false);
                clone.name = "BrinolixPreview_" + (requestedMode == "VRM" ? "VRM" : "Valkyr") + "Visual";
                Transform cloneRoot = clone.transform;
                cloneRoot.localPosition = sourceModel.localPosition;
                cloneRoot.localRotation = sourceModel.localRotation;
                cloneRoot.localScale = sourceModel.localScale;
                // Pairs transforms by child index over the freshly cloned hierarchy, before any
                // preview sockets are added, so those sockets never appear in the map.
                BuildTransformMapByHierarchy(sourceModel, cloneRoot, transformMap);
                RemapAlternatePreviewSkinnedBones(sourceModel, cloneRoot, transformMap);
                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                {
                    AlternateSourceRoot = sourceModel;
                    AlternateTransformMap = transformMap;
                    LastAlternatePoseSyncFrame = -1;
                }
                int globalLodGroupsRemoved = 0;
                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                {
                    LODGroup[] lodGroups = clone.GetComponentsInChildren<LODGroup>(true);
                    for (int i = 0; i < lodGroups.Length; i++)
                    {
                        if (lodGroups[i] == null) continue;
                        UnityEngine.Object.DestroyImmediate(lodGroups[i]);
                        globalLodGroupsRemoved++;
                    }
                }
                StripAlternatePreviewComponents(clone);

                int outsideRenderersDisabled = 0;
                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                {
                    // Every renderer of the preview player outside the clone, native body and
                    // attachments included, is hidden; SuppressOutsideVRMPreviewRenderers repeats
                    // this each frame for renderers that appear later.
                    Renderer[] allPlayerRenderers = previewPlayerRoot.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < allPlayerRenderers.Length; i++)
                    {
                        Renderer renderer = allPlayerRenderers[i];
                        if (renderer == null) continue;
                        if (renderer.transform == cloneRoot || renderer.transform.IsChildOf(cloneRoot)) continue;
                        renderer.enabled = false;
                        renderer.forceRenderingOff = true;
                        outsideRenderersDisabled++;
                    }
                }

                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                {
                    // Clone renderers are forced on, and skinned ones recompute bounds from their
                    // bones, so the posed mesh is not culled by stale bounds.
                    Renderer[] cloneRenderers = clone.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < cloneRenderers.Length; i++)
                    {
                        if (cloneRenderers[i] == null) continue;
                        cloneRenderers[i].forceRenderingOff = false;
                        cloneRenderers[i].enabled = true;
                        SkinnedMeshRenderer skinnedRenderer = cloneRenderers[i] as SkinnedMeshRenderer;
                        if (skinnedRenderer != null) skinnedRenderer.updateWhenOffscreen = true;
                    }
                }

                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                {
                    // Diagnostic only: logs renderer names of source and clone with mesh, enabled,
                    // bone and null-bone counts, to trace a VRM clone that does not show.
                    Renderer[] sourceRenderers = sourceModel.GetComponentsInChildren<Renderer>(true);
                    string sourceRendererNames = string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(sourceRenderers, delegate(Renderer renderer) { return renderer != null; }), delegate(Renderer renderer) { return renderer.name; })));
                    Renderer[] cloneRenderers = clone.GetComponentsInChildren<Renderer>(true);
                    string cloneRendererDetails = string.Join(";", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(cloneRenderers, delegate(Renderer renderer) { return renderer != null; }), delegate(Renderer renderer) {
                        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                        string meshName = skinned != null && skinned.sharedMesh != null ? skinned.sharedMesh.name : (renderer.GetComponent<MeshFilter>()?.sharedMesh != null ? renderer.GetComponent<MeshFilter>().sharedMesh.name : "<no-mesh>");
                        int boneCount = skinned != null && skinned.bones != null ? skinned.bones.Length : 0;
                        int nullBoneCount = skinned != null && skinned.bones != null ? System.Linq.Enumerable.Count(skinned.bones, delegate(Transform bone) { return bone == null; }) : 0;
                        return renderer.name + "{mesh=" + meshName + ",enabled=" + renderer.enabled + ",forceOff=" + renderer.forceRenderingOff + ",activeSelf=" + renderer.gameObject.activeSelf + ",bones=" + boneCount + ",nullBones=" + nullBoneCount + "}";
                    })));
                    CyviLioPlugin.Log("[Preview] VRM clone root='" + sourceModel.name + "', parent='" + (sourceModel.parent != null ? sourceModel.parent.name : "<none>")
                        + "', inPlayerHierarchy=" + sourceModel.IsChildOf(sourcePlayer.transform)
                        + ", sourceRenderers=" + sourceRenderers.Length + ", cloneRenderers=" + cloneRenderers.Length
                        + ", previewLodGroupsRemoved=" + globalLodGroupsRemoved + ", outsideRenderersDisabled=" + outsideRenderersDisabled
                        + ", sourceRendererNames=[" + sourceRendererNames + "], cloneRendererDetails=[" + cloneRendererDetails + "].");
                }

                // Point the preview VisEquipment sockets at the matching
                // transforms in the clone, creating them where missing.
                foreach (string fieldName in transformFieldNames)
                {
                    // Each socket is found by its path relative to the source model: a source
                    // socket at "Armature/Hips/Hand" maps to the clone's transform at that path. A
                    // missing match gets a new empty socket at the source socket's pose in the
                    // source model's space, with scale divided by the clone root's lossy scale:
                    // source 1 over clone 0.5 gives 2. Axes below 0.0001 use 1 to avoid near-zero
                    // division.
                    FieldInfo sourceField = AccessTools.Field(typeof(VisEquipment), fieldName);
                    if (sourceField == null) continue;
                    Transform sourceSocket = sourceField.GetValue(sourceVisual) as Transform;
                    if (sourceSocket == null)
                    {
                        // A null live socket clears the matching preview socket too.
                        sourceField.SetValue(Vis, null);
                        continue;
                    }

                    string relativePath = GetRelativeTransformPath(previewModelSource, sourceSocket);
                    Transform targetSocket = !string.IsNullOrEmpty(relativePath) ? FindRelativeTransform(cloneRoot, relativePath) : null;
                    if (targetSocket == null)
                    {
                        targetSocket = new GameObject("BrinolixPreviewSocket_" + fieldName).transform;
                        targetSocket.SetParent(cloneRoot, false);
                        targetSocket.localPosition = sourceModel.InverseTransformPoint(sourceSocket.position);
                        targetSocket.localRotation = Quaternion.Inverse(sourceModel.rotation) * sourceSocket.rotation;
                        Vector3 cloneScale = cloneRoot.lossyScale, sourceScale = sourceSocket.lossyScale;
                        targetSocket.localScale = new Vector3(Mathf.Abs(cloneScale.x) > 0.0001f ? sourceScale.x / cloneScale.x : 1f, Mathf.Abs(cloneScale.y) > 0.0001f ? sourceScale.y / cloneScale.y : 1f, Mathf.Abs(cloneScale.z) > 0.0001f ? sourceScale.z / cloneScale.z : 1f);
                    }
                    sourceField.SetValue(Vis, targetSocket);
                }

                // Native renderers are disabled only when the clone can really draw and the
                // vanilla visual belongs to this preview, so a mesh-less clone never leaves an
                // empty preview.
                if (HasRenderablePreviewGeometry(clone) && vanillaVisual != null && vanillaVisual != clone && vanillaVisual.transform.IsChildOf(previewPlayerRoot.transform))
                {
                    Renderer[] vanillaRenderers = vanillaVisual.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < vanillaRenderers.Length; i++)
                        if (vanillaRenderers[i] != null) vanillaRenderers[i].enabled = false;
                }
                else if (!HasRenderablePreviewGeometry(clone))
                {
                    // Leave the native body in place.
                    CyviLioPlugin.Log("Alternate preview clone has no usable mesh geometry; preserving vanilla body fallback for mode " + requestedMode + ".");
                }

                // Committed last, so a throw above leaves AlternateVisualRoot null and
                // ActivePreviewMode unchanged.
                AlternateVisualRoot = cloneRoot;
                AlternateModelUsesFrozenPose = useFrozenPose;
                ActivePreviewMode = requestedMode;
                CyviLioPlugin.Log("Alternate preview model created: mode=" + requestedMode + ", sourceRoot=" + sourceModel.name + ", renderable=" + HasRenderablePreviewGeometry(clone) + ", rendererCount=" + clone.GetComponentsInChildren<Renderer>(true).Length + ".");
                return true;
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("Alternate preview model setup failed (" + requestedMode + "): " + exception);
                // Undoes everything stored so far: destroys the clone, clears the pose-sync state
                // and restores each saved socket field.
                if (clone != null) UnityEngine.Object.DestroyImmediate(clone);
                AlternateSourceRoot = null;
                AlternateTransformMap = new System.Collections.Generic.Dictionary<Transform, Transform>();
                LastAlternatePoseSyncFrame = -1;
                foreach (System.Collections.Generic.KeyValuePair<string, Transform> old in oldTransforms)
                {
                    FieldInfo restore = AccessTools.Field(typeof(VisEquipment), old.Key);
                    if (restore != null) restore.SetValue(Vis, old.Value);
                }
                return false;
            }
        }

        /// <summary>
        /// Runs at most once per frame. Because both hierarchies match, copying local values
        /// reproduces the live pose relative to the clone root, and leaving the root alone
        /// preserves the yaw set by RotatePreview. Destroyed sources compare as null and are
        /// skipped.
        /// </summary>
        private static void SyncAlternatePreviewPose()
        {
            if (LastAlternatePoseSyncFrame == Time.frameCount) return;
            LastAlternatePoseSyncFrame = Time.frameCount;
            if (AlternateSourceRoot == null || AlternateVisualRoot == null || AlternateTransformMap == null) return;
            // Copy each mapped transform's local pose onto the clone; the clone root itself stays put.
            foreach (System.Collections.Generic.KeyValuePair<Transform, Transform> item in AlternateTransformMap)
            {
                Transform source = item.Key, clone = item.Value;
                if (source == null || clone == null || source == AlternateSourceRoot) continue;
                clone.localPosition = source.localPosition;
                clone.localRotation = source.localRotation;
                clone.localScale = source.localScale;
            }
        }

        /// <summary>
        /// Depth-first pairing by child index. Extra children on either side are left unmapped: a
        /// source with three children and a clone with two maps only the first two branches.
        /// </summary>
        private static void BuildTransformMapByHierarchy(Transform source, Transform clone, System.Collections.Generic.Dictionary<Transform, Transform> transformMap)
        {
            if (source == null || clone == null || transformMap == null) return;
            transformMap[source] = clone;
            int count = Math.Min(source.childCount, clone.childCount);
            for (int i = 0; i < count; i++)
                BuildTransformMapByHierarchy(source.GetChild(i), clone.GetChild(i), transformMap);
        }

        /// <summary>
        /// Each source bone resolves through, in order: the transform map, a path lookup under the
        /// clone root, then a placeholder for bones outside the source root. A placeholder is an
        /// empty transform under the clone root at the bone's pose relative to the source root,
        /// created once per bone and shared, and never pose-synced since it is not in the map. No
        /// clone renderer is left pointing at a live bone.
        /// </summary>
        private static void RemapAlternatePreviewSkinnedBones(Transform sourceRoot, Transform cloneRoot, System.Collections.Generic.Dictionary<Transform, Transform> transformMap)
        {
            if (sourceRoot == null || cloneRoot == null || transformMap == null) return;
            System.Collections.Generic.Dictionary<Transform, Transform> externalBones = new System.Collections.Generic.Dictionary<Transform, Transform>();
            Func<Transform, Transform> resolveBone = delegate(Transform sourceBone)
            {
                if (sourceBone == null) return null;
                Transform mapped;
                if (transformMap.TryGetValue(sourceBone, out mapped) && mapped != null) return mapped;
                if (sourceBone == sourceRoot || sourceBone.IsChildOf(sourceRoot))
                {
                    string relativePath = GetRelativeTransformPath(sourceRoot, sourceBone);
                    mapped = !string.IsNullOrEmpty(relativePath) ? FindRelativeTransform(cloneRoot, relativePath) : cloneRoot;
                    if (mapped != null) return mapped;
                }
                if (externalBones.TryGetValue(sourceBone, out mapped) && mapped != null) return mapped;
                GameObject created = new GameObject("BrinolixPreviewExternalBone_" + sourceBone.name);
                mapped = created.transform;
                mapped.SetParent(cloneRoot, false);
                mapped.localPosition = sourceRoot.InverseTransformPoint(sourceBone.position);
                mapped.localRotation = Quaternion.Inverse(sourceRoot.rotation) * sourceBone.rotation;
                Vector3 cloneScale = cloneRoot.lossyScale, sourceScale = sourceBone.lossyScale;
                mapped.localScale = new Vector3(Mathf.Abs(cloneScale.x) > 0.0001f ? sourceScale.x / cloneScale.x : 1f,
                    Mathf.Abs(cloneScale.y) > 0.0001f ? sourceScale.y / cloneScale.y : 1f,
                    Mathf.Abs(cloneScale.z) > 0.0001f ? sourceScale.z / cloneScale.z : 1f);
                externalBones[sourceBone] = mapped;
                return mapped;
            };

            foreach (System.Collections.Generic.KeyValuePair<Transform, Transform> item in transformMap)
            {
                if (item.Key == null || item.Value == null) continue;
                SkinnedMeshRenderer sourceRenderer = item.Key.GetComponent<SkinnedMeshRenderer>();
                SkinnedMeshRenderer cloneRenderer = item.Value.GetComponent<SkinnedMeshRenderer>();
                if (sourceRenderer == null || cloneRenderer == null) continue;
                Transform[] sourceBones = sourceRenderer.bones;
                // A null bone array produces an empty one, and null bones stay null.
                Transform[] remappedBones = new Transform[sourceBones != null ? sourceBones.Length : 0];
                for (int i = 0; i < remappedBones.Length; i++) remappedBones[i] = resolveBone(sourceBones[i]);
                cloneRenderer.bones = remappedBones;
                cloneRenderer.rootBone = resolveBone(sourceRenderer.rootBone);
                cloneRenderer.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// Leaves the clone as inert geometry: Transforms, mesh components and LOD groups stay,
        /// Animators and other Behaviours are disabled so only SyncAlternatePreviewPose moves
        /// bones, and every other component, colliders and rigidbodies included, is destroyed. A
        /// component that refuses destruction is logged and the loop continues.
        /// </summary>
        private static void StripAlternatePreviewComponents(GameObject root)
        {
            if (root == null) return;
            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null || component is Transform || component is MeshFilter || component is MeshRenderer || component is SkinnedMeshRenderer || component is LODGroup) continue;
                Animator animator = component as Animator;
                if (animator != null) { animator.enabled = false; continue; }
                Behaviour behaviour = component as Behaviour;
                if (behaviour != null) { behaviour.enabled = false; continue; }
                try { UnityEngine.Object.DestroyImmediate(component); }
                catch (Exception exception) { CyviLioPlugin.Log("Could not strip alternate preview component " + component.GetType().FullName + ": " + exception.Message); }
            }
        }

        /// <summary>
        /// Rebuilds mesh components on each mapped target from its source: mesh filters, skinned
        /// renderers with bones found through the map or by name under the mapped root, blend shape
        /// weights copied index by index, and mesh renderers with their materials, then shared
        /// settings. A bone found neither way stays null.
        /// </summary>
        private static void CopyPreviewRenderers(Transform sourceRoot, System.Collections.Generic.Dictionary<Transform, Transform> transformMap)
        {
            Transform mappedRoot = null;
            if (sourceRoot != null) transformMap.TryGetValue(sourceRoot, out mappedRoot);
            foreach (System.Collections.Generic.KeyValuePair<Transform, Transform> item in transformMap)
            {
                Transform source = item.Key, target = item.Value;
                if (source == null || target == null) continue;

                MeshFilter sourceMeshFilter = source.GetComponent<MeshFilter>();
                if (sourceMeshFilter != null) target.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceMeshFilter.sharedMesh;

                SkinnedMeshRenderer sourceSkinned = source.GetComponent<SkinnedMeshRenderer>();
                if (sourceSkinned != null)
                {
                    SkinnedMeshRenderer targetSkinned = target.gameObject.AddComponent<SkinnedMeshRenderer>();
                    targetSkinned.sharedMesh = sourceSkinned.sharedMesh;
                    targetSkinned.sharedMaterials = sourceSkinned.sharedMaterials;
                    targetSkinned.quality = sourceSkinned.quality;
                    targetSkinned.updateWhenOffscreen = true;
                    targetSkinned.skinnedMotionVectors = sourceSkinned.skinnedMotionVectors;
                    targetSkinned.localBounds = sourceSkinned.localBounds;

                    Transform[] sourceBones = sourceSkinned.bones;
                    Transform[] remappedBones = new Transform[sourceBones.Length];
                    for (int i = 0; i < sourceBones.Length; i++)
                    {
                        Transform mapped;
                        if (sourceBones[i] != null && transformMap.TryGetValue(sourceBones[i], out mapped)) remappedBones[i] = mapped;
                        else if (sourceBones[i] != null) remappedBones[i] = FindDeepChild(mappedRoot, sourceBones[i].name);
                    }
                    targetSkinned.bones = remappedBones;
                    Transform mappedRootBone;
                    if (sourceSkinned.rootBone != null && transformMap.TryGetValue(sourceSkinned.rootBone, out mappedRootBone)) targetSkinned.rootBone = mappedRootBone;
                    else if (sourceSkinned.rootBone != null) targetSkinned.rootBone = FindDeepChild(mappedRoot, sourceSkinned.rootBone.name);
                    if (sourceSkinned.sharedMesh != null)
                    {
                        for (int i = 0; i < sourceSkinned.sharedMesh.blendShapeCount; i++)
                            targetSkinned.SetBlendShapeWeight(i, sourceSkinned.GetBlendShapeWeight(i));
                    }
                    CopyPreviewRendererSettings(sourceSkinned, targetSkinned, transformMap);
                }

                MeshRenderer sourceMesh = source.GetComponent<MeshRenderer>();
                if (sourceMesh != null)
                {
                    MeshRenderer targetMesh = target.gameObject.AddComponent<MeshRenderer>();
                    targetMesh.sharedMaterials = sourceMesh.sharedMaterials;
                    CopyPreviewRendererSettings(sourceMesh, targetMesh, transformMap);
                }
            }
        }

        /// <summary>
        /// Copies draw settings from one renderer to another; forceRenderingOff is always cleared.
        /// The probe anchor is remapped only when its source is in the map; otherwise the target
        /// keeps its own.
        /// </summary>
        private static void CopyPreviewRendererSettings(Renderer source, Renderer target, System.Collections.Generic.Dictionary<Transform, Transform> transformMap)
        {
            target.enabled = source.enabled;
            target.forceRenderingOff = false;
            target.shadowCastingMode = source.shadowCastingMode;
            target.receiveShadows = source.receiveShadows;
            target.lightProbeUsage = source.lightProbeUsage;
            target.reflectionProbeUsage = source.reflectionProbeUsage;
            target.motionVectorGenerationMode = source.motionVectorGenerationMode;
            target.sortingLayerID = source.sortingLayerID;
            target.sortingOrder = source.sortingOrder;
            target.renderingLayerMask = source.renderingLayerMask;
            target.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
            Transform mappedAnchor;
            if (source.probeAnchor != null && transformMap.TryGetValue(source.probeAnchor, out mappedAnchor)) target.probeAnchor = mappedAnchor;
        }

        /// <summary>
        /// Depth-first search that includes root; the first exact, case-sensitive match wins, so
        /// with duplicate names the earliest branch decides.
        /// </summary>
        private static Transform FindDeepChild(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            if (string.Equals(root.name, name, StringComparison.Ordinal)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = FindDeepChild(root.GetChild(i), name);
                if (child != null) return child;
            }
            return null;
        }

        /// <summary>
        /// Looks up the VRM controller type by full name, finds the instance for player through its
        /// static FindInstance(Player), and returns what GetGameObject gives. An IsDisplayed
        /// property that reads false yields null; a missing property is treated as displayed. Any
        /// exception, such as more than one GetGameObject overload, is logged and yields null.
        /// </summary>
        private static GameObject TryGetDisplayedVrmObject(Player player)
        {
            try
            {
                Type controllerType = AccessTools.TypeByName("EnhancedValheimVRM.VrmController");
                if (controllerType == null) return null;
                MethodInfo findInstance = controllerType.GetMethod("FindInstance", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Player) }, null);
                if (findInstance == null) return null;
                object controller = findInstance.Invoke(null, new object[] { player });
                if (controller == null) return null;

                // A controller may exist without a displayed avatar; skip it then.
                PropertyInfo displayedProperty = controller.GetType().GetProperty("IsDisplayed", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (displayedProperty != null)
                {
                    object displayed = displayedProperty.GetValue(controller, null);
                    if (displayed is bool && !((bool)displayed)) return null;
                }

                MethodInfo getGameObject = controller.GetType().GetMethod("GetGameObject", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                return getGameObject != null ? getGameObject.Invoke(controller, null) as GameObject : null;
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("VRM preview model lookup failed: " + exception.Message);
                return null;
            }
        }


        /// <summary>
        /// Reapplies the VRM hiding every frame to renderers under the "Character" clone but
        /// outside the alternate root. The log line fires only on frames divisible by 120, so at
        /// most once per 120 frames.
        /// </summary>
        private static void SuppressOutsideVRMPreviewRenderers()
        {
            if (Holder == null || AlternateVisualRoot == null) return;
            Transform clone = Holder.transform.Find("Character");
            if (clone == null) return;
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            int suppressed = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.transform == AlternateVisualRoot || renderer.transform.IsChildOf(AlternateVisualRoot)) continue;
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
                suppressed++;
            }
            if (suppressed > 0 && Time.frameCount % 120 == 0)
                CyviLioPlugin.Log("[Preview] VRM frame guard suppressed " + suppressed + " renderer(s) outside the cloned VRM root.");
        }

        /// <summary>
        /// Slash path from root down to target: root A and target A/B/C give "B/C". A target equal
        /// to root gives an empty string and one outside root gives null, and both callers handle
        /// the two alike.
        /// </summary>
        private static string GetRelativeTransformPath(Transform root, Transform target)
        {
            if (root == null || target == null || (target != root && !target.IsChildOf(root))) return null;
            if (target == root) return string.Empty;
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            Transform cursor = target;
            while (cursor != null && cursor != root)
            {
                parts.Add(cursor.name);
                cursor = cursor.parent;
            }
            if (cursor != root) return null;
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Follows a path like "B/C" one segment at a time; each segment takes the first child with
        /// that exact name. An empty path returns root; any missing segment returns null.
        /// </summary>
        private static Transform FindRelativeTransform(Transform root, string path)
        {
            if (root == null) return null;
            if (string.IsNullOrEmpty(path)) return root;
            Transform cursor = root;
            string[] names = path.Split('/');
            for (int i = 0; i < names.Length; i++)
            {
                Transform child = null;
                for (int childIndex = 0; childIndex < cursor.childCount; childIndex++)
                {
                    Transform candidate = cursor.GetChild(childIndex);
                    if (string.Equals(candidate.name, names[i], StringComparison.Ordinal)) { child = candidate; break; }
                }
                if (child == null) return null;
                cursor = child;
            }
            return cursor;
        }

        /// <summary>
        /// Children are destroyed from last to first, so indices of those not yet visited stay
        /// valid.
        /// </summary>
        private static void ClearPreviewSocketChildren(Transform socket)
        {
            if (socket == null) return;
            for (int i = socket.childCount - 1; i >= 0; i--)
            {
                Transform child = socket.GetChild(i);
                if (child != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        /// Copies hair, beard and skin fields by name from source to target, walking the runtime
        /// type up through each Character-derived level with DeclaredOnly so every field is seen
        /// once. "m_hairColor" qualifies as "m_haircolor" holds both "hair" and "color". Readonly
        /// and static fields are skipped, and a value is set only when it fits the field type.
        /// Matching fields of the two m_playerProfile objects follow with a narrower name list;
        /// per-field failures are ignored.
        /// </summary>
        private static void CopyCharacterAppearance(Player source, Player target)
        {
            if (source == null || target == null) return;
            try
            {
                Type type = source.GetType();
                while (type != null && typeof(Character).IsAssignableFrom(type))
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        string n = field.Name.ToLowerInvariant();
                        bool appearanceField = (n.Contains("hair") && (n.Contains("color") || n.Contains("item") || n.Contains("selected") || n.Contains("hash")))
                            || (n.Contains("skin") && n.Contains("color"))
                            || (n.Contains("beard") && (n.Contains("color") || n.Contains("item") || n.Contains("selected") || n.Contains("hash")));
                        if (!appearanceField || field.IsInitOnly || field.IsStatic) continue;
                        try
                        {
                            object value = field.GetValue(source);
                            if (value == null || field.FieldType.IsInstanceOfType(value)) field.SetValue(target, value);
                        }
                        catch { }
                    }
                    type = type.BaseType;
                }

                object sourceProfile = null, targetProfile = null;
                FieldInfo profileField = AccessTools.Field(typeof(Player), "m_playerProfile");
                if (profileField != null) { sourceProfile = profileField.GetValue(source); targetProfile = profileField.GetValue(target); }
                if (sourceProfile != null && targetProfile != null)
                {
                    FieldInfo[] fields = sourceProfile.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        string n = field.Name.ToLowerInvariant();
                        if (!((n.Contains("haircolor") || n.Contains("skincolor") || n.Contains("hairitem") || n.Contains("selectedhair") || n.Contains("beardcolor") || n.Contains("bearditem")) && !field.IsInitOnly && !field.IsStatic)) continue;
                        try
                        {
                            object value = field.GetValue(sourceProfile);
                            if (value == null || field.FieldType.IsInstanceOfType(value)) field.SetValue(targetProfile, value);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception exception) { CyviLioPlugin.Log("Preview character appearance copy failed: " + exception.Message); }
        }

        /// <summary>
        /// Advances each active animator 40 steps of 0.25 seconds, ten seconds of animation, so the
        /// preview does not start at time zero of its entry states.
        /// </summary>
        private static void SkipIntro(GameObject model)
        {
            Animator[] animators = model.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) continue;
                for (int step = 0; step < 40; step++) animator.Update(0.25f);
            }
        }

        /// <summary>
        /// Mirrors the live player's "statei" integer and "statef" float animator parameters into
        /// the preview Animator on every native-mode frame. A missing field or animator returns
        /// quietly.
        /// </summary>
        private static void CopyHoldPose(Player player)
        {
            try
            {
                FieldInfo playerAnimatorField = AccessTools.Field(typeof(Character), "m_animator");
                Animator sourceAnimator = playerAnimatorField != null ? playerAnimatorField.GetValue(player) as Animator : null;
                if (Animator == null || sourceAnimator == null) return;
                int stateIndex = Animator.StringToHash("statei");
                int stateFraction = Animator.StringToHash("statef");
                float fraction = sourceAnimator.GetFloat(stateFraction);
                int state = sourceAnimator.GetInteger(stateIndex);
                Animator.SetFloat(stateFraction, fraction);
                Animator.SetInteger(stateIndex, state);
            }
            catch { }
        }

        /// <summary>
        /// Skipped for VRM. Armor slots go first, then cape and accessories, then belt visibility,
        /// which can replace the utility set just before, and finally the extra utility visuals on
        /// Vis.
        /// </summary>
        internal static void ApplyChosenAppearance(Player player)
        {
            if (Vis == null || player == null) return;
            if (string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase)) return;
            ApplySimpleVisual(player, "m_helmetItem", LanmelinAppearanceSlot.Head);
            ApplySimpleVisual(player, "m_chestItem", LanmelinAppearanceSlot.Chest);
            ApplySimpleVisual(player, "m_legItem", LanmelinAppearanceSlot.Legs);
            ApplyCapeVisual(player);
            ApplyAccessoryVisual(player);
            ApplyPreviewNativeBeltVisibility(player);
            LanmelinOtherUtilityVisuals.RefreshPreview(Vis);
        }

        /// <summary>
        /// No entry or a hidden entry gives an empty prefab, clearing the slot even with an item
        /// equipped. Otherwise the entry's prefab is shown when an item is equipped or
        /// AppearanceWithoutEquipment is on, else the equipped item's own prefab. Example: entry
        /// prefab set, slot empty, setting off: the empty string is passed and nothing shows.
        /// </summary>
        private static void ApplySimpleVisual(Player player, string fieldName, LanmelinAppearanceSlot slot)
        {
            ItemDrop.ItemData item = ValheimAccess.GetEquipmentItem(player, fieldName);
            LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetSlot(slot);
            string prefab = string.Empty;
            if (entry != null && !entry.Hidden)
            {
                if (!string.IsNullOrEmpty(entry.Prefab) && (item != null || CyviLioPlugin.AppearanceWithoutEquipment.Value))
                    prefab = entry.Prefab;
                else if (item != null)
                    prefab = ItemUtility.PrefabName(item);
            }
            // Prefab names go in as strings; InvokeVisEquipmentMethod hashes them when the setter
            // takes an int.
            if (slot == LanmelinAppearanceSlot.Head) InvokeVisEquipmentMethod("SetHelmetItem", prefab);
            else if (slot == LanmelinAppearanceSlot.Chest) InvokeVisEquipmentMethod("SetChestItem", prefab);
            else if (slot == LanmelinAppearanceSlot.Legs) InvokeVisEquipmentMethod("SetLegItem", prefab);
        }

        private static void ApplyCapeVisual(Player player)
        {
            ItemDrop.ItemData item = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
            LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetSlot(LanmelinAppearanceSlot.Cape);
            string prefab = string.Empty;
            int variant = 0;
            if (entry != null && !entry.Hidden)
            {
                if (!string.IsNullOrEmpty(entry.Prefab) && (item != null || CyviLioPlugin.AppearanceWithoutEquipment.Value))
                {
                    prefab = entry.Prefab;
                    variant = entry.Variant;
                }
                else if (item != null)
                {
                    prefab = ItemUtility.PrefabName(item);
                    variant = item.m_variant;
                }
            }
            // Passes the variant and a constant 1 as extra arguments, so only a three-parameter
            // SetShoulderItem overload matches.
            InvokeVisEquipmentMethod("SetShoulderItem", prefab, variant, 1);
        }

        /// <summary>
        /// With the appearance panel on, the utility hash follows BeltStrength rules: an empty slot
        /// shows BeltStrength when its appearance is visible, or when a custom BeltStrength is
        /// equipped and neither hidden nor covered by another waist appearance; an equipped
        /// BeltStrength prefab is cleared when its appearance is hidden or another waist appearance
        /// is visible. Otherwise the equipped item's prefab hash stands. Example: empty slot with a
        /// visible BeltStrength appearance gives the BeltStrength hash.
        /// </summary>
        private static void ApplyAccessoryVisual(Player player)
        {
            ItemDrop.ItemData utility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            ItemDrop.ItemData trinket = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
            int utilityHash = utility != null && utility.m_shared != null ? ItemUtility.PrefabName(utility).GetStableHashCode() : 0;
            if (CyviLioPlugin.ShowAppearancePanel != null && CyviLioPlugin.ShowAppearancePanel.Value)
            {
                int beltHash = "BeltStrength".GetStableHashCode();
                string utilityPrefab = utility != null && utility.m_shared != null ? ItemUtility.PrefabName(utility) ?? string.Empty : string.Empty;
                bool beltVisible = LanmelinAppearanceController.HasVisibleBeltStrengthAppearance();
                bool beltHidden = LanmelinAppearanceController.IsBeltStrengthAppearanceHidden();
                bool otherWaistVisible = LanmelinAppearanceController.HasVisibleNonBeltWaistAppearance();
                bool customBeltStrengthActive = LanmelinAppearanceController.HasEquippedCustomBeltStrength(player);
                if (utility == null && (beltVisible || (customBeltStrengthActive && !beltHidden && !otherWaistVisible))) utilityHash = beltHash;
                else if (LanmelinAppearanceController.IsBeltStrengthPrefab(utilityPrefab) && (beltHidden || otherWaistVisible)) utilityHash = 0;
            }
            InvokeVisEquipmentMethod("SetUtilityItem", utilityHash);
            // The trinket goes by name; an empty string clears it.
            string trinketPrefab = trinket != null ? ItemUtility.PrefabName(trinket) : string.Empty;
            InvokeVisEquipmentMethod("SetTrinketItem", trinketPrefab ?? string.Empty);
        }

        /// <summary>
        /// Invokes the first overload of methodName on Vis whose parameter count matches and whose
        /// parameters accept the supplied values. Ints and strings convert both ways: 0 becomes an
        /// empty string and other ints their decimal text, while a string becomes its stable hash
        /// and an empty one 0. Example: "" for an int parameter passes 0. When several overloads
        /// fit, whichever GetMethods lists first wins; when none fits, nothing happens and nothing
        /// is logged.
        /// </summary>
        private static void InvokeVisEquipmentMethod(string methodName, params object[] supplied)
        {
            if (Vis == null || string.IsNullOrEmpty(methodName)) return;
            try
            {
                MethodInfo[] methods = Vis.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    if (method.Name != methodName) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != supplied.Length) continue;
                    object[] converted = new object[supplied.Length];
                    bool usable = true;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type p = parameters[i].ParameterType; object value = supplied[i];
                        if (p == typeof(string))
                        {
                            if (value is string) converted[i] = value;
                            else if (value is int) { int number = (int)value; converted[i] = number == 0 ? string.Empty : number.ToString(); }
                            else { usable = false; break; }
                        }
                        else if (p == typeof(int))
                        {
                            if (value is int) converted[i] = (int)value;
                            else if (value is string) { string s = (string)value; converted[i] = string.IsNullOrEmpty(s) ? 0 : s.GetStableHashCode(); }
                            else { usable = false; break; }
                        }
                        else if (p == typeof(bool) && value is bool) converted[i] = (bool)value;
                        else if (value != null && p.IsInstanceOfType(value)) converted[i] = value;
                        else if (value == null && !p.IsValueType) converted[i] = null;
                        else { usable = false; break; }
                    }
                    if (!usable) continue;
                    method.Invoke(Vis, converted);
                    return;
                }
            }
            catch (Exception exception) { CyviLioPlugin.Log("Appearance preview visual invoke failed: " + methodName + " / " + exception.Message); }
        }

        /// <summary>
        /// Matches by exact type name rather than type, including inactive children; a failed
        /// removal is logged and skipped.
        /// </summary>
        private static void StripPreviewEffectAreas(GameObject root)
        {
            if (root == null) return;
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || !string.Equals(behaviour.GetType().Name, "EffectArea", StringComparison.Ordinal)) continue;
                try { UnityEngine.Object.DestroyImmediate(behaviour); }
                catch (Exception exception) { CyviLioPlugin.Log("Could not strip preview EffectArea component: " + exception.Message); }
            }
        }

        /// <summary>
        /// Removes Character components first, then every other MonoBehaviour from the player's
        /// assembly except VisEquipment and ZNetView, then all colliders and rigidbodies. The
        /// behaviour sweep runs twice with a fresh list each time, so anything still present after
        /// the first pass gets a second attempt. MonoBehaviours from other assemblies stay.
        /// </summary>
        private static void Strip(GameObject model)
        {
            Assembly playerAssembly = typeof(Player).Assembly;
            Character[] characters = model.GetComponentsInChildren<Character>(true);
            for (int i = 0; i < characters.Length; i++) if (characters[i] != null) UnityEngine.Object.DestroyImmediate(characters[i]);
            for (int pass = 0; pass < 2; pass++)
            {
                MonoBehaviour[] behaviours = model.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (behaviour != null && behaviour.GetType().Assembly == playerAssembly && !(behaviour is VisEquipment) && !(behaviour is ZNetView))
                        UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            Collider[] colliders = model.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null) UnityEngine.Object.DestroyImmediate(colliders[i]);
            Rigidbody[] bodies = model.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++) if (bodies[i] != null) UnityEngine.Object.DestroyImmediate(bodies[i]);
        }

        /// <summary>
        /// Size is double Aspect, clamped to 64–1024 wide and 64–2048 high: 145 by 272 gives 290 by
        /// 544. A new texture with a 24-bit depth buffer is made only when missing or resized, and
        /// is attached to Camera with aspect 290/544 ≈ 0.533.
        /// </summary>
        private static void EnsureTexture()
        {
            int w = Mathf.Clamp(Mathf.RoundToInt(Aspect.x * 2f), 64, 1024), h = Mathf.Clamp(Mathf.RoundToInt(Aspect.y * 2f), 64, 2048);
            if (TextureValue == null || TextureValue.width != w || TextureValue.height != h)
            {
                ReleaseTexture();
                TextureValue = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
                TextureValue.name = "CyviLio_AppearancePreview";
                TextureValue.Create();
                if (Camera != null) { Camera.targetTexture = TextureValue; Camera.aspect = (float)w / h; }
            }
        }

        /// <summary>
        /// The camera is detached first so it never targets a released texture; then GPU memory is
        /// released and the object destroyed.
        /// </summary>
        private static void ReleaseTexture()
        {
            if (Camera != null) Camera.targetTexture = null;
            if (TextureValue != null) { try { TextureValue.Release(); } catch { } UnityEngine.Object.Destroy(TextureValue); TextureValue = null; }
        }

        /// <summary>
        /// Releases the texture, clears extra utility visuals while Vis still exists, destroys
        /// Holder and resets every per-build field. Yaw, Zoom, LastConfigZoom and Failed are kept;
        /// Clear also resets Failed. Object.Destroy takes effect at the end of the frame, while the
        /// static references are dropped at once.
        /// </summary>
        internal static void Destroy()
        {
            ReleaseTexture();
            try { if (Vis != null) LanmelinOtherUtilityVisuals.Clear(Vis); }
            catch { }
            if (Holder != null) UnityEngine.Object.Destroy(Holder);
            Holder = null; Model = null; HasStableFraming = false; StableFramingTarget = Vector3.zero; StableFramingBaseDistance = 0f; AlternateVisualRoot = null; AlternateSourceRoot = null; AlternateTransformMap = new System.Collections.Generic.Dictionary<Transform, Transform>(); LastAlternatePoseSyncFrame = -1; AlternateModelUsesFrozenPose = false; LastAppliedSourceModel = -1; LastNativeVisualSignature = int.MinValue; PreviewRefreshPending = false; PreviewRefreshNotBeforeFrame = -1; ActivePreviewMode = ""; RequestedPreviewMode = ""; Animator = null; Vis = null; Camera = null; LastFrame = -10;
        }
    }
}
