using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace CyviLio
{
    internal static class LanmelinOtherUtilityVisuals
    {
        /// <summary>
        /// Per-VisEquipment bookkeeping lives in a ConditionalWeakTable, so an entry disappears
        /// with its VisEquipment and needs no explicit cleanup when a character goes away.
        /// AttachFailureLogKeys holds the keys of attach failures already logged, so a channel that
        /// keeps failing every five seconds logs only once; a later success removes its key, so a
        /// new failure logs again.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, State> States = new ConditionalWeakTable<VisEquipment, State>(); private static readonly HashSet<string> AttachFailureLogKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of integration messages already written by LogValkyrUtilityOnce; each distinct key
        /// prints at most once per session.
        /// </summary>
        private static readonly HashSet<string> ValkyrUtilityDiagnostics = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by GameObject instance ID, this holds the ValkyrApplyGeneration at which that
        /// object was last passed to Handle, and ValkyrHandledVisualTarget holds the instance ID of
        /// the model it was handed to. Together they stop ApplyValkyrHandleToInstances from calling
        /// Handle twice for the same object, apply pass and target model.
        /// </summary>
        private static readonly Dictionary<int, int> ValkyrHandledVisualGeneration = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> ValkyrHandledVisualTarget = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by a source GameObject's instance ID, lists objects derived from that source which
        /// DestroyInstances must destroy along with it.
        /// </summary>
        private static readonly Dictionary<int, List<GameObject>> ValkyrDerivedVisuals = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Incremented by every successful Apply postfix, so objects handled under an older pass
        /// are handed to Handle again after the armor re-applies.
        /// </summary>
        private static int ValkyrApplyGeneration;
        private static bool ValkyrApplyPostfixInstalled;
        /// <summary>
        /// Armor component and model transform captured by the last Apply postfix;
        /// GetDisplayedValkyrRoot prefers these over a fresh lookup while they are alive and
        /// active.
        /// </summary>
        private static Component CachedValkyrArmorComponent;
        private static Transform CachedValkyrVisualTransform;
        /// <summary>
        /// Both timestamps start at -999 so the first lookup can never fall inside the 0.2 second
        /// cache window.
        /// </summary>
        private static float CachedVrmCheckTime = -999f;
        private static float CachedValkyrCheckTime = -999f;
        private static Type CachedValkyrArmorType;
        private static Type CachedValkyrArmorAssetsType;
        /// <summary>
        /// Handle and ItemName methods of the armor type, plus the parameter count (4 or 5) of the
        /// Handle overload that matched, which decides how the Handle arguments are built.
        /// </summary>
        private static MethodInfo CachedValkyrHandleMethod;
        private static int CachedValkyrHandleParameterCount;
        private static MethodInfo CachedValkyrItemNameMethod;
        /// <summary>
        /// Deferred refresh request: RequestLiveRefresh records the player and ORs in the force
        /// flag, and ProcessPendingLiveRefresh consumes and resets both.
        /// </summary>
        private static Player PendingLiveRefreshPlayer;
        private static bool PendingForceUtilityVisualRefresh;
        /// <summary>
        /// Last utility-state signature built by ObserveLiveUtilityState and the player it belongs
        /// to.
        /// </summary>
        private static Player ObservedUtilityStatePlayer;
        private static string ObservedUtilityStateSignature;
        /// <summary>
        /// Reflection handles into the VRM controller type, resolved on first use and then reused;
        /// the CachedVrm player, object and displayed fields below hold the result of the last
        /// lookup for 0.2 seconds.
        /// </summary>
        private static Type CachedVrmControllerType;
        private static MethodInfo CachedVrmFindInstance;
        private static PropertyInfo CachedVrmIsDisplayed;
        private static PropertyInfo CachedVrmIsCorpse;
        private static MethodInfo CachedVrmGetGameObject;
        private static Player CachedVrmPlayer;
        private static GameObject CachedVrmObject;
        private static bool CachedVrmDisplayed;
        private static Transform CachedVrmHipAnchor;
        /// <summary>
        /// Player and model root of the last Valkyr lookup, reused within the same 0.2 second
        /// window as the VRM lookup.
        /// </summary>
        private static Player CachedValkyrPlayer;
        private static Transform CachedValkyrRoot;
        /// <summary>
        /// VisEquipment method handles found by signature scan in the Resolve methods and kept once
        /// found.
        /// </summary>
        private static MethodInfo AttachArmorMethod;
        private static MethodInfo AttachBackItemMethod;
        private static MethodInfo AttachItemMethod;
        private static MethodInfo RemoveFromLodGroupMethod;
        private static MethodInfo SetGamepadSelectionMethod;
        /// <summary>
        /// VisEquipment's LOD group field, resolved lazily by DestroyInstances and read on each
        /// call.
        /// </summary>
        private static FieldInfo LodGroupField;
        private static FieldInfo NativeUtilityItemInstancesField;
        private static FieldInfo NativeCurrentUtilityHashField;
        /// <summary>
        /// Set after the first attempt to resolve the two native utility fields, so a missing field
        /// is not searched for on every call.
        /// </summary>
        private static bool NativeUtilityFieldsResolved;
        /// <summary>
        /// Raised by any hip weapon config change or preset restore; RefreshHipConfigIfNeeded
        /// clears it and rebuilds the local player's visuals once.
        /// </summary>
        private static bool HipConfigRefreshRequested;
        /// <summary>
        /// Per-prefab hip weapon configs, created on first request by GetHipWeaponConfig and never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, HipWeaponVisualConfig> HipWeaponConfigs = new Dictionary<string, HipWeaponVisualConfig>(StringComparer.Ordinal);
        /// <summary>
        /// Native back sockets used as the hip weapon anchor, the tool socket taking precedence.
        /// </summary>
        private static readonly FieldInfo BackToolField = AccessTools.Field(typeof(VisEquipment), "m_backTool");
        private static readonly FieldInfo BackMeleeField = AccessTools.Field(typeof(VisEquipment), "m_backMelee");

        /// <summary>
        /// Live entry point that acts only for the local player, so no other character's
        /// VisEquipment gets live utility visuals through it.
        /// </summary>
        internal static void Refresh(Player player, VisEquipment vis)
        {
            if (player == null || vis == null || player != Player.m_localPlayer) return;
            RefreshAll(vis, true, player);
        }
        /// <summary>
        /// Preview path: live is false, so no VRM or Valkyr lookup runs and native utility graphics
        /// are never cleared, but slot items are still read from the local player.
        /// </summary>
        internal static void RefreshPreview(VisEquipment vis) { if (vis == null) return; RefreshAll(vis, false, Player.m_localPlayer); }

        /// <summary>
        /// Polls slot state and runs a full live rebuild only when something visible changed. The
        /// signature joins the player's instance ID, each of the six slots as index, identity hash,
        /// prefab name and equipped flag, and the native utility item. For example, equipping a
        /// belt in slot 2 turns that slot's part from "empty" into its hash, prefab and 1, the
        /// string differs, and RefreshLiveNow runs. Any exception is swallowed, so polling never
        /// breaks the caller.
        /// </summary>
        internal static void ObserveLiveUtilityState(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            try
            {
                PlayerSlots slots = SlotState.Get(player);
                var sb = new System.Text.StringBuilder(256);
                sb.Append(player.GetInstanceID()).Append('|');
                // Six extra utility slots; missing slot data reads as empty, so every signature
                // has the same six parts.
                for (int i = 0; i < 6; i++)
                {
                    ItemDrop.ItemData item = slots != null && slots.Utilities != null && i < slots.Utilities.Length ? slots.Utilities[i].Item : null;
                    sb.Append(i).Append(':');
                    if (item == null) sb.Append("empty");
                    else sb.Append(RuntimeHelpers.GetHashCode(item)).Append(',').Append(ItemUtility.PrefabName(item)).Append(',').Append(item.m_equipped ? '1' : '0');
                    sb.Append(';');
                }
                // The native utility item is part of the signature, so moving an item between a
                // custom slot and the native slot also counts as a change.
                ItemDrop.ItemData native = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
                sb.Append("native:");
                if (native != null) sb.Append(RuntimeHelpers.GetHashCode(native)).Append(',').Append(ItemUtility.PrefabName(native)).Append(',').Append(native.m_equipped ? '1' : '0');
                string signature = sb.ToString();
                // A new player, including the first observation ever, only primes the stored
                // signature; no refresh runs on that call.
                if (ObservedUtilityStatePlayer != player) { ObservedUtilityStatePlayer = player; ObservedUtilityStateSignature = signature; return; }
                if (string.Equals(ObservedUtilityStateSignature, signature, StringComparison.Ordinal)) return;
                ObservedUtilityStateSignature = signature;
                RefreshLiveNow(player);
            }
            catch { }
        }

        /// <summary>
        /// Schedules a refresh instead of running it: several requests before processing collapse
        /// into one, and a single forcing request makes the whole batch forcing.
        /// </summary>
        internal static void RequestLiveRefresh(Player player, bool forceUtilityVisualRefresh)
        {
            if (player == null || player != Player.m_localPlayer) return;
            PendingLiveRefreshPlayer = player; PendingForceUtilityVisualRefresh |= forceUtilityVisualRefresh;
        }
        /// <summary>
        /// Runs a previously requested refresh only for the same player; requests made for any
        /// other player stay pending. The pending state is reset before refreshing, so requests
        /// raised during the refresh start a new batch.
        /// </summary>
        internal static void ProcessPendingLiveRefresh(Player player)
        {
            if (player == null || player != Player.m_localPlayer || PendingLiveRefreshPlayer != player) return;
            bool force = PendingForceUtilityVisualRefresh; PendingLiveRefreshPlayer = null; PendingForceUtilityVisualRefresh = false;
            // Forcing sets the first six real and appearance hashes to int.MinValue, a sentinel
            // that differs from 0, the value computed when nothing is wanted, so those slot
            // channels are treated as stale and rebuilt.
            if (force)
            {
                try
                {
                    FieldInfo visField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                    VisEquipment vis = visField != null ? visField.GetValue(player) as VisEquipment : null;
                    State invalidateState;
                    if (vis != null && States.TryGetValue(vis, out invalidateState))
                    {
                        // Bounded by both array lengths as well as 6; Hash has seven entries, but
                        // only the six slot channels are invalidated and channel 6 keeps its
                        // state.
                        int invalidateCount = Math.Min(6, Math.Min(invalidateState.EquipmentHash.Length, invalidateState.Hash.Length));
                        for (int i = 0; i < invalidateCount; i++) { invalidateState.EquipmentHash[i] = int.MinValue; invalidateState.Hash[i] = int.MinValue; }
                    }
                }
                catch { }
            }
            RefreshLiveNow(player);
        }
        /// <summary>
        /// Tears down every slot-channel graphic, real and appearance, for channels 0 to 5 and
        /// resets their keys to the sentinel and retry times to 0, then runs Refresh so all of them
        /// are rebuilt from current equipment. Waist, overflow and channel 6 visuals keep their
        /// state and rebuild only if their own keys changed.
        /// </summary>
        internal static void RefreshLiveNow(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            try
            {
                // m_visEquipment is read by reflection on Humanoid; when the field is missing or
                // holds null, nothing happens.
                FieldInfo visField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                VisEquipment vis = visField != null ? visField.GetValue(player) as VisEquipment : null;
                if (vis == null) return;
                State state;
                if (States.TryGetValue(vis, out state))
                {
                    int clearCount = Math.Min(6, Math.Min(state.EquipmentInstances.Length, state.Instances.Length));
                    for (int i = 0; i < clearCount; i++)
                    {
                        DestroyInstances(vis, state.EquipmentInstances[i]);
                        state.EquipmentInstances[i].Clear();
                        DestroyInstances(vis, state.Instances[i]);
                        state.Instances[i].Clear();
                        state.EquipmentHash[i] = int.MinValue;
                        state.Hash[i] = int.MinValue;
                        state.EquipmentVariant[i] = 0;
                        state.Variant[i] = 0;
                        state.EquipmentQuality[i] = 0;
                        state.Quality[i] = 0;
                        // Zero retry times let the next refresh attach at once instead of waiting
                        // out a previous failure.
                        state.EquipmentRetryAfter[i] = 0f;
                        state.AppearanceRetryAfter[i] = 0f;
                        state.HipConfigStamp[i] = null;
                    }
                    // Updates the native LOD group after the destroyed objects are gone.
                    RefreshLodGroup(vis);
                }
                // Runs even when no State was stored yet; RefreshAll then creates one.
                Refresh(player, vis);
            }
            catch { }
        }

        /// <summary>
        /// True when a VRM avatar for this player is currently shown and is not a corpse; uses the
        /// same 0.2 second cache as GetDisplayedVrmObject.
        /// </summary>
        internal static bool IsDisplayedVrmPlayer(Player player) { return GetDisplayedVrmObject(player) != null; }

        /// <summary>
        /// Finds the displayed VRM avatar object by reflection: locate the controller type by name,
        /// call its static FindInstance(Player), require IsDisplayed to be true and IsCorpse not
        /// true, then call GetGameObject. Results are cached per player for 0.2 seconds of unscaled
        /// time, so a check at t=10.00 serves every call until t=10.20. Any failure, including a
        /// missing type, yields null and that negative answer is cached for the same window.
        /// </summary>
        private static GameObject GetDisplayedVrmObject(Player player)
        {
            if (player == null) return null;
            // Within the window a cached negative answer also stands, so an avatar that appears is
            // noticed up to 0.2 seconds late.
            if (player == CachedVrmPlayer && (Time.unscaledTime - CachedVrmCheckTime) < 0.2f)
                return CachedVrmDisplayed && CachedVrmObject != null ? CachedVrmObject : null;
            CachedVrmPlayer = player;
            CachedVrmCheckTime = Time.unscaledTime;
            CachedVrmObject = null;
            CachedVrmDisplayed = false;
            // The hip anchor is cleared together with the object so FindVrmHipAnchor searches
            // again for a new avatar.
            CachedVrmHipAnchor = null;
            try
            {
                if (CachedVrmControllerType == null) CachedVrmControllerType = AccessTools.TypeByName("EnhancedValheimVRM.VrmController");
                if (CachedVrmControllerType == null) return null;
                // Method and property handles are resolved once and then reused for every later
                // controller.
                if (CachedVrmFindInstance == null) CachedVrmFindInstance = CachedVrmControllerType.GetMethod("FindInstance", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Player) }, null);
                if (CachedVrmFindInstance == null) return null;
                object controller = CachedVrmFindInstance.Invoke(null, new object[] { player });
                if (controller == null) return null;
                Type controllerType = controller.GetType();
                if (CachedVrmIsDisplayed == null) CachedVrmIsDisplayed = controllerType.GetProperty("IsDisplayed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                object displayedValue = CachedVrmIsDisplayed != null ? CachedVrmIsDisplayed.GetValue(controller, null) : null;
                // Anything other than a boxed true, including a missing property, counts as not
                // displayed.
                if (!(displayedValue is bool) || !((bool)displayedValue)) return null;
                if (CachedVrmIsCorpse == null) CachedVrmIsCorpse = controllerType.GetProperty("IsCorpse", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // A missing IsCorpse property is treated as not a corpse.
                if (CachedVrmIsCorpse != null)
                {
                    object corpseValue = CachedVrmIsCorpse.GetValue(controller, null);
                    if (corpseValue is bool && (bool)corpseValue) return null;
                }
                if (CachedVrmGetGameObject == null) CachedVrmGetGameObject = controllerType.GetMethod("GetGameObject", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                CachedVrmObject = CachedVrmGetGameObject != null ? CachedVrmGetGameObject.Invoke(controller, null) as GameObject : null;
                CachedVrmDisplayed = CachedVrmObject != null;
                return CachedVrmDisplayed ? CachedVrmObject : null;
            }
            catch { CachedVrmObject = null; CachedVrmDisplayed = false; return null; }
        }

        /// <summary>
        /// Finds the hips bone of a VRM avatar by trying the candidate names in order, each against
        /// every transform including inactive ones, ignoring case, so an earlier name wins over a
        /// later one. When none matches, the avatar root is returned and that fallback is not
        /// cached. The cache hit requires CachedVrmObject to be this same object, which
        /// GetDisplayedVrmObject stores.
        /// </summary>
        private static Transform FindVrmHipAnchor(GameObject vrmObject)
        {
            if (vrmObject == null) return null;
            if (CachedVrmObject == vrmObject && CachedVrmHipAnchor != null) return CachedVrmHipAnchor;
            string[] names = new[] { "J_Bip_C_Hips", "Hips", "hips", "Pelvis", "pelvis", "Bip001 Pelvis" };
            Transform[] transforms = vrmObject.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < names.Length; i++)
                for (int j = 0; j < transforms.Length; j++)
                    if (transforms[j] != null && string.Equals(transforms[j].name, names[i], StringComparison.OrdinalIgnoreCase)) { CachedVrmHipAnchor = transforms[j]; return transforms[j]; }
            return vrmObject.transform;
        }

        /// <summary>
        /// Moves waist visuals of every channel under the avatar's hips while keeping their world
        /// pose. Objects nested under another instance of the same channel are left to move with
        /// that parent, so a joint and its weapon child travel as one unit. Objects already under
        /// the hips are skipped, so repeated calls change nothing for them.
        /// </summary>
        private static void ReparentWaistVisualsToVrm(VisEquipment vis, State state, GameObject vrmObject)
        {
            if (vis == null || state == null || vrmObject == null) return;
            Transform hips = FindVrmHipAnchor(vrmObject);
            if (hips == null) return;
            for (int channel = 0; channel < state.WaistInstances.Length; channel++)
            {
                List<GameObject> instances = state.WaistInstances[channel];
                for (int i = 0; i < instances.Count; i++)
                {
                    GameObject obj = instances[i];
                    if (obj == null) continue;
                    bool childOfAnotherInstance = false;
                    for (int j = 0; j < instances.Count; j++) if (j != i && instances[j] != null && obj.transform.IsChildOf(instances[j].transform)) { childOfAnotherInstance = true; break; }
                    if (!childOfAnotherInstance && !obj.transform.IsChildOf(hips)) obj.transform.SetParent(hips, true);
                }
            }
        }

        /// <summary>
        /// Reports whether the armor component from the last Apply postfix still permits using the
        /// cached model. No cached component, a destroyed one, or one that is not a Behaviour all
        /// count as usable, so only a live Behaviour that is inactive or disabled returns false.
        /// Any exception while checking returns false.
        /// </summary>
        private static bool IsCachedValkyrBehaviourUsable()
        {
            try
            {
                Component component = CachedValkyrArmorComponent;
                if (component == null || !component) return true;
                Behaviour behaviour = component as Behaviour;
                if (behaviour == null || !behaviour) return true;
                return behaviour.isActiveAndEnabled;
            }
            catch (MissingReferenceException) { return false; }
            catch (NullReferenceException) { return false; }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns the Valkyr model root for the player, or null. First, a model transform captured
        /// by the Apply postfix for this player is reused while alive, active in the hierarchy and
        /// with a usable component, refreshing the timestamp. Second, within 0.2 seconds of the
        /// last lookup the previous answer is reused. Otherwise the appearance preview helper is
        /// asked for the root and the result is cached. Any exception clears all Valkyr caches and
        /// resets the timestamp so the next call does a full lookup.
        /// </summary>
        private static Transform GetDisplayedValkyrRoot(Player player)
        {
            try
            {
                if (player == null || !player) return null;
                if (player == CachedValkyrPlayer && CachedValkyrVisualTransform != null && CachedValkyrVisualTransform && CachedValkyrVisualTransform.gameObject != null && CachedValkyrVisualTransform.gameObject.activeInHierarchy && IsCachedValkyrBehaviourUsable())
                { CachedValkyrRoot = CachedValkyrVisualTransform; CachedValkyrCheckTime = Time.unscaledTime; return CachedValkyrRoot; }
                if (player == CachedValkyrPlayer && (Time.unscaledTime - CachedValkyrCheckTime) < 0.2f)
                { if (!IsCachedValkyrBehaviourUsable()) return null; Transform cached = CachedValkyrRoot; return cached != null && cached && cached.gameObject != null && cached.gameObject.activeInHierarchy ? cached : null; }
                // Switching players drops the captured component and transform, which belong to
                // the previous player.
                if (player != CachedValkyrPlayer) { CachedValkyrArmorComponent = null; CachedValkyrVisualTransform = null; CachedValkyrRoot = null; }
                CachedValkyrPlayer = player;
                CachedValkyrCheckTime = Time.unscaledTime;
                CachedValkyrRoot = null;
                // The root comes from the appearance preview helper; an exception from it is
                // swallowed and counts as no model.
                try { CachedValkyrRoot = LanmelinAppearancePreview.TryGetValkyrPreviewModelRoot(player); }
                catch { CachedValkyrRoot = null; }
                // Destroyed Unity objects fail the bool conversion, so a stale root is cleared
                // here rather than returned.
                if (CachedValkyrRoot == null || !CachedValkyrRoot || CachedValkyrRoot.gameObject == null || !CachedValkyrRoot.gameObject) CachedValkyrRoot = null;
                return CachedValkyrRoot;
            }
            catch (MissingReferenceException) { CachedValkyrRoot = null; CachedValkyrArmorComponent = null; CachedValkyrVisualTransform = null; CachedValkyrCheckTime = -999f; return null; }
            catch (NullReferenceException) { CachedValkyrRoot = null; CachedValkyrArmorComponent = null; CachedValkyrVisualTransform = null; CachedValkyrCheckTime = -999f; return null; }
            catch (Exception) { CachedValkyrRoot = null; CachedValkyrArmorComponent = null; CachedValkyrVisualTransform = null; CachedValkyrCheckTime = -999f; return null; }
        }
        /// <summary>
        /// Looks a type up by full name, case-sensitively, in every assembly already loaded,
        /// skipping any assembly whose lookup throws. It returns null while the defining assembly
        /// has not loaded yet, which is why the installer below keeps retrying.
        /// </summary>
        private static Type FindLoadedTypeQuietly(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly assembly = assemblies[i];
                    if (assembly == null) continue;
                    try { Type type = assembly.GetType(fullName, false, false); if (type != null) return type; }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Coroutine that tries once per frame, for up to 600 frames, to patch the armor Apply
        /// method, since the assembly that defines it may load after this plugin; at 60 frames per
        /// second that is about ten seconds. Success ends the coroutine at once, and running out of
        /// attempts logs one message.
        /// </summary>
        internal static System.Collections.IEnumerator InstallValkyrApplyPostfixWhenAvailable(HarmonyLib.Harmony harmony)
        {
            int attempt = 0;
            while (attempt < 600)
            {
                if (TryInstallValkyrApplyPostfix(harmony)) yield break;
                yield return null;
                attempt++;
            }
            CyviLioPlugin.Log("Valkyr utility integration: LokiValkyr.ValkyrArmor.Apply was not found after startup retries; check that the loaded LokiValkyr DLL exposes LokiValkyr.ValkyrArmor.");
        }
        /// <summary>
        /// Patches the armor type's instance Apply(VisEquipment, visual, bool) with the prefix and
        /// postfix below. The middle parameter is matched by full type name because that type
        /// cannot be referenced directly. Returns true once patched, and the installed flag makes
        /// later calls return true without patching twice.
        /// </summary>
        private static bool TryInstallValkyrApplyPostfix(HarmonyLib.Harmony harmony)
        {
            if (ValkyrApplyPostfixInstalled) return true;
            if (harmony == null) return false;
            try
            {
                Type valkyrArmorType = FindLoadedTypeQuietly("LokiValkyr.ValkyrArmor");
                if (valkyrArmorType == null) return false;
                MethodInfo applyMethod = valkyrArmorType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => string.Equals(m.Name, "Apply", StringComparison.Ordinal) && !m.IsStatic && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(VisEquipment) && string.Equals(m.GetParameters()[1].ParameterType.FullName, "LokiValkyr.LokiValkyrVisual", StringComparison.Ordinal) && m.GetParameters()[2].ParameterType == typeof(bool));
                // Prefix and postfix are found by method name through reflection; renaming those
                // methods makes installation return false on every attempt.
                MethodInfo prefix = AccessTools.Method(typeof(LanmelinOtherUtilityVisuals), "ValkyrArmorApplyPrefix");
                MethodInfo postfix = AccessTools.Method(typeof(LanmelinOtherUtilityVisuals), "ValkyrArmorApplyPostfix");
                if (applyMethod == null || prefix == null || postfix == null) return false;
                harmony.Patch(applyMethod, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                ValkyrApplyPostfixInstalled = true;
                CyviLioPlugin.Log("Valkyr utility integration: installed postfix on LokiValkyr.ValkyrArmor.Apply.");
                return true;
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Valkyr utility integration: postfix installation failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Runs before Apply and prepares the cape on the VisEquipment passed as the first
        /// argument; the object[] __args form lets Harmony hand over arguments whose types are not
        /// referenced here. Failures are logged once and never reach Apply.
        /// </summary>
        private static void ValkyrArmorApplyPrefix(object __instance, object[] __args)
        {
            try { if (__args == null || __args.Length == 0) return; VisEquipment vis = __args[0] as VisEquipment; if (vis == null) return; LanmelinAppearanceController.PrepareCapeForValkyrApply(vis); }
            catch (Exception ex) { LogValkyrUtilityOnce("cape-prefix", "Valkyr cape visibility pre-apply failed: " + ex.GetType().Name + ": " + ex.Message); }
        }
        /// <summary>
        /// Runs after each Apply for the local player. It stores the armor component, the new model
        /// transform and this player in the Valkyr caches, increments the apply generation so all
        /// visuals are handed to Handle again, and rebuilds with RefreshAll. The cape is prepared
        /// once more after Apply as well as before it.
        /// </summary>
        private static void ValkyrArmorApplyPostfix(object __instance, object[] __args)
        {
            try
            {
                if (__args == null || __args.Length < 2) return;
                VisEquipment vis = __args[0] as VisEquipment;
                object visualComponent = __args[1];
                if (vis == null || visualComponent == null) return;
                // The Player component may sit on the VisEquipment object itself or on one of its
                // parents.
                Player player = vis.GetComponent<Player>(); if (player == null) player = vis.GetComponentInParent<Player>();
                if (player == null || player != Player.m_localPlayer) return;
                LanmelinAppearanceController.PrepareCapeForValkyrApply(vis);
                Transform valkyrVisualTransform = GetValkyrVisualTransform(visualComponent);
                Component armorComponent = __instance as Component;
                if (valkyrVisualTransform == null || armorComponent == null) return;
                // Setting the timestamp here makes GetDisplayedValkyrRoot treat this model as
                // fresh without a new lookup.
                CachedValkyrPlayer = player; CachedValkyrArmorComponent = armorComponent; CachedValkyrVisualTransform = valkyrVisualTransform; CachedValkyrRoot = valkyrVisualTransform; CachedValkyrCheckTime = Time.unscaledTime; ValkyrApplyGeneration++;
                RefreshAll(vis, true, player);
            }
            catch (Exception ex) { LogValkyrUtilityOnce("apply-postfix", "Valkyr utility integration: Apply postfix failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Reads the Visual member of the armor's visual component and turns it into a Transform,
        /// accepting a GameObject, any Component or a Transform. The property is tried first, then
        /// a get_Visual method found directly. Returns null when neither gives one of these types
        /// or reflection throws.
        /// </summary>
        private static Transform GetValkyrVisualTransform(object visualComponent)
        {
            if (visualComponent == null) return null;
            try
            {
                Type t = visualComponent.GetType();
                PropertyInfo prop = t.GetProperty("Visual", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                object value = prop != null ? prop.GetValue(visualComponent, null) : null;
                GameObject go = value as GameObject;
                if (go != null) return go.transform;
                Component c = value as Component;
                if (c != null) return c.transform;
                Transform tr = value as Transform;
                if (tr != null) return tr;
                MethodInfo getVisual = t.GetMethod("get_Visual", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                value = getVisual != null ? getVisual.Invoke(visualComponent, null) : null;
                go = value as GameObject;
                if (go != null) return go.transform;
                c = value as Component;
                if (c != null) return c.transform;
                tr = value as Transform;
                if (tr != null) return tr;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Writes a message only the first time its key is seen; keys include item names, so each
        /// item logs its own failure once.
        /// </summary>
        private static void LogValkyrUtilityOnce(string key, string message)
        {
            try { if (ValkyrUtilityDiagnostics.Add(key)) CyviLioPlugin.Log(message); }
            catch { }
        }
        /// <summary>
        /// Same once-per-key logging for attach failures, using a separate key set that callers
        /// clear on success so a later failure logs again.
        /// </summary>
        private static void LogAttachFailureOnce(string key, string message) { try { if (AttachFailureLogKeys.Add(key)) CyviLioPlugin.Log(message); } catch { } }
        /// <summary>
        /// Maps a native socket to a bone of another rig. A bone with the same name as the source
        /// socket, ignoring case, wins first. Otherwise the socket field name picks a list of
        /// common bone names for that body part, tried in list order; for m_utility the list runs
        /// from hips to chest. An unknown socket name with no name match returns null.
        /// </summary>
        private static Transform FindRigBoneForSocket(Transform rigRoot, string socketFieldName, Transform sourceSocket)
        {
            if (rigRoot == null) return null;
            Transform[] bones = rigRoot.GetComponentsInChildren<Transform>(true);
            if (sourceSocket != null) for (int i = 0; i < bones.Length; i++) if (bones[i] != null && string.Equals(bones[i].name, sourceSocket.name, StringComparison.OrdinalIgnoreCase)) return bones[i];
            string[] names = null;
            switch (socketFieldName)
            {
                case "m_leftHand": names = new[] { "LeftHand", "Hand_L", "hand_l", "J_Bip_L_Hand", "Bip01 L Hand", "mixamorig:LeftHand" }; break;
                case "m_rightHand": names = new[] { "RightHand", "Hand_R", "hand_r", "J_Bip_R_Hand", "Bip01 R Hand", "mixamorig:RightHand" }; break;
                case "m_helmet": names = new[] { "Head", "head", "J_Bip_C_Head", "Bip01 Head", "mixamorig:Head" }; break;
                case "m_backShield": names = new[] { "Spine2", "Chest", "J_Bip_C_Chest", "Bip01 Spine2", "mixamorig:Spine2" }; break;
                case "m_backTool": case "m_backMelee": case "m_backAtgeir": case "m_backTwohandedMelee": case "m_backBow": names = new[] { "Spine2", "Chest", "J_Bip_C_Chest", "Bip01 Spine2", "mixamorig:Spine2" }; break;
                case "m_utility": names = new[] { "Hips", "Hip", "Pelvis", "J_Bip_C_Hips", "Bip01 Pelvis", "Spine", "J_Bip_C_Spine", "Chest" }; break;
            }
            if (names != null) for (int n = 0; n < names.Length; n++) for (int i = 0; i < bones.Length; i++) if (bones[i] != null && string.Equals(bones[i].name, names[n], StringComparison.OrdinalIgnoreCase)) return bones[i];
            return null;
        }
        /// <summary>
        /// Moves each top-level object of a list from its native socket onto the matching Valkyr
        /// bone, keeping its pose relative to the socket rather than its world pose. The source
        /// socket is the parent of an isolated joint, treated as the utility socket, or else the
        /// first primary socket the object is or sits under. Objects already under the Valkyr root,
        /// nested under another listed object, or with no socket stay where they are.
        /// </summary>
        private static void ReparentListedVisualsToValkyr(VisEquipment vis, List<GameObject> instances, Transform valkyrRoot)
        {
            if (vis == null || instances == null || valkyrRoot == null || instances.Count == 0) return;
            string[] primarySockets = new[] { "m_leftHand", "m_rightHand", "m_helmet", "m_backShield", "m_backMelee", "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir" };
            for (int i = 0; i < instances.Count; i++)
            {
                GameObject obj = instances[i]; if (obj == null) continue;
                bool childOfAnotherInstance = false;
                for (int j = 0; j < instances.Count; j++) if (j != i && instances[j] != null && obj.transform.IsChildOf(instances[j].transform)) { childOfAnotherInstance = true; break; }
                if (childOfAnotherInstance || obj.transform.IsChildOf(valkyrRoot)) continue;
                string socketName = null; Transform sourceSocket = null;
                // Independent non-native visuals are wrapped in a synthetic joint under the native socket.
                if (obj.name.StartsWith("LanmelinOtherVisualJoint_", StringComparison.Ordinal) && obj.transform.parent != null) { sourceSocket = obj.transform.parent; socketName = "m_utility"; }
                // Searched only when no joint parent was found; the loop stops at the first socket
                // containing the object, so array order decides between nested sockets.
                for (int s = 0; s < primarySockets.Length && sourceSocket == null; s++)
                {
                    FieldInfo field = AccessTools.Field(typeof(VisEquipment), primarySockets[s]);
                    Transform socket = field != null ? field.GetValue(vis) as Transform : null;
                    if (socket == null) continue;
                    if (obj.transform == socket || obj.transform.IsChildOf(socket)) { socketName = primarySockets[s]; sourceSocket = socket; break; }
                }
                if (sourceSocket == null) continue;
                Transform rigBone = FindRigBoneForSocket(valkyrRoot, socketName, sourceSocket);
                // Skipped when the bone is the socket itself or lies inside the object, since
                // parenting would then change nothing or form a cycle.
                if (rigBone == null || rigBone == sourceSocket || rigBone.IsChildOf(obj.transform)) continue;
                // Pose relative to the source socket: position in socket space and rotation as
                // inverse socket rotation times object rotation, later applied as local values
                // under the bone.
                Vector3 localPosition = sourceSocket.InverseTransformPoint(obj.transform.position);
                Quaternion localRotation = Quaternion.Inverse(sourceSocket.rotation) * obj.transform.rotation;
                Vector3 sourceScale = sourceSocket.lossyScale, visualScale = obj.transform.lossyScale;
                // Per-axis ratio of world scales keeps the object's size relative to its socket; a
                // socket world scale of 2 with an object world scale of 1 gives local 0.5. A
                // socket axis below 0.0001 falls back to the object's current local scale instead
                // of dividing by almost zero.
                Vector3 scaleRatio = new Vector3(Mathf.Abs(sourceScale.x) > 0.0001f ? visualScale.x / sourceScale.x : obj.transform.localScale.x, Mathf.Abs(sourceScale.y) > 0.0001f ? visualScale.y / sourceScale.y : obj.transform.localScale.y, Mathf.Abs(sourceScale.z) > 0.0001f ? visualScale.z / sourceScale.z : obj.transform.localScale.z);
                // worldPositionStays is false so the local values set next are measured in bone
                // space.
                obj.transform.SetParent(rigBone, false);
                obj.transform.localPosition = localPosition;
                obj.transform.localRotation = localRotation;
                obj.transform.localScale = scaleRatio;
            }
        }
        /// <summary>
        /// Applies the bone move to every appearance, real-utility and overflow list; waist lists
        /// are not included.
        /// </summary>
        private static void ReparentUtilityVisualsToValkyr(VisEquipment vis, State state, Transform valkyrRoot)
        {
            if (vis == null || state == null || valkyrRoot == null) return;
            for (int i = 0; i < state.Instances.Length; i++) ReparentListedVisualsToValkyr(vis, state.Instances[i], valkyrRoot);
            for (int i = 0; i < state.EquipmentInstances.Length; i++) ReparentListedVisualsToValkyr(vis, state.EquipmentInstances[i], valkyrRoot);
            for (int i = 0; i < state.OverflowUtilityVisuals.Count; i++) ReparentListedVisualsToValkyr(vis, state.OverflowUtilityVisuals[i].Instances, valkyrRoot);
        }
        /// <summary>
        /// Resolves the armor type's Handle and ItemName methods, resolving again when the
        /// component's type differs from the type declaring the cached Handle. Handle is matched
        /// first with five parameters (list, name, transform, ref bool, transform), then with four,
        /// and the count found drives argument building in ApplyValkyrHandleToInstances. Returns
        /// true only when a Handle returning bool was found.
        /// </summary>
        private static bool EnsureValkyrReflection(Component armorComponent)
        {
            if (armorComponent == null) return false;
            try
            {
                Type armorType = armorComponent.GetType(); CachedValkyrArmorType = armorType;
                if (CachedValkyrHandleMethod == null || CachedValkyrHandleMethod.DeclaringType != armorType)
                {
                    CachedValkyrHandleMethod = armorType.GetMethod("Handle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(List<GameObject>), typeof(string), typeof(Transform), typeof(bool).MakeByRefType(), typeof(Transform) }, null);
                    CachedValkyrHandleParameterCount = CachedValkyrHandleMethod != null ? 5 : 0;
                    if (CachedValkyrHandleMethod == null)
                    {
                        CachedValkyrHandleMethod = armorType.GetMethod("Handle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(List<GameObject>), typeof(string), typeof(Transform), typeof(bool).MakeByRefType() }, null);
                        CachedValkyrHandleParameterCount = CachedValkyrHandleMethod != null ? 4 : 0;
                    }
                }
                if (CachedValkyrItemNameMethod == null || CachedValkyrItemNameMethod.DeclaringType != armorType) CachedValkyrItemNameMethod = armorType.GetMethod("ItemName", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(int) }, null);
                bool compatible = CachedValkyrHandleMethod != null && CachedValkyrHandleMethod.ReturnType == typeof(bool) && (CachedValkyrHandleParameterCount == 4 || CachedValkyrHandleParameterCount == 5);
                if (compatible) LogValkyrUtilityOnce("handle-signature-" + CachedValkyrHandleParameterCount, "Valkyr utility integration: matched ValkyrArmor.Handle overload with " + CachedValkyrHandleParameterCount + " parameters.");
                return compatible;
            }
            catch { return false; }
        }
        /// <summary>
        /// Picks the objects to pass to Handle: isolated joint objects are skipped, as is any
        /// object nested under another non-joint object of the list. For a list of joint then
        /// visual, the joint is dropped and the visual becomes the single root even though it sits
        /// under the joint.
        /// </summary>
        private static List<GameObject> GetValkyrHandleRoots(List<GameObject> instances)
        {
            List<GameObject> roots = new List<GameObject>();
            if (instances == null) return roots;
            for (int i = 0; i < instances.Count; i++)
            {
                GameObject obj = instances[i];
                if (obj == null || obj.name.StartsWith("LanmelinOtherVisualJoint_", StringComparison.Ordinal)) continue;
                bool child = false;
                for (int j = 0; j < instances.Count; j++) if (i != j && instances[j] != null && !instances[j].name.StartsWith("LanmelinOtherVisualJoint_", StringComparison.Ordinal) && obj.transform.IsChildOf(instances[j].transform)) { child = true; break; }
                if (!child) roots.Add(obj);
            }
            return roots;
        }
        /// <summary>
        /// Hands each root visual of one channel to the armor's Handle method, one object per call,
        /// so the armor can refit it. A zero hash means nothing is wanted and nothing happens. The
        /// item name comes from ItemName(hash), falling back to the item prefab's name, and without
        /// a name nothing is handled. Each object is handled at most once per apply generation and
        /// target model, so refreshes between Apply calls do not repeat Handle.
        /// </summary>
        private static void ApplyValkyrHandleToInstances(Component armorComponent, Transform visualTransform, List<GameObject> instances, int hash)
        {
            if (armorComponent == null || visualTransform == null || instances == null || hash == 0) return;
            List<GameObject> handleRoots = GetValkyrHandleRoots(instances);
            if (handleRoots.Count == 0 || !EnsureValkyrReflection(armorComponent)) return;
            string itemName = null;
            try { itemName = CachedValkyrItemNameMethod.Invoke(null, new object[] { hash }) as string; } catch { }
            // Fall back to the prefab name when ItemName yields nothing.
            if (string.IsNullOrEmpty(itemName)) { try { GameObject src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null; if (src != null) itemName = src.name; } catch { } }
            if (string.IsNullOrEmpty(itemName)) return;
            // The target model's instance ID; a re-created model has a new ID, so objects are
            // handled again for it.
            int generation = visualTransform.GetInstanceID();
            for (int i = 0; i < handleRoots.Count; i++)
            {
                GameObject obj = handleRoots[i]; if (obj == null) continue;
                int id = obj.GetInstanceID();
                int handledGeneration;
                int handledTarget;
                // Skipped only when both the generation and the target match; a change in either
                // leads to another Handle call.
                if (ValkyrHandledVisualGeneration.TryGetValue(id, out handledGeneration) && handledGeneration == ValkyrApplyGeneration && ValkyrHandledVisualTarget.TryGetValue(id, out handledTarget) && handledTarget == generation) continue;
                // Recorded before the call, so an object whose Handle throws is not retried until
                // the generation or target changes.
                ValkyrHandledVisualGeneration[id] = ValkyrApplyGeneration;
                ValkyrHandledVisualTarget[id] = generation;
                List<GameObject> visual = new List<GameObject> { obj };
                try
                {
                    // Arguments follow the matched overload: the ref bool starts as false and the
                    // optional fifth Transform is passed as null.
                    object[] args = CachedValkyrHandleParameterCount >= 5 ? new object[] { visual, itemName, visualTransform, false, null } : new object[] { visual, itemName, visualTransform, false };
                    object handledValue = CachedValkyrHandleMethod.Invoke(armorComponent, args);
                    // A false or non-bool result is logged once per item name and otherwise has no
                    // effect.
                    if (!(handledValue is bool) || !((bool)handledValue)) LogValkyrUtilityOnce("handle-false:" + itemName, "Valkyr utility integration: Handle found no applicable refit at runtime for " + itemName + ".");
                }
                catch (TargetInvocationException tie) { Exception inner = tie.InnerException ?? tie; LogValkyrUtilityOnce("handle-fail:" + itemName, "Valkyr utility integration: Handle failed for " + itemName + ": " + inner.GetType().Name + ": " + inner.Message); }
                catch (Exception ex) { LogValkyrUtilityOnce("handle-fail:" + itemName, "Valkyr utility integration: Handle failed for " + itemName + ": " + ex.GetType().Name + ": " + ex.Message); }
            }
            // Keeps the tracking maps bounded: past 512 entries, every ID not in this channel's
            // current list is dropped, and a dropped object is simply handed to Handle again on
            // its next pass.
            if (ValkyrHandledVisualGeneration.Count > 512)
            {
                HashSet<int> alive = new HashSet<int>();
                for (int i = 0; i < instances.Count; i++) if (instances[i] != null) alive.Add(instances[i].GetInstanceID());
                int[] keys = ValkyrHandledVisualGeneration.Keys.ToArray();
                for (int i = 0; i < keys.Length; i++) if (!alive.Contains(keys[i])) { ValkyrHandledVisualGeneration.Remove(keys[i]); ValkyrHandledVisualTarget.Remove(keys[i]); }
            }
        }
        /// <summary>
        /// Runs Handle over all real-utility channels, the first six appearance channels and the
        /// overflow visuals, passing each channel's recorded hash; channel 6 and waist channels are
        /// not handed to Handle.
        /// </summary>
        private static void ApplyValkyrUtilityReplacementToState(State state, Component armorComponent, Transform visualTransform)
        {
            if (state == null || armorComponent == null || visualTransform == null) return;
            for (int i = 0; i < state.EquipmentInstances.Length; i++)
            {
                int hash = i < state.EquipmentHash.Length ? state.EquipmentHash[i] : 0;
                ApplyValkyrHandleToInstances(armorComponent, visualTransform, state.EquipmentInstances[i], hash);
            }
            for (int i = 0; i < state.Instances.Length && i < 6; i++)
            {
                int hash = i < state.Hash.Length ? state.Hash[i] : 0;
                ApplyValkyrHandleToInstances(armorComponent, visualTransform, state.Instances[i], hash);
            }
            for (int i = 0; i < state.OverflowUtilityVisuals.Count; i++)
            {
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals[i];
                if (tracked != null) ApplyValkyrHandleToInstances(armorComponent, visualTransform, tracked.Instances, tracked.Hash);
            }
        }

        /// <summary>
        /// Destroys every utility, appearance, overflow and waist graphic and resets their
        /// bookkeeping while a VRM avatar is shown, then sets VrmVisualMode so the teardown runs
        /// once per avatar session. Slot hashes become 0, matching what RefreshAll computes when
        /// nothing is wanted, while overflow and waist hashes become the sentinel. The waist
        /// sentinel makes the same RefreshAll pass rebuild waist graphics, which are then moved
        /// onto the avatar's hips.
        /// </summary>
        private static void SuppressUtilityVisualsForDisplayedVrm(VisEquipment vis, State state)
        {
            if (vis == null || state == null || state.VrmVisualMode) return;
            for (int i = 0; i < state.Instances.Length; i++)
            {
                DestroyInstances(vis, state.Instances[i]);
                state.Instances[i].Clear();
                state.Hash[i] = 0; state.Variant[i] = 0; state.Quality[i] = 0; state.HipConfigStamp[i] = null;
                state.AppearanceRetryAfter[i] = 0f;
                if (i < state.EquipmentInstances.Length)
                {
                    DestroyInstances(vis, state.EquipmentInstances[i]);
                    state.EquipmentInstances[i].Clear();
                    state.EquipmentHash[i] = 0; state.EquipmentVariant[i] = 0; state.EquipmentQuality[i] = 0;
                    state.EquipmentRetryAfter[i] = 0f;
                }
            }
            for (int i = 0; i < state.OverflowUtilityVisuals.Count; i++)
            {
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals[i];
                if (tracked == null) continue;
                DestroyInstances(vis, tracked.Instances);
                tracked.Instances.Clear();
                tracked.Hash = int.MinValue;
                tracked.Variant = 0;
                tracked.Quality = 0;
                tracked.RetryAfter = 0f;
            }
            for (int i = 0; i < state.WaistInstances.Length; i++)
            {
                DestroyInstances(vis, state.WaistInstances[i]);
                state.WaistInstances[i].Clear();
                state.WaistHash[i] = int.MinValue; state.WaistVariant[i] = 0; state.WaistQuality[i] = 0; state.WaistConfigStamp[i] = null;
            }
            state.VrmVisualMode = true;
        }

        /// <summary>
        /// Reconciles one VisEquipment's extra graphics with the wanted state in a fixed order: VRM
        /// mode switch, slot channels with a real-item part for slots 0 to 5 and an appearance part
        /// for every channel, overflow utilities, waist channels, Valkyr rebinding and finally
        /// native utility clearing. Each part compares its key of hash, variant, quality and, where
        /// used, config stamp with what it last built, and destroys and rebuilds only on a mismatch
        /// or missing instances. VRM and Valkyr lookups run only for live calls, and a displayed
        /// VRM avatar rules out the Valkyr path.
        /// </summary>
        private static void RefreshAll(VisEquipment vis, bool live, Player player)
        {
            if (vis == null) return;
            // GetOrCreateValue makes a fresh State whose hashes are sentinels, so the first pass
            // builds every wanted channel.
            State state = States.GetOrCreateValue(vis);
            GameObject vrmObject = live ? GetDisplayedVrmObject(player) : null;
            bool displayedVrm = vrmObject != null;
            Transform valkyrRoot = live && !displayedVrm ? GetDisplayedValkyrRoot(player) : null;
            // With this setting on, only the most recently equipped custom utility gets slot
            // graphics, released overflow utilities are not shown, and the native utility graphic
            // is cleared unless the native item is that same item.
            bool showOnlyLastCustomUtility = CyviLioPlugin.ShowUtilityItemGraphics != null && CyviLioPlugin.ShowUtilityItemGraphics.Value;
            ItemDrop.ItemData lastCustomUtility = ExtraUtilityController.GetLastEquippedCustomUtility(player);
            if (displayedVrm)
            {
                SuppressUtilityVisualsForDisplayedVrm(vis, state);
            }
            else if (state.VrmVisualMode)
            {
                // Leaving VRM mode marks every appearance, real and waist channel stale so all of
                // them are rebuilt on the normal body.
                state.VrmVisualMode = false;
                for (int i = 0; i < state.Hash.Length; i++) state.Hash[i] = int.MinValue;
                for (int i = 0; i < state.EquipmentHash.Length; i++) state.EquipmentHash[i] = int.MinValue;
                for (int i = 0; i < state.WaistHash.Length; i++) state.WaistHash[i] = int.MinValue;
            }

            // The native utility prefab is used to avoid drawing an appearance copy of an item the
            // game draws itself.
            ItemDrop.ItemData nativeUtility = player != null ? ValheimAccess.GetEquipmentItem(player, "m_utilityItem") : null;
            string nativeUtilityPrefab = nativeUtility != null ? ItemUtility.PrefabName(nativeUtility) : string.Empty;
            // Seven channels: 0 to 5 follow the extra utility slots and 6 follows the native
            // trinket item.
            for (int i = 0; i < state.Instances.Length; i++)
            {
                if (!displayedVrm)
                {
                    LanmelinAppearanceEntry entry = new LanmelinAppearanceEntry();

                    ItemDrop.ItemData equippedUtility = null;
                    if (player != null)
                    {
                        if (i < 6)
                        {
                            PlayerSlots slots = SlotState.Get(player);
                            equippedUtility = slots != null && slots.Utilities != null && i < slots.Utilities.Length ? slots.Utilities[i].Item : null;
                        }
                        else
                        {
                            // Channel 6 reads the native trinket item instead of a slot.
                            equippedUtility = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
                        }
                    }
                    // The real-item part exists only for the six slots, matching the six
                    // EquipmentInstances lists.
                    if (i < 6)
                    {
                        string equippedUtilityPrefab = equippedUtility != null ? ItemUtility.PrefabName(equippedUtility) : string.Empty;
                        bool nativeSlotItem = equippedUtility != null && equippedUtility.m_equipped;
                        bool nativeSynchronizedSlotItem = equippedUtility != null && equippedUtility == nativeUtility;
                        // A belt-strength item is handed to the appearance path whenever the panel
                        // is on and a belt-strength appearance entry, a visible non-belt waist
                        // look or an equipped custom belt strength exists.
                        bool beltStrengthHandledByAppearance = CyviLioPlugin.ShowAppearancePanel.Value && equippedUtility != null && LanmelinAppearanceController.IsBeltStrengthPrefab(equippedUtilityPrefab)
                            && (LanmelinAppearanceController.HasBeltStrengthAppearanceEntry() || LanmelinAppearanceController.HasVisibleNonBeltWaistAppearance() || LanmelinAppearanceController.HasEquippedCustomBeltStrength(player));
                        // Real graphics are drawn only for an item flagged as equipped that is not
                        // also the native utility item and whose look is not owned by the
                        // appearance path. For example, an equipped belt in slot 1 that is also
                        // the native utility item gives realHash 0, and any earlier real graphic
                        // for slot 1 is removed.
                        int realHash = (!showOnlyLastCustomUtility || equippedUtility == lastCustomUtility)
                            && nativeSlotItem && !nativeSynchronizedSlotItem && !beltStrengthHandledByAppearance
                            && !string.IsNullOrEmpty(equippedUtilityPrefab)
                            ? equippedUtilityPrefab.GetStableHashCode()
                            : 0;
                        // Variant is clamped to at least 0 and quality to at least 1; both are 0
                        // when nothing is wanted, so an empty channel's key is all zeros.
                        int realV = realHash != 0 ? Mathf.Max(0, equippedUtility.m_variant) : 0;
                        int newRealQuality = realHash != 0 ? Mathf.Max(1, equippedUtility.m_quality) : 0;
                        // Read against the wanted state: with a hash it means at least one live
                        // object remains, without one it means none remain. Objects destroyed
                        // elsewhere leave null entries, which make this false and lead to a
                        // rebuild.
                        bool realHasInstances = realHash != 0 ? state.EquipmentInstances[i].Any(x => x != null) : !state.EquipmentInstances[i].Any(x => x != null);
                        // False during the five second wait after a failed attach.
                        bool realRetryReady = Time.unscaledTime >= state.EquipmentRetryAfter[i];
                        // Renderers are keyed by slot as well as item, variant and quality; a missing
                        // instance forces a refresh once the retry delay has passed.
                        bool realNeedsRefresh = state.EquipmentHash[i] != realHash || state.EquipmentVariant[i] != realV || state.EquipmentQuality[i] != newRealQuality || !(realHasInstances || (realHash != 0 && !realRetryReady));
                        if (realNeedsRefresh)
                        {
                            DestroyInstances(vis, state.EquipmentInstances[i]);
                            state.EquipmentInstances[i].Clear();
                            state.EquipmentHash[i] = realHash; state.EquipmentVariant[i] = realV; state.EquipmentQuality[i] = newRealQuality;
                            state.EquipmentRetryAfter[i] = 0f;
                            if (realHash != 0)
                            {
                                // AttachArmor tries the item's own attach joint first and native
                                // armor attachment second; null entries are filtered out before
                                // storing.
                                List<GameObject> created = AttachArmor(vis, realHash, realV, newRealQuality, equippedUtilityPrefab);
                                if (created != null) state.EquipmentInstances[i].AddRange(created.Where(x => x != null));
                                if (state.EquipmentInstances[i].Count == 0)
                                {
                                    // A failed attach waits five seconds before the next try.
                                    // During the wait the not-ready retry satisfies the
                                    // missing-instance check, so no attempt runs each frame; a
                                    // failure at t=100 allows the next try at t=105 or later.
                                    state.EquipmentRetryAfter[i] = Time.unscaledTime + 5f;
                                    LogAttachFailureOnce("real:" + i + ":" + realHash, string.Format("Real Utility visual attach failed: channel={0}, prefab={1}, hash={2}; retrying after 5 seconds.", i, equippedUtilityPrefab, realHash));
                                }
                                else { state.EquipmentRetryAfter[i] = 0f; AttachFailureLogKeys.Remove("real:" + i + ":" + realHash); }
                                // Runs after every attach attempt, successful or not, so the LOD
                                // group matches the current objects.
                                RefreshLodGroup(vis);
                            }
                        }
                    }

                    // Appearance is wanted only for a visible entry with a registered prefab, and
                    // under the last-custom-only setting only on channel 6 or on the last custom
                    // utility's slot.
                    bool wantsAppearance = (!showOnlyLastCustomUtility || i >= 6 || equippedUtility == lastCustomUtility) && entry != null && !entry.Hidden && !string.IsNullOrEmpty(entry.Prefab) && LanmelinAppearanceController.IsRegisteredOtherAppearancePrefabForVisual(entry.Prefab);
                    // Prefab currently worn in this channel; a slot item counts only when flagged
                    // equipped, while the trinket in channel 6 always counts.
                    string equippedPrefab = equippedUtility != null && (i == 6 || equippedUtility.m_equipped) ? ItemUtility.PrefabName(equippedUtility) : string.Empty;
                    // An appearance identical to what the channel already wears, or, for slot
                    // channels, to the native utility item, is dropped so the same item is not
                    // drawn twice.
                    if (wantsAppearance && (string.Equals(entry.Prefab, equippedPrefab, StringComparison.Ordinal) || (i < 6 && string.Equals(entry.Prefab, nativeUtilityPrefab, StringComparison.Ordinal)) || (i == 6 && equippedUtility != null && string.Equals(entry.Prefab, equippedPrefab, StringComparison.Ordinal)))) wantsAppearance = false;
                    int hash = wantsAppearance ? entry.Prefab.GetStableHashCode() : 0;
                    int v = wantsAppearance ? Mathf.Max(0, entry.Variant) : 0;
                    // Appearance quality follows the worn item's quality, or 1 when the channel is
                    // empty.
                    int newQuality = wantsAppearance ? (equippedUtility != null ? Mathf.Max(1, equippedUtility.m_quality) : 1) : 0;
                    bool hasInstances = hash != 0 ? state.Instances[i].Any(x => x != null) : !state.Instances[i].Any(x => x != null);
                    bool retryReady = Time.unscaledTime >= state.AppearanceRetryAfter[i];
                    // Hip weapon appearances add their config stamp to the key, so moving a slider
                    // changes the stamp and rebuilds the visual with the new pose.
                    string hipConfigStamp = wantsAppearance && LanmelinAppearanceController.IsHipWeaponPrefab(entry.Prefab) ? GetHipWeaponConfigStamp(entry.Prefab) : string.Empty;
                    // Same rebuild rule as the real part plus the hip config stamp. A null stored
                    // stamp never equals the empty string, so a fresh or cleared channel passes
                    // through the rebuild branch once.
                    bool needsRefresh = state.Hash[i] != hash || state.Variant[i] != v || state.Quality[i] != newQuality || !string.Equals(state.HipConfigStamp[i], hipConfigStamp, StringComparison.Ordinal) || !(hasInstances || (hash != 0 && !retryReady));
                    if (needsRefresh)
                    {
                        DestroyInstances(vis, state.Instances[i]);
                        state.Instances[i].Clear();
                        state.Hash[i] = hash; state.Variant[i] = v; state.Quality[i] = newQuality; state.HipConfigStamp[i] = hipConfigStamp;
                        state.AppearanceRetryAfter[i] = 0f;
                        if (hash != 0)
                        {
                            // AttachVisual routes by prefab kind: belt strength and hip weapons
                            // have their own paths, the light uses back-item attachment, armor
                            // pieces use native armor attachment and other items get an isolated
                            // joint.
                            List<GameObject> created = AttachVisual(vis, hash, v, newQuality, entry.Prefab, i);
                            if (created != null) state.Instances[i].AddRange(created.Where(x => x != null));
                            if (state.Instances[i].Count == 0)
                            {
                                // Same five second back-off and once-only log as the real part,
                                // keyed by channel and hash.
                                state.AppearanceRetryAfter[i] = Time.unscaledTime + 5f;
                                LogAttachFailureOnce("appearance:" + i + ":" + hash, string.Format("Other visual attach failed: channel={0}, prefab={1}, hash={2}, variant={3}; retrying after 5 seconds.", i, entry.Prefab, hash, v));
                            }
                            else { state.AppearanceRetryAfter[i] = 0f; AttachFailureLogKeys.Remove("appearance:" + i + ":" + hash); }
                            RefreshLodGroup(vis);
                        }
                    }
                }
            }

            // Overflow utilities are handled only without a VRM avatar and with a player; under
            // the last-custom-only setting the desired list is empty, so every tracked overflow
            // visual is removed.
            if (!displayedVrm && player != null) RefreshOverflowUtilityVisuals(vis, state, player, showOnlyLastCustomUtility);

            // State holds eight waist lists, so every index below WaistCount must fit within those
            // eight entries.
            for (int i = 0; i < LanmelinAppearanceController.WaistCount; i++)
            {
                LanmelinAppearanceEntry wa = LanmelinAppearanceController.GetWaistEntry(i);
                bool appearancePanelEnabled = CyviLioPlugin.ShowAppearancePanel != null && CyviLioPlugin.ShowAppearancePanel.Value;
                bool beltStrengthEntry = wa != null && LanmelinAppearanceController.IsBeltStrengthPrefab(wa.Prefab);
                bool customBeltStrengthEquipped = LanmelinAppearanceController.HasEquippedCustomBeltStrength(player);
                bool nativeBeltVisualExists = false;
                bool nativeBeltChannelOwnsAppearance = beltStrengthEntry && !wa.Hidden && appearancePanelEnabled && nativeBeltVisualExists;
                bool beltStrengthPreservesTrueSlot = nativeBeltChannelOwnsAppearance;
                bool wantsWaist = wa != null && !wa.Hidden && !string.IsNullOrEmpty(wa.Prefab) && LanmelinAppearanceController.IsRegisteredOtherAppearancePrefabForVisual(wa.Prefab) && !beltStrengthPreservesTrueSlot;
                int hash = wantsWaist ? wa.Prefab.GetStableHashCode() : 0;
                int v = wantsWaist ? Mathf.Max(0, wa.Variant) : 0;
                // Waist visuals always use quality 1.
                int q = wantsWaist ? 1 : 0;
                string waistConfigStamp = wantsWaist && LanmelinAppearanceController.IsHipWeaponPrefab(wa.Prefab) ? GetHipWeaponConfigStamp(wa.Prefab) : string.Empty;
                // Unlike slot channels, waist channels have no retry delay: a wanted channel with
                // no live object is rebuilt on every pass.
                bool hasWaistInstances = hash == 0 || state.WaistInstances[i].Any(x => x != null);
                bool waistNeedsRefresh = state.WaistHash[i] != hash || state.WaistVariant[i] != v || state.WaistQuality[i] != q || !string.Equals(state.WaistConfigStamp[i], waistConfigStamp, StringComparison.Ordinal) || !hasWaistInstances;
                // Diagnostic line for belt-strength waist routing, written only on passes that
                // rebuild that channel.
                if (beltStrengthEntry && waistNeedsRefresh) CyviLioPlugin.Log("BeltStrength appearance route: appearanceEnabled=" + appearancePanelEnabled + ", hidden=" + wa.Hidden + ", visibleSelected=" + wantsWaist + ", nativeUtility=" + (nativeUtilityPrefab ?? string.Empty) + ", customUtilityEquipped=" + customBeltStrengthEquipped + ", nativeBeltVisualExists=" + nativeBeltVisualExists + ", nativeChannelOwns=" + nativeBeltChannelOwnsAppearance + ", waistVisualChanged=" + waistNeedsRefresh + ", independentHash=" + hash);
                if (waistNeedsRefresh)
                {
                    DestroyInstances(vis, state.WaistInstances[i]);
                    state.WaistInstances[i].Clear();
                    state.WaistHash[i] = hash; state.WaistVariant[i] = v; state.WaistQuality[i] = q; state.WaistConfigStamp[i] = waistConfigStamp;
                    if (hash != 0)
                    {
                        List<GameObject> created = AttachVisual(vis, hash, v, q, wa.Prefab, i);
                        if (created != null) state.WaistInstances[i].AddRange(created.Where(x => x != null));
                        // While a VRM avatar is shown, newly built waist visuals move onto its
                        // hips; the call covers all waist channels, not only the one just built.
                        if (displayedVrm) ReparentWaistVisualsToVrm(vis, state, vrmObject);
                        if (state.WaistInstances[i].Count == 0) CyviLioPlugin.Log("Waist visual attach produced no instance: index=" + i + ", prefab=" + wa.Prefab + ", hash=" + hash);
                        RefreshLodGroup(vis);
                    }
                }
            }
            // Valkyr rebinding runs after all graphics are built, so new objects move to rig bones
            // and reach Handle in the same pass. It uses the component and transform captured by
            // the Apply postfix; when the component is null, the Handle step does nothing.
            if (valkyrRoot != null)
            {
                ReparentUtilityVisualsToValkyr(vis, state, valkyrRoot);
                ApplyValkyrUtilityReplacementToState(state, CachedValkyrArmorComponent, CachedValkyrVisualTransform);
            }
            // Under the last-custom-only setting, the native utility graphic stays only when the
            // native item is that last custom utility; otherwise it is removed on every live pass.
            if (live && player == Player.m_localPlayer && showOnlyLastCustomUtility)
            {
                ItemDrop.ItemData currentNativeUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
                if (currentNativeUtility == null || currentNativeUtility != lastCustomUtility) ClearNativeUtilityGraphics(vis);
            }
        }
        /// <summary>
        /// Draws utility items equipped in the inventory that occupy neither a native slot nor an
        /// extra slot, limited to items carrying the released custom-data key. Tracking is per item
        /// object: entries whose item is no longer desired are destroyed and removed first, then
        /// each desired item gets or keeps an entry, rebuilt when its prefab hash, variant or
        /// quality changes, or when its instances are gone and its retry time has passed.
        /// </summary>
        private static void RefreshOverflowUtilityVisuals(VisEquipment vis, State state, Player player, bool showOnlyLastCustomUtility)
        {
            if (vis == null || state == null || player == null) return;
            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory == null) return;
            ItemDrop.ItemData nativeUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            ItemDrop.ItemData nativeTrinket = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
            PlayerSlots slots = SlotState.Get(player);
            List<ItemDrop.ItemData> desired = new List<ItemDrop.ItemData>();
            if (!showOnlyLastCustomUtility)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || !item.m_equipped || !ItemUtility.IsUtility(item) || item == nativeUtility || item == nativeTrinket) continue;
                    // Only release-added overflow Utilities need an independent visual entity.
                    // Native Utility visuals remain owned by VisEquipment.
                    if (slots != null && slots.FindUtility(item) >= 0) continue;
                    if (item.m_customData == null || !item.m_customData.ContainsKey("com.brinolix.equipmentslots.released")) continue;
                    desired.Add(item);
                }
            }
            // Iterates backwards so RemoveAt does not skip the element after a removed one.
            for (int i = state.OverflowUtilityVisuals.Count - 1; i >= 0; i--)
            {
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals[i];
                bool keep = tracked != null && tracked.Item != null && desired.Any(x => x == tracked.Item);
                if (keep) continue;
                if (tracked != null)
                {
                    DestroyInstances(vis, tracked.Instances);
                    tracked.Instances.Clear();
                }
                state.OverflowUtilityVisuals.RemoveAt(i);
            }
            for (int i = 0; i < desired.Count; i++)
            {
                ItemDrop.ItemData item = desired[i];
                string prefab = ItemUtility.PrefabName(item);
                int hash = !string.IsNullOrEmpty(prefab) ? prefab.GetStableHashCode() : 0;
                int variant = hash != 0 ? Mathf.Max(0, item.m_variant) : 0;
                int quality = hash != 0 ? Mathf.Max(1, item.m_quality) : 0;
                // Matched by object identity, so two identical items each get their own entry.
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals.FirstOrDefault(x => x != null && x.Item == item);
                if (tracked == null)
                {
                    tracked = new OverflowUtilityVisualState { Item = item };
                    state.OverflowUtilityVisuals.Add(tracked);
                }
                bool hasInstances = tracked.Instances.Any(x => x != null);
                bool retryReady = Time.unscaledTime >= tracked.RetryAfter;
                // A missing instance forces a rebuild only once the retry time has passed; a
                // RetryAfter of 0 allows it at any time.
                bool needsRefresh = tracked.Hash != hash || tracked.Variant != variant || tracked.Quality != quality || (!hasInstances && retryReady);
                if (!needsRefresh) continue;
                DestroyInstances(vis, tracked.Instances);
                tracked.Instances.Clear();
                tracked.Hash = hash;
                tracked.Variant = variant;
                tracked.Quality = quality;
                tracked.RetryAfter = 0f;
                if (hash != 0)
                {
                    List<GameObject> created = AttachArmor(vis, hash, variant, quality, prefab);
                    if (created != null) tracked.Instances.AddRange(created.Where(x => x != null));
                    // The log key holds only the hash, so the same item type failing in several
                    // entries logs once.
                    if (tracked.Instances.Count == 0) { tracked.RetryAfter = Time.unscaledTime + 5f; LogAttachFailureOnce("overflow-real:" + hash, "Inventory-equipped Utility visual attach failed: prefab=" + prefab + ", hash=" + hash + "; retrying after 5 seconds."); }
                    else { tracked.RetryAfter = 0f; AttachFailureLogKeys.Remove("overflow-real:" + hash); }
                    RefreshLodGroup(vis);
                }
            }
        }

        /// <summary>
        /// Removes the game's own utility graphic from this VisEquipment by destroying the objects
        /// in its instance list and setting its current utility hash field to 0. Both fields are
        /// found by reflection once; a missing list is skipped and the hash is written only when
        /// its field is an int. Failures are logged once.
        /// </summary>
        private static void ClearNativeUtilityGraphics(VisEquipment vis)
        {
            if (vis == null) return;
            try
            {
                if (!NativeUtilityFieldsResolved)
                {
                    NativeUtilityItemInstancesField = AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");
                    NativeCurrentUtilityHashField = AccessTools.Field(typeof(VisEquipment), "m_currentUtilityItemHash");
                    NativeUtilityFieldsResolved = true;
                }
                List<GameObject> nativeInstances = NativeUtilityItemInstancesField != null ? NativeUtilityItemInstancesField.GetValue(vis) as List<GameObject> : null;
                if (nativeInstances != null && nativeInstances.Count > 0)
                {
                    DestroyInstances(vis, nativeInstances);
                    nativeInstances.Clear();
                }
                if (NativeCurrentUtilityHashField != null && NativeCurrentUtilityHashField.FieldType == typeof(int)) NativeCurrentUtilityHashField.SetValue(vis, 0);
                RefreshLodGroup(vis);
            }
            catch (Exception ex)
            {
                LogValkyrUtilityOnce("native-utility-hide", "Utility graphics toggle: native visual cleanup failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Chooses how to attach an appearance prefab. An appearanceChannel of 0 or more enables
        /// the belt-strength and hip-weapon routes; the light prefab goes through AttachBackItem
        /// with its light settings applied; armor item types go through AttachArmor. Weapon-like
        /// types are refused here because hip weapons have their own route, and everything else
        /// goes to AttachNonArmorVisual. Item types are matched by substring of the enum name, so a
        /// name such as OneHandedWeapon would match both Weapon and OneHanded.
        /// </summary>
        private static List<GameObject> AttachVisual(VisEquipment vis, int hash, int variant, int quality, string prefabName, int appearanceChannel = -1)
        {
            if (vis == null || hash == 0) return null;
            if (appearanceChannel >= 0 && LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName)) return AttachArmor(vis, hash, variant, quality, prefabName);
            if (appearanceChannel >= 0 && LanmelinAppearanceController.IsHipWeaponPrefab(prefabName)) return AttachHipWeaponVisual(vis, hash, variant, quality, prefabName, appearanceChannel);
            if (string.Equals(prefabName, "LanmelinLight", StringComparison.Ordinal))
            {
                List<GameObject> instances = new List<GameObject>();
                MethodInfo backItemMethod = ResolveAttachBackItemMethod();
                if (backItemMethod != null)
                {
                    GameObject light = backItemMethod.Invoke(vis, new object[] { hash, variant, false, quality }) as GameObject;
                    if (light != null) { LanmelinEquipmentSlotAppearanceLightConfig.Apply(light); instances.Add(light); }
                }
                return instances;
            }
            GameObject prefab = null;
            try { prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null; }
            catch { }
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = itemDrop != null && itemDrop.m_itemData != null ? itemDrop.m_itemData.m_shared : null;
            if (shared == null) { CyviLioPlugin.Log("Other visual skipped: ItemDrop/shared data missing for " + prefabName); return null; }
            string itemType = shared.m_itemType.ToString();
            if (itemType.IndexOf("Helmet", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Legs", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Shoulder", StringComparison.OrdinalIgnoreCase) >= 0) return AttachArmor(vis, hash, variant, quality, prefabName);
            if (itemType.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("OneHanded", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("TwoHanded", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Tool", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                CyviLioPlugin.Log("Other visual skipped: weapon must use its dedicated waist attachment path: " + prefabName);
                return null;
            }
            return AttachNonArmorVisual(vis, hash, variant, quality, prefabName, prefab, shared);
        }

        /// <summary>
        /// Attaches a non-armor item under a new isolated joint. Belt-strength prefabs use the belt
        /// anchor search and others the item's attach joint; if neither finds one, an
        /// attach_utility child of the VisEquipment and then its m_utilityItem field are tried. The
        /// native AttachItem call takes five or six arguments depending on the resolved overload,
        /// the sixth being quality. Returns the joint and the visual, or null, destroying the joint
        /// when no visual was made.
        /// </summary>
        private static List<GameObject> AttachNonArmorVisual(VisEquipment vis, int hash, int variant, int quality, string prefabName, GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            try
            {
                MethodInfo attachItemMethod = ResolveAttachItemMethod();
                if (attachItemMethod == null)
                {
                    if (LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName)) CyviLioPlugin.Log("BeltStrength independent waist attach failed: AttachItem method could not be resolved.");
                    return null;
                }
                Transform attachPoint = LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName) ? FindBeltUtilityAnchor(vis) : FindAttachJoint(vis, prefab);
                if (attachPoint == null)
                {
                    attachPoint = vis != null ? vis.transform.Find("attach_utility") : null;
                    if (attachPoint == null && vis != null)
                    {
                        FieldInfo utilityField = AccessTools.Field(typeof(VisEquipment), "m_utilityItem");
                        attachPoint = utilityField != null ? utilityField.GetValue(vis) as Transform : null;
                    }
                }
                if (attachPoint == null)
                {
                    CyviLioPlugin.Log("Other visual skipped: no safe attach joint for " + prefabName);
                    return null;
                }
                GameObject parent = CreateIsolatedAttachJoint(attachPoint, prefabName);
                if (parent == null)
                {
                    if (LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName)) CyviLioPlugin.Log("BeltStrength independent waist attach failed: isolated attach joint could not be created.");
                    return null;
                }
                ParameterInfo[] parameters = attachItemMethod.GetParameters();
                object[] args = parameters.Length == 6 ? new object[] { hash, variant, parent.transform, false, false, quality } : new object[] { hash, variant, parent.transform, false, false };
                GameObject visual;
                try { visual = attachItemMethod.Invoke(vis, args) as GameObject; }
                catch { UnityEngine.Object.Destroy(parent); throw; }
                Transform derivedParent = parent.transform;
                // With a by-ref parent parameter the call may put a different Transform into
                // args[2], and the visual is then kept under that one.
                if (parameters.Length >= 3 && parameters[2].ParameterType.IsByRef && args[2] is Transform byRefParent && byRefParent != null) derivedParent = byRefParent;
                if (visual == null)
                {
                    UnityEngine.Object.Destroy(parent);
                    if (LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName)) CyviLioPlugin.Log("BeltStrength independent waist attach failed: AttachItem returned null.");
                    return null;
                }
                // SetParent with false keeps the visual's local pose relative to its new parent.
                if (visual.transform.parent != derivedParent) visual.transform.SetParent(derivedParent, false);
                return new List<GameObject> { parent, visual };
            }
            catch (TargetInvocationException tie)
            {
                Exception inner = tie.InnerException ?? tie;
                CyviLioPlugin.Log("Other non-armor visual attach failed: " + prefabName + ": " + inner.GetType().Name + ": " + inner.Message);
                return null;
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Other non-armor visual attach failed: " + prefabName + ": " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a copy so callers cannot add or remove entries in the live config map.
        /// </summary>
        internal static Dictionary<string, HipWeaponVisualConfig> HipWeaponConfigsForPreset()
        {
            return new Dictionary<string, HipWeaponVisualConfig>(HipWeaponConfigs, StringComparer.Ordinal);
        }
        /// <summary>
        /// Serializes every known hip weapon config into one string: entries are joined by ';',
        /// each the escaped prefab name followed by scale, three offsets and three rotations
        /// separated by '|'. A prefab named A with base defaults gives "A|1|0|0|-0.2|0|35|0".
        /// Configs for all built-in prefabs are created first so the preset covers them even if
        /// never shown, and entries are sorted by name so equal settings give equal strings.
        /// </summary>
        internal static string CaptureWaistAppearancePreset()
        {
            foreach (KeyValuePair<string, string[]> builtIn in LanmelinWaistAppearanceConfigPlugin.BuiltInHipWeaponCoordinates())
            {
                GetHipWeaponConfig(builtIn.Key);
            }

            List<string> values = new List<string>();
            foreach (KeyValuePair<string, HipWeaponVisualConfig> pair in HipWeaponConfigs.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                HipWeaponVisualConfig config = pair.Value;
                // An entry with any missing part is skipped instead of being written with blanks,
                // which would break the eight-field format.
                if (config == null || config.Scale == null || config.OffsetX == null || config.OffsetY == null ||
                    config.OffsetZ == null || config.RotationX == null || config.RotationY == null || config.RotationZ == null)
                {
                    continue;
                }

                // Round-trip format with invariant culture lets values parse back exactly, and Uri
                // escaping keeps ';' or '|' in a prefab name from breaking the separators.
                values.Add(
                    Uri.EscapeDataString(pair.Key) + "|" +
                    config.Scale.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    config.OffsetX.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    config.OffsetY.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    config.OffsetZ.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    config.RotationX.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    config.RotationY.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    config.RotationZ.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }

            return string.Join(";", values.ToArray());
        }
        /// <summary>
        /// Parses a string from CaptureWaistAppearancePreset and writes each valid entry into its
        /// prefab's config, creating the config if needed. An entry without exactly eight fields,
        /// with an undecodable or empty name, or with a non-number, NaN or infinite value is
        /// skipped whole. Returns true when at least one entry was applied; then a visual refresh
        /// is requested and both config files are saved.
        /// </summary>
        internal static bool RestoreWaistAppearancePreset(string data)
        {
            if (string.IsNullOrEmpty(data)) return false;

            bool changed = false;
            // Empty segments, such as one after a trailing ';', are ignored.
            string[] prefabValues = data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < prefabValues.Length; i++)
            {
                string[] fields = prefabValues[i].Split('|');
                if (fields.Length != 8) continue;

                string prefabName;
                try { prefabName = Uri.UnescapeDataString(fields[0]); }
                catch { continue; }
                if (string.IsNullOrEmpty(prefabName)) continue;

                float scale, offsetX, offsetY, offsetZ, rotationX, rotationY, rotationZ;
                if (!float.TryParse(fields[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale) ||
                    !float.TryParse(fields[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offsetX) ||
                    !float.TryParse(fields[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offsetY) ||
                    !float.TryParse(fields[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offsetZ) ||
                    !float.TryParse(fields[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rotationX) ||
                    !float.TryParse(fields[6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rotationY) ||
                    !float.TryParse(fields[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rotationZ) ||
                    float.IsNaN(scale) || float.IsInfinity(scale) || float.IsNaN(offsetX) || float.IsInfinity(offsetX) ||
                    float.IsNaN(offsetY) || float.IsInfinity(offsetY) || float.IsNaN(offsetZ) || float.IsInfinity(offsetZ) ||
                    float.IsNaN(rotationX) || float.IsInfinity(rotationX) || float.IsNaN(rotationY) || float.IsInfinity(rotationY) ||
                    float.IsNaN(rotationZ) || float.IsInfinity(rotationZ))
                {
                    continue;
                }

                HipWeaponVisualConfig config = GetHipWeaponConfig(prefabName);
                if (config == null) continue;

                // Clamped to the same ranges the config entries and sliders use; a scale of 3 is
                // stored as 2.
                config.Scale.Value = Mathf.Clamp(scale, 0.1f, 2f);
                config.OffsetX.Value = Mathf.Clamp(offsetX, -5f, 5f);
                config.OffsetY.Value = Mathf.Clamp(offsetY, -5f, 5f);
                config.OffsetZ.Value = Mathf.Clamp(offsetZ, -5f, 5f);
                config.RotationX.Value = Mathf.Clamp(rotationX, -180f, 180f);
                config.RotationY.Value = Mathf.Clamp(rotationY, -180f, 360f);
                config.RotationZ.Value = Mathf.Clamp(rotationZ, -180f, 180f);
                changed = true;
            }

            if (changed)
            {
                // The flag is set directly so a refresh follows even when no stored value actually
                // changed.
                HipConfigRefreshRequested = true;
                if (LanmelinWaistAppearanceConfigPlugin.Instance != null) LanmelinWaistAppearanceConfigPlugin.Instance.Config.Save();
                if (CyviLioPlugin.Instance != null) CyviLioPlugin.Instance.Config.Save();
            }
            return changed;
        }
        /// <summary>
        /// Same create-or-get as GetHipWeaponConfig, exposed for preset code.
        /// </summary>
        internal static HipWeaponVisualConfig GetHipWeaponConfigForPreset(string prefabName)
        {
            return GetHipWeaponConfig(prefabName);
        }
        /// <summary>
        /// Builds a readable label for a prefab. It starts from the item's shared m_name and
        /// localizes it, prefixing '$' when the name is not already a token. Then it tries $item_
        /// with the snake-cased prefab name and with the lower-cased name, so SilverSword gives
        /// $item_silver_sword and $item_silversword. A result starting with '$' or equal to its key
        /// counts as unresolved. With nothing resolved, '$' is stripped from the raw name, or
        /// underscores become spaces when that name is empty.
        /// </summary>
        private static string GetLocalizedWaistItemName(string prefabName)
        {
            string localized = prefabName;
            try
            {
                ItemDrop.ItemData data = LanmelinAppearanceController.GetItemData(prefabName, 0);
                if (data != null && data.m_shared != null && !string.IsNullOrEmpty(data.m_shared.m_name))
                {
                    localized = data.m_shared.m_name;
                }

                if (Localization.instance != null)
                {
                    if (!string.IsNullOrEmpty(localized) && localized.StartsWith("$", StringComparison.Ordinal))
                    {
                        string resolved = Localization.instance.Localize(localized);
                        if (!string.IsNullOrEmpty(resolved) && !resolved.StartsWith("$", StringComparison.Ordinal)) return resolved;
                    }
                    else if (!string.IsNullOrEmpty(localized))
                    {
                        string resolved = Localization.instance.Localize("$" + localized);
                        if (!string.IsNullOrEmpty(resolved) && !resolved.StartsWith("$", StringComparison.Ordinal) && !string.Equals(resolved, "$" + localized, StringComparison.Ordinal)) return resolved;
                    }

                    string snake = System.Text.RegularExpressions.Regex.Replace(prefabName, "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
                    string[] keys = new[] { "$item_" + snake, "$item_" + prefabName.ToLowerInvariant() };
                    for (int i = 0; i < keys.Length; i++)
                    {
                        string resolved = Localization.instance.Localize(keys[i]);
                        if (!string.IsNullOrEmpty(resolved) && !resolved.StartsWith("$", StringComparison.Ordinal) && !string.Equals(resolved, keys[i], StringComparison.Ordinal)) return resolved;
                    }
                }
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(localized)) return localized.Replace('$', ' ').Trim();
            return prefabName.Replace('_', ' ');
        }

        /// <summary>
        /// Returns the cached config for a prefab or creates one. Defaults start at scale 1, offset
        /// Z -0.2 and rotation Y 35, then follow the item's skill: axes use Z -0.5 and Y 210;
        /// clubs, hammers and maces use X 0.1, Z -0.4 and Y 210; crossbows use scale 0.5 and Z -2;
        /// any hammer skill sets scale 0.5. Built-in coordinates for the prefab override these.
        /// Returns null before the plugin instance exists.
        /// </summary>
        private static HipWeaponVisualConfig GetHipWeaponConfig(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || CyviLioPlugin.Instance == null) return null;
            HipWeaponVisualConfig existing;
            if (HipWeaponConfigs.TryGetValue(prefabName, out existing)) return existing;

            float defaultScale = 1f;
            float defaultOffsetX = 0f;
            float defaultOffsetY = 0f;
            float defaultOffsetZ = -0.2f;
            float defaultRotationX = 0f;
            float defaultRotationY = 35f;
            float defaultRotationZ = 0f;

            try
            {
                ItemDrop.ItemData data = LanmelinAppearanceController.GetItemData(prefabName, 0);
                if (data != null && data.m_shared != null)
                {
                    string skill = data.m_shared.m_skillType.ToString();
                    string itemType = data.m_shared.m_itemType.ToString();
                    bool isCrossbow = skill.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0 || itemType.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isAxe = skill.IndexOf("Axe", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isClub = skill.IndexOf("Club", StringComparison.OrdinalIgnoreCase) >= 0 || skill.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0 || skill.IndexOf("Mace", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isAxe)
                    {
                        defaultOffsetX = 0f;
                        defaultOffsetY = 0f;
                        defaultOffsetZ = -0.5f;
                        defaultRotationX = 0f;
                        defaultRotationY = 210f;
                        defaultRotationZ = 0f;
                    }
                    else if (isClub)
                    {
                        defaultOffsetX = 0.1f;
                        defaultOffsetY = 0f;
                        defaultOffsetZ = -0.4f;
                        defaultRotationX = 0f;
                        defaultRotationY = 210f;
                        defaultRotationZ = 0f;
                        if (skill.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0) defaultScale = 0.5f;
                    }
                    else if (isCrossbow)
                    {
                        defaultScale = 0.5f;
                        defaultOffsetX = 0f;
                        defaultOffsetY = 0f;
                        defaultOffsetZ = -2f;
                        defaultRotationX = 0f;
                        defaultRotationY = 35f;
                        defaultRotationZ = 0f;
                    }
                    if (skill.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0) defaultScale = 0.5f;
                }
            }
            catch { }

            // Built-in values need at least seven elements, ordered scale, X, Y, Z offsets, then
            // X, Y, Z rotations; each is parsed with the current default passed along.
            var builtIns = LanmelinWaistAppearanceConfigPlugin.BuiltInWaistWeaponCoordinates;
            string[] builtIn;
            if (builtIns.TryGetValue(prefabName, out builtIn) && builtIn != null && builtIn.Length >= 7)
            {
                defaultScale = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[0], defaultScale);
                defaultOffsetX = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[1], defaultOffsetX);
                defaultOffsetY = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[2], defaultOffsetY);
                defaultOffsetZ = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[3], defaultOffsetZ);
                defaultRotationX = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[4], defaultRotationX);
                defaultRotationY = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[5], defaultRotationY);
                defaultRotationZ = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtIn[6], defaultRotationZ);
            }

            // Spaces in prefab names become underscores in config keys.
            string safePrefabName = prefabName.Replace(' ', '_');
            ConfigFile config = CyviLioPlugin.Instance.Config;
            string localizedItemName = GetLocalizedWaistItemName(prefabName);
            // Each key embeds a fixed marker and the prefab name; changing any key text makes
            // BepInEx treat it as a new setting, starting from its default.
            HipWeaponVisualConfig result = new HipWeaponVisualConfig
            {
                Scale = BindHipWeaponFloat(config, "Scale v231 - " + safePrefabName, defaultScale, 0.1f, 2f, "見た目装備 - 腰武器", localizedItemName + " - サイズ", "腰に表示するこの武器の見た目サイズ倍率。"),
                OffsetX = BindHipWeaponFloat(config, "Position X (cm) v231 - " + safePrefabName, defaultOffsetX, -5f, 5f, "見た目装備 - 腰武器", localizedItemName + " - 位置 X (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。"),
                OffsetY = BindHipWeaponFloat(config, "Position Y (cm) v231 - " + safePrefabName, defaultOffsetY, -5f, 5f, "見た目装備 - 腰武器", localizedItemName + " - 位置 Y (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。"),
                OffsetZ = BindHipWeaponFloat(config, "Position Z (cm) v231 - " + safePrefabName, defaultOffsetZ, -5f, 5f, "見た目装備 - 腰武器", localizedItemName + " - 位置 Z (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。"),
                RotationX = BindHipWeaponFloat(config, "Rotation X (degrees) v231 - " + safePrefabName, defaultRotationX, -180f, 180f, "見た目装備 - 腰武器", localizedItemName + " - 回転 X (度)", "腰に表示する武器のローカル回転X（度）。"),
                RotationY = BindHipWeaponFloat(config, "Rotation Y (degrees) v231 - " + safePrefabName, defaultRotationY, -180f, 360f, "見た目装備 - 腰武器", localizedItemName + " - 回転 Y (度)", "腰に表示する武器のローカル回転Y（度）。"),
                RotationZ = BindHipWeaponFloat(config, "Rotation Z (degrees) v231 - " + safePrefabName, defaultRotationZ, -180f, 180f, "見た目装備 - 腰武器", localizedItemName + " - 回転 Z (度)", "腰に表示する武器のローカル回転Z（度）。")
            };
            RegisterHipConfigLocalization(result.Scale, "見た目装備 - 腰武器", localizedItemName + " - サイズ", "腰に表示するこの武器の見た目サイズ倍率。");
            RegisterHipConfigLocalization(result.OffsetX, "見た目装備 - 腰武器", localizedItemName + " - 位置 X (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。");
            RegisterHipConfigLocalization(result.OffsetY, "見た目装備 - 腰武器", localizedItemName + " - 位置 Y (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。");
            RegisterHipConfigLocalization(result.OffsetZ, "見た目装備 - 腰武器", localizedItemName + " - 位置 Z (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。");
            RegisterHipConfigLocalization(result.RotationX, "見た目装備 - 腰武器", localizedItemName + " - 回転 X (度)", "腰に表示する武器のローカル回転X（度）。");
            RegisterHipConfigLocalization(result.RotationY, "見た目装備 - 腰武器", localizedItemName + " - 回転 Y (度)", "腰に表示する武器のローカル回転Y（度）。");
            RegisterHipConfigLocalization(result.RotationZ, "見た目装備 - 腰武器", localizedItemName + " - 回転 Z (度)", "腰に表示する武器のローカル回転Z（度）。");
            // Any change to any of the seven values only requests a deferred refresh instead of
            // rebuilding inside the event.
            result.Scale.SettingChanged += OnHipWeaponConfigChanged;
            result.OffsetX.SettingChanged += OnHipWeaponConfigChanged;
            result.OffsetY.SettingChanged += OnHipWeaponConfigChanged;
            result.OffsetZ.SettingChanged += OnHipWeaponConfigChanged;
            result.RotationX.SettingChanged += OnHipWeaponConfigChanged;
            result.RotationY.SettingChanged += OnHipWeaponConfigChanged;
            result.RotationZ.SettingChanged += OnHipWeaponConfigChanged;
            // Cached only after all binding succeeded; if binding throws, nothing is cached and
            // the next call tries again.
            HipWeaponConfigs[prefabName] = result;
            return result;
        }

        /// <summary>
        /// Binds one value through a three-step migration. It is bound first, hidden, in the
        /// English section of this plugin's config, then in the localized section of the same file
        /// with the first value as default, and finally in the waist config plugin's file with the
        /// second value as default. Because Bind keeps a value already saved and uses the default
        /// only for new keys, an old setting flows into the new location when that is first
        /// created. The final entry gets a slider drawer and a repaired value.
        /// </summary>
        private static ConfigEntry<float> BindHipWeaponFloat(ConfigFile config, string key, float defaultValue, float min, float max, string category, string displayName, string description)
        {
            ConfigurationManagerAttributes launcherAttributes = new ConfigurationManagerAttributes { Browsable = false, DefaultValue = defaultValue };
            ConfigEntry<float> legacyEntry = config.Bind("Appearance - Hip Weapons", key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), launcherAttributes));
            ConfigEntry<float> migratedLegacyEntry = config.Bind("見た目装備 - 腰武器", key, legacyEntry.Value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), launcherAttributes));

            LanmelinWaistAppearanceConfigPlugin pluginInstance = LanmelinWaistAppearanceConfigPlugin.Instance;
            // Throws while the waist config plugin is uninitialized; GetHipWeaponConfig lets this
            // escape, so that prefab gets no cached config.
            if (pluginInstance == null) throw new InvalidOperationException("Brinolix's waist appearance configuration plugin was not initialized.");
            ConfigurationManagerAttributes localizedAttributes = new ConfigurationManagerAttributes
            {
                Category = category,
                DispName = displayName,
                DefaultValue = defaultValue,
                Description = description
            };
            // The drawer is picked from the fixed suffix of the display name, so these suffixes
            // must match the names built in GetHipWeaponConfig.
            if (displayName != null && displayName.EndsWith(" - サイズ", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponScaleSlider;
            else if (displayName != null && displayName.EndsWith(" - 位置 X (cm)", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponPositionSlider;
            else if (displayName != null && displayName.EndsWith(" - 位置 Y (cm)", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponPositionSlider;
            else if (displayName != null && displayName.EndsWith(" - 位置 Z (cm)", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponPositionSlider;
            else if (displayName != null && displayName.EndsWith(" - 回転 X (度)", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponRotationXSlider;
            else if (displayName != null && displayName.EndsWith(" - 回転 Y (度)", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponRotationYSlider;
            else if (displayName != null && displayName.EndsWith(" - 回転 Z (度)", StringComparison.Ordinal)) localizedAttributes.CustomDrawer = DrawHipWeaponRotationZSlider;
            ConfigEntry<float> entry = pluginInstance.Config.Bind("腰武器設定", key, migratedLegacyEntry.Value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), localizedAttributes));
            // Repairs a saved value: NaN or infinity becomes the default and anything else outside
            // the range is clamped, so a saved 9 for a position becomes 5.
            if (entry.Value < min || entry.Value > max || float.IsNaN(entry.Value) || float.IsInfinity(entry.Value))
            {
                entry.Value = Mathf.Clamp(float.IsNaN(entry.Value) || float.IsInfinity(entry.Value) ? defaultValue : entry.Value, min, max);
            }
            return entry;
        }

        /// <summary>
        /// Scale drawer: range 0.1 to 2, three decimals.
        /// </summary>
        private static void DrawHipWeaponScaleSlider(ConfigEntryBase setting)
        {
            ConfigEntry<float> entry = setting as ConfigEntry<float>;
            if (entry == null) return;
            DrawHipWeaponNumericSlider(entry, 0.1f, 2f, "0.000", 72f, 145f);
        }
        /// <summary>
        /// Position drawer: range -5 to 5 cm, three decimals with an explicit sign.
        /// </summary>
        private static void DrawHipWeaponPositionSlider(ConfigEntryBase setting)
        {
            ConfigEntry<float> entry = setting as ConfigEntry<float>;
            if (entry == null) return;
            DrawHipWeaponNumericSlider(entry, -5f, 5f, "+0.000;-0.000;0.000", 78f, 145f);
        }
        /// <summary>
        /// Rotation drawers share the signed format and differ only in range.
        /// </summary>
        private static void DrawHipWeaponRotationXSlider(ConfigEntryBase setting)
        {
            ConfigEntry<float> entry = setting as ConfigEntry<float>;
            if (entry == null) return;
            DrawHipWeaponNumericSlider(entry, -180f, 180f, "+0.000;-0.000;0.000", 78f, 145f);
        }
        /// <summary>
        /// Rotation Y accepts -180 to 360, matching the range bound for that entry.
        /// </summary>
        private static void DrawHipWeaponRotationYSlider(ConfigEntryBase setting)
        {
            ConfigEntry<float> entry = setting as ConfigEntry<float>;
            if (entry == null) return;
            DrawHipWeaponNumericSlider(entry, -180f, 360f, "+0.000;-0.000;0.000", 78f, 145f);
        }
        private static void DrawHipWeaponRotationZSlider(ConfigEntryBase setting)
        {
            ConfigEntry<float> entry = setting as ConfigEntry<float>;
            if (entry == null) return;
            DrawHipWeaponNumericSlider(entry, -180f, 180f, "+0.000;-0.000;0.000", 78f, 145f);
        }
        /// <summary>
        /// Per-entry text being typed, keyed by section and key, so partial input such as "-" or
        /// "1." survives between frames while its field has focus.
        /// </summary>
        private static readonly Dictionary<string, string> HipNumericEditBuffers = new Dictionary<string, string>();
        /// <summary>
        /// Draws a text field and a slider side by side for one value. While the field is unfocused
        /// its text is rebuilt from the current value every frame; while focused the typed text is
        /// kept and the value updates only when the text parses to a finite number, clamped to the
        /// range. Moving the slider writes its clamped value and reformats the text. Typing 7 into
        /// a position field stores 5, while the field keeps showing 7 until focus leaves.
        /// </summary>
        private static void DrawHipWeaponNumericSlider(ConfigEntry<float> entry, float min, float max, string format, float fieldWidth, float sliderWidth)
        {
            string definitionKey = entry.Definition.Section + "\n" + entry.Definition.Key;
            // The control name is derived from the key's hash code so GUI focus can be matched to
            // this entry on the next frame.
            string controlName = "BrinolixHipNumeric_" + entry.Definition.Key.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
            string buffer;
            bool focused = UnityEngine.GUI.GetNameOfFocusedControl() == controlName;
            if (!HipNumericEditBuffers.TryGetValue(definitionKey, out buffer) || !focused)
            {
                buffer = entry.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                HipNumericEditBuffers[definitionKey] = buffer;
            }

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUI.SetNextControlName(controlName);
            string typed = UnityEngine.GUILayout.TextField(buffer, UnityEngine.GUILayout.Width(fieldWidth));
            if (!string.Equals(typed, buffer, StringComparison.Ordinal))
            {
                buffer = typed;
                HipNumericEditBuffers[definitionKey] = buffer;
                float parsed;
                if (float.TryParse(buffer, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed))
                {
                    entry.Value = Mathf.Clamp(parsed, min, max);
                }
            }

            float sliderValue = UnityEngine.GUILayout.HorizontalSlider(entry.Value, min, max, UnityEngine.GUILayout.Width(sliderWidth));
            // Approximately keeps frames where the slider did not move from writing back tiny
            // float differences.
            if (!Mathf.Approximately(sliderValue, entry.Value))
            {
                entry.Value = Mathf.Clamp(sliderValue, min, max);
                buffer = entry.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                HipNumericEditBuffers[definitionKey] = buffer;
            }
            UnityEngine.GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Registers the entry for the plugin's dynamic localization of config names and
        /// descriptions.
        /// </summary>
        private static void RegisterHipConfigLocalization(ConfigEntry<float> entry, string category, string name, string description)
        {
            if (entry != null) CyviLioPlugin.RegisterDynamicLocalizedConfig(entry, category, name, description);
        }

        /// <summary>
        /// Only sets a flag; the rebuild waits for RefreshHipConfigIfNeeded, so several changes
        /// lead to one rebuild.
        /// </summary>
        private static void OnHipWeaponConfigChanged(object sender, EventArgs e)
        {
            HipConfigRefreshRequested = true;
        }
        /// <summary>
        /// Consumes the hip config flag, clearing it before any work so a failure is not retried
        /// every frame, then refreshes the local player's live visuals and invalidates the
        /// appearance preview. Changed stamps make the affected hip weapon channels rebuild.
        /// </summary>
        internal static void RefreshHipConfigIfNeeded()
        {
            if (!HipConfigRefreshRequested) return;
            HipConfigRefreshRequested = false;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            try
            {
                FieldInfo visField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                VisEquipment vis = visField != null ? visField.GetValue(player) as VisEquipment : null;
                if (vis != null) Refresh(player, vis);
                LanmelinAppearancePreview.Invalidate();
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Hip weapon config refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Hip weapons hang from the native back tool socket, or from the back melee socket when no
        /// tool socket is set.
        /// </summary>
        private static Transform FindHipWeaponAnchor(VisEquipment vis)
        {
            if (vis == null) return null;
            try
            {
                Transform backTool = BackToolField != null ? BackToolField.GetValue(vis) as Transform : null;
                if (backTool != null) return backTool;
                Transform backMelee = BackMeleeField != null ? BackMeleeField.GetValue(vis) as Transform : null;
                if (backMelee != null) return backMelee;
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Hip weapon anchor lookup failed: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Joins all seven values in round-trip format so any change, however small, gives a
        /// different stamp; a missing config gives the empty string. Stamps are only compared with
        /// each other, so the current culture's number format does not matter.
        /// </summary>
        private static string GetHipWeaponConfigStamp(string prefabName)
        {
            HipWeaponVisualConfig c = GetHipWeaponConfig(prefabName);
            if (c == null) return string.Empty;
            return c.Scale.Value.ToString("R") + "|" + c.OffsetX.Value.ToString("R") + "|" + c.OffsetY.Value.ToString("R") + "|" + c.OffsetZ.Value.ToString("R") + "|" + c.RotationX.Value.ToString("R") + "|" + c.RotationY.Value.ToString("R") + "|" + c.RotationZ.Value.ToString("R");
        }

        /// <summary>
        /// Builds two joints under the hip anchor: a rotation joint at the anchor's origin with the
        /// configured Euler angles, and under it a position joint offset by the configured values
        /// divided by 100, centimetres to units. The weapon is attached to the position joint
        /// through native AttachItem, then its local scale is multiplied by the configured scale
        /// clamped to 0.05 to 5. Offsets (0, 0, -5) place it 0.05 units along the rotated Z axis.
        /// The rotation joint and the visual are returned, and destroying the joint removes the
        /// whole branch.
        /// </summary>
        private static List<GameObject> AttachHipWeaponVisual(VisEquipment vis, int hash, int variant, int quality, string prefabName, int appearanceChannel)
        {
            GameObject rotationJoint = null;
            try
            {
                if (vis == null || hash == 0 || !LanmelinAppearanceController.IsHipWeaponPrefab(prefabName)) return null;
                MethodInfo attachItemMethod = ResolveAttachItemMethod();
                if (attachItemMethod == null) { CyviLioPlugin.Log("Hip weapon attach failed: native AttachItem overload not found for " + prefabName); return null; }
                Transform anchor = FindHipWeaponAnchor(vis);
                if (anchor == null) { CyviLioPlugin.Log("Hip weapon attach failed: m_backTool/m_backMelee anchor missing for " + prefabName); return null; }
                HipWeaponVisualConfig hipConfig = GetHipWeaponConfig(prefabName);

                // Rotation is applied on a parent object; a separate position child is the actual
                // AttachItem parent. Scale is applied to the visual afterwards.
                rotationJoint = new GameObject("LanmelinHipWeaponRotation_" + prefabName + "_" + appearanceChannel);
                Transform rotationParent = rotationJoint.transform;
                rotationParent.SetParent(anchor, false);
                rotationParent.localPosition = Vector3.zero;
                // Without a config the base defaults are used: rotation Y 35 here and offset Z
                // -0.2 below.
                rotationParent.localRotation = Quaternion.Euler(hipConfig != null ? hipConfig.RotationX.Value : 0f, hipConfig != null ? hipConfig.RotationY.Value : 35f, hipConfig != null ? hipConfig.RotationZ.Value : 0f);
                rotationParent.localScale = Vector3.one;

                GameObject joint = new GameObject("LanmelinHipWeaponPosition_" + prefabName + "_" + appearanceChannel);
                Transform hipParent = joint.transform;
                hipParent.SetParent(rotationParent, false);
                hipParent.localPosition = new Vector3((hipConfig != null ? hipConfig.OffsetX.Value : 0f) / 100f, (hipConfig != null ? hipConfig.OffsetY.Value : 0f) / 100f, (hipConfig != null ? hipConfig.OffsetZ.Value : -0.2f) / 100f);
                hipParent.localRotation = Quaternion.identity;
                hipParent.localScale = Vector3.one;

                ParameterInfo[] parameters = attachItemMethod.GetParameters();
                object[] args = parameters.Length == 6 ? new object[] { hash, variant, hipParent, false, true, quality } : new object[] { hash, variant, hipParent, false, true };
                GameObject visual = attachItemMethod.Invoke(vis, args) as GameObject;
                Transform derivedParent = hipParent;
                // Only a by-ref replacement that differs from the position joint is used as
                // parent.
                if (parameters.Length >= 3 && parameters[2].ParameterType.IsByRef && args[2] is Transform byRefHipParent && byRefHipParent != null && byRefHipParent != hipParent) derivedParent = byRefHipParent;
                if (visual == null)
                {
                    UnityEngine.Object.Destroy(rotationJoint);
                    CyviLioPlugin.Log("Hip weapon AttachItem returned null: prefab=" + prefabName + ", hash=" + hash);
                    return null;
                }

                if (visual.transform.parent != derivedParent) visual.transform.SetParent(derivedParent, false);
                float hipScale = Mathf.Clamp(hipConfig != null ? hipConfig.Scale.Value : 1f, 0.05f, 5f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, Vector3.one * hipScale);

                CyviLioPlugin.Log("Hip weapon attached using HipWeapons-style joint: prefab=" + prefabName + ", anchor=" + anchor.name + ", channel=" + appearanceChannel + ", joint=" + derivedParent.name);
                return new List<GameObject> { rotationJoint, visual };
            }
            catch (TargetInvocationException tie)
            {
                // Exceptions also destroy any partly built joint, so nothing is left under the
                // anchor.
                if (rotationJoint != null) UnityEngine.Object.Destroy(rotationJoint);
                Exception inner = tie.InnerException ?? tie;
                CyviLioPlugin.Log("Hip weapon AttachItem failed: " + prefabName + ": " + inner.GetType().Name + ": " + inner.Message);
                return null;
            }
            catch (Exception ex)
            {
                if (rotationJoint != null) UnityEngine.Object.Destroy(rotationJoint);
                CyviLioPlugin.Log("Hip weapon AttachItem failed: " + prefabName + ": " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        private static LanmelinAppearanceEntry FindVisibleRegisteredEntry(string prefab)
        {
            for (int i = 0; i < LanmelinAppearanceController.WaistCount; i++)
            {
                LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetWaistEntry(i);
                if (entry == null || entry.Hidden) continue;
                if (string.Equals(entry.Prefab, prefab, StringComparison.Ordinal)) return entry;
            }
            return null;
        }

        private static void ClearBrinolixLight(VisEquipment vis)
        {
            if (vis == null) return;
            State state;
            if (!States.TryGetValue(vis, out state)) return;
            if (state.Instances.Length > 0)
            {
                DestroyInstances(vis, state.Instances[0]);
                state.Instances[0].Clear();
            }
        }

        private static void AttachBrinolixLight(VisEquipment vis, LanmelinAppearanceEntry entry)
        {
            try
            {
                MethodInfo backItemMethod = ResolveAttachBackItemMethod();
                if (backItemMethod == null) return;
                int hash = entry.Prefab.GetStableHashCode();
                GameObject light = backItemMethod.Invoke(vis, new object[] { hash, Mathf.Max(0, entry.Variant), false, 1 }) as GameObject;
                if (light == null) return;
                LanmelinEquipmentSlotAppearanceLightConfig.Apply(light);
                State state = States.GetOrCreateValue(vis);
                state.Instances[0].Add(light);
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Other visual LanmelinLight attach failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls VisEquipment's UpdateLodgroup by reflection after visuals change; any failure is
        /// ignored and visuals stay as they are.
        /// </summary>
        private static void RefreshLodGroup(VisEquipment vis)
        {
            if (vis == null) return;
            try
            {
                MethodInfo updateLodgroup = AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup");
                if (updateLodgroup != null) updateLodgroup.Invoke(vis, null);
            }
            catch { }
        }

        /// <summary>
        /// Destroys every graphic built for this VisEquipment and drops its State, so a later
        /// refresh starts from a fresh State that rebuilds all wanted channels.
        /// </summary>
        internal static void Clear(VisEquipment vis)
        {
            if (vis == null) return;
            State state;
            if (!States.TryGetValue(vis, out state)) return;
            for (int i = 0; i < state.WaistInstances.Length; i++) { DestroyInstances(vis, state.WaistInstances[i]); state.WaistInstances[i].Clear(); }
            for (int i = 0; i < state.Instances.Length; i++)
            {
                DestroyInstances(vis, state.Instances[i]);
                state.Instances[i].Clear();
                if (i < state.EquipmentInstances.Length)
                {
                    DestroyInstances(vis, state.EquipmentInstances[i]);
                    state.EquipmentInstances[i].Clear();
                }
            }
            for (int i = 0; i < state.OverflowUtilityVisuals.Count; i++)
            {
                DestroyInstances(vis, state.OverflowUtilityVisuals[i].Instances);
                state.OverflowUtilityVisuals[i].Instances.Clear();
            }
            state.OverflowUtilityVisuals.Clear();
            States.Remove(vis);
        }

        /// <summary>
        /// Finds an AttachArmor taking three ints, else one taking two ints, and caches it. A
        /// failed search leaves the field null, so it runs again on the next call.
        /// </summary>
        private static MethodInfo ResolveAttachArmorMethod()
        {
            if (AttachArmorMethod != null) return AttachArmorMethod;
            try
            {
                MethodInfo[] methods = typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                MethodInfo fallback = null;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i]; if (m.Name != "AttachArmor") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 3 && ps.All(x => x.ParameterType == typeof(int))) { AttachArmorMethod = m; return AttachArmorMethod; }
                    if (ps.Length == 2 && ps.All(x => x.ParameterType == typeof(int))) fallback = m;
                }
                AttachArmorMethod = fallback;
            }
            catch (Exception ex) { CyviLioPlugin.Log("Other appearance AttachArmor method resolve failed: " + ex.Message); }
            return AttachArmorMethod;
        }
        /// <summary>
        /// Finds AttachBackItem(int, int, bool, int); callers pass hash, variant, false and
        /// quality.
        /// </summary>
        private static MethodInfo ResolveAttachBackItemMethod()
        {
            if (AttachBackItemMethod != null) return AttachBackItemMethod;
            try
            {
                MethodInfo[] methods = typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i]; if (m.Name != "AttachBackItem") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 4 && ps[0].ParameterType == typeof(int) && ps[1].ParameterType == typeof(int) && ps[2].ParameterType == typeof(bool) && ps[3].ParameterType == typeof(int)) { AttachBackItemMethod = m; return AttachBackItemMethod; }
                }
            }
            catch (Exception ex) { CyviLioPlugin.Log("Other appearance AttachBackItem method resolve failed: " + ex.Message); }
            return AttachBackItemMethod;
        }
        /// <summary>
        /// Finds AttachItem returning GameObject with (int, int, Transform, bool, bool) and an
        /// optional trailing int. An overload with a plain Transform parent is preferred and
        /// returned at once; one taking the Transform by reference is kept only as fallback.
        /// Callers check the parameter count and IsByRef to build and read their arguments.
        /// </summary>
        private static MethodInfo ResolveAttachItemMethod()
        {
            if (AttachItemMethod != null) return AttachItemMethod;
            try
            {
                MethodInfo[] methods = typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                MethodInfo fallback = null;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i];
                    if (m.Name != "AttachItem" || m.ReturnType != typeof(GameObject)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 5 && ps.Length != 6) continue;
                    if (ps[0].ParameterType != typeof(int) || ps[1].ParameterType != typeof(int)) continue;
                    Type parentType = ps[2].ParameterType;
                    bool hasRefParent = parentType.IsByRef;
                    if (hasRefParent) parentType = parentType.GetElementType();
                    if (parentType != typeof(Transform)) continue;
                    if (ps[3].ParameterType != typeof(bool) || ps[4].ParameterType != typeof(bool)) continue;
                    if (ps.Length == 6 && ps[5].ParameterType != typeof(int)) continue;
                    if (hasRefParent) { fallback = m; continue; }
                    AttachItemMethod = m; return AttachItemMethod;
                }
                AttachItemMethod = fallback;
            }
            catch (Exception ex) { CyviLioPlugin.Log("Hip appearance AttachItem method resolve failed: " + ex.Message); }
            return AttachItemMethod;
        }
        /// <summary>
        /// Looks for the belt position in three steps: a child named like attach_utility, each
        /// exact name searched across the whole hierarchy including inactive objects; then any
        /// Transform field of VisEquipment whose name mentions utility and attach or joint but not
        /// item; then the generic utility joint search.
        /// </summary>
        private static Transform FindBeltUtilityAnchor(VisEquipment vis)
        {
            if (vis == null) return null;
            try
            {
                Transform[] transforms = vis.transform.GetComponentsInChildren<Transform>(true);
                string[] exact = new[] { "attach_utility", "attachutility", "utility_attach", "utilityattach" };
                for (int e = 0; e < exact.Length; e++) for (int i = 0; i < transforms.Length; i++) if (string.Equals(transforms[i].name, exact[e], StringComparison.OrdinalIgnoreCase)) return transforms[i];
                foreach (FieldInfo field in typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (!typeof(Transform).IsAssignableFrom(field.FieldType)) continue;
                    string name = field.Name.ToLowerInvariant();
                    if (name.Contains("utility") && (name.Contains("attach") || name.Contains("joint")) && !name.Contains("item"))
                    {
                        try { Transform t = field.GetValue(vis) as Transform; if (t != null) return t; }
                        catch { }
                    }
                }
            }
            catch { }
            return FindAttachJoint(vis, null);
        }
        /// <summary>
        /// Finds where an item attaches. The item's attach override, lower-cased, names the target,
        /// with "utility" as default. A Transform field whose name contains the target plus item,
        /// attach or joint wins first; for utility any field mentioning utility is kept as backup.
        /// Then child transforms named after the target are searched, under the m_visual root first
        /// and the VisEquipment second. An override of Helmet searches fields containing "helmet"
        /// and children named attach_helmet, helmet, helmetitem or helmet_item.
        /// </summary>
        private static Transform FindAttachJoint(VisEquipment vis, GameObject prefab)
        {
            if (vis == null) return null;
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.ItemType attachOverride = ItemDrop.ItemData.ItemType.None;
            try { if (itemDrop != null && itemDrop.m_itemData != null) attachOverride = itemDrop.m_itemData.m_shared.m_attachOverride; }
            catch { }
            string attach = attachOverride != ItemDrop.ItemData.ItemType.None ? attachOverride.ToString().ToLowerInvariant() : "utility";
            FieldInfo[] fields = typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Transform byName = null;
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo f = fields[i]; if (!typeof(Transform).IsAssignableFrom(f.FieldType)) continue;
                string name = f.Name.ToLowerInvariant(); Transform value = null;
                try { value = f.GetValue(vis) as Transform; } catch { }
                if (value == null) continue;
                if (name.Contains(attach) && (name.Contains("item") || name.Contains("attach") || name.Contains("joint"))) return value;
                if (byName == null && attach == "utility" && name.Contains("utility")) byName = value;
            }
            if (byName != null) return byName;
            string[] names = attach == "utility" ? new[] { "utility", "utilityitem", "utility_item", "attach_utility", "attachutility" } : new[] { "attach_" + attach, attach, attach + "item", attach + "_item" };
            Transform root = null; try { FieldInfo visualField = AccessTools.Field(typeof(VisEquipment), "m_visual"); object visual = visualField != null ? visualField.GetValue(vis) : null; GameObject go = visual as GameObject; if (go != null) root = go.transform; else { Component c = visual as Component; if (c != null) root = c.transform; } } catch { }
            Transform[] roots = root != null && root != vis.transform ? new Transform[] { root, vis.transform } : new Transform[] { vis.transform };
            for (int r = 0; r < roots.Length; r++)
            {
                Transform searchRoot = roots[r]; if (searchRoot == null) continue;
                Transform[] transforms = searchRoot.GetComponentsInChildren<Transform>(true);
                for (int n = 0; n < names.Length; n++) for (int i = 0; i < transforms.Length; i++) if (string.Equals(transforms[i].name, names[n], StringComparison.OrdinalIgnoreCase)) return transforms[i];
            }
            return null;
        }

        /// <summary>
        /// Attaches a real item's graphic by the best native route available. The light prefab goes
        /// through AttachBackItem. A utility item, or one with an attach override, is attached with
        /// AttachItem under an isolated joint at its attach point. Otherwise, or when that gives
        /// nothing, native AttachArmor is called with two or three arguments and utility-type
        /// results are wrapped in isolated joints. Returns null when every route fails, logging
        /// once per prefab and hash.
        /// </summary>
        private static List<GameObject> AttachArmor(VisEquipment vis, int hash, int variant, int quality, string prefabName)
        {
            try
            {
                if (vis == null || hash == 0) return null;
                GameObject prefab = null; try { prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null; } catch { }
                ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = null; try { shared = itemDrop != null && itemDrop.m_itemData != null ? itemDrop.m_itemData.m_shared : null; } catch { }
                if (string.Equals(prefabName, "LanmelinLight", StringComparison.Ordinal)) { MethodInfo lightMethod = ResolveAttachBackItemMethod(); if (lightMethod != null) { GameObject light = lightMethod.Invoke(vis, new object[] { hash, variant, false, quality }) as GameObject; if (light != null) return new List<GameObject> { light }; } }
                bool utility = false; try { utility = shared != null && (shared.m_itemType == ItemDrop.ItemData.ItemType.Utility || shared.m_attachOverride != ItemDrop.ItemData.ItemType.None); } catch { }
                MethodInfo attachItemMethod = ResolveAttachItemMethod();
                if (utility && attachItemMethod != null)
                {
                    Transform point = FindAttachJoint(vis, prefab);
                    if (point != null)
                    {
                        GameObject parent = CreateIsolatedAttachJoint(point, prefabName);
                        if (parent != null)
                        {
                            // When AttachItem returns null, the joint is destroyed and the armor
                            // route is tried next.
                            GameObject visual = attachItemMethod.GetParameters().Length == 6 ? attachItemMethod.Invoke(vis, new object[] { hash, variant, parent.transform, false, false, quality }) as GameObject : attachItemMethod.Invoke(vis, new object[] { hash, variant, parent.transform, false, false }) as GameObject;
                            if (visual != null) return new List<GameObject> { parent, visual };
                            UnityEngine.Object.Destroy(parent);
                        }
                    }
                    else LogAttachFailureOnce("joint:" + prefabName + ":" + hash, string.Format("Other visual AttachItem joint not found: prefab={0}, hash={1}; searched the native m_visual hierarchy.", prefabName, hash));
                }
                MethodInfo attachArmorMethod = ResolveAttachArmorMethod();
                if (attachArmorMethod != null)
                {
                    ParameterInfo[] parameters = attachArmorMethod.GetParameters();
                    object result = parameters.Length == 3 ? attachArmorMethod.Invoke(vis, new object[] { hash, variant, quality }) : (parameters.Length == 2 ? attachArmorMethod.Invoke(vis, new object[] { hash, variant }) : null);
                    List<GameObject> created = result as List<GameObject>;
                    if (created != null && created.Any(x => x != null))
                    {
                        List<GameObject> valid = created.Where(x => x != null).ToList();
                        // Native Utility instances are wrapped in an isolated parent joint.
                        if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) return WrapNativeUtilityInstances(valid, prefabName);
                        return valid;
                    }
                }
                LogAttachFailureOnce("native-attach:" + prefabName + ":" + hash, string.Format("Other visual attach produced no native instance: prefab={0}, hash={1}, variant={2}, quality={3}.", prefabName, hash, variant, quality));
                return null;
            }
            catch (TargetInvocationException tie) { Exception inner = tie.InnerException ?? tie; LogAttachFailureOnce("attach-ex:" + prefabName + ":" + hash, "Other appearance visual attach failed: " + inner.GetType().Name + ": " + inner.Message); return null; }
            catch (Exception ex) { LogAttachFailureOnce("attach-ex:" + prefabName + ":" + hash, "Other appearance visual attach failed: " + ex.GetType().Name + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Puts each object made by AttachArmor under its own new joint at the object's current
        /// parent, keeping its local pose, so it can be moved or destroyed apart from the native
        /// socket. Objects without a parent, or whose joint could not be made, are returned
        /// unwrapped. The result lists each joint before its object.
        /// </summary>
        private static List<GameObject> WrapNativeUtilityInstances(List<GameObject> nativeInstances, string prefabName)
        {
            List<GameObject> result = new List<GameObject>();
            if (nativeInstances == null) return result;
            for (int index = 0; index < nativeInstances.Count; index++)
            {
                GameObject nativeInstance = nativeInstances[index];
                if (nativeInstance == null) continue;
                Transform nativeParent = nativeInstance.transform.parent;
                if (nativeParent == null)
                {
                    result.Add(nativeInstance);
                    continue;
                }
                // The index in the joint name keeps joints of one prefab distinct.
                GameObject owner = CreateIsolatedAttachJoint(nativeParent, prefabName + "_" + index);
                if (owner == null)
                {
                    result.Add(nativeInstance);
                    continue;
                }
                nativeInstance.transform.SetParent(owner.transform, false);
                result.Add(owner);
                result.Add(nativeInstance);
            }
            return result;
        }

        /// <summary>
        /// Creates an empty GameObject with the LanmelinOtherVisualJoint_ prefix under the native
        /// joint, with zero local position, identity rotation and unit scale, so attached objects
        /// inherit exactly the joint's pose. Other methods recognize these joints by that prefix:
        /// Valkyr reparenting treats a joint's parent as the utility socket, and the Handle root
        /// search skips joints.
        /// </summary>
        private static GameObject CreateIsolatedAttachJoint(Transform nativeJoint, string prefabName)
        {
            if (nativeJoint == null) return null;
            try
            {
                GameObject owner = new GameObject("LanmelinOtherVisualJoint_" + (prefabName ?? "Item"));
                Transform t = owner.transform;
                t.SetParent(nativeJoint, false);
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                return owner;
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Other visual isolated joint creation failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        private static HashSet<int> CaptureTransformInstanceIds(Transform root)
        {
            HashSet<int> ids = new HashSet<int>();
            if (root == null) return ids;
            try
            {
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++) if (transforms[i] != null) ids.Add(transforms[i].gameObject.GetInstanceID());
            }
            catch { }
            return ids;
        }

        private static void TrackValkyrDerivedVisuals(GameObject source, Transform visualRoot, HashSet<int> before)
        {
            if (source == null || visualRoot == null || before == null) return;
            try
            {
                Transform[] transforms = visualRoot.GetComponentsInChildren<Transform>(true);
                HashSet<int> created = new HashSet<int>();
                for (int i = 0; i < transforms.Length; i++)
                {
                    Transform t = transforms[i];
                    if (t == null) continue;
                    int id = t.gameObject.GetInstanceID();
                    if (before.Contains(id) || t.IsChildOf(source.transform) || t == source.transform) continue;
                    created.Add(id);
                }
                if (created.Count == 0) return;

                List<GameObject> roots = new List<GameObject>();
                for (int i = 0; i < transforms.Length; i++)
                {
                    Transform t = transforms[i];
                    if (t == null || !created.Contains(t.gameObject.GetInstanceID())) continue;
                    Transform ancestor = t.parent;
                    bool hasCreatedAncestor = false;
                    while (ancestor != null && ancestor != visualRoot)
                    {
                        if (created.Contains(ancestor.gameObject.GetInstanceID())) { hasCreatedAncestor = true; break; }
                        ancestor = ancestor.parent;
                    }
                    if (!hasCreatedAncestor) roots.Add(t.gameObject);
                }
                if (roots.Count == 0) return;

                int sourceId = source.GetInstanceID();
                List<GameObject> existing;
                if (!ValkyrDerivedVisuals.TryGetValue(sourceId, out existing))
                {
                    existing = new List<GameObject>();
                    ValkyrDerivedVisuals[sourceId] = existing;
                }
                for (int i = 0; i < roots.Count; i++) if (roots[i] != null && !existing.Contains(roots[i])) existing.Add(roots[i]);
            }
            catch { }
        }

        private static void TrackValkyrHandleListOutputs(GameObject source, List<GameObject> handleRoots)
        {
            if (source == null || handleRoots == null) return;
            try
            {
                int sourceId = source.GetInstanceID();
                List<GameObject> derived;
                if (!ValkyrDerivedVisuals.TryGetValue(sourceId, out derived)) { derived = new List<GameObject>(); ValkyrDerivedVisuals[sourceId] = derived; }
                for (int i = 0; i < handleRoots.Count; i++)
                {
                    GameObject obj = handleRoots[i];
                    if (obj == null || obj == source || derived.Contains(obj)) continue;
                    derived.Add(obj);
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys a list of visuals and any objects recorded as derived from them, removing each
        /// from the VisEquipment's LOD group first so the group keeps no dead entries. Derived
        /// objects are found by the source's instance ID and their record is then removed. The
        /// caller clears the list itself, and Unity carries out Destroy at the end of the frame.
        /// </summary>
        private static void DestroyInstances(VisEquipment vis, List<GameObject> instances)
        {
            if (instances == null) return;
            LODGroup lodGroup = null;
            try
            {
                if (LodGroupField == null) LodGroupField = AccessTools.Field(typeof(VisEquipment), "m_lodGroup");
                if (LodGroupField != null) lodGroup = LodGroupField.GetValue(vis) as LODGroup;
            }
            catch { }
            foreach (GameObject go in instances)
            {
                int sourceId = 0;
                // Casting to object skips Unity's null check, so the instance ID of an already
                // destroyed object can still be read and its derived objects cleaned up.
                try { if ((object)go != null) sourceId = go.GetInstanceID(); }
                catch { }
                List<GameObject> derived;
                if (sourceId != 0 && ValkyrDerivedVisuals.TryGetValue(sourceId, out derived))
                {
                    for (int i = 0; i < derived.Count; i++)
                    {
                        GameObject derivedObject = derived[i];
                        if (derivedObject == null || derivedObject == go) continue;
                        try { if (lodGroup != null) { if (RemoveFromLodGroupMethod == null) RemoveFromLodGroupMethod = AccessTools.Method(typeof(Utils), "RemoveFromLodgroup", new Type[] { typeof(LODGroup), typeof(GameObject) }); RemoveFromLodGroupMethod?.Invoke(null, new object[] { lodGroup, derivedObject }); } }
                        catch { }
                        try { UnityEngine.Object.Destroy(derivedObject); }
                        catch { }
                    }
                    ValkyrDerivedVisuals.Remove(sourceId);
                }
                // Unity's null check skips objects that are already destroyed.
                if (go == null) continue;
                try { if (lodGroup != null) { if (RemoveFromLodGroupMethod == null) RemoveFromLodGroupMethod = AccessTools.Method(typeof(Utils), "RemoveFromLodgroup", new Type[] { typeof(LODGroup), typeof(GameObject) }); RemoveFromLodGroupMethod?.Invoke(null, new object[] { lodGroup, go }); } }
                catch { }
                try { UnityEngine.Object.Destroy(go); } catch { }
            }
        }

        /// <summary>
        /// Tracking for one overflow item: the item object it follows, the key it was last built
        /// with and the objects built. Hash starts at the sentinel so a new entry always builds
        /// once.
        /// </summary>
        private sealed class OverflowUtilityVisualState
        {
            internal ItemDrop.ItemData Item;
            internal int Hash = int.MinValue;
            internal int Variant;
            internal int Quality;
            /// <summary>
            /// Unscaled time before which a failed attach is not retried; 0 allows a retry at once.
            /// </summary>
            internal float RetryAfter;
            internal readonly List<GameObject> Instances = new List<GameObject>();
        }

        /// <summary>
        /// Bookkeeping for one VisEquipment. Appearance arrays have seven channels (six slots plus
        /// the trinket channel), real-utility arrays six and waist arrays eight; for each channel
        /// the hash, variant, quality and stamp describe what its list currently holds. An
        /// int.MinValue hash means nothing was built yet and forces a first rebuild, while 0 means
        /// nothing is wanted.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// True while a VRM avatar is shown and the utility graphics have already been torn
            /// down once.
            /// </summary>
            internal bool VrmVisualMode;
            internal readonly List<GameObject>[] Instances = { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
            internal readonly int[] Hash = { int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue };
            internal readonly int[] Variant = new int[7];
            internal readonly int[] Quality = new int[7];
            internal readonly List<GameObject>[] EquipmentInstances = { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
            internal readonly int[] EquipmentHash = { int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue };
            internal readonly int[] EquipmentVariant = new int[6];
            internal readonly int[] EquipmentQuality = new int[6];
            internal readonly float[] EquipmentRetryAfter = new float[6];
            internal readonly float[] AppearanceRetryAfter = new float[7];
            internal readonly List<OverflowUtilityVisualState> OverflowUtilityVisuals = new List<OverflowUtilityVisualState>();
            /// <summary>
            /// Hip config stamp each appearance channel was built with; null until first built.
            /// </summary>
            internal readonly string[] HipConfigStamp = new string[7];
            internal readonly List<GameObject>[] WaistInstances = Enumerable.Range(0, 8).Select(_ => new List<GameObject>()).ToArray();
            internal readonly int[] WaistHash = Enumerable.Repeat(int.MinValue, 8).ToArray();
            internal readonly int[] WaistVariant = new int[8];
            internal readonly int[] WaistQuality = new int[8];
            internal readonly string[] WaistConfigStamp = new string[8];
        }


        /// <summary>
        /// One prefab's seven bound settings: scale factor, offsets in centimetres and rotations in
        /// degrees.
        /// </summary>
        internal sealed class HipWeaponVisualConfig
        {
            internal ConfigEntry<float> Scale;
            internal ConfigEntry<float> OffsetX;
            internal ConfigEntry<float> OffsetY;
            internal ConfigEntry<float> OffsetZ;
            internal ConfigEntry<float> RotationX;
            internal ConfigEntry<float> RotationY;
            internal ConfigEntry<float> RotationZ;
        }
    }
}
