// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, Time, Resources): not the engine, only what this project calls. Objects
// under an inactive parent do not run; Engine.Run plays frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Tracks every component in one live list and drives MonoBehaviour messages from it. Adding a
    /// component, activating, enabling or parenting calls Sync, which sends Awake, OnEnable and
    /// OnDisable by reflection, and Engine frames send Start, Update, LateUpdate and due invokes.
    /// Instantiate clones a hierarchy through a map of originals to copies, so references inside it
    /// are redirected to the copies.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get { return objectName; } set { objectName = value; } }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        /// <summary>
        /// Copies the whole hierarchy: public fields of each component (engine components: all
        /// their state), references inside the hierarchy pointing at the copies. The copy wakes
        /// once it is complete and parented.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Cloner.CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) Cloner.CopyFields(c, pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            else copy.SyncTree();
            return copy;
        }

        /// <summary>
        /// Destruction happens at once, unlike Unity, which defers Destroy until the end of the
        /// current frame. The object therefore already compares equal to null on the next line.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                go.transform.Detach();
                go.DestroyTree();
            }
            else if (o is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else if (!(o is Component)) o.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            SyncTree();
        }

        internal void SyncTree()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.Sync();
        }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            (c as MonoBehaviour)?.Sync();
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Engine.live.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.live) { b.live = false; b.Send("OnDisable"); }
                if (b.awoken) b.Send("OnDestroy");
            }
            c.destroyed = true;
            components.Remove(c);
            Engine.live.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) RemoveComponent(c);
            destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Depth first, the object itself included.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) list.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, list, includeInactive);
        }

        /// <summary>
        /// Inactive objects are searched too, while Unity's GetComponentInParent skips them unless
        /// includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        public bool enabled
        {
            get { return enabledSelf; }
            set { if (enabledSelf == value) return; enabledSelf = value; (this as MonoBehaviour)?.Sync(); }
        }
    }

    /// <summary>
    /// Messages are found by name, private ones too: Awake and OnEnable when the object is active
    /// in the hierarchy, Start before the first Update, OnDisable, OnDestroy.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Sync()
        {
            if (destroyed) return;
            if (!gameObject.activeInHierarchy)
            {
                if (live) { live = false; Send("OnDisable"); }
                return;
            }
            if (!awoken) { awoken = true; Send("Awake"); if (destroyed) return; }
            if (enabled && !live) { live = true; Send("OnEnable"); }
            else if (!enabled && live) { live = false; Send("OnDisable"); }
        }

        internal void Send(string message)
        {
            MethodInfo method;
            lock (Messages)
            {
                if (!Messages.TryGetValue((GetType(), message), out method))
                {
                    for (Type t = GetType(); t != null && method == null; t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Messages[(GetType(), message)] = method;
                }
            }
            if (method == null) return;
            // As in Unity, an exception in a message is logged and the frame goes on.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + GetType().Name + "." + message + ": " + e.InnerException); }
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.invokes.Add(new Engine.Invocation { target = this, method = methodName, due = Time.time + time, rate = repeatRate });
        public void CancelInvoke() => Engine.invokes.RemoveAll(i => i.target == this);
        public void CancelInvoke(string methodName) => Engine.invokes.RemoveAll(i => i.target == this && i.method == methodName);
        public bool IsInvoking(string methodName) => Engine.invokes.Exists(i => i.target == this && i.method == methodName);
    }

    public enum Space { World, Self }

    public sealed class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation => parentT == null ? localRotation : parentT.rotation * localRotation;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Detach();
            parentT = p;
            if (p != null) p.children.Add(this);
            // Only position and rotation are preserved. localScale is kept as it is, whereas Unity
            // also adjusts scale so the world scale stays the same.
            if (worldPositionStays)
            {
                position = worldPosition;
                localRotation = p == null ? worldRotation : Quaternion.Inverse(p.rotation) * worldRotation;
            }
            gameObject.SyncTree();
        }

        internal void Detach()
        {
            if (parentT != null) parentT.children.Remove(this);
            parentT = null;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentT == null ? local : parentT.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        /// <summary>Finds a child by name, or by a path such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                node = node.children.Find(c => c.name == part);
                if (node == null) return null;
            }
            return node;
        }

        public bool IsChildOf(Transform t)
        {
            for (Transform node = this; node != null; node = node.parentT) if (node == t) return true;
            return false;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) localRotation = localRotation * turn;
            else localRotation = Quaternion.Inverse(parentT == null ? Quaternion.identity : parentT.rotation) * turn * rotation;
        }
    }

    internal static class Cloner
    {
        internal static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform t = CopyTree(child.gameObject, map).transform;
                t.parentT = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        /// <summary>
        /// Public fields are copied; engine types (namespace UnityEngine) keep all their state.
        /// Delegates and the other private fields are not copied.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
            for (Type t = from.GetType(); t != typeof(object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || engine) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is Delegate) return null;
            if (value is Object o) return map.TryGetValue(o, out object inner) ? inner : o;
            Type t = value.GetType();
            if (t.IsValueType || value is string) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object item in (System.Collections.IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (!t.IsSerializable) return value;
            object plain = Activator.CreateInstance(t, true);
            CopyFields(value, plain, map);
            return plain;
        }
    }

    /// <summary>The host's clock: each frame runs Start, Update, LateUpdate and due invokes.</summary>
    public static class Engine
    {
        public const float Step = 0.1f;
        internal static readonly List<Component> live = new List<Component>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();

        internal sealed class Invocation { public MonoBehaviour target; public string method; public float due, rate; }

        public static void Run(float seconds)
        {
            for (int frames = Math.Max(1, (int)Math.Round(seconds / Step)); frames > 0; frames--) Frame();
        }

        private static void Frame()
        {
            Time.deltaTime = Step;
            Time.time += Step;
            var running = new List<MonoBehaviour>();
            foreach (Component c in live) if (c is MonoBehaviour b && b.live) running.Add(b);
            foreach (MonoBehaviour b in running) if (b.live && !b.started) { b.started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in running) if (b.live && b.started) b.Send("Update");
            foreach (MonoBehaviour b in running) if (b.live && b.started) b.Send("LateUpdate");
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.target.destroyed) { invokes.Remove(i); continue; }
                if (i.due > Time.time || !i.target.gameObject.activeInHierarchy) continue;
                if (i.rate > 0f) i.due += i.rate;
                else invokes.Remove(i);
                i.target.Send(i.method);
            }
        }

        /// <summary>Starts a fresh world: no objects, clock at zero, the game and Jotunn emptied.</summary>
        public static void Reset()
        {
            live.Clear();
            invokes.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            ZNetScene.instance = null;
            ObjectDB.instance = null;
            Player.m_localPlayer = null;
            MessageHud.instance = null;
            Jotunn.Managers.PrefabManager.Reset();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, prefabs and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            // Only components are found, since the live list holds nothing else. Unity also
            // returns game objects and assets such as materials, meshes and textures.
            foreach (Component c in Engine.live) if (c is T t) list.Add(t);
            return list.ToArray();
        }
    }
}
