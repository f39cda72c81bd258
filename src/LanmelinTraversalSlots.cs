/*
 * Harmony patches that, for the local player only, replace the item hashes or names Valheim's
 * VisEquipment is about to show with the player's chosen appearance, then re-apply belt and
 * utility visuals after visuals are rebuilt. The VisEquipment prefixes rewrite values by ref
 * before the game stores them, and each is gated by the ShowAppearancePanel setting. The two
 * postfixes run after setup and after each visual update, so the utility overlay is redrawn
 * whenever the game rebuilds the model. SetupVisEquipment tells the worn model apart from a
 * separate preview model, so each receives its own refresh.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    /// <summary>
    /// Runs after the game attaches a VisEquipment to a humanoid; the incoming visEq may be the
    /// player's own worn model or a separate preview model.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class LanmelinOtherUtilityVisualSetupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            Player player = __instance as Player;
            if(player != null && player == Player.m_localPlayer && visEq != null)
            {
                // If the reflection lookup fails or the field is missing, originalVisual stays
                // null, so a non-null visEq never matches and falls into the preview branch.
                VisEquipment originalVisual = null;
                try
                {
                    FieldInfo visualField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                    originalVisual = visualField != null ? visualField.GetValue(player) as VisEquipment : null;
                }
                catch
                {
                }

                // Valheim separately rebuilds the worn player model and the normal belt preview.
                // Mirror the matching utility inside either channel without mixing the two visuals.
                LanmelinAppearanceController.ApplyBeltStrengthVisualToNativeChannel(player, visEq);

                // Only the VisEquipment stored in the player's own m_visEquipment field is treated
                // as the worn model; any other instance passed for the local player is refreshed
                // as a preview without player state.
                if(visEq == originalVisual)
                {
                    LanmelinOtherUtilityVisuals.Refresh(player, visEq);
                }
                else
                {
                    LanmelinOtherUtilityVisuals.RefreshPreview(visEq);
                }
            }
        }
    }

    /// <summary>
    /// UpdateEquipmentVisuals can rebuild attached item objects, so the belt and utility visuals
    /// are re-applied after every update to keep them from being lost.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class LanmelinOtherUtilityVisualUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance)
        {
            // Owner lookup checks the component's own object first, then its parents; a
            // VisEquipment with no Player above it gets no owner and is skipped.
            Player owner = __instance != null ? __instance.GetComponent<Player>() : null;
            if(owner == null && __instance != null)
            {
                owner = __instance.GetComponentInParent<Player>();
            }

            if(owner != null && owner == Player.m_localPlayer)
            {
                LanmelinAppearanceController.ApplyBeltStrengthVisualToNativeChannel(owner, __instance);
                LanmelinOtherUtilityVisuals.Refresh(owner, __instance);
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment))]
    internal static class LanmelinAppearanceVisualPatch
    {
        /// <summary>
        /// Shared owner lookup for the prefixes: same object first, then parents, else null, in
        /// which case the prefix leaves the value unchanged.
        /// </summary>
        private static Player GetOwner(VisEquipment vis)
        {
            if(vis == null)
            {
                return null;
            }

            Player direct = vis.GetComponent<Player>();
            if(direct != null)
            {
                return direct;
            }

            Player parent = vis.GetComponentInParent<Player>();
            if(parent != null)
            {
                return parent;
            }

            return null;
        }

        /// <summary>
        /// Runs before the game stores itemHash, so the substituted hash is what gets loaded. It
        /// applies only while a helmet is equipped, unless AppearanceWithoutEquipment allows an
        /// override on an empty slot.
        /// </summary>
        [HarmonyPatch("SetHelmetItem")]
        [HarmonyPrefix]
        private static void SetHelmet(VisEquipment __instance, ref int itemHash)
        {
            if(!CyviLioPlugin.ShowAppearancePanel.Value)
            {
                return;
            }

            Player owner = GetOwner(__instance);
            if(owner == null || owner != Player.m_localPlayer)
            {
                return;
            }
            if(ValheimAccess.GetEquipmentItem(owner, "m_helmetItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplySimple(LanmelinAppearanceSlot.Head, ref itemHash);
            }

        }

        [HarmonyPatch("SetChestItem")]
        [HarmonyPrefix]
        private static void SetChest(VisEquipment __instance, ref int itemHash)
        {
            if(!CyviLioPlugin.ShowAppearancePanel.Value)
            {
                return;
            }

            Player owner = GetOwner(__instance);
            if(owner != Player.m_localPlayer)
            {
                return;
            }
            if(ValheimAccess.GetEquipmentItem(owner, "m_chestItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplySimple(LanmelinAppearanceSlot.Chest, ref itemHash);
            }

        }

        [HarmonyPatch("SetLegItem")]
        [HarmonyPrefix]
        private static void SetLegs(VisEquipment __instance, ref int itemHash)
        {
            if(!CyviLioPlugin.ShowAppearancePanel.Value)
            {
                return;
            }

            Player owner = GetOwner(__instance);
            if(owner != Player.m_localPlayer)
            {
                return;
            }
            if(ValheimAccess.GetEquipmentItem(owner, "m_legItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplySimple(LanmelinAppearanceSlot.Legs, ref itemHash);
            }

        }

        /// <summary>
        /// The cape override rewrites both the item hash and its variant, since a shoulder item's
        /// look depends on both values.
        /// </summary>
        [HarmonyPatch("SetShoulderItem")]
        [HarmonyPrefix]
        private static void SetCape(VisEquipment __instance, ref int itemHash, ref int variant)
        {
            if(!CyviLioPlugin.ShowAppearancePanel.Value)
            {
                return;
            }

            Player owner = GetOwner(__instance);
            if(owner != Player.m_localPlayer)
            {
                return;
            }
            if(ValheimAccess.GetEquipmentItem(owner, "m_shoulderItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplyCape(ref itemHash, ref variant);
            }
        }

        /// <summary>
        /// Unlike the armor slots, the trinket override applies only while a trinket is actually
        /// equipped; AppearanceWithoutEquipment is not consulted here.
        /// </summary>
        [HarmonyPatch("SetTrinketItem")]
        [HarmonyPrefix]
        private static void SetOtherTrinket(VisEquipment __instance, ref string name)
        {
            if(!CyviLioPlugin.ShowAppearancePanel.Value)
            {
                return;
            }

            Player owner = GetOwner(__instance);
            if(owner != Player.m_localPlayer)
            {
                return;
            }

            if(ValheimAccess.GetEquipmentItem(owner, "m_trinketItem") != null)
            {
                LanmelinAppearanceController.ApplyOtherTrinket(ref name);
            }
        }

        /// <summary>
        /// The utility override has no equipped-item check: for the local player, ApplyOtherUtility
        /// always gets the chance to rewrite the hash, even when the slot is empty.
        /// </summary>
        [HarmonyPatch("SetUtilityItem")]
        [HarmonyPrefix]
        private static void SetOtherUtility(VisEquipment __instance, ref int itemHash)
        {
            if(!CyviLioPlugin.ShowAppearancePanel.Value)
            {
                return;
            }

            Player owner = GetOwner(__instance);
            if(owner == null || owner != Player.m_localPlayer)
            {
                return;
            }

            LanmelinAppearanceController.ApplyOtherUtility(ref itemHash);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
    internal static class LanmelinAppearanceSetupPatch
    {
        private static void Postfix(Humanoid __instance)
        {
        }
    }
}
