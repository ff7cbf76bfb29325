// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject, coroutines, Time, Debug, LayerMask, Application, JsonUtility and
// the inspector attributes. Leaves out: scenes and asset loading, OnEnable/OnDisable, FixedUpdate,
// hide flags, tags beyond a plain string, the Editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);

        public static GameObject Instantiate(GameObject original) => Engine.Clone(original, null, false, default, default);
        public static GameObject Instantiate(GameObject original, Transform parent) => Engine.Clone(original, parent, false, default, default);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Engine.Clone(original, null, true, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Live.OfType<T>().Where(c => !(c is Component k) || k.gameObject.activeInHierarchy).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        private bool _active = true;
        public int layer;
        public string tag = "Untagged";

        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            isAsset = Engine.BuildingAssets;
            transform = new Transform();
            transform.Attach(this);
            if (!isAsset) Engine.Objects.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Engine.AwakeTree(this);
        }

        internal void SetActiveSilently(bool value) => _active = value;
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.type) == null) AddComponent(req.type);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (!isAsset && activeInHierarchy) Engine.Awake(c);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name) =>
            Engine.Objects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag => go.tag;

        internal void Attach(GameObject owner)
        {
            go = owner;
            owner.components.Add(this);
            if (owner.isAsset) return;
            Engine.Live.Add(this);
            Engine.LiveVersion++;
        }

        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        /// <summary>Per-frame work of the engine's own components (navigation, audio, physics).</summary>
        internal virtual void Tick(float dt) { }
        /// <summary>Called by the engine just before the component is destroyed.</summary>
        internal virtual void BeforeDestroy() { }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled != value) { _enabled = value; EnabledChanged(value); } }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
        internal virtual void EnabledChanged(bool value) { }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine waitingOn;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal void Advance()
        {
            if (done || (waitingOn != null && !waitingOn.done)) return;
            if (!routine.MoveNext()) { done = true; return; }
            waitingOn = routine.Current as Coroutine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            Engine.Coroutines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in Engine.Coroutines) if (c.owner == this) c.done = true; }
    }

    public class Transform : Component, IEnumerable
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => _parent; set => SetParent(value); }
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            _parent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
            _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == ancestor) return true;
            return false;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    // ---- Attributes (inspector hints; no behaviour) ----
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha, bool hdr) { } }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Logs.Add(message?.ToString());
        public static void LogError(object message) => Engine.Logs.Add("ERROR: " + message);
    }

    public struct LayerMask
    {
        private static string[] _layers;

        /// <summary>Reads the layer names from the project's ProjectSettings/TagManager.asset.</summary>
        public static int NameToLayer(string layerName)
        {
            _layers ??= ReadLayers();
            return Array.IndexOf(_layers, layerName);
        }

        private static string[] ReadLayers()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string file = Path.Combine(d.FullName, "ProjectSettings", "TagManager.asset");
                if (!File.Exists(file)) continue;
                List<string> layers = new List<string>();
                bool inLayers = false;
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim() == "layers:") { inLayers = true; continue; }
                    if (!inLayers) continue;
                    if (!line.TrimStart().StartsWith("-")) break;
                    layers.Add(line.Trim().TrimStart('-').Trim());
                }
                return layers.ToArray();
            }
            return new string[0];
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn");
    }

    /// <summary>Public fields to and from JSON, as Unity's serializer does.</summary>
    public static class JsonUtility
    {
        private static JsonSerializerOptions Options(bool pretty) =>
            new JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty };
        public static string ToJson(object obj, bool prettyPrint = false) => JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options(false));
    }
}
