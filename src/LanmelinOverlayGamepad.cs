/*
 * Drives gamepad navigation on the inventory screen. It moves the cursor between the native player
 * grid, an open container grid and an appearance panel drawn in an overlay, and it handles button
 * presses inside that panel. TryHandle is the per-input entry point: it takes a grid, its selected
 * cell and four D-pad flags, returns true when it consumed the input, and routes by the shared
 * Focus value (0 for native grids, 1 for the appearance panel). Spatial moves convert native cell
 * centers to top-left overlay coordinates and pick the candidate with the lowest
 * GetDirectionalScore. Native groups and private fields are reached by reflection, and most
 * lookups catch exceptions and return null or false, so a missing member leads to no move.
 * LastControllerInputHandledFrame lets each frame apply only one directional move, while the
 * trigger-chord methods and LeaveAppearanceTo switch focus directly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyviLio {
    internal static class LanmelinOverlayGamepad {
        /// <summary>
        /// 0 means a native grid owns the cursor and 1 means the appearance panel does; TryHandle,
        /// UpdatePreviewZoom and the trigger-chord methods all branch on or rewrite this value.
        /// </summary>
        internal static int Focus;
        /// <summary>
        /// Nesting counter rather than a flag, so inner Begin/End pairs do not end an outer read
        /// early; Reset forces it back to zero.
        /// </summary>
        private static int OwnInputReadDepth;

        internal static bool IsOwnInputRead {
            get { return OwnInputReadDepth > 0; }
        }

        /// <summary>
        /// Every call must be matched by EndOwnInputRead; UpdatePreviewZoom pairs them in
        /// try/finally so a throwing read cannot leave the depth raised.
        /// </summary>
        internal static void BeginOwnInputRead() {
            OwnInputReadDepth++;
        }

        /// <summary>
        /// The guard keeps the depth from going negative when End runs after Reset has already
        /// zeroed it or without a matching Begin.
        /// </summary>
        internal static void EndOwnInputRead() {
            if (OwnInputReadDepth > 0) {
                OwnInputReadDepth--;
            }
        }

        /// <summary>
        /// -1 means the panel has focus but no row is chosen yet, so the next directional input
        /// lands on the tab row; 0 is the tab row, 1 the two-button row, 2 the two-column item list
        /// and 3 the left area, matching the rectangles in GetAppearanceFocusCenter.
        /// </summary>
        private static int AppearancePart;
        /// <summary>
        /// Tab index kept in 0..4 by every writer; tab 4 takes the SetOtherNormal, SetOtherHidden
        /// and ToggleOther paths instead of SetSlot.
        /// </summary>
        private static int AppearanceTab;
        /// <summary>
        /// Position in the item list, laid out row-major in two columns: column is index%2 and row
        /// is index/2, so index 5 is column 1, row 2.
        /// </summary>
        private static int AppearanceIndex;
        /// <summary>
        /// 0 or 1, choosing the left or right button on row 1 and the left or right half of the
        /// left area.
        /// </summary>
        private static int AppearanceControl;
        /// <summary>
        /// Set by an LT press with no other input and consumed on LT release to jump back to the
        /// tab row.
        /// </summary>
        private static bool AppearanceReturnPendingL2;
        /// <summary>
        /// Selects one of the three rectangles in GetRecycleFocusRect.
        /// </summary>
        private static int RecyclePart;
        private static bool RecycleSlotFocused;
        /// <summary>
        /// Player-grid cell saved when the panel is entered by trigger chord and reapplied by
        /// ActivatePlayerInventoryFromTriggerChord.
        /// </summary>
        private static Vector2i ReturnInventoryPosition;
        /// <summary>
        /// Starts at -1 so it never matches a real Time.frameCount before the first handled move.
        /// </summary>
        private static int LastControllerInputHandledFrame = -1;
        /// <summary>
        /// Makes TryLeaveRecycleSlot return to the container grid instead of the player grid while
        /// a container is open.
        /// </summary>
        private static bool ReturnToContainerGrid;
        /// <summary>
        /// Last grid this class moved the cursor into; IsGridControllerActive uses it only when the
        /// native active group cannot be compared.
        /// </summary>
        private static InventoryGrid ControllerGridOwner;

        /// <summary>
        /// These accessors read and write the raw fields with no clamping or side effects, unlike
        /// RememberAppearanceTab.
        /// </summary>
        internal static int AppearancePartForEarlyEntry { get { return AppearancePart; } set { AppearancePart = value; } }
        internal static int AppearanceTabForEarlyEntry { get { return AppearanceTab; } set { AppearanceTab = value; } }
        internal static Vector2i ReturnInventoryPositionForEarlyEntry { get { return ReturnInventoryPosition; } set { ReturnInventoryPosition = value; } }
        internal static bool RecycleSlotFocusedForEarlyEntry { get { return RecycleSlotFocused; } set { RecycleSlotFocused = value; } }
        internal static int RecyclePartForEarlyEntry { get { return RecyclePart; } set { RecyclePart = value; } }
        internal static bool IsAppearanceFocused { get { return Focus == 1; } }
        internal static bool IsRecycleFocused { get { return RecycleSlotFocused; } }
        internal static bool IsRecycleSlotFocused { get { return RecycleSlotFocused; } }
        /// <summary>
        /// Clamps the tab (for example 7 becomes 4, -2 becomes 0) and resets list and button
        /// positions; the row is reset to the tab row only while the panel has focus, so a stored
        /// row survives while it is unfocused.
        /// </summary>
        internal static void RememberAppearanceTab(int tab) {
            AppearanceTab = Mathf.Clamp(tab, 0, 4);
            AppearanceIndex = 0;
            AppearanceControl = 0;
            if (Focus == 1) AppearancePart = 0;
        }
        internal static int AppearanceTabIndex { get { return AppearanceTab; } }
        internal static int AppearanceItemIndex { get { return AppearanceIndex; } }
        internal static int AppearanceFocusPart { get { return AppearancePart; } }
        internal static int AppearanceControlIndex { get { return AppearanceControl; } }
        internal static int RecycleFocusPart { get { return RecyclePart; } }
        /// <summary>
        /// Resolves the player grid's own UIGroupHandler through its private m_uiGroup field;
        /// returns null when the GUI or grid is missing or reflection throws.
        /// </summary>
        internal static UIGroupHandler FindPlayerInventoryGroup() {
            try {
                InventoryGui gui=InventoryGui.instance;
                if (gui?.m_playerGrid==null) return null;
                return GetGridUIGroup(gui.m_playerGrid);
            } catch { return null; }
        }

        // Native trophy/statistics panel. Do not use m_activeGroup here: once the
        // ring or recycle UI receives focus, m_activeGroup is no longer a reliable
        // identifier of the right side panel. We search for nested native groups by
        // name and then as a final fallback by reflecting the private field names.
        internal static UIGroupHandler FindNativeRightGroup() {
            try {
                InventoryGui gui=InventoryGui.instance;
                if (gui==null || gui.m_uiGroups==null) return null;
                // Matching is a case-insensitive substring test against each group's own name and
                // then every ancestor, so any name containing "stat" counts, and the first group
                // in m_uiGroups order that matches wins.
                string[] words=new string[] { "trophy", "trophies", "skill", "skills", "achievement", "achievements", "stat", "stats" };
                for (int i=0;i<gui.m_uiGroups.Length;i++) {
                    UIGroupHandler h=gui.m_uiGroups[i];
                    if (h==null || h.transform==null) continue;
                    Transform t=h.transform;
                    while (t!=null) {
                        string n=t.name ?? string.Empty;
                        for (int w=0;w<words.Length;w++) {
                            if (n.IndexOf(words[w], StringComparison.OrdinalIgnoreCase)>=0) return h;
                        }
                        t=t.parent;
                    }
                }
                // Fallback when no group name matched: scan every InventoryGui instance field
                // whose name contains a keyword and relate its transform to a group.
                FieldInfo[] fields=typeof(InventoryGui).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                for (int i=0;i<fields.Length;i++) {
                    string fn=fields[i].Name ?? string.Empty;
                    bool named=false;
                    for (int w=0;w<words.Length;w++) {
                        if (fn.IndexOf(words[w], StringComparison.OrdinalIgnoreCase)>=0) { named=true; break; }
                    }
                    if (!named) continue;
                    object value;
                    // A field whose GetValue throws is skipped rather than ending the search.
                    try { value=fields[i].GetValue(gui); } catch { continue; }
                    // Accepts a Component, GameObject or Transform value; anything else, including
                    // null, gives no transform and the field is skipped.
                    Transform tr=(value as Component)?.transform ?? ((value as GameObject)?.transform) ?? (value as Transform);
                    if (tr==null) continue;
                    for (int j=0;j<gui.m_uiGroups.Length;j++) {
                        UIGroupHandler h=gui.m_uiGroups[j];
                        if (h==null || h.transform==null) continue;
                        Transform ht=h.transform;
                        // The group matches when it is the same transform as the field or either
                        // one is an ancestor of the other.
                        if (ht==tr || ht.IsChildOf(tr) || tr.IsChildOf(ht)) return h;
                    }
                }
            } catch {}
            return null;
        }
        /// <summary>
        /// Makes a native group active by calling the first SetActiveGroup overload, in GetMethods
        /// order, whose parameters are (UIGroupHandler, bool), (int, bool) or (UIGroupHandler),
        /// passing true for the bool. The int form is used only when the target is found in
        /// m_uiGroups; otherwise the search continues. If no overload fits, m_activeGroup is
        /// written directly. Returns false on a null target, no GUI, no usable route or an
        /// exception.
        /// </summary>
        private static bool ActivateNativeGroup(UIGroupHandler target) {
            if (target==null || InventoryGui.instance==null) return false;
            try {
                InventoryGui gui=InventoryGui.instance;
                MethodInfo[] methods=typeof(InventoryGui).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                for (int i=0;i<methods.Length;i++) {
                    if (methods[i].Name!="SetActiveGroup") continue;
                    ParameterInfo[] pars=methods[i].GetParameters();
                    if (pars.Length==2 && pars[0].ParameterType==typeof(UIGroupHandler) && pars[1].ParameterType==typeof(bool)) {
                        methods[i].Invoke(gui, new object[] { target, true });
                        return true;
                    }
                    if (pars.Length==2 && pars[0].ParameterType==typeof(int) && pars[1].ParameterType==typeof(bool)) {
                        int index=Array.IndexOf(gui.m_uiGroups, target);
                        if (index>=0) {
                            methods[i].Invoke(gui, new object[] { index, true });
                            return true;
                        }
                    }
                    if (pars.Length==1 && pars[0].ParameterType==typeof(UIGroupHandler)) {
                        methods[i].Invoke(gui, new object[] { target });
                        return true;
                    }
                }
                // Direct field write is the last resort and skips whatever SetActiveGroup itself
                // would do.
                FieldInfo field=AccessTools.Field(typeof(InventoryGui), "m_activeGroup");
                if (field!=null) {
                    field.SetValue(gui, target);
                    return true;
                }
            } catch {}
            return false;
        }

        /// <summary>
        /// Finds the UI group tied to the private m_crafting object, using the same two-way
        /// ancestor test as FindNativeRightGroup; null when the field or its transform is missing.
        /// </summary>
        internal static UIGroupHandler FindCraftingGroup() {
            try {
                InventoryGui gui=InventoryGui.instance;
                if (gui==null || gui.m_uiGroups==null) return null;
                FieldInfo craftingField=AccessTools.Field(typeof(InventoryGui), "m_crafting");
                object crafting=craftingField!=null?craftingField.GetValue(gui):null;
                Transform root=(crafting as Component)?.transform ?? ((crafting as GameObject)?.transform) ?? (crafting as Transform);
                if (root==null) return null;
                for (int i=0;i<gui.m_uiGroups.Length;i++) {
                    UIGroupHandler h=gui.m_uiGroups[i];
                    if (h==null || h.transform==null) continue;
                    Transform ht=h.transform;
                    if (ht==root || ht.IsChildOf(root) || root.IsChildOf(ht)) return h;
                }
            } catch {}
            return null;
        }

        /// <summary>
        /// Exceptions from reflection become null so trigger-chord callers need no try block.
        /// </summary>
        internal static UIGroupHandler GetActiveInventoryGroupForTriggerChord() { try { return GetActiveInventoryGroup(); } catch { return null; } }

        /// <summary>
        /// Drops all appearance focus and pending-LT state and restores native focus visuals before
        /// switching groups, so no overlay cursor stays visible over the native panel; a null
        /// target changes nothing.
        /// </summary>
        internal static void ActivateNativeGroupFromTriggerChord(UIGroupHandler target) {
            if (target==null) return;
            AppearanceReturnPendingL2=false;
            Focus=0;
            AppearancePart=-1;
            LanmelinAppearancePanelFocusCursor.Hide();
            LanmelinVanillaFocusCursor.Hide();
            LanmelinNativeInventoryFocusSuppressor.Restore();
            ActivateNativeGroup(target);
        }

        /// <summary>
        /// The saved cell is reapplied even when the player group could not be found or activated.
        /// </summary>
        internal static void ActivatePlayerInventoryFromTriggerChord() {
            UIGroupHandler player=FindPlayerInventoryGroup();
            AppearanceReturnPendingL2=false;
            Focus=0;
            AppearancePart=-1;
            LanmelinAppearancePanelFocusCursor.Hide();
            LanmelinVanillaFocusCursor.Hide();
            LanmelinNativeInventoryFocusSuppressor.Restore();
            if (player!=null) ActivateNativeGroup(player);
            EquipmentSlotsGridUI.TrySetGamepadSelection(Player.m_localPlayer, ReturnInventoryPosition);
        }

        /// <summary>
        /// Reads the selected cell before Focus changes so the return cell is the one the player
        /// left from; with no GUI or grid, the previously saved ReturnInventoryPosition is kept.
        /// AppearancePart -1 makes the first D-pad input in TryHandle land on the tab row.
        /// </summary>
        internal static void EnterAppearanceFromTriggerChord(InventoryGui gui) {
            AppearanceReturnPendingL2=false;
            Vector2i returnPos=gui!=null && gui.m_playerGrid!=null ? InventoryFieldAccess.GetSelected(gui.m_playerGrid) : ReturnInventoryPosition;
            Focus=1;
            RecycleSlotFocused=false;
            AppearancePart=-1;
            AppearanceTab=Mathf.Clamp(AppearanceTab, 0, 4);
            LanmelinAppearanceUI.SetGamepadTab(AppearanceTab);
            ReturnInventoryPosition=returnPos;
            LanmelinVanillaFocusCursor.Hide();
            LanmelinNativeInventoryFocusSuppressor.Suppress();
        }

        /// <summary>
        /// The optional selection is applied only when the player grid and local player exist; with
        /// no target, focus still leaves the panel but no native group is activated.
        /// </summary>
        internal static void LeaveAppearanceTo(UIGroupHandler target, Vector2i? inventorySelection = null) {
            AppearanceReturnPendingL2=false;
            Focus=0;
            AppearancePart=-1;
            LanmelinAppearancePanelFocusCursor.Hide();
            LanmelinVanillaFocusCursor.Hide();
            LanmelinNativeInventoryFocusSuppressor.Restore();
            if (target!=null) ActivateNativeGroup(target);
            if (inventorySelection.HasValue && InventoryGui.instance?.m_playerGrid!=null && Player.m_localPlayer!=null) EquipmentSlotsGridUI.TrySetGamepadSelection(Player.m_localPlayer, inventorySelection.Value);
        }

        /// <summary>
        /// Button-down stick events step the zoom by 0.08 and return, so analog input is ignored on
        /// that frame; otherwise the analog axes zoom and rotate past dead zones of 0.12 and 0.18.
        /// </summary>
        internal static void UpdatePreviewZoom() {
            if (Focus != 1 || !ZInput.IsGamepadActive()) return;
            bool up=false; bool down=false; float y=0f; float x=0f;
            BeginOwnInputRead();
            // Reads are bracketed by Begin/EndOwnInputRead and the finally block restores the
            // depth even if a read throws.
            try { up = ZInput.GetButtonDown("JoyRStickUp"); down = ZInput.GetButtonDown("JoyRStickDown"); y = LanmelinZInputCompat.GetRightStickY(); x = LanmelinZInputCompat.GetRightStickX(); } finally { EndOwnInputRead(); }
            if (up) { LanmelinAppearancePreview.AdjustZoom(0.08f); ZInput.ResetButtonStatus("JoyRStickUp"); return; }
            if (down) { LanmelinAppearancePreview.AdjustZoom(-0.08f); ZInput.ResetButtonStatus("JoyRStickDown"); return; }
            // The step scales with deflection: y = 0.5 gives AdjustZoom(-0.02) per frame.
            if (Mathf.Abs(y) > 0.12f) LanmelinAppearancePreview.AdjustZoom(-y * 0.04f);
            // Rotation is frame-rate independent: x = 0.5 at 60 fps (delta about 0.0167) rotates
            // by about -0.83 per frame, or -50 per second.
            if (Mathf.Abs(x) > 0.18f) LanmelinAppearancePreview.RotatePreview(-x * 100f * Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Called by TryHandle whenever the gamepad, GUI, player or grid is missing. It keeps
        /// AppearanceTab, ReturnInventoryPosition and LastControllerInputHandledFrame, and it sets
        /// AppearancePart to 0, not -1.
        /// </summary>
        internal static void Reset() {
            Focus=0; AppearancePart=0; AppearanceReturnPendingL2=false; AppearanceIndex=0; AppearanceControl=0; RecyclePart=0; RecycleSlotFocused=false; ReturnToContainerGrid=false; ControllerGridOwner=null; OwnInputReadDepth=0;
            LanmelinRecycleUI.SetGamepadFocusVisual(false);
            LanmelinVanillaFocusCursor.Hide();
            LanmelinAppearancePanelFocusCursor.Hide();
            LanmelinNativeInventoryFocusSuppressor.Restore();
        }

        /// <summary>
        /// When several flags are set, left wins over right, right over up, and up over down. Up
        /// maps to Vector2.down because overlay coordinates grow downward from a top-left origin.
        /// </summary>
        private static Vector2 Direction(bool left, bool right, bool up, bool down) {
            if (left) return Vector2.left;
            if (right) return Vector2.right;
            if (up) return Vector2.down;
            if (down) return Vector2.up;
            return Vector2.zero;
        }

        private static bool GetDirectionalScore(Vector2 origin, Vector2 target, Vector2 direction, out float score) {
            score = float.MaxValue;
            // Worked example: origin (100,100), target (100,60), direction up (0,-1). delta is
            // (0,-40), forward is 40, side is |0*-1 - (-40)*0| = 0, and the score is 40 + 0 +
            // 1600*0.00015 = 40.24. A target only 5 px ahead has forward 5 < 8 and is rejected.
            Vector2 delta = target - origin;
            float forward = Vector2.Dot(delta, direction);
            if (forward < 8f) return false;
            // Side is the 2D cross product, the perpendicular distance from the ray of movement;
            // it is weighted 1.35 times against forward distance.
            float side = Mathf.Abs(delta.x * direction.y - delta.y * direction.x);
            // Only rank candidates that are already in the requested D-pad
            // direction; everything behind or level with the origin is rejected.
            score=forward + side*1.35f + delta.sqrMagnitude*0.00015f;
            return true;
        }

        /// <summary>
        /// Scores a whole panel by aiming at its nearest edge facing the origin, with the cross
        /// axis clamped to the origin. Moving right from (50,200) to a panel spanning x 300..500
        /// and y 100..400 aims at (300,200): forward 250, side 0, score 250 + 62500*0.00015 =
        /// 259.375.
        /// </summary>
        private static bool GetDirectionalPanelScore(Vector2 origin, Rect panel, Vector2 direction, out float score) {
            Vector2 target=panel.center;
            if (direction.x>0.5f) target.x=panel.x;
            else if (direction.x<-0.5f) target.x=panel.xMax;
            else target.x=Mathf.Clamp(origin.x, panel.x, panel.xMax);
            if (direction.y>0.5f) target.y=panel.y;
            else if (direction.y<-0.5f) target.y=panel.yMax;
            else target.y=Mathf.Clamp(origin.y, panel.y, panel.yMax);
            return GetDirectionalScore(origin, target, direction, out score);
        }

        /// <summary>
        /// Tries an assembly-qualified name first, then every loaded assembly; returns null if
        /// neither finds the type, which makes the coordinate converters use their fallbacks.
        /// </summary>
        private static Type FindRectTransformUtilityType() {
            try { Type t=Type.GetType("UnityEngine.RectTransformUtility, UnityEngine.UIModule"); if (t!=null) return t; } catch {}
            try { Assembly[] assemblies=AppDomain.CurrentDomain.GetAssemblies(); for (int i=0;i<assemblies.Length;i++) { Type t=assemblies[i].GetType("UnityEngine.RectTransformUtility", false); if (t!=null) return t; } } catch {}
            return null;
        }

        /// <summary>
        /// Walks the inventory root's parents for a component whose type name is Canvas. A render
        /// mode of 0 (screen-space overlay in Unity) gives no camera and the search goes on
        /// outward; the first canvas with any other mode supplies its worldCamera.
        /// </summary>
        private static Camera GetInventoryCanvasCamera() {
            try {
                InventoryGui gui=InventoryGui.instance; RectTransform root=gui!=null?gui.m_inventoryRoot as RectTransform:null;
                if (root==null) return null;
                Component[] parents=root.GetComponentsInParent<Component>(true);
                for (int i=0;i<parents.Length;i++) {
                    Component c=parents[i]; if (c==null || System.String.Equals(c.GetType().Name, "Canvas", StringComparison.Ordinal)==false) continue;
                    PropertyInfo renderMode=c.GetType().GetProperty("renderMode", BindingFlags.Instance|BindingFlags.Public);
                    PropertyInfo worldCamera=c.GetType().GetProperty("worldCamera", BindingFlags.Instance|BindingFlags.Public);
                    if (renderMode!=null) { object value=renderMode.GetValue(c,null); if (value!=null && System.Convert.ToInt32(value)!=0 && worldCamera!=null) return worldCamera.GetValue(c,null) as Camera; }
                }
            } catch {}
            // Never use Camera.main for IMGUI in an overlay canvas. Main can be the
            // third-person camera, which causes large perspective jumps whenever it
            // changes (for example depending on how recently right-click was used).
            return null;
        }

        internal static Vector2 InventoryWorldToOverlayScreen(Vector3 world) {
            // Native rect screen points use a bottom-left origin, but the OnGUI
            // layer uses a top-left origin. Always convert to top-left overlay
            // coordinates so these distances remain stable.
            try {
                // Reflection is used so the call works wherever RectTransformUtility lives; a
                // non-Vector2 result or a throw falls through to the raw conversion below.
                Type type=FindRectTransformUtilityType();
                MethodInfo method=type!=null ? AccessTools.Method(type, "WorldToScreenPoint", new Type[] { typeof(Camera), typeof(Vector3) }) : null;
                // The y flip turns bottom-left into top-left coordinates: with a 1080-pixel
                // screen, a point at y = 200 becomes 880.
                if (method!=null) { object result=method.Invoke(null, new object[] { GetInventoryCanvasCamera(), world }); if (result is Vector2) { Vector2 p=(Vector2)result; return new Vector2(p.x, Screen.height-p.y); } }
            } catch {}
            // Fallback treats the world x and y as screen pixels and only flips y.
            return new Vector2(world.x, Screen.height-world.y);
        }

        /// <summary>
        /// Inverse of InventoryWorldToOverlayScreen: flips y back to bottom-left, maps it into the
        /// inventory root's local space, then to world space.
        /// </summary>
        private static Vector2 OverlayScreenToInventoryWorld(Vector2 topLeftScreen) {
            try {
                RectTransform root=InventoryGui.instance!=null ? InventoryGui.instance.m_inventoryRoot as RectTransform : null;
                Type type=FindRectTransformUtilityType();
                MethodInfo method=type!=null ? AccessTools.Method(type, "ScreenPointToLocalPointInRectangle", new Type[] { typeof(RectTransform), typeof(Vector2), typeof(Camera), typeof(Vector2).MakeByRefType() }) : null;
                if (root!=null && method!=null) {
                    object[] args=new object[] { root, new Vector2(topLeftScreen.x, Screen.height-topLeftScreen.y), GetInventoryCanvasCamera(), Vector2.zero };
                    object result=method.Invoke(null, args);
                    // The method's out parameter is read back from args[3] after Invoke, and it is
                    // used only when the call returned true.
                    if (result is bool && (bool)result && args[3] is Vector2) {
                        Vector3 world=root.TransformPoint((Vector2)args[3]);
                        return new Vector2(world.x, world.y);
                    }
                }
            } catch {}
            // Best-effort fallback for pre overlay-conversion values.
            return new Vector2(topLeftScreen.x, Screen.height-topLeftScreen.y);
        }

        /// <summary>
        /// Panel rectangle from a 270 by 320 base size and the configured position and scale;
        /// GetAppearanceFocusCenter offsets are laid out inside it.
        /// </summary>
        private static Rect GetAppearancePanelRect() { return LanmelinOverlayCoordinateUtil.GetPanelRect(270f, 320f, CyviLioPlugin.AppearanceX.Value, CyviLioPlugin.AppearanceY.Value, CyviLioPlugin.AppearanceScale.Value); }
        /// <summary>
        /// Same for the recycle panel with a 140 by 58 base size.
        /// </summary>
        private static Rect GetRecyclePanelRect() { return LanmelinOverlayCoordinateUtil.GetPanelRect(140f, 58f, CyviLioPlugin.RecycleX.Value, CyviLioPlugin.RecycleY.Value, CyviLioPlugin.RecycleScale.Value); }

        // Appearance focus groups follow the rows drawn by LanmelinAppearanceUI:
        // equipment tabs, visible/hidden row, 50-px item list and the left area.
        // Every group has one screen-space center for spatial D-pad movement.
        private static Vector2 GetAppearanceFocusCenter(Player player) {
            // Scale is floored at 0.5 so offsets do not collapse; the tab is clamped again because
            // the field can be set from outside through the early-entry accessors.
            Rect r=GetAppearancePanelRect(); float s=Mathf.Max(.5f,CyviLioPlugin.AppearanceScale.Value);
            int tab=Mathf.Clamp(AppearanceTab,0,4);
            Rect local;
            if (AppearancePart==0) {
                float x=r.x+6*s, y=r.y+20*s, gap=2*s;
                // Five tabs share the width minus margins and four gaps; for a 270-wide panel at
                // scale 1, w = (270-12-8)/5 = 50, so tab 2 starts at r.x + 6 + 2*52 = r.x + 110.
                float w=(r.width-12*s-gap*4)/5f;
                local=new Rect(x+tab*(w+gap), y, w, 19*s);
            } else if (AppearancePart==1) {
                Rect row=new Rect(r.x+156*s, r.y+42*s, r.width-162*s, 70*s);
                int control=Mathf.Clamp(AppearanceControl,0,1);
                // The two buttons sit 50 scaled pixels apart, so control 1 is the right-hand
                // button.
                local=new Rect(row.x+3*s+control*50*s, row.y+46*s, 48*s, 16*s);
            } else if (AppearancePart==3) {
                // Left area of the appearance panel, beside the content controls.
                local=new Rect(r.x+6*s, r.y+42*s, 145*s, 272*s);
            } else {
                float w=47*s,h=47*s; Rect list=new Rect(r.x+156*s,r.y+136*s,r.width-162*s,178*s);
                // Negative indices are treated as 0; the list is two 47-pixel columns, and the
                // current gamepad scroll is subtracted so the center follows the scrolled row.
                int index=Mathf.Max(0,AppearanceIndex); int col=index%2, row=index/2;
                float scroll=LanmelinAppearanceUI.GetGamepadScrollY();
                local=new Rect(list.x+3*s+col*w, list.y+17*s+row*h-scroll, w-3*s, h-3*s);
            }
            return local.center;
        }

        /// <summary>
        /// Part 0 is the 38-pixel slot square, part 1 the first small button, and any other value
        /// the second button.
        /// </summary>
        internal static Rect GetRecycleFocusRect() {
            Rect r=GetRecyclePanelRect(); float s=Mathf.Max(.5f,CyviLioPlugin.RecycleScale.Value);
            if (RecyclePart==0) return new Rect(r.x+3*s,r.y+9*s,38*s,38*s);
            if (RecyclePart==1) return new Rect(r.x+41*s,r.y+29*s,45*s,20*s);
            return new Rect(r.x+89*s,r.y+29*s,48*s,20*s);
        }
        private static Vector2 GetRecycleFocusCenter() { return GetRecycleFocusRect().center; }

        // Picks the best-scoring visible custom slot in the requested direction.
        private static bool TryFindCustomSlotTargetFromScreen(Player player, InventoryGrid playerGrid, Vector2 origin, Vector2 direction, out Vector2i target) {
            target=new Vector2i(0,0);
            if (player==null || playerGrid==null) return false;
            float best=float.MaxValue; int bestIndex=-1;
            // Probes custom slot indices 0..39 and skips any without a navigation center; the
            // strict comparison keeps the lower index on a tie.
            for (int i=0;i<40;i++) {
                Vector2 center; float score;
                if (!EquipmentSlotsGridUI.TryGetNavigationScreenCenter(player,i,out center)) continue;
                if (GetDirectionalScore(origin,center,direction,out score) && score<best) { best=score; bestIndex=i; }
            }
            if (bestIndex<0) return false;
            target=EquipmentSlotsGridUI.PositionFromSlotIndex(player,bestIndex);
            // A slot index that maps to a negative cell counts as no target.
            return target.x>=0 && target.y>=0;
        }

        /// <summary>
        /// Only the first width*visibleRows element views are considered, so hidden rows past the
        /// player inventory height are never chosen; each active element's rect center is converted
        /// to overlay space and scored.
        /// </summary>
        private static bool TryFindInventoryTargetFromOverlay(Player player, Vector2 origin, Vector2 direction, out Vector2i target, out float score) {
            target=new Vector2i(0,0); score=float.MaxValue;
            if (player==null || InventoryGui.instance==null || InventoryGui.instance.m_playerGrid==null) return false;
            try {
                InventoryGrid grid=InventoryGui.instance.m_playerGrid;
                FieldInfo elementsField=AccessTools.Field(typeof(InventoryGrid), "m_elements");
                System.Collections.IList elements=elementsField!=null ? elementsField.GetValue(grid) as System.Collections.IList : null;
                if (elements==null) return false;
                int width=Mathf.Max(1, EquipmentSlotsGridUI.GetInventoryWidthForPatch(player));
                int visibleRows=Mathf.Max(1, InventoryFieldAccess.GetHeight(PlayerInventoryAccess.Get(player)));
                int visibleCount=width*visibleRows;
                int bestIndex=-1;
                for (int i=0;i<elements.Count && i<visibleCount;i++) {
                    Component c=elements[i] as Component;
                    if (c==null || !c.gameObject.activeInHierarchy) continue;
                    RectTransform rt=c.GetComponent<RectTransform>();
                    if (rt==null) continue;
                    Vector2 center=InventoryWorldToOverlayScreen(rt.TransformPoint(rt.rect.center));
                    float s;
                    if (!GetDirectionalScore(origin, center, direction, out s)) continue;
                    if (s<score) { score=s; bestIndex=i; }
                }
                if (bestIndex<0) return false;
                // Element order is row-major: with width 8, element 13 becomes cell (5,1).
                target=new Vector2i(bestIndex%width,bestIndex/width);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Focus is set to 0 before the selection is applied, so the native grid owns the cursor
        /// even if TrySetGamepadSelection then fails.
        /// </summary>
        private static bool TryMoveToInventory(Player player, Vector2 origin, Vector2 direction) {
            Vector2i q; float score;
            if (!TryFindInventoryTargetFromOverlay(player, origin, direction, out q, out score)) return false;
            Focus=0;
            LanmelinVanillaFocusCursor.Hide();
            return EquipmentSlotsGridUI.TrySetGamepadSelection(player,q);
        }

        /// <summary>
        /// An inventory cell ahead always wins; the appearance panel center is considered only when
        /// no cell is ahead, the panel is not already focused and it is enabled.
        /// </summary>
        private static bool TryMoveToExternal(Player player, Vector2 origin, Vector2 direction) {
            bool currentAppearance=Focus==1;
            float best=float.MaxValue; int kind=0; Vector2i q=new Vector2i(0,0);
            Vector2i inventoryTarget; float inventoryScore;
            if (TryFindInventoryTargetFromOverlay(player, origin, direction, out inventoryTarget, out inventoryScore)) {
                best=inventoryScore; kind=1; q=inventoryTarget;
            } else if (!currentAppearance && CyviLioPlugin.ShowAppearancePanel.Value) {
                Vector2 account=GetAppearanceFocusCenter(player); float a;
                if (GetDirectionalScore(origin,account,direction,out a) && a<best) { best=a; kind=2; }
            }
            if (kind==1) {
                Focus=0;
                LanmelinVanillaFocusCursor.Hide();
                return EquipmentSlotsGridUI.TrySetGamepadSelection(player,q);
            }
            if (kind==2) {
                // Entering this way sets AppearancePart to -1, so the next D-pad input settles on
                // the tab row.
                Focus=1;
                LanmelinNativeInventoryFocusSuppressor.Suppress();
                AppearancePart=-1; AppearanceTab=Mathf.Clamp(AppearanceTab,0,4); AppearanceIndex=0; AppearanceControl=0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The appearance panel can be entered from the inventory only while no container is open.
        /// </summary>
        private static bool TryEnterOverlayFromInventory(Player player, Vector2 origin, Vector2 direction) {
            float best=float.MaxValue; int kind=0;
            if (CyviLioPlugin.ShowAppearancePanel.Value && InventoryGui.instance!=null && !InventoryGui.instance.IsContainerOpen()) {
                Vector2 center=GetAppearanceFocusCenter(player); float score;
                if (GetDirectionalScore(origin,center,direction,out score) && score<best) { best=score; kind=1; }
            }
            if (kind==1) {
                Focus=1;
                LanmelinNativeInventoryFocusSuppressor.Suppress();
                AppearancePart=-1; AppearanceTab=Mathf.Clamp(AppearanceTab,0,4); AppearanceIndex=0; AppearanceControl=0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the grid's private m_uiGroup by its runtime type; null when the field is missing
        /// or holds something else.
        /// </summary>
        private static UIGroupHandler GetGridUIGroup(InventoryGrid grid) {
            try {
                if (grid==null) return null;
                FieldInfo f=AccessTools.Field(grid.GetType(), "m_uiGroup");
                return f!=null ? f.GetValue(grid) as UIGroupHandler : null;
            } catch { return null; }
        }

        /// <summary>
        /// Only the single adjacent cell in the pressed direction is a candidate; cells outside the
        /// grid bounds or with no resolvable screen center are rejected.
        /// </summary>
        private static bool TryGetNativeGridCandidate(InventoryGrid grid, Vector2i selected, Vector2 direction, out Vector2i target, out float score) {
            target=selected; score=float.MaxValue;
            if (grid==null) return false;
            int dx=direction.x>0.5f ? 1 : direction.x<-0.5f ? -1 : 0;
            int dy=direction.y>0.5f ? 1 : direction.y<-0.5f ? -1 : 0;
            if (dx==0 && dy==0) return false;
            int width=GetGridWidth(grid), height=GetGridHeight(grid);
            Vector2i next=new Vector2i(selected.x+dx, selected.y+dy);
            if (next.x<0 || next.y<0 || next.x>=width || next.y>=height) return false;
            Vector2 to=GetInventoryScreenCenter(grid,next);
            // A zero center means the element could not be resolved, and scoring starts from the
            // grid's currently selected cell, not from the passed-in one.
            if (to==Vector2.zero || !GetDirectionalScore(GetSelectedScreenCenter(grid),to,direction,out score)) return false;
            target=next;
            return true;
        }

        /// <summary>
        /// Bounds use the grid's own inventory size, so a step off any edge returns false and
        /// leaves the cursor where it is.
        /// </summary>
        private static bool TryMoveWithinNativeGrid(InventoryGrid grid, Vector2i selected, Vector2 direction) {
            if (grid==null) return false;
            int dx=direction.x>0.5f ? 1 : direction.x<-0.5f ? -1 : 0;
            int dy=direction.y>0.5f ? 1 : direction.y<-0.5f ? -1 : 0;
            if (dx==0 && dy==0) return false;
            int width=GetGridWidth(grid), height=GetGridHeight(grid);
            Vector2i next=new Vector2i(selected.x+dx, selected.y+dy);
            if (next.x<0 || next.y<0 || next.x>=width || next.y>=height) return false;
            // Use vanilla's own public/private method if present. This preserves
            // the native UIGroup logic instead of replacing the cursor ourselves
            // for normal grid-to-grid movement.
            SetNativeGridGamepadSelection(grid, next);
            return true;
        }

        /// <summary>
        /// Width from the grid's private m_inventory, at least 1; 8 when the grid or inventory is
        /// missing.
        /// </summary>
        private static int GetGridWidth(InventoryGrid grid) {
            if (grid==null) return 8;
            try {
                FieldInfo f=AccessTools.Field(typeof(InventoryGrid), "m_inventory");
                Inventory inv = f!=null ? f.GetValue(grid) as Inventory : null;
                if (inv!=null) return Mathf.Max(1, InventoryFieldAccess.GetWidth(inv));
            } catch {}
            return 8;
        }

        /// <summary>
        /// Height from the same inventory, at least 1, with 1 as the default.
        /// </summary>
        private static int GetGridHeight(InventoryGrid grid) {
            if (grid==null) return 1;
            try {
                FieldInfo f=AccessTools.Field(typeof(InventoryGrid), "m_inventory");
                Inventory inv = f!=null ? f.GetValue(grid) as Inventory : null;
                if (inv!=null) return Mathf.Max(1, InventoryFieldAccess.GetHeight(inv));
            } catch {}
            return 1;
        }

        // Stored vanilla visible rows, clamped to the native 4..6 range.
        private static int GetNativeVisibleRowsForNavigation(Player player) {
            if (player==null) return 4;
            try { return Mathf.Clamp(EquipmentSlotsGridUI.ReadStoredVanillaRows(player), 4, 6); } catch { return 4; }
        }

        // Returns the inventory panel in the same top-left overlay coordinate
        // system as the rings.
        private static bool TryGetGridPanelRect(InventoryGrid grid, out Rect screenRect) {
            // All four corners are converted because the y flip swaps top and bottom; min and max
            // rebuild an upright rectangle, and a zero-area result counts as failure.
            screenRect=new Rect(0f,0f,0f,0f);
            if (grid==null) return false;
            try {
                RectTransform rt=grid.GetComponent<RectTransform>();
                if (rt==null) return false;
                Vector3[] corners=new Vector3[4];
                rt.GetWorldCorners(corners);
                Vector2 p0=InventoryWorldToOverlayScreen(corners[0]);
                Vector2 p1=InventoryWorldToOverlayScreen(corners[1]);
                Vector2 p2=InventoryWorldToOverlayScreen(corners[2]);
                Vector2 p3=InventoryWorldToOverlayScreen(corners[3]);
                float minX=Mathf.Min(new float[] { p0.x, p1.x, p2.x, p3.x });
                float maxX=Mathf.Max(new float[] { p0.x, p1.x, p2.x, p3.x });
                float minY=Mathf.Min(new float[] { p0.y, p1.y, p2.y, p3.y });
                float maxY=Mathf.Max(new float[] { p0.y, p1.y, p2.y, p3.y });
                if (maxX<=minX || maxY<=minY) return false;
                screenRect=Rect.MinMaxRect(minX, minY, maxX, maxY);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Fails with MaxValue when the grid rect cannot be built; otherwise aims at the grid's
        /// nearest edge.
        /// </summary>
        private static bool GetDirectionalGridPanelScore(Vector2 origin, InventoryGrid grid, Vector2 direction, out float score) {
            score=float.MaxValue;
            Rect r; if (!TryGetGridPanelRect(grid,out r)) return false;
            return GetDirectionalPanelScore(origin,r,direction,out score);
        }

        /// <summary>
        /// Like TryFindInventoryTargetFromOverlay but bounded by this grid's own width*height, so
        /// it works for container grids as well.
        /// </summary>
        private static bool TryFindGridTargetFromScreen(InventoryGrid grid, Vector2 origin, Vector2 direction, out Vector2i target, out float score) {
            target=new Vector2i(0,0); score=float.MaxValue;
            if (grid==null) return false;
            try {
                FieldInfo elementsField=AccessTools.Field(typeof(InventoryGrid), "m_elements");
                System.Collections.IList elements=elementsField!=null ? elementsField.GetValue(grid) as System.Collections.IList : null;
                if (elements==null) return false;
                int width=GetGridWidth(grid), height=GetGridHeight(grid);
                int max=Mathf.Min(elements.Count, width*height);
                int bestIndex=-1;
                for (int i=0;i<max;i++) {
                    Component c=elements[i] as Component;
                    if (c==null || !c.gameObject.activeInHierarchy) continue;
                    RectTransform rt=c.GetComponent<RectTransform>();
                    if (rt==null) continue;
                    Vector2 center=InventoryWorldToOverlayScreen(rt.TransformPoint(rt.rect.center));
                    float s;
                    if (!GetDirectionalScore(origin, center, direction, out s)) continue;
                    if (s<score) { score=s; bestIndex=i; }
                }
                if (bestIndex<0) return false;
                target=new Vector2i(bestIndex%width,bestIndex/width);
                return true;
            } catch { return false; }
        }


        /// <summary>
        /// Unlike GetDirectionalScore, nothing is rejected: cells behind the origin get a 100000
        /// penalty, so forward -20 scores 100020 plus side terms, and a result is found whenever
        /// any active cell exists. The last term pulls slightly toward the panel center to break
        /// near ties.
        /// </summary>
        private static bool TryFindClosestGridTargetToPanel(InventoryGrid grid, Vector2 origin, Vector2 direction, out Vector2i target) {
            target=new Vector2i(0,0);
            if (grid==null) return false;
            try {
                Rect bounds; if (!TryGetGridPanelRect(grid,out bounds)) return false;
                Vector2 c=bounds.center;

                FieldInfo elementsField=AccessTools.Field(typeof(InventoryGrid), "m_elements");
                System.Collections.IList elements=elementsField!=null ? elementsField.GetValue(grid) as System.Collections.IList : null;
                if (elements==null) return false;
                int width=GetGridWidth(grid), height=GetGridHeight(grid);
                int max=Mathf.Min(elements.Count, width*height);
                float best=float.MaxValue; int bestIndex=-1;
                for (int i=0;i<max;i++) {
                    Component comp=elements[i] as Component;
                    if (comp==null || !comp.gameObject.activeInHierarchy) continue;
                    RectTransform rt=comp.GetComponent<RectTransform>();
                    if (rt==null) continue;
                    Vector2 p=InventoryWorldToOverlayScreen(rt.TransformPoint(rt.rect.center));
                    Vector2 d=p-origin;
                    float forward=Vector2.Dot(d,direction);
                    float side=Mathf.Abs(d.x*direction.y-d.y*direction.x);
                    float score=(forward>=0f ? forward : 100000f+Mathf.Abs(forward)) + side*1.35f + (p-c).sqrMagnitude*0.00001f;
                    if (score<best) { best=score; bestIndex=i; }
                }
                if (bestIndex<0) return false;
                target=new Vector2i(bestIndex%width,bestIndex/width);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Selected cell to element index uses row-major order (x + y*width); out-of-range indices
        /// or missing views give Vector2.zero, which callers treat as no position.
        /// </summary>
        private static Vector2 GetGridSelectedScreenCenter(InventoryGrid grid) {
            if (grid==null) return Vector2.zero;
            try {
                Vector2i sel=InventoryFieldAccess.GetSelected(grid);
                System.Collections.IList elements=AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
                if (elements==null) return Vector2.zero;
                int width=GetGridWidth(grid);
                int index=sel.x+sel.y*width;
                if (index<0 || index>=elements.Count) return Vector2.zero;
                Component c=elements[index] as Component;
                RectTransform rt=c!=null ? c.GetComponent<RectTransform>() : null;
                return rt!=null ? InventoryWorldToOverlayScreen(rt.TransformPoint(rt.rect.center)) : Vector2.zero;
            } catch { return Vector2.zero; }
        }

        /// <summary>
        /// Same conversion for an arbitrary cell, so TryGetNativeGridCandidate and TryHandle can
        /// score a specific target.
        /// </summary>
        private static Vector2 GetInventoryScreenCenter(InventoryGrid grid, Vector2i pos) {
            if (grid==null) return Vector2.zero;
            try {
                System.Collections.IList elements=AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
                if (elements!=null) {
                    int width=GetGridWidth(grid);
                    int i=pos.x+pos.y*width;
                    if (i>=0 && i<elements.Count) {
                        Component c=elements[i] as Component;
                        RectTransform rt=c!=null ? c.GetComponent<RectTransform>() : null;
                        if (rt!=null) return InventoryWorldToOverlayScreen(rt.TransformPoint(rt.rect.center));
                    }
                }
            } catch {}
            return Vector2.zero;
        }

        /// <summary>
        /// Returns the overlay center of the grid's current selection and serves as the origin for
        /// every spatial move from a native grid.
        /// </summary>
        private static Vector2 GetSelectedScreenCenter(InventoryGrid grid) {
            if (grid==null) return Vector2.zero;
            try {
                Vector2i selected=InventoryFieldAccess.GetSelected(grid);
                System.Collections.IList elements=AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
                if (elements!=null) {
                    int width=GetGridWidth(grid);
                    int index=selected.x+selected.y*width;
                    if (index>=0 && index<elements.Count) {
                        Component c=elements[index] as Component;
                        RectTransform rt=c!=null ? c.GetComponent<RectTransform>() : null;
                        if (rt!=null) return InventoryWorldToOverlayScreen(rt.TransformPoint(rt.rect.center));
                    }
                }
            } catch {}
            return Vector2.zero;
        }

        internal static bool IsGridControllerActive(InventoryGrid grid) {
            try {
                InventoryGui gui=InventoryGui.instance;
                if (gui==null || grid==null) return false;
                FieldInfo activeField=AccessTools.Field(typeof(InventoryGui),"m_activeGroup");
                UIGroupHandler active=activeField!=null ? activeField.GetValue(gui) as UIGroupHandler : null;
                UIGroupHandler gridGroup=GetGridUIGroup(grid);
                // Prefer the native active group; fall back to the last grid that
                // received controller input, then to the selected UI object.
                if (active!=null && gridGroup!=null) return ReferenceEquals(active,gridGroup);
                // ControllerGridOwner is consulted only when either the active group or the grid's
                // group is null.
                if (ControllerGridOwner!=null) return ReferenceEquals(ControllerGridOwner,grid);
                EventSystem es=EventSystem.current;
                GameObject selected=es!=null ? es.currentSelectedGameObject : null;
                if (selected!=null) {
                    Transform gridTransform=grid.transform;
                    return selected.transform==gridTransform || selected.transform.IsChildOf(gridTransform);
                }
                return false;
            } catch { return false; }
        }

        /// <summary>
        /// Raw m_activeGroup read; callers that need the right side panel use FindNativeRightGroup
        /// instead.
        /// </summary>
        private static UIGroupHandler GetActiveInventoryGroup() {
            try {
                InventoryGui gui=InventoryGui.instance;
                FieldInfo g=gui!=null ? AccessTools.Field(typeof(InventoryGui), "m_activeGroup") : null;
                return g!=null ? g.GetValue(gui) as UIGroupHandler : null;
            } catch { return null; }
        }

        /// <summary>
        /// Climbs from target toward root and stops after checking root itself; if root is not an
        /// ancestor, the climb reaches the top of the hierarchy.
        /// </summary>
        private static bool TransformMatchesAnyKeyword(Transform root, Transform target, string[] keywords) {
            if (root==null || target==null) return false;
            Transform t=target;
            while (t!=null) {
                string name=t.name ?? string.Empty;
                for (int i=0;i<keywords.Length;i++) {
                    if (name.IndexOf(keywords[i], StringComparison.OrdinalIgnoreCase)>=0) return true;
                }
                if (t==root) break;
                t=t.parent;
            }
            return false;
        }

        /// <summary>
        /// Clears recycle focus, the container-return flag and its visuals, but leaves Focus
        /// unchanged.
        /// </summary>
        internal static void CancelRecycleFocus() {
            RecycleSlotFocused=false;
            RecyclePart=0;
            ReturnToContainerGrid=false;
            LanmelinRecycleUI.SetGamepadFocusVisual(false);
            LanmelinVanillaFocusCursor.Hide();
        }

        // Detect only the vanilla trophies/skills/stat panel.
        internal static bool IsNativeRightSidePanelActive() {
            try {
                InventoryGui gui=InventoryGui.instance;
                UIGroupHandler active=GetActiveInventoryGroup();
                if (gui==null || active==null || gui.IsContainerOpen()) return false;
                Transform activeTransform=active.transform;
                if (activeTransform==null) return false;

                // Reject a selection on the player grid or the crafting panel.
                EventSystem es=EventSystem.current;
                // A current selection inside the player grid or crafting panel vetoes the
                // right-panel result even if the active group's name would match.
                GameObject selected=es!=null ? es.currentSelectedGameObject : null;
                if (selected!=null) {
                    Transform t=selected.transform;
                    if (gui.m_playerGrid!=null && (t==gui.m_playerGrid.transform || t.IsChildOf(gui.m_playerGrid.transform))) return false;
                    FieldInfo craftingField=AccessTools.Field(typeof(InventoryGui), "m_crafting");
                    object crafting=craftingField!=null ? craftingField.GetValue(gui) : null;
                    Transform craftingTransform=(crafting as Component)?.transform ?? ((crafting as GameObject)?.transform) ?? (crafting as Transform);
                    if (craftingTransform!=null && (t==craftingTransform || t.IsChildOf(craftingTransform))) return false;
                }

                string[] rightKeywords=new string[] { "trophy", "trophies", "skill", "skills", "achievement", "achievements", "stat", "stats" };
                Transform t2=activeTransform;
                while (t2!=null) {
                    string name=t2.name ?? string.Empty;
                    for (int i=0;i<rightKeywords.Length;i++) {
                        if (name.IndexOf(rightKeywords[i], StringComparison.OrdinalIgnoreCase)>=0) return true;
                    }
                    t2=t2.parent;
                }

                // When no ancestor name matches, the group is compared with the reflective search
                // in FindNativeRightGroup.
                UIGroupHandler nativeRight=FindNativeRightGroup();
                return nativeRight!=null && ReferenceEquals(active,nativeRight);
            } catch { return false; }
        }

        internal static bool IsPlayerInventoryControllerActive() {
            try {
                InventoryGui gui=InventoryGui.instance;
                if (gui==null || gui.m_playerGrid==null || gui.IsContainerOpen()) return false;

                // Checks run in order: the player grid group, then groups related to m_player,
                // then crafting (false), then the right panel (false), and any other active group
                // counts as inventory.
                UIGroupHandler active=GetActiveInventoryGroup();
                UIGroupHandler playerGroup=GetGridUIGroup(gui.m_playerGrid);
                if (active!=null) {
                    if (playerGroup!=null && ReferenceEquals(active,playerGroup)) return true;

                    Transform activeTransform=active.transform;
                    Transform playerRoot=gui.m_player!=null ? gui.m_player.transform : null;
                    if (activeTransform!=null && playerRoot!=null &&
                        (activeTransform==playerRoot || activeTransform.IsChildOf(playerRoot) || playerRoot.IsChildOf(activeTransform))) return true;

                    // Crafting can be a nested active native group; do not treat
                    // it as the player inventory.
                    FieldInfo craftingField=AccessTools.Field(typeof(InventoryGui), "m_crafting");
                    object crafting=craftingField!=null ? craftingField.GetValue(gui) : null;
                    Transform craftingTransform=(crafting as Component)?.transform ?? ((crafting as GameObject)?.transform) ?? (crafting as Transform);
                    if (craftingTransform!=null && activeTransform!=null &&
                        (activeTransform==craftingTransform || activeTransform.IsChildOf(craftingTransform) || craftingTransform.IsChildOf(activeTransform))) return false;

                    UIGroupHandler nativeRight=FindNativeRightGroup();
                    if (nativeRight!=null && ReferenceEquals(active,nativeRight)) return false;

                    // Any active group except the right native panel and the
                    // crafting group is treated as inventory.
                    return true;
                }
                // With no active group, the event-system selection decides, and a selection inside
                // crafting is the only case that returns false.
                GameObject selected=EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (selected!=null) {
                    Transform selectedTransform=selected.transform;
                    Transform playerTransform=gui.m_playerGrid.transform;
                    if (selectedTransform==playerTransform || selectedTransform.IsChildOf(playerTransform)) return true;
                    FieldInfo craftingField=AccessTools.Field(typeof(InventoryGui), "m_crafting");
                    object crafting=craftingField!=null ? craftingField.GetValue(gui) : null;
                    Transform craftingTransform=(crafting as Component)?.transform ?? ((crafting as GameObject)?.transform) ?? (crafting as Transform);
                    if (craftingTransform!=null && (selectedTransform==craftingTransform || selectedTransform.IsChildOf(craftingTransform))) return false;
                }

                // Fail open for player-grid movement.
                return true;
            } catch { return true; }
        }

        private static bool TryEnterRecycleSlot(InventoryGrid grid, Player player, Vector2 direction, Vector2i selected) {
            return false;
        }

        /// <summary>
        /// Prefers the grid's own SetGamepadSelection(Vector2i) and otherwise writes the selected
        /// field directly; returns false only when both routes throw.
        /// </summary>
        internal static bool SetNativeGridGamepadSelection(InventoryGrid grid, Vector2i pos) {
            if (grid==null) return false;
            try {
                MethodInfo method=AccessTools.Method(typeof(InventoryGrid), "SetGamepadSelection", new Type[] { typeof(Vector2i) });
                if (method!=null) {
                    method.Invoke(grid, new object[] { pos });
                    return true;
                }
            } catch {}
            try {
                InventoryFieldAccess.SetSelected(grid, pos);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Reads the private m_containerGrid; callers check IsContainerOpen themselves, because the
        /// field can hold a grid while no container is open.
        /// </summary>
        internal static InventoryGrid GetOpenContainerGrid() {
            try {
                InventoryGui gui=InventoryGui.instance;
                FieldInfo f=gui!=null ? AccessTools.Field(typeof(InventoryGui), "m_containerGrid") : null;
                return f!=null ? f.GetValue(gui) as InventoryGrid : null;
            } catch { return null; }
        }

        /// <summary>
        /// Returns true whenever recycle focus was active and a GUI exists, even when no grid or
        /// target is found, so the input is consumed and focus stays on the recycle slot. The group
        /// is activated before the selection is set on it.
        /// </summary>
        private static bool TryLeaveRecycleSlot(Player player, Vector2 direction) {
            if (!RecycleSlotFocused) return false;
            InventoryGui gui=InventoryGui.instance;
            if (gui==null) return false;
            InventoryGrid grid=ReturnToContainerGrid && gui.IsContainerOpen() ? GetOpenContainerGrid() : gui.m_playerGrid;
            if (grid==null) return true;
            Vector2 from=GetRecycleFocusCenter();
            Vector2i target; float score;
            if (!TryFindGridTargetFromScreen(grid,from,direction,out target,out score)) return true;
            RecycleSlotFocused=false;
            Focus=0;
            RecyclePart=0;
            ReturnToContainerGrid=false;
            LanmelinRecycleUI.SetGamepadFocusVisual(false);
            ControllerGridOwner=grid;
            ActivateNativeGroup(GetGridUIGroup(grid));
            SetNativeGridGamepadSelection(grid,target);
            return true;
        }

        /// <summary>
        /// Lets a D-pad press at the player grid's edge jump into an open container. The edge test
        /// uses the base row count, so with width 8, right at x = 7 or down on the last base row
        /// qualifies. If no container cell lies ahead, the nearest cell to the container panel is
        /// used. Stamping the frame makes a later TryHandle call in the same frame return early.
        /// </summary>
        internal static bool TryHandleStorageEntryWhileNativeDrag(InventoryGrid playerGrid, Player player, bool left, bool right, bool up, bool down) {
            if (playerGrid==null || player==null) return false;
            if (!left && !right && !up && !down) return false;
            InventoryGui gui=InventoryGui.instance;
            InventoryGrid entry=null;
            try {
                if (gui==null || !gui.IsContainerOpen()) return false;
                entry=GetOpenContainerGrid();
            } catch { return false; }
            if (entry==null || !entry.gameObject.activeInHierarchy) return false;
            Vector2 d=Direction(left,right,up,down);
            if (d==Vector2.zero) return false;

            Vector2i selected=InventoryFieldAccess.GetSelected(playerGrid);
            Inventory inv=PlayerInventoryAccess.Get(player);
            int width=inv!=null ? Mathf.Max(1,InventoryFieldAccess.GetWidth(inv)) : Mathf.Max(1,EquipmentSlotsGridUI.GetInventoryWidthForPatch(player));
            int playerRows=Mathf.Max(1,EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player));
            bool edge=(left && selected.x<=0) || (right && selected.x>=width-1) || (up && selected.y<=0) || (down && selected.y>=playerRows-1);
            if (!edge) return false;

            Vector2 fromCenter=GetSelectedScreenCenter(playerGrid);
            Vector2i target; float score;
            bool found=TryFindGridTargetFromScreen(entry,fromCenter,d,out target,out score);
            float panelScore;
            if (!found && GetDirectionalGridPanelScore(fromCenter,entry,d,out panelScore)) {
                found=TryFindClosestGridTargetToPanel(entry,fromCenter,d,out target);
                if (found) score=panelScore;
            }
            if (!found) return false;

            ControllerGridOwner=entry;
            ActivateNativeGroup(GetGridUIGroup(entry));
            SetNativeGridGamepadSelection(entry,target);
            LastControllerInputHandledFrame=Time.frameCount;
            return true;
        }

        internal static bool TryHandle(InventoryGrid grid, Player player, Vector2i selected, bool left, bool right, bool up, bool down) {
            // Any loss of gamepad, GUI, player or grid clears all focus state, so stale panel
            // focus cannot survive a menu close.
            if (player==null || grid==null || !ZInput.IsGamepadActive() || !InventoryGui.IsVisible()) { Reset(); return false; }

            // Recycle focus is dropped and the input is passed back to the native handler rather
            // than consumed.
            if (RecycleSlotFocused) {
                CancelRecycleFocus();
                return false;
            }

            if (Focus==1 && AppearancePart!=0) {
                // A lone LT tap (no other input) returns focus to the tab row.
                bool lt=ZInput.GetButtonDown("JoyLTrigger");
                bool ltUp=ZInput.GetButtonUp("JoyLTrigger");
                bool rt=ZInput.GetButton("JoyRTrigger");
                bool rtDown=ZInput.GetButtonDown("JoyRTrigger");
                bool otherAppearanceInput=left || right || up || down || ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyButtonX") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyRStickUp") || ZInput.GetButtonDown("JoyRStickDown");
                // Holding or pressing RT cancels the pending return, so an LT+RT chord never
                // counts as a lone LT tap.
                if (rt || rtDown) {
                    AppearanceReturnPendingL2=false;
                } else {
                    if (lt) {
                        // Trace: LT pressed alone sets pending; any D-pad or face-button input
                        // before release clears it; LT released with pending still set jumps to
                        // the tab row and consumes the release.
                        AppearanceReturnPendingL2=!otherAppearanceInput;
                    } else if (otherAppearanceInput) {
                        AppearanceReturnPendingL2=false;
                    }
                    if (AppearanceReturnPendingL2 && ltUp) {
                        AppearanceReturnPendingL2=false;
                        AppearancePart=0;
                        AppearanceTab=Mathf.Clamp(AppearanceTab,0,4);
                        AppearanceIndex=0; AppearanceControl=0;
                        LanmelinAppearanceUI.SetGamepadTab(AppearanceTab);
                        return true;
                    }
                }
            } else {
                // On the tab row or outside the panel, nothing is pending.
                AppearanceReturnPendingL2=false;
            }

            // While the custom appearance UI has focus, B belongs to that UI
            // and returns to the tab row.
            if (Focus==1 && ZInput.GetButtonDown("JoyButtonB")) {
                // The button state is cleared so the native GUI does not also act on this B press;
                // on the tab row B is consumed with no change.
                ZInput.ResetButtonStatus("JoyButtonB");
                if (AppearancePart!=0) {
                    AppearancePart=0; AppearanceTab=Mathf.Clamp(AppearanceTab,0,4); AppearanceIndex=0; AppearanceControl=0;
                    LanmelinAppearanceUI.SetGamepadTab(AppearanceTab);
                }
                return true;
            }

            // X switches between the item list and the show/hide row.
            if (Focus==1 && ZInput.GetButtonDown("JoyButtonX") && !ZInput.GetButton("JoyLTrigger")) {
                if (AppearancePart==2) {
                    AppearancePart=1;
                    AppearanceControl=0;
                } else if (AppearancePart==1) {
                    AppearancePart=2;
                    LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, LanmelinAppearanceController.GetKnownForSlot(player,(LanmelinAppearanceSlot)AppearanceTab).Count);
                }
                ZInput.ResetButtonStatus("JoyButtonX");
                return true;
            }

            // A, or X while LT is held, activates the focused element, and both buttons are
            // cleared afterwards so the native GUI does not act on them.
            if (Focus==1 && (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyButtonX"))) {
                List<LanmelinAppearanceEntry> items=LanmelinAppearanceController.GetKnownForSlot(player,(LanmelinAppearanceSlot)AppearanceTab);
                if (AppearancePart==3) {
                    LanmelinAppearanceEntry cur=LanmelinAppearanceController.GetSlot((LanmelinAppearanceSlot)AppearanceTab);
                    if (AppearanceTab==4) {
                        // On tab 4 the choice is SetOtherNormal or SetOtherHidden; on other tabs
                        // the current slot entry is re-applied with AppearanceControl==1 as the
                        // last argument, and only when it has a prefab.
                        if (AppearanceControl==0) LanmelinAppearanceController.SetOtherNormal(player); else LanmelinAppearanceController.SetOtherHidden(player,true);
                    } else if (cur!=null && !string.IsNullOrEmpty(cur.Prefab)) {
                        LanmelinAppearanceController.SetSlot(player,(LanmelinAppearanceSlot)AppearanceTab,cur.Prefab,cur.Variant,AppearanceControl==1);
                    }
                    AppearancePart=2;
                    LanmelinAppearancePreview.Invalidate();
                    AppearancePart=2;
                    LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                } else if (AppearancePart==0) {
                    // From the tab row, A enters the item list at its first entry.
                    AppearancePart=2; AppearanceIndex=0;
                    LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                } else if (AppearancePart==1) {
                    LanmelinAppearanceEntry cur=LanmelinAppearanceController.GetSlot((LanmelinAppearanceSlot)AppearanceTab);
                    if (AppearanceTab==4) {
                        if (AppearanceControl==0) LanmelinAppearanceController.SetOtherNormal(player);
                        else LanmelinAppearanceController.SetOtherHidden(player,true);
                    } else if (AppearanceControl==0) {
                        // On row 1, the left button clears the slot and the right one re-applies
                        // the current entry with true as the last argument.
                        LanmelinAppearanceController.ClearSlot(player,(LanmelinAppearanceSlot)AppearanceTab);
                    } else if (cur!=null) {
                        LanmelinAppearanceController.SetSlot(player,(LanmelinAppearanceSlot)AppearanceTab,cur.Prefab,cur.Variant,true);
                    }
                    LanmelinAppearancePreview.Invalidate();
                    AppearancePart=2;
                    LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                } else if (AppearancePart==2 && AppearanceIndex>=0 && AppearanceIndex<items.Count) {
                    // The scroll offset is read before equipping because the action can re-sort
                    // the list.
                    float im=LanmelinAppearanceUI.GetGamepadScrollY();
                    LanmelinAppearanceEntry e=items[AppearanceIndex];
                    if (AppearanceTab==4) {
                        ItemDrop.ItemData od=LanmelinAppearanceController.GetItemData(e.Prefab,e.Variant);
                        if (od!=null) LanmelinAppearanceController.ToggleOther(player,od,e.Variant);
                    } else {
                        LanmelinAppearanceController.SetSlot(player,(LanmelinAppearanceSlot)AppearanceTab,e.Prefab,e.Variant,false);
                    }
                    // Preserve row-list scroll across equip/re-sort.
                    LanmelinAppearanceUI.RestoreGamepadScroll(im);
                    LanmelinAppearancePreview.Invalidate();
                }
                ZInput.ResetButtonStatus("JoyButtonA");
                ZInput.ResetButtonStatus("JoyButtonX");
                return true;
            }

            // Stick clicks step zoom here as in UpdatePreviewZoom and consume the input.
            if (Focus==1 && ZInput.GetButtonDown("JoyRStickUp")) { LanmelinAppearancePreview.AdjustZoom(0.08f); ZInput.ResetButtonStatus("JoyRStickUp"); return true; }
            if (Focus==1 && ZInput.GetButtonDown("JoyRStickDown")) { LanmelinAppearancePreview.AdjustZoom(-0.08f); ZInput.ResetButtonStatus("JoyRStickDown"); return true; }

            Vector2 direction=Direction(left,right,up,down);
            // Without a direction, the panel swallows the input while native focus passes it on.
            if (direction==Vector2.zero) return Focus!=0;
            // Stops a second directional move in a frame where a storage-entry or grid move
            // already ran.
            if (LastControllerInputHandledFrame==Time.frameCount) return true;

            int baseHeight=EquipmentSlotsGridUI.GetBaseHeightValueForPatch(player);
            int selectedSlot=EquipmentSlotsGridUI.SlotIndexFromPosition(player, selected);

            if (Focus==0) {
                InventoryGui gui=InventoryGui.instance;
                // The container grid counts only while a container is open, and onContainer tells
                // whether the input came from it.
                InventoryGrid container=gui!=null && gui.IsContainerOpen() ? GetOpenContainerGrid() : null;
                bool onContainer=container!=null && ReferenceEquals(grid,container);
                Vector2 from=GetSelectedScreenCenter(grid);

                if (onContainer) {
                    Vector2i overlayTarget; float overlayScore;
                    // Moves within the container first; only when no container cell lies ahead
                    // does it try to exit into the player grid.
                    if (TryFindGridTargetFromScreen(grid,from,direction,out overlayTarget,out overlayScore)) {
                        ControllerGridOwner=grid;
                        SetNativeGridGamepadSelection(grid,overlayTarget);
                        LastControllerInputHandledFrame=Time.frameCount;
                        return true;
                    }
                    Vector2i playerTarget; float playerScore;
                    if (gui.m_playerGrid!=null && TryFindGridTargetFromScreen(gui.m_playerGrid,from,direction,out playerTarget,out playerScore)) {
                        float exitScore=playerScore;
                        float panelScore;
                        // The cell target is always used, but the player grid panel's edge score
                        // replaces the cell score when the panel rect resolves.
                        GetDirectionalGridPanelScore(from,gui.m_playerGrid,direction,out panelScore);
                        if (panelScore<float.MaxValue) exitScore=panelScore;
                        if (exitScore<float.MaxValue) {
                            ControllerGridOwner=gui.m_playerGrid;
                            ActivateNativeGroup(GetGridUIGroup(gui.m_playerGrid));
                            SetNativeGridGamepadSelection(gui.m_playerGrid,playerTarget);
                            LastControllerInputHandledFrame=Time.frameCount;
                            return true;
                        }
                    }
                    // Returning false leaves the move to the native grid logic.
                    return false;
                }

                // Neighbor codes: q >= 0 is a slot index, q <= -100000 encodes a cell index as
                // -100000-q, and any other negative value means no neighbor. For example, q =
                // -100013 with width 8 is index 13, cell (5,1).
                int q=EquipmentSlotsGridUI.FindGamepadNeighbor(player,selectedSlot,left,right,up,down);
                bool customNative=q>=0 || q<=-100000;
                float nativeBest=float.MaxValue; int nativeKind=0; Vector2i nativePos=new Vector2i(0,0); int nativeX=-1;
                if (customNative) {
                    Vector2i target;
                    int inventoryWidth=EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
                    if (q<=-100000) {
                        int customIndex=-100000-q;
                        target=new Vector2i(customIndex%inventoryWidth,customIndex/inventoryWidth);
                        nativeX=customIndex;
                    }
                    else target=EquipmentSlotsGridUI.PositionFromSlotIndex(player,q);
                    Vector2 to=GetInventoryScreenCenter(grid,target);
                    float score;
                    // The neighbor is kept only if its screen center also lies ahead of the
                    // current cell.
                    if (GetDirectionalScore(from,to,direction,out score)) { nativeBest=score; nativeKind=1; nativePos=target; }
                }
                if (container!=null) {
                    Vector2i storageTarget; float storageScore;
                    bool found=TryFindGridTargetFromScreen(container,from,direction,out storageTarget,out storageScore);
                    float panelScore;
                    if (!found && GetDirectionalGridPanelScore(from,container,direction,out panelScore)) {
                        found=TryFindClosestGridTargetToPanel(container,from,direction,out storageTarget);
                        if (found) storageScore=panelScore;
                    }
                    // The container competes on score and must strictly beat the native neighbor;
                    // with no native neighbor, any container hit wins.
                    if (found && storageScore<nativeBest) { nativeBest=storageScore; nativeKind=2; nativePos=storageTarget; }
                }
                if (nativeKind==1) {
                    ControllerGridOwner=grid;
                    if (nativeX>=0) {
                        int inventoryWidth=EquipmentSlotsGridUI.GetInventoryWidthForPatch(player);
                        // The selected field is written directly and no group is activated,
                        // because the cursor stays in the same grid.
                        InventoryFieldAccess.SetSelected(grid,new Vector2i(nativeX%inventoryWidth,nativeX/inventoryWidth));
                    } else InventoryFieldAccess.SetSelected(grid,EquipmentSlotsGridUI.PositionFromSlotIndex(player,q));
                    LastControllerInputHandledFrame=Time.frameCount;
                    return true;
                }
                if (nativeKind==2) {
                    ControllerGridOwner=container;
                    // Crossing into the container activates its native group before setting the
                    // selection so the container receives later input.
                    ActivateNativeGroup(GetGridUIGroup(container));
                    SetNativeGridGamepadSelection(container,nativePos);
                    LastControllerInputHandledFrame=Time.frameCount;
                    return true;
                }
                return false;
            }

            if (Focus==1) {
                List<LanmelinAppearanceEntry> items=LanmelinAppearanceController.GetKnownForSlot(player,(LanmelinAppearanceSlot)AppearanceTab);
                // The index is clamped to the current list on every directional input, since the
                // list can shrink after equipping; an empty list resets it to 0.
                if (items==null || items.Count==0) AppearanceIndex=0; else {
                    AppearanceIndex=Mathf.Clamp(AppearanceIndex,0,items.Count-1);
                    if (AppearancePart==2) LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                }
                // The first directional input after entering the panel only places the cursor on
                // the tab row and is consumed.
                if (AppearancePart<0) { AppearancePart=0; AppearanceTab=Mathf.Clamp(AppearanceTab,0,4); AppearanceIndex=0; AppearanceControl=0; LanmelinAppearanceUI.SetGamepadTab(AppearanceTab); return true; }
                if (left) {
                    // Changing tabs resets the list position; in the list, left moves only from
                    // the right column (odd index) to the left one.
                    if (AppearancePart==0) { if (AppearanceTab>0) AppearanceTab--; AppearanceIndex=0; LanmelinAppearanceUI.SetGamepadTab(AppearanceTab); }
                    else if (AppearancePart==1) { if (AppearanceControl>0) AppearanceControl--; }
                    else if (AppearancePart==2) { if (AppearanceIndex%2==1) AppearanceIndex--; }
                    else if (AppearancePart==3) AppearanceControl=0;
                    if (AppearancePart==2) LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                    return true;
                }
                if (right) {
                    if (AppearancePart==0) { if (AppearanceTab<4) AppearanceTab++; AppearanceIndex=0; LanmelinAppearanceUI.SetGamepadTab(AppearanceTab); }
                    else if (AppearancePart==1) { if (AppearanceControl<1) AppearanceControl++; }
                    else if (AppearancePart==2) { if (AppearanceIndex%2==0 && AppearanceIndex+1<items.Count) AppearanceIndex++; }
                    else if (AppearancePart==3) AppearanceControl=1;
                    if (AppearancePart==2) LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                    return true;
                }
                if (up) {
                    // Up does nothing on the tab row, row 1 or the left area; in the list it moves
                    // one row up when not on the first row.
                    if (AppearancePart==3 || AppearancePart==0 || AppearancePart==1) return true;
                    if (AppearancePart==2) { if (AppearanceIndex>=2) AppearanceIndex-=2; }
                    if (AppearancePart==2) LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                    return true;
                }
                if (down) {
                    // Down moves one row, or to the next entry when the row below has none: with 6
                    // entries, index 4 goes to 5, and index 5 stays put.
                    if (AppearancePart==2) { int j=AppearanceIndex+2; if (j<items.Count) AppearanceIndex=j; else if (AppearanceIndex+1<items.Count) AppearanceIndex++; }
                    if (AppearancePart==2) LanmelinAppearanceUI.SetGamepadItemIndex(AppearanceIndex, items.Count);
                    return true;
                }
                // Any other input while the panel has focus is consumed.
                return true;
            }
            // Focus values other than 0 and 1 consume directional input without moving.
            return true;
        }
    }
}
