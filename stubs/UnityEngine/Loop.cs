// Stand-in for the engine's player loop (UnityEngine): the start and the tests call EngineLoop.RunFrame() once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly Queue<Event> s_guiEvents = new Queue<Event>();

        // ---- frames ----

        // Runs one frame: Start/Update, LateUpdate, coroutines, OnGUI, end-of-frame destroys, then time moves on by 1/60 s.
        public static void RunFrame()
        {
            MonoBehaviour[] scripts = MonoBehaviour.s_behaviours.ToArray();
            foreach (MonoBehaviour mb in scripts)
            {
                if (!Runs(mb)) continue;
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    SendMessage(mb, "Start");
                    if (!Runs(mb)) continue;
                }
                SendMessage(mb, "Update");
            }
            foreach (MonoBehaviour mb in scripts)
            {
                if (!Runs(mb) || !mb.m_started) continue;
                SendMessage(mb, "LateUpdate");
            }

            StepCoroutines();
            RunGui();

            Object.ProcessPendingDestroys();
            Input.EndFrame();
            Time.Advance();
        }

        // Destroys every object (OnDisable/OnDestroy run) and clears the registry, input and pending GUI events;
        // the clock runs on, as it does for the whole life of the game's process.
        public static void Reset()
        {
            foreach (Transform root in Transform.s_roots.ToArray())
            {
                if (root != null && !root.m_destroyed && root.m_gameObject != null) Object.DestroyNow(root.m_gameObject);
            }
            foreach (Object o in Object.s_all.ToArray())
            {
                if (!o.m_destroyed) Object.DestroyNow(o);
            }
            foreach (Object o in Object.s_all.ToArray())
            {
                o.m_destroyed = true;
            }
            Object.ResetRegistry();
            s_coroutines.Clear();
            s_guiEvents.Clear();
            Input.ResetState();
            GUI.ResetState();
        }

        // The next OnGUI pass delivers this event as Event.current (after a Layout event), before that frame's Layout and Repaint.
        public static void QueueGuiEvent(Event e)
        {
            if (e != null) s_guiEvents.Enqueue(e);
        }

        static bool Runs(MonoBehaviour mb)
        {
            return !mb.m_destroyed && mb.enabled && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy;
        }

        // ---- messages ----

        static MethodInfo FindMessage(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_messageCache.TryGetValue(type, out byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                s_messageCache[type] = byName;
            }
            MethodInfo found;
            if (byName.TryGetValue(name, out found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            byName[name] = found;
            return found;
        }

        internal static bool HasMessage(MonoBehaviour mb, string name)
        {
            return FindMessage(mb.GetType(), name) != null;
        }

        // Calls a Unity message by reflection; an exception is logged, not thrown (as the engine does).
        internal static void SendMessage(MonoBehaviour mb, string name)
        {
            MethodInfo method = FindMessage(mb.GetType(), name);
            if (method == null) return;
            try
            {
                object result = method.Invoke(mb, null);
                IEnumerator routine = result as IEnumerator;
                if (routine != null && name == "Start") StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine();
            co.m_owner = owner;
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            co.m_lastStepFrame = Time.frameCount;
            return co;
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines)
            {
                if (ReferenceEquals(co.m_owner, owner)) co.m_done = true;
            }
        }

        static void StepCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                MonoBehaviour owner = co.m_owner;
                if (owner == null || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy)
                {
                    co.m_done = true;
                    continue;
                }
                if (co.m_lastStepFrame == Time.frameCount) continue;
                Coroutine waitingOn = co.m_waitingOn as Coroutine;
                if (waitingOn != null && !waitingOn.m_done) continue;
                co.m_waitingOn = null;
                co.m_lastStepFrame = Time.frameCount;
                Step(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0)
                {
                    co.m_done = true;
                    return;
                }
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_done = true;
                    return;
                }
                if (!moved)
                {
                    co.m_stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded == null) return;
                Coroutine other = yielded as Coroutine;
                if (other != null)
                {
                    co.m_waitingOn = other;
                    return;
                }
                IEnumerator nested = yielded as IEnumerator;
                if (nested != null)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                return;
            }
        }

        // ---- OnGUI ----

        static void RunGui()
        {
            List<MonoBehaviour> scripts = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in MonoBehaviour.s_behaviours)
            {
                if (Runs(mb) && HasMessage(mb, "OnGUI")) scripts.Add(mb);
            }
            if (scripts.Count == 0)
            {
                if (s_guiEvents.Count > 0) s_guiEvents.Dequeue();
                return;
            }

            Vector3 mouse = Input.mousePosition;
            Vector2 guiMouse = new Vector2(mouse.x, Screen.height - mouse.y);
            Event layout = new Event();
            layout.type = EventType.Layout;
            layout.mousePosition = guiMouse;
            if (s_guiEvents.Count > 0)
            {
                Event input = s_guiEvents.Dequeue();
                layout.mousePosition = input.mousePosition;
                DeliverGuiEvent(scripts, layout);
                DeliverGuiEvent(scripts, input);
                layout = new Event();
                layout.type = EventType.Layout;
                layout.mousePosition = guiMouse;
            }
            Event repaint = new Event();
            repaint.type = EventType.Repaint;
            repaint.mousePosition = guiMouse;
            DeliverGuiEvent(scripts, layout);
            GUILayout.LaidOut.Clear();
            GUI.drawnTextures.Clear();
            GUI.drawn.Clear();
            DeliverGuiEvent(scripts, repaint);
            Event.current = null;
        }

        static void DeliverGuiEvent(List<MonoBehaviour> scripts, Event e)
        {
            // Input goes to the lowest GUI.depth first; Repaint draws the highest depth first.
            List<MonoBehaviour> ordered = new List<MonoBehaviour>(scripts);
            bool repaint = e.type == EventType.Repaint;
            List<KeyValuePair<int, MonoBehaviour>> keyed = new List<KeyValuePair<int, MonoBehaviour>>();
            for (int i = 0; i < ordered.Count; i++) keyed.Add(new KeyValuePair<int, MonoBehaviour>(i, ordered[i]));
            keyed.Sort((a, b) =>
            {
                int da = a.Value.m_guiDepth;
                int db = b.Value.m_guiDepth;
                int c = repaint ? db.CompareTo(da) : da.CompareTo(db);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            foreach (KeyValuePair<int, MonoBehaviour> pair in keyed)
            {
                MonoBehaviour mb = pair.Value;
                if (!Runs(mb)) continue;
                Event.current = e;
                GUI.BeginScript(mb, pair.Key);
                SendMessage(mb, "OnGUI");
                GUI.EndScript();
            }
        }
    }
}
