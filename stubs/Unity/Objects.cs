// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour, ScriptableObject). Not the engine: only what the mod calls, with
// Unity's null rule, a real transform hierarchy and the MonoBehaviour messages that
// StandInHost delivers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum Space { World, Self }

    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override string ToString() => name;

        internal static bool Alive(Object o) => o is not null && !o.destroyed;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>Destroyed at the end of the frame in which the delay runs out.</summary>
        public static void Destroy(Object obj, float t = 0f) => StandInHost.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => StandInHost.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of a child object is marked here, while Unity applies DontDestroyOnLoad
            // only to root objects and logs a warning for others.
            if (Alive(go)) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>The components of type T on active GameObjects; a destroyed one is no longer listed.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            StandInHost.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _primitiveMeshes = [];
        internal readonly List<Component> components = [];
        internal bool dontDestroyOnLoad;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            StandInHost.objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Changing the active state sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs Awake and OnEnable; a ParticleSystem brings its ParticleSystemRenderer.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour mb)
            {
                // These run even when the object is inactive, while Unity holds back Awake and
                // OnEnable until the object becomes active.
                mb.Send("Awake");
                mb.Send("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>One shared mesh per primitive type, a renderer and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!_primitiveMeshes.TryGetValue(type, out var mesh))
                _primitiveMeshes[type] = mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider here, while Unity gives spheres a SphereCollider
            // and capsules and cylinders a CapsuleCollider.
            var box = go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule) box.size = new Vector3(1f, 2f, 1f);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too, while Unity's GetComponentInParent skips inactive
            // objects by default.
            for (var t = transform; t is not null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = [];

        /// <summary>Calls a private or public message method by name, as Unity does.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!_messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{GetType().Name}.{message}: {e.InnerException}"); }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = [];

        public Transform parent { get; private set; }
        public Transform root => parent is null ? this : parent.root;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        /// <summary>True for the transform itself and anything below the given parent.</summary>
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t.parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }
    }
}
