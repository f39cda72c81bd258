/*
 * After InventoryGui.UpdateContainer, a pending reset first adopts vanilla's placement as the
 * stored position, then the container is raised and its stored position handled.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class EquipmentSlotsInventoryGuiUpdateContainerPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance != null && CyviLioPlugin.ContainerResetRequested)
            {
                LanmelinEquipmentContainerUI.ResetToNativePositionAfterUpdate(__instance);
            }

            LanmelinEquipmentContainerUI.ApplyAfterUpdateContainer(__instance);
        }
    }
}
