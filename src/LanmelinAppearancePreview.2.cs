/*
 * Renders the local player's look into an off-screen RenderTexture by building a stripped copy of
 * the player prefab far from the scene, lighting it and aiming a dedicated camera at it. Update is
 * the per-frame entry: it rebuilds when the configured mode changes or a deferred VRM refresh
 * falls due, creates the preview lazily through Create, then either mirrors the live VRM clone's
 * pose or re-applies the player's model index, equipment visuals, colors and hold pose. For the
 * VRM and Valkyr modes, Create clones the live alternate model under the dummy, maps source to
 * clone transforms, rewires skinned bones and equipment sockets onto the clone and hides native
 * renderers. All state sits in static fields that Destroy resets together, and Tick switches the
 * camera off once no call has marked the current or previous frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    internal static class LanmelinAppearancePreview
    {
        /// <summary>
        /// Root that owns the dummy player, camera and light; while it is null, Update calls
        /// Create, and destroying it removes the whole preview at once.
        /// </summary>
        private static UnityEngine.GameObject Holder;
        /// <summary>
        /// Transform that rotation and framing act on: the dummy player's root, or the cloned
        /// alternate visual once one replaces the native body.
        /// </summary>
        private static UnityEngine.Transform Model;
        /// <summary>
        /// Frame on which the camera was last enabled; the start value of -10 makes Tick's "more
        /// than one frame ago" test true before anything has rendered.
        /// </summary>
        private static int LastFrame = -10;
        /// <summary>
        /// Mode actually built; it stays "バニラ" when an alternate mode was requested but its clone
        /// could not be created, so it can differ from RequestedPreviewMode.
        /// </summary>
        private static string ActivePreviewMode = "";
        /// <summary>
        /// Config mode captured at creation; Update compares it with the live config value and
        /// rebuilds when they differ.
        /// </summary>
        private static string RequestedPreviewMode = "";
        /// <summary>
        /// Root of the cloned alternate model under the dummy player; the renderer-hiding helpers
        /// never touch anything at or below it.
        /// </summary>
        private static Transform AlternateVisualRoot;
        /// <summary>
        /// Live alternate model that the clone mirrors; its transforms are the keys of
        /// AlternateTransformMap.
        /// </summary>
        private static Transform AlternateSourceRoot;
        /// <summary>
        /// Valkyr model root and native visual found on the preview player, cached so the
        /// parameterless suppress overload can hide them again without searching.
        /// </summary>
        private static Transform NativeValkyrPreviewRoot;
        private static GameObject NativeValkyrPreviewVisual;
        /// <summary>
        /// Source-to-clone transform pairs built by hierarchy position; used both to rewire skinned
        /// bones and to copy poses each frame.
        /// </summary>
        private static Dictionary<Transform, Transform> AlternateTransformMap = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Frame of the last pose copy, so SyncAlternatePreviewPose does its work at most once per
        /// frame.
        /// </summary>
        private static int LastAlternatePoseSyncFrame = -1;
        /// <summary>
        /// Set once an alternate clone is built; Update then skips copying the player's hold-pose
        /// animator parameters.
        /// </summary>
        private static bool AlternateModelUsesFrozenPose;
        /// <summary>
        /// Last model index pushed to the preview (0 or 1 after clamping); -1 makes the first
        /// ApplySourceModel call apply unconditionally.
        /// </summary>
        private static int LastAppliedSourceModel = -1;
        // Signature of the player's visible-equipment state; the native visual
        // setup on the preview runs only when it changes.
        private static int LastNativeVisualSignature = int.MinValue;
        /// <summary>
        /// Animator that receives copied hold-pose parameters: the first dummy animator with a
        /// controller, or the clone's animator in alternate modes.
        /// </summary>
        private static Animator Animator;
        /// <summary>
        /// Equipment-visual component on the dummy; Create treats its absence as fatal, and most
        /// apply methods return early without it.
        /// </summary>
        private static VisEquipment Vis;
        private static Camera Camera;
        /// <summary>
        /// Backing field of Texture; created by EnsureTexture and released only through
        /// ReleaseTexture.
        /// </summary>
        private static RenderTexture TextureValue;
        /// <summary>
        /// Panel size used only to size the render texture, at twice these values.
        /// </summary>
        private static Vector2 Aspect = new Vector2(145f, 272f);
        /// <summary>
        /// Model yaw in degrees; kept across rebuilds, so a recreated preview is instantiated
        /// facing the same way.
        /// </summary>
        private static float Yaw = -18f;
        /// <summary>
        /// Zoom factor held in 0.5..3; camera distance is the stable base distance divided by it.
        /// </summary>
        private static float Zoom = 1f;
        /// <summary>
        /// Last config zoom Update has adopted; the start value lies outside the clamped range, so
        /// it never matches a real config value.
        /// </summary>
        private static float LastConfigZoom = -999f;
        /// <summary>
        /// Set when creation fails; Update then does nothing until Clear resets it, which a mode
        /// change triggers.
        /// </summary>
        private static bool Failed;
        /// <summary>
        /// Once true, FrameCameraToModel reuses StableFramingTarget and StableFramingBaseDistance
        /// instead of measuring the model again.
        /// </summary>
        private static bool HasStableFraming;
        private static Vector3 StableFramingTarget;
        private static float StableFramingBaseDistance;
        /// <summary>
        /// Set by Invalidate; Update rebuilds the VRM preview once Time.frameCount reaches
        /// PreviewRefreshNotBeforeFrame.
        /// </summary>
        private static bool PreviewRefreshPending;
        private static int PreviewRefreshNotBeforeFrame = -1;
        /// <summary>
        /// World position of the dummy; the default camera target, the light and the fallback
        /// bounds are all offsets from it.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 5000f, 0f);
        /// <summary>
        /// Vertical field of view of the preview camera, in degrees.
        /// </summary>
        private const float FieldOfView = 26f;
        private const float DefaultYaw = -18f;

        /// <summary>
        /// Current render texture; null until Update has run EnsureTexture, and a new object
        /// whenever the size changes or the preview is rebuilt.
        /// </summary>
        internal static RenderTexture Texture
        {
            get { return TextureValue; }
        }

        internal static void SetAspect(Vector2 size)
        {
        }

        /// <summary>
        /// Hashes prefab, variant, quality and equipped flag of the six rendered
        /// equipment slots and of the extra utility slots.
        /// </summary>
        private static int GetNativeVisualSignature(Player player)
        {
            // Each value v is mixed in as hash * 31 + v with wrapping int overflow, so slot order
            // matters; one empty slot turns 17 into 17 * 31^4 = 15699857 through its four zeros.
            int hash = 17;
            string[] slots = {
                "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem",
                "m_utilityItem", "m_trinketItem"
            };
            for (int i = 0; i < slots.Length; i++)
            {
                ItemDrop.ItemData item = ValheimAccess.GetEquipmentItem(player, slots[i]);
                string prefab = item != null ? ItemUtility.PrefabName(item) : null;
                // Empty slots contribute 0 for every part, so unequipping changes the signature
                // just as equipping does.
                hash = hash * 31 + (!string.IsNullOrEmpty(prefab) ? prefab.GetStableHashCode() : 0);
                hash = hash * 31 + ((item != null) ? item.m_variant : 0);
                hash = hash * 31 + ((item != null) ? item.m_quality : 0);
                hash = hash * 31 + ((item != null && item.m_equipped) ? 1 : 0);
            }
            // Extra utility slots are mixed in after the six fixed slots; a player without slot
            // state adds nothing more.
            PlayerSlots slot = SlotState.Get(player);
            if (slot != null && slot.Utilities != null)
            {
                for (int i = 0; i < slot.Utilities.Length; i++)
                {
                    ItemDrop.ItemData item = slot.Utilities[i] != null ? slot.Utilities[i].Item : null;
                    string prefab = item != null ? ItemUtility.PrefabName(item) : null;
                    hash = hash * 31 + (!string.IsNullOrEmpty(prefab) ? prefab.GetStableHashCode() : 0);
                    hash = hash * 31 + ((item != null) ? item.m_variant : 0);
                    hash = hash * 31 + ((item != null) ? item.m_quality : 0);
                    hash = hash * 31 + ((item != null && item.m_equipped) ? 1 : 0);
                }
            }
            return hash;
        }

        internal static void Update(Player player)
        {
            if (player == null) return;
            // A missing config entry or an empty value falls back to "バニラ".
            string selectedMode = CyviLioPlugin.AppearancePreviewModel != null ? CyviLioPlugin.AppearancePreviewModel.Value : "バニラ";
            if (string.IsNullOrEmpty(selectedMode)) selectedMode = "バニラ";

            // Recreate the preview immediately when the configured mode changes.
            if (Holder != null && !string.Equals(RequestedPreviewMode, selectedMode, StringComparison.Ordinal))
            {
                // Clear rather than Destroy, so a mode switch also resets Failed; this runs before
                // the Failed check and gives each new mode one more creation attempt.
                Clear();
            }

            // After a failed Create the preview stays off until a mode change calls Clear.
            if (Failed) return;
            try
            {
                // Rebuild a VRM preview once a pending refresh is due, keeping the
                // current zoom.
                if (PreviewRefreshPending && Holder != null && Time.frameCount >= PreviewRefreshNotBeforeFrame && string.Equals(selectedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                {
                    // Create resets Zoom to the config value, so the current zoom is saved first
                    // and restored after the rebuild.
                    float preservedZoom = Zoom;
                    PreviewRefreshPending = false;
                    Clear();
                    // If the rebuild fails, nothing else runs this frame; Create has already set
                    // Failed where it applies.
                    if (!Create(player)) return;
                    Zoom = Mathf.Clamp(preservedZoom, 0.5f, 3f);
                    // Recording the current config zoom stops the config check below from
                    // replacing the restored zoom on this frame.
                    LastConfigZoom = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
                }
                else if (!string.Equals(selectedMode, "VRM", StringComparison.OrdinalIgnoreCase))
                    PreviewRefreshPending = false;

                // Create fills Holder, Camera and Vis; when it returns false nothing else runs
                // this frame.
                if (Holder == null && !Create(player)) return;
                EnsureTexture();
                // The config zoom wins only when the config value changes: with config 1 and
                // AdjustZoom moving to 1.5, Zoom stays 1.5 until the config is edited, say to 2.
                float configZoom = Mathf.Clamp((CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f), 0.5f, 3f);
                if (!Mathf.Approximately(configZoom, LastConfigZoom))
                {
                    Zoom = configZoom;
                    LastConfigZoom = configZoom;
                }

                // The built mode, not the config value, picks the path, so a VRM request that fell
                // back to the vanilla body is updated as vanilla.
                bool usingAlternatePreview = string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase);
                if (usingAlternatePreview)
                {
                    // The VRM clone follows the live avatar's local bone transforms, and native
                    // renderers are hidden again every frame in case something re-enabled them.
                    SyncAlternatePreviewPose();
                    SuppressNativeAlternatePreviewVisuals();
                }

                if (!usingAlternatePreview)
                {
                    ApplySourceModel(player);

                    // Re-run the native visual-equipment setup on the preview only
                    // when the player's equipped visual state changed.
                    int nativeVisualSignature = GetNativeVisualSignature(player);
                    if (nativeVisualSignature != LastNativeVisualSignature)
                    {
                        // Runs the game's setup method on the real player against the preview's
                        // VisEquipment; if it throws, the outer catch logs it and the stored
                        // signature stays old, so the next Update retries.
                        MethodInfo setupVisEquipment = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
                        if (setupVisEquipment != null && Vis != null)
                            setupVisEquipment.Invoke(player, new object[] { Vis, false });
                        LastNativeVisualSignature = nativeVisualSignature;
                    }

                    // Runs after the native setup so the chosen appearance overrides what that
                    // setup placed on the preview.
                    try { ApplyChosenAppearance(player); }
                    catch (Exception exception) { CyviLioPlugin.Log("Appearance preview visual overlay failed: " + exception); }

                    // Keep the preview body's skin and hair colors in sync with the player.
                    try { CopyPreviewSkinAndHairColors(player); }
                    catch (Exception exception) { CyviLioPlugin.Log("Preview skin/hair color sync failed: " + exception.Message); }

                    // Mirror the player's held-item animation state unless the
                    // alternate model uses a frozen pose.
                    if (!AlternateModelUsesFrozenPose)
                        CopyHoldPose(player);
                }

                // Framing is re-applied from cached values each frame, and marking LastFrame keeps
                // Tick from disabling the camera before the next Update.
                if (Camera != null && TextureValue != null)
                {
                    FrameCameraToModel();
                    Camera.enabled = true;
                    LastFrame = Time.frameCount;
                }
            }
            catch (Exception exception)
            {
                // Reflection wraps errors in an invocation exception, so the inner exception is
                // logged when present to show the real cause; the preview objects are left in
                // place.
                CyviLioPlugin.Log("Character preview update failed; preview retained: " + (exception.InnerException != null ? exception.InnerException : exception));
            }
        }

        private static void ApplySourceModel(Player sourcePlayer)
        {
            if (sourcePlayer == null || Vis == null) return;
            try
            {
                // The model index is read through reflection on every call; only a change leads to
                // writes on the preview.
                MethodInfo getPlayerModel = AccessTools.Method(typeof(Player), "GetPlayerModel");
                if (getPlayerModel == null) return;
                object modelValue = getPlayerModel.Invoke(sourcePlayer, null);
                if (!(modelValue is int)) return;
                // Clamped to 0..1, so an index of 3 is applied as 1.
                int sourceModel = Mathf.Clamp((int)modelValue, 0, 1);
                if (sourceModel == LastAppliedSourceModel) return;

                MethodInfo setModel = AccessTools.Method(typeof(VisEquipment), "SetModel", new Type[] { typeof(int) });
                if (setModel != null) setModel.Invoke(Vis, new object[] { sourceModel });
                FieldInfo modelIndex = AccessTools.Field(typeof(VisEquipment), "m_modelIndex");
                // The field is also written directly, so the index is set even when no
                // SetModel(int) overload is found.
                if (modelIndex != null && modelIndex.FieldType == typeof(int)) modelIndex.SetValue(Vis, sourceModel);
                LastAppliedSourceModel = sourceModel;
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("Appearance preview model sync failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Copies the player's appearance fields onto the preview player, then
        /// applies the player's skin and hair colors to the preview body through
        /// the VisEquipment color setters.
        /// </summary>
        private static void CopyPreviewSkinAndHairColors(Player sourcePlayer)
        {
            if (sourcePlayer == null || Vis == null) return;
            try
            {
                // In alternate modes Model is the clone root, which has no Player component, so
                // the field copy is skipped while colors still go to Vis.
                Player previewPlayer = Model != null ? Model.GetComponent<Player>() : null;
                if (previewPlayer != null)
                    CopyCharacterAppearance(sourcePlayer, previewPlayer);

                // Read the colors from the source VisEquipment fields and apply
                // them through the matching setters.
                VisEquipment sourceVisuals = sourcePlayer.GetComponentInChildren<VisEquipment>(true);
                if (sourceVisuals == null) return;
                FieldInfo skinField = AccessTools.Field(typeof(VisEquipment), "m_skinColor");
                FieldInfo hairField = AccessTools.Field(typeof(VisEquipment), "m_hairColor");
                MethodInfo skinSetter = AccessTools.Method(typeof(VisEquipment), "SetSkinColor", new Type[] { typeof(Vector3) });
                MethodInfo hairSetter = AccessTools.Method(typeof(VisEquipment), "SetHairColor", new Type[] { typeof(Vector3) });
                if (skinField != null && skinSetter != null)
                {
                    object skin = skinField.GetValue(sourceVisuals);
                    // Only Vector3 values are applied; a field holding any other type leaves the
                    // preview's color unchanged.
                    if (skin is Vector3)
                    {
                        Vector3 skinColor = (Vector3)skin;
                        skinSetter.Invoke(Vis, new object[] { skinColor });
                    }
                }
                if (hairField != null && hairSetter != null)
                {
                    object hair = hairField.GetValue(sourceVisuals);
                    if (hair is Vector3)
                    {
                        Vector3 hairColor = (Vector3)hair;
                        hairSetter.Invoke(Vis, new object[] { hairColor });
                    }
                }
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("Preview skin/hair color copy failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Shows the native strength belt on the preview body only when the
        /// appearance panel has a visible belt appearance and a utility item is
        /// equipped; otherwise the belt is hidden.
        /// </summary>
        private static void ApplyPreviewNativeBeltVisibility(Player player)
        {
            // Nothing happens while the appearance-panel option is off or missing.
            if (player == null || Vis == null || CyviLioPlugin.ShowAppearancePanel == null
                || !CyviLioPlugin.ShowAppearancePanel.Value)
                return;
            ItemDrop.ItemData utility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            string utilityPrefab = string.Empty;
            if (utility != null && utility.m_shared != null)
            {
                // A failing name lookup leaves utilityPrefab empty, which is handled like having
                // no named utility.
                try { utilityPrefab = ItemUtility.PrefabName(utility) ?? string.Empty; } catch { }
            }
            if (!string.IsNullOrEmpty(utilityPrefab)
                && !LanmelinAppearanceController.IsBeltStrengthPrefab(utilityPrefab))
                return; // Waist state belongs to a custom utility.

            // With BeltStrength equipped and a visible belt appearance, the belt hash is applied;
            // with no utility equipped the value is 0, which hides the belt even when a belt
            // appearance exists.
            int expected = (utility != null && LanmelinAppearanceController.HasVisibleBeltStrengthAppearance())
                ? "BeltStrength".GetStableHashCode() : 0;
            try
            {
                MethodInfo setter = AccessTools.Method(typeof(VisEquipment), "SetUtilityItem", new Type[] { typeof(int) });
                // Uses the int overload, so the value is a prefab hash and 0 clears the slot.
                if (setter != null) setter.Invoke(Vis, new object[] { expected });
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("Preview native BeltStrength visibility apply failed: " + exception.Message);
            }
        }

        private static void FrameCameraToModel()
        {
            if (Camera == null || Model == null) return;
            try
            {
                if (!HasStableFraming)
                {
                    // These defaults stay in effect for "バニラ" and whenever no renderer qualifies
                    // below.
                    Vector3 headTarget = Origin + new Vector3(0f, 0.92f, 0f);
                    float vanillaBaseDistance = 5.8326674f;

                    if (ActivePreviewMode != "バニラ")
                    {
                        // Frame alternate models by their visible mesh bounds, excluding
                        // weapon props. Measured once so later pose changes cannot move
                        // the camera frame.
                        Bounds bounds = new Bounds(Model.position + Vector3.up * 0.9f, new Vector3(0.5f, 1.8f, 0.5f));
                        // The starting box is replaced by the first qualifying renderer's bounds
                        // and grown by the rest; disabled renderers and names containing weapon,
                        // sword or knife (case-insensitive, so "SwordHolder" too) are skipped.
                        bool encapsulated = false;
                        foreach (Renderer renderer in Model.GetComponentsInChildren<Renderer>(true))
                        {
                            if (renderer == null || !renderer.enabled) continue;
                            string rendererName = renderer.transform != null ? renderer.transform.name : string.Empty;
                            if (rendererName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                rendererName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                rendererName.IndexOf("knife", StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;
                            if (!encapsulated)
                            {
                                bounds = renderer.bounds;
                                encapsulated = true;
                            }
                            else bounds.Encapsulate(renderer.bounds);
                        }

                        if (encapsulated)
                        {
                            headTarget = bounds.center;
                            // A 1.8-tall, 0.5-wide bounds gives 1.8 / 0.309 ≈ 5.83 and 0.5 / 0.11
                            // ≈ 4.55; the larger, 5.83, becomes the base distance, so unusually
                            // wide models push the camera back.
                            float heightDistance = bounds.size.y / 0.309f;
                            float widthDistance = bounds.size.x / 0.11f;
                            vanillaBaseDistance = Mathf.Max(heightDistance, widthDistance);
                        }
                    }

                    StableFramingTarget = headTarget;
                    StableFramingBaseDistance = vanillaBaseDistance;
                    HasStableFraming = true;
                }

                // With base 5.83 and Zoom 2 the camera sits about 2.92 units away; the clamp keeps
                // the distance between base/3 and base*2.
                float distance = StableFramingBaseDistance / Mathf.Clamp(Zoom, 0.5f, 3.0f);
                // The camera always sits on +Z of the target looking back; turning the preview
                // rotates the model, never the camera.
                Camera.transform.position = StableFramingTarget + new Vector3(0f, 0f, distance);
                Camera.transform.LookAt(StableFramingTarget);
            }
            catch { }
        }

        internal static void AdjustZoom(float delta)
        {
            // LastConfigZoom is left alone, so Update keeps this manual zoom until the config
            // value itself changes.
            Zoom = Mathf.Clamp(Zoom + delta, 0.5f, 3.0f);
            // Re-framing and enabling here renders the change even before the next Update, and
            // LastFrame keeps Tick from switching the camera off.
            if (Camera != null)
            {
                FrameCameraToModel();
                Camera.enabled = true;
                LastFrame = Time.frameCount;
            }
        }

        internal static void RotatePreview(float deltaYaw)
        {
            // Non-finite deltas are rejected, since one NaN stored in Yaw would persist through
            // every later wrap and rotation.
            if (Model == null || float.IsNaN(deltaYaw) || float.IsInfinity(deltaYaw)) return;
            // Repeat wraps into [0, 360): 350 + 20 gives 10, and the start value -18 plus -5 gives
            // 337.
            Yaw = Mathf.Repeat(Yaw + deltaYaw, 360f);
            // In alternate modes Model is the clone root, whose rotation SyncAlternatePreviewPose
            // leaves alone because it skips the root.
            Model.rotation = Quaternion.Euler(0f, Yaw, 0f);
            if (Camera != null)
            {
                FrameCameraToModel();
                Camera.enabled = true;
                LastFrame = Time.frameCount;
            }
        }

        internal static void ResetZoomToConfig()
        {
            // Both values are set together so Update sees no config change and keeps this zoom.
            Zoom = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
            LastConfigZoom = Zoom;
            if (Camera != null)
            {
                FrameCameraToModel();
                Camera.enabled = true;
                LastFrame = Time.frameCount;
            }
        }

        internal static void Tick()
        {
            // With LastFrame 100 the camera still renders on frame 101 and is disabled on frame
            // 102; Update, zoom or rotate calls must keep marking frames for it to stay on.
            if (Camera != null && Camera.enabled && Time.frameCount - LastFrame > 1)
                Camera.enabled = false;
        }

        internal static void Invalidate()
        {
            // Only VRM previews get a deferred rebuild, checked against both the config value and
            // the mode actually built.
            if (string.Equals(CyviLioPlugin.AppearancePreviewModel != null ? CyviLioPlugin.AppearancePreviewModel.Value : "バニラ", "VRM", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase))
            {
                PreviewRefreshPending = true;
                // The rebuild waits two frames: invalidating on frame 500 makes Update rebuild on
                // frame 502 or later, and another call before then pushes the frame forward again.
                PreviewRefreshNotBeforeFrame = Time.frameCount + 2;
            }
        }

        internal static void Clear()
        {
            Destroy();
            // Destroy leaves Failed as it was; only this reset lets Update attempt Create again.
            Failed = false;
        }

        private static bool Create(Player sourcePlayer)
        {
            // Without the game's player prefab this returns false without setting Failed, so
            // Update tries again next frame.
            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null) return false;
            try
            {
                // Any previous texture is released; EnsureTexture creates a fresh one after Create
                // returns.
                ReleaseTexture();
                Holder = new GameObject("CyviLio_AppearancePreview");

                // Build the dummy player while its holder is inactive, far above
                // the world.
                Holder.SetActive(false);
                Holder.transform.position = Origin;

                // The static flag is forced on for the duration of instantiation and restored to
                // its previous value in the finally block, even when setup throws.
                FieldInfo disableInit = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
                object previousDisableInit = disableInit != null ? disableInit.GetValue(null) : null;
                if (disableInit != null) disableInit.SetValue(null, true);
                try
                {
                    // Instantiated under the inactive holder, so its components do not wake until
                    // Holder is activated below; stripping happens before that.
                    GameObject model = UnityEngine.Object.Instantiate(prefab, Origin, Quaternion.Euler(0f, Yaw, 0f), Holder.transform);
                    model.name = "Character";
                    Model = model.transform;
                    HasStableFraming = false;

                    FieldInfo visualField = AccessTools.Field(typeof(Character), "m_visual");
                    // The visual reference is read before Strip, because Strip destroys the
                    // Character component that holds it.
                    GameObject vanillaVisual = visualField != null ? visualField.GetValue(model.GetComponent<Player>()) as GameObject : null;
                    Vis = model.GetComponent<VisEquipment>();
                    Strip(model);
                    if (vanillaVisual == null) vanillaVisual = FindDeepChild(model.transform, "Visual")?.gameObject;

                    string selectedMode = CyviLioPlugin.AppearancePreviewModel != null ? CyviLioPlugin.AppearancePreviewModel.Value : "バニラ";
                    // Vanilla is assumed until an alternate clone succeeds;
                    // TryReplacePreviewVisual sets ActivePreviewMode itself on success.
                    ActivePreviewMode = "バニラ";
                    RequestedPreviewMode = selectedMode;
                    AlternateVisualRoot = null;
                    AlternateSourceRoot = null;
                    NativeValkyrPreviewRoot = null;
                    NativeValkyrPreviewVisual = null;
                    AlternateTransformMap = new Dictionary<Transform, Transform>();
                    LastAlternatePoseSyncFrame = -1;
                    AlternateModelUsesFrozenPose = false;
                    bool alternateReady = false;
                    if (!string.Equals(selectedMode, "バニラ", StringComparison.Ordinal))
                    {
                        alternateReady = TryReplacePreviewVisual(sourcePlayer, model, vanillaVisual, selectedMode);
                    }
                    if (!alternateReady)
                    {
                        if (!string.Equals(selectedMode, "バニラ", StringComparison.Ordinal))
                            CyviLioPlugin.Log("Alternate preview mode '" + selectedMode + "' could not be created; keeping the vanilla preview. See the preceding diagnostic for the cause.");
                        if (vanillaVisual == null && model.transform.Find("Visual") != null) vanillaVisual = model.transform.Find("Visual").gameObject;
                        // The vanilla fallback copies hair, beard and skin fields so the dummy
                        // matches the player.
                        CopyCharacterAppearance(sourcePlayer, model.GetComponent<Player>());
                        ActivePreviewMode = "バニラ";
                    }

                    if (Vis == null) Vis = model.GetComponent<VisEquipment>();
                    // Every animator keeps animating off-screen on normal time without firing
                    // animation events; the first with a controller becomes the hold-pose target
                    // unless a clone replaces it.
                    foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
                    {
                        if (animator == null) continue;
                        animator.updateMode = AnimatorUpdateMode.Normal;
                        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        animator.fireEvents = false;
                        if (Animator == null && animator.runtimeAnimatorController != null) Animator = animator;
                    }
                    if (AlternateVisualRoot != null)
                    {
                        // The alternate visual replaces the native model.
                        Model = AlternateVisualRoot;
                        // The animator is re-pointed to the clone's, which may be null when the
                        // clone has none.
                        Animator = AlternateVisualRoot.GetComponentInChildren<Animator>(true);
                    }

                    GameObject cameraObject = new GameObject("Camera");
                    cameraObject.transform.SetParent(Holder.transform, false);
                    Camera = cameraObject.AddComponent<Camera>();
                    Camera.clearFlags = CameraClearFlags.SolidColor;
                    // A transparent background (alpha 0) leaves only the character visible in the
                    // texture.
                    Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                    Camera.fieldOfView = FieldOfView;
                    Camera.nearClipPlane = 0.3f;
                    Camera.farClipPlane = 12f;
                    // Renders every layer except layer 5, Unity's built-in UI layer.
                    Camera.cullingMask = ~(1 << 5);
                    Camera.depth = -50f;
                    Camera.allowHDR = false;
                    Camera.allowMSAA = false;
                    // The camera starts disabled; Update enables it per frame and Tick turns it
                    // off again.
                    Camera.enabled = false;
                    // HasStableFraming was reset above, so this call measures and stores the
                    // framing; later calls only re-apply zoom to that stored frame.
                    FrameCameraToModel();

                    GameObject lightObject = new GameObject("Light");
                    lightObject.transform.SetParent(Holder.transform, false);
                    // A point light above, to the side and on the camera's +Z side of the model,
                    // with shadows off.
                    lightObject.transform.position = Origin + new Vector3(1.2f, 2.2f, 2.5f);
                    Light light = lightObject.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.range = 10f;
                    light.intensity = 1.3f;
                    light.color = new Color(1f, 0.93f, 0.82f);
                    light.shadows = LightShadows.None;

                    // Removed while the holder is still inactive, before those components would
                    // run.
                    StripPreviewEffectAreas(Holder);

                    // Activation happens after stripping; VRM suppression then hides native
                    // renderers in the now-active hierarchy.
                    Holder.SetActive(true);
                    if (string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase))
                        SuppressNativeAlternatePreviewVisuals();
                    // Called after activation because SkipIntro only advances animators that are
                    // active and enabled.
                    SkipIntro(model);
                }
                finally
                {
                    if (disableInit != null) disableInit.SetValue(null, previousDisableInit);
                }

                // Without VisEquipment nothing can be applied, so the preview is marked failed and
                // torn down; Update stops until Clear.
                if (Vis == null)
                {
                    CyviLioPlugin.Log("The player prefab has no VisEquipment; no character preview.");
                    Failed = true;
                    Destroy();
                    return false;
                }
                // Every rebuild resets zoom to the config value; Update's refresh path restores
                // the preserved zoom afterwards.
                Zoom = Mathf.Clamp(CyviLioPlugin.AppearancePreviewZoom != null ? CyviLioPlugin.AppearancePreviewZoom.Value : 1f, 0.5f, 3f);
                LastConfigZoom = Zoom;
                FrameCameraToModel();
                return true;
            }
            catch (Exception exception)
            {
                // Failed is set before Destroy, which does not reset it, so Update stops retrying.
                Failed = true;
                CyviLioPlugin.Log("Appearance preview setup failed: " + exception);
                Destroy();
                return false;
            }
        }

        /// <summary>
        /// Tries four reflection strategies in turn, returning the first result that
        /// IsValkyrBodyRootCandidate accepts: the Visual getter on the visual component,
        /// parameterless getters from a fixed name list on that assembly's components, static
        /// methods from the same list taking nothing or the player, and finally fields or
        /// properties from a second name list. Returns null when the assembly is not loaded or
        /// nothing qualifies; any reflection call that throws is skipped.
        /// </summary>
        internal static Transform TryGetValkyrPreviewModelRoot(Player player)
        {
            if (player == null) return null;

            Assembly valkyrAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(delegate (Assembly candidate) { return string.Equals(candidate.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase); });
            if (valkyrAssembly == null) return null;
            // Reduces a Transform, GameObject or any Component to a Transform; anything else
            // yields null, which the candidate check rejects.
            Func<object, Transform> asTransform = delegate (object value)
            {
                Transform direct = value as Transform;
                if (direct != null) return direct;
                GameObject gameObject = value as GameObject;
                if (gameObject != null) return gameObject.transform;
                Component component = value as Component;
                if (component != null) return component.transform;
                return null;
            };

            Component[] components = player.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                if (component == null) continue;
                Type visualType = component.GetType();
                // The component is matched by type name, short or full, because its type is only
                // reachable through reflection here.
                if (!string.Equals(visualType.Name, "LokiValkyrVisual", StringComparison.Ordinal) && !string.Equals(visualType.FullName, "LokiValkyr.LokiValkyrVisual", StringComparison.Ordinal)) continue;
                MethodInfo property = visualType.GetMethod("get_Visual", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (property == null) continue;

                try
                {
                    Transform visualRoot = asTransform(property.Invoke(component, null));
                    if (IsValkyrBodyRootCandidate(visualRoot, player))
                        return visualRoot;
                }
                catch { }
            }

            // Second strategy: instance getters under these names, compared ignoring case, on
            // components whose assembly carries the looked-up name.
            string[] methodNames = { "get_Visual", "GetVisual", "GetValkyrBody", "get_ValkyrBody", "GetModel", "GetPlayerModel" };
            foreach (Component component in components)
            {
                if (component == null) continue;
                Type componentType = component.GetType();
                if (!string.Equals(componentType.Assembly.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string methodName in methodNames)
                foreach (MethodInfo method in componentType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase) || method.GetParameters().Length != 0) continue;
                    try
                    {
                        Transform visualRoot = asTransform(method.Invoke(component, null));
                        if (IsValkyrBodyRootCandidate(visualRoot, player)) return visualRoot;
                    }
                    catch { }
                }
            }

            // Third strategy: static methods across every loadable type; SafeGetTypes keeps this
            // going when some types fail to load.
            foreach (Type type in SafeGetTypes(valkyrAssembly))
            {
                if (type == null) continue;
                foreach (string methodName in methodNames)
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    object[] arguments;
                    // A one-parameter method receives the player only if the player fits that
                    // parameter: GetModel(Player) qualifies, GetModel(int) is skipped.
                    if (parameters.Length == 0) arguments = null;
                    else if (parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(player)) arguments = new object[] { player };
                    else continue;

                    try
                    {
                        Transform visualRoot = asTransform(method.Invoke(null, arguments));
                        if (IsValkyrBodyRootCandidate(visualRoot, player)) return visualRoot;
                    }
                    catch { }
                }
            }

            // Named members are accepted only when they hold a recognizable body mesh.
            string[] namedMembers = { "ValkyrBody", "valkyrBody", "CurrentModel", "m_bodyModel", "Visual", "visual", "Model", "model" };
            foreach (Component component in components)
            {
                if (component == null) continue;
                Type componentType = component.GetType();
                if (!string.Equals(componentType.Assembly.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string memberName in namedMembers)
                {
                    try
                    {
                        FieldInfo field = componentType.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                        Transform visualRoot = field != null ? asTransform(field.GetValue(component)) : null;
                        if (IsValkyrBodyRootCandidate(visualRoot, player)) return visualRoot;

                        PropertyInfo property = componentType.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                        visualRoot = property != null && property.GetIndexParameters().Length == 0 ? asTransform(property.GetValue(component, null)) : null;
                        if (IsValkyrBodyRootCandidate(visualRoot, player)) return visualRoot;
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects the player's own root. A descendant of the player needs only a body mesh; a
        /// transform elsewhere must also sit in the same loaded scene as the player, so objects
        /// from other or unloaded scenes are ignored. Any exception counts as a rejection.
        /// </summary>
        private static bool IsValkyrBodyRootCandidate(Transform candidate, Player player)
        {
            if (candidate == null || player == null || candidate == player.transform) return false;
            try
            {
                if (candidate.IsChildOf(player.transform)) return HasValkyrBodyMesh(candidate);
                return candidate.gameObject.scene.IsValid() && candidate.gameObject.scene.isLoaded &&
                    candidate.gameObject.scene == player.gameObject.scene && HasValkyrBodyMesh(candidate);
            }
            catch { return false; }
        }

        /// <summary>
        /// Two passes over skinned meshes, each identified by renderer name plus mesh name in upper
        /// case. The first accepts name matches for a full body mesh; the second accepts any mesh
        /// with at least 5000 vertices and 30 bones whose name does not mark it as eyes, hair,
        /// lashes, brows, teeth or tongue. A "Hair_Long" mesh with 8000 vertices is therefore
        /// skipped by the second pass.
        /// </summary>
        private static bool HasValkyrBodyMesh(Transform root)
        {
            if (root == null) return false;
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                if (renderer == null || renderer.sharedMesh == null) continue;
                string identity = ((renderer.name ?? string.Empty) + " " + (renderer.sharedMesh.name ?? string.Empty)).ToUpperInvariant();
                if (identity.Contains("SK_ROXY_BODY_FULL") || identity.Contains("BODY_FULL") || (identity.Contains("ROXY") && identity.Contains("BODY"))) return true;
            }
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                if (renderer == null || renderer.sharedMesh == null) continue;
                string identity = ((renderer.name ?? string.Empty) + " " + (renderer.sharedMesh.name ?? string.Empty)).ToUpperInvariant();
                if (identity.Contains("EYE") || identity.Contains("HAIR") || identity.Contains("LASH") || identity.Contains("BROW") ||
                    identity.Contains("TEETH") || identity.Contains("TONGUE")) continue;
                // The body is also recognized structurally: high vertex count plus
                // a real bone hierarchy.
                if (renderer.sharedMesh.vertexCount >= 5000 && renderer.bones != null && renderer.bones.Length >= 30) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same name and size tests as HasValkyrBodyMesh but without the exclusion list,
        /// so any large skinned mesh under the root is also turned on.
        /// </summary>
        private static void EnsureValkyrPreviewBodyVisible(Transform root)
        {
            if (root == null) return;
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                if (renderer == null || renderer.sharedMesh == null) continue;
                string identity = ((renderer.name ?? string.Empty) + " " + (renderer.sharedMesh.name ?? string.Empty)).ToUpperInvariant();
                bool bodyMesh = identity.Contains("SK_ROXY_BODY_FULL") || identity.Contains("BODY_FULL") || (identity.Contains("ROXY") && identity.Contains("BODY")) ||
                    (renderer.sharedMesh.vertexCount >= 5000 && renderer.bones != null && renderer.bones.Length >= 30);
                if (!bodyMesh) continue;

                // Activate the body's parents up to the root, then enable the body
                // renderer itself.
                for (Transform it = renderer.transform; it != null; it = it.parent)
                {
                    if (!it.gameObject.activeSelf) it.gameObject.SetActive(true);
                    if (it == root) break;
                }
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                // Skinning keeps updating even when the renderer's bounds are judged off-screen.
                renderer.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// True when either transform is the other or one of its ancestors.
        /// </summary>
        private static bool PreviewRootsOverlap(Transform a, Transform b)
        {
            if (a == null || b == null) return false;
            return a == b || a.IsChildOf(b) || b.IsChildOf(a);
        }

        /// <summary>
        /// Renderers on inactive children are included, and each is both disabled and forced off.
        /// </summary>
        private static void DisablePreviewRootRenderers(Transform root)
        {
            if (root == null) return;
            // Never hide the copied alternate visual itself.
            if (PreviewRootsOverlap(root, AlternateVisualRoot)) return;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                renderers[i].enabled = false;
                renderers[i].forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Hides every renderer in the holder that is neither the clone root nor under it,
        /// including the vanilla body and anything attached to the dummy. It runs at creation and
        /// on each VRM Update, so renderers enabled later are hidden again.
        /// </summary>
        private static void SuppressNativeAlternatePreviewVisuals()
        {
            if (!string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase) || Holder == null || AlternateVisualRoot == null) return;
            foreach (Renderer renderer in Holder.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                Transform rendererTransform = renderer.transform;
                if (rendererTransform == AlternateVisualRoot || rendererTransform.IsChildOf(AlternateVisualRoot)) continue;
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }

        private static void SuppressNativeValkyrPreviewVisuals(GameObject previewPlayerRoot = null, GameObject originalVanillaVisual = null)
        {
            // Acts only in the "ヴァルキリー" mode; without a root passed in, it uses the Player found
            // under Holder.
            if (!string.Equals(ActivePreviewMode, "ヴァルキリー", StringComparison.Ordinal) || Model == null) return;
            GameObject playerRoot = previewPlayerRoot;
            if (playerRoot == null && Holder != null)
            {
                Player previewHolderPlayer = Holder.GetComponentInChildren<Player>(true);
                if (previewHolderPlayer != null) playerRoot = previewHolderPlayer.gameObject;
            }
            if (playerRoot == null) return;

            Player player = playerRoot.GetComponent<Player>();
            // The Valkyr root is resolved once and cached for later calls.
            if (NativeValkyrPreviewRoot == null && player != null)
                NativeValkyrPreviewRoot = TryGetValkyrPreviewModelRoot(player);

            if (NativeValkyrPreviewRoot != null)
                DisablePreviewRootRenderers(NativeValkyrPreviewRoot);

            // Hide the preview player's native visual so only the copied Valkyr
            // body remains visible.
            GameObject valkyrPreviewVisual = null;
            // The visual is looked up through the m_visual field, then a deep child named
            // "Visual", then the original visual passed in.
            FieldInfo vanillaVisualField = AccessTools.Field(typeof(Character), "m_visual");
            Character previewCharacter = playerRoot.GetComponent<Character>();
            if (vanillaVisualField != null && previewCharacter != null)
                valkyrPreviewVisual = vanillaVisualField.GetValue(previewCharacter) as GameObject;
            if (valkyrPreviewVisual == null)
                valkyrPreviewVisual = FindDeepChild(playerRoot.transform, "Visual") != null ? FindDeepChild(playerRoot.transform, "Visual").gameObject : null;
            if (valkyrPreviewVisual == null) valkyrPreviewVisual = originalVanillaVisual;
            if (valkyrPreviewVisual != null)
            {
                NativeValkyrPreviewVisual = valkyrPreviewVisual;
                DisablePreviewRootRenderers(valkyrPreviewVisual.transform);
            }
            // The original visual is hidden as well when it is a different object from the one
            // just found.
            if (originalVanillaVisual != null && originalVanillaVisual != valkyrPreviewVisual)
                DisablePreviewRootRenderers(originalVanillaVisual.transform);

        }

        /// <summary>
        /// Re-hides the cached roots without resolving them again.
        /// </summary>
        private static void SuppressNativeValkyrPreviewVisuals()
        {
            if (NativeValkyrPreviewRoot != null)
                DisablePreviewRootRenderers(NativeValkyrPreviewRoot);
            if (NativeValkyrPreviewVisual != null)
                DisablePreviewRootRenderers(NativeValkyrPreviewVisual.transform);
        }

        /// <summary>
        /// When some types fail to load, returns those that did; any other failure yields an empty
        /// sequence instead of throwing.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { return exception.Types.Where(delegate (Type type) { return type != null; }); }
            catch { return Enumerable.Empty<Type>(); }
        }

        /// <summary>
        /// True for the first enabled, not forced-off renderer that is either a skinned mesh with a
        /// mesh and at least one non-null bone, or a mesh renderer whose MeshFilter holds a mesh;
        /// other renderer kinds never count.
        /// </summary>
        private static bool HasRenderablePreviewGeometry(GameObject root)
        {
            if (root == null) return false;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled || renderer.forceRenderingOff) continue;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                // Only accept skinned meshes that have usable geometry and bones.
                if (skinned != null && skinned.sharedMesh != null && skinned.bones != null && skinned.bones.Length > 0 &&
                    skinned.bones.Any(delegate (Transform bone) { return bone != null; })) return true;
                MeshRenderer meshRenderer = renderer as MeshRenderer;
                if (meshRenderer != null)
                {
                    MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null) return true;
                }
            }
            return false;
        }

        // Walk up from a candidate node to the nearest ancestor under the player
        // that contains every bone of the candidate's skinned meshes. Returns the
        // candidate itself when no such ancestor is found.
        private static Transform FindPreviewRigRootContainingBones(Transform candidate, Player player)
        {
            if (candidate == null || player == null) return candidate;
            // Candidates outside the player are returned unchanged.
            if (!candidate.IsChildOf(player.transform)) return candidate;

            Transform root = candidate;
            while (root != null && root != player.transform)
            {
                bool skeletonConnected = true;
                // The meshes always come from the original candidate; only the root being tested
                // moves upward. A candidate "Body" whose bones sit under a sibling "Armature"
                // fails at Body and succeeds at their shared parent.
                SkinnedMeshRenderer[] meshes = candidate.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < meshes.Length && skeletonConnected; i++)
                {
                    SkinnedMeshRenderer mesh = meshes[i];
                    if (mesh == null || mesh.sharedMesh == null) continue;
                    Transform[] bones = mesh.bones;
                    for (int b = 0; b < bones.Length; b++)
                    {
                        if (bones[b] != null && bones[b] != root && !bones[b].IsChildOf(root))
                        {
                            skeletonConnected = false;
                            break;
                        }
                    }
                    if (mesh.rootBone != null && mesh.rootBone != root && !mesh.rootBone.IsChildOf(root)) skeletonConnected = false;
                }
                if (skeletonConnected) return root;

                Transform parent = root.parent;
                // Climbing stops below the player, so the result is never the player root itself.
                if (parent == null || parent == player.transform) break;
                if (!parent.IsChildOf(player.transform)) break;
                root = parent;
            }
            return candidate;
        }

        /// <summary>
        /// Builds the alternate model: resolves the live source root, clones it under the preview
        /// player, maps and rewires bones, disables or strips behaviour, points the preview's
        /// equipment sockets at matching clone nodes and hides the vanilla body. Returns true and
        /// sets AlternateVisualRoot and ActivePreviewMode on success. Every false return is logged,
        /// and the exception path also destroys the clone and restores the previous sockets.
        /// </summary>
        private static bool TryReplacePreviewVisual(Player sourcePlayer, GameObject previewPlayerRoot, GameObject vanillaVisual, string requestedMode)
        {
            if (sourcePlayer == null || previewPlayerRoot == null || Vis == null) return false;

            Transform modelRoot = null;
            bool sourceSynchronized = false;
            if (string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
            {
                // The assembly is checked by name before any reflection search is attempted.
                bool valkyrLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(delegate (Assembly assembly) { return string.Equals(assembly.GetName().Name, "LokiValkyr", StringComparison.OrdinalIgnoreCase); });
                if (!valkyrLoaded)
                {
                    CyviLioPlugin.Log("Valkyr preview requested, but LokiValkyr is not loaded.");
                    return false;
                }

                modelRoot = TryGetValkyrPreviewModelRoot(sourcePlayer);
                if (modelRoot == null)
                {
                    CyviLioPlugin.Log("Valkyr preview requested, but no LokiValkyr live model root could be resolved.");
                    return false;
                }
                sourceSynchronized = true;
            }
            else if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase))
            {
                // Clone the VRM avatar currently displayed for the player; the
                // original stays owned by the VRM mod.
                GameObject vrmObject = TryGetDisplayedVrmObject(sourcePlayer);

                if (vrmObject == null)
                {
                    CyviLioPlugin.Log("VRM preview requested, but EnhancedValheimVRM returned no displayed VRM object for this Player. Preview falls back to vanilla until an avatar is available.");
                    return false;
                }

                modelRoot = vrmObject.transform;
                sourceSynchronized = true;
            }
            else return false;

            if (modelRoot == null)
            {
                CyviLioPlugin.Log("Alternate preview source model root is null for mode " + requestedMode + ".");
                return false;
            }

            // Valkyr roots are used as resolved; other models climb to a root that
            // contains their own skeleton.
            if (!string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                modelRoot = FindPreviewRigRootContainingBones(modelRoot, sourcePlayer);

            if (modelRoot == null)
            {
                CyviLioPlugin.Log("Alternate preview could not find a model root containing its skinned-mesh bones for mode " + requestedMode + ".");
                return false;
            }

            Transform modelRootForPath = modelRoot;
            // Source sockets are read from the live player's VisEquipment; their paths relative to
            // the model root locate the same nodes inside the clone.
            VisEquipment sourceEquipment = sourcePlayer.GetComponentInChildren<VisEquipment>(true);
            if (sourceEquipment == null)
            {
                CyviLioPlugin.Log("Alternate preview could not find source VisEquipment for mode " + requestedMode + ".");
                return false;
            }
            // Remember the preview's equipment sockets so they can be restored on failure.
            string[] socketNames = {
                "m_leftHand", "m_rightHand", "m_helmet", "m_backShield", "m_backMelee",
                "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir"
            };
            var previousSockets = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (string socketName in socketNames)
            {
                FieldInfo socketField = AccessTools.Field(typeof(VisEquipment), socketName);
                if (socketField != null) previousSockets[socketName] = socketField.GetValue(Vis) as Transform;
            }

            GameObject replacementVisual = null;
            try
            {
                var cloneMap = new Dictionary<Transform, Transform>();
                // Cloned without keeping world position, then the source's local transform is
                // copied, so the clone sits under the preview player as the source sits under its
                // own parent.
                replacementVisual = UnityEngine.Object.Instantiate(modelRootForPath.gameObject, previewPlayerRoot.transform, false);
                replacementVisual.name = "BrinolixPreview_" + (requestedMode == "VRM" ? "VRM" : "Valkyr") + "Visual";
                Transform cloneRoot = replacementVisual.transform;
                cloneRoot.localPosition = modelRootForPath.localPosition;
                cloneRoot.localRotation = modelRootForPath.localRotation;
                cloneRoot.localScale = modelRootForPath.localScale;
                // The map relies on Instantiate keeping child order; the remap then routes every
                // cloned skinned mesh's bones through that map instead of the live model.
                BuildTransformMapByHierarchy(modelRootForPath, cloneRoot, cloneMap);
                RemapAlternatePreviewSkinnedBones(modelRootForPath, cloneRoot, cloneMap);
                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                {
                    AlternateSourceRoot = modelRootForPath;
                    AlternateTransformMap = cloneMap;
                    LastAlternatePoseSyncFrame = -1;
                }
                // Stripping comes after mapping and keeps transforms and renderers, so the map
                // stays valid.
                StripAlternatePreviewComponents(replacementVisual);
                if (string.Equals(requestedMode, "VRM", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                {
                    // Make the cloned renderers visible even if the source had
                    // hidden them.
                    foreach (Renderer renderer in replacementVisual.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer == null) continue;
                        renderer.forceRenderingOff = false;
                        renderer.enabled = true;
                        SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                        if (skinnedRenderer != null) skinnedRenderer.updateWhenOffscreen = true;
                    }
                    if (string.Equals(requestedMode, "ヴァルキリー", StringComparison.Ordinal))
                        EnsureValkyrPreviewBodyVisible(replacementVisual.transform);
                }

                foreach (string socketName in socketNames)
                {
                    FieldInfo socketField = AccessTools.Field(typeof(VisEquipment), socketName);
                    if (socketField == null) continue;
                    Transform source = socketField.GetValue(sourceEquipment) as Transform;
                    // A socket missing on the source is cleared on the preview too.
                    if (source == null) { socketField.SetValue(Vis, null); continue; }
                    string relative = GetRelativeTransformPath(modelRootForPath, source);
                    Transform socket = !string.IsNullOrEmpty(relative) ? FindRelativeTransform(cloneRoot, relative) : null;
                    if (socket == null)
                    {
                        // When the path has no match in the clone, a new node under the clone root
                        // takes the source socket's pose relative to the source root. Scale is the
                        // ratio of world scales, with 1 on any near-zero axis: source scale 1 over
                        // clone world scale 2 gives 0.5.
                        socket = new GameObject("BrinolixPreviewSocket_" + socketName).transform;
                        socket.SetParent(cloneRoot, false);
                        socket.localPosition = modelRootForPath.InverseTransformPoint(source.position);
                        socket.localRotation = Quaternion.Inverse(modelRootForPath.rotation) * source.rotation;
                        Vector3 cloneScale = cloneRoot.lossyScale;
                        Vector3 sourceScale = source.lossyScale;
                        socket.localScale = new Vector3(
                            Mathf.Abs(cloneScale.x) > 0.0001f ? sourceScale.x / cloneScale.x : 1f,
                            Mathf.Abs(cloneScale.y) > 0.0001f ? sourceScale.y / cloneScale.y : 1f,
                            Mathf.Abs(cloneScale.z) > 0.0001f ? sourceScale.z / cloneScale.z : 1f);
                    }
                    socketField.SetValue(Vis, socket);
                }
                sourceSynchronized = true;

                // Hide the vanilla body only when the clone has renderable geometry.
                if (HasRenderablePreviewGeometry(replacementVisual) && vanillaVisual != null && vanillaVisual != replacementVisual && vanillaVisual.transform.IsChildOf(previewPlayerRoot.transform))
                {
                    foreach (Renderer renderer in vanillaVisual.GetComponentsInChildren<Renderer>(true))
                        if (renderer != null) renderer.enabled = false;
                }
                else if (!HasRenderablePreviewGeometry(replacementVisual))
                {
                    CyviLioPlugin.Log("Alternate preview clone has no usable mesh geometry; preserving vanilla body fallback for mode " + requestedMode + ".");
                }

                AlternateVisualRoot = cloneRoot;
                // sourceSynchronized is true on every path reaching here, so a successful build
                // always marks the pose as frozen.
                AlternateModelUsesFrozenPose = sourceSynchronized;
                ActivePreviewMode = requestedMode;
                return true;
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("Alternate preview model setup failed (" + requestedMode + "): " + exception);
                // Drop the clone and restore the original sockets.
                if (replacementVisual != null) UnityEngine.Object.DestroyImmediate(replacementVisual);
                // The alternate state is reset so later Updates do not sync against a destroyed
                // clone.
                AlternateSourceRoot = null;
                AlternateTransformMap = new Dictionary<Transform, Transform>();
                LastAlternatePoseSyncFrame = -1;
                foreach (KeyValuePair<string, Transform> previous in previousSockets)
                {
                    FieldInfo socketField = AccessTools.Field(typeof(VisEquipment), previous.Key);
                    if (socketField != null) socketField.SetValue(Vis, previous.Value);
                }
                return false;
            }
        }

        private static void SyncAlternatePreviewPose()
        {
            // One copy per frame even when called several times.
            if (LastAlternatePoseSyncFrame == Time.frameCount) return;
            LastAlternatePoseSyncFrame = Time.frameCount;
            if (AlternateSourceRoot == null || AlternateVisualRoot == null || AlternateTransformMap == null) return;
            foreach (KeyValuePair<Transform, Transform> pair in AlternateTransformMap)
            {
                Transform source = pair.Key;
                Transform clone = pair.Value;
                // The root is skipped so the clone keeps its own placement and the rotation
                // RotatePreview gives it.
                if (source == null || clone == null || source == AlternateSourceRoot) continue;
                clone.localPosition = source.localPosition;
                clone.localRotation = source.localRotation;
                clone.localScale = source.localScale;
            }
        }

        /// <summary>
        /// Pairs transforms by child index, recursively; where child counts differ, the extra
        /// children on either side are left out.
        /// </summary>
        private static void BuildTransformMapByHierarchy(Transform source, Transform clone, Dictionary<Transform, Transform> transformMap)
        {
            if (source == null || clone == null || transformMap == null) return;
            transformMap[source] = clone;
            int childCount = Math.Min(source.childCount, clone.childCount);
            for (int i = 0; i < childCount; i++)
                BuildTransformMapByHierarchy(source.GetChild(i), clone.GetChild(i), transformMap);
        }
        private static void RemapAlternatePreviewSkinnedBones(Transform sourceRoot, Transform cloneRoot, Dictionary<Transform, Transform> transformMap)
        {
            if (sourceRoot == null || cloneRoot == null || transformMap == null) return;
            var externalBones = new Dictionary<Transform, Transform>();

            // Retarget every cloned skinned mesh through the source-to-clone
            // transform map; bones outside the source get stand-in nodes.
            Func<Transform, Transform> remapBone = delegate (Transform sourceBone) {
                if (sourceBone == null) return null;
                Transform mapped;
                // Bones are found first through the map, then by path inside the source, and only
                // then get an extra node.
                if (transformMap.TryGetValue(sourceBone, out mapped) && mapped != null) return mapped;
                if (sourceBone == sourceRoot || sourceBone.IsChildOf(sourceRoot))
                {
                    string path = GetRelativeTransformPath(sourceRoot, sourceBone);
                    mapped = !string.IsNullOrEmpty(path) ? FindRelativeTransform(cloneRoot, path) : cloneRoot;
                    if (mapped != null) return mapped;
                }
                // One extra node per outside bone, cached so meshes sharing a bone share its node.
                if (externalBones.TryGetValue(sourceBone, out mapped) && mapped != null) return mapped;
                var externalNode = new GameObject("BrinolixPreviewExternalBone_" + sourceBone.name);
                mapped = externalNode.transform;
                mapped.SetParent(cloneRoot, false);
                // The node's pose is fixed at setup relative to the source root; since it is not
                // in the map, SyncAlternatePreviewPose never moves it.
                mapped.localPosition = sourceRoot.InverseTransformPoint(sourceBone.position);
                mapped.localRotation = Quaternion.Inverse(sourceRoot.rotation) * sourceBone.rotation;
                Vector3 cloneScale = cloneRoot.lossyScale;
                Vector3 sourceScale = sourceBone.lossyScale;
                mapped.localScale = new Vector3(Mathf.Abs(cloneScale.x) > 0.0001f ? sourceScale.x / cloneScale.x : 1f, Mathf.Abs(cloneScale.y) > 0.0001f ? sourceScale.y / cloneScale.y : 1f, Mathf.Abs(cloneScale.z) > 0.0001f ? sourceScale.z / cloneScale.z : 1f);
                externalBones[sourceBone] = mapped;
                return mapped;
            };
            foreach (KeyValuePair<Transform, Transform> pair in transformMap)
            {
                if (pair.Key == null || pair.Value == null) continue;
                SkinnedMeshRenderer sourceSkinned = pair.Key.GetComponent<SkinnedMeshRenderer>();
                SkinnedMeshRenderer cloneSkinned = pair.Value.GetComponent<SkinnedMeshRenderer>();
                if (sourceSkinned == null || cloneSkinned == null) continue;

                Transform[] sourceBones = sourceSkinned.bones;
                // Null bone entries stay null, and a mesh without a bones array gets an empty one.
                Transform[] cloneBones = new Transform[sourceBones != null ? sourceBones.Length : 0];
                for (int i = 0; i < cloneBones.Length; i++) cloneBones[i] = remapBone(sourceBones[i]);
                cloneSkinned.bones = cloneBones;
                cloneSkinned.rootBone = remapBone(sourceSkinned.rootBone);
                cloneSkinned.updateWhenOffscreen = true;
            }
        }
        /// <summary>
        /// Keeps transforms, mesh filters, mesh and skinned renderers and LOD groups; animators and
        /// other Behaviours are disabled, and remaining components such as colliders or rigidbodies
        /// are destroyed. A destroy that throws is logged and the loop continues.
        /// </summary>
        private static void StripAlternatePreviewComponents(GameObject root)
        {
            if (root == null) return;
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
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
        /// Adds renderer components to already-mapped clone transforms, copying mesh, materials,
        /// bones and blend-shape weights. Bones missing from the map are looked up by name under
        /// the clone of sourceRoot.
        /// </summary>
        private static void CopyPreviewRenderers(Transform sourceRoot, Dictionary<Transform, Transform> transformMap)
        {
            Transform sourceCloneRoot = null;
            if (sourceRoot != null) transformMap.TryGetValue(sourceRoot, out sourceCloneRoot);

            foreach (KeyValuePair<Transform, Transform> pair in transformMap)
            {
                Transform source = pair.Key;
                Transform clone = pair.Value;
                if (source == null || clone == null) continue;

                MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                if (sourceFilter != null) clone.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;

                SkinnedMeshRenderer skinned = source.GetComponent<SkinnedMeshRenderer>();
                if (skinned != null)
                {
                    SkinnedMeshRenderer copy = clone.gameObject.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = skinned.sharedMesh;
                    copy.sharedMaterials = skinned.sharedMaterials;
                    copy.quality = skinned.quality;
                    copy.updateWhenOffscreen = true;
                    copy.skinnedMotionVectors = skinned.skinnedMotionVectors;
                    copy.localBounds = skinned.localBounds;
                    Transform[] sourceBones = skinned.bones;
                    Transform[] copiedBones = new Transform[sourceBones.Length];
                    for (int i = 0; i < sourceBones.Length; i++)
                    {
                        Transform mapped;
                        if (sourceBones[i] != null && transformMap.TryGetValue(sourceBones[i], out mapped)) copiedBones[i] = mapped;
                        else if (sourceBones[i] != null) copiedBones[i] = FindDeepChild(sourceCloneRoot, sourceBones[i].name);
                    }
                    copy.bones = copiedBones;
                    Transform mappedRootBone;
                    if (skinned.rootBone != null && transformMap.TryGetValue(skinned.rootBone, out mappedRootBone)) copy.rootBone = mappedRootBone;
                    else if (skinned.rootBone != null) copy.rootBone = FindDeepChild(sourceCloneRoot, skinned.rootBone.name);
                    // Blend-shape weights are copied index by index so the copy shows the same
                    // expressions as the source.
                    if (skinned.sharedMesh != null)
                        for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                            copy.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
                    CopyPreviewRendererSettings(skinned, copy, transformMap);
                }

                MeshRenderer meshRenderer = source.GetComponent<MeshRenderer>();
                if (meshRenderer != null)
                {
                    MeshRenderer copy = clone.gameObject.AddComponent<MeshRenderer>();
                    copy.sharedMaterials = meshRenderer.sharedMaterials;
                    CopyPreviewRendererSettings(meshRenderer, copy, transformMap);
                }
            }
        }

        /// <summary>
        /// Copies per-renderer flags; the target is never forced off, and its probe anchor is
        /// changed only when the source anchor has a mapped clone.
        /// </summary>
        private static void CopyPreviewRendererSettings(Renderer source, Renderer target, Dictionary<Transform, Transform> transformMap)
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
            Transform mappedProbeAnchor;
            if (source.probeAnchor != null && transformMap.TryGetValue(source.probeAnchor, out mappedProbeAnchor)) target.probeAnchor = mappedProbeAnchor;
        }

        /// <summary>
        /// Depth-first with exact ordinal names; the root itself counts, and a child's subtree is
        /// searched before later siblings, so the first match in that order wins.
        /// </summary>
        private static Transform FindDeepChild(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            if (string.Equals(root.name, name, StringComparison.Ordinal)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeepChild(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Finds this player's controller through a static FindInstance(Player) on a type looked up
        /// by name. Returns null when any piece is missing or IsDisplayed reads false; when
        /// IsDisplayed is absent or not a bool, the object is still returned.
        /// </summary>
        private static GameObject TryGetDisplayedVrmObject(Player player)
        {
            try
            {
                Type controllerType = AccessTools.TypeByName("EnhancedValheimVRM.VrmController");
                if (controllerType == null) return null;
                MethodInfo find = controllerType.GetMethod("FindInstance", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Player) }, null);
                if (find == null) return null;
                object controller = find.Invoke(null, new object[] { player });
                if (controller == null) return null;
                PropertyInfo displayedProperty = controller.GetType().GetProperty("IsDisplayed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (displayedProperty != null && displayedProperty.GetValue(controller, null) is bool && !(bool)displayedProperty.GetValue(controller, null)) return null;
                MethodInfo gameObject = controller.GetType().GetMethod("GetGameObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return gameObject != null ? gameObject.Invoke(controller, null) as GameObject : null;
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("VRM preview model lookup failed: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// For root R and target R/Hips/Spine this returns "Hips/Spine"; the root itself gives an
        /// empty string, and a target outside the root gives null.
        /// </summary>
        private static string GetRelativeTransformPath(Transform root, Transform target)
        {
            if (root == null || target == null || (target != root && !target.IsChildOf(root))) return null;
            if (target == root) return string.Empty;
            List<string> names = new List<string>();
            Transform cursor = target;
            while (cursor != null && cursor != root) { names.Add(cursor.name); cursor = cursor.parent; }
            if (cursor != root) return null;
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Walks one path segment per level, taking the first child with that exact name; an empty
        /// path returns the root and a missing segment returns null.
        /// </summary>
        private static Transform FindRelativeTransform(Transform root, string path)
        {
            if (root == null) return null;
            if (string.IsNullOrEmpty(path)) return root;
            Transform cursor = root;
            foreach (string name in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; i < cursor.childCount; i++)
                {
                    Transform child = cursor.GetChild(i);
                    if (string.Equals(child.name, name, StringComparison.Ordinal)) { next = child; break; }
                }
                if (next == null) return null;
                cursor = next;
            }
            return cursor;
        }

        private static void ClearPreviewSocketChildren(Transform socket)
        {
            if (socket == null) return;
            // The loop runs backward because DestroyImmediate removes the child at once, which
            // would shift the indices of later children.
            for (int i = socket.childCount - 1; i >= 0; i--)
            {
                Transform child = socket.GetChild(i);
                if (child != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        /// Copies only fields whose lowercase name joins hair or beard with color, item, selected
        /// or hash, or skin with color: m_hairColor and m_beardItem are copied, a field named
        /// m_hairStyle is not.
        /// </summary>
        private static void CopyCharacterAppearance(Player source, Player target)
        {
            if (source == null || target == null) return;
            try
            {
                // Walks from the runtime type through its bases while they derive from Character;
                // DeclaredOnly makes each type list only its own fields, so none is visited twice.
                for (Type type = source.GetType(); type != null && typeof(Character).IsAssignableFrom(type); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        string name = field.Name.ToLowerInvariant();
                        bool visualField = name.Contains("hair") && (name.Contains("color") || name.Contains("item") || name.Contains("selected") || name.Contains("hash"))
                            || name.Contains("skin") && name.Contains("color")
                            || name.Contains("beard") && (name.Contains("color") || name.Contains("item") || name.Contains("selected") || name.Contains("hash"));
                        if (!visualField || field.IsInitOnly || field.IsStatic) continue;
                        try
                        {
                            object value = field.GetValue(source);
                            // A value is copied only when null or assignable to the field;
                            // readonly and static fields were skipped above.
                            if (value == null || field.FieldType.IsInstanceOfType(value)) field.SetValue(target, value);
                        }
                        catch { }
                    }
                }

                // The same copy runs on the profile object when both players carry one, with a
                // narrower name list.
                object sourceProfile = null, targetProfile = null;
                FieldInfo profileField = AccessTools.Field(typeof(Player), "m_playerProfile");
                if (profileField != null) { sourceProfile = profileField.GetValue(source); targetProfile = profileField.GetValue(target); }
                if (sourceProfile != null && targetProfile != null)
                {
                    foreach (FieldInfo field in sourceProfile.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        string name = field.Name.ToLowerInvariant();
                        if ((name.Contains("haircolor") || name.Contains("skincolor") || name.Contains("hairitem") || name.Contains("selectedhair") || name.Contains("beardcolor") || name.Contains("bearditem")) && !field.IsInitOnly && !field.IsStatic)
                        {
                            try { object value = field.GetValue(sourceProfile); if (value == null || field.FieldType.IsInstanceOfType(value)) field.SetValue(targetProfile, value); } catch { }
                        }
                    }
                }
            }
            catch (Exception exception) { CyviLioPlugin.Log("Preview character appearance copy failed: " + exception.Message); }
        }

        /// <summary>
        /// Each active animator with a controller is advanced 40 times by 0.25 s, ten seconds of
        /// animation time, so the preview does not show the controller's initial state.
        /// </summary>
        private static void SkipIntro(GameObject model)
        {
            foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
                if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
                    for (int i = 0; i < 40; i++) animator.Update(0.25f);
        }

        /// <summary>
        /// Copies the "statef" float and "statei" int parameters from the player's animator to the
        /// preview Animator; any error is ignored.
        /// </summary>
        private static void CopyHoldPose(Player player)
        {
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Character), "m_animator");
                Animator source = field != null ? field.GetValue(player) as Animator : null;
                if (Animator != null && source != null)
                {
                    int statei = Animator.StringToHash("statei");
                    int statef = Animator.StringToHash("statef");
                    float value = source.GetFloat(statef);
                    int state = source.GetInteger(statei);
                    Animator.SetFloat(statef, value);
                    Animator.SetInteger(statei, state);
                }
            }
            catch { }
        }

        internal static void ApplyChosenAppearance(Player player)
        {
            if (Vis == null || player == null) return;
            // VRM previews keep their own visuals; no equipment overlay is applied.
            if (string.Equals(ActivePreviewMode, "VRM", StringComparison.OrdinalIgnoreCase)) return;

            // Apply head, chest, legs, cape, accessory and belt visuals to the preview.
            ApplySimpleVisual(player, "m_helmetItem", LanmelinAppearanceSlot.Head);
            ApplySimpleVisual(player, "m_chestItem", LanmelinAppearanceSlot.Chest);
            ApplySimpleVisual(player, "m_legItem", LanmelinAppearanceSlot.Legs);
            ApplyCapeVisual(player);
            ApplyAccessoryVisual(player);
            // This runs after the accessory step, so when it does not return early its
            // SetUtilityItem value replaces the one the accessory step chose.
            ApplyPreviewNativeBeltVisibility(player);
            LanmelinOtherUtilityVisuals.RefreshPreview(Vis);
        }

        /// <summary>
        /// With no entry or a hidden entry the slot is cleared. A replacement prefab is used when
        /// an item is equipped or the without-equipment option is on; otherwise the equipped item's
        /// prefab is shown. With no item and the option off the slot is cleared.
        /// </summary>
        private static void ApplySimpleVisual(Player player, string fieldName, LanmelinAppearanceSlot slot)
        {
            var item = ValheimAccess.GetEquipmentItem(player, fieldName);
            LanmelinAppearanceEntry replacement = LanmelinAppearanceController.GetSlot(slot);
            string value = string.Empty;
            if (replacement != null && !replacement.Hidden)
            {
                if (!string.IsNullOrEmpty(replacement.Prefab) && (item != null || CyviLioPlugin.AppearanceWithoutEquipment.Value))
                    value = replacement.Prefab;
                else if (item != null)
                    value = ItemUtility.PrefabName(item);
            }

            // An empty prefab name hides the slot.
            if (slot == LanmelinAppearanceSlot.Head) InvokeVisEquipmentMethod("SetHelmetItem", value);
            else if (slot == LanmelinAppearanceSlot.Chest) InvokeVisEquipmentMethod("SetChestItem", value);
            else if (slot == LanmelinAppearanceSlot.Legs) InvokeVisEquipmentMethod("SetLegItem", value);
        }

        /// <summary>
        /// Chooses prefab and variant with the same rules as ApplySimpleVisual, taking the variant
        /// from the replacement entry or the equipped item.
        /// </summary>
        private static void ApplyCapeVisual(Player player)
        {
            var item = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
            LanmelinAppearanceEntry replacement = LanmelinAppearanceController.GetSlot(LanmelinAppearanceSlot.Cape);
            string value = string.Empty;
            int variant = 0;
            if (replacement != null && !replacement.Hidden)
            {
                if (!string.IsNullOrEmpty(replacement.Prefab) && (item != null || CyviLioPlugin.AppearanceWithoutEquipment.Value))
                {
                    value = replacement.Prefab;
                    variant = replacement.Variant;
                }
                else if (item != null)
                {
                    value = ItemUtility.PrefabName(item);
                    variant = item.m_variant;
                }
            }
            // Passes three arguments, so only a three-parameter overload can match in
            // InvokeVisEquipmentMethod.
            InvokeVisEquipmentMethod("SetShoulderItem", value, variant, 1);
        }

        private static void ApplyAccessoryVisual(Player player)
        {
            var utility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            var trinket = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
            // Defaults to the equipped utility's prefab hash, or 0 when none is equipped.
            int utilityHash = utility != null && utility.m_shared != null ? ItemUtility.PrefabName(utility).GetStableHashCode() : 0;
            if (CyviLioPlugin.ShowAppearancePanel != null && CyviLioPlugin.ShowAppearancePanel.Value)
            {
                int beltStrength = "BeltStrength".GetStableHashCode();
                string utilityPrefab = utility != null && utility.m_shared != null ? (ItemUtility.PrefabName(utility) ?? string.Empty) : string.Empty;
                bool hasBelt = LanmelinAppearanceController.HasVisibleBeltStrengthAppearance();
                bool hideBelt = LanmelinAppearanceController.IsBeltStrengthAppearanceHidden();
                bool hasNativeWaist = LanmelinAppearanceController.HasVisibleNonBeltWaistAppearance();
                bool hasEquippedBelt = LanmelinAppearanceController.HasEquippedCustomBeltStrength(player);
                // With the panel on: no utility equipped and either a visible belt appearance, or
                // an equipped custom belt that is not hidden with no other waist appearance, shows
                // the belt; an equipped belt prefab is hidden when the belt appearance is hidden
                // or another waist appearance is visible.
                if (utility == null && (hasBelt || (hasEquippedBelt && !hideBelt && !hasNativeWaist))) utilityHash = beltStrength;
                else if (LanmelinAppearanceController.IsBeltStrengthPrefab(utilityPrefab) && (hideBelt || hasNativeWaist)) utilityHash = 0;
            }
            InvokeVisEquipmentMethod("SetUtilityItem", utilityHash);
            // The trinket is set by prefab name, empty when none is equipped.
            string trinketPrefab = trinket != null ? ItemUtility.PrefabName(trinket) : string.Empty;
            InvokeVisEquipmentMethod("SetTrinketItem", trinketPrefab ?? string.Empty);
        }

        /// <summary>
        /// Tries each method with this name and argument count; the first whose arguments all
        /// convert is invoked and the search ends. A string parameter takes a string, or an int
        /// with 0 as "" and others as decimal text; an int parameter takes an int, or a string's
        /// stable hash with "" as 0. So SetUtilityItem(0) passes "" to a string overload and 0 to
        /// an int one.
        /// </summary>
        private static void InvokeVisEquipmentMethod(string methodName, params object[] supplied)
        {
            if (Vis == null || string.IsNullOrEmpty(methodName)) return;
            try
            {
                foreach (MethodInfo method in Vis.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (method.Name != methodName) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != supplied.Length) continue;
                    object[] coerced = new object[supplied.Length];
                    bool compatible = true;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type parameterType = parameters[i].ParameterType;
                        object value = supplied[i];
                        if (parameterType == typeof(string))
                        {
                            string text = value as string;
                            if (text != null) { coerced[i] = text; continue; }
                            if (value is int)
                            {
                                int numeric = (int)value;
                                coerced[i] = numeric == 0 ? string.Empty : numeric.ToString();
                                continue;
                            }
                            compatible = false; break;
                        }
                        if (parameterType == typeof(int))
                        {
                            if (value is int) { int numeric = (int)value; coerced[i] = numeric; continue; }
                            string text = value as string;
                            if (text != null) { coerced[i] = string.IsNullOrEmpty(text) ? 0 : text.GetStableHashCode(); continue; }
                            compatible = false; break;
                        }
                        if (parameterType == typeof(bool) && value is bool) { bool flag = (bool)value; coerced[i] = flag; continue; }
                        if (value != null && parameterType.IsInstanceOfType(value)) { coerced[i] = value; continue; }
                        if (value == null && !parameterType.IsValueType) { coerced[i] = null; continue; }
                        compatible = false; break;
                    }
                    if (compatible) { method.Invoke(Vis, coerced); return; }
                }
            }
            catch (Exception exception) { CyviLioPlugin.Log("Appearance preview visual invoke failed: " + methodName + " / " + exception.Message); }
        }

        private static void StripPreviewEffectAreas(GameObject root)
        {
            if (root == null) return;

            // Remove EffectArea components, matched by type name.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                if (!string.Equals(behaviour.GetType().Name, "EffectArea", StringComparison.Ordinal)) continue;
                // A component that cannot be destroyed is logged and the rest are still processed.
                try { UnityEngine.Object.DestroyImmediate(behaviour); }
                catch (Exception exception) { CyviLioPlugin.Log("Could not strip preview EffectArea component: " + exception.Message); }
            }
        }
        /// <summary>
        /// Destroys Character components first, then, in two passes, every MonoBehaviour from the
        /// assembly that defines Player except VisEquipment and ZNetView, and finally all colliders
        /// and rigidbodies. The second pass removes any such behaviour still present after the
        /// first.
        /// </summary>
        private static void Strip(GameObject model)
        {
            Assembly plugin = typeof(Player).Assembly;
            Character[] characters = model.GetComponentsInChildren<Character>(true);
            for (int i = 0; i < characters.Length; i++) if (characters[i] != null) UnityEngine.Object.DestroyImmediate(characters[i]);
            for (int pass = 0; pass < 2; pass++)
                foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour != null && behaviour.GetType().Assembly == plugin && !(behaviour is VisEquipment) && !(behaviour is ZNetView))
                        UnityEngine.Object.DestroyImmediate(behaviour);
            Collider[] colliders = model.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null) UnityEngine.Object.DestroyImmediate(colliders[i]);
            Rigidbody[] rigidbodies = model.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++) if (rigidbodies[i] != null) UnityEngine.Object.DestroyImmediate(rigidbodies[i]);
        }

        private static void EnsureTexture()
        {
            // The default 145 x 272 panel gives 290 x 544 pixels; widths clamp to 64..1024 and
            // heights to 64..2048.
            int width = Mathf.Clamp(Mathf.RoundToInt(Aspect.x * 2f), 64, 1024);
            int height = Mathf.Clamp(Mathf.RoundToInt(Aspect.y * 2f), 64, 2048);
            if (TextureValue == null || TextureValue.width != width || TextureValue.height != height)
            {
                ReleaseTexture();
                // A 24-bit depth buffer with ARGB32 color keeps the transparent background; the
                // texture is bound to the camera with a matching aspect.
                TextureValue = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                TextureValue.name = "CyviLio_AppearancePreview";
                TextureValue.Create();
                if (Camera != null) { Camera.targetTexture = TextureValue; Camera.aspect = width / (float)height; }
            }
        }

        private static void ReleaseTexture()
        {
            // The camera is detached first so it no longer targets the texture being released.
            if (Camera != null) Camera.targetTexture = null;
            if (TextureValue != null)
            {
                try { TextureValue.Release(); } catch { }
                UnityEngine.Object.Destroy(TextureValue);
                TextureValue = null;
            }
        }

        /// <summary>
        /// Object.Destroy finishes the holder only at the end of the frame, but every field is
        /// reset now so the next Create starts clean; Failed is left as it was.
        /// </summary>
        internal static void Destroy()
        {
            ReleaseTexture();
            // Extra utility visuals are cleared while Vis is still set, since it is nulled below.
            try { if (Vis != null) LanmelinOtherUtilityVisuals.Clear(Vis); } catch { }
            if (Holder != null) UnityEngine.Object.Destroy(Holder);
            Holder = null; Model = null; HasStableFraming = false; StableFramingTarget = Vector3.zero; StableFramingBaseDistance = 0f;
            AlternateVisualRoot = null; AlternateSourceRoot = null; NativeValkyrPreviewRoot = null; NativeValkyrPreviewVisual = null; AlternateTransformMap = new Dictionary<Transform, Transform>(); LastAlternatePoseSyncFrame = -1; AlternateModelUsesFrozenPose = false; LastAppliedSourceModel = -1;
            LastNativeVisualSignature = int.MinValue;
            PreviewRefreshPending = false;
            PreviewRefreshNotBeforeFrame = -1;
            ActivePreviewMode = ""; RequestedPreviewMode = "";
            Animator = null; Vis = null; Camera = null; LastFrame = -10;
        }
    }
}
