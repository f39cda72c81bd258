/*
 * Draws a small recycle panel inside the inventory GUI and keeps it in step with the recycle
 * selection. Update hides the panel when the option is off or the inventory is closed. Otherwise
 * it creates the root once, with a copied background and a header, and places it from a
 * screen-space rect converted into the inventory root's local units. It rebuilds the slot, icon
 * and label children only when the item key changes. Children made by Img and Txt are tracked in
 * Dynamic so ClearDynamic can destroy them before a rebuild. Clear tears everything down so the
 * next Update starts fresh.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyviLio
{
    internal static class LanmelinRecycleCanvasVisuals
    {
        private static GameObject Root;
        private static RectTransform Rect;
        private static Image Background;
        private static Text Header;
        /// <summary>
        /// Per-item children made through Img and Txt. ClearDynamic destroys and empties them
        /// together; the header is taken out of this list so it survives rebuilds.
        /// </summary>
        private static readonly List<GameObject> Dynamic = new List<GameObject>();
        private static Font CachedFont;
        private static Sprite CachedBkg;
        private static bool Built;
        /// <summary>
        /// Key of the item shown at the last rebuild. A rebuild runs when Built is false or the new
        /// key differs.
        /// </summary>
        private static string LastKey;
        private static bool LastFront;
        /// <summary>
        /// Sibling order is only changed on the first pass or when gamepad focus flips, so the
        /// panel is not reordered on every call.
        /// </summary>
        private static bool LayerInitialized;

        /// <summary>
        /// Borrows the first non-null font from any Text under the inventory's player panel,
        /// including inactive ones. If none is found or the lookup throws, it uses the built-in
        /// Arial resource. Whichever font is found first is cached and never replaced.
        /// </summary>
        private static Font GetFont()
        {
            if (CachedFont != null) return CachedFont;
            try
            {
                var texts = InventoryGui.instance?.m_player != null ? InventoryGui.instance.m_player.GetComponentsInChildren<Text>(true) : null;
                if (texts != null) foreach (var t in texts) if (t != null && t.font != null) { CachedFont = t.font; return CachedFont; }
            }
            catch { }
            CachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return CachedFont;
        }

        /// <summary>
        /// Re-reads the sprite of the player panel's "Bkg" image on every call. If that lookup
        /// finds nothing, it returns the last cached sprite, which can be null.
        /// </summary>
        private static Sprite GetBkg()
        {
            try
            {
                var bkg = InventoryGui.instance?.m_player != null ? InventoryGui.instance.m_player.Find("Bkg") : null;
                var im = bkg != null ? bkg.GetComponent<Image>() : null;
                if (im != null) CachedBkg = im.sprite;
            }
            catch { }
            return CachedBkg;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new object's local values, so layout
        /// stays relative to the parent.
        /// </summary>
        private static GameObject Make(string name, Transform parent, System.Type component)
        {
            var go = new GameObject(name, typeof(RectTransform), component);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Anchor and pivot both sit at the parent's top-left, so pos is an offset from that corner
        /// and negative y moves down. For example, (4, -10) puts the slot 4 units right of the
        /// corner and 10 units down.
        /// </summary>
        private static void RectSet(RectTransform r, Vector2 pos, Vector2 size)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            r.localScale = Vector3.one;
        }

        /// <summary>
        /// raycastTarget is off so the image never swallows pointer events meant for the inventory
        /// underneath.
        /// </summary>
        private static Image Img(string name, Transform p, Sprite sprite, Color color)
        {
            var go = Make(name, p, typeof(Image));
            Dynamic.Add(go);
            var img = go.GetComponent<Image>(); img.sprite = sprite; img.color = color; img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Creates bold white text that wraps horizontally and is cut off vertically. Like Img, it
        /// registers the object in Dynamic.
        /// </summary>
        private static Text Txt(string name, Transform p, string value, int size, TextAnchor a)
        {
            var go = Make(name, p, typeof(Text));
            Dynamic.Add(go);
            var t = go.GetComponent<Text>();
            t.font = GetFont(); t.fontSize = size; t.fontStyle = FontStyle.Bold; t.alignment = a; t.color = Color.white; t.raycastTarget = false; t.text = value;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private static void ClearDynamic()
        {
            for (int i = 0; i < Dynamic.Count; i++) if (Dynamic[i] != null) Object.Destroy(Dynamic[i]);
            Dynamic.Clear();
        }

        internal static void Update()
        {
            var inv = InventoryGui.instance;
            // The panel is hidden, not destroyed, so the built hierarchy is reused when the
            // conditions hold again.
            if (!CyviLioPlugin.ShowRecyclePanel.Value || Player.m_localPlayer == null || !InventoryGui.IsVisible() || inv == null || inv.m_inventoryRoot == null)
            {
                if (Root != null) Root.SetActive(false);
                return;
            }

            if (Root == null)
            {
                Root = new GameObject("LanmelinRecycleCanvasVisuals", typeof(RectTransform));
                Root.transform.SetParent(inv.m_inventoryRoot, false);
                // As first sibling, the panel draws behind the other inventory elements unless
                // gamepad focus later moves it to the front.
                Root.transform.SetAsFirstSibling();
                Rect = Root.GetComponent<RectTransform>();
                Rect.anchorMin = Rect.anchorMax = new Vector2(.5f,.5f); Rect.pivot = new Vector2(.5f,.5f);
                var src = inv.m_player != null ? inv.m_player.Find("Bkg") : null;
                if (src != null)
                {
                    // Clones the player panel's background, stretches it to fill the root with
                    // zero offsets and puts it first so it renders beneath all text. Background is
                    // kept so SetTint can recolor it.
                    var copy = Object.Instantiate(src.gameObject, Root.transform);
                    Background = copy.GetComponent<Image>();
                    var r = copy.GetComponent<RectTransform>();
                    if (r != null) { r.anchorMin=Vector2.zero; r.anchorMax=Vector2.one; r.pivot=new Vector2(.5f,.5f); r.offsetMin=Vector2.zero; r.offsetMax=Vector2.zero; r.localScale=Vector3.one; }
                    copy.transform.SetAsFirstSibling();
                }
                Header = Txt("Header", Root.transform, RecycleUiText("リサイクル", "Recycle"), 10, TextAnchor.MiddleCenter);
                // Txt registered the header in Dynamic; removing it keeps ClearDynamic from
                // destroying it on each rebuild.
                Dynamic.Remove(Header.gameObject);
                Built = true;
            }

            float scale = 1f;
            // Uses the inventory root's world x scale, floored at 0.0001 so the divisions below
            // never divide by zero. Any exception leaves the scale at 1.
            try { scale = Mathf.Max(0.0001f, ((Transform)(inv.m_inventoryRoot as RectTransform))?.lossyScale.x ?? 1f); } catch { }
            var r0 = LanmelinOverlayCoordinateUtil.GetPanelRect(140f, 58f, CyviLioPlugin.RecycleX.Value, CyviLioPlugin.RecycleY.Value, CyviLioPlugin.RecycleScale.Value);
            Rect.sizeDelta = new Vector2(r0.width / scale, r0.height / scale);
            // Converts screen pixels into local units around the screen center, with y negated.
            // For example, at scale 2 a 280x116 rect centered at (1060, 640) on a 1920x1080 screen
            // gives size 140x58 and position (50, -50).
            Rect.anchoredPosition = new Vector2((r0.center.x - Screen.width * .5f) / scale, -(r0.center.y - Screen.height * .5f) / scale);
            Rect.localScale = Vector3.one;
            Root.SetActive(true);

            // When gamepad focus is on the recycle panel it becomes the last sibling and draws on
            // top; otherwise it goes back behind the inventory.
            bool front = LanmelinOverlayGamepad.IsRecycleFocused;
            if (!LayerInitialized || LastFront != front)
            {
                if (front) Root.transform.SetAsLastSibling(); else Root.transform.SetAsFirstSibling();
                LastFront = front; LayerInitialized = true;
            }

            var bkg = GetBkg();
            // The header text and font are reapplied on every call, so a language change shows up
            // without a rebuild.
            Header.text = RecycleUiText("リサイクル", "Recycle"); Header.font = GetFont(); RectSet(Header.rectTransform, new Vector2(43, -1), new Vector2(93, 12));
            // The controller's selection wins. Only when nothing is selected and the recycle slot
            // has gamepad focus is the dragged item shown instead.
            var item = LanmelinRecycleController.Selected ?? (LanmelinOverlayGamepad.IsRecycleSlotFocused ? LanmelinRecycleUI.GetGamepadDraggedItem() : null);
            // The key combines prefab name, stack size and whether a preview exists. A stack
            // change or a preview becoming available therefore forces a rebuild; no item gives an
            // empty key.
            string key = item == null ? "" : ItemUtility.PrefabName(item) + ":" + item.m_stack + ":" + (LanmelinRecycleController.Preview != null);
            if (!Built || key != LastKey)
            {
                ClearDynamic();
                RectSet(Header.rectTransform, new Vector2(43, -1), new Vector2(93, 12));
                RectSet(Img("Slot", Root.transform, bkg, Color.white).rectTransform, new Vector2(4, -10), new Vector2(36, 36));
                // With a usable icon the panel shows the icon, the localized name and the Action
                // and Delete labels. Otherwise it shows only the empty slot and a drop prompt.
                if (item != null && item.m_shared != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                {
                    // The variant is clamped, so an out-of-range variant falls back to the first
                    // or last icon instead of throwing.
                    var icon = item.m_shared.m_icons[Mathf.Clamp(item.m_variant, 0, item.m_shared.m_icons.Length - 1)];
                    RectSet(Img("Icon", Root.transform, icon, Color.white).rectTransform, new Vector2(6, -12), new Vector2(32, 32));
                    RectSet(Txt("Name", Root.transform, Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name ?? "") : (item.m_shared.m_name ?? ""), 9, TextAnchor.UpperLeft).rectTransform, new Vector2(43, -13), new Vector2(93, 13));
                    var preview = LanmelinRecycleController.Preview;
                    // The Action label reads as recycle only when the controller has a preview,
                    // meaning the item returns materials.
                    RectSet(Txt("Action", Root.transform, preview != null ? RecycleUiText("リサイクル","Recycle") : RecycleUiText("素材・削除のみ","Materials / Delete only"), 8, TextAnchor.MiddleCenter).rectTransform, new Vector2(43, -31), new Vector2(45, 18));
                    RectSet(Txt("Delete", Root.transform, RecycleUiText("削除","Delete"), 8, TextAnchor.MiddleCenter).rectTransform, new Vector2(91, -31), new Vector2(45, 18));
                }
                else RectSet(Txt("Drop", Root.transform, RecycleUiText("投入","Drop item"), 8, TextAnchor.MiddleCenter).rectTransform, new Vector2(5, -20), new Vector2(34, 16));
                LastKey = key; Built = true;
            }
        }

        /// <summary>
        /// The Japanese string doubles as the lookup key. Code "ja" returns it directly, de, fr and
        /// ko have their own strings, and any other code or unknown key returns the English text.
        /// </summary>
        private static string RecycleUiText(string ja, string en)
        {
            string code = CyviLioPlugin.GetLanguageCode();
            if (code == "ja") return ja;
            switch (ja)
            {
                case "リサイクル": return code == "de" ? "Recycling" : code == "fr" ? "Recyclage" : code == "ko" ? "재활용" : en;
                case "素材・削除のみ": return code == "de" ? "Nur Materialien / Löschen" : code == "fr" ? "Matériaux / Suppression uniquement" : code == "ko" ? "재료 / 삭제만" : en;
                case "削除": return code == "de" ? "Löschen" : code == "fr" ? "Supprimer" : code == "ko" ? "삭제" : en;
                case "投入": return code == "de" ? "Einlegen" : code == "fr" ? "Déposer" : code == "ko" ? "넣기" : en;
                default: return en;
            }
        }

        /// <summary>
        /// Only tints the cloned background; this does nothing when the player panel had no Bkg to
        /// copy.
        /// </summary>
        internal static void SetTint(Color color) { if (Background != null) Background.color = color; }
        /// <summary>
        /// Destroying Root also removes its children. Every field is then reset, including the
        /// layer flags, so the next Update rebuilds and reorders from scratch.
        /// </summary>
        internal static void Clear() { if (Root != null) Object.Destroy(Root); Root = null; Rect = null; Background = null; Header = null; ClearDynamic(); Built = false; LastKey = null; LastFront = false; LayerInitialized = false; }
    }
}
