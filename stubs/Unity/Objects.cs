// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and RectTransform, with Unity's life cycle (Awake/OnEnable on activation, Start before
// the first update, Destroy at the end of the frame) and Instantiate as a deep clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's HideFlags members are declared here, though their values match
    /// Unity's; names such as HideInHierarchy or HideAndDontSave do not exist in this stub.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, DontSave = 52 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity's RequireComponent also has m_Type1 and m_Type2 fields and constructors taking two
        /// or three types; this stub keeps only one type per attribute, so each required type needs
        /// its own attribute instance.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> All = new List<Object>();
        int instanceId = --nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() { All.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // The allowDestroyingAssets argument is ignored here, so any live object is destroyed
            // at once; Unity instead refuses to destroy an asset unless that argument is true.
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>Copy of a non-scene object (mesh, material, texture …); scene objects override.</summary>
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = --nextId;
            All.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => All.OfType<T>().Where(o => Alive(o) && (!(o is Component c) || c.gameObject.activeInHierarchy) && !(o is GameObject g && !g.activeInHierarchy)).ToArray();
        internal static T[] FindAll<T>() => All.Where(Alive).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal bool hierarchyActive;
        internal bool building;
        public Transform transform { get; private set; }
        /// <summary>
        /// Any integer layer and any tag string are accepted here, unlike Unity, which throws when
        /// the layer is outside 0 to 31 or the tag is not defined in the project's tag list.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Init(rect);
            hierarchyActive = true;
            if (components != null)
                foreach (var type in components)
                    if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        /// <summary>An object built for a clone: not yet active and with no life cycle run.</summary>
        internal GameObject(string name, bool rect, bool forClone)
        {
            this.name = name;
            building = true;
            Init(rect);
        }

        void Init(bool rect)
        {
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => hierarchyActive && !destroyed;
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            Lifecycle.Refresh(this);
        }
        public bool CompareTag(string value) => tag == value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform) return null;
                ReplaceTransform();
                return transform;
            }
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (need.m_Type0 != null && !GetComponent(need.m_Type0)) AddComponent(need.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) EngineLoop.Register(behaviour);
            if (activeInHierarchy && !building) Lifecycle.Activate(component);
            return component;
        }

        void ReplaceTransform()
        {
            var old = transform;
            var rect = new RectTransform { gameObject = this };
            rect.localPositionValue = old.localPositionValue;
            rect.localRotationValue = old.localRotationValue;
            rect.localScaleValue = old.localScaleValue;
            rect.parentTransform = old.parentTransform;
            if (old.parentTransform) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rect;
            rect.children.AddRange(old.children);
            foreach (var child in rect.children) child.parentTransform = rect;
            components[0] = rect;
            transform = rect;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(Alive).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t; t = t.parentTransform)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>This object and its descendants, depth first; inactive ones only when asked.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                if (Alive(child))
                    foreach (var g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        internal override void DestroyNow() => Lifecycle.DestroyObject(this);
        internal override Object CloneObject() => Cloner.Clone(this, null, false, null, null);
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner ? owner.transform : null;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; else base.name = value; } }
        public bool CompareTag(string value) => owner.CompareTag(value);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        /// <summary>
        /// Transform inherits this unchanged, so destroying a Transform component marks it
        /// destroyed and removes it from its object's list. Unity refuses to destroy a Transform on
        /// its own and only removes it with its GameObject.
        /// </summary>
        internal override void DestroyNow() => Lifecycle.DestroyComponent(this);
        internal override Object CloneObject() => Cloner.Clone(this, null, false, null, null);
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        internal bool awoken, enableCalled, started;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject && gameObject.activeInHierarchy && !gameObject.building && awoken)
                {
                    if (value) Lifecycle.Enable(this);
                    else Lifecycle.Disable(this);
                }
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float resumeAt;
        internal int yieldFrame;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // No check is made on the owner's state here, so a coroutine starts even on an
            // inactive object. Unity refuses to start a coroutine when the game object is inactive
            // and logs an error.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            EngineLoop.Advance(coroutine, EngineLoop.Phase.Update);
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) StopCoroutine(c); }
    }

    public class Transform : Component, IEnumerable
    {
        [SerializeField] internal Vector3 localPositionValue;
        [SerializeField] internal Quaternion localRotationValue = Quaternion.identity;
        [SerializeField] internal Vector3 localScaleValue = Vector3.one;
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform) t = t.parentTransform; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (value == parentTransform) { if (!worldPositionStays) { } return; }
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = value ? value : null;
            if (parentTransform) parentTransform.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                if (parentTransform)
                {
                    var p = parentTransform.lossyScale;
                    localScaleValue = new Vector3(Div(scale.x, p.x), Div(scale.y, p.y), Div(scale.z, p.z));
                }
                else localScaleValue = scale;
            }
            if (gameObject) Lifecycle.Refresh(gameObject);
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? a : a / b;

        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; } }
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = value.normalized; } }
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; } }

        public Vector3 position
        {
            get => parentTransform ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPositionValue) : localPositionValue;
            set => localPosition = parentTransform ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotationValue : localRotationValue;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// The parent's scale is multiplied component by component, without regard to rotation.
        /// Unity derives lossyScale from the full world matrix, so with a rotated, non-uniformly
        /// scaled parent the two results can differ.
        /// </summary>
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScaleValue) : localScaleValue;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentTransform ? parentTransform.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => Alive(c) && c.name == part);
                if (!current) return null;
            }
            return current;
        }
    }

    /// <summary>The life cycle rules: activation, enabling, disabling and destruction.</summary>
    internal static class Lifecycle
    {
        static bool ParentActive(GameObject g)
        {
            var parent = g.transform.parentTransform;
            return !parent || parent.gameObject.hierarchyActive;
        }

        /// <summary>Recomputes activeInHierarchy below this object and runs the resulting callbacks.</summary>
        internal static void Refresh(GameObject root)
        {
            if (root.destroyed || root.building) return;
            var turnedOff = new List<GameObject>();
            var turnedOn = new List<GameObject>();
            Collect(root, ParentActive(root), turnedOn, turnedOff);
            foreach (var g in turnedOff)
                foreach (var c in g.components.ToArray())
                    if (c is Behaviour b && Object.Alive(b)) Disable(b);
            foreach (var g in turnedOff)
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour m) m.StopAllCoroutines();
            foreach (var g in turnedOn)
                foreach (var c in g.components.ToArray())
                    if (g.hierarchyActive && Object.Alive(c)) Activate(c);
        }

        static void Collect(GameObject g, bool parentActive, List<GameObject> on, List<GameObject> off)
        {
            bool now = parentActive && g.selfActive;
            if (now != g.hierarchyActive) (now ? on : off).Add(g);
            g.hierarchyActive = now;
            foreach (var child in g.transform.children.ToArray())
                if (Object.Alive(child)) Collect(child.gameObject, now, on, off);
        }

        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken)
            {
                b.awoken = true;
                EngineLoop.Call(b, "Awake");
            }
            if (b.m_Enabled && Object.Alive(b) && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.enableCalled) return;
            b.enableCalled = true;
            EngineLoop.Call(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enableCalled) return;
            b.enableCalled = false;
            EngineLoop.Call(b, "OnDisable");
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (b.enableCalled) Disable(b);
                if (b is MonoBehaviour m) m.StopAllCoroutines();
                if (b.awoken) EngineLoop.Call(b, "OnDestroy");
            }
            c.destroyed = true;
            c.gameObject?.components.Remove(c);
        }

        /// <summary>OnDisable, then OnDestroy, parent first; a child its parent moves out in those callbacks survives.</summary>
        internal static void DestroyObject(GameObject g)
        {
            if (g.destroyed) return;
            Walk(g, o =>
            {
                foreach (var c in o.components.ToArray())
                    if (c is Behaviour b && b.enableCalled) Disable(b);
            });
            Walk(g, o =>
            {
                foreach (var c in o.components.ToArray())
                {
                    if (c is MonoBehaviour m) m.StopAllCoroutines();
                    if (c is Behaviour b && b.awoken && !b.destroyed) EngineLoop.Call(b, "OnDestroy");
                }
            });
            var parent = g.transform.parentTransform;
            if (parent) parent.children.Remove(g.transform);
            g.transform.parentTransform = null;
            Walk(g, o =>
            {
                foreach (var c in o.components) c.destroyed = true;
                o.hierarchyActive = false;
                o.destroyed = true;
            });
        }

        /// <summary>This object, then the children it still has once the action ran on it.</summary>
        static void Walk(GameObject g, Action<GameObject> action)
        {
            action(g);
            foreach (var child in g.transform.children.ToArray())
                if (child.parentTransform == g.transform && !child.gameObject.destroyed) Walk(child.gameObject, action);
        }
    }

    /// <summary>Instantiate: a deep copy of an object tree that re-points references inside it.</summary>
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source)
            {
                var copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = Build(source, map);
            root.name = source.name + "(Clone)";
            var rootTransform = root.transform;
            if (position.HasValue)
            {
                rootTransform.localPositionValue = position.Value;
                rootTransform.localRotationValue = rotation.Value;
            }
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, from.GetType(), map);
            if (parent)
            {
                if (position.HasValue || worldSpace)
                {
                    var p = position ?? source.transform.position;
                    var r = rotation ?? source.transform.rotation;
                    rootTransform.parentTransform = parent;
                    parent.children.Add(rootTransform);
                    rootTransform.position = p;
                    rootTransform.rotation = r;
                }
                else
                {
                    rootTransform.parentTransform = parent;
                    parent.children.Add(rootTransform);
                }
            }
            foreach (var g in map.Values.OfType<GameObject>()) g.building = false;
            root.hierarchyActive = false;
            SetInactive(root);
            Lifecycle.Refresh(root);
            return map[original];
        }

        static void SetInactive(GameObject g)
        {
            g.hierarchyActive = false;
            foreach (var child in g.transform.children) SetInactive(child.gameObject);
        }

        static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform, true)
            {
                layer = source.layer,
                tag = source.tag,
                hideFlags = source.hideFlags,
            };
            copy.selfActive = source.selfActive;
            map[source] = copy;
            map[source.transform] = copy.transform;
            CopyFields(source.transform, copy.transform, source.transform.GetType(), map);
            foreach (var component in source.components)
            {
                if (component is Transform || !Object.Alive(component)) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                if (clone is Behaviour behaviour) EngineLoop.Register(behaviour);
                map[component] = clone;
            }
            foreach (var child in source.transform.children)
            {
                if (!Object.Alive(child)) continue;
                var childCopy = Build(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>Copies what Unity serializes: public and [SerializeField] fields, not [NonSerialized] ones.</summary>
        internal static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(Fields))
                    if (Serialized(field, true)) field.SetValue(to, Copy(field.GetValue(from), field.FieldType, map));
            }
        }

        /// <summary>
        /// Whether Unity serialises a field: not readonly, const or [NonSerialized]; public or [SerializeField] (any
        /// field of the engine's own structs); of a serialisable type, object references only where asked.
        /// </summary>
        internal static bool Serialized(FieldInfo field, bool objects)
        {
            if (field.IsInitOnly || field.IsNotSerialized || field.IsLiteral) return false;
            bool engineStruct = field.DeclaringType.IsValueType && field.DeclaringType.Namespace == "UnityEngine";
            if (!field.IsPublic && !engineStruct && field.GetCustomAttribute<SerializeField>() == null) return false;
            return Serializable(field.FieldType, objects);
        }

        static bool Serializable(Type type, bool objects)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return objects;
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType(), objects);
            if (type.IsGenericType) return type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0], objects);
            if (type.IsValueType) return type.Namespace == "UnityEngine" || type.IsSerializable;
            return type.IsSerializable;
        }

        static object Copy(object value, Type type, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object obj) return map.TryGetValue(obj, out var mapped) ? mapped : obj;
            var actual = value.GetType();
            if (actual.IsValueType || value is string) return value;
            if (value is Array array)
            {
                var element = actual.GetElementType();
                var copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), element, map), i);
                return copy;
            }
            if (value is IList list && actual.IsGenericType)
            {
                var element = actual.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(actual);
                foreach (var item in list) copy.Add(Copy(item, element, map));
                return copy;
            }
            var instance = Activator.CreateInstance(actual, true);
            CopyFields(value, instance, actual, map);
            return instance;
        }
    }

    public class RectTransform : Transform
    {
        [SerializeField] Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 sizeDeltaValue = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }
        /// <summary>
        /// Here the value is just the local position's x and y. In Unity it is the pivot's offset
        /// from the anchor reference point, so the two agree only when that point lies at the
        /// parent's local origin, as with the default centred anchors under a centred parent pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPositionValue.x, localPositionValue.y);
            set => localPosition = new Vector3(value.x, value.y, localPositionValue.z);
        }

        Vector2 ParentSize => parentTransform is RectTransform p ? p.rect.size : Vector2.zero;

        /// <summary>The rectangle in local space: the anchors' span of the parent plus sizeDelta, about the pivot.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = ParentSize;
                var size = new Vector2((anchorMaxValue.x - anchorMinValue.x) * parentSize.x + sizeDeltaValue.x,
                    (anchorMaxValue.y - anchorMinValue.y) * parentSize.y + sizeDeltaValue.y);
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }
    }
}
