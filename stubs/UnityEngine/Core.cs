// Stand-in for UnityEngine's object model: Object with Unity's null for destroyed objects,
// GameObject, Component, Transform hierarchy, Time, Application and the other engine statics.
// The scene is one global list that the host lays out and steps.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private static readonly List<Object> Pending = new List<Object>();

        public virtual string name { get; set; } = "";
        /// <summary>True once Destroy has taken effect: the object then compares equal to null.</summary>
        public bool IsDestroyed { get; private set; }

        public int GetInstanceID() => _id;

        /// <summary>Destroyed at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.IsDestroyed && !Pending.Contains(obj)) Pending.Add(obj);
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(GameObject.All.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().ToArray());

        /// <summary>The end of a frame: pending destroys take effect.</summary>
        public static void FlushDestroyed()
        {
            while (Pending.Count > 0)
            {
                var o = Pending[0];
                Pending.RemoveAt(0);
                o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => IsDestroyed = true;

        internal static void ResetAll() => Pending.Clear();

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.IsDestroyed, bn = b is null || b.IsDestroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live object of the scene, in creation order.</summary>
        public static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public GameObject() : this("New Game Object") { }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag here; Unity also runs OnEnable or OnDisable on the object's scripts.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            // Sphere gets a SphereCollider and every other shape a BoxCollider here; Unity gives
            // Capsule and Cylinder a CapsuleCollider and Plane and Quad a MeshCollider.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        /// <summary>
        /// Unity calls Awake and OnEnable on a new MonoBehaviour; this stub only creates it and
        /// appends it to the list.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            transform.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, true);
            foreach (var c in Components.ToArray()) c.DestroyNow();
            All.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component's name is its object's name, as in Unity.</summary>
        public override string name { get => gameObject?.name ?? ""; set { if (!(gameObject is null)) gameObject.name = value; } }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        internal override void DestroyNow()
        {
            if (!(gameObject is null)) gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// No check stops p from being this transform or one of its descendants, unlike Unity,
        /// which refuses such a parent; here the loop would make parent walks such as root or
        /// position recurse without end.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; localScale = p == null ? scale : Divide(scale, p.lossyScale); }
        }

        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also takes a '/'-separated path
        /// down the hierarchy.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.gameObject.name == n);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => Divide(Quaternion.Inverse(rotation) * v, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 p) => Divide(Quaternion.Inverse(rotation) * (p - position), lossyScale);

        private static Vector3 Divide(Vector3 a, Vector3 s) =>
            new Vector3(s.x != 0 ? a.x / s.x : 0, s.y != 0 ? a.y / s.y : 0, s.z != 0 ? a.z / s.z : 0);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        /// <summary>The path of names from the root, joined by '/'.</summary>
        public string Path => _parent == null ? gameObject.name : _parent.Path + "/" + gameObject.name;
    }

    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 90f;
        public static float fixedDeltaTime { get; set; } = 1f / 90f;
        /// <summary>
        /// Never advances by itself in this stub, unlike Unity, where it grows each frame;
        /// isPlaying and anything else timed reads only what is set here.
        /// </summary>
        public static float time { get; set; }
    }

    public static class Application
    {
        /// <summary>
        /// A fixed "." here, the current directory, unlike Unity, which gives a per-application
        /// folder chosen by the platform.
        /// </summary>
        public static string persistentDataPath { get; set; } = ".";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);

        /// <summary>Gives the ambient light back its scene value, as a newly loaded level does.</summary>
        internal static void Reset()
        {
            ambientIntensity = 1f;
            ambientLight = new Color(0.2f, 0.2f, 0.2f);
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Clears the engine's global state for a fresh start of the host.</summary>
    public static class Engine
    {
        public static void Reset()
        {
            foreach (var g in GameObject.All.ToArray()) g.DestroyNow();
            GameObject.All.Clear();
            Object.ResetAll();
            Time.time = 0f;
            RenderSettings.Reset();
            GUIUtility.systemCopyBuffer = "";
            Camera.main = null;
            RenderTexture.active = null;
            Random.InitState(1);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }
}
