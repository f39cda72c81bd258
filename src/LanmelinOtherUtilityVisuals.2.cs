/*
 * Keeps extra equipment visuals on a player's VisEquipment: appearance picks for seven utility and
 * trinket channels, real items in six extra utility slots, inventory-equipped utilities outside
 * those slots, and up to eight waist channels. Refresh, RefreshPreview, the deferred live-refresh
 * pair, the hip config poller and the Valkyr Apply postfix all lead into RefreshAll. RefreshAll
 * compares the desired hash, variant, quality and config stamp with a per-VisEquipment State and
 * re-attaches only on change or loss. With a displayed VRM model the channels are cleared and
 * waist items follow its hip bone. With a Valkyr root, visuals move onto its rig and go through
 * its refit Handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    internal static class LanmelinOtherUtilityVisuals
    {
        /// <summary>
        /// Per-VisEquipment channel bookkeeping. The weak table lets an entry disappear with its
        /// VisEquipment, and Clear removes it explicitly. GetOrCreateValue in RefreshAll creates a
        /// fresh State whose int.MinValue hashes force every channel to be evaluated on first use.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, State> States = new ConditionalWeakTable<VisEquipment, State>();
        /// <summary>
        /// Keys of attach failures already logged. A key is removed again when the same channel and
        /// hash attach successfully, so a later failure is logged once more instead of staying
        /// silent.
        /// </summary>
        private static readonly HashSet<string> AttachFailureLogKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of Valkyr diagnostics already logged. Nothing removes them, so each message is
        /// written at most once per process.
        /// </summary>
        private static readonly HashSet<string> ValkyrUtilityDiagnostics = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a source root's instance id to the ValkyrApplyGeneration at which that root was
        /// last passed to Handle. Together with ValkyrHandledVisualTarget, it stops RefreshAll from
        /// handing the same root to the same Valkyr visual again until the next Apply postfix bumps
        /// the generation.
        /// </summary>
        private static readonly Dictionary<int, int> ValkyrHandledVisualGeneration = new Dictionary<int, int>();
        /// <summary>
        /// Maps a source root's instance id to the instance id of the Valkyr visual transform it
        /// was last handed to.
        /// </summary>
        private static readonly Dictionary<int, int> ValkyrHandledVisualTarget = new Dictionary<int, int>();
        /// <summary>
        /// Maps a source instance id to the objects that appeared under the Valkyr visual, or came
        /// back in Handle's list, while that source was handled. DestroyInstances destroys them
        /// together with their source.
        /// </summary>
        private static readonly Dictionary<int, List<GameObject>> ValkyrDerivedVisuals = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// A value of -999 puts the first check far outside the 0.2 second reuse window, so the
        /// first call always performs a real lookup.
        /// </summary>
        private static float CachedVrmCheckTime = -999f;
        /// <summary>
        /// Uses the same sentinel for the Valkyr root cache; the exception paths in
        /// GetDisplayedValkyrRoot reset it to -999 to force a fresh lookup.
        /// </summary>
        private static float CachedValkyrCheckTime = -999f;

        /// <summary>
        /// These hold reflected VisEquipment attach methods, resolved on first use and reused. A
        /// failed resolution leaves null, so the search is repeated on the next call.
        /// </summary>
        private static MethodInfo AttachArmorMethod;
        private static MethodInfo AttachBackItemMethod;
        private static MethodInfo AttachItemMethod;
        /// <summary>
        /// Holds Utils.RemoveFromLodgroup, resolved lazily inside DestroyInstances the first time
        /// an LOD group is present.
        /// </summary>
        private static MethodInfo RemoveFromLodGroupMethod;
        private static MethodInfo SetGamepadSelectionMethod;
        /// <summary>
        /// Holds the VisEquipment.m_lodGroup field, read in DestroyInstances so removed objects are
        /// detached from the LOD group before destruction.
        /// </summary>
        private static FieldInfo LodGroupField;
        /// <summary>
        /// Each Valkyr Apply postfix increments this counter. It is compared with
        /// ValkyrHandledVisualGeneration to decide whether a root must be handed to Handle again.
        /// </summary>
        private static int ValkyrApplyGeneration;
        /// <summary>
        /// Set once the Harmony postfix is patched, so later install attempts return true
        /// immediately without patching twice.
        /// </summary>
        private static bool ValkyrApplyPostfixInstalled;
        /// <summary>
        /// The Apply postfix captures the armor component and visual transform here.
        /// GetDisplayedValkyrRoot prefers them while they stay active, and RefreshAll passes them
        /// to the Handle replacement step.
        /// </summary>
        private static Component CachedValkyrArmorComponent;
        private static Transform CachedValkyrVisualTransform;
        /// <summary>
        /// Reflection handles for the Valkyr armor type and its asset store, filled by
        /// EnsureValkyrReflection. Each member is looked up only while it is still null.
        /// </summary>
        private static Type CachedValkyrArmorType;
        private static Type CachedValkyrArmorAssetsType;
        private static MethodInfo CachedValkyrHandleMethod;
        private static MethodInfo CachedValkyrItemNameMethod;
        private static MethodInfo CachedValkyrRefitNameMethod;
        private static MethodInfo CachedValkyrGetMeshMethod;
        private static MethodInfo CachedValkyrMeshKeyMethod;
        private static FieldInfo CachedValkyrTargetField;
        private static FieldInfo CachedValkyrBodyField;
        private static FieldInfo CachedValkyrPortedItemsField;
        /// <summary>
        /// Holds a deferred live refresh request: the player to refresh and whether channel hashes
        /// must be invalidated first. ProcessPendingLiveRefresh reads and clears both.
        /// </summary>
        private static Player PendingLiveRefreshPlayer;
        private static bool PendingForceUtilityVisualRefresh;
        /// <summary>
        /// Reflection on the VRM controller type, resolved by name and cached. The properties and
        /// GetGameObject come from the runtime type of the first controller instance seen.
        /// </summary>
        private static Type CachedVrmControllerType;
        private static MethodInfo CachedVrmFindInstance;
        private static PropertyInfo CachedVrmIsDisplayed;
        private static PropertyInfo CachedVrmIsCorpse;
        private static MethodInfo CachedVrmGetGameObject;
        /// <summary>
        /// Result of the last VRM lookup for CachedVrmPlayer, reused for 0.2 seconds of unscaled
        /// time. CachedVrmHipAnchor is cleared on every fresh lookup and refilled by
        /// FindVrmHipAnchor.
        /// </summary>
        private static Player CachedVrmPlayer;
        private static GameObject CachedVrmObject;
        private static bool CachedVrmDisplayed;
        private static Transform CachedVrmHipAnchor;
        /// <summary>
        /// Records the last Valkyr lookup: the player it was made for and the model root it found,
        /// which may be null.
        /// </summary>
        private static Player CachedValkyrPlayer;
        private static Transform CachedValkyrRoot;
        /// <summary>
        /// Hip config changes and preset restores set this flag. RefreshHipConfigIfNeeded clears it
        /// and runs a single live refresh.
        /// </summary>
        private static bool HipConfigRefreshRequested;

        /// <summary>
        /// Live refresh entry for the local player only; VisEquipment of other players is never
        /// touched here. Passing live=true lets RefreshAll consult the VRM and Valkyr displays.
        /// </summary>
        internal static void Refresh(Player player, VisEquipment vis)
        {
            if (player == null || vis == null || player != Player.m_localPlayer)
            {
                return;
            }
            RefreshAll(vis, true, player);
        }

        /// <summary>
        /// Refreshes a preview VisEquipment. live=false skips VRM and Valkyr detection, while the
        /// local player, which may be null, still supplies the equipped slot items.
        /// </summary>
        internal static void RefreshPreview(VisEquipment vis)
        {
            if (vis == null)
            {
                return;
            }
            RefreshAll(vis, false, Player.m_localPlayer);
        }

        /// <summary>
        /// Records a refresh to run later instead of rebuilding now. Repeated requests collapse
        /// into one. The force flag is ORed, so a forced request survives when a plain request
        /// arrives before processing.
        /// </summary>
        internal static void RequestLiveRefresh(Player player, bool forceUtilityVisualRefresh)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            PendingLiveRefreshPlayer = player;
            PendingForceUtilityVisualRefresh |= forceUtilityVisualRefresh;
        }

        /// <summary>
        /// Runs a request stored by RequestLiveRefresh, but only when the pending player is this
        /// same local player. Both pending fields are cleared before the rebuild starts.
        /// </summary>
        internal static void ProcessPendingLiveRefresh(Player player)
        {
            if (player == null || player != Player.m_localPlayer || PendingLiveRefreshPlayer != player)
            {
                return;
            }
            bool forceVisual = PendingForceUtilityVisualRefresh;
            PendingLiveRefreshPlayer = null;
            PendingForceUtilityVisualRefresh = false;

            if (forceVisual)
            {
                // Any failure while invalidating is swallowed, and the ordinary refresh below
                // still runs.
                try
                {
                    FieldInfo field = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                    VisEquipment vis = field != null ? field.GetValue(player) as VisEquipment : null;
                    State state;
                    if (vis != null && States.TryGetValue(vis, out state))
                    {
                        // Writing int.MinValue into channels 0–5 makes RefreshAll's comparison see
                        // a change. Both the real-equipment and the appearance visuals of those
                        // channels are then destroyed and re-attached, even when the desired hash
                        // is 0. Channel 6, overflow entries and waist channels keep their state.
                        int count = Math.Min(6, Math.Min(state.EquipmentHash.Length, state.Hash.Length));
                        for (int i = 0; i < count; i++)
                        {
                            state.EquipmentHash[i] = int.MinValue;
                            state.Hash[i] = int.MinValue;
                        }
                    }
                }
                catch { }
            }

            RefreshLiveNow(player);
        }

        /// <summary>
        /// Rebuilds immediately, reading Humanoid.m_visEquipment by reflection. A missing field or
        /// VisEquipment does nothing, and exceptions are swallowed.
        /// </summary>
        internal static void RefreshLiveNow(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                VisEquipment vis = field != null ? field.GetValue(player) as VisEquipment : null;
                if (vis != null)
                {
                    Refresh(player, vis);
                }
            }
            catch { }
        }

        /// <summary>
        /// True while a VRM model is displayed for the player. It uses the same 0.2 second cache as
        /// RefreshAll.
        /// </summary>
        internal static bool IsDisplayedVrmPlayer(Player player)
        {
            return GetDisplayedVrmObject(player) != null;
        }

        /// <summary>
        /// Returns the displayed VRM GameObject or null. The result for a player is reused for 0.2
        /// seconds of unscaled time. A different player or an expired window resets the cache and
        /// queries the controller found through its static FindInstance(Player).
        /// </summary>
        private static GameObject GetDisplayedVrmObject(Player player)
        {
            if (player == null)
            {
                return null;
            }
            // Inside the window only a positive result with a still-alive object is returned.
            // Unity's null check treats a destroyed object as null.
            if (player == CachedVrmPlayer && Time.unscaledTime - CachedVrmCheckTime < 0.2f)
            {
                return CachedVrmDisplayed && CachedVrmObject != null ? CachedVrmObject : null;
            }

            // The cache is overwritten before the lookup, so each early return below is also
            // remembered as "not displayed" for the next 0.2 seconds.
            CachedVrmPlayer = player;
            CachedVrmCheckTime = Time.unscaledTime;
            CachedVrmObject = null;
            CachedVrmDisplayed = false;
            CachedVrmHipAnchor = null;
            try
            {
                if (CachedVrmControllerType == null)
                {
                    CachedVrmControllerType = AccessTools.TypeByName("EnhancedValheimVRM.VrmController");
                }
                if (CachedVrmControllerType == null)
                {
                    return null;
                }

                if (CachedVrmFindInstance == null)
                {
                    CachedVrmFindInstance = CachedVrmControllerType.GetMethod("FindInstance", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Player) }, null);
                }
                if (CachedVrmFindInstance == null)
                {
                    return null;
                }

                object controller = CachedVrmFindInstance.Invoke(null, new object[] { player });
                if (controller == null)
                {
                    return null;
                }
                Type controllerType = controller.GetType();
                if (CachedVrmIsDisplayed == null)
                {
                    CachedVrmIsDisplayed = controllerType.GetProperty("IsDisplayed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                // IsDisplayed must exist and return a boolean true. A missing property or any
                // other value counts as not displayed.
                if (CachedVrmIsDisplayed == null || !(CachedVrmIsDisplayed.GetValue(controller, null) is bool) || !(bool)CachedVrmIsDisplayed.GetValue(controller, null))
                {
                    return null;
                }

                if (CachedVrmIsCorpse == null)
                {
                    CachedVrmIsCorpse = controllerType.GetProperty("IsCorpse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                // IsCorpse is optional; only an explicit true hides the model.
                if (CachedVrmIsCorpse != null && CachedVrmIsCorpse.GetValue(controller, null) is bool && (bool)CachedVrmIsCorpse.GetValue(controller, null))
                {
                    return null;
                }

                if (CachedVrmGetGameObject == null)
                {
                    CachedVrmGetGameObject = controllerType.GetMethod("GetGameObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                // The model counts as displayed only when GetGameObject yields a live GameObject.
                CachedVrmObject = CachedVrmGetGameObject != null ? CachedVrmGetGameObject.Invoke(controller, null) as GameObject : null;
                CachedVrmDisplayed = CachedVrmObject != null;
                return CachedVrmDisplayed ? CachedVrmObject : null;
            }
            catch
            {
                // Any reflection failure, including an exception thrown by the controller, is
                // treated as no VRM.
                CachedVrmObject = null;
                CachedVrmDisplayed = false;
                return null;
            }
        }

        /// <summary>
        /// Finds the transform that waist visuals should follow on a VRM model. Names are tried in
        /// list order across the whole hierarchy, inactive children included, so an earlier name
        /// wins even if a later name sits higher in the tree. Only a named match is cached. The
        /// root fallback is returned uncached, so that case searches again each time.
        /// </summary>
        private static Transform FindVrmHipAnchor(GameObject vrmObject)
        {
            if (vrmObject == null)
            {
                return null;
            }
            // The cached anchor is valid only for the object it was found on, and each fresh VRM
            // lookup clears it.
            if (CachedVrmObject == vrmObject && CachedVrmHipAnchor != null)
            {
                return CachedVrmHipAnchor;
            }

            // VRM models often use a different skeleton/root scale. Prefer a
            // real pelvis/hip bone so the item transform inherits the displayed
            // body pose and size instead of depending only on the root object.
            string[] preferred = new string[]
            {
                "J_Bip_C_Hips", "Hips", "hips", "Pelvis", "pelvis", "Bip001 Pelvis"
            };
            Transform[] transforms = vrmObject.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < preferred.Length; i++)
            {
                for (int j = 0; j < transforms.Length; j++)
                {
                    if (transforms[j] != null && string.Equals(transforms[j].name, preferred[i], StringComparison.OrdinalIgnoreCase))
                    {
                        CachedVrmHipAnchor = transforms[j];
                        return transforms[j];
                    }
                }
            }
            return vrmObject.transform;
        }

        /// <summary>
        /// Moves the waist visuals of every waist channel under the VRM hip anchor. SetParent with
        /// worldPositionStays=true keeps the current world pose, so each item stays where it was
        /// drawn and then follows the bone's motion.
        /// </summary>
        private static void ReparentWaistVisualsToVrm(VisEquipment vis, State state, GameObject vrmObject)
        {
            if (vis == null || state == null || vrmObject == null)
            {
                return;
            }
            Transform vrmAnchor = FindVrmHipAnchor(vrmObject);
            if (vrmAnchor == null)
            {
                return;
            }

            for (int i = 0; i < state.WaistInstances.Length; i++)
            {
                List<GameObject> roots = state.WaistInstances[i];
                for (int j = 0; j < roots.Count; j++)
                {
                    GameObject item = roots[j];
                    if (item == null)
                    {
                        continue;
                    }
                    // Only reparent root objects; nested ones follow their parent.
                    bool isRoot = true;
                    for (int k = 0; k < roots.Count; k++)
                    {
                        if (k != j && roots[k] != null && item.transform.IsChildOf(roots[k].transform))
                        {
                            isRoot = false;
                            break;
                        }
                    }
                    // Items already under the anchor are skipped, so repeated calls leave them
                    // alone.
                    if (isRoot && !item.transform.IsChildOf(vrmAnchor))
                    {
                        item.transform.SetParent(vrmAnchor, true);
                    }
                }
            }
        }

        /// <summary>
        /// Tells GetDisplayedValkyrRoot whether the cached armor component still allows using the
        /// cached visual. No component, a destroyed one, or a component that is not a Behaviour
        /// counts as usable. A Behaviour must be active and enabled. Any exception reports
        /// unusable.
        /// </summary>
        private static bool IsCachedValkyrBehaviourUsable()
        {
            try
            {
                Component cachedArmor = CachedValkyrArmorComponent;
                // The bool cast is Unity's alive check, so a destroyed component is treated like a
                // missing one.
                if (cachedArmor == null || !(bool)cachedArmor)
                {
                    return true; // model-only cache without the optional component
                }
                Behaviour behaviour = cachedArmor as Behaviour;
                if (behaviour == null || !(bool)behaviour)
                {
                    return true;
                }
                return behaviour.isActiveAndEnabled;
            }
            catch (MissingReferenceException) { return false; }
            catch (NullReferenceException) { return false; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Finds the root of a displayed Valkyr model in three tiers. First comes the visual
        /// captured by the Apply postfix while it is active and usable. Next comes the last result,
        /// if it is under 0.2 seconds old. Last comes a fresh query of the appearance preview. Any
        /// exception resets the Valkyr caches and the timestamp, so the next call looks again.
        /// </summary>
        private static Transform GetDisplayedValkyrRoot(Player player)
        {
            try
            {
                if (player == null || !(bool)player)
                {
                    return null;
                }
                // A live postfix-fed visual is returned and its timestamp refreshed, so this tier
                // keeps winning as long as the visual stays active.
                if (player == CachedValkyrPlayer && CachedValkyrVisualTransform != null && (bool)CachedValkyrVisualTransform &&
                    CachedValkyrVisualTransform.gameObject != null && CachedValkyrVisualTransform.gameObject.activeInHierarchy &&
                    IsCachedValkyrBehaviourUsable())
                {
                    CachedValkyrRoot = CachedValkyrVisualTransform;
                    CachedValkyrCheckTime = Time.unscaledTime;
                    return CachedValkyrRoot;
                }
                // Inside the window the cached root is returned only while it is alive and active
                // in the hierarchy. A null result is also reused until the window ends.
                if (player == CachedValkyrPlayer && Time.unscaledTime - CachedValkyrCheckTime < 0.2f)
                {
                    if (!IsCachedValkyrBehaviourUsable())
                    {
                        return null;
                    }
                    Transform cachedRoot = CachedValkyrRoot;
                    return cachedRoot != null && (bool)cachedRoot && cachedRoot.gameObject != null && cachedRoot.gameObject.activeInHierarchy ? cachedRoot : null;
                }
                // A different player invalidates the postfix-fed caches, because they belong to
                // the previous player.
                if (player != CachedValkyrPlayer)
                {
                    CachedValkyrArmorComponent = null;
                    CachedValkyrVisualTransform = null;
                    CachedValkyrRoot = null;
                }
                CachedValkyrPlayer = player;
                CachedValkyrCheckTime = Time.unscaledTime;
                CachedValkyrRoot = null;
                // When no postfix has captured an armor component for this player, only a model
                // root is known. RefreshAll can then reparent visuals, but its Handle step returns
                // early on the null component.
                try { CachedValkyrRoot = LanmelinAppearancePreview.TryGetValkyrPreviewModelRoot(player); }
                catch { CachedValkyrRoot = null; }
                if (CachedValkyrRoot == null || !(bool)CachedValkyrRoot || CachedValkyrRoot.gameObject == null || !(bool)CachedValkyrRoot.gameObject)
                {
                    CachedValkyrRoot = null;
                }
                return CachedValkyrRoot;
            }
            catch (MissingReferenceException)
            {
                CachedValkyrRoot = null;
                CachedValkyrArmorComponent = null;
                CachedValkyrVisualTransform = null;
                CachedValkyrCheckTime = -999f;
                return null;
            }
            catch (NullReferenceException)
            {
                CachedValkyrRoot = null;
                CachedValkyrArmorComponent = null;
                CachedValkyrVisualTransform = null;
                CachedValkyrCheckTime = -999f;
                return null;
            }
            catch (Exception)
            {
                CachedValkyrRoot = null;
                CachedValkyrArmorComponent = null;
                CachedValkyrVisualTransform = null;
                CachedValkyrCheckTime = -999f;
                return null;
            }
        }

        /// <summary>
        /// Unity coroutine that retries the Harmony patch once per frame, since yield return null
        /// resumes on the next frame. It tries for up to 600 frames and stops at the first success.
        /// If the target never appears, it writes one log line and visuals keep their normal attach
        /// path.
        /// </summary>
        internal static System.Collections.IEnumerator InstallValkyrApplyPostfixWhenAvailable(Harmony harmony)
        {
            for (int attempt = 0; attempt < 600; attempt++)
            {
                if (TryInstallValkyrApplyPostfix(harmony))
                {
                    yield break;
                }
                yield return null;
            }
            CyviLioPlugin.Log("Valkyr utility integration: LokiValkyr.ValkyrArmor.Apply was not found; custom visuals remain on the existing path.");
        }

        /// <summary>
        /// Finds a loaded type with plain reflection instead of AccessTools. First every assembly
        /// is asked for fullName. Then only assemblies whose name contains the fixed marker string
        /// are scanned for a type named simpleName. The predicate filters both passes, and the
        /// partial type list from a ReflectionTypeLoadException is still searched.
        /// </summary>
        private static Type FindLoadedTypeWithoutHarmonyWarning(string fullName, string simpleName, Func<Type, bool> predicate = null)
        {
            Assembly[] assemblies;
            try { assemblies = AppDomain.CurrentDomain.GetAssemblies(); }
            catch { return null; }

            if (!string.IsNullOrEmpty(fullName))
            {
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly assembly = assemblies[i];
                    if (assembly == null) continue;
                    Type type = null;
                    // GetType with throwOnError=false returns null when the type is absent; any
                    // other error is swallowed for that assembly.
                    try { type = assembly.GetType(fullName, false); }
                    catch { }
                    if (type != null && (predicate == null || predicate(type))) return type;
                }
            }

            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                if (assembly == null) continue;
                string name = string.Empty;
                try { name = assembly.GetName().Name ?? string.Empty; } catch { }
                if (name.IndexOf("LokiValkyr", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException loadError)
                {
                    // Types that failed to load appear as null entries and are skipped below.
                    types = loadError.Types;
                }
                catch
                {
                    continue;
                }
                if (types == null)
                {
                    continue;
                }
                for (int j = 0; j < types.Length; j++)
                {
                    Type type = types[j];
                    if (type == null) continue;
                    // A null or empty simpleName turns off the name filter, so the first type
                    // passing the predicate is returned.
                    if (!string.IsNullOrEmpty(simpleName) && !string.Equals(type.Name, simpleName, StringComparison.Ordinal)) continue;
                    if (predicate != null && !predicate(type)) continue;
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a type only if it has an instance Apply(VisEquipment, X, bool) whose second
        /// parameter type is named LokiValkyrVisual. That parameter is matched by its type name
        /// only.
        /// </summary>
        private static bool IsValkyrApplyOwnerType(Type type)
        {
            if (type == null)
            {
                return false;
            }
            try
            {
                return type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Any(m =>
                    {
                        if (!string.Equals(m.Name, "Apply", StringComparison.Ordinal) || m.IsStatic)
                        {
                            return false;
                        }
                        ParameterInfo[] p = m.GetParameters();
                        return p.Length == 3 && p[0].ParameterType == typeof(VisEquipment) && string.Equals(p[1].ParameterType.Name, "LokiValkyrVisual", StringComparison.Ordinal) && p[2].ParameterType == typeof(bool);
                    });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Patches the Valkyr armor Apply method with ValkyrArmorApplyPostfix. It returns false
        /// while the type or method cannot be found, so the coroutine can retry. It returns true
        /// once patched or when already patched. A patch exception is logged once and also returns
        /// false, so the coroutine keeps retrying until its frame limit.
        /// </summary>
        private static bool TryInstallValkyrApplyPostfix(Harmony harmony)
        {
            if (ValkyrApplyPostfixInstalled)
            {
                return true;
            }
            if (harmony == null)
            {
                return false;
            }

            try
            {
                Type owner = FindLoadedTypeWithoutHarmonyWarning("LokiValkyr.ValkyrArmor", "ValkyrArmor", IsValkyrApplyOwnerType);
                if (owner == null)
                {
                    return false;
                }
                // Applies the same signature test as IsValkyrApplyOwnerType, this time to pick the
                // exact MethodInfo to patch.
                MethodInfo target = owner.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => string.Equals(m.Name, "Apply", StringComparison.Ordinal) && !m.IsStatic && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(VisEquipment) && string.Equals(m.GetParameters()[1].ParameterType.Name, "LokiValkyrVisual", StringComparison.Ordinal) && m.GetParameters()[2].ParameterType == typeof(bool));
                // AccessTools finds private methods, so the postfix itself can stay private.
                MethodInfo postfix = AccessTools.Method(typeof(LanmelinOtherUtilityVisuals), "ValkyrArmorApplyPostfix");
                if (target == null || postfix == null)
                {
                    return false;
                }

                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                ValkyrApplyPostfixInstalled = true;
                CyviLioPlugin.Log("Valkyr utility integration: installed postfix on " + owner.FullName + ".Apply.");
                return true;
            }
            catch (Exception error)
            {
                LogValkyrUtilityOnce("postfix-install-failed", "Valkyr utility integration: postfix installation failed: " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs after every Valkyr Apply call. Harmony supplies the patched instance and the
        /// original arguments; the first argument is the VisEquipment and the second the Valkyr
        /// visual component. For the local player only, it caches the armor component and visual,
        /// bumps the generation, and rebuilds immediately. Errors are logged once and never reach
        /// the patched method.
        /// </summary>
        private static void ValkyrArmorApplyPostfix(object __instance, object[] __args)
        {
            try
            {
                if (__args == null || __args.Length < 2)
                {
                    return;
                }
                VisEquipment vis = __args[0] as VisEquipment;
                object visualComponent = __args[1];
                if (vis == null || visualComponent == null)
                {
                    return;
                }

                // The Player may sit on the same object as the VisEquipment or on one of its
                // parents.
                Player player = vis.GetComponent<Player>();
                if (player == null)
                {
                    player = vis.GetComponentInParent<Player>();
                }
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                Transform visual = GetValkyrVisualTransform(visualComponent);
                Component armor = __instance as Component;
                if (visual == null || armor == null)
                {
                    return;
                }

                CachedValkyrPlayer = player;
                CachedValkyrArmorComponent = armor;
                CachedValkyrVisualTransform = visual;
                CachedValkyrRoot = visual;
                CachedValkyrCheckTime = Time.unscaledTime;
                // A new generation makes ApplyValkyrHandleToInstances treat every tracked root as
                // unhandled for this Apply.
                ValkyrApplyGeneration++;

                RefreshAll(vis, true, player);
            }
            catch (Exception error)
            {
                LogValkyrUtilityOnce("apply-postfix", "Valkyr utility integration: Apply postfix failed: " + error.GetType().Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Reads a Visual member from the Valkyr visual component, first through the property and
        /// then through its getter method by name. It accepts a GameObject, any Component, or a
        /// Transform and returns the matching transform. Any failure returns null.
        /// </summary>
        private static Transform GetValkyrVisualTransform(object visualComponent)
        {
            if (visualComponent == null)
            {
                return null;
            }
            try
            {
                Type type = visualComponent.GetType();
                PropertyInfo property = type.GetProperty("Visual", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object value = property != null ? property.GetValue(visualComponent, null) : null;
                GameObject go = value as GameObject;
                if (go != null)
                {
                    return go.transform;
                }
                Component component = value as Component;
                if (component != null)
                {
                    return component.transform;
                }
                Transform transform = value as Transform;
                if (transform != null)
                {
                    return transform;
                }

                MethodInfo getter = type.GetMethod("get_Visual", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                value = getter != null ? getter.Invoke(visualComponent, null) : null;
                go = value as GameObject;
                if (go != null)
                {
                    return go.transform;
                }
                component = value as Component;
                if (component != null)
                {
                    return component.transform;
                }
                transform = value as Transform;
                if (transform != null)
                {
                    return transform;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Logs a message once per key for the lifetime of the process; failures while logging are
        /// ignored.
        /// </summary>
        private static void LogValkyrUtilityOnce(string key, string message)
        {
            try
            {
                if (ValkyrUtilityDiagnostics.Add(key))
                {
                    CyviLioPlugin.Log(message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs once per key until the key is removed after a successful attach of the same channel
        /// and hash.
        /// </summary>
        private static void LogAttachFailureOnce(string key, string message)
        {
            try
            {
                if (AttachFailureLogKeys.Add(key))
                {
                    CyviLioPlugin.Log(message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks the bone on a rig hierarchy that matches a VisEquipment socket. A bone named like
        /// the source socket wins. Otherwise a per-socket list of rig bone names is tried in order.
        /// Unknown socket names and no match return null, which leaves the visual where it is.
        /// </summary>
        private static Transform FindRigBoneForSocket(Transform rigRoot, string socketFieldName, Transform sourceSocket)
        {
            if (rigRoot == null)
            {
                return null;
            }
            Transform[] transforms = rigRoot.GetComponentsInChildren<Transform>(true);
            // The source socket's own name is searched first, case-insensitively, across all
            // descendants including inactive ones.
            if (sourceSocket != null)
            {
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] != null && string.Equals(transforms[i].name, sourceSocket.name, StringComparison.OrdinalIgnoreCase))
                    {
                        return transforms[i];
                    }
                }
            }
            string[] candidates = null;
            // All back sockets share the chest list. m_utility, used for mod joints, tries hip
            // names first and then spine and chest.
            switch (socketFieldName)
            {
                case "m_leftHand":
                    candidates = new string[] { "LeftHand", "Hand_L", "hand_l", "J_Bip_L_Hand", "Bip01 L Hand", "mixamorig:LeftHand" };
                    break;
                case "m_rightHand":
                    candidates = new string[] { "RightHand", "Hand_R", "hand_r", "J_Bip_R_Hand", "Bip01 R Hand", "mixamorig:RightHand" };
                    break;
                case "m_helmet":
                    candidates = new string[] { "Head", "head", "J_Bip_C_Head", "Bip01 Head", "mixamorig:Head" };
                    break;
                case "m_backShield":
                    candidates = new string[] { "Spine2", "Chest", "J_Bip_C_Chest", "Bip01 Spine2", "mixamorig:Spine2" };
                    break;
                case "m_backTool":
                case "m_backMelee":
                case "m_backAtgeir":
                case "m_backTwohandedMelee":
                case "m_backBow":
                    candidates = new string[] { "Spine2", "Chest", "J_Bip_C_Chest", "Bip01 Spine2", "mixamorig:Spine2" };
                    break;
                case "m_utility":
                    candidates = new string[] { "Hips", "Hip", "Pelvis", "J_Bip_C_Hips", "Bip01 Pelvis", "Spine", "J_Bip_C_Spine", "Chest" };
                    break;
            }
            if (candidates != null)
            {
                for (int i = 0; i < candidates.Length; i++)
                {
                    for (int j = 0; j < transforms.Length; j++)
                    {
                        if (transforms[j] != null && string.Equals(transforms[j].name, candidates[i], StringComparison.OrdinalIgnoreCase))
                        {
                            return transforms[j];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves each root visual in a list from its game socket to the matching bone of the Valkyr
        /// rig, keeping its pose relative to the socket. It skips nested objects, objects already
        /// under the Valkyr root, visuals whose socket cannot be identified, and cases with no
        /// distinct bone.
        /// </summary>
        private static void ReparentListedVisualsToValkyr(VisEquipment vis, List<GameObject> instances, Transform valkyrRoot)
        {
            if (vis == null || instances == null || valkyrRoot == null || instances.Count == 0)
            {
                return;
            }
            string[] vanillaSocketFields = new string[]
            {
                "m_leftHand",
                "m_rightHand",
                "m_helmet",
                "m_backShield",
                "m_backMelee",
                "m_backTwohandedMelee",
                "m_backBow",
                "m_backTool",
                "m_backAtgeir"
            };
            for (int i = 0; i < instances.Count; i++)
            {
                GameObject instance = instances[i];
                if (instance == null)
                {
                    continue;
                }
                bool isRoot = true;
                for (int j = 0; j < instances.Count; j++)
                {
                    if (i != j && instances[j] != null && instance.transform.IsChildOf(instances[j].transform))
                    {
                        isRoot = false;
                        break;
                    }
                }
                if (!isRoot || instance.transform.IsChildOf(valkyrRoot))
                {
                    continue;
                }

                string socketFieldName = null;
                Transform sourceSocket = null;
                // A mod-owned joint names its socket directly through its parent and is treated as
                // the utility socket. The field scan below then does not run.
                if (instance.name.StartsWith("LanmelinOtherVisualJoint_", StringComparison.Ordinal) && instance.transform.parent != null)
                {
                    sourceSocket = instance.transform.parent;
                    socketFieldName = "m_utility";
                }
                // Otherwise the first VisEquipment socket field that is, or contains, the instance
                // decides the socket, so the order of the field array sets priority.
                for (int fieldIndex = 0; fieldIndex < vanillaSocketFields.Length && sourceSocket == null; fieldIndex++)
                {
                    FieldInfo socketField = AccessTools.Field(typeof(VisEquipment), vanillaSocketFields[fieldIndex]);
                    Transform candidate = socketField != null ? socketField.GetValue(vis) as Transform : null;
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (instance.transform == candidate || instance.transform.IsChildOf(candidate))
                    {
                        socketFieldName = vanillaSocketFields[fieldIndex];
                        sourceSocket = candidate;
                    }
                }
                if (sourceSocket == null)
                {
                    continue;
                }

                Transform rigParent = FindRigBoneForSocket(valkyrRoot, socketFieldName, sourceSocket);
                // Skipping a bone that equals the socket or lies inside the instance avoids a
                // pointless move and a parent loop.
                if (rigParent == null || rigParent == sourceSocket || rigParent.IsChildOf(instance.transform))
                {
                    continue;
                }

                // The pose relative to the source socket is captured before reparenting and
                // reapplied as local values under the rig bone, so the offset from the socket
                // carries over to the bone. Scale is the lossy-scale ratio: a socket lossy scale
                // of 2 and an instance lossy scale of 1 give a local scale of 0.5. An axis whose
                // socket scale is near zero keeps its current local scale.
                Vector3 localPos = sourceSocket.InverseTransformPoint(instance.transform.position);
                Quaternion localRot = Quaternion.Inverse(sourceSocket.rotation) * instance.transform.rotation;
                Vector3 sourceScale = sourceSocket.lossyScale;
                Vector3 instanceScale = instance.transform.lossyScale;
                Vector3 localScale = new Vector3(
                    Mathf.Abs(sourceScale.x) > 0.0001f ? instanceScale.x / sourceScale.x : instance.transform.localScale.x,
                    Mathf.Abs(sourceScale.y) > 0.0001f ? instanceScale.y / sourceScale.y : instance.transform.localScale.y,
                    Mathf.Abs(sourceScale.z) > 0.0001f ? instanceScale.z / sourceScale.z : instance.transform.localScale.z);
                // worldPositionStays=false is used because the local values are set explicitly
                // right after.
                instance.transform.SetParent(rigParent, false);
                instance.transform.localPosition = localPos;
                instance.transform.localRotation = localRot;
                instance.transform.localScale = localScale;
            }
        }

        /// <summary>
        /// Applies rig reparenting to the appearance, real-equipment and overflow visuals; waist
        /// visuals are not included.
        /// </summary>
        private static void ReparentUtilityVisualsToValkyr(VisEquipment vis, State state, Transform valkyrRoot)
        {
            if (vis == null || state == null || valkyrRoot == null)
            {
                return;
            }
            for (int i = 0; i < state.Instances.Length; i++)
            {
                ReparentListedVisualsToValkyr(vis, state.Instances[i], valkyrRoot);
            }
            for (int i = 0; i < state.EquipmentInstances.Length; i++)
            {
                ReparentListedVisualsToValkyr(vis, state.EquipmentInstances[i], valkyrRoot);
            }
            for (int i = 0; i < state.OverflowUtilityVisuals.Count; i++)
            {
                ReparentListedVisualsToValkyr(vis, state.OverflowUtilityVisuals[i].Instances, valkyrRoot);
            }
        }

        /// <summary>
        /// Fills the Valkyr reflection cache from the armor component's runtime type and the asset
        /// type found by name. Members are resolved only while null, so the first resolved type's
        /// members stay in use. Returns true only when every member needed by Handle and by the
        /// refit preflight is present; PortedItems is optional.
        /// </summary>
        private static bool EnsureValkyrReflection(Component armorComponent)
        {
            if (armorComponent == null)
            {
                return false;
            }
            try
            {
                CachedValkyrArmorType = armorComponent.GetType();
                if (CachedValkyrArmorAssetsType == null)
                {
                    CachedValkyrArmorAssetsType = FindLoadedTypeWithoutHarmonyWarning("LokiValkyr.ArmorAssets", "ArmorAssets");
                }
                if (CachedValkyrHandleMethod == null)
                {
                    // Handle's last parameter is a ref bool, so the lookup uses MakeByRefType.
                    CachedValkyrHandleMethod = CachedValkyrArmorType.GetMethod(
                        "Handle",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null,
                        new Type[] { typeof(List<GameObject>), typeof(string), typeof(Transform), typeof(bool).MakeByRefType() },
                        null);
                }
                if (CachedValkyrItemNameMethod == null)
                {
                    CachedValkyrItemNameMethod = CachedValkyrArmorType.GetMethod(
                        "ItemName",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                        null,
                        new Type[] { typeof(int) },
                        null);
                }
                if (CachedValkyrRefitNameMethod == null)
                {
                    CachedValkyrRefitNameMethod = CachedValkyrArmorType.GetMethod(
                        "RefitName",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                        null,
                        new Type[] { typeof(string) },
                        null);
                }
                if (CachedValkyrTargetField == null)
                {
                    CachedValkyrTargetField = AccessTools.Field(CachedValkyrArmorType, "target");
                }
                if (CachedValkyrBodyField == null)
                {
                    CachedValkyrBodyField = AccessTools.Field(CachedValkyrArmorType, "body");
                }
                if (CachedValkyrArmorAssetsType != null)
                {
                    if (CachedValkyrGetMeshMethod == null)
                    {
                        CachedValkyrGetMeshMethod = CachedValkyrArmorAssetsType.GetMethod(
                            "Get",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null,
                            new Type[] { typeof(string), typeof(string) },
                            null);
                    }
                    if (CachedValkyrMeshKeyMethod == null)
                    {
                        CachedValkyrMeshKeyMethod = CachedValkyrArmorAssetsType.GetMethod(
                            "MeshKey",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null,
                            new Type[] { typeof(Mesh) },
                            null);
                    }
                    if (CachedValkyrPortedItemsField == null)
                    {
                        CachedValkyrPortedItemsField = AccessTools.Field(CachedValkyrArmorAssetsType, "PortedItems");
                    }
                }
                return CachedValkyrHandleMethod != null &&
                    CachedValkyrItemNameMethod != null &&
                    CachedValkyrRefitNameMethod != null &&
                    CachedValkyrTargetField != null &&
                    CachedValkyrBodyField != null &&
                    CachedValkyrGetMeshMethod != null &&
                    CachedValkyrMeshKeyMethod != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the visual roots to pass to Handle. Mod-owned joints are excluded both as
        /// candidates and as parents, so in a list [joint, visual] the visual counts as a root.
        /// Null entries are skipped.
        /// </summary>
        private static List<GameObject> GetValkyrHandleRoots(List<GameObject> instances)
        {
            List<GameObject> roots = new List<GameObject>();
            if (instances == null)
            {
                return roots;
            }
            for (int i = 0; i < instances.Count; i++)
            {
                GameObject candidate = instances[i];
                if (candidate == null || candidate.name.StartsWith("LanmelinOtherVisualJoint_", StringComparison.Ordinal))
                {
                    continue;
                }
                bool isRoot = true;
                for (int j = 0; j < instances.Count; j++)
                {
                    if (i != j && instances[j] != null && !instances[j].name.StartsWith("LanmelinOtherVisualJoint_", StringComparison.Ordinal) && candidate.transform.IsChildOf(instances[j].transform))
                    {
                        isRoot = false;
                        break;
                    }
                }
                if (isRoot)
                {
                    roots.Add(candidate);
                }
            }
            return roots;
        }

        /// <summary>
        /// Reads the optional static PortedItems collection. A missing field, a collection that is
        /// not strings, or any error counts as not ported.
        /// </summary>
        private static bool IsValkyrPortedItem(string itemName)
        {
            try
            {
                IEnumerable<string> names = CachedValkyrPortedItemsField != null ? CachedValkyrPortedItemsField.GetValue(null) as IEnumerable<string> : null;
                return names != null && names.Contains(itemName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the Valkyr asset store whether a refit mesh exists for any renderer under the
        /// roots, before Handle is called. Keys are built per renderer:
        /// "skin|refit|rendererName|meshKey" for skinned renderers and
        /// "rigid|refit|rendererIndex|meshKey" for mesh renderers. The first key that yields a Mesh
        /// for the armor's target returns true. Errors are logged once per item.
        /// </summary>
        private static bool HasValkyrRefit(Component armorComponent, string itemName, List<GameObject> roots)
        {
            if (armorComponent == null || string.IsNullOrEmpty(itemName) || roots == null || roots.Count == 0)
            {
                return false;
            }
            try
            {
                string refitName = CachedValkyrRefitNameMethod.Invoke(null, new object[] { itemName }) as string;
                if (string.IsNullOrEmpty(refitName))
                {
                    return false;
                }
                string target = CachedValkyrTargetField.GetValue(armorComponent) as string;
                if (string.IsNullOrEmpty(target))
                {
                    return false;
                }
                // Skinned keys are built only when the armor body is a SkinnedMeshRenderer;
                // otherwise skinned renderers produce no key at all.
                bool skinned = CachedValkyrBodyField.GetValue(armorComponent) is SkinnedMeshRenderer;
                for (int root = 0; root < roots.Count; root++)
                {
                    GameObject rootObject = roots[root];
                    if (rootObject == null)
                    {
                        continue;
                    }
                    Renderer[] renderers = rootObject.GetComponentsInChildren<Renderer>(true);
                    for (int index = 0; index < renderers.Length; index++)
                    {
                        Renderer renderer = renderers[index];
                        // Particle renderers are skipped by type name but still occupy their place
                        // in the array.
                        if (renderer == null || string.Equals(renderer.GetType().Name, "ParticleSystemRenderer", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        Mesh mesh = null;
                        string assetKey = null;
                        SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                        if (skinnedRenderer != null && skinned && skinnedRenderer.sharedMesh != null)
                        {
                            mesh = skinnedRenderer.sharedMesh;
                            string meshKey = CachedValkyrMeshKeyMethod.Invoke(null, new object[] { mesh }) as string;
                            assetKey = "skin|" + refitName + "|" + renderer.name + "|" + meshKey;
                        }
                        else if (renderer is MeshRenderer)
                        {
                            MeshFilter filter = renderer.GetComponent<MeshFilter>();
                            if (filter != null && filter.sharedMesh != null)
                            {
                                mesh = filter.sharedMesh;
                                string meshKey = CachedValkyrMeshKeyMethod.Invoke(null, new object[] { mesh }) as string;
                                // The index is the renderer's position in this root's full
                                // renderer array, particles included, so the order from
                                // GetComponentsInChildren decides the key.
                                assetKey = "rigid|" + refitName + "|" + index.ToString() + "|" + meshKey;
                            }
                        }
                        if (!string.IsNullOrEmpty(assetKey) && CachedValkyrGetMeshMethod.Invoke(null, new object[] { target, assetKey }) as Mesh != null)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                LogValkyrUtilityOnce("preflight:" + itemName, "Valkyr utility refit lookup failed for " + itemName + ": " + error.GetType().Name + ": " + error.Message);
            }
            return false;
        }

        /// <summary>
        /// Hands each visual root in one channel to Valkyr's Handle so it can swap in refit meshes.
        /// The item name comes from ItemName(hash), or else from the ObjectDB prefab name. Each
        /// root is handled at most once per Apply generation and Valkyr visual. Ported items and
        /// items without a refit asset are only marked. Objects created during Handle are recorded
        /// as derived from the root, so DestroyInstances removes them with it.
        /// </summary>
        private static void ApplyValkyrHandleToInstances(Component armorComponent, Transform visualTransform, List<GameObject> instances, int hash)
        {
            if (armorComponent == null || visualTransform == null || instances == null || hash == 0)
            {
                return;
            }
            List<GameObject> roots = GetValkyrHandleRoots(instances);
            // Roots are computed before reflection, so an empty channel returns without touching
            // the Valkyr types.
            if (roots.Count == 0 || !EnsureValkyrReflection(armorComponent))
            {
                return;
            }

            string itemName = null;
            // An ItemName failure leaves the name empty, which falls through to the ObjectDB
            // lookup.
            try { itemName = CachedValkyrItemNameMethod.Invoke(null, new object[] { hash }) as string; }
            catch { }
            if (string.IsNullOrEmpty(itemName))
            {
                try
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                    if (prefab != null) itemName = prefab.name;
                }
                catch { }
            }
            if (string.IsNullOrEmpty(itemName))
            {
                return;
            }

            // The visual id is stored with the generation, so a root handed to one visual is
            // handed again when a different visual appears within the same generation.
            int visualId = visualTransform.GetInstanceID();
            for (int i = 0; i < roots.Count; i++)
            {
                GameObject source = roots[i];
                if (source == null)
                {
                    continue;
                }
                int sourceId = source.GetInstanceID();
                // Example: after Apply generation 3, a root with id 1234 handed to visual 55 is
                // skipped on every later refresh. The next Apply raises the generation to 4, and
                // the root is handed again.
                if (ValkyrHandledVisualGeneration.TryGetValue(sourceId, out int generation) &&
                    generation == ValkyrApplyGeneration &&
                    ValkyrHandledVisualTarget.TryGetValue(sourceId, out int target) &&
                    target == visualId)
                {
                    // This visual instance was already handed to the current Valkyr refit.
                    continue;
                }
                // The root is marked before the ported and refit checks, so an item without a
                // refit is not checked or logged again until the next Apply or a new visual.
                ValkyrHandledVisualGeneration[sourceId] = ValkyrApplyGeneration;
                ValkyrHandledVisualTarget[sourceId] = visualId;

                if (IsValkyrPortedItem(itemName))
                {
                    continue;
                }
                List<GameObject> singleRoot = new List<GameObject> { source };
                if (!HasValkyrRefit(armorComponent, itemName, singleRoot))
                {
                    LogValkyrUtilityOnce("no-refit:" + itemName, "Valkyr utility integration: no matching Valkyr refit asset for " + itemName + "; leaving that item's existing mesh visible.");
                    continue;
                }
                try
                {
                    // Takes a snapshot of every object under the Valkyr visual before Handle, used
                    // afterwards to tell which objects Handle added.
                    HashSet<int> before = CaptureTransformInstanceIds(visualTransform);
                    // The trailing false fills Handle's ref bool parameter.
                    object[] args = new object[] { singleRoot, itemName, visualTransform, false };
                    object result = null;
                    try
                    {
                        result = CachedValkyrHandleMethod.Invoke(armorComponent, args);
                    }
                    finally
                    {
                        // Tracking runs in finally, so objects Handle created before failing still
                        // belong to the source and are destroyed with it.
                        TrackValkyrDerivedVisuals(source, visualTransform, before);
                        // Handle may change the list it receives; entries other than the source
                        // are recorded as derived objects.
                        TrackValkyrHandleListOutputs(source, singleRoot);
                    }
                    if (!(result is bool) || !(bool)result)
                    {
                        LogValkyrUtilityOnce("handle-false:" + itemName, "Valkyr utility integration: Handle found no applicable refit at runtime for " + itemName + ".");
                    }
                }
                catch (TargetInvocationException error)
                {
                    Exception inner = error.InnerException ?? error;
                    LogValkyrUtilityOnce("handle-fail:" + itemName, "Valkyr utility integration: Handle failed for " + itemName + ": " + inner.GetType().Name + ": " + inner.Message);
                }
                catch (Exception error)
                {
                    LogValkyrUtilityOnce("handle-fail:" + itemName, "Valkyr utility integration: Handle failed for " + itemName + ": " + error.GetType().Name + ": " + error.Message);
                }
            }

            // Forget tracked source roots that are no longer owned or are stale after
            // repeated appearance replacement.
            if (ValkyrHandledVisualGeneration.Count > 512)
            {
                // Only ids in this call's list count as live, so entries from other channels are
                // pruned as well and get handed to Handle again on their next visit.
                HashSet<int> live = new HashSet<int>();
                for (int i = 0; i < instances.Count; i++)
                {
                    if (instances[i] != null) live.Add(instances[i].GetInstanceID());
                }
                int[] keys = ValkyrHandledVisualGeneration.Keys.ToArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    if (!live.Contains(keys[i]))
                    {
                        ValkyrHandledVisualGeneration.Remove(keys[i]);
                        ValkyrHandledVisualTarget.Remove(keys[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the Handle step over every real-equipment list, appearance channels 0–5 and every
        /// overflow list. ApplyValkyrHandleToInstances returns at once for a hash of 0, a null
        /// armor component or a null visual.
        /// </summary>
        private static void ApplyValkyrUtilityReplacementToState(State state, Component armorComponent, Transform visualTransform)
        {
            if (state == null || armorComponent == null || visualTransform == null)
            {
                return;
            }
            for (int i = 0; i < state.EquipmentInstances.Length; i++)
            {
                int hash = i < state.EquipmentHash.Length ? state.EquipmentHash[i] : 0;
                ApplyValkyrHandleToInstances(armorComponent, visualTransform, state.EquipmentInstances[i], hash);
            }
            // Channel 6 is left out of the Handle step, even though its visuals are reparented
            // onto the rig.
            for (int i = 0; i < state.Instances.Length && i < 6; i++)
            {
                int hash = i < state.Hash.Length ? state.Hash[i] : 0;
                ApplyValkyrHandleToInstances(armorComponent, visualTransform, state.Instances[i], hash);
            }
            for (int i = 0; i < state.OverflowUtilityVisuals.Count; i++)
            {
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals[i];
                if (tracked != null)
                {
                    ApplyValkyrHandleToInstances(armorComponent, visualTransform, tracked.Instances, tracked.Hash);
                }
            }
        }

        /// <summary>
        /// Tears down every channel once when a VRM model becomes displayed, and sets VrmVisualMode
        /// so later refreshes skip this work. Appearance and equipment hashes go to 0, while
        /// overflow and waist hashes go to int.MinValue. RefreshAll writes int.MinValue into the
        /// appearance, equipment and waist hashes when VRM mode ends, forcing a rebuild.
        /// </summary>
        private static void SuppressUtilityVisualsForDisplayedVrm(VisEquipment vis, State state)
        {
            if (vis == null || state == null || state.VrmVisualMode)
            {
                return;
            }
            for (int index = 0; index < state.Instances.Length; index++)
            {
                DestroyInstances(vis, state.Instances[index]);
                state.Instances[index].Clear();
                state.Hash[index] = 0;
                state.Variant[index] = 0;
                state.Quality[index] = 0;
                state.HipConfigStamp[index] = null;
                state.AppearanceRetryAfter[index] = 0f;
                // The equipment arrays hold 6 channels against 7 appearance channels, so channel 6
                // has no equipment part.
                if (index < state.EquipmentInstances.Length)
                {
                    DestroyInstances(vis, state.EquipmentInstances[index]);
                    state.EquipmentInstances[index].Clear();
                    state.EquipmentHash[index] = 0;
                    state.EquipmentVariant[index] = 0;
                    state.EquipmentQuality[index] = 0;
                    state.EquipmentRetryAfter[index] = 0f;
                }
            }
            for (int overflowIndex = 0; overflowIndex < state.OverflowUtilityVisuals.Count; overflowIndex++)
            {
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals[overflowIndex];
                if (tracked != null)
                {
                    DestroyInstances(vis, tracked.Instances);
                    tracked.Instances.Clear();
                    tracked.Hash = int.MinValue;
                    tracked.Variant = 0;
                    tracked.Quality = 0;
                    tracked.RetryAfter = 0f;
                }
            }
            for (int index = 0; index < state.WaistInstances.Length; index++)
            {
                DestroyInstances(vis, state.WaistInstances[index]);
                state.WaistInstances[index].Clear();
                // Waist hashes go to int.MinValue rather than 0. The waist loop in RefreshAll
                // therefore rebuilds them on the same pass and moves them onto the VRM hip.
                state.WaistHash[index] = int.MinValue;
                state.WaistVariant[index] = 0;
                state.WaistQuality[index] = 0;
                state.WaistConfigStamp[index] = null;
            }
            state.VrmVisualMode = true;
        }

        /// <summary>
        /// Core rebuild for one VisEquipment. A live call first detects a VRM model, and only if
        /// there is none, a Valkyr root. It reconciles real-equipment visuals for channels 0–5 and
        /// appearance visuals for 0–6, then overflow utilities, then waist channels. Finally it
        /// reparents and hands visuals to Valkyr. A channel is rebuilt only when a compared value
        /// changed or its visual went missing.
        /// </summary>
        private static void RefreshAll(VisEquipment vis, bool live, Player player)
        {
            if (vis == null)
            {
                return;
            }
            State state = States.GetOrCreateValue(vis);
            GameObject vrmVisual = live ? GetDisplayedVrmObject(player) : null;
            bool displayedVrm = vrmVisual != null;
            // Valkyr is consulted only when no VRM model is shown, so the VRM path takes
            // precedence when both exist.
            Transform displayedValkyrRoot = live && !displayedVrm ? GetDisplayedValkyrRoot(player) : null;
            if (displayedVrm)
            {
                SuppressUtilityVisualsForDisplayedVrm(vis, state);
            }
            else if (state.VrmVisualMode)
            {
                // On leaving VRM mode, int.MinValue in every appearance, equipment and waist hash
                // makes the loops below rebuild all of them, including empty channels whose
                // desired hash is 0.
                state.VrmVisualMode = false;
                for (int index = 0; index < state.Hash.Length; index++)
                {
                    state.Hash[index] = int.MinValue;
                }
                for (int index = 0; index < state.EquipmentHash.Length; index++)
                {
                    state.EquipmentHash[index] = int.MinValue;
                }
                for (int index = 0; index < state.WaistHash.Length; index++)
                {
                    state.WaistHash[index] = int.MinValue;
                }
            }
            // The game's own utility item. A slot holding this same object is not drawn again,
            // since the game already shows it.
            ItemDrop.ItemData nativeUtility = player != null ? ValheimAccess.GetEquipmentItem(player, "m_utilityItem") : null;
            string nativeUtilityPrefab = nativeUtility != null
                ? ItemUtility.PrefabName(nativeUtility)
                : string.Empty;
            for (int index = 0; index < state.Instances.Length; index++)
            {
                // The whole channel body runs only when no VRM model is shown; the channels were
                // already cleared by SuppressUtilityVisualsForDisplayedVrm.
                if (!displayedVrm)
                {
                LanmelinAppearanceEntry entry = new LanmelinAppearanceEntry();
                ItemDrop.ItemData equipmentItem = null;
                if (player != null)
                {
                    // Channels 0–5 map by index to the mod's utility slots; channel 6 reads the
                    // game's trinket item.
                    if (index < 6)
                    {
                        PlayerSlots slots = SlotState.Get(player);
                        equipmentItem = slots != null && slots.Utilities != null && index < slots.Utilities.Length
                            ? slots.Utilities[index].Item
                            : null;
                    }
                    else
                    {
                        equipmentItem = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
                    }
                }

                if (index < 6)
                {
                    string equipmentPrefab = equipmentItem != null ? ItemUtility.PrefabName(equipmentItem) : string.Empty;
                    // A real-equipment visual is wanted only for an equipped slot item that is not
                    // the game's own utility and whose belt look is not owned by the appearance
                    // channel.
                    bool nativeItemIsEquipped = equipmentItem != null && equipmentItem.m_equipped;
                    bool isNativeItem = equipmentItem != null && ReferenceEquals(equipmentItem, nativeUtility);
                    // With the appearance panel on, a belt-strength item in a slot gives way to
                    // the appearance channel whenever a belt entry, a visible non-belt waist look,
                    // or an equipped custom belt exists.
                    bool beltChannelOwnsAppearance = CyviLioPlugin.ShowAppearancePanel.Value &&
                        equipmentItem != null &&
                        LanmelinAppearanceController.IsBeltStrengthPrefab(equipmentPrefab) &&
                        (LanmelinAppearanceController.HasBeltStrengthAppearanceEntry() ||
                         LanmelinAppearanceController.HasVisibleNonBeltWaistAppearance() ||
                         LanmelinAppearanceController.HasEquippedCustomBeltStrength(player));
                    // A hash of 0 means no real visual. Variant is floored at 0 and quality at 1,
                    // so a channel holding an item always differs from an empty one.
                    int equipmentHash = nativeItemIsEquipped && !isNativeItem && !beltChannelOwnsAppearance &&
                        !string.IsNullOrEmpty(equipmentPrefab) ? equipmentPrefab.GetStableHashCode() : 0;
                    int equipmentVariant = equipmentHash != 0 ? Mathf.Max(0, equipmentItem.m_variant) : 0;
                    int equipmentQuality = equipmentHash != 0 ? Mathf.Max(1, equipmentItem.m_quality) : 0;
                    // With nothing wanted, leftover live objects force a cleanup. With an item
                    // wanted, a missing visual triggers a new attempt only once
                    // EquipmentRetryAfter has passed. Unity's null check makes externally
                    // destroyed objects count as missing.
                    bool needsEquipmentRetry = equipmentHash == 0
                        ? state.EquipmentInstances[index].Any(x => x != null)
                        : !state.EquipmentInstances[index].Any(x => x != null) && Time.unscaledTime >= state.EquipmentRetryAfter[index];
                    if (state.EquipmentHash[index] != equipmentHash || state.EquipmentVariant[index] != equipmentVariant ||
                        state.EquipmentQuality[index] != equipmentQuality || needsEquipmentRetry)
                    {
                        DestroyInstances(vis, state.EquipmentInstances[index]);
                        state.EquipmentInstances[index].Clear();
                        state.EquipmentHash[index] = equipmentHash;
                        state.EquipmentVariant[index] = equipmentVariant;
                        state.EquipmentQuality[index] = equipmentQuality;
                        state.EquipmentRetryAfter[index] = 0f;
                        if (equipmentHash != 0)
                        {
                            // Real items go through AttachArmor, which chooses the native
                            // AttachItem or AttachArmor path by item type.
                            List<GameObject> equipmentVisual = AttachArmor(vis, equipmentHash, equipmentVariant, equipmentQuality, equipmentPrefab);
                            if (equipmentVisual != null)
                            {
                                state.EquipmentInstances[index].AddRange(equipmentVisual.Where(visual => visual != null));
                            }
                            // When nothing attached, the next attempt waits 5 seconds of unscaled
                            // time. Example: a failure at t=100 sets the retry time to 105, so
                            // refreshes at 101–104 skip the channel and the first refresh at or
                            // after 105 tries again.
                            if (state.EquipmentInstances[index].Count == 0)
                            {
                                state.EquipmentRetryAfter[index] = Time.unscaledTime + 5f;
                                LogAttachFailureOnce("real:" + index + ":" + equipmentHash,
                                    string.Format("Real Utility visual attach failed: channel={0}, prefab={1}, hash={2}; retrying after 5 seconds.", index, equipmentPrefab, equipmentHash));
                            }
                            else
                            {
                                state.EquipmentRetryAfter[index] = 0f;
                                // Success clears the failure key, so a later failure with the same
                                // channel and hash is logged again.
                                AttachFailureLogKeys.Remove("real:" + index + ":" + equipmentHash);
                            }
                            // UpdateLodgroup runs after every attach attempt that had a hash,
                            // whether it succeeded or not.
                            RefreshLodGroup(vis);
                        }
                    }
                }

                bool entryEnabled = entry != null && !entry.Hidden && !string.IsNullOrEmpty(entry.Prefab) &&
                    LanmelinAppearanceController.IsRegisteredOtherAppearancePrefabForVisual(entry.Prefab);
                // Channel 6 is compared with the trinket regardless of its equipped flag; channels
                // 0–5 count only equipped items.
                string equippedUtilityPrefab = equipmentItem != null &&
                    (index == 6 || equipmentItem.m_equipped)
                        ? ItemUtility.PrefabName(equipmentItem)
                        : string.Empty;

                // An appearance entry already shown by a real equipped utility is not drawn twice.
                bool owningSlotPreview = entryEnabled &&
                    (string.Equals(entry.Prefab, equippedUtilityPrefab, StringComparison.Ordinal) ||
                     (index < 6 && string.Equals(entry.Prefab, nativeUtilityPrefab, StringComparison.Ordinal)));
                if (owningSlotPreview)
                {
                    entryEnabled = false;
                }
                // Desired appearance values. Quality follows the slot item when one is present and
                // is 1 otherwise.
                int desiredOtherHash = entryEnabled ? entry.Prefab.GetStableHashCode() : 0;
                int desiredOtherVariant = entryEnabled ? Mathf.Max(0, entry.Variant) : 0;
                int desiredOtherQuality = entryEnabled ? (equipmentItem != null ? Mathf.Max(1, equipmentItem.m_quality) : 1) : 0;
                // Uses the same missing-visual and retry rule as real equipment, with
                // AppearanceRetryAfter as the timer.
                bool visualMissing = desiredOtherHash == 0
                    ? state.Instances[index].Any(x => x != null)
                    : !state.Instances[index].Any(x => x != null) && Time.unscaledTime >= state.AppearanceRetryAfter[index];
                // For hip weapons the config stamp joins the change test, so moving a slider
                // rebuilds the visual at the new pose.
                string hipConfigStamp = entryEnabled && LanmelinAppearanceController.IsHipWeaponPrefab(entry.Prefab)
                    ? GetHipWeaponConfigStamp(entry.Prefab)
                    : string.Empty;
                if (state.Hash[index] != desiredOtherHash || state.Variant[index] != desiredOtherVariant || state.Quality[index] != desiredOtherQuality || state.HipConfigStamp[index] != hipConfigStamp || visualMissing)
                {
                    DestroyInstances(vis, state.Instances[index]);
                    state.Instances[index].Clear();
                    state.Hash[index] = desiredOtherHash;
                    state.Variant[index] = desiredOtherVariant;
                    state.Quality[index] = desiredOtherQuality;
                    state.HipConfigStamp[index] = hipConfigStamp;
                    state.AppearanceRetryAfter[index] = 0f;
                    if (desiredOtherHash != 0)
                    {
                        // Passing the channel index gives hip weapon joints a per-channel name and
                        // enables the belt and hip routing in AttachVisual.
                        List<GameObject> created = AttachVisual(vis, desiredOtherHash, desiredOtherVariant, desiredOtherQuality, entry.Prefab, index);
                        if (created != null)
                        {
                            state.Instances[index].AddRange(created.Where(visual => visual != null));
                        }
                        if (state.Instances[index].Count == 0)
                        {
                            state.AppearanceRetryAfter[index] = Time.unscaledTime + 5f;
                            LogAttachFailureOnce("appearance:" + index + ":" + desiredOtherHash, string.Format("Other visual attach failed: channel={0}, prefab={1}, hash={2}, variant={3}; retrying after 5 seconds.", index, entry.Prefab, desiredOtherHash, desiredOtherVariant));
                        }
                        else
                        {
                            state.AppearanceRetryAfter[index] = 0f;
                            AttachFailureLogKeys.Remove("appearance:" + index + ":" + desiredOtherHash);
                        }
                        RefreshLodGroup(vis);
                    }
                }
                }
            }

            // Overflow utilities are reconciled only when a player is known and no VRM model is
            // shown.
            if (!displayedVrm && player != null)
            {
                RefreshOverflowUtilityVisuals(vis, state, player);
            }

            // Dedicated independent waist appearance channels.
            for (int waistIndex = 0; waistIndex < LanmelinAppearanceController.WaistCount; waistIndex++)
            {
                // Waist channels come from the appearance controller and are processed even while
                // a VRM model is shown. State holds 8 of them, so WaistCount must stay within 8.
                LanmelinAppearanceEntry entry = LanmelinAppearanceController.GetWaistEntry(waistIndex);
                var panelEnabled = CyviLioPlugin.ShowAppearancePanel != null &&
                    CyviLioPlugin.ShowAppearancePanel.Value;
                bool beltWaistEntry = entry != null && LanmelinAppearanceController.IsBeltStrengthPrefab(entry.Prefab);
                bool customBeltStrengthEquipped = LanmelinAppearanceController.HasEquippedCustomBeltStrength(player);
                bool nativeBeltVisible = false;
                bool beltChannelOwnsCustomStrength = beltWaistEntry && !entry.Hidden && panelEnabled && nativeBeltVisible;

                bool selected = entry != null && !entry.Hidden && !string.IsNullOrEmpty(entry.Prefab) &&
                    LanmelinAppearanceController.IsRegisteredOtherAppearancePrefabForVisual(entry.Prefab);
                bool waistPreview = selected && beltChannelOwnsCustomStrength;
                if (waistPreview) { selected = false; }
                int otherWaistHash = selected ? entry.Prefab.GetStableHashCode() : 0;
                int otherWaistVariant = selected ? Mathf.Max(0, entry.Variant) : 0;
                // Waist visuals always use quality 1 and have no retry delay, so a missing waist
                // visual is re-attached on every refresh.
                int otherWaistQuality = selected ? 1 : 0;
                string waistHipConfigStamp = selected && LanmelinAppearanceController.IsHipWeaponPrefab(entry.Prefab)
                    ? GetHipWeaponConfigStamp(entry.Prefab)
                    : string.Empty;
                bool waistMissing = otherWaistHash != 0 && !state.WaistInstances[waistIndex].Any(x => x != null);
                bool waistChanged = state.WaistHash[waistIndex] != otherWaistHash || state.WaistVariant[waistIndex] != otherWaistVariant || state.WaistQuality[waistIndex] != otherWaistQuality || state.WaistConfigStamp[waistIndex] != waistHipConfigStamp || waistMissing;
                // Belt-strength waist changes are logged along with every input to the routing
                // decision.
                if (entry != null && LanmelinAppearanceController.IsBeltStrengthPrefab(entry.Prefab) && waistChanged)
                {
                    CyviLioPlugin.Log("BeltStrength appearance route: appearanceEnabled=" + panelEnabled + ", hidden=" + entry.Hidden + ", visibleSelected=" + selected + ", nativeUtility=" + nativeUtilityPrefab + ", customUtilityEquipped=" + customBeltStrengthEquipped + ", nativeBeltVisualExists=" + nativeBeltVisible + ", nativeChannelOwns=" + beltChannelOwnsCustomStrength + ", waistVisualChanged=" + waistChanged + ", independentHash=" + otherWaistHash);
                }
                if (waistChanged)
                {
                    DestroyInstances(vis, state.WaistInstances[waistIndex]);
                    state.WaistInstances[waistIndex].Clear();
                    state.WaistHash[waistIndex] = otherWaistHash;
                    state.WaistVariant[waistIndex] = otherWaistVariant;
                    state.WaistQuality[waistIndex] = otherWaistQuality;
                    state.WaistConfigStamp[waistIndex] = waistHipConfigStamp;
                    if (otherWaistHash != 0)
                    {
                        // AttachVisual routes belt and hip weapon prefabs by name, because a
                        // channel index is passed.
                        List<GameObject> created = AttachVisual(vis, otherWaistHash, otherWaistVariant, otherWaistQuality, entry.Prefab, waistIndex);
                        if (created != null && created.Count != 0)
                        {
                            state.WaistInstances[waistIndex].AddRange(created.Where(visual => visual != null));
                        }
                        // While a VRM model is shown, all waist channels are moved under its hip
                        // anchor after each waist attach.
                        if (displayedVrm)
                        {
                            ReparentWaistVisualsToVrm(vis, state, vrmVisual);
                        }
                        if (state.WaistInstances[waistIndex].Count == 0)
                        {
                            CyviLioPlugin.Log(
                                "Waist visual attach produced no instance: index=" + waistIndex.ToString() +
                                ", prefab=" + entry.Prefab + ", hash=" + otherWaistHash.ToString());
                        }
                        RefreshLodGroup(vis);
                    }
                }
            }

            // Valkyr work runs last so it sees every channel's final instances: first reparenting
            // onto the rig, then refit replacement with the component and visual captured by the
            // postfix.
            if (displayedValkyrRoot != null)
            {
                ReparentUtilityVisualsToValkyr(vis, state, displayedValkyrRoot);
                ApplyValkyrUtilityReplacementToState(state, CachedValkyrArmorComponent, CachedValkyrVisualTransform);
            }
        }

        /// <summary>
        /// Keeps visuals for utilities equipped from the inventory. These are neither the game's
        /// utility nor its trinket, are not in a mod slot, and carry the release key in their
        /// custom data. Entries are tracked by item object reference. Entries whose item is no
        /// longer wanted are destroyed and removed first; then each wanted item is attached or left
        /// alone.
        /// </summary>
        private static void RefreshOverflowUtilityVisuals(VisEquipment vis, State state, Player player)
        {
            if (vis == null || state == null || player == null)
            {
                return;
            }
            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory == null)
            {
                return;
            }
            ItemDrop.ItemData nativeUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            ItemDrop.ItemData nativeTrinket = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
            PlayerSlots slots = SlotState.Get(player);
            List<ItemDrop.ItemData> desired = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_equipped || !ItemUtility.IsUtility(item) ||
                    ReferenceEquals(item, nativeUtility) ||
                    ReferenceEquals(item, nativeTrinket) ||
                    (slots != null && slots.FindUtility(item) >= 0) ||
                    item.m_customData == null ||
                    !item.m_customData.ContainsKey("com.brinolix.equipmentslots.released"))
                {
                    continue;
                }
                desired.Add(item);
            }

            // The loop walks backwards, so RemoveAt does not shift entries that are still
            // unvisited.
            for (int index = state.OverflowUtilityVisuals.Count - 1; index >= 0; index--)
            {
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals[index];
                bool stillEquipped = tracked != null && tracked.Item != null && desired.Any(item => ReferenceEquals(item, tracked.Item));
                if (stillEquipped)
                {
                    continue;
                }
                if (tracked != null)
                {
                    DestroyInstances(vis, tracked.Instances);
                    tracked.Instances.Clear();
                }
                state.OverflowUtilityVisuals.RemoveAt(index);
            }

            for (int index = 0; index < desired.Count; index++)
            {
                ItemDrop.ItemData item = desired[index];
                string prefab = ItemUtility.PrefabName(item);
                int hash = string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode();
                int variant = hash != 0 ? Mathf.Max(0, item.m_variant) : 0;
                int quality = hash != 0 ? Mathf.Max(1, item.m_quality) : 0;
                // Lookup is by reference, so two equal item stacks are tracked separately.
                OverflowUtilityVisualState tracked = state.OverflowUtilityVisuals.FirstOrDefault(x => x != null && ReferenceEquals(x.Item, item));
                if (tracked == null)
                {
                    tracked = new OverflowUtilityVisualState { Item = item };
                    state.OverflowUtilityVisuals.Add(tracked);
                }
                bool hasLiveVisual = tracked.Instances.Any(x => x != null);
                bool retryDue = Time.unscaledTime >= tracked.RetryAfter;
                // Skips the item when its values match and either a visual is live or the retry
                // time has not come. A new entry starts with Hash int.MinValue and therefore
                // always attaches.
                if (tracked.Hash == hash && tracked.Variant == variant && tracked.Quality == quality && (hasLiveVisual || !retryDue))
                {
                    continue;
                }
                DestroyInstances(vis, tracked.Instances);
                tracked.Instances.Clear();
                tracked.Hash = hash;
                tracked.Variant = variant;
                tracked.Quality = quality;
                tracked.RetryAfter = 0f;
                if (hash != 0)
                {
                    List<GameObject> created = AttachArmor(vis, hash, variant, quality, prefab);
                    if (created != null)
                    {
                        tracked.Instances.AddRange(created.Where(visual => visual != null));
                    }
                    if (tracked.Instances.Count == 0)
                    {
                        tracked.RetryAfter = Time.unscaledTime + 5f;
                        // The failure key holds only the hash, so items of the same prefab share
                        // one logged message.
                        LogAttachFailureOnce("overflow-real:" + hash, "Inventory-equipped Utility visual attach failed: prefab=" + prefab + ", hash=" + hash + "; retrying after 5 seconds.");
                    }
                    else
                    {
                        tracked.RetryAfter = 0f;
                        AttachFailureLogKeys.Remove("overflow-real:" + hash);
                    }
                    RefreshLodGroup(vis);
                }
            }
        }

        /// <summary>
        /// Chooses how an appearance prefab is attached. With a channel index, belt-strength
        /// prefabs use AttachArmor and hip weapons use their own joint path. LanmelinLight goes
        /// through AttachBackItem plus the light config. Otherwise the ObjectDB item type decides:
        /// armor-like types use AttachArmor, weapon-like types are refused, and the rest use
        /// AttachNonArmorVisual.
        /// </summary>
        private static List<GameObject> AttachVisual(VisEquipment vis, int hash, int variant, int quality, string prefabName, int appearanceChannel = -1)
        {
            if (vis == null || hash == 0)
            {
                return null;
            }

            if (appearanceChannel >= 0 && LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName))
            {
                return AttachArmor(vis, hash, variant, quality, prefabName);
            }
            if (appearanceChannel >= 0 && LanmelinAppearanceController.IsHipWeaponPrefab(prefabName))
            {
                return AttachHipWeaponVisual(vis, hash, variant, quality, prefabName, appearanceChannel);
            }

            // This light branch has no fallback. A missing method or a null result gives an empty
            // list, which the caller treats as a failed attach.
            if (string.Equals(prefabName, "LanmelinLight", StringComparison.Ordinal))
            {
                List<GameObject> lightVisuals = new List<GameObject>();
                MethodInfo attachBackItem = ResolveAttachBackItemMethod();
                if (attachBackItem != null)
                {
                    GameObject visual = attachBackItem.Invoke(vis, new object[] { hash, variant, false, quality }) as GameObject;
                    if (visual != null)
                    {
                        LanmelinEquipmentSlotAppearanceLightConfig.Apply(visual);
                        lightVisuals.Add(visual);
                    }
                }
                return lightVisuals;
            }

            GameObject prefab = null;
            try
            {
                prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            }
            catch
            {
            }
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = itemDrop != null && itemDrop.m_itemData != null ? itemDrop.m_itemData.m_shared : null;
            if (shared == null)
            {
                CyviLioPlugin.Log("Other visual skipped: ItemDrop/shared data missing for " + prefabName);
                return null;
            }

            string itemTypeName = shared.m_itemType.ToString();
            // Type names are matched by substring, so any item type whose name contains one of
            // these words falls into that group; armor is tested before weapons.
            bool isArmor = itemTypeName.IndexOf("Helmet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            itemTypeName.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            itemTypeName.IndexOf("Legs", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            itemTypeName.IndexOf("Shoulder", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isWeapon = itemTypeName.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             itemTypeName.IndexOf("OneHanded", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             itemTypeName.IndexOf("TwoHanded", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             itemTypeName.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             itemTypeName.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             itemTypeName.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             itemTypeName.IndexOf("Tool", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isArmor)
            {
                return AttachArmor(vis, hash, variant, quality, prefabName);
            }
            if (isWeapon)
            {
                CyviLioPlugin.Log("Other visual skipped: weapon must use its dedicated waist attachment path: " + prefabName);
                return null;
            }

            return AttachNonArmorVisual(vis, hash, variant, quality, prefabName, prefab, shared);
        }

        /// <summary>
        /// Attaches a non-armor item through native AttachItem under a new mod joint at the chosen
        /// socket. Belt-strength prefabs use the belt anchor search and other prefabs use
        /// FindAttachJoint. Next comes an attach_utility child, then the m_utilityItem field.
        /// Returns [joint, visual]. When AttachItem throws or returns nothing, the joint is
        /// destroyed.
        /// </summary>
        private static List<GameObject> AttachNonArmorVisual(VisEquipment vis, int hash, int variant, int quality, string prefabName, GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            try
            {
                MethodInfo attachItem = ResolveAttachItemMethod();
                if (attachItem == null)
                {
                    if (LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName))
                    {
                        CyviLioPlugin.Log("BeltStrength independent waist attach failed: AttachItem method could not be resolved.");
                    }
                    return null;
                }
                Transform socket = LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName)
                    ? FindBeltUtilityAnchor(vis) : FindAttachJoint(vis, prefab);
                if (socket == null)
                {
                    socket = vis != null ? vis.transform.Find("attach_utility") : null;
                    if (socket == null && vis != null)
                    {
                        FieldInfo fallbackField = AccessTools.Field(typeof(VisEquipment), "m_utilityItem");
                        socket = fallbackField != null ? fallbackField.GetValue(vis) as Transform : null;
                    }
                }
                if (socket == null)
                {
                    CyviLioPlugin.Log("Other visual skipped: no safe attach joint for " + prefabName);
                    return null;
                }

                // Attach under a mod-owned joint so this visual stays isolated from
                // sibling game visuals on the same native socket.
                GameObject attachJoint = CreateIsolatedAttachJoint(socket, prefabName);
                if (attachJoint == null)
                {
                    if (LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName))
                    {
                        CyviLioPlugin.Log("BeltStrength independent waist attach failed: isolated attach joint could not be created.");
                    }
                    return null;
                }

                ParameterInfo[] parameters = attachItem.GetParameters();
                // The 6-parameter overload takes quality last; the 5-parameter overload has no
                // quality.
                object[] arguments = parameters.Length == 6
                    ? new object[] { hash, variant, attachJoint.transform, false, false, quality }
                    : new object[] { hash, variant, attachJoint.transform, false, false };
                GameObject visual;
                try { visual = attachItem.Invoke(vis, arguments) as GameObject; }
                catch { UnityEngine.Object.Destroy(attachJoint); throw; }
                Transform attachment = attachJoint.transform;
                // When the parent parameter is by-ref, Invoke writes the value the method left
                // there back into arguments[2], and that transform becomes the expected parent.
                if (parameters.Length >= 3 && parameters[2].ParameterType.IsByRef)
                {
                    Transform native = arguments[2] as Transform;
                    if (native != null && native != null)
                    {
                        attachment = native;
                    }
                }
                if (visual == null)
                {
                    UnityEngine.Object.Destroy(attachJoint);
                    if (LanmelinAppearanceController.IsBeltStrengthPrefab(prefabName))
                    {
                        CyviLioPlugin.Log("BeltStrength independent waist attach failed: AttachItem returned null.");
                    }
                    return null;
                }
                // Repair the case where the visual ends up outside the attachment that was selected.
                if (visual.transform.parent != attachment)
                {
                    visual.transform.SetParent(attachment, false);
                }
                List<GameObject> result = new List<GameObject>();
                result.Add(attachJoint);
                // Both objects are returned so DestroyInstances and the Valkyr root logic see the
                // joint and its visual.
                result.Add(visual);
                return result;
            }
            catch (TargetInvocationException error)
            {
                Exception inner = error.InnerException ?? error;
                CyviLioPlugin.Log("Other non-armor visual attach failed: " + prefabName + ": " + inner.GetType().Name + ": " + inner.Message);
                return null;
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Other non-armor visual attach failed: " + prefabName + ": " + error.GetType().Name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a shallow copy. Configs created later do not appear in it, but the config
        /// objects themselves are shared.
        /// </summary>
        internal static Dictionary<string, HipWeaponVisualConfig> HipWeaponConfigsForPreset()
        {
            return new Dictionary<string, HipWeaponVisualConfig>(HipWeaponConfigs, StringComparer.Ordinal);
        }

        /// <summary>
        /// Serializes every hip weapon config as "escapedPrefab|scale|x|y|z|rx|ry|rz" entries
        /// joined by ";" and ordered by prefab. Built-in prefabs first pass through
        /// GetHipWeaponConfig so their configs exist and are included. URI escaping keeps "|" or
        /// ";" inside names from breaking the split on restore. Format "R" with the invariant
        /// culture writes round-trippable numbers.
        /// </summary>
        internal static string CaptureWaistAppearancePreset()
        {
            foreach (KeyValuePair<string, string[]> builtIn in LanmelinWaistAppearanceConfigPlugin.BuiltInHipWeaponCoordinates())
            {
                GetHipWeaponConfig(builtIn.Key);
            }
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, HipWeaponVisualConfig> entry in HipWeaponConfigs.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                HipWeaponVisualConfig configs = entry.Value;
                if (configs == null || configs.Scale == null || configs.OffsetX == null || configs.OffsetY == null || configs.OffsetZ == null || configs.RotationX == null || configs.RotationY == null || configs.RotationZ == null)
                {
                    continue;
                }
                values.Add(Uri.EscapeDataString(entry.Key) + "|" +
                    configs.Scale.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    configs.OffsetX.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    configs.OffsetY.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    configs.OffsetZ.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    configs.RotationX.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    configs.RotationY.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    configs.RotationZ.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join(";", values);
        }

        /// <summary>
        /// Parses a string written by CaptureWaistAppearancePreset. Malformed entries are skipped
        /// one by one: wrong field count, bad escaping, empty names, or any non-finite number.
        /// Values are clamped to the config ranges; for example, "Foo|3|0|0|-0.2|0|400|0" restores
        /// scale 2 and rotation Y 360. Returns true when at least one entry was applied, after
        /// saving both config files and requesting a hip refresh.
        /// </summary>
        internal static bool RestoreWaistAppearancePreset(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }
            bool restored = false;
            string[] entries = data.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < entries.Length; index++)
            {
                string[] fields = entries[index].Split('|');
                if (fields.Length != 8)
                {
                    continue;
                }
                string prefab;
                try { prefab = Uri.UnescapeDataString(fields[0]); }
                catch { continue; }
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }
                float[] values = new float[7];
                bool parsed = true;
                for (int valueIndex = 0; valueIndex < values.Length; valueIndex++)
                {
                    if (!float.TryParse(fields[valueIndex + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[valueIndex]) ||
                        float.IsNaN(values[valueIndex]) || float.IsInfinity(values[valueIndex]))
                    {
                        parsed = false;
                        break;
                    }
                }
                if (!parsed)
                {
                    continue;
                }
                // Creates the config for a prefab not seen yet, so a preset can carry settings for
                // items never displayed. It returns null only when the main plugin instance is
                // missing.
                HipWeaponVisualConfig configs = GetHipWeaponConfig(prefab);
                if (configs == null)
                {
                    continue;
                }
                configs.Scale.Value = Mathf.Clamp(values[0], 0.1f, 2f);
                configs.OffsetX.Value = Mathf.Clamp(values[1], -5f, 5f);
                configs.OffsetY.Value = Mathf.Clamp(values[2], -5f, 5f);
                configs.OffsetZ.Value = Mathf.Clamp(values[3], -5f, 5f);
                configs.RotationX.Value = Mathf.Clamp(values[4], -180f, 180f);
                configs.RotationY.Value = Mathf.Clamp(values[5], -180f, 360f);
                configs.RotationZ.Value = Mathf.Clamp(values[6], -180f, 180f);
                restored = true;
            }
            if (restored)
            {
                HipConfigRefreshRequested = true;
                if (LanmelinWaistAppearanceConfigPlugin.Instance != null)
                {
                    LanmelinWaistAppearanceConfigPlugin.Instance.Config.Save();
                }
                if (CyviLioPlugin.Instance != null)
                {
                    CyviLioPlugin.Instance.Config.Save();
                }
            }
            return restored;
        }

        internal static HipWeaponVisualConfig GetHipWeaponConfigForPreset(string prefabName)
        {
            return GetHipWeaponConfig(prefabName);
        }


        /// <summary>
        /// Builds a display name for config labels. The item's shared name is tried directly if it
        /// is a "$" token, or with "$" prepended otherwise. Then "$item_" keys from the prefab name
        /// are tried, in snake case and in lowercase. A result equal to its key or still starting
        /// with "$" is rejected. Without a match, it returns the fallback with "$" removed and
        /// trimmed.
        /// </summary>
        private static string GetLocalizedWaistItemName(string prefabName)
        {
            string fallback = prefabName;
            try
            {
                ItemDrop.ItemData data = LanmelinAppearanceController.GetItemData(prefabName, 0);
                if (data != null && data.m_shared != null && !string.IsNullOrEmpty(data.m_shared.m_name))
                {
                    fallback = data.m_shared.m_name;
                }
                if (Localization.instance != null)
                {
                    if (!string.IsNullOrEmpty(fallback) && fallback.StartsWith("$", StringComparison.Ordinal))
                    {
                        string directLocalized = Localization.instance.Localize(fallback);
                        if (!string.IsNullOrEmpty(directLocalized) && !directLocalized.StartsWith("$", StringComparison.Ordinal))
                        {
                            return directLocalized;
                        }
                    }
                    else if (!string.IsNullOrEmpty(fallback))
                    {
                        string localizedKey = "$" + fallback;
                        string localized = Localization.instance.Localize(localizedKey);
                        if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal) && !string.Equals(localized, localizedKey, StringComparison.Ordinal))
                        {
                            return localized;
                        }
                    }
                    // Convert PascalCase prefab names to item keys, e.g. FooBar -> $item_foo_bar.
                    string snakeCase = System.Text.RegularExpressions.Regex.Replace(prefabName, "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
                    string[] keys = new string[] { "$item_" + snakeCase, "$item_" + prefabName.ToLowerInvariant() };
                    for (int i = 0; i < keys.Length; i++)
                    {
                        string localized = Localization.instance.Localize(keys[i]);
                        if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal) && !string.Equals(localized, keys[i], StringComparison.Ordinal))
                        {
                            return localized;
                        }
                    }
                }
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(fallback))
            {
                return fallback.Replace('$', ' ').Trim();
            }
            return prefabName.Replace('_', ' ');
        }

        /// <summary>
        /// Returns the cached config for a prefab, or creates and binds one. Defaults start at
        /// scale 1, offset (0, 0, -0.2) and rotation (0, 35, 0). They are then adjusted by skill
        /// and item type names and replaced by built-in per-prefab coordinates when present. Each
        /// entry is registered for localization and requests a hip refresh when changed. Returns
        /// null for an empty name or before the plugin instance exists.
        /// </summary>
        private static HipWeaponVisualConfig GetHipWeaponConfig(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || CyviLioPlugin.Instance == null)
            {
                return null;
            }
            HipWeaponVisualConfig existing;
            if (HipWeaponConfigs.TryGetValue(prefabName, out existing))
            {
                return existing;
            }

            float scaleDefault = 1f;
            float offsetXDefault = 0f;
            float offsetYDefault = 0f;
            float offsetZDefault = -0.2f;
            float rotationXDefault = 0f;
            float rotationYDefault = 35f;
            float rotationZDefault = 0f;
            try
            {
                ItemDrop.ItemData data = LanmelinAppearanceController.GetItemData(prefabName, 0);
                if (data != null && data.m_shared != null)
                {
                    string skillName = data.m_shared.m_skillType.ToString();
                    string itemTypeName = data.m_shared.m_itemType.ToString();
                    // Axe is checked before club, and club before crossbow, so only the first
                    // matching group sets the pose.
                    bool crossbow = skillName.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemTypeName.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool axe = skillName.IndexOf("Axe", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool club = skillName.IndexOf("Club", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        skillName.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        skillName.IndexOf("Mace", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (axe)
                    {
                        offsetXDefault = 0f;
                        offsetYDefault = 0f;
                        offsetZDefault = -0.5f;
                        rotationXDefault = 0f;
                        rotationYDefault = 210f;
                        rotationZDefault = 0f;
                    }
                    else if (club)
                    {
                        offsetXDefault = 0.1f;
                        offsetYDefault = 0f;
                        offsetZDefault = -0.4f;
                        rotationXDefault = 0f;
                        rotationYDefault = 210f;
                        rotationZDefault = 0f;
                        if (skillName.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            scaleDefault = 0.5f;
                        }
                    }
                    else if (crossbow)
                    {
                        scaleDefault = 0.5f;
                        offsetXDefault = 0f;
                        offsetYDefault = 0f;
                        offsetZDefault = -2f;
                        rotationXDefault = 0f;
                        rotationYDefault = 35f;
                        rotationZDefault = 0f;
                    }
                    // A hammer gets scale 0.5 whichever group matched; for example, a skill name
                    // containing both "Axe" and "Hammer" keeps the axe pose at half size.
                    if (skillName.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        scaleDefault = 0.5f;
                    }
                }
            }
            catch
            {
            }

            // Built-in per-item coordinates override the item-type defaults.
            string[] builtInWaistDefaults;
            // Each built-in coordinate is parsed with the value computed above passed in as its
            // fallback.
            if (LanmelinWaistAppearanceConfigPlugin.BuiltInWaistWeaponCoordinates.TryGetValue(prefabName, out builtInWaistDefaults) && builtInWaistDefaults != null && builtInWaistDefaults.Length >= 7)
            {
                scaleDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[0], scaleDefault);
                offsetXDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[1], offsetXDefault);
                offsetYDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[2], offsetYDefault);
                offsetZDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[3], offsetZDefault);
                rotationXDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[4], rotationXDefault);
                rotationYDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[5], rotationYDefault);
                rotationZDefault = LanmelinWaistAppearanceConfigPlugin.ParseBuiltInCoordinate(builtInWaistDefaults[6], rotationZDefault);
            }

            // Spaces become underscores in the key suffix, and the same key is used in all three
            // bound sections.
            string safeKey = prefabName.Replace(' ', '_');
            BepInEx.Configuration.ConfigFile config = CyviLioPlugin.Instance.Config;
            string itemDisplayName = GetLocalizedWaistItemName(prefabName);
            HipWeaponVisualConfig created = new HipWeaponVisualConfig
            {
                Scale = BindHipWeaponFloat(config, "Scale v231 - " + safeKey, scaleDefault, 0.1f, 2f, "見た目装備 - 腰武器", itemDisplayName + " - サイズ", "腰に表示するこの武器の見た目サイズ倍率。"),
                OffsetX = BindHipWeaponFloat(config, "Position X (cm) v231 - " + safeKey, offsetXDefault, -5f, 5f, "見た目装備 - 腰武器", itemDisplayName + " - 位置 X (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。"),
                OffsetY = BindHipWeaponFloat(config, "Position Y (cm) v231 - " + safeKey, offsetYDefault, -5f, 5f, "見た目装備 - 腰武器", itemDisplayName + " - 位置 Y (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。"),
                OffsetZ = BindHipWeaponFloat(config, "Position Z (cm) v231 - " + safeKey, offsetZDefault, -5f, 5f, "見た目装備 - 腰武器", itemDisplayName + " - 位置 Z (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。"),
                RotationX = BindHipWeaponFloat(config, "Rotation X (degrees) v231 - " + safeKey, rotationXDefault, -180f, 180f, "見た目装備 - 腰武器", itemDisplayName + " - 回転 X (度)", "腰に表示する武器のローカル回転X（度）。"),
                RotationY = BindHipWeaponFloat(config, "Rotation Y (degrees) v231 - " + safeKey, rotationYDefault, -180f, 360f, "見た目装備 - 腰武器", itemDisplayName + " - 回転 Y (度)", "腰に表示する武器のローカル回転Y（度）。"),
                RotationZ = BindHipWeaponFloat(config, "Rotation Z (degrees) v231 - " + safeKey, rotationZDefault, -180f, 180f, "見た目装備 - 腰武器", itemDisplayName + " - 回転 Z (度)", "腰に表示する武器のローカル回転Z（度）。")
            };
            RegisterHipConfigLocalization(created.Scale, "見た目装備 - 腰武器", itemDisplayName + " - サイズ", "腰に表示するこの武器の見た目サイズ倍率。");
            RegisterHipConfigLocalization(created.OffsetX, "見た目装備 - 腰武器", itemDisplayName + " - 位置 X (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。");
            RegisterHipConfigLocalization(created.OffsetY, "見た目装備 - 腰武器", itemDisplayName + " - 位置 Y (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。");
            RegisterHipConfigLocalization(created.OffsetZ, "見た目装備 - 腰武器", itemDisplayName + " - 位置 Z (cm)", "腰の取り付け基準点からのローカル位置オフセット（cm）。");
            RegisterHipConfigLocalization(created.RotationX, "見た目装備 - 腰武器", itemDisplayName + " - 回転 X (度)", "腰に表示する武器のローカル回転X（度）。");
            RegisterHipConfigLocalization(created.RotationY, "見た目装備 - 腰武器", itemDisplayName + " - 回転 Y (度)", "腰に表示する武器のローカル回転Y（度）。");
            RegisterHipConfigLocalization(created.RotationZ, "見た目装備 - 腰武器", itemDisplayName + " - 回転 Z (度)", "腰に表示する武器のローカル回転Z（度）。");
            created.Scale.SettingChanged += OnHipWeaponConfigChanged;
            created.OffsetX.SettingChanged += OnHipWeaponConfigChanged;
            created.OffsetY.SettingChanged += OnHipWeaponConfigChanged;
            created.OffsetZ.SettingChanged += OnHipWeaponConfigChanged;
            created.RotationX.SettingChanged += OnHipWeaponConfigChanged;
            created.RotationY.SettingChanged += OnHipWeaponConfigChanged;
            created.RotationZ.SettingChanged += OnHipWeaponConfigChanged;
            HipWeaponConfigs[prefabName] = created;
            return created;
        }

        /// <summary>
        /// Binds one float in three places and returns the visible entry. A hidden entry in the
        /// English-named section holds the stored value. A second hidden entry in the
        /// category-named section is seeded from it. A visible entry in the waist config plugin is
        /// seeded from that. BepInEx uses the default only for a new key, so existing values carry
        /// forward into new sections. Out-of-range or non-finite values are then clamped.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> BindHipWeaponFloat(BepInEx.Configuration.ConfigFile config, string key, float defaultValue, float min, float max, string category, string displayName, string description)
        {
            var hidden = new ConfigurationManagerAttributes { Browsable = false, DefaultValue = defaultValue };
            BepInEx.Configuration.ConfigEntry<float> hiddenEntry = config.Bind(
                "Appearance - Hip Weapons",
                key,
                defaultValue,
                new BepInEx.Configuration.ConfigDescription(description, new BepInEx.Configuration.AcceptableValueRange<float>(min, max), hidden));

            BepInEx.Configuration.ConfigEntry<float> entry = config.Bind(
                "見た目装備 - 腰武器",
                key,
                hiddenEntry.Value,
                new BepInEx.Configuration.ConfigDescription(description, new BepInEx.Configuration.AcceptableValueRange<float>(min, max), hidden));

            LanmelinWaistAppearanceConfigPlugin plugin = LanmelinWaistAppearanceConfigPlugin.Instance;
            if (plugin == null)
            {
                // This exception propagates out of GetHipWeaponConfig, which has no catch around
                // the binding calls.
                throw new InvalidOperationException("Brinolix's waist appearance configuration plugin was not initialized.");
            }
            var visible = new ConfigurationManagerAttributes { Category = category, DispName = displayName, DefaultValue = defaultValue, Description = description };
            // The drawer is chosen by the display name suffix, which the caller builds as the item
            // name plus a fixed label for each value.
            if (displayName != null && displayName.EndsWith(" - サイズ", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponScaleSlider;
            }
            else if (displayName != null && displayName.EndsWith(" - 位置 X (cm)", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponPositionSlider;
            }
            else if (displayName != null && displayName.EndsWith(" - 位置 Y (cm)", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponPositionSlider;
            }
            else if (displayName != null && displayName.EndsWith(" - 位置 Z (cm)", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponPositionSlider;
            }
            else if (displayName != null && displayName.EndsWith(" - 回転 X (度)", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponRotationXSlider;
            }
            else if (displayName != null && displayName.EndsWith(" - 回転 Y (度)", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponRotationYSlider;
            }
            else if (displayName != null && displayName.EndsWith(" - 回転 Z (度)", StringComparison.Ordinal))
            {
                visible.CustomDrawer = DrawHipWeaponRotationZSlider;
            }
            BepInEx.Configuration.ConfigEntry<float> visibleEntry = plugin.Config.Bind(
                "腰武器設定",
                key,
                entry.Value,
                new BepInEx.Configuration.ConfigDescription(description, new BepInEx.Configuration.AcceptableValueRange<float>(min, max), visible));
            if (visibleEntry.Value < min || visibleEntry.Value > max || float.IsNaN(visibleEntry.Value) || float.IsInfinity(visibleEntry.Value))
            {
                // Example: a stored scale of 7 is clamped to 2, while a stored NaN is replaced by
                // the default before clamping.
                visibleEntry.Value = Mathf.Clamp(float.IsNaN(visibleEntry.Value) || float.IsInfinity(visibleEntry.Value) ? defaultValue : visibleEntry.Value, min, max);
            }
            return visibleEntry;
        }

        /// <summary>
        /// Each custom drawer unwraps the entry and forwards the same range used at binding, so
        /// neither the text field nor the slider writes outside the entry's acceptable range.
        /// </summary>
        private static void DrawHipWeaponScaleSlider(BepInEx.Configuration.ConfigEntryBase setting)
        {
            BepInEx.Configuration.ConfigEntry<float> entry = setting as BepInEx.Configuration.ConfigEntry<float>;
            if (entry == null)
            {
                return;
            }
            DrawHipWeaponNumericSlider(entry, 0.1f, 2f, "0.000", 72f, 145f);
        }

        private static void DrawHipWeaponPositionSlider(BepInEx.Configuration.ConfigEntryBase setting)
        {
            BepInEx.Configuration.ConfigEntry<float> entry = setting as BepInEx.Configuration.ConfigEntry<float>;
            if (entry == null)
            {
                return;
            }
            DrawHipWeaponNumericSlider(entry, -5f, 5f, "+0.000;-0.000;0.000", 78f, 145f);
        }

        private static void DrawHipWeaponRotationXSlider(BepInEx.Configuration.ConfigEntryBase setting)
        {
            BepInEx.Configuration.ConfigEntry<float> entry = setting as BepInEx.Configuration.ConfigEntry<float>;
            if (entry == null)
            {
                return;
            }
            DrawHipWeaponNumericSlider(entry, -180f, 180f, "+0.000;-0.000;0.000", 78f, 145f);
        }

        /// <summary>
        /// Rotation Y allows up to 360, matching its binding range, while X and Z stop at 180.
        /// </summary>
        private static void DrawHipWeaponRotationYSlider(BepInEx.Configuration.ConfigEntryBase setting)
        {
            BepInEx.Configuration.ConfigEntry<float> entry = setting as BepInEx.Configuration.ConfigEntry<float>;
            if (entry == null)
            {
                return;
            }
            DrawHipWeaponNumericSlider(entry, -180f, 360f, "+0.000;-0.000;0.000", 78f, 145f);
        }

        private static void DrawHipWeaponRotationZSlider(BepInEx.Configuration.ConfigEntryBase setting)
        {
            BepInEx.Configuration.ConfigEntry<float> entry = setting as BepInEx.Configuration.ConfigEntry<float>;
            if (entry == null)
            {
                return;
            }
            DrawHipWeaponNumericSlider(entry, -180f, 180f, "+0.000;-0.000;0.000", 78f, 145f);
        }

        /// <summary>
        /// Draws a text field and a slider for one entry with IMGUI. While the field has focus, its
        /// text lives in HipNumericEditBuffers, so partial input such as "-" or "1." is not
        /// replaced each frame. Without focus the buffer is reformatted from the entry. Typed text
        /// is applied only when it parses as a finite invariant-culture float, clamped to the
        /// range: typing "9" into scale stores 2.
        /// </summary>
        private static void DrawHipWeaponNumericSlider(BepInEx.Configuration.ConfigEntry<float> entry, float min, float max, string format, float fieldWidth, float sliderWidth)
        {
            // The buffer key joins section and key, so identical keys in different sections keep
            // separate buffers.
            string key = entry.Definition.Section + "\n" + entry.Definition.Key;
            // The control name comes from the key's hash and only needs to stay stable within the
            // session to track focus.
            string controlName = "BrinolixHipNumeric_" + entry.Definition.Key.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
            string editText;
            bool focused = GUI.GetNameOfFocusedControl() == controlName;
            if (!HipNumericEditBuffers.TryGetValue(key, out editText) || !focused)
            {
                editText = entry.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                HipNumericEditBuffers[key] = editText;
            }

            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(controlName);
            string typed = GUILayout.TextField(editText, GUILayout.Width(fieldWidth));
            if (!string.Equals(typed, editText, StringComparison.Ordinal))
            {
                editText = typed;
                HipNumericEditBuffers[key] = editText;
                float parsed;
                if (float.TryParse(editText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed))
                {
                    entry.Value = Mathf.Clamp(parsed, min, max);
                }
            }

            float sliderValue = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.Width(sliderWidth));
            if (!Mathf.Approximately(sliderValue, entry.Value))
            {
                entry.Value = Mathf.Clamp(sliderValue, min, max);
                editText = entry.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                HipNumericEditBuffers[key] = editText;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Registers the entry's category, name and description with the main plugin's dynamic
        /// localization; null entries are ignored.
        /// </summary>
        private static void RegisterHipConfigLocalization(BepInEx.Configuration.ConfigEntry<float> entry, string category, string name, string description)
        {
            if (entry != null)
            {
                CyviLioPlugin.RegisterDynamicLocalizedConfig(entry, category, name, description);
            }
        }

        /// <summary>
        /// Hip weapon configs by prefab name, filled lazily by GetHipWeaponConfig.
        /// </summary>
        private static readonly Dictionary<string, HipWeaponVisualConfig> HipWeaponConfigs = new Dictionary<string, HipWeaponVisualConfig>(StringComparer.Ordinal);
        /// <summary>
        /// Back sockets used as the hip weapon anchor, resolved once when the type is initialized.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BackToolField = AccessTools.Field(typeof(VisEquipment), "m_backTool");
        private static readonly System.Reflection.FieldInfo BackMeleeField = AccessTools.Field(typeof(VisEquipment), "m_backMelee");
        /// <summary>
        /// Unapplied text-field contents, keyed by config section and key, used by
        /// DrawHipWeaponNumericSlider.
        /// </summary>
        private static readonly Dictionary<string, string> HipNumericEditBuffers = new Dictionary<string, string>();

        /// <summary>
        /// Only sets a flag. The rebuild happens in RefreshHipConfigIfNeeded, so several changes
        /// before the next poll cost a single refresh.
        /// </summary>
        private static void OnHipWeaponConfigChanged(object sender, EventArgs e)
        {
            HipConfigRefreshRequested = true;
        }

        /// <summary>
        /// Polled entry point. When a hip config change or preset restore is pending, it rebuilds
        /// the local player's visuals and invalidates the appearance preview. The flag is cleared
        /// first, so a failing refresh is logged once and not retried until the next change.
        /// </summary>
        internal static void RefreshHipConfigIfNeeded()
        {
            if (!HipConfigRefreshRequested)
            {
                return;
            }
            HipConfigRefreshRequested = false;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                VisEquipment vis = field != null ? field.GetValue(player) as VisEquipment : null;
                if (vis != null)
                {
                    Refresh(player, vis);
                }
                LanmelinAppearancePreview.Invalidate();
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Hip weapon config refresh failed: " + error.Message);
            }
        }

        /// <summary>
        /// Prefers m_backTool, then m_backMelee. Returns null when neither socket exists or the
        /// lookup fails.
        /// </summary>
        private static Transform FindHipWeaponAnchor(VisEquipment vis)
        {
            if (vis == null)
            {
                return null;
            }
            try
            {
                Transform backTool = BackToolField != null ? BackToolField.GetValue(vis) as Transform : null;
                if (backTool != null)
                {
                    return backTool;
                }
                Transform backMelee = BackMeleeField != null ? BackMeleeField.GetValue(vis) as Transform : null;
                if (backMelee != null)
                {
                    return backMelee;
                }
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Hip weapon anchor lookup failed: " + error.Message);
            }
            return null;
        }

        /// <summary>
        /// Joins the seven current config values into a stamp that RefreshAll compares per channel,
        /// so any value change alters it. For scale 1, offsets 0, 0, -0.2 and rotations 0, 35, 0,
        /// it reads "1|0|0|-0.2|0|35|0" in a culture with "." decimals. Without a config the stamp
        /// is empty.
        /// </summary>
        private static string GetHipWeaponConfigStamp(string prefabName)
        {
            HipWeaponVisualConfig config = GetHipWeaponConfig(prefabName);
            if (config == null)
            {
                return string.Empty;
            }
            return config.Scale.Value.ToString("R") + "|" +
                   config.OffsetX.Value.ToString("R") + "|" +
                   config.OffsetY.Value.ToString("R") + "|" +
                   config.OffsetZ.Value.ToString("R") + "|" +
                   config.RotationX.Value.ToString("R") + "|" +
                   config.RotationY.Value.ToString("R") + "|" +
                   config.RotationZ.Value.ToString("R");
        }

        /// <summary>
        /// Attaches a hip weapon under two mod joints below the back socket. A rotation joint at
        /// the socket origin carries the Euler angles, and a position joint under it carries the
        /// offsets along the rotated axes. Offsets are divided by 100: OffsetZ -0.2 gives z =
        /// -0.002. The visual's local scale is multiplied by the clamped scale. Returns
        /// [rotationRoot, visual]; on failure the rotation root and its children are destroyed.
        /// </summary>
        private static List<GameObject> AttachHipWeaponVisual(VisEquipment vis, int hash, int variant, int quality, string prefabName, int appearanceChannel)
        {
            GameObject rotationRoot = null;
            try
            {
                if (vis == null || hash == 0 || !LanmelinAppearanceController.IsHipWeaponPrefab(prefabName))
                {
                    return null;
                }
                MethodInfo attachItem = ResolveAttachItemMethod();
                if (attachItem == null)
                {
                    CyviLioPlugin.Log("Hip weapon attach failed: native AttachItem overload not found for " + prefabName);
                    return null;
                }
                Transform hipAnchor = FindHipWeaponAnchor(vis);
                if (hipAnchor == null)
                {
                    CyviLioPlugin.Log("Hip weapon attach failed: m_backTool/m_backMelee anchor missing for " + prefabName);
                    return null;
                }
                HipWeaponVisualConfig config = GetHipWeaponConfig(prefabName);
                // Joint names include prefab and channel, so two channels showing the same prefab
                // get separate joints.
                rotationRoot = new GameObject("LanmelinHipWeaponRotation_" + prefabName + "_" + appearanceChannel.ToString());
                Transform rotation = rotationRoot.transform;
                rotation.SetParent(hipAnchor, false);
                rotation.localPosition = Vector3.zero;
                // The fallback angles (0, 35, 0) and fallback offset -0.2 match the starting
                // defaults of GetHipWeaponConfig and are used when the config is null.
                rotation.localRotation = Quaternion.Euler(
                    config != null ? config.RotationX.Value : 0f,
                    config != null ? config.RotationY.Value : 35f,
                    config != null ? config.RotationZ.Value : 0f);
                rotation.localScale = Vector3.one;

                GameObject positionRoot = new GameObject("LanmelinHipWeaponPosition_" + prefabName + "_" + appearanceChannel.ToString());
                Transform position = positionRoot.transform;
                position.SetParent(rotation, false);
                position.localPosition = new Vector3(
                    (config != null ? config.OffsetX.Value : 0f) / 100f,
                    (config != null ? config.OffsetY.Value : 0f) / 100f,
                    (config != null ? config.OffsetZ.Value : -0.2f) / 100f);
                position.localRotation = Quaternion.identity;
                position.localScale = Vector3.one;

                ParameterInfo[] parameters = attachItem.GetParameters();
                // Overloads are handled as in AttachNonArmorVisual, except that the fifth argument
                // is true here.
                object[] arguments = parameters.Length == 6
                    ? new object[] { hash, variant, position, false, true, quality }
                    : new object[] { hash, variant, position, false, true };
                GameObject visual = attachItem.Invoke(vis, arguments) as GameObject;
                Transform attachment = position;
                if (parameters.Length >= 3 && parameters[2].ParameterType.IsByRef)
                {
                    Transform native = arguments[2] as Transform;
                    if (native != null && native != null) attachment = native;
                }
                if (visual == null)
                {
                    UnityEngine.Object.Destroy(rotationRoot);
                    CyviLioPlugin.Log("Hip weapon AttachItem returned null: prefab=" + prefabName + ", hash=" + hash.ToString());
                    return null;
                }
                if (visual.transform.parent != attachment)
                {
                    visual.transform.SetParent(attachment, false);
                }
                // Example: a visual with local scale 1 and config scale 0.5 ends at 0.5. This
                // clamp, 0.05–5, is wider than the config's 0.1–2 range.
                float scale = Mathf.Clamp(config != null ? config.Scale.Value : 1f, 0.05f, 5f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, Vector3.one * scale);

                CyviLioPlugin.Log("Hip weapon attached using HipWeapons-style joint: prefab=" + prefabName + ", anchor=" + hipAnchor.name + ", channel=" + appearanceChannel.ToString() + ", joint=" + attachment.name);
                List<GameObject> result = new List<GameObject>();
                result.Add(rotationRoot);
                result.Add(visual);
                return result;
            }
            catch (TargetInvocationException error)
            {
                if (rotationRoot != null)
                {
                    UnityEngine.Object.Destroy(rotationRoot);
                }
                Exception inner = error.InnerException ?? error;
                CyviLioPlugin.Log("Hip weapon AttachItem failed: " + prefabName + ": " + inner.GetType().Name + ": " + inner.Message);
                return null;
            }
            catch (Exception error)
            {
                if (rotationRoot != null)
                {
                    UnityEngine.Object.Destroy(rotationRoot);
                }
                CyviLioPlugin.Log("Hip weapon AttachItem failed: " + prefabName + ": " + error.GetType().Name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first visible waist entry whose prefab matches exactly, or null.
        /// </summary>
        private static LanmelinAppearanceEntry FindVisibleRegisteredEntry(string prefab)
        {
            for (int inventoryOrdinal = 0; inventoryOrdinal < LanmelinAppearanceController.WaistCount; inventoryOrdinal++)
            {
                LanmelinAppearanceEntry candidate = LanmelinAppearanceController.GetWaistEntry(inventoryOrdinal);
                if (candidate != null && !candidate.Hidden && string.Equals(candidate.Prefab, prefab, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Destroys only channel 0's appearance visuals and keeps its hash. RefreshAll's
        /// missing-visual check re-attaches them on a later refresh when an entry is still wanted
        /// and the retry time has passed.
        /// </summary>
        private static void ClearBrinolixLight(VisEquipment vis)
        {
            if (vis == null)
            {
                return;
            }
            State state;
            if (!States.TryGetValue(vis, out state))
            {
                return;
            }
            if (state.Instances.Length != 0)
            {
                DestroyInstances(vis, state.Instances[0]);
                state.Instances[0].Clear();
            }
        }

        /// <summary>
        /// Attaches a light prefab to the back slot with quality 1, applies the light config, and
        /// appends the result to channel 0's appearance list so it is destroyed with that channel.
        /// Failures, including a null entry, are logged and leave the channel unchanged.
        /// </summary>
        private static void AttachBrinolixLight(VisEquipment vis, LanmelinAppearanceEntry entry)
        {
            try
            {
                MethodInfo attachBackItem = ResolveAttachBackItemMethod();
                if (attachBackItem == null)
                {
                    return;
                }
                int hash = entry.Prefab.GetStableHashCode();
                GameObject created = attachBackItem.Invoke(vis, new object[] { hash, Mathf.Max(0, entry.Variant), false, 1 }) as GameObject;
                if (created == null)
                {
                    return;
                }
                LanmelinEquipmentSlotAppearanceLightConfig.Apply(created);
                States.GetOrCreateValue(vis).Instances[0].Add(created);
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Other visual LanmelinLight attach failed: " + error.Message);
            }
        }

        /// <summary>
        /// Calls VisEquipment.UpdateLodgroup by reflection, looking the method up on every call;
        /// any failure is ignored.
        /// </summary>
        private static void RefreshLodGroup(VisEquipment vis)
        {
            if (vis == null)
            {
                return;
            }
            try
            {
                MethodInfo updateLod = AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup");
                if (updateLod != null)
                {
                    updateLod.Invoke(vis, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Destroys every tracked visual of a VisEquipment and removes its State, so the next
        /// refresh starts from a fresh State with int.MinValue hashes.
        /// </summary>
        internal static void Clear(VisEquipment vis)
        {
            if (vis == null)
            {
                return;
            }
            State state;
            if (!States.TryGetValue(vis, out state))
            {
                return;
            }
            for (int waistIndex = 0; waistIndex < state.WaistInstances.Length; waistIndex++)
            {
                DestroyInstances(vis, state.WaistInstances[waistIndex]);
                state.WaistInstances[waistIndex].Clear();
            }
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
        /// Visuals for one inventory-equipped utility outside the slots, keyed by the item object.
        /// Hash starts at int.MinValue, so the first reconciliation always attaches.
        /// </summary>
        private sealed class OverflowUtilityVisualState
        {
            internal ItemDrop.ItemData Item;
            internal readonly List<GameObject> Instances = new List<GameObject>();
            internal int Hash = int.MinValue;
            internal int Variant;
            internal int Quality;
            internal float RetryAfter;
        }

        /// <summary>
        /// Per-VisEquipment bookkeeping: 7 appearance channels (0–5 follow the utility slots, 6 the
        /// trinket), 6 real-equipment channels, overflow entries and 8 waist channels. Hashes start
        /// at int.MinValue, so the first refresh sees a change even for an empty channel whose
        /// desired hash is 0. A retry time of 0 means no wait.
        /// </summary>
        private sealed class State
        {
            internal readonly List<GameObject>[] Instances = new List<GameObject>[] { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
            internal readonly int[] Hash = new int[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue };
            internal readonly int[] Variant = new int[7];
            internal readonly int[] Quality = new int[7];
            internal readonly List<GameObject>[] EquipmentInstances = new List<GameObject>[] { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
            internal readonly int[] EquipmentHash = new int[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue };
            internal readonly int[] EquipmentVariant = new int[6];
            internal readonly int[] EquipmentQuality = new int[6];
            internal readonly float[] EquipmentRetryAfter = new float[6];
            internal readonly float[] AppearanceRetryAfter = new float[7];
            internal readonly List<OverflowUtilityVisualState> OverflowUtilityVisuals = new List<OverflowUtilityVisualState>();
            internal readonly string[] HipConfigStamp = new string[7];
            internal readonly List<GameObject>[] WaistInstances = Enumerable.Range(0, 8).Select(_ => new List<GameObject>()).ToArray();
            internal readonly int[] WaistHash = Enumerable.Repeat(int.MinValue, 8).ToArray();
            internal readonly int[] WaistVariant = new int[8];
            internal readonly int[] WaistQuality = new int[8];
            internal readonly string[] WaistConfigStamp = new string[8];
            /// <summary>
            /// True from entering until leaving a displayed VRM state; set by
            /// SuppressUtilityVisualsForDisplayedVrm and cleared in RefreshAll.
            /// </summary>
            internal bool VrmVisualMode;
        }

        /// <summary>
        /// The seven bound config entries for one hip weapon prefab; GetHipWeaponConfig fills every
        /// field when it creates the object.
        /// </summary>
        internal sealed class HipWeaponVisualConfig
        {
            internal BepInEx.Configuration.ConfigEntry<float> Scale;
            internal BepInEx.Configuration.ConfigEntry<float> OffsetX;
            internal BepInEx.Configuration.ConfigEntry<float> OffsetY;
            internal BepInEx.Configuration.ConfigEntry<float> OffsetZ;
            internal BepInEx.Configuration.ConfigEntry<float> RotationX;
            internal BepInEx.Configuration.ConfigEntry<float> RotationY;
            internal BepInEx.Configuration.ConfigEntry<float> RotationZ;
        }

        /// <summary>
        /// Finds VisEquipment.AttachArmor. It prefers a three-int overload and otherwise keeps the
        /// last two-int overload seen. Callers build arguments from the resolved parameter count.
        /// </summary>
        private static MethodInfo ResolveAttachArmorMethod()
        {
            if (AttachArmorMethod != null)
            {
                return AttachArmorMethod;
            }
            try
            {
                MethodInfo[] methods = typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                MethodInfo fallback = null;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "AttachArmor")
                    {
                        continue;
                    }
                    ParameterInfo[] p = method.GetParameters();
                    if (p.Length == 3 && p.All(x => x.ParameterType == typeof(int)))
                    {
                        AttachArmorMethod = method;
                        return AttachArmorMethod;
                    }
                    if (p.Length == 2 && p.All(x => x.ParameterType == typeof(int)))
                    {
                        fallback = method;
                    }
                }
                AttachArmorMethod = fallback;
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Other appearance AttachArmor method resolve failed: " + error.Message);
            }
            return AttachArmorMethod;
        }

        /// <summary>
        /// Finds the AttachBackItem(int, int, bool, int) overload. Other shapes are ignored, and
        /// null is returned when none matches.
        /// </summary>
        private static MethodInfo ResolveAttachBackItemMethod()
        {
            if (AttachBackItemMethod != null)
            {
                return AttachBackItemMethod;
            }
            try
            {
                MethodInfo[] methods = typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "AttachBackItem")
                    {
                        continue;
                    }
                    ParameterInfo[] p = method.GetParameters();
                    if (p.Length == 4 && p[0].ParameterType == typeof(int) && p[1].ParameterType == typeof(int) && p[2].ParameterType == typeof(bool) && p[3].ParameterType == typeof(int))
                    {
                        AttachBackItemMethod = method;
                        return AttachBackItemMethod;
                    }
                }
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Other appearance AttachBackItem method resolve failed: " + error.Message);
            }
            return AttachBackItemMethod;
        }

        /// <summary>
        /// Finds an AttachItem returning GameObject with parameters (int, int, Transform or ref
        /// Transform, bool, bool, and optionally int). A by-value Transform overload is returned
        /// immediately. A by-ref one is kept only as a fallback when no by-value overload exists.
        /// </summary>
        private static MethodInfo ResolveAttachItemMethod()
        {
            if (AttachItemMethod != null)
            {
                return AttachItemMethod;
            }
            try
            {
                MethodInfo[] methods = typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                MethodInfo byRefFallback = null;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "AttachItem" || method.ReturnType != typeof(GameObject))
                    {
                        continue;
                    }
                    ParameterInfo[] p = method.GetParameters();
                    if ((p.Length != 5 && p.Length != 6) || p[0].ParameterType != typeof(int) || p[1].ParameterType != typeof(int))
                    {
                        continue;
                    }
                    Type parent = p[2].ParameterType;
                    bool byRef = parent.IsByRef;
                    if (byRef)
                    {
                        parent = parent.GetElementType();
                    }
                    if (parent != typeof(Transform) || p[3].ParameterType != typeof(bool) || p[4].ParameterType != typeof(bool) || (p.Length == 6 && p[5].ParameterType != typeof(int)))
                    {
                        continue;
                    }
                    if (byRef)
                    {
                        byRefFallback = method;
                        continue;
                    }
                    AttachItemMethod = method;
                    return AttachItemMethod;
                }
                AttachItemMethod = byRefFallback;
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Hip appearance AttachItem method resolve failed: " + error.Message);
            }
            return AttachItemMethod;
        }

        /// <summary>
        /// Finds the belt anchor. It first looks for a child named like attach_utility, with names
        /// tried in list order. Next it takes a Transform field whose name has "utility" plus
        /// "attach" or "joint" but not "item". Finally it falls back to the general FindAttachJoint
        /// search for the utility socket.
        /// </summary>
        private static Transform FindBeltUtilityAnchor(VisEquipment vis)
        {
            if (vis == null)
            {
                return null;
            }
            try
            {
                Transform[] transforms = vis.transform.GetComponentsInChildren<Transform>(true);
                string[] preferred = new string[] { "attach_utility", "attachutility", "utility_attach", "utilityattach" };
                for (int i = 0; i < preferred.Length; i++)
                {
                    for (int j = 0; j < transforms.Length; j++)
                    {
                        if (string.Equals(transforms[j].name, preferred[i], StringComparison.OrdinalIgnoreCase))
                        {
                            return transforms[j];
                        }
                    }
                }
                FieldInfo[] fields = typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (!typeof(Transform).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    string name = field.Name.ToLowerInvariant();
                    if (!name.Contains("utility") || (!name.Contains("attach") && !name.Contains("joint")) || name.Contains("item"))
                    {
                        continue;
                    }
                    try
                    {
                        Transform value = field.GetValue(vis) as Transform;
                        if (value != null)
                        {
                            return value;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return FindAttachJoint(vis, null);
        }

        /// <summary>
        /// Finds the socket an item attaches to, using its lowercased attach override as the
        /// preferred word, "utility" by default. A Transform field whose name has that word plus
        /// "item", "attach" or "joint" wins. For "utility", any field containing it is the
        /// fallback. Otherwise children are searched by candidate names. Example: an override of
        /// Helmet then tries children named attach_helmet, helmet, helmetitem and helmet_item.
        /// </summary>
        private static Transform FindAttachJoint(VisEquipment vis, UnityEngine.GameObject prefab)
        {
            if (vis == null)
            {
                return null;
            }
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.ItemType attachOverride = ItemDrop.ItemData.ItemType.None;
            try
            {
                if (item != null && item.m_itemData != null)
                {
                    attachOverride = item.m_itemData.m_shared.m_attachOverride;
                }
            }
            catch
            {
            }
            string preferred = attachOverride != ItemDrop.ItemData.ItemType.None ? attachOverride.ToString().ToLowerInvariant() : "utility";
            FieldInfo[] fields = typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Transform utilityFallback = null;
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (!typeof(Transform).IsAssignableFrom(field.FieldType))
                {
                    continue;
                }
                string name = field.Name.ToLowerInvariant();
                Transform value = null;
                try
                {
                    value = field.GetValue(vis) as Transform;
                }
                catch
                {
                }
                if (value == null)
                {
                    continue;
                }
                if (name.Contains(preferred) && (name.Contains("item") || name.Contains("attach") || name.Contains("joint")))
                {
                    return value;
                }
                if (utilityFallback == null && preferred == "utility" && name.Contains("utility"))
                {
                    utilityFallback = value;
                }
            }
            if (utilityFallback != null)
            {
                return utilityFallback;
            }
            // Sockets not stored in VisEquipment fields are searched by name in the
            // visual hierarchy and then under the VisEquipment itself.
            string[] transformNames = preferred == "utility"
                ? new string[] { "utility", "utilityitem", "utility_item", "attach_utility", "attachutility" }
                : new string[] { "attach_" + preferred, preferred, preferred + "item", preferred + "_item" };
            Transform visualRoot = null;
            try
            {
                FieldInfo visualField = AccessTools.Field(typeof(VisEquipment), "m_visual");
                object visual = visualField != null ? visualField.GetValue(vis) : null;
                GameObject visualObject = visual as GameObject;
                if (visualObject != null)
                {
                    visualRoot = visualObject.transform;
                }
                else
                {
                    Component visualComponent = visual as Component;
                    if (visualComponent != null)
                    {
                        visualRoot = visualComponent.transform;
                    }
                }
            }
            catch
            {
            }
            // The VisEquipment transform is searched only once, even when m_visual is the same
            // transform.
            Transform[] roots = visualRoot != null && visualRoot != vis.transform
                ? new Transform[] { visualRoot, vis.transform }
                : new Transform[] { vis.transform };
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                Transform root = roots[rootIndex];
                if (root == null)
                {
                    continue;
                }
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int nameIndex = 0; nameIndex < transformNames.Length; nameIndex++)
                {
                    for (int transformIndex = 0; transformIndex < transforms.Length; transformIndex++)
                    {
                        if (string.Equals(transforms[transformIndex].name, transformNames[nameIndex], StringComparison.OrdinalIgnoreCase))
                        {
                            return transforms[transformIndex];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Attaches a real or appearance item and returns its root objects, or null on failure with
        /// one log per key. LanmelinLight tries AttachBackItem first. Utility items and items with
        /// an attach override try native AttachItem under a mod joint at FindAttachJoint's socket.
        /// Everything else, and any case where the joint attach failed, falls back to AttachArmor.
        /// </summary>
        private static List<GameObject> AttachArmor(VisEquipment vis, int hash, int variant, int quality, string prefabName)
        {
            try
            {
                if (vis == null || hash == 0)
                {
                    return null;
                }
                GameObject prefab = null;
                try { prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null; }
                catch { }
                ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = null;
                try { shared = itemDrop != null && itemDrop.m_itemData != null ? itemDrop.m_itemData.m_shared : null; }
                catch { }

                // If the back-item attach is unavailable or yields nothing, the light falls
                // through to the general paths below.
                if (string.Equals(prefabName, "LanmelinLight", StringComparison.Ordinal))
                {
                    MethodInfo attachBackItem = ResolveAttachBackItemMethod();
                    if (attachBackItem != null)
                    {
                        GameObject light = attachBackItem.Invoke(vis, new object[] { hash, variant, false, quality }) as GameObject;
                        if (light != null)
                        {
                            return new List<GameObject>() { light };
                        }
                    }
                }

                bool isUtilityItem = false;
                try { isUtilityItem = shared != null && (shared.m_itemType == ItemDrop.ItemData.ItemType.Utility || shared.m_attachOverride != ItemDrop.ItemData.ItemType.None); }
                catch { }

                // Utility items and items with an attach override go through native AttachItem
                // under an isolated joint; everything else falls back to AttachArmor.
                MethodInfo attachItem = ResolveAttachItemMethod();
                if (isUtilityItem && attachItem != null)
                {
                    Transform socket = FindAttachJoint(vis, prefab);
                    if (socket != null)
                    {
                        GameObject attachJoint = CreateIsolatedAttachJoint(socket, prefabName);
                        if (attachJoint != null)
                        {
                            GameObject visual;
                            try
                            {
                                visual = attachItem.GetParameters().Length == 6
                                    ? attachItem.Invoke(vis, new object[] { hash, variant, attachJoint.transform, false, false, quality }) as GameObject
                                    : attachItem.Invoke(vis, new object[] { hash, variant, attachJoint.transform, false, false }) as GameObject;
                            }
                            catch { UnityEngine.Object.Destroy(attachJoint); throw; }
                            if (visual != null)
                            {
                                return new List<GameObject>() { attachJoint, visual };
                            }
                            // A null visual destroys the empty joint and drops through to the
                            // AttachArmor fallback.
                            UnityEngine.Object.Destroy(attachJoint);
                        }
                    }
                    else
                    {
                        LogAttachFailureOnce("joint:" + prefabName + ":" + hash, "Other visual AttachItem joint not found: prefab=" + prefabName + ", hash=" + hash + "; searched the native m_visual hierarchy.");
                    }
                }

                MethodInfo method = ResolveAttachArmorMethod();
                if (method != null)
                {
                    ParameterInfo[] p = method.GetParameters();
                    // Arguments follow the resolved overload's parameter count; any other count
                    // yields no result.
                    object result = p.Length == 3
                        ? method.Invoke(vis, new object[] { hash, variant, quality })
                        : p.Length == 2 ? method.Invoke(vis, new object[] { hash, variant }) : null;
                    List<GameObject> created = result as List<GameObject>;
                    if (created != null && created.Any(x => x != null))
                    {
                        List<GameObject> usable = created.Where(x => x != null).ToList();
                        // Native utility results get mod joints, like the AttachItem path, and the
                        // Valkyr root logic recognizes those joints by name.
                        if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
                        {
                            return WrapNativeUtilityInstances(usable, prefabName);
                        }
                        return usable;
                    }
                }
                LogAttachFailureOnce("native-attach:" + prefabName + ":" + hash,
                    string.Format("Other visual attach produced no native instance: prefab={0}, hash={1}, variant={2}, quality={3}.", prefabName, hash, variant, quality));
                return null;
            }
            catch (TargetInvocationException error)
            {
                Exception inner = error.InnerException ?? error;
                LogAttachFailureOnce("attach-ex:" + prefabName + ":" + hash, "Other appearance visual attach failed: " + inner.GetType().Name + ": " + inner.Message);
                return null;
            }
            catch (Exception error)
            {
                LogAttachFailureOnce("attach-ex:" + prefabName + ":" + hash, "Other appearance visual attach failed: " + error.GetType().Name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Places each native instance under a new mod joint beneath its current parent. With
        /// worldPositionStays=false the instance keeps its local values, and its pose does not
        /// change because the joint sits at identity. Instances without a parent, or whose joint
        /// fails, are returned unwrapped. The output pairs joints with instances: [joint0, inst0,
        /// joint1, inst1].
        /// </summary>
        private static List<GameObject> WrapNativeUtilityInstances(List<GameObject> nativeInstances, string prefabName)
        {
            List<GameObject> wrapped = new List<GameObject>();
            if (nativeInstances == null)
            {
                return wrapped;
            }
            for (int index = 0; index < nativeInstances.Count; index++)
            {
                GameObject instance = nativeInstances[index];
                if (instance == null)
                {
                    continue;
                }
                Transform nativeParent = instance.transform.parent;
                if (nativeParent == null)
                {
                    wrapped.Add(instance);
                    continue;
                }
                GameObject joint = CreateIsolatedAttachJoint(nativeParent, prefabName + "_" + index.ToString());
                if (joint == null)
                {
                    wrapped.Add(instance);
                    continue;
                }
                instance.transform.SetParent(joint.transform, false);
                wrapped.Add(joint);
                wrapped.Add(instance);
            }
            return wrapped;
        }

        /// <summary>
        /// Creates the mod joint under a native socket. Its name prefix is the marker that
        /// GetValkyrHandleRoots and ReparentListedVisualsToValkyr use to recognize mod joints, so
        /// changing it changes how those methods treat the joint. A null prefab name gives the
        /// suffix "Item".
        /// </summary>
        private static GameObject CreateIsolatedAttachJoint(Transform nativeJoint, string prefabName)
        {
            if (nativeJoint == null)
            {
                return null;
            }
            try
            {
                // A separate mod-owned joint at identity under the native socket.
                GameObject joint = new GameObject("LanmelinOtherVisualJoint_" + (prefabName ?? "Item"));
                Transform jointTransform = joint.transform;
                jointTransform.SetParent(nativeJoint, false);
                jointTransform.localPosition = Vector3.zero;
                jointTransform.localRotation = Quaternion.identity;
                jointTransform.localScale = Vector3.one;
                return joint;
            }
            catch (Exception error)
            {
                CyviLioPlugin.Log("Other visual isolated joint creation failed: " + error.GetType().Name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Collects the GameObject instance ids of the root and all its descendants, inactive ones
        /// included. On error the partial set is returned.
        /// </summary>
        private static HashSet<int> CaptureTransformInstanceIds(Transform root)
        {
            HashSet<int> ids = new HashSet<int>();
            if (root == null)
            {
                return ids;
            }
            try
            {
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] != null)
                    {
                        ids.Add(transforms[i].gameObject.GetInstanceID());
                    }
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Records objects that appeared under the Valkyr visual since the snapshot, excluding the
        /// source and everything under it. Only the topmost new objects are kept: an object with a
        /// new ancestor below visualRoot is skipped, since destroying the ancestor removes it too.
        /// Results are appended without duplicates to ValkyrDerivedVisuals for the source.
        /// </summary>
        private static void TrackValkyrDerivedVisuals(GameObject source, Transform visualRoot, HashSet<int> before)
        {
            if (source == null || visualRoot == null || before == null)
            {
                return;
            }
            try
            {
                Transform[] after = visualRoot.GetComponentsInChildren<Transform>(true);
                HashSet<int> added = new HashSet<int>();
                for (int i = 0; i < after.Length; i++)
                {
                    Transform candidate = after[i];
                    if (candidate == null)
                    {
                        continue;
                    }
                    int id = candidate.gameObject.GetInstanceID();
                    if (!before.Contains(id) && !candidate.IsChildOf(source.transform) && candidate != source.transform)
                    {
                        added.Add(id);
                    }
                }
                if (added.Count == 0)
                {
                    return;
                }
                List<GameObject> roots = new List<GameObject>();
                for (int i = 0; i < after.Length; i++)
                {
                    Transform candidate = after[i];
                    if (candidate == null)
                    {
                        continue;
                    }
                    int id = candidate.gameObject.GetInstanceID();
                    if (!added.Contains(id))
                    {
                        continue;
                    }
                    Transform parent = candidate.parent;
                    bool nestedInAdded = false;
                    while (parent != null && parent != visualRoot)
                    {
                        if (added.Contains(parent.gameObject.GetInstanceID()))
                        {
                            nestedInAdded = true;
                            break;
                        }
                        parent = parent.parent;
                    }
                    if (!nestedInAdded)
                    {
                        roots.Add(candidate.gameObject);
                    }
                }
                if (roots.Count == 0)
                {
                    return;
                }
                int sourceId = source.GetInstanceID();
                List<GameObject> tracked;
                if (!ValkyrDerivedVisuals.TryGetValue(sourceId, out tracked))
                {
                    tracked = new List<GameObject>();
                    ValkyrDerivedVisuals[sourceId] = tracked;
                }
                for (int i = 0; i < roots.Count; i++)
                {
                    if (roots[i] != null && !tracked.Contains(roots[i]))
                    {
                        tracked.Add(roots[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Records the entries Handle left in its list argument other than the source, so outputs
        /// returned that way are destroyed with the source.
        /// </summary>
        private static void TrackValkyrHandleListOutputs(GameObject source, List<GameObject> handleRoots)
        {
            if (source == null || handleRoots == null)
            {
                return;
            }
            try
            {
                int sourceId = source.GetInstanceID();
                List<GameObject> tracked;
                if (!ValkyrDerivedVisuals.TryGetValue(sourceId, out tracked))
                {
                    tracked = new List<GameObject>();
                    ValkyrDerivedVisuals[sourceId] = tracked;
                }
                for (int i = 0; i < handleRoots.Count; i++)
                {
                    GameObject outputRoot = handleRoots[i];
                    if (outputRoot == null || outputRoot == source)
                    {
                        continue;
                    }
                    if (!tracked.Contains(outputRoot))
                    {
                        tracked.Add(outputRoot);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys each object in the list after removing it from the VisEquipment's LOD group
        /// through Utils.RemoveFromLodgroup. Objects derived from an instance by Handle are
        /// destroyed first and their record removed. Null or destroyed entries are skipped. Each
        /// step swallows its own errors, so one bad object does not stop the rest. Unity defers
        /// Object.Destroy to the end of the frame, so callers clear the list themselves.
        /// </summary>
        private static void DestroyInstances(VisEquipment vis, List<GameObject> instances)
        {
            if (instances == null)
            {
                return;
            }
            LODGroup lodGroup = null;
            try
            {
                if (LodGroupField == null)
                {
                    LodGroupField = AccessTools.Field(typeof(VisEquipment), "m_lodGroup");
                }
                if (LodGroupField != null)
                {
                    lodGroup = LodGroupField.GetValue(vis) as LODGroup;
                }
            }
            catch
            {
            }
            foreach (GameObject instance in instances)
            {
                // An instance id of 0 stands for "no id", so a null entry never matches a derived
                // record.
                int instanceId = 0;
                try
                {
                    if (instance != null)
                    {
                        instanceId = instance.GetInstanceID();
                    }
                }
                catch
                {
                }

                List<GameObject> derived;
                if (instanceId != 0 && ValkyrDerivedVisuals.TryGetValue(instanceId, out derived))
                {
                    for (int i = 0; i < derived.Count; i++)
                    {
                        GameObject derivedInstance = derived[i];
                        if (derivedInstance == null || derivedInstance == instance)
                        {
                            continue;
                        }
                        try
                        {
                            if (lodGroup != null)
                            {
                                if (RemoveFromLodGroupMethod == null)
                                {
                                    RemoveFromLodGroupMethod = AccessTools.Method(typeof(global::Utils), "RemoveFromLodgroup", new Type[] { typeof(LODGroup), typeof(GameObject) });
                                }
                                RemoveFromLodGroupMethod?.Invoke(null, new object[] { lodGroup, derivedInstance });
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            UnityEngine.Object.Destroy(derivedInstance);
                        }
                        catch
                        {
                        }
                    }
                    ValkyrDerivedVisuals.Remove(instanceId);
                }

                if (instance == null)
                {
                    continue;
                }
                try
                {
                    if (lodGroup != null)
                    {
                        if (RemoveFromLodGroupMethod == null)
                        {
                            RemoveFromLodGroupMethod = AccessTools.Method(typeof(global::Utils), "RemoveFromLodgroup", new Type[] { typeof(LODGroup), typeof(GameObject) });
                        }
                        RemoveFromLodGroupMethod?.Invoke(null, new object[] { lodGroup, instance });
                    }
                }
                catch
                {
                }
                try
                {
                    UnityEngine.Object.Destroy(instance);
                }
                catch
                {
                }
            }
        }
    }
}
