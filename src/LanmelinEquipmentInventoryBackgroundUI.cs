/*
 * Each Update while the inventory is visible, reads two private InventoryGui sizes by reflection
 * and resizes the player panel's height to the sum described below when it differs.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    // Compensa a altura do painel do jogador: m_playerHeight + 5 * m_invGridHeight.
    internal static class LanmelinEquipmentInventoryBackgroundUI
    {
        /// <summary>
        /// Null if the field is not found; the height then reads as 0 and Update makes no change.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PlayerHeightField =
            HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_playerHeight");

        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || gui.m_player == null || !InventoryGui.IsVisible())
            {
                return;
            }

            try
            {
                // Both values come from private fields, so they are converted to float with
                // Convert.ToSingle.
                float playerHeight = PlayerHeightField != null ? Convert.ToSingle(PlayerHeightField.GetValue(gui)) : 0f;
                float invGridHeight = InvGridHeightField != null ? Convert.ToSingle(InvGridHeightField.GetValue(gui)) : 0f;

                if (playerHeight <= 0f || invGridHeight <= 0f)
                {
                    return; // ainda nao inicializado pelo vanilla
                }

                // Example: a player height of 400 and a grid row height of 70 give 400 + 350 =
                // 750.
                float expected = playerHeight + 5f * invGridHeight;

                Vector2 size = gui.m_player.sizeDelta;
                // Only the height changes; the width in sizeDelta is written back unchanged.
                if (!Mathf.Approximately(size.y, expected))
                {
                    size.y = expected;
                    gui.m_player.sizeDelta = size;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static readonly fields initialize in text order before Update first runs, so declaring
        /// this after its use is harmless.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InvGridHeightField =
            AccessTools.Field(typeof(InventoryGui), "m_invGridHeight");
    }
}
