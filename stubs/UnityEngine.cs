// A plain stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement),
// not the engine itself: objects, components and a transform tree with only the members that
// BuildMenuQOL calls, plus what the host needs to drive them (the frame loop and the keyboard).
// Nothing is drawn; positions are plain sums of offsets down the tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid) { _valid = valid; }

        public bool IsValid() => _valid;
    }
}

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        // A destroyed object compares equal to null, as the plug-in expects.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// Equals here is plain reference identity, while Unity's Equals, like ==, treats a
        /// destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Instantiate(original, parent, false);

        /// <summary>Copies a GameObject with its children and components; the copy keeps its
        /// local position under the new parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Unity also accepts a component and returns the matching component of the copy, while
            // this stub throws for anything but a GameObject.
            GameObject source = original as GameObject ?? throw new ArgumentException("Only GameObjects are copied.");
            GameObject copy = GameObject.Copy(source, parent);
            if (worldPositionStays)
            {
                copy.transform.position = source.transform.position;
            }

            return (T)(Object)copy;
        }

        /// <summary>Destroys at once (the engine waits for the frame's end), running OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                gameObject.DestroyTree();
            }
            else if (obj is Component component && !component.destroyed)
            {
                component.gameObject.components.Remove(component);
                component.Destroyed();
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => new Scene(!destroyed);

        /// <summary>
        /// Only the flag changes, while Unity also runs OnEnable or OnDisable on the object's
        /// behaviours when the active state changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Subtree(includeInactive).SelectMany(node => node.components.OfType<T>()).ToArray();

        /// <summary>Adds a component and runs its Awake; a RectTransform replaces the Transform.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            if (component is Transform newTransform)
            {
                newTransform.TakePlaceOf(transform);
                components[0] = newTransform;
                return component;
            }

            components.Add(component);
            // Awake runs at once even on an inactive object, while Unity holds it back until the
            // object first becomes active in the hierarchy.
            component.RunMessage("Awake");
            return component;
        }

        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }

            yield return this;
            foreach (Transform child in transform.children.ToList())
            {
                foreach (GameObject node in child.gameObject.Subtree(includeInactive))
                {
                    yield return node;
                }
            }
        }

        internal static GameObject Copy(GameObject source, Transform? parent)
        {
            GameObject copy = new GameObject(source.name) { _active = source._active };
            Transform transform = source.transform.CloneInto(copy, parent);
            copy.components[0] = transform;
            foreach (Component component in source.components.Skip(1))
            {
                // Components are copied shallowly with MemberwiseClone, so reference fields such
                // as lists are shared with the source, and no Awake runs on the copies, while
                // Unity copies serialized fields deeply and runs Awake on an active copy.
                copy.components.Add(component.Clone(copy));
            }

            foreach (Transform child in source.transform.children)
            {
                Copy(child.gameObject, transform);
            }

            return copy;
        }

        internal void DestroyTree()
        {
            foreach (GameObject node in Subtree(true).ToList())
            {
                foreach (Component component in node.components)
                {
                    component.Destroyed();
                }

                node.destroyed = true;
                All.Remove(node);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
            => gameObject.GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();

        internal Component Clone(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal void Destroyed()
        {
            if (destroyed)
            {
                return;
            }

            destroyed = true;
            RunMessage("OnDestroy");
        }

        /// <summary>Runs the component's own method of that name, public or not, where it has one.</summary>
        internal void RunMessage(string method)
            => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        private Transform? _parent;

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent
        {
            get => _parent;
            set
            {
                // Setting parent keeps localPosition in this stub, so the world position moves
                // with the new parent, while Unity's parent setter keeps the world position and
                // changes the local one.
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => (parent == null ? Vector3.zero : parent.position) + localPosition;
            set => localPosition = value - (parent == null ? Vector3.zero : parent.position);
        }

        /// <summary>True for the transform itself and every transform below other.</summary>
        public bool IsChildOf(Transform other)
        {
            for (Transform? node = this; node != null; node = node.parent)
            {
                if (node == other)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetAsFirstSibling() => MoveInParent(0);

        public void SetAsLastSibling() => MoveInParent(-1);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        private void MoveInParent(int index)
        {
            if (_parent != null)
            {
                _parent.children.Remove(this);
                _parent.children.Insert(index < 0 ? _parent.children.Count : index, this);
            }
        }

        internal Transform CloneInto(GameObject owner, Transform? newParent)
        {
            Transform copy = (Transform)Clone(owner);
            copy.children = new List<Transform>();
            copy._parent = null;
            copy.parent = newParent;
            return copy;
        }

        internal void TakePlaceOf(Transform old)
        {
            localPosition = old.localPosition;
            children = old.children;
            children.ForEach(child => child._parent = this);
            Transform? oldParent = old._parent;
            old.parent = null;
            parent = oldParent;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        /// <summary>Fills bottom-left, top-left, top-right, bottom-right around the position.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // The corners are centred on the position and use only this transform's own scale,
            // while Unity places them by pivot and anchors and applies every parent's scale and
            // rotation.
            Vector3 center = position;
            float halfWidth = sizeDelta.x * localScale.x / 2f;
            float halfHeight = sizeDelta.y * localScale.y / 2f;
            fourCornersArray[0] = center + new Vector3(-halfWidth, -halfHeight, 0f);
            fourCornersArray[1] = center + new Vector3(-halfWidth, halfHeight, 0f);
            fourCornersArray[2] = center + new Vector3(halfWidth, halfHeight, 0f);
            fourCornersArray[3] = center + new Vector3(halfWidth, -halfHeight, 0f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    /// <summary>The engine's key codes, with its numbers, for the keys the plug-in names.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63,
        At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120,
        Y = 121, Z = 122, LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, PageUp = 280, PageDown = 281,
        CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307,
        LeftAlt = 308, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327,
    }

    public static class Time
    {
        /// <summary>Seconds that one frame of <see cref="EngineLoop.RunFrame"/> lasts.</summary>
        public const float FrameStep = 0.1f;

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time += FrameStep * timeScale;
            unscaledTime += FrameStep;
        }
    }

    /// <summary>The legacy input class. The host presses keys for the next frame; with
    /// <see cref="legacyEnabled"/> off it sees nothing, while the raw keyboard still does.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> HeldFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> DownFrame = new Dictionary<KeyCode, int>();

        public static bool legacyEnabled { get; set; } = true;

        public static bool anyKey => legacyEnabled && HeldFrame.Values.Contains(Time.frameCount);

        public static bool GetKey(KeyCode key) => legacyEnabled && KeyboardHeld(key);

        public static bool GetKeyDown(KeyCode key) => legacyEnabled && KeyboardDown(key);

        /// <summary>During the next frame: the modifiers are held and the key goes down.</summary>
        public static void Press(KeyCode key, params KeyCode[] holding)
        {
            foreach (KeyCode held in holding.Append(key))
            {
                HeldFrame[held] = Time.frameCount + 1;
            }

            DownFrame[key] = Time.frameCount + 1;
        }

        public static bool KeyboardHeld(KeyCode key) => HeldFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

        public static bool KeyboardDown(KeyCode key) => DownFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => GameObject.All.SelectMany(node => node.components.Cast<Object>().Prepend(node)).OfType<T>().ToArray();
    }

    /// <summary>The host's frame: Update, then LateUpdate, on every active and enabled
    /// MonoBehaviour, after time has advanced one step.</summary>
    public static class EngineLoop
    {
        public static void RunFrame()
        {
            Time.Advance();
            // Start is never run here, while Unity runs it once on each behaviour before that
            // behaviour's first Update.
            Call("Update");
            Call("LateUpdate");
        }

        private static void Call(string method)
        {
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (behaviour.isActiveAndEnabled)
                {
                    behaviour.RunMessage(method);
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();

            public void AddListener(Action listener) => _listeners.Add(listener);

            public void Invoke() => _listeners.ToList().ForEach(listener => listener());
        }
    }

    public class Image : Behaviour
    {
    }

    public class Text : Behaviour
    {
        public string text { get; set; } = "";
    }
}
