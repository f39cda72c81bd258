/*
 * Harmony prefix on Player.SetPVP that skips the call for the local player while an overlay panel
 * drag runs with the inventory open.
 */
namespace CyviLio;

[HarmonyLib.HarmonyPatch(typeof(Player), "SetPVP")]
[HarmonyLib.HarmonyPriority(2000)]
internal static class LanmelinBlockPvpWhilePanelDraggingPatch
{
  private static bool Prefix(Player __instance)
  {
    if (
      __instance == Player.m_localPlayer
      && LanmelinOverlayPanelDragCapture.IsDragging
      && InventoryGui.IsVisible()
    )
      return false;

    return true;
  }
}
