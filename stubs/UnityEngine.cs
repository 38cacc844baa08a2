// Stand-in for the Unity engine (UnityEngine): only the members that the mod, example/ and the tests
// call. GameObjects live in one scene, and Engine.Step plays a frame as the engine would. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

#pragma warning disable CS0660, CS0661 // Unity's equality: a destroyed object equals null

namespace UnityEngine
{
    /// <summary>
    /// Imitates a small part of UnityEngine: each GameObject joins one static scene list and keeps
    /// its components in order, and behaviour messages such as OnEnable, OnDisable and Update are
    /// found by name and invoked through reflection. Engine.Step moves Time on, calls Update on
    /// enabled behaviours of active objects, then passes each enabled camera on an active object to
    /// RenderPipelineManager.Render. Destroy marks an object so that == null turns true for it
    /// afterwards, as in Unity.
    /// </summary>
    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        bool _destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() { return _id; }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(b, null))
            {
                return ReferenceEquals(a, null) || a._destroyed;
            }
            if (ReferenceEquals(a, null))
            {
                return b._destroyed;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Copies the object's fields (the mod clones ScriptableObjects) under an id of its own.
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }

        /// <summary>
        /// The object is destroyed at once, inside this call. Unity defers destruction to the end
        /// of the current frame and also sends OnDestroy, which this stub never calls.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.Remove();
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy)
                {
                    Engine.Call(b, "OnDisable");
                }
                c.gameObject.Components.Remove(c);
            }
            obj._destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only OnEnable is sent here. Unity calls Awake on a new MonoBehaviour before OnEnable,
        /// and this stub never sends Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy)
            {
                Engine.Call(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }
            var was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy)
            {
                Activate(value);
            }
        }

        // OnEnable or OnDisable for the enabled behaviours here and on the active children below.
        void Activate(bool on)
        {
            foreach (var b in Components.OfType<Behaviour>().ToArray())
            {
                if (b.enabled)
                {
                    Engine.Call(b, on ? "OnEnable" : "OnDisable");
                }
            }
            foreach (var child in transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.Activate(on);
                }
            }
        }

        internal void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(Components.OfType<T>());
            foreach (var child in transform.Children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal void Remove()
        {
            foreach (var child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (var c in Components.ToArray())
            {
                Destroy(c);
            }
            transform.SetParent(null, false);
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            gameObject.Collect(found, includeInactive);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (gameObject.activeInHierarchy)
                {
                    Engine.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get
            {
                var p = localPosition;
                for (var t = parent; t != null; t = t.parent)
                {
                    p = t.localPosition + t.localRotation * p;
                }
                return p;
            }
        }

        // Keeps the local position and rotation: the callers all pass worldPositionStays = false.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This property can be set and returns only what the host assigned. Unity's Camera.main is
        /// read-only and looks up the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }   // the player's camera, as the host sets it

        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }

        /// <summary>
        /// Only these three properties are copied. Unity's CopyFrom copies all of the camera's
        /// settings and also moves this camera's transform to match the other camera.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            targetTexture = other.targetTexture;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class Collider : Component { }

    public enum LightType { Spot, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float spotAngle { get; set; }
        public float innerSpotAngle { get; set; }
        public float range { get; set; }
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _properties;

        // The source may be null: the stand-in has no shaders to start a material from.
        public Material(Material source)
        {
            _properties = source == null ? new Dictionary<string, object>() : new Dictionary<string, object>(source._properties);
        }

        public void SetTexture(string property, Texture value) { _properties[property] = value; }
        public Texture GetTexture(string property) { return _properties.TryGetValue(property, out var v) ? v as Texture : null; }
        public void SetColor(string property, Color value) { _properties[property] = value; }
        public Color GetColor(string property) { return _properties.TryGetValue(property, out var v) && v is Color c ? c : default; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        // No GPU here: there is nothing to allocate or free.
        public bool Create() { return true; }
        public void Release() { }
    }

    public class ScriptableObject : Object { }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude { get { return x * x + y * y; } }
        /// <summary>
        /// A zero vector gives NaN components here. Unity returns the zero vector when the
        /// magnitude is too small to normalize.
        /// </summary>
        public Vector2 normalized { get { var m = (float)Math.Sqrt(sqrMagnitude); return new Vector2(x / m, y / m); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // Unity's order: around z, then x, then y (degrees).
        public static Quaternion Euler(float x, float y, float z)
        {
            var r = Math.PI / 360.0;
            float cx = (float)Math.Cos(x * r), sx = (float)Math.Sin(x * r);
            float cy = (float)Math.Cos(y * r), sy = (float)Math.Sin(y * r);
            float cz = (float)Math.Cos(z * r), sz = (float)Math.Sin(z * r);
            return new Quaternion(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz, cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            float tx = 2f * (q.y * v.z - q.z * v.y), ty = 2f * (q.z * v.x - q.x * v.z), tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    /// The engine's own loop, which Unity runs by itself: here the host calls Step once a frame.
    public static class Engine
    {
        // One frame: time moves on, every enabled MonoBehaviour on an active object gets its Update,
        // then every enabled camera on an active object renders through the pipeline's callbacks.
        public static void Step(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            // No Start is sent before the first Update, and no LateUpdate after it. Unity sends
            // both.
            foreach (var b in Live<MonoBehaviour>())
            {
                if (b != null && b.enabled && b.gameObject.activeInHierarchy)
                {
                    Call(b, "Update");
                }
            }
            foreach (var cam in Live<Camera>())
            {
                if (cam != null && cam.enabled && cam.gameObject.activeInHierarchy)
                {
                    RenderPipelineManager.Render(cam);
                }
            }
        }

        // A fresh start for the host: every object of the scene so far is destroyed.
        public static void NewScene()
        {
            foreach (var go in GameObject.Scene.ToArray())
            {
                Object.Destroy(go);
            }
        }

        static T[] Live<T>() { return GameObject.Scene.SelectMany(go => go.Components.OfType<T>()).ToArray(); }

        // The engine finds a behaviour's messages (OnEnable, OnDisable, Update) by name, private ones too.
        internal static void Call(Behaviour b, string message)
        {
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
        }
    }
}
