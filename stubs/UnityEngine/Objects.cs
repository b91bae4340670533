// Stand-in for the engine's (UnityEngine) object model: objects, game objects, components, transforms,
// the messages the engine sends by reflection, time, layers and the frame driver (EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;
        private static readonly List<Object> pending = new List<Object>();
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Gives the short type name, as in "Cube (GameObject)", where Unity prints the full one,
        /// "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";
        // A destroyed object compares equal to null while the C# reference stays, as in the engine.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static void Destroy(Object o) { if (o && !pending.Contains(o)) pending.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.Dispose(); }
        // There is one scene in the stand-in and nothing unloads it, so every object already survives.
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void Dispose() => destroyed = true;
        internal static void FlushDestroyed() { var due = pending.ToArray(); pending.Clear(); foreach (var o in due) DestroyImmediate(o); }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null, null);

        private static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and Components can be cloned here. Unity's Instantiate also copies
            // other objects such as ScriptableObjects, which throw in this stub.
            if (!source) throw new ArgumentException("Instantiate needs a live GameObject or Component");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Shell(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, from.GetType(), map);
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (parent is not null) { t.Attach(parent); if (worldStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; } }
            else { t.position = position ?? source.transform.position; t.rotation = rotation ?? source.transform.rotation; }
            GameObject.Wake(copy);
            return (T)map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelf = source.activeSelf;
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.CopyPose(source.transform);
            foreach (Component c in source.components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true), false);
            foreach (Transform child in source.transform.children) Shell(child.gameObject, map).transform.Attach(copy.transform);
            return copy;
        }

        // Engine components keep all their state; scripts keep their public and [SerializeField] fields.
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && (engine || f.IsPublic || f.IsDefined(typeof(SerializeField))) && Map(f.GetValue(from), map, engine, out object value))
                        f.SetValue(to, value);
            }
        }

        private static bool Map(object value, Dictionary<object, object> map, bool engine, out object result)
        {
            result = value;
            if (value == null || value is string || value.GetType().IsValueType) return true;
            if (value is Object o) { if (map.TryGetValue(o, out object mapped)) result = mapped; return true; }
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) { Map(array.GetValue(i), map, engine, out object e); copy.SetValue(e, i); }
                result = copy; return true;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) { Map(item, map, engine, out object e); copy.Add(e); }
                result = copy; return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System")) { result = Activator.CreateInstance(type, true); CopyFields(value, result, type, map); return true; }
            return engine;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(new Transform(), false); all.Add(this); }
        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Activation only runs Awake on components not yet woken. Unity also sends OnEnable on
        /// activation and OnDisable on deactivation, and this stub never sends either.
        /// </summary>
        public void SetActive(bool value) { if (activeSelf == value) return; activeSelf = value; Wake(this); }

        internal Component Attach(Component c, bool wake)
        {
            c.owner = this; components.Add(c);
            if (wake && activeInHierarchy) Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true), true);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// Inactive parents are searched too, unlike Unity's GetComponentInParent&lt;T&gt;(), which
        /// skips inactive GameObjects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; found.AddRange(g.components.OfType<T>()); foreach (Transform c in g.transform.children) Walk(c.gameObject); }
            Walk(this);
            return found.ToArray();
        }

        // Awake runs once, when the object is or becomes active in the hierarchy, never under an inactive parent.
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (Component c in g.components.ToArray()) Wake(c);
            foreach (Transform child in g.transform.children.ToArray()) Wake(child.gameObject);
        }
        /// <summary>
        /// Awake is the only start-up message. Unity sends OnEnable and Start after Awake and
        /// before the first Update, and this stub never sends them.
        /// </summary>
        private static void Wake(Component c) { if (c.awoken || c.destroyed) return; c.awoken = true; EngineLoop.Send(c, "Awake"); }

        internal override void Dispose()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Dispose();
            transform.Attach(null);
            foreach (Component c in components.ToArray()) c.Dispose();
            all.Remove(this);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal override void Dispose()
        {
            if (destroyed) return;
            // Only OnDestroy is sent. Unity first sends OnDisable to an enabled script on an
            // active object.
            if (awoken) EngineLoop.Send(this, "OnDestroy");
            owner.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, so toggling it only gates Broadcast, while Unity's enabled
        /// property also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 local = Vector3.zero, scale = Vector3.one;
        private Quaternion turn = Quaternion.identity;
        // Set from one rising counter on every local change, so the highest version along the parent
        // chain changes whenever the world pose may have, and a cache of world data can tell it is stale.
        private static int changes;
        private int version;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// The enumerator walks a snapshot of children taken when it starts, so reparenting during
        /// a foreach does not disturb it, while Unity's Transform enumerator reads the live child
        /// list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            Attach(newParent);
            if (worldPositionStays) { position = p; rotation = r; }
            GameObject.Wake(gameObject);
        }
        internal void Attach(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent; version = ++changes;
            newParent?.children.Add(this);
        }
        internal void CopyPose(Transform other) { local = other.local; turn = other.turn; scale = other.scale; version = ++changes; }
        public Vector3 localPosition { get => local; set { local = value; version = ++changes; } }
        public Quaternion localRotation { get => turn; set { turn = value; version = ++changes; } }
        public Vector3 localScale { get => scale; set { scale = value; version = ++changes; } }
        public Vector3 position { get => parent is null ? local : parent.TransformPoint(local); set => localPosition = parent is null ? value : parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => parent is null ? turn : parent.rotation * turn; set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value; }
        public Vector3 lossyScale => parent is null ? scale : Vector3.Scale(parent.lossyScale, scale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) { Vector3 v = local + turn * Vector3.Scale(scale, p); return parent is null ? v : parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(turn) * ((parent is null ? p : parent.InverseTransformPoint(p)) - local);
            return new Vector3(v.x / scale.x, v.y / scale.y, v.z / scale.z);
        }
        internal int WorldVersion { get { int v = version; for (Transform t = parent; t is not null; t = t.parent) v = Math.Max(v, t.version); return v; } }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The stand-in's own frame driver, the part of the engine's player loop that scripts see.</summary>
    public static class EngineLoop
    {
        public static float FrameTime = 1f / 50f;
        private static float fixedTime;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunSeconds(float seconds) => RunFrames((int)Math.Ceiling(seconds / FrameTime - 1e-4f));
        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++;
                float end = Time.time + FrameTime;
                while (fixedTime + Time.fixedDeltaTime <= end + 1e-5f)
                {
                    fixedTime += Time.fixedDeltaTime; Time.time = fixedTime; Time.deltaTime = Time.fixedDeltaTime;
                    Broadcast("FixedUpdate"); Physics.Step(Time.fixedDeltaTime);
                }
                Time.time = end; Time.deltaTime = FrameTime;
                Broadcast("Update"); Broadcast("LateUpdate");
                Object.FlushDestroyed();
            }
        }
        public static void Quit()
        {
            Broadcast("OnApplicationQuit");
            foreach (GameObject g in GameObject.all.ToArray()) if (g && g.transform.parent is null) Object.DestroyImmediate(g);
            Object.FlushDestroyed();
        }

        private static void Broadcast(string message)
        {
            foreach (GameObject g in GameObject.all.ToArray())
                if (g && g.activeInHierarchy)
                    foreach (Component c in g.components.ToArray())
                        if (c is Behaviour b && b.enabled && c.awoken && !c.destroyed) Send(c, message);
        }
        // Like the engine, a script that throws is logged and the frame goes on.
        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{type.Name}.{message}: {e.InnerException}"); }
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        // Lines are drawn in the scene view only, which the stand-in does not have.
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }

    public struct LayerMask
    {
        private static readonly string[] names = new string[32];
        /// <summary>
        /// Among Unity's built-in layers only Default is named, so NameToLayer gives -1 for
        /// TransparentFX, Ignore Raycast, Water and UI, which Unity maps to 1, 2, 4 and 5.
        /// </summary>
        static LayerMask() { names[0] = "Default"; names[8] = "static_solid"; names[9] = "Default_small"; names[10] = "piece"; names[11] = "terrain"; names[12] = "smoke"; }
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layers) { int mask = 0; foreach (string n in layers) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; } return mask; }
    }
}
