/*
 * Lets the player drag the inventory-screen panels with the mouse and keeps them where they were
 * left, storing anchored positions and scales in plugin config entries. Update schedules a
 * one-time capture of default positions shortly after the inventory opens and reapplies stored
 * positions while no drag runs. LateApply reapplies them again and refreshes the equipment UI.
 * OnGUI turns IMGUI mouse events into drags. Every per-panel lookup shares one index order, and
 * the shared drag capture stops two overlays from dragging at once.
 */
namespace CyviLio;

internal static class LanmelinNativeWindowMovement
{
  private const float HeaderHeight = 36f;
  private const string InventoryFieldName = "m_player";
  private const string InfoPanelFieldName = "m_infoPanel";
  private const string SkillsFieldName = "m_skillsDialog";
  private const string TrophiesFieldName = "m_trophiesPanel";
  private const string TextsFieldName = "m_textsDialog";
  private const string AchievementsFieldName = "m_achievementsPanel";
  private const string CraftingFieldName = "m_crafting";

  /// <summary>
  /// Index into the GetTargets array of the panel being dragged, or -1 when idle.
  /// </summary>
  private static int DragTarget = -1;
  private static bool Dragging;
  /// <summary>
  /// Unscaled time at which default positions get captured; a negative value means no capture is
  /// pending.
  /// </summary>
  private static float CaptureAt = -1f;
  /// <summary>
  /// Whether the inventory was visible on the previous Update, used to detect the frame it opens.
  /// </summary>
  private static bool WasVisible;
  /// <summary>
  /// Mouse position at drag start in DragParent local space; together with DragStartAnchored it
  /// turns mouse movement into a new anchored position.
  /// </summary>
  private static UnityEngine.Vector2 DragStartMouseLocal;
  private static UnityEngine.Vector2 DragStartAnchored;
  private static UnityEngine.RectTransform DragParent;

  internal static bool IsDragging => Dragging;

  internal static void Update()
  {
    InventoryGui gui = InventoryGui.instance;
    if (
      gui == null
      || gui.m_inventoryRoot == null
      || !InventoryGui.IsVisible()
    )
    {
      // Closing the inventory resets open detection and cancels any pending capture or active
      // drag, so the next open starts a fresh delay.
      WasVisible = false;
      CaptureAt = -1f;
      StopDragging();
      return;
    }

    if (!WasVisible)
    {
      WasVisible = true;
      // Defaults are captured 0.35 s after opening, giving the panels time to lay out. Unscaled
      // time keeps the delay running while the time scale is zero.
      CaptureAt = UnityEngine.Time.unscaledTime + 0.35f;
    }

    UnityEngine.RectTransform[] targets = GetTargets(gui);
    // Runs before the capture so that a position set by hand in config is kept rather than
    // overwritten by the panel's default.
    PromoteConfiguredPositions();

    if (CaptureAt >= 0f && UnityEngine.Time.unscaledTime >= CaptureAt)
    {
      // CaptureInitial skips panels that are already initialized, so only unset entries take the
      // live layout.
      for (int i = 0; i < targets.Length; i++)
        CaptureInitial(targets[i], i, GetInitialized(i));
      CaptureAt = -1f;
    }

    // Skipped during a drag, while OnGUI sets the dragged panel's position directly.
    if (!Dragging)
      ApplyAllStored(targets);
  }

  /// <summary>
  /// Second pass that reapplies stored positions and scales, then refreshes the equipment slot grid
  /// and reapplies the detached equipment container's position and scale. Each call is wrapped on
  /// its own, so a failure in one still lets the next run.
  /// </summary>
  internal static void LateApply()
  {
    InventoryGui gui = InventoryGui.instance;
    if (
      gui == null
      || gui.m_inventoryRoot == null
      || !InventoryGui.IsVisible()
    )
      return;

    ApplyAllStored(GetTargets(gui));
    try
    {
      if (Player.m_localPlayer != null)
        EquipmentSlotsGridUI.RefreshSlotElements(gui, Player.m_localPlayer);
    }
    catch
    {
    }
    try
    {
      LanmelinEquipmentContainerUI.ReapplyDetachedWorldPosition(gui);
    }
    catch
    {
    }
    try
    {
      LanmelinEquipmentContainerUI.ReapplyDetachedScale(gui);
    }
    catch
    {
    }
  }

