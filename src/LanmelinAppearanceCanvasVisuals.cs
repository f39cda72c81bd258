/*
 * Builds and refreshes an appearance panel as a uGUI hierarchy under the inventory root. The panel
 * holds five slot tabs, a preview image, the current entry's icon and name, and a two-column icon
 * grid of known entries for the chosen slot. Update hides the root whenever the panel should not
 * show. It creates the root, background and header once, repositions and re-layers the root on
 * every visible call, and rebuilds the other child widgets only when slot, entry count, scroll or
 * current selection changes. Static fields hold the widget references and the last-seen values
 * that gate rebuilds. Clear destroys the hierarchy and resets those values so the next Update
 * starts over.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    internal static class LanmelinAppearanceCanvasVisuals
    {
        private static GameObject Root;
        private static RectTransform Rect;
        private static Image Background;
        private static Text Header;
        /// <summary>
        /// Widgets destroyed and recreated on each rebuild; anything removed from this list
        /// survives rebuilds.
        /// </summary>
        private static readonly List<GameObject> Dynamic = new List<GameObject>();
        private static Font CachedFont;
        private static Sprite CachedBkgSprite;
        private static Texture CachedBkgTexture;
        private static bool Built;
        /// <summary>
        /// Starts at -1 so the first comparison with a real slot index always differs.
        /// </summary>
        private static int LastSelected = -1;
        private static int LastCount = -1;
        /// <summary>
        /// NaN never compares approximately equal to a real scroll value, so the first visible
        /// Update always rebuilds.
        /// </summary>
        private static float LastScroll = float.NaN;
        private static string LastCurrentKey = null;
        private static Texture LastPreviewTexture = null;
        private static bool LastFront = false;
        private static bool LayerInitialized = false;
        /// <summary>
        /// Returns the cached font if there is one. Otherwise it takes the first Text under the
        /// player panel that has a font, or falls back to the built-in Arial. Any exception from
        /// the search is swallowed and leads to the fallback. Clear does not reset the cache, so
        /// the font found first is kept.
        /// </summary>
        private static Font GetVanillaFont(InventoryGui gui)
        {
            if (CachedFont != null)
            {
                return CachedFont;
            }

            try
            {
                if (gui?.m_player != null)
                {
                    Text[] texts = gui.m_player.GetComponentsInChildren<Text>(true);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        if (texts[i] != null && texts[i].font != null)
                        {
                            CachedFont = texts[i].font;
                            return CachedFont;
                        }
                    }
                }
            }
            catch
            {
            }

            CachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return CachedFont;
        }

        /// <summary>
        /// Re-reads the vanilla "Bkg" image on every call and overwrites the cache when it is
        /// found. When it is not found it returns the previously cached sprite, which is null until
        /// one lookup succeeds.
        /// </summary>
        private static Sprite GetBkgSprite(InventoryGui gui)
        {
            try
            {
                Transform bkg = gui != null && gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                Image image = bkg != null ? bkg.GetComponent<Image>() : null;
                if (image != null)
                {
                    CachedBkgSprite = image.sprite;
                    CachedBkgTexture = image.mainTexture;
                }
            }
            catch
            {
            }

            return CachedBkgSprite;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps local layout values, so ConfigureRect
        /// positions are relative to the parent.
        /// </summary>
        private static GameObject Make(string name, Transform parent, System.Type component)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), component);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// With equal anchors sizeDelta is the real size. With top-left anchor and pivot, pos is
        /// the offset from the parent's top-left corner, and negative y moves down.
        /// </summary>
        private static void ConfigureRect(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Registered in Dynamic so the next rebuild destroys it. raycastTarget is off so the
        /// widget does not take clicks meant for the inventory.
        /// </summary>
        private static Image AddImage(string name, Transform parent, Sprite sprite, Color color)
        {
            GameObject go = Make(name, parent, typeof(Image));
            Dynamic.Add(go);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static Text AddText(string name, Transform parent, string value, int size, TextAnchor align)
        {
            GameObject go = Make(name, parent, typeof(Text));
            Dynamic.Add(go);
            Text text = go.GetComponent<Text>();
            text.font = GetVanillaFont(InventoryGui.instance);
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = align;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.text = value;
            return text;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame. The null check skips entries Unity already
        /// destroyed, for example after Clear destroyed the root.
        /// </summary>
        private static void ClearDynamic()
        {
            for (int i = 0; i < Dynamic.Count; i++)
            {
                if (Dynamic[i] != null)
                {
                    UnityEngine.Object.Destroy(Dynamic[i]);
                }
            }

            Dynamic.Clear();
        }

        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            // Hiding instead of destroying keeps the built widgets for when the inventory opens
            // again.
            if (!CyviLioPlugin.ShowAppearancePanel.Value || Player.m_localPlayer == null || !InventoryGui.IsVisible() || gui == null || gui.m_inventoryRoot == null)
            {
                if (Root != null)
                {
                    Root.SetActive(false);
                }

                return;
            }

            if (Root == null)
            {
                Root = new GameObject("LanmelinAppearanceCanvasVisuals", typeof(RectTransform));
                Root.transform.SetParent(gui.m_inventoryRoot, false);
                // First sibling puts the panel behind the existing inventory children until focus
                // moves it forward.
                Root.transform.SetAsFirstSibling();
                Rect = Root.GetComponent<RectTransform>();
                Rect.anchorMin = Rect.anchorMax = new Vector2(0.5f, 0.5f);
                Rect.pivot = new Vector2(0.5f, 0.5f);

                Transform vanillaBkg = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                if (vanillaBkg != null)
                {
                    // The cloned vanilla background is stretched with zero offsets so it fills the
                    // root at any size. Being first sibling inside Root, it draws beneath every
                    // other widget.
                    GameObject go = UnityEngine.Object.Instantiate(vanillaBkg.gameObject, Root.transform);
                    Background = go.GetComponent<Image>();
                    RectTransform rt = go.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.pivot = new Vector2(0.5f, 0.5f);
                        rt.offsetMin = Vector2.zero;
                        rt.offsetMax = Vector2.zero;
                        rt.localScale = Vector3.one;
                    }

                    go.transform.SetAsFirstSibling();
                }

                Header = AddText("Header", Root.transform, string.Empty, 10, TextAnchor.MiddleCenter);
                ConfigureRect(Header.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(-12f, 20f));
                // Header was registered by AddText. Removing it from Dynamic keeps it alive across
                // rebuilds, since it is only retitled.
                Dynamic.Remove(Background.gameObject);
                Dynamic.Remove(Header.gameObject);
                Built = true;
            }

            float scale = Mathf.Max(0.5f, CyviLioPlugin.AppearanceScale.Value);
            // Screen-space rect built from a 270x320 base size plus the configured position and
            // scale.
            Rect panelRect = LanmelinOverlayCoordinateUtil.GetPanelRect(270f, 320f, CyviLioPlugin.AppearanceX.Value, CyviLioPlugin.AppearanceY.Value, CyviLioPlugin.AppearanceScale.Value);
            float canvasScale = 1f;
            try { canvasScale = Mathf.Max(0.0001f, (gui.m_inventoryRoot as RectTransform)?.lossyScale.x ?? 1f); } catch { }
            // Dividing by the inventory root's lossy scale converts screen pixels to local units.
            // For example, a 540x640 screen rect at canvas scale 2 gives a 270x320 sizeDelta.
            Rect.sizeDelta = new Vector2(panelRect.width / canvasScale, panelRect.height / canvasScale);
            // Offsets are measured from screen centre, and y is negated because the rect's y grows
            // downward. For example, on 1920x1080 with centre (1060, 590) and scale 2, the result
            // is (50, -25).
            Rect.anchoredPosition = new Vector2((panelRect.center.x - Screen.width * 0.5f) / canvasScale, -(panelRect.center.y - Screen.height * 0.5f) / canvasScale);
            Rect.localScale = Vector3.one;
            Root.SetActive(true);

            bool front = LanmelinOverlayGamepad.IsAppearanceFocused;
            // Sibling order is rewritten only when focus changes. A focused panel draws above the
            // inventory, an unfocused one behind it.
            if (!LayerInitialized || LastFront != front)
            {
                if (front)
                {
                    Root.transform.SetAsLastSibling();
                }
                else
                {
                    Root.transform.SetAsFirstSibling();
                }
                LastFront = front;
                LayerInitialized = true;
            }
            Header.text = "見た目装備";
            Header.font = GetVanillaFont(gui);

            Sprite bkg = GetBkgSprite(gui);
            // Clamped to 0..4 to match the five tabs and the slot cast.
            int index = Mathf.Clamp(LanmelinAppearanceUI.SelectedSlotForVisuals, 0, 4);
            // A null result becomes an empty list so Count and the grid loop are safe.
            List<LanmelinAppearanceEntry> known = LanmelinAppearanceController.GetKnownForSlot(Player.m_localPlayer, (LanmelinAppearanceSlot)index) ?? new List<LanmelinAppearanceEntry>();
            LanmelinAppearanceEntry selected = LanmelinAppearanceController.GetSlot((LanmelinAppearanceSlot)index);
            // Changing the prefab, variant or hidden flag changes this key and forces a rebuild.
            // For example, prefab "X", variant 2, not hidden gives "X:2:False". No selection gives
            // an empty string.
            string currentKey = selected == null ? string.Empty : (selected.Prefab ?? string.Empty) + ":" + selected.Variant.ToString() + ":" + selected.Hidden.ToString();
            float scroll = LanmelinAppearanceUI.GetGamepadScrollY();
            bool rebuild = !Built || index != LastSelected || known.Count != LastCount || !Mathf.Approximately(scroll, LastScroll) || currentKey != LastCurrentKey;
            // The preview texture is reassigned on every call, so a replaced texture shows without
            // a full rebuild.
            RawImage preview = Root.transform.Find("Preview")?.GetComponent<RawImage>();
            if (preview != null)
            {
                preview.texture = LanmelinAppearancePreview.Texture;
            }
            Header.text = "見た目装備";
            Header.font = GetVanillaFont(gui);
            if (rebuild)
            {
                ClearDynamic();
                string[] tabs = { "頭", "胴", "脚", "ケープ", "腰" };
                float tabGap = 2f;
                // (258 - 8) / 5 = 50. Tab i starts at x = 6 + i * 52, so tab 4 spans 214 to 264.
                float tabWidth = ((258f - tabGap * 4f) / 5f);
                for (int i = 0; i < 5; i++)
                {
                    ConfigureRect(AddImage("TabBg" + i, Root.transform, bkg, new Color(1f, 1f, 1f, 0.72f)).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(6f + i * (tabWidth + tabGap), -20f), new Vector2(tabWidth, 19f));
                    // The label shares the background's rect, so the text is centred over its tab.
                    ConfigureRect(AddText("Tab" + i, Root.transform, tabs[i], 9, TextAnchor.MiddleCenter).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(6f + i * (tabWidth + tabGap), -20f), new Vector2(tabWidth, 19f));
                }

                ConfigureRect(AddImage("PreviewFrame", Root.transform, bkg, Color.white).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(6f, -42f), new Vector2(145f, 272f));
                GameObject previewGo = Make("Preview", Root.transform, typeof(RawImage));
                Dynamic.Add(previewGo);
                RawImage previewImage = previewGo.GetComponent<RawImage>();
                previewImage.texture = LanmelinAppearancePreview.Texture;
                previewImage.color = Color.white;
                previewImage.raycastTarget = false;
                // Inset 2 units inside the 145x272 frame. The label below starts at y = -296,
                // after the 250-unit image that begins at -44.
                ConfigureRect(previewImage.rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(8f, -44f), new Vector2(141f, 250f));
                ConfigureRect(AddText("PreviewLabel", Root.transform, "現在の装備・見た目", 7, TextAnchor.MiddleCenter).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(8f, -296f), new Vector2(141f, 15f));

                ConfigureRect(AddImage("SelectedArea", Root.transform, bkg, Color.white).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(156f, -42f), new Vector2(108f, 70f));
                ConfigureRect(AddImage("ListArea", Root.transform, bkg, Color.white).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(156f, -116f), new Vector2(108f, 198f));
                ConfigureRect(AddText("SelectionHeader", Root.transform, "外観を選択", 8, TextAnchor.MiddleCenter).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(160f, -117f), new Vector2(100f, 16f));

                // Item data is looked up only for a visible entry with a prefab; hidden or default
                // entries show no icon.
                ItemDrop.ItemData currentItem = selected != null && !selected.Hidden && !string.IsNullOrEmpty(selected.Prefab) ? LanmelinAppearanceController.GetItemData(selected.Prefab, selected.Variant) : null;
                if (currentItem != null && currentItem.m_shared != null && currentItem.m_shared.m_icons != null && currentItem.m_shared.m_icons.Length > 0)
                {
                    // The variant is clamped into the icon array. For example, variant 3 with 2
                    // icons uses index 1.
                    Sprite icon = currentItem.m_shared.m_icons[Mathf.Clamp(currentItem.m_variant, 0, currentItem.m_shared.m_icons.Length - 1)];
                    ConfigureRect(AddImage("CurrentIcon", Root.transform, icon, Color.white).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(159f, -45f), new Vector2(34f, 34f));
                }

                // No selection and an empty prefab share one label, hidden gets its own, and
                // otherwise the raw prefab name is shown.
                string currentName = selected == null ? "通常" : selected.Hidden ? "非表示" : string.IsNullOrEmpty(selected.Prefab) ? "通常" : selected.Prefab;
                ConfigureRect(AddText("CurrentName", Root.transform, currentName, 9, TextAnchor.UpperLeft).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(197f, -44f), new Vector2(63f, 30f));

                for (int i = 0; i < known.Count; i++)
                {
                    LanmelinAppearanceEntry entry = known[i];
                    ItemDrop.ItemData item = LanmelinAppearanceController.GetItemData(entry.Prefab, entry.Variant);
                    // Entries without an icon are skipped, but their index still counts toward
                    // grid position, so they leave an empty cell.
                    if (item == null || item.m_shared == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
                    {
                        continue;
                    }

                    Sprite icon = item.m_shared.m_icons[Mathf.Clamp(item.m_variant, 0, item.m_shared.m_icons.Length - 1)];
                    // Two columns 47 units apart. For example, i = 3 gives col 1, row 1 at (206,
                    // -180 + scroll), so a larger scroll moves cells up.
                    int col = i % 2;
                    int row = i / 2;
                    ConfigureRect(AddImage("Cell" + i, Root.transform, icon, Color.white).rectTransform, new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(159f + col * 47, -133 - row * 47 + scroll), new Vector2(44f, 44f));
                }

                // Recording these values after the rebuild lets later calls skip rebuilding until
                // one of them changes.
                LastSelected = index;
                LastCount = known.Count;
                LastScroll = scroll;
                LastCurrentKey = currentKey;
                Built = true;
            }
        }

        /// <summary>
        /// Only the cloned background is tinted. Before the root exists, this does nothing.
        /// </summary>
        internal static void SetTint(Color color)
        {
            if (Background != null)
            {
                Background.color = color;
            }
        }

        /// <summary>
        /// Destroying Root also destroys its children; ClearDynamic then only empties the list. The
        /// sentinel values are restored so the next visible Update recreates the root and rebuilds.
        /// The cached font and sprite are kept.
        /// </summary>
        internal static void Clear()
        {
            if (Root != null)
            {
                UnityEngine.Object.Destroy(Root);
            }

            Root = null;
            Rect = null;
            Background = null;
            Header = null;
            ClearDynamic();
            Built = false;
            LastSelected = -1;
            LastCount = -1;
            LastScroll = float.NaN;
            LastCurrentKey = null;
            LastPreviewTexture = null;
            LastFront = false;
            LayerInitialized = false;
        }
    }
}
