// Stand-in for the engine's UI components (UnityEngine.UI): they hold their values, nothing is drawn. Only what the plug-in uses.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public virtual Texture mainTexture
        {
            // Null in this stub, unlike Unity's Graphic, which gives its white texture here.
            get { return null; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        Sprite m_overrideSprite;

        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }

        public Sprite overrideSprite
        {
            get { return m_overrideSprite != null ? m_overrideSprite : sprite; }
            set { m_overrideSprite = value; }
        }

        public override Texture mainTexture
        {
            get
            {
                Sprite s = overrideSprite;
                return s != null ? s.texture : null;
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        public override Texture mainTexture
        {
            get { return texture; }
        }
    }

    public class Text : MaskableGraphic
    {
        string m_text = "";

        public string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Selectable : UIBehaviour
    {
    }

    // A check box: a click flips it and tells onValueChanged.
    public class Toggle : Selectable, IPointerClickHandler
    {
        public bool isOn { get; set; }
        public System.Action<bool> onValueChanged;

        /// <summary>
        /// Flips on any button with no active or interactable check in this stub, unlike Unity's
        /// Toggle, which reacts only to the left button of an active, interactable toggle.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            isOn = !isOn;
            if (onValueChanged != null) onValueChanged(isOn);
        }
    }

    public class Slider : Selectable
    {
        public float value { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
    }

    public class ContentSizeFitter : UIBehaviour
    {
    }
}