  /// <summary>
  /// This order defines the panel index used everywhere: 0 inventory, 1 info panel, 2 skills, 3
  /// trophies, 4 texts dialog (Stats entries), 5 achievements, 6 crafting. An entry is null when
  /// its field cannot be resolved.
  /// </summary>
  private static UnityEngine.RectTransform[] GetTargets(InventoryGui gui)
  {
    return new UnityEngine.RectTransform[]
    {
      GetFieldRect(gui, "m_player"),
      GetFieldRect(gui, "m_infoPanel"),
      GetFieldRect(gui, "m_skillsDialog"),
      GetFieldRect(gui, "m_trophiesPanel"),
      GetFieldRect(gui, "m_textsDialog"),
      GetFieldRect(gui, "m_achievementsPanel"),
      GetFieldRect(gui, "m_crafting"),
    };
  }

  private static void PromoteConfiguredPositions()
  {
    PromoteConfiguredPosition(
      CyviLioPlugin.InventoryX,
      CyviLioPlugin.InventoryY,
      CyviLioPlugin.InventoryPositionInitialized
    );
    PromoteConfiguredPosition(
      CyviLioPlugin.InfoPanelX,
      CyviLioPlugin.InfoPanelY,
      CyviLioPlugin.InfoPanelPositionInitialized
    );
    PromoteConfiguredPosition(
      CyviLioPlugin.SkillsX,
      CyviLioPlugin.SkillsY,
      CyviLioPlugin.SkillsPositionInitialized
    );
    PromoteConfiguredPosition(
      CyviLioPlugin.TrophiesX,
      CyviLioPlugin.TrophiesY,
      CyviLioPlugin.TrophiesPositionInitialized
    );
    PromoteConfiguredPosition(
      CyviLioPlugin.StatsX,
      CyviLioPlugin.StatsY,
      CyviLioPlugin.StatsPositionInitialized
    );
    PromoteConfiguredPosition(
      CyviLioPlugin.AchievementsX,
      CyviLioPlugin.AchievementsY,
      CyviLioPlugin.AchievementsPositionInitialized
    );
    PromoteConfiguredPosition(
      CyviLioPlugin.CraftingWindowX,
      CyviLioPlugin.CraftingWindowY,
      CyviLioPlugin.CraftingWindowPositionInitialized
    );
  }

  /// <summary>
  /// Marks a panel initialized when either coordinate differs from zero by more than 0.001. For
  /// example, X 120 with Y 0 counts as a set position, while 0, 0 is read as never set and left for
  /// CaptureInitial. It does nothing once the panel is initialized or when any entry is null.
  /// </summary>
  private static void PromoteConfiguredPosition(
    BepInEx.Configuration.ConfigEntry<float> x,
    BepInEx.Configuration.ConfigEntry<float> y,
    BepInEx.Configuration.ConfigEntry<bool> initialized
  )
  {
    if (x == null || y == null || initialized == null || initialized.Value)
      return;
    if (
      UnityEngine.Mathf.Abs(x.Value) > 0.001f
      || UnityEngine.Mathf.Abs(y.Value) > 0.001f
    )
      initialized.Value = true;
  }

