/*
 * Wraps InventoryGui.UpdateInventory for the local player: the inventory is prepared before
 * vanilla runs, and afterwards the equipment-slot grid is built, reconciled and refreshed, in that
 * order.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
    internal static class EquipmentSlotsInventoryGuiUpdateInventoryPatch
    {
        private static void Prefix()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            EquipmentSlotsGridUI.PrepareInventoryForVanillaUpdate(player);
        }

        private static void Postfix()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Nothing is rebuilt while the player, GUI or player grid is missing.
            if (player == null || gui == null || gui.m_playerGrid == null)
            {
                return;
            }

            EquipmentSlotsGridUI.BuildForPatch(gui);
            EquipmentSlotsGridUI.ReconcileBeforeVanillaRefresh(player);
            EquipmentSlotsGridUI.RefreshForInventoryUpdate(player, null);
        }
    }
}
