namespace CyviLio;

#if false // repeated in another built file (see README)
internal enum LanmelinOverlayDragOwner
{
  None,
  SlotGrid,
  HelmetPanel,
  NativeWindow,
  MagicBarShadow,
  EquipmentContainer
}
#endif

internal static class LanmelinOverlayPanelDragCapture
{
  internal static bool IsDragging => owner != LanmelinOverlayDragOwner.None;

  internal static LanmelinOverlayDragOwner Owner => owner;

  internal static bool IsOther(LanmelinOverlayDragOwner requested)
  {
    return IsDragging && owner != requested;
  }

  internal static bool TryBegin(LanmelinOverlayDragOwner requested)
  {
    if (requested == LanmelinOverlayDragOwner.None)
      return false;

    if (owner != LanmelinOverlayDragOwner.None && owner != requested)
      return false;

    owner = requested;
    return true;
  }

  internal static void End(LanmelinOverlayDragOwner requested)
  {
    if (owner == requested)
      owner = LanmelinOverlayDragOwner.None;
  }

  internal static void ReleaseForExternalIMGUI()
  {
    if (owner != LanmelinOverlayDragOwner.None)
      UnityEngine.GUIUtility.hotControl = 0;

    owner = LanmelinOverlayDragOwner.None;
    try
    {
      LanmelinNativeInventoryFocusSuppressor.Restore();
    }
    catch
    {
    }
  }

  internal static void Reset()
  {
    owner = LanmelinOverlayDragOwner.None;
    UnityEngine.GUIUtility.hotControl = 0;
    LanmelinNativeInventoryFocusSuppressor.Restore();
  }

  private static LanmelinOverlayDragOwner owner = LanmelinOverlayDragOwner.None;
}
