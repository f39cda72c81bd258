// Stand-in for the engine's UI event system (UnityEngine.EventSystems): pointer presses reach the UI element under the pointer. Only what the plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public abstract class BaseEventData
    {
        internal readonly EventSystem m_eventSystem;

        protected BaseEventData(EventSystem eventSystem)
        {
            m_eventSystem = eventSystem;
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem s_current;
        GameObject m_selected;
        readonly GameObject[] m_pressed = new GameObject[3];
        GameObject m_hovered;

        public static EventSystem current
        {
            get { return s_current != null ? s_current : null; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_selected != null ? m_selected : null; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            m_selected = selected;
        }

        private void OnEnable()
        {
            if (s_current == null) s_current = this;
        }

        private void OnDisable()
        {
            if (ReferenceEquals(s_current, this)) s_current = null;
        }

        // Each frame: a press of a mouse button (Input.SetMouseButton) goes to the topmost UI element under the pointer
        // and up its parents to the first IPointerDownHandler.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Update()
        {
            // In Unity the event system hands each frame to its current input module, which reads
            // the input and sends the pointer events. This stub reads the mouse buttons and
            // dispatches presses, releases and hovering itself.
            if (!ReferenceEquals(s_current, this)) return;
            Hover();
            for (int button = 0; button < 3; button++)
            {
                if (Input.GetMouseButtonUpInternal(button)) Click(button);
                if (!Input.GetMouseButtonDownInternal(button)) continue;
                Vector3 mouse = Input.mousePosition;
                PointerEventData data = new PointerEventData(this);
                data.position = new Vector2(mouse.x, mouse.y);
                data.button = (PointerEventData.InputButton)button;
                List<RaycastResult> hits = new List<RaycastResult>();
                RaycastAll(data, hits);
                if (hits.Count == 0) continue;
                m_pressed[button] = Handler<IPointerClickHandler>(hits[0].gameObject);
                for (Transform t = hits[0].gameObject.transform; t != null; t = t.parent)
                {
                    IPointerDownHandler handler = null;
                    foreach (Component c in t.gameObject.m_components)
                    {
                        Behaviour b = c as Behaviour;
                        if (c is IPointerDownHandler && !c.m_destroyed && (b == null || b.isActiveAndEnabled))
                        {
                            handler = (IPointerDownHandler)c;
                            break;
                        }
                    }
                    if (handler == null) continue;
                    try
                    {
                        handler.OnPointerDown(data);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                    }
                    break;
                }
            }
        }

        // The pointer entering or leaving the element under it tells the element's enter and exit handlers.
        void Hover()
        {
            // Unity sends exit and enter to every object between the old and the new hovered
            // object, up to the parent they share. This stub tells only the nearest object with an
            // enter handler, and only that object's exit handler.
            PointerEventData data = new PointerEventData(this);
            data.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            GameObject hovered = hits.Count > 0 ? Handler<IPointerEnterHandler>(hits[0].gameObject) : null;
            if (hovered == m_hovered) return;
            GameObject left = m_hovered;
            m_hovered = hovered;
            try
            {
                if (left != null && left.GetComponent<IPointerExitHandler>() != null) left.GetComponent<IPointerExitHandler>().OnPointerExit(data);
                if (hovered != null) hovered.GetComponent<IPointerEnterHandler>().OnPointerEnter(data);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        // A release over the element that took the press (or a child of it) clicks it.
        void Click(int button)
        {
            GameObject pressed = m_pressed[button];
            m_pressed[button] = null;
            PointerEventData data = new PointerEventData(this);
            data.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            data.button = (PointerEventData.InputButton)button;
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            if (pressed == null || hits.Count == 0 || Handler<IPointerClickHandler>(hits[0].gameObject) != pressed) return;
            try
            {
                pressed.GetComponent<IPointerClickHandler>().OnPointerClick(data);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        // The nearest GameObject from go up its parents with an active handler of that kind.
        static GameObject Handler<T>(GameObject go) where T : class
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.m_components)
                {
                    Behaviour b = c as Behaviour;
                    if (c is T && !c.m_destroyed && (b == null || b.isActiveAndEnabled)) return t.gameObject;
                }
            }
            return null;
        }

        // Every active, enabled Graphic with raycastTarget whose screen rectangle holds the point; topmost (drawn last) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Unity gathers hits from the registered raycasters, such as a canvas's
            // GraphicRaycaster, and sorts them by camera and sort order. This stub instead tests
            // each collected Graphic's world rectangle against the point, with no canvas, camera
            // or mask involved.
            raycastResults.Clear();
            Vector2 p = eventData.position;
            List<GameObject> drawOrder = new List<GameObject>();
            foreach (Transform root in Transform.s_roots.ToArray())
            {
                Collect(root, drawOrder);
            }
            Vector3[] corners = new Vector3[4];
            for (int i = drawOrder.Count - 1; i >= 0; i--)
            {
                GameObject go = drawOrder[i];
                RectTransform rt = go.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                float minX = Mathf.Min(corners[0].x, corners[2].x);
                float maxX = Mathf.Max(corners[0].x, corners[2].x);
                float minY = Mathf.Min(corners[0].y, corners[2].y);
                float maxY = Mathf.Max(corners[0].y, corners[2].y);
                if (p.x >= minX && p.x <= maxX && p.y >= minY && p.y <= maxY)
                {
                    raycastResults.Add(new RaycastResult { gameObject = go });
                }
            }
        }

        static void Collect(Transform t, List<GameObject> list)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
            {
                Graphic g = c as Graphic;
                if (g != null && !g.m_destroyed && g.enabled && g.raycastTarget)
                {
                    list.Add(go);
                    break;
                }
            }
            foreach (Transform child in t.m_children)
            {
                Collect(child, list);
            }
        }
    }
}
