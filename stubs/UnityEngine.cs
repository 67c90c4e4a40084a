// Stand-in for the Unity engine, which no registry serves: the types and members that src/ uses,
// and a plain frame loop (Engine) that the host and the tests drive. It renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public enum KeyCode
    {
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum HideFlags { HideAndDontSave = 61 }

    public enum ForceMode { Acceleration = 5 }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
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

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Exp(float f) => MathF.Exp(f);
    }

    public static class Time
    {
        /// <summary>
        /// Unity's deltaTime changes from frame to frame and its fixed step is a separate setting.
        /// In this stub, every frame and every fixed step lasts exactly Engine.Step.
        /// </summary>
        public static float deltaTime => Engine.Step;
        public static float fixedDeltaTime => Engine.Step;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.KeysDown.Contains(key);
    }

    public class Object
    {
        private static long _nextPointer = 1;
        internal bool Destroyed;

        public IntPtr Pointer { get; }
        public HideFlags hideFlags { get; set; }
        public virtual string name { get; set; }

        public Object() : this(NextPointer()) { }

        public Object(IntPtr pointer)
        {
            Pointer = pointer;
            Engine.Objects.Add(this);
        }

        internal static IntPtr NextPointer() => new IntPtr(_nextPointer++);

        /// <summary>Like the engine's, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.Destroyed, bGone = b is null || b.Destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => Pointer.GetHashCode();

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Objects.OfType<T>().ToArray();

        /// <summary>
        /// Destroys at once, taking the object out of every list that holds it; a GameObject takes
        /// its components and children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity puts off the actual destruction until the end of the current frame. This stub
            // destroys at once, and OnDestroy runs before Destroy returns.
            if (obj == null) return;
            obj.Destroyed = true;
            Engine.Objects.Remove(obj);
            if (obj is Component component) component.gameObject.Components.Remove(component);
            if (obj is MonoBehaviour behaviour) Engine.Send(behaviour, "OnDestroy");
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.Components.ToArray()) Destroy(c);
            }
        }

        /// <summary>The stand-in loads no other scene, so every object already persists.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Creates a component; a MonoBehaviour from outside the stand-in must have been registered
        /// with ClassInjector first, and is created through its (IntPtr) constructor.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            Type type = typeof(T);
            if (typeof(MonoBehaviour).IsAssignableFrom(type) && type.Assembly != typeof(Object).Assembly && !ClassInjector.Registered.Contains(type))
                throw new InvalidOperationException($"{type} was not registered with ClassInjector.");
            ConstructorInfo pointerConstructor = type.GetConstructor(new[] { typeof(IntPtr) });
            T component = pointerConstructor != null
                ? (T)pointerConstructor.Invoke(new object[] { NextPointer() })
                : (T)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>This object's components of type T, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            // includeInactive is ignored because the stub has no active flag. Every child is
            // searched, as Unity does when the argument is true.
            var found = new List<T>(gameObject.Components.OfType<T>());
            foreach (Transform child in transform.Children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>World position: the parent's position plus the local offset (no rotation).</summary>
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);

        public void SetParent(Transform parent)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Rigidbody : Component
    {
        internal Vector3 Acceleration;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>
        /// The mode argument is ignored, so every force is added as an acceleration, as with
        /// ForceMode.Acceleration. In Unity, the Force and Impulse modes would also divide by mass,
        /// and the Impulse and VelocityChange modes would change the velocity at once.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => Acceleration = Acceleration + force;
    }

    public class Shader : Object
    {
        internal string[] Properties;

        /// <summary>The stand-in renderer has these two shaders; any other name is not found.</summary>
        public static Shader Find(string name) => name switch
        {
            "Universal Render Pipeline/Unlit" => new Shader { name = name, Properties = new[] { "_BaseColor" } },
            "Sprites/Default" => new Shader { name = name, Properties = new[] { "_Color" } },
            _ => null
        };
    }

    public class Material : Object
    {
        private readonly Shader _shader;
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            _shader = shader;
        }

        public bool HasProperty(string name) => _shader.Properties.Contains(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class LineRenderer : Component
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; }
        public Material material { get; set; }
        /// <summary>
        /// In Unity, reading material the first time gives a copy of the shared material. In this
        /// stub, material and sharedMaterial are the same object.
        /// </summary>
        public Material sharedMaterial => material;
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    /// <summary>
    /// The stand-in's frame loop, for the host and the tests. Each frame is one 0.02 s step: Start
    /// once on each new MonoBehaviour, FixedUpdate on all, a physics step, then Update.
    /// </summary>
    public static class Engine
    {
        public const float Step = 0.02f;
        public const float Gravity = -9.81f;
        internal static readonly List<Object> Objects = new List<Object>();
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>The key is down in the next frame only.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / Step); i > 0; i--) Frame();
        }

        public static void Frame()
        {
            KeysDown.UnionWith(Pressed);
            Pressed.Clear();
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>().Where(b => !b.Started))
            {
                b.Started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) Send(b, "FixedUpdate");
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) Simulate(body);
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) Send(b, "Update");
            KeysDown.Clear();
        }

        /// <summary>Clears every object, key and registration, for a fresh start.</summary>
        public static void Reset()
        {
            Objects.Clear();
            KeysDown.Clear();
            Pressed.Clear();
            ClassInjector.Registered.Clear();
            Prop.allProps.Clear();
        }

        /// <summary>Calls a message method by name, as the engine does, if the behaviour is still alive.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            if (behaviour.Destroyed && message != "OnDestroy") return;
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
        }

        /// <summary>Gravity and this step's AddForce accelerations, then the move; no body goes below y = 0.</summary>
        private static void Simulate(Rigidbody body)
        {
            Vector3 acceleration = body.Acceleration;
            body.Acceleration = default;
            if (body.isKinematic) return;
            if (body.useGravity) acceleration.y += Gravity;
            Vector3 velocity = body.linearVelocity + acceleration * Step;
            Vector3 position = body.position + velocity * Step;
            if (position.y < 0f)
            {
                position.y = 0f;
                velocity.y = 0f;
            }
            body.linearVelocity = velocity;
            body.position = position;
        }
    }
}