  internal static void OnGUI()
  {
    InventoryGui gui = InventoryGui.instance;
    if (
      gui == null
      || gui.m_inventoryRoot == null
      || !InventoryGui.IsVisible()
    )
    {
      StopDragging();
      return;
    }

    // With no current IMGUI event there is nothing to handle.
    UnityEngine.Event e = UnityEngine.Event.current;
    if (e == null)
      return;

    UnityEngine.RectTransform[] targets = GetTargets(gui);
    BepInEx.Configuration.ConfigEntry<bool>[] moveEntries = GetMoveEntries();

    // While dragging, only a left-button drag or release is handled; every other event returns
    // without being consumed.
    if (Dragging)
    {
      if (e.type == UnityEngine.EventType.MouseDrag && e.button == 0)
      {
        UnityEngine.RectTransform draggedTarget = (
          DragTarget >= 0 && DragTarget < targets.Length ? targets[DragTarget] : null
        );
        if (draggedTarget != null && DragParent != null)
        {
          // IMGUI measures y downward from the top of the screen; flipping it gives the bottom-up
          // screen point that RectTransformUtility expects.
          UnityEngine.Vector2 mouse = new UnityEngine.Vector2(
            e.mousePosition.x,
            (float)UnityEngine.Screen.height - e.mousePosition.y
          );
          UnityEngine.Camera canvasCamera = GetCanvasCamera(DragParent);
          UnityEngine.Vector2 localPoint;
          if (
            UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(
              DragParent,
              mouse,
              canvasCamera,
              out localPoint
            )
          )
          {
            // Start anchored (100, -50) with the mouse starting at local (200, 300) and now at
            // (230, 280) gives a delta of (30, -20) and a new anchored position of (130, -70).
            UnityEngine.Vector2 delta = localPoint - DragStartMouseLocal;
            UnityEngine.Vector2 anchored = DragStartAnchored + delta;
            // Config entries change on every drag event, and the panel is marked initialized so
            // that Update and LateApply keep applying this position. Saving waits for
            // StopDragging.
            GetX(DragTarget).Value = anchored.x;
            GetY(DragTarget).Value = anchored.y;
            GetInitialized(DragTarget).Value = true;
            draggedTarget.anchoredPosition = anchored;
          }
        }

        // Consumed even when no move could be computed, so the drag never reaches other IMGUI
        // controls.
        e.Use();
      }
      else if (e.type == UnityEngine.EventType.MouseUp && e.button == 0)
      {
        StopDragging();
        e.Use();
      }

      return;
    }

    // Panels are tested in index order and the first hit starts the drag. Missing panels, inactive
    // ones and those whose mouse-move option is off are skipped.
    for (int i = 0; i < targets.Length; i++)
    {
      UnityEngine.RectTransform rt = targets[i];
      if (
        rt == null
        || moveEntries[i] == null
        || !moveEntries[i].Value
        || !((UnityEngine.Component)rt).gameObject.activeInHierarchy
      )
        continue;

      if (IsMouseGrabHit(rt, i, e.mousePosition) && e.type == UnityEngine.EventType.MouseDown && e.button == 0)
      {
        // Another overlay already owns the shared drag, so the click is left unconsumed.
        if (!LanmelinOverlayPanelDragCapture.TryBegin(LanmelinOverlayDragOwner.NativeWindow))
          return;

        // Captures the default position now if the delayed capture has not run yet, so the panel
        // has a stored position from the first drag event on.
        CaptureInitial(rt, i, GetInitialized(i));
        Dragging = true;
        DragTarget = i;
        DragParent = ((UnityEngine.Transform)rt).parent as UnityEngine.RectTransform;
        DragStartAnchored = rt.anchoredPosition;
        UnityEngine.Vector2 startMouse = new UnityEngine.Vector2(
          e.mousePosition.x,
          (float)UnityEngine.Screen.height - e.mousePosition.y
        );
        UnityEngine.Camera startCamera = GetCanvasCamera(DragParent);
        UnityEngine.Vector2 localStart;
        // Falls back to zero when there is no RectTransform parent or the point cannot be
        // projected. With no parent, later drag events move nothing.
        DragStartMouseLocal = (
          DragParent != null
          && UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(
            DragParent,
            startMouse,
            startCamera,
            out localStart
          )
        )
          ? localStart
          : UnityEngine.Vector2.zero;
        // Claiming hotControl keeps other IMGUI controls from reacting to the mouse until
        // StopDragging clears it.
        UnityEngine.GUIUtility.hotControl = UnityEngine.GUIUtility.GetControlID(UnityEngine.FocusType.Passive);
        // Paired with the Restore call in StopDragging.
        LanmelinNativeInventoryFocusSuppressor.Suppress();
        e.Use();
        break;
      }
    }
  }

