namespace CyviLio;

[HarmonyLib.HarmonyPatch(typeof(Player), "SetPVP")]
[HarmonyLib.HarmonyPriority(2000)]
internal static class LanmelinBlockPvpWhilePanelDraggingPatch
{
  private static bool Prefix(Player __instance)
  {
    if (
      (UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer
      && LanmelinOverlayPanelDragCapture.IsDragging
      && InventoryGui.IsVisible()
    )
      return false;

    return true;
  }
}
