// Stand-in of Unity's object model and frame loop: objects and their lifetime, GameObjects,
// components, MonoBehaviour messages, transforms and time. Not Unity. Transforms have position
// and scale but no rotation: nothing in the stand-in is placed rotated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        /// <summary>Like Unity's: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => id;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o) { if ((object)o != null) Engine.pendingDestroy.Add(o); }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        internal virtual void DestroyNow() => destroyed = true;
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        internal override void DestroyNow() {
            if (destroyed) return;
            base.DestroyNow(); gameObject.components.Remove(this);
            // OnDisable is never sent, and OnDestroy goes even to a behaviour whose object was
            // never active, unlike Unity, which sends OnDisable first and OnDestroy only after the
            // object has been active.
            if (this is MonoBehaviour) Engine.Send(this, "OnDestroy");
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public struct Scene {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }

    public enum PrimitiveType { Sphere, Cube }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name) {
            this.name = name; transform = new Transform { gameObject = this }; components.Add(transform);
            Engine.objects.Add(this);
        }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// No message is sent, unlike Unity, which sends OnEnable or OnDisable and a pending Awake
        /// when activation changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public Scene scene => new Scene(this != null);
        public T AddComponent<T>() where T : Component, new() {
            var c = new T { gameObject = this }; components.Add(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            // Only Awake is sent, and only if the object is active; Unity also sends OnEnable and
            // later Start, neither of which this stub ever sends.
            if (c is MonoBehaviour && activeInHierarchy) Engine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();

        /// <summary>A unit primitive with a MeshFilter, a MeshRenderer and a box Collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>(); go.AddComponent<Collider>();
            return go;
        }
        internal override void DestroyNow() {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false); base.DestroyNow(); Engine.objects.Remove(this);
        }
    }

    public sealed class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Vector3 position {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformVector(value - parent.position);
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public void SetParent(Transform p, bool worldPositionStays) {
            Vector3 world = position, scale = lossyScale;
            parent?.children.Remove(this); parent = p; p?.children.Add(this);
            if (worldPositionStays) { position = world; localScale = p == null ? scale : Div(scale, p.lossyScale); }
        }
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformVector(Vector3 v) => Div(v, lossyScale);
        public bool IsChildOf(Transform t) => this == t || (parent != null && parent.IsChildOf(t));
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    public static class Time {
        public static float time => (float)Engine.now;
        public static float unscaledTime => (float)Engine.now;
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The stand-in's scene and player loop; not part of Unity's API.</summary>
    public static class Engine {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static double now;
        /// <summary>The built-in shaders that the game has; Shader.Find answers only for these.</summary>
        public static readonly HashSet<string> Shaders = new HashSet<string>();

        /// <summary>Empties the scene and restarts time with all four built-in shaders.</summary>
        public static void Reset() {
            objects.Clear(); pendingDestroy.Clear(); now = 0;
            Shaders.Clear(); Shaders.UnionWith(new[] { "Unlit/Color", "Sprites/Default", "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended" });
        }
        static Engine() { Reset(); }

        /// <summary>One frame: Update, the particle step, LateUpdate, then the deferred destroys.</summary>
        public static void Frame(float deltaTime) {
            now += deltaTime; Time.deltaTime = deltaTime;
            SendAll("Update");
            foreach (var ps in Object.FindObjectsOfType<ParticleSystem>()) ps.Step(deltaTime);
            SendAll("LateUpdate");
            while (pendingDestroy.Count > 0) {
                var batch = pendingDestroy.ToArray(); pendingDestroy.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
        }
        static void SendAll(string message) {
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>()) if (b.enabled && !b.destroyed) Send(b, message);
        }
        internal static void Send(Component c, string message) =>
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
    }
}