  private static BepInEx.Configuration.ConfigEntry<bool>[] GetMoveEntries()
  {
    return new BepInEx.Configuration.ConfigEntry<bool>[]
    {
      CyviLioPlugin.InventoryMouseMove,
      CyviLioPlugin.InfoPanelMouseMove,
      CyviLioPlugin.SkillsMouseMove,
      CyviLioPlugin.TrophiesMouseMove,
      CyviLioPlugin.StatsMouseMove,
      CyviLioPlugin.AchievementsMouseMove,
      CyviLioPlugin.CraftingWindowMouseMove,
    };
  }

  /// <summary>
  /// Reads an InventoryGui field by name, public or not, and accepts a RectTransform, a GameObject
  /// or any Component, returning its RectTransform. A missing field, a null value or a reflection
  /// error yields null.
  /// </summary>
  private static UnityEngine.RectTransform GetFieldRect(InventoryGui gui, string fieldName)
  {
    if (gui == null)
      return null;
    try
    {
      System.Reflection.FieldInfo field = typeof(InventoryGui).GetField(
        fieldName,
        System.Reflection.BindingFlags.Instance
          | System.Reflection.BindingFlags.NonPublic
          | System.Reflection.BindingFlags.Public
      );
      object value = (field != null) ? field.GetValue(gui) : null;
      UnityEngine.RectTransform rt = value as UnityEngine.RectTransform;
      if (rt != null)
        return rt;
      UnityEngine.GameObject obj = value as UnityEngine.GameObject;
      if (obj != null)
        return obj.GetComponent<UnityEngine.RectTransform>();
      UnityEngine.Component component = value as UnityEngine.Component;
      return component != null
        ? component.GetComponent<UnityEngine.RectTransform>()
        : null;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Maps a panel index to its X entry. Any index other than 0 to 5, including -1, gets the
  /// crafting entry; GetY and GetInitialized follow the same pattern.
  /// </summary>
  private static BepInEx.Configuration.ConfigEntry<float> GetX(int index)
  {
    switch (index)
    {
      case 0:
        return CyviLioPlugin.InventoryX;
      case 1:
        return CyviLioPlugin.InfoPanelX;
      case 2:
        return CyviLioPlugin.SkillsX;
      case 3:
        return CyviLioPlugin.TrophiesX;
      case 4:
        return CyviLioPlugin.StatsX;
      case 5:
        return CyviLioPlugin.AchievementsX;
      default:
        return CyviLioPlugin.CraftingWindowX;
    }
  }

  private static BepInEx.Configuration.ConfigEntry<float> GetY(int index)
  {
    switch (index)
    {
      case 0:
        return CyviLioPlugin.InventoryY;
      case 1:
        return CyviLioPlugin.InfoPanelY;
      case 2:
        return CyviLioPlugin.SkillsY;
      case 3:
        return CyviLioPlugin.TrophiesY;
      case 4:
        return CyviLioPlugin.StatsY;
      case 5:
        return CyviLioPlugin.AchievementsY;
      default:
        return CyviLioPlugin.CraftingWindowY;
    }
  }

  private static BepInEx.Configuration.ConfigEntry<bool> GetInitialized(int index)
  {
    switch (index)
    {
      case 0:
        return CyviLioPlugin.InventoryPositionInitialized;
      case 1:
        return CyviLioPlugin.InfoPanelPositionInitialized;
      case 2:
        return CyviLioPlugin.SkillsPositionInitialized;
      case 3:
        return CyviLioPlugin.TrophiesPositionInitialized;
      case 4:
        return CyviLioPlugin.StatsPositionInitialized;
      case 5:
        return CyviLioPlugin.AchievementsPositionInitialized;
      default:
        return CyviLioPlugin.CraftingWindowPositionInitialized;
    }
  }

  /// <summary>
  /// Unlike the other lookups, an index outside 0 to 6 gives null, which ApplyStored treats as
  /// leaving the scale unchanged.
  /// </summary>
  private static BepInEx.Configuration.ConfigEntry<float> GetScale(int index)
  {
    switch (index)
    {
      case 0:
        return CyviLioPlugin.InventoryScale;
      case 1:
        return CyviLioPlugin.InfoPanelScale;
      case 2:
        return CyviLioPlugin.SkillsScale;
      case 3:
        return CyviLioPlugin.TrophiesScale;
      case 4:
        return CyviLioPlugin.StatsScale;
      case 5:
        return CyviLioPlugin.AchievementsScale;
      case 6:
        return CyviLioPlugin.CraftingWindowScale;
      default:
        return null;
    }
  }

  /// <summary>
  /// Stores the panel's current anchored position only once, while it is not yet initialized, then
  /// saves the config. A failed save is ignored and the values stay in memory.
  /// </summary>
  private static void CaptureInitial(
    UnityEngine.RectTransform target,
    int index,
    BepInEx.Configuration.ConfigEntry<bool> initialized
  )
  {
    if (target == null || initialized == null || initialized.Value)
      return;

    GetX(index).Value = target.anchoredPosition.x;
    GetY(index).Value = target.anchoredPosition.y;
    initialized.Value = true;
    try
    {
      CyviLioPlugin.Instance.Config.Save();
    }
    catch
    {
    }
  }

  private static void ApplyAllStored(UnityEngine.RectTransform[] targets)
  {
    for (int i = 0; i < targets.Length; i++)
      ApplyStored(targets[i], GetX(i), GetY(i), GetInitialized(i), GetScale(i));
  }

  /// <summary>
  /// Nothing is applied until the panel's position is initialized, and that includes the scale.
  /// </summary>
  private static void ApplyStored(
    UnityEngine.RectTransform target,
    BepInEx.Configuration.ConfigEntry<float> x,
    BepInEx.Configuration.ConfigEntry<float> y,
    BepInEx.Configuration.ConfigEntry<bool> initialized,
    BepInEx.Configuration.ConfigEntry<float> scale
  )
  {
    if (
      target == null
      || x == null
      || y == null
      || initialized == null
      || !initialized.Value
    )
      return;

    target.anchoredPosition = new UnityEngine.Vector2(x.Value, y.Value);

    // The scale is clamped to 0.4 to 1.5, so a stored 2.0 yields 1.5 and 0.1 yields 0.4.
    if (scale != null)
      ((UnityEngine.Transform)target).localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Clamp(
        scale.Value,
        0.4f,
        1.5f
      );
  }

  /// <summary>
  /// Inventory and crafting are grabbed by a 64-unit top strip and the info panel by a 72-unit one.
  /// Every other panel uses a handle centred on the panel.
  /// </summary>
  private static bool IsMouseGrabHit(
    UnityEngine.RectTransform target,
    int index,
    UnityEngine.Vector2 mouse
  )
  {
    if (target == null)
      return false;

    if (index == 0 || index == 6)
      return IsHeaderHit(target, mouse, 64f);

    if (index == 1)
      return IsHeaderHit(target, mouse, 72f);

    // Corners come in the order bottom-left, top-left, top-right, bottom-right. Subtracting from
    // Screen.height turns y into the top-down frame of the IMGUI mouse position.
    UnityEngine.Vector3[] corners = new UnityEngine.Vector3[4];
    target.GetWorldCorners(corners);
    float left = UnityEngine.Mathf.Min(corners[0].x, corners[1].x);
    float right = UnityEngine.Mathf.Max(corners[2].x, corners[3].x);
    float top = (float)UnityEngine.Screen.height - UnityEngine.Mathf.Max(corners[1].y, corners[2].y);
    float bottom = (float)UnityEngine.Screen.height - UnityEngine.Mathf.Min(corners[0].y, corners[3].y);
    float width = UnityEngine.Mathf.Max(0f, right - left);
    float height = UnityEngine.Mathf.Max(0f, bottom - top);
    if (width <= 0f || height <= 0f)
      return false;

    // For a 400 by 600 panel the handle is min(400, max(220, 180)) = 220 wide and min(600, max(78,
    // 108)) = 108 tall. A 150-wide panel gets a handle as wide as the panel.
    float handleWidth = UnityEngine.Mathf.Min(
      width,
      UnityEngine.Mathf.Max(width * 0.55f, 180f)
    );
    float handleHeight = UnityEngine.Mathf.Min(
      height,
      UnityEngine.Mathf.Max(78f, height * 0.18f)
    );
    UnityEngine.Rect handle = new UnityEngine.Rect(
      (left + right - handleWidth) * 0.5f,
      (top + bottom - handleHeight) * 0.5f,
      handleWidth,
      handleHeight
    );
    return handle.Contains(mouse);
  }

  /// <summary>
  /// Hit-tests a full-width strip along the top edge of the panel.
  /// </summary>
  private static bool IsHeaderHit(
    UnityEngine.RectTransform target,
    UnityEngine.Vector2 mouse,
    float requestedHeight = 36f
  )
  {
    UnityEngine.Vector3[] corners = new UnityEngine.Vector3[4];
    target.GetWorldCorners(corners);
    float left = corners[0].x;
    float right = corners[2].x;
    float top = (float)UnityEngine.Screen.height - corners[1].y;
    float bottom = (float)UnityEngine.Screen.height - corners[0].y;
    float panelHeight = UnityEngine.Mathf.Max(0f, bottom - top);
    // A requested height of 64 with a lossy y scale of 0.8 gives a 51.2-tall strip, capped at the
    // panel's own height. The 0.01 floor keeps a zero scale from giving an empty strip.
    float height = UnityEngine.Mathf.Min(
      requestedHeight * UnityEngine.Mathf.Max(0.01f, ((UnityEngine.Transform)target).lossyScale.y),
      panelHeight
    );
    UnityEngine.Rect header = new UnityEngine.Rect(
      left,
      top,
      UnityEngine.Mathf.Max(0f, right - left),
      height
    );
    return header.Contains(mouse);
  }

  /// <summary>
  /// Returns null when there is no canvas or the canvas is screen-space overlay, since
  /// RectTransformUtility takes a null camera for overlay canvases. Otherwise it returns the
  /// canvas's world camera.
  /// </summary>
  private static UnityEngine.Camera GetCanvasCamera(UnityEngine.RectTransform rt)
  {
    if (rt == null)
      return null;
    UnityEngine.Canvas canvas = ((UnityEngine.Component)rt).GetComponentInParent<UnityEngine.Canvas>();
    if (canvas == null || canvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay)
      return null;
    return canvas.worldCamera;
  }

  /// <summary>
  /// Ends a drag and undoes what starting it set: hotControl, the shared NativeWindow capture and
  /// the focus suppression. It then saves the positions written during the drag, and does nothing
  /// when no drag is active.
  /// </summary>
  private static void StopDragging()
  {
    if (!Dragging)
      return;
    Dragging = false;
    DragTarget = -1;
    DragParent = null;
    UnityEngine.GUIUtility.hotControl = 0;
    LanmelinOverlayPanelDragCapture.End(LanmelinOverlayDragOwner.NativeWindow);
    LanmelinNativeInventoryFocusSuppressor.Restore();
    try
    {
      CyviLioPlugin.Instance.Config.Save();
    }
    catch
    {
    }
  }
}
