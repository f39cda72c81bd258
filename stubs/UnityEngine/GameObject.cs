// Stand-in for the engine's GameObject, Component, Behaviour and MonoBehaviour (UnityEngine): only what the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_destroying;

        public GameObject(string name) : this(name, null, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components, false)
        {
        }

        internal GameObject(string name, Type[] components, bool rectTransform)
        {
            this.name = name;
            bool wantsRect = rectTransform;
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == typeof(RectTransform) || Component.RequiresRectTransform(t)) wantsRect = true;
                }
            }
            m_transform = wantsRect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Transform.s_roots.Add(m_transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (typeof(Transform).IsAssignableFrom(t)) continue;
                    AddComponent(t);
                }
            }
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || m_destroying || !m_activeSelf) return false;
                Transform parent = m_transform != null ? m_transform.m_parent : null;
                return parent == null || parent.m_gameObject.activeInHierarchy;
            }
        }

        public Scene scene
        {
            get { return m_destroyed ? default(Scene) : Scene.Active; }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshSubtree();
        }

        // Runs Awake/OnEnable/OnDisable for every script below this object.
        internal void RefreshSubtree()
        {
            foreach (Component c in m_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null) mb.RefreshState();
            }
            if (m_transform == null) return;
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.RefreshSubtree();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("AddComponent: " + componentType + " is not a component type.");
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                {
                    ReplaceTransformWithRect();
                    return m_transform;
                }
                return null;
            }
            if (Component.RequiresRectTransform(componentType) && !(m_transform is RectTransform))
            {
                ReplaceTransformWithRect();
            }
            // A Graphic is drawn through the CanvasRenderer on its object.
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) && m_transform.GetComponent<CanvasRenderer>() == null)
            {
                AddComponent(typeof(CanvasRenderer));
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null) mb.RefreshState();
            return c;
        }

        void ReplaceTransformWithRect()
        {
            Transform old = m_transform;
            RectTransform rt = new RectTransform();
            rt.m_gameObject = this;
            rt.TakeOver(old);
            m_transform = rt;
            int index = Object.IndexOfRef(m_components, old);
            m_components[index] = rt;
            old.m_destroyed = true;
            Object.RemoveRef(Object.s_all, old);
        }

        // ---- component lookups ----

        public T GetComponent<T>()
        {
            return m_transform.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_transform.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_transform.GetComponentInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_transform.GetComponentInParent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_transform.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject != null ? m_gameObject.m_transform : null; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set
            {
                if (m_gameObject != null) m_gameObject.name = value;
                else base.name = value;
            }
        }

        // UI components need a RectTransform on their object.
        internal static bool RequiresRectTransform(Type t)
        {
            return typeof(UI.Graphic).IsAssignableFrom(t)
                || typeof(UI.Selectable).IsAssignableFrom(t)
                || typeof(UI.LayoutGroup).IsAssignableFrom(t)
                || typeof(UI.ContentSizeFitter).IsAssignableFrom(t)
                || typeof(Canvas).IsAssignableFrom(t);
        }

        static bool Live(Component c)
        {
            return c != null && !c.m_destroyed;
        }

        public Component GetComponent(Type type)
        {
            if (m_gameObject == null || type == null) return null;
            foreach (Component c in m_gameObject.m_components)
            {
                if (Live(c) && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            if (m_gameObject == null || type == null) return null;
            foreach (Component c in m_gameObject.m_components)
            {
                if (!Live(c)) continue;
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                {
                    if (t.Name == type || t.FullName == type) return c;
                }
            }
            return null;
        }

        public T GetComponent<T>()
        {
            if (m_gameObject == null) return default(T);
            foreach (Component c in m_gameObject.m_components)
            {
                if (Live(c) && c is T) return (T)(object)c;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            if (m_gameObject != null) CollectInChildren(m_gameObject, includeInactive, found);
            return found.ToArray();
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
            {
                if (Live(c) && c is T) found.Add((T)(object)c);
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                CollectInChildren(child.m_gameObject, includeInactive, found);
            }
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (!t.m_gameObject.activeInHierarchy) continue;
                Component c = t.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>()
        {
            T[] all = GetComponentsInParent<T>(false);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_gameObject.m_components)
                {
                    if (Live(c) && c is T) found.Add((T)(object)c);
                }
            }
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb != null) mb.RefreshState();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Scripts attached to objects, in the order they were added.
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        internal bool m_awoken;
        internal bool m_onEnableCalled;
        internal bool m_started;
        internal bool m_destroying;
        internal bool m_registered;
        internal int m_guiDepth;

        internal void ResetLifecycle()
        {
            m_awoken = false;
            m_onEnableCalled = false;
            m_started = false;
            m_destroying = false;
            m_registered = false;
        }

        // Brings Awake/OnEnable/OnDisable up to date with the object's state.
        internal void RefreshState()
        {
            if (m_destroyed) return;
            if (!m_registered)
            {
                m_registered = true;
                s_behaviours.Add(this);
            }
            bool dying = m_destroying || (m_gameObject != null && m_gameObject.m_destroying);
            bool objectActive = !dying && m_gameObject != null && m_gameObject.activeInHierarchy;
            if (objectActive && !m_awoken)
            {
                m_awoken = true;
                EngineLoop.SendMessage(this, "Awake");
                if (m_destroyed) return;
                objectActive = !m_destroying && m_gameObject.activeInHierarchy;
            }
            bool run = objectActive && enabled;
            if (run && !m_onEnableCalled)
            {
                m_onEnableCalled = true;
                EngineLoop.SendMessage(this, "OnEnable");
            }
            else if (!run && m_onEnableCalled)
            {
                m_onEnableCalled = false;
                EngineLoop.SendMessage(this, "OnDisable");
            }
            if (!objectActive) EngineLoop.StopCoroutinesOf(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            // Unity reports this as an error in its own log. This stub writes the message to
            // standard error instead.
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                // As the engine: logged, not started.
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_waitingOn;
        internal bool m_done;
        internal int m_lastStepFrame = -1;

        internal Coroutine()
        {
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        internal float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_waitUntil < 0f) m_waitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_waitUntil) return true;
                m_waitUntil = -1f;
                return false;
            }
        }
    }
}
