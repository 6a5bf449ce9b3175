// Stand-in for UnityEngine's camera (and RectTransformUtility's projection), input, cursor, screen, Resources and JsonUtility (on System.Text.Json), and the UnityEngine.SceneManagement namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        static Camera() { EngineLoop.Resetting += () => cameras.Clear(); }
        const float NearClip = 0.3f;

        [SerializeField] internal float m_FieldOfView = 60f;
        public Camera() { cameras.Add(this); }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => c.destroyed);
                return cameras.FirstOrDefault(c => c.isActiveAndEnabled && !c.gameObject.building && c.CompareTag("MainCamera"));
            }
        }

        /// <summary>A perspective ray through the screen pixel, starting on the near plane (Screen's size gives the aspect).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            float tanHalf = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x / w * 2f - 1f) * tanHalf * (w / h), (pos.y / h * 2f - 1f) * tanHalf, 1f);
            var rotation = transform.rotation;
            return new Ray(transform.position + rotation * (local * NearClip), rotation * local);
        }

        /// <summary>Inverse of ScreenPointToRay: pixel x/y and the depth along the view axis.</summary>
        internal Vector3 WorldToScreenPoint(Vector3 position)
        {
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            float tanHalf = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3((local.x / (z * tanHalf * (w / h)) + 1f) * 0.5f * w, (local.y / (z * tanHalf) + 1f) * 0.5f * h, local.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera (an overlay canvas) world units are pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (!cam) return new Vector2(worldPoint.x, worldPoint.y);
            var p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
    }

    /// <summary>Keyboard and mouse buttons; the host presses and holds keys through Press and Hold.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), once = new HashSet<KeyCode>();
        static Input()
        {
            EngineLoop.FrameEnded += EndFrame;
            EngineLoop.Resetting += () => { held.Clear(); down.Clear(); once.Clear(); };
        }

        static void EndFrame()
        {
            down.Clear();
            foreach (var key in once) held.Remove(key);
            once.Clear();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        /// <summary>Stand-in only: the key goes down for the next frame (GetKeyDown and GetKey true), then up.</summary>
        public static void Press(KeyCode key)
        {
            down.Add(key);
            held.Add(key);
            once.Add(key);
        }
    }

    public static class Cursor
    {
        static Cursor() { EngineLoop.Resetting += () => { visible = true; lockState = CursorLockMode.None; }; }
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        static Screen() { EngineLoop.Resetting += () => { width = 1920; height = 1080; }; }
        /// <summary>Settable in the stand-in, for tests.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive objects and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    /// <summary>Unity's JSON: public and [SerializeField] fields only, no properties, [NonSerialized] left out.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Keeps what Unity serialises: public or [SerializeField] non-readonly fields of serialisable types (all fields of Unity's own structs).</summary>
        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            var fields = new List<FieldInfo>();
            for (var t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                fields.InsertRange(0, t.GetFields(InstanceFields | BindingFlags.DeclaredOnly));
            foreach (var field in fields)
            {
                if (!Cloner.Serialized(field, false)) continue;
                var property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                var f = field;
                property.Get = obj => f.GetValue(obj);
                property.Set = (obj, value) => f.SetValue(obj, value);
                info.Properties.Add(property);
            }
        }

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);

        /// <summary>Malformed text throws ArgumentException, as in Unity.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return (T)JsonSerializer.Deserialize(json, typeof(T), options); }
            catch (JsonException error) { throw new ArgumentException("JSON parse error: " + error.Message, error); }
        }
    }
}
