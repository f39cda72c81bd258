// Stand-in for the engine's Object base, ScriptableObject and Resources (UnityEngine): only what the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, in creation order (the engine's registry).
        internal static readonly List<Object> s_all = new List<Object>();
        // Objects handed to Destroy, destroyed at the end of the frame.
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        static int s_nextId;

        int m_instanceId;
        string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyPending;

        public Object()
        {
            Register();
        }

        void Register()
        {
            m_instanceId = ++s_nextId;
            m_destroyed = false;
            m_destroyPending = false;
            s_all.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o == null) return false;
            return this == o;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.m_destroyPending) return;
            obj.m_destroyPending = true;
            s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            DestroyNow(obj);
        }

        // Destroys the objects handed to Destroy (end of frame).
        internal static void ProcessPendingDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    if (!o.m_destroyed) DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            Component c = obj as Component;
            if (c != null)
            {
                // Unity also logs an error when asked to destroy a Transform, but this stub
                // returns without any message.
                if (c is Transform)
                {
                    // The engine refuses to destroy a Transform on its own.
                    c.m_destroyPending = false;
                    return;
                }
                DestroyComponent(c, true);
                return;
            }
            MarkDestroyed(obj);
        }

        static void DestroyGameObject(GameObject go)
        {
            List<GameObject> subtree = new List<GameObject>();
            CollectSubtree(go, subtree);
            // OnDisable for every running script, then OnDestroy, then gone.
            foreach (GameObject g in subtree)
            {
                g.m_destroying = true;
            }
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null) mb.RefreshState();
                }
            }
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && mb.m_awoken && !mb.m_destroyed)
                    {
                        mb.m_awoken = false;
                        EngineLoop.SendMessage(mb, "OnDestroy");
                    }
                }
            }
            Transform t = go.m_transform;
            if (t != null) t.DetachFromParent();
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MarkDestroyed(c);
                }
                MarkDestroyed(g);
            }
        }

        static void CollectSubtree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            if (go.m_transform == null) return;
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                CollectSubtree(child.gameObject, list);
            }
        }

        internal static void DestroyComponent(Component c, bool removeFromObject)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                mb.m_destroying = true;
                mb.RefreshState();
                if (mb.m_awoken)
                {
                    mb.m_awoken = false;
                    EngineLoop.SendMessage(mb, "OnDestroy");
                }
            }
            if (removeFromObject && c.m_gameObject != null) RemoveRef(c.m_gameObject.m_components, c);
            MarkDestroyed(c);
        }

        static void MarkDestroyed(Object o)
        {
            if (o.m_destroyed) return;
            o.m_destroyed = true;
            o.m_destroyPending = false;
            RemoveRef(s_all, o);
            MonoBehaviour mb = o as MonoBehaviour;
            if (mb != null) RemoveRef(MonoBehaviour.s_behaviours, mb);
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)CloneObject(original, parent, worldPositionStays, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)CloneObject(original, parent, false, true, position, rotation);
        }

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays, bool placeInWorld, Vector3 position, Quaternion rotation)
        {
            GameObject sourceGo = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceGo == null && sourceComponent != null) sourceGo = sourceComponent.gameObject;
            if (sourceGo == null)
            {
                // This is only a shallow MemberwiseClone, so every field, serialized or not, is
                // copied and reference-type fields are shared with the original, whereas Unity
                // copies only the serialized data into the new object.
                Object copy = original.CloneFields();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> newComponents = new List<Component>();
            GameObject root = CloneHierarchy(sourceGo, null, map, newComponents);
            root.name = sourceGo.name + "(Clone)";

            foreach (Component c in newComponents)
            {
                RemapReferences(c, map);
            }

            Transform rootTransform = root.m_transform;
            Transform sourceTransform = sourceGo.m_transform;
            if (placeInWorld)
            {
                rootTransform.SetParentInternal(parent);
                rootTransform.position = position;
                rootTransform.rotation = rotation;
            }
            else if (worldPositionStays)
            {
                Vector3 worldPos = sourceTransform.position;
                Quaternion worldRot = sourceTransform.rotation;
                Vector3 worldScale = sourceTransform.lossyScale;
                rootTransform.SetParentInternal(parent);
                rootTransform.position = worldPos;
                rootTransform.rotation = worldRot;
                rootTransform.SetWorldScale(worldScale);
            }
            else
            {
                rootTransform.SetParentInternal(parent);
            }

            // Scripts of the copy wake up once the whole copy stands.
            List<GameObject> all = new List<GameObject>();
            CollectSubtree(root, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null) mb.RefreshState();
                }
            }

            if (original is GameObject) return root;
            Object mapped;
            return map.TryGetValue(original, out mapped) ? mapped : null;
        }

        static GameObject CloneHierarchy(GameObject source, Transform newParent, Dictionary<Object, Object> map, List<Component> newComponents)
        {
            GameObject go = new GameObject(source.name, null, source.m_transform is RectTransform);
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;
            Transform t = go.m_transform;
            t.CopyLocalValuesFrom(source.m_transform);
            map[source.m_transform] = t;
            if (newParent != null) t.SetParentInternal(newParent);

            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                // MemberwiseClone shares reference-type fields, so a public List or array of plain
                // values is one instance for both original and copy, where Unity gives the copy
                // its own; only arrays and Lists of engine objects get new instances, later in
                // RemapReferences.
                Component copy = (Component)c.CloneFields();
                copy.m_gameObject = go;
                MonoBehaviour mb = copy as MonoBehaviour;
                if (mb != null) mb.ResetLifecycle();
                if (mb != null) ResetUnserializedFields(mb);
                go.m_components.Add(copy);
                map[c] = copy;
                newComponents.Add(copy);
            }
            foreach (Transform child in source.m_transform.m_children)
            {
                CloneHierarchy(child.gameObject, t, map, newComponents);
            }
            return go;
        }

        // As the engine copies only serialized fields, a copied script's non-public fields start as a new
        // script's (its own empty lists, not the original's); the engine's own components keep theirs.
        static void ResetUnserializedFields(MonoBehaviour copy)
        {
            Type type = copy.GetType();
            if (type.Assembly == typeof(Object).Assembly) return;
            Object fresh = (Object)Activator.CreateInstance(type, true);
            RemoveRef(s_all, fresh);
            for (; type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                // Every non-public field is reset, including ones marked SerializeField, which
                // Unity would copy from the original. Public fields marked NonSerialized are not
                // reset here and keep the original's value, while Unity gives them a new script's
                // value.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(copy, f.GetValue(fresh));
                }
            }
        }

        // Shallow copy with a fresh identity in the registry.
        internal Object CloneFields()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        static void RemapReferences(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                // Only direct fields, arrays and List<> of engine objects are remapped. References
                // inside nested serializable classes or structs keep pointing at the original
                // hierarchy here, though Unity remaps those as well.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    object value = f.GetValue(c);
                    if (value == null) continue;
                    Object o = value as Object;
                    if (o != null)
                    {
                        Object mapped;
                        if (map.TryGetValue(o, out mapped)) f.SetValue(c, mapped);
                        continue;
                    }
                    Array array = value as Array;
                    if (array != null && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType() ?? typeof(object)))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            Object e = copy.GetValue(i) as Object;
                            Object mapped;
                            if (e != null && map.TryGetValue(e, out mapped)) copy.SetValue(mapped, i);
                        }
                        f.SetValue(c, copy);
                        continue;
                    }
                    Type ft = value.GetType();
                    if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0]))
                    {
                        IList source = (IList)value;
                        IList copy = (IList)Activator.CreateInstance(ft);
                        foreach (object e in source)
                        {
                            Object eo = e as Object;
                            Object mapped;
                            copy.Add(eo != null && map.TryGetValue(eo, out mapped) ? mapped : e);
                        }
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        // List lookups by reference: Equals on engine objects treats all destroyed objects as equal (to null).
        internal static int IndexOfRef<T>(List<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item)) return i;
            }
            return -1;
        }

        internal static bool RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = IndexOfRef(list, item);
            if (i < 0) return false;
            list.RemoveAt(i);
            return true;
        }

        // Clears the registry (EngineLoop.Reset).
        internal static void ResetRegistry()
        {
            s_pendingDestroy.Clear();
            s_all.Clear();
            MonoBehaviour.s_behaviours.Clear();
            Transform.s_roots.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in Object.s_all)
            {
                if (!o.m_destroyed && type.IsInstanceOfType(o)) found.Add(o);
            }
            return found.ToArray();
        }

        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            Object o;
            if (!s_builtin.TryGetValue(path, out o) || !o || !(o is T))
            {
                // Any path, known or not, gives a new, empty object of T named after the file.
                // Unity loads the engine's own built-in asset instead and gives null for a path it
                // does not have.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_builtin[path] = o;
            }
            return (T)o;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
