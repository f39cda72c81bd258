/*
 * Harmony patches that change how the local player's worn gear is drawn by hooking the game's
 * equipment visual setters. Prefixes rewrite the `ref` arguments (item hash, cape variant, trinket
 * name) before the native setter runs, so the game itself draws the substituted look. A postfix on
 * the shoulder setter hides the cape again after the native code has drawn it. Setup and update
 * postfixes push the belt-strength visual into its native channel and refresh the extra utility
 * visuals. They use the full refresh for the player's own `VisEquipment` and a preview refresh for
 * any other instance.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace CyviLio
{
    /// <summary>
    /// Runs after `SetupVisEquipment`. The `visEq` passed in may be the player's own instance or a
    /// separate one, so the postfix decides which refresh applies.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    static class LanmelinOtherUtilityVisualSetupPatch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            Player player = __instance as Player;
            // A humanoid that is not a `Player` casts to null, so other characters and remote
            // players leave here.
            if (player != Player.m_localPlayer || visEq == null) return;

            VisEquipment playerVisual = null;
            try
            {
                // Reads the private `m_visEquipment` field by reflection. If the field is missing
                // or the read throws, `playerVisual` stays null and `visEq` is treated as a
                // preview.
                FieldInfo field = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                playerVisual = field != null ? field.GetValue(player) as VisEquipment : null;
            }
            catch { }

            LanmelinAppearanceController.ApplyBeltStrengthVisualToNativeChannel(player, visEq);
            // This is a reference comparison, so only the exact instance owned by the player gets
            // the full refresh.
            if (visEq == playerVisual)
            {
                LanmelinOtherUtilityVisuals.Refresh(player, visEq);
            }
            else
            {
                LanmelinOtherUtilityVisuals.RefreshPreview(visEq);
            }
        }
    }

    /// <summary>
    /// Fires after every visual update. The owner lookup below checks the same GameObject first and
    /// then its parents, so it also catches a `VisEquipment` that sits on a child object.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    static class LanmelinOtherUtilityVisualUpdatePatch
    {
        [HarmonyPostfix]
        static void Postfix(VisEquipment __instance)
        {
            Player player = __instance != null ? __instance.GetComponent<Player>() : null;
            if (player == null && __instance != null) player = __instance.GetComponentInParent<Player>();
            if (player == Player.m_localPlayer)
            {
                LanmelinAppearanceController.ApplyBeltStrengthVisualToNativeChannel(player, __instance);
                LanmelinOtherUtilityVisuals.Refresh(player, __instance);
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment))]
    static class LanmelinAppearanceVisualPatch
    {
        /// <summary>
        /// Returns null for a null `vis`. A `Player` on the same GameObject wins over one found
        /// further up the hierarchy.
        /// </summary>
        private static Player GetOwner(VisEquipment vis)
        {
            if (vis == null) return null;

            Player exactOwner = vis.GetComponent<Player>();
            if (exactOwner != null) return exactOwner;

            return vis.GetComponentInParent<Player>();
        }

        [HarmonyPatch("SetHelmetItem")]
        [HarmonyPrefix]
        static void SetHelmet(VisEquipment __instance, ref int itemHash)
        {
            // Substitution needs the appearance panel enabled, the local player as owner, and
            // either a real item in the matching slot or `AppearanceWithoutEquipment` set. With
            // nothing equipped and that option off, the native hash passes through unchanged.
            if (!CyviLioPlugin.ShowAppearancePanel.Value) return;
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer) return;
            if (ValheimAccess.GetEquipmentItem(player, "m_helmetItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplySimple(LanmelinAppearanceSlot.Head, ref itemHash);
            }
        }

        [HarmonyPatch("SetChestItem")]
        [HarmonyPrefix]
        static void SetChest(VisEquipment __instance, ref int itemHash)
        {
            if (!CyviLioPlugin.ShowAppearancePanel.Value) return;
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer) return;
            if (ValheimAccess.GetEquipmentItem(player, "m_chestItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplySimple(LanmelinAppearanceSlot.Chest, ref itemHash);
            }
        }

        [HarmonyPatch("SetLegItem")]
        [HarmonyPrefix]
        static void SetLegs(VisEquipment __instance, ref int itemHash)
        {
            if (!CyviLioPlugin.ShowAppearancePanel.Value) return;
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer) return;
            if (ValheimAccess.GetEquipmentItem(player, "m_legItem") != null || CyviLioPlugin.AppearanceWithoutEquipment.Value)
            {
                LanmelinAppearanceController.ApplySimple(LanmelinAppearanceSlot.Legs, ref itemHash);
            }
        }

        [HarmonyPatch("SetShoulderItem")]
        [HarmonyPrefix]
        static void SetCape(VisEquipment __instance, ref int itemHash, ref int variant)
        {
            // Cape hiding works even with the panel off. Only when the panel is disabled and the
            // cape is not explicitly hidden does the prefix stop early. Unlike the other prefixes,
            // this one null-checks the config entries.
            bool hiddenWithoutAppearancePanel = LanmelinAppearanceController.IsCapeExplicitlyHidden();
            if (CyviLioPlugin.ShowAppearancePanel == null || !CyviLioPlugin.ShowAppearancePanel.Value)
            {
                if (!hiddenWithoutAppearancePanel) return;
            }
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer) return;

            if (hiddenWithoutAppearancePanel
                || ValheimAccess.GetEquipmentItem(player, "m_shoulderItem") != null
                || (CyviLioPlugin.AppearanceWithoutEquipment != null && CyviLioPlugin.AppearanceWithoutEquipment.Value))
            {
                // Cape is the one channel that also carries a Valheim variant integer.
                LanmelinAppearanceController.ApplyCape(ref itemHash, ref variant);
            }
        }

        /// <summary>
        /// Runs after the native setter has built the shoulder visual, so a cape the game drew
        /// anyway is hidden again whenever the hide flag is set.
        /// </summary>
        [HarmonyPatch("SetShoulderItem")]
        [HarmonyPostfix]
        static void EnforceHiddenCapeAfterNativeSet(VisEquipment __instance)
        {
            try
            {
                Player player = GetOwner(__instance);
                if (player != Player.m_localPlayer || !LanmelinAppearanceController.IsCapeExplicitlyHidden()) return;
                LanmelinAppearanceController.ForceCapeVisualHidden(__instance, "VisEquipment.SetShoulderItem postfix");
            }
            catch (Exception exc)
            {
                // The failure is logged and swallowed, so an error here never propagates into the
                // game's setter.
                CyviLioPlugin.Log("[Appearance] Cape Hide postfix failed: " + exc.GetType().Name + ": " + exc.Message);
            }
        }

        [HarmonyPatch("SetTrinketItem")]
        [HarmonyPrefix]
        static void SetOtherTrinket(VisEquipment __instance, ref string name)
        {
            if (!CyviLioPlugin.ShowAppearancePanel.Value) return;
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer) return;
            // Trinkets have no `AppearanceWithoutEquipment` bypass; a trinket must actually be
            // equipped for the name to be replaced.
            if (ValheimAccess.GetEquipmentItem(player, "m_trinketItem") != null)
            {
                LanmelinAppearanceController.ApplyOtherTrinket(ref name);
            }
        }

        /// <summary>
        /// With `ShowUtilityItemGraphics` on, the hash becomes 0 unless the native utility item is
        /// the same object as the last equipped custom utility. For example, with belt A in the
        /// native slot and B last equipped as custom, A ≠ B, so the hash is 0. With nothing in the
        /// native slot, the hash is also 0.
        /// </summary>
        [HarmonyPatch("SetUtilityEquipped")]
        [HarmonyPrefix]
        static void ApplyUtilityGraphicsToggle(VisEquipment __instance, ref int hash)
        {
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer || player == null) return;

            if (CyviLioPlugin.ShowUtilityItemGraphics == null || !CyviLioPlugin.ShowUtilityItemGraphics.Value) return;

            ItemDrop.ItemData nativeUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            ItemDrop.ItemData customUtility = ExtraUtilityController.GetLastEquippedCustomUtility(player);
            if (nativeUtility == null || nativeUtility != customUtility)
            {
                hash = 0;
            }
        }

        [HarmonyPatch("SetUtilityItem")]
        [HarmonyPrefix]
        static void SetOtherUtility(VisEquipment __instance, ref int itemHash)
        {
            Player player = GetOwner(__instance);
            if (player != Player.m_localPlayer) return;

            // Applies the same rule as the `SetUtilityEquipped` prefix. The early return keeps the
            // zero hash from being replaced by the appearance substitution below.
            if (CyviLioPlugin.ShowUtilityItemGraphics != null && CyviLioPlugin.ShowUtilityItemGraphics.Value)
            {
                ItemDrop.ItemData nativeUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
                ItemDrop.ItemData customUtility = ExtraUtilityController.GetLastEquippedCustomUtility(player);
                if (nativeUtility == null || nativeUtility != customUtility)
                {
                    itemHash = 0;
                    return;
                }
            }

            // The utility appearance is applied whenever the panel is shown; unlike the armor
            // slots, no equipped-item check comes first.
            if (!CyviLioPlugin.ShowAppearancePanel.Value) return;

            LanmelinAppearanceController.ApplyOtherUtility(ref itemHash);
        }
    }

    /// <summary>
    /// Harmony still applies this patch because the method is named `Postfix`, but the empty body
    /// leaves `SetupEquipment` behaving as before.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
    static class LanmelinAppearanceSetupPatch
    {
        static void Postfix(Humanoid __instance)
        {
            // Appearance channels are observed from native SetHelmetItem, SetChestItem,
            // SetLegItem, SetShoulderItem, SetTrinketItem and SetUtilityItem.
            // No SetupEquipment snapshot is retained.
        }
    }
}
