// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour and MonoBehaviour, with Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Copy(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copy(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Copy(original, parent, false, position, rotation);

        public static void Destroy(Object obj) { if (obj) EngineLoop.pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow() => destroyed = true;
        internal virtual void ResetCopy() { }

        Object CloneRaw()
        {
            // MemberwiseClone copies every field, private ones included, and leaves a list or
            // array that holds no engine objects shared by original and copy; Unity copies only
            // serialized fields and gives the copy its own lists.
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            copy.ResetCopy();
            return copy;
        }

        static Object Copy(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var single = original.CloneRaw();
                single.name = original.name + "(Clone)";
                return single;
            }

            // Every game object and component of the tree is copied first, then their fields are pointed at the copies.
            var map = new Dictionary<Object, Object>();
            var order = new List<Object>();
            CopyTree(source, map, order);
            foreach (var copy in order) Remap(copy, map);

            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            var t = root.transform;
            t.parentT = null;
            Transform.roots.Add(t);
            if (worldStays && position == null)
            {
                var from = source.transform;
                t.localPosition = from.position;
                t.localRotation = from.rotation;
                t.localScale = from.lossyScale;
            }
            t.Place(parent, worldStays && position == null);
            if (position != null)
            {
                t.position = position.Value;
                t.rotation = rotation;
            }

            foreach (var copy in order)
                if (copy is Behaviour b) EngineLoop.behaviours.Add(b);
            root.Refresh();
            return map[original];
        }

        static void CopyTree(GameObject source, Dictionary<Object, Object> map, List<Object> order)
        {
            var originals = new List<Object> { source };
            originals.AddRange(source.comps);
            foreach (var o in originals)
            {
                var copy = o.CloneRaw();
                map[o] = copy;
                order.Add(copy);
            }
            foreach (var child in source.transform.children) CopyTree(child.go, map, order);
        }

        static object Mapped(object value, Dictionary<Object, Object> map)
            => value is Object o && map.TryGetValue(o, out var copy) ? copy : value;

        static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = copy.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(all))
                {
                    if (field.FieldType.IsValueType) continue;
                    var value = field.GetValue(copy);
                    var valueType = value?.GetType();
                    // Listeners added with AddListener carry over to the copy in this stub, while
                    // Unity copies only listeners stored in serialized data, so a copy made there
                    // loses those added at run time.
                    if (value is Object)
                        field.SetValue(copy, Mapped(value, map));
                    else if (value is UnityEventBase e)
                        field.SetValue(copy, e.Copy());
                    else if (value is Array array && typeof(Object).IsAssignableFrom(valueType.GetElementType()))
                    {
                        var items = (Array)array.Clone();
                        for (var i = 0; i < items.Length; i++) items.SetValue(Mapped(items.GetValue(i), map), i);
                        field.SetValue(copy, items);
                    }
                    else if (value is IList list && valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>)
                             && typeof(Object).IsAssignableFrom(valueType.GetGenericArguments()[0]))
                    {
                        var items = (IList)Activator.CreateInstance(valueType);
                        foreach (var item in list) items.Add(Mapped(item, map));
                        field.SetValue(copy, items);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.go = this;
            comps.Add(t);
            Transform.roots.Add(t);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)comps[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT is null || transform.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Refresh();
        }

        // Brings Awake/OnEnable/OnDisable of every behaviour in this tree in line with its active state.
        internal void Refresh()
        {
            var list = new List<Behaviour>();
            Collect(list, true, false, true);
            foreach (var b in list) b.Sync();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a component type that can be added.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) return UseRectTransform();
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because one already exists.");
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            if (c.NeedsRect) UseRectTransform();
            comps.Add(c);
            if (c is Behaviour b)
            {
                EngineLoop.behaviours.Add(b);
                b.Sync();
            }
            return c;
        }

        // Swaps the plain Transform for a RectTransform in the same place of the hierarchy.
        internal RectTransform UseRectTransform()
        {
            var old = transform;
            if (old is RectTransform done) return done;
            var rt = new RectTransform { go = this, parentT = old.parentT, children = old.children, lrot = old.lrot, lscale = old.lscale };
            rt.localPosition = old.localPosition;
            foreach (var child in rt.children) child.parentT = rt;
            var siblings = old.Siblings;
            siblings[siblings.IndexOf(old)] = rt;
            comps[0] = rt;
            old.destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false, true);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parentT)
            {
                if (!t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Depth first, self included; inactive objects (and so their children) are skipped unless asked for.
        bool Collect<T>(List<T> into, bool includeInactive, bool firstOnly, bool top)
        {
            if (!includeInactive && !(top ? activeInHierarchy : active)) return false;
            foreach (var c in comps)
                if (c is T t)
                {
                    into.Add(t);
                    if (firstOnly) return true;
                }
            foreach (var child in transform.children.ToArray())
                if (child.go.Collect(into, includeInactive, firstOnly, false)) return true;
            return false;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var t = transform;
            TearDown();
            t.Siblings.Remove(t);
        }

        void TearDown()
        {
            foreach (var c in comps.ToArray()) c.Kill();
            foreach (var child in transform.children.ToArray()) child.go.TearDown();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal virtual bool NeedsRect => false;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal virtual void Kill() => destroyed = true;

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the game object instead.");
                return;
            }
            Kill();
            go.comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        bool enabledFlag = true;
        internal bool awoken, started, enabledState;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                Sync();
            }
        }

        public bool isActiveAndEnabled => enabledState && !destroyed;

        internal override void ResetCopy() => awoken = started = enabledState = false;

        internal void Sync()
        {
            if (destroyed || go is null) return;
            if (!awoken && go.activeInHierarchy)
            {
                awoken = true;
                Call("Awake");
                if (destroyed) return;
            }
            var on = awoken && enabledFlag && go.activeInHierarchy;
            if (on && !enabledState)
            {
                enabledState = true;
                Call("OnEnable");
            }
            else if (!on && enabledState)
            {
                enabledState = false;
                Call("OnDisable");
            }
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (enabledState)
            {
                enabledState = false;
                Call("OnDisable");
            }
            if (awoken) Call("OnDestroy");
            destroyed = true;
        }

        // Runs a message such as Update: the most derived parameterless instance method of that name, public or not.
        internal void Call(string message)
        {
            if (!(this is MonoBehaviour)) return;
            var key = (GetType(), message);
            MethodInfo method;
            lock (messages)
            {
                if (!messages.TryGetValue(key, out method))
                {
                    for (var type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                        method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                    messages[key] = method;
                }
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    // Unity runs the frame loop itself; here a test drives it one frame at a time.
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Object> pending = new List<Object>();

        /// <summary>
        /// Only Start, Update and LateUpdate run here; FixedUpdate, coroutines and the other
        /// callbacks that Unity's loop drives never happen in this stub.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            var frame = behaviours.ToArray();
            foreach (var b in frame)
                if (b.isActiveAndEnabled && !b.started)
                {
                    b.started = true;
                    b.Call("Start");
                }
            foreach (var b in frame) if (b.isActiveAndEnabled && b.started) b.Call("Update");
            foreach (var b in frame) if (b.isActiveAndEnabled && b.started) b.Call("LateUpdate");
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
