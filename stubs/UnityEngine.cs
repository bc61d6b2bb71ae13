// Stand-in for the Unity engine (not Unity itself): objects, components, transforms and the frame loop
// that the plug-in, the game stand-in and the example call, holding plain state. Engine.Step runs one
// frame: time, key edges, Update, coroutines, timed Destroy and the GUI passes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        static int lastInstanceId;
        readonly int instanceId = ++lastInstanceId;
        public virtual string name { get; set; }
        public int GetInstanceID() => instanceId;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Clone(original, parent, position, rotation);
        public static void Destroy(Object obj, float t = 0) => Engine.doomed.Add((obj, Time.unscaledTime + t));
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Only components are searched here, so asking for GameObject finds nothing in this stub,
        /// unlike Unity, where FindObjectsByType&lt;GameObject&gt; returns the scene's game
        /// objects; Unity's overloads also take a FindObjectsSortMode, which this stub does
        /// without.
        /// </summary>
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Engine.objects.Where(g => findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum FindObjectsInactive { Exclude, Include }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Engine.objects.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            // Only Awake is sent, and only to components not yet awake; Unity also sends OnEnable
            // when an object becomes active and OnDisable when it goes inactive, and this stub
            // sends neither.
            if (!was && activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = Add(type);
            if (activeInHierarchy) Engine.Wake(component);
            return component;
        }
        internal Component Add(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
    }

    public enum PrimitiveType { Sphere, Cylinder, Cube }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentT)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Collect(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (Transform child in t.children) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // This stub moves every running routine on by exactly one step per frame, whatever it
            // yields, unlike Unity, which honours yield instructions such as WaitForSeconds or a
            // nested coroutine and returns a Coroutine handle.
            if (Engine.Advance(routine)) Engine.routines.Add((this, routine));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.ToWorld(localPosition);
            set => localPosition = parentT == null ? value : parentT.ToLocal(value, true);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 at = position; Quaternion turn = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = at; rotation = turn; }
            if (!wasActive && gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        /// <summary>
        /// Only direct children whose name matches exactly are found in this stub, unlike Unity,
        /// where a name containing '/' is followed as a path down through the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        static Vector3 Reciprocal(Vector3 v) => new(1 / v.x, 1 / v.y, 1 / v.z);
        internal Vector3 ToWorld(Vector3 p)
        {
            p = localPosition + localRotation * Vector3.Scale(p, localScale);
            return parentT == null ? p : parentT.ToWorld(p);
        }
        internal Vector3 ToLocal(Vector3 p, bool point)
        {
            if (parentT != null) p = parentT.ToLocal(p, point);
            if (point) p -= localPosition;
            return Vector3.Scale(Quaternion.Inverse(localRotation) * p, Reciprocal(localScale));
        }
        internal Vector3 NormalToWorld(Vector3 n)
        {
            n = localRotation * Vector3.Scale(n, Reciprocal(localScale));
            return parentT == null ? n : parentT.NormalToWorld(n);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed in this stub, unlike Unity, which reports the real window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public static class Debug
    {
        /// <summary>Everything logged, sounds included, until the example reads and clears it.</summary>
        public static readonly List<string> Lines = new();
        public static void Log(object message) => Lines.Add(FormattableString.Invariant($"[{Time.unscaledTime:0.00}] {message}"));
        public static void LogWarning(object message) => Log("Warning: " + message);
        public static void LogError(object message) => Log("Error: " + message);
    }

    /// <summary>The frame loop and scene bookkeeping that the engine runs behind the objects above.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<(Object target, float at)> doomed = new();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            foreach (ButtonControl button in ButtonControl.all) button.Advance();
            // Of the per-frame messages only Update is sent in this stub, unlike Unity, which also
            // sends Start before a behaviour's first Update and sends FixedUpdate and LateUpdate.
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "Update");
            foreach (var entry in routines.ToArray())
                if (entry.owner == null || !Advance(entry.routine)) routines.Remove(entry);
            Reap();
            MonoBehaviour[] live = Live();
            if (GUI.HasInput) GUI.Pass(false, live);
            GUI.Pass(true, live);
            Reap();
        }

        /// <summary>Destroys every object, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (GameObject root in objects.Where(g => g.transform.parentT == null).ToArray()) Kill(root);
            doomed.Clear();
            routines.Clear();
        }

        static MonoBehaviour[] Live() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>()
            .Where(b => b.enabled).OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();

        internal static void Send(Component target, string message)
        {
            if (target.destroyed || target is not MonoBehaviour) return;
            if (!messages.TryGetValue((target.GetType(), message), out MethodInfo method))
            {
                for (Type type = target.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(target.GetType(), message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
        }

        internal static bool Advance(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception error) { Debug.LogError(error); return false; }
        }

        static void Reap()
        {
            foreach (var entry in doomed.Where(d => d.at <= Time.unscaledTime).ToArray())
            {
                doomed.Remove(entry);
                Kill(entry.target);
            }
        }

        internal static void Wake(GameObject g)
        {
            foreach (Component component in g.components.ToArray()) Wake(component);
            foreach (Transform child in g.transform.children.ToArray())
                if (child.gameObject.activeSelf) Wake(child.gameObject);
        }

        internal static void Wake(Component component)
        {
            if (component.awake || component.destroyed) return;
            component.awake = true;
            Send(component, "Awake");
        }

        internal static void Kill(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject g)
            {
                g.transform.parentT?.children.Remove(g.transform);
                foreach (Transform child in g.transform.children.ToArray()) Kill(child.gameObject);
                foreach (Component component in g.components.ToArray()) Kill(component);
                objects.Remove(g);
            }
            else if (target is Component component)
            {
                if (component.awake) Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }

        /// <summary>
        /// Copies a hierarchy with its components' fields; references into the copied hierarchy,
        /// single or in arrays and lists, point at the copy. Fields set by the constructor alone
        /// (readonly) keep the copy's own value. Awake runs once the copy is placed.
        /// </summary>
        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(source, map);
            // Every field that is not readonly is copied here, private and auto-property backing
            // fields included, unlike Unity's Instantiate, which copies only serialized fields
            // (public or marked SerializeField) and leaves the copy's other fields at their
            // initial values.
            foreach (var pair in map.Where(p => p.Key is Component && p.Key is not Transform))
                for (Type type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly) field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), map));
            copy.name = source.name + "(Clone)";
            copy.transform.parentT = parent;
            parent?.children.Add(copy.transform);
            if (position is Vector3 at) copy.transform.SetPositionAndRotation(at, rotation);
            if (copy.activeInHierarchy) Wake(copy);
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType()) { activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Where(c => c is not Transform)) map[component] = copy.Add(component.GetType());
            foreach (Transform child in source.transform.children)
            {
                Transform childCopy = Copy(child.gameObject, map).transform;
                childCopy.parentT = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj) return map.TryGetValue(obj, out Object copy) ? copy : obj;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }
}
