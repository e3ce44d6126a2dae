// Stand-in for the engine's object model: objects with destroyed-object null semantics, game
// objects, components, behaviours and Instantiate. Written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        /// <summary>A copy of a plain object (not a game object or component).</summary>
        protected internal virtual Object Copy() => (Object)MemberwiseClone();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// This stub does nothing with the target, whereas in Unity the object is kept alive across
        /// scene loads instead of being destroyed with its scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Only the components of live, active game objects are searched here, so asking for
        /// GameObject itself finds nothing in this stub, unlike Unity, which returns the active
        /// game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Component>()).OfType<T>().ToArray();
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false, t => t.SetPositionAndRotation(position, rotation));
        }
        private static Object Clone(Object original, Transform parent, bool worldPositionStays, Action<Transform> place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { var copy = original.Copy(); copy.destroyed = false; copy.name = original.name + "(Clone)"; return copy; }
            var result = Prefabs.Copy(source, parent, worldPositionStays, place, true, out var map);
            result.name = source.name + "(Clone)";
            return original is Component ? map[original] : result;
        }
    }

    /// <summary>Copies hierarchies: every component's fields, references into the copied
    /// hierarchy pointed at the copy.</summary>
    public static class Prefabs
    {
        public static GameObject Copy(GameObject source, Transform parent, bool worldPositionStays, Action<Transform> place, bool live, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyNode(source, map);
            root.isPrefab = !live;
            root.transform.SetParent(parent, false);
            if (parent && worldPositionStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            place?.Invoke(root.transform);
            foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            EngineLoop.Activate(root);
            return root;
        }
        private static GameObject CopyNode(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelf = source.activeSelf;
            map[source] = copy; map[source.transform] = copy.transform;
            var t = copy.transform; var s = source.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.name = component.name;
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in s) CopyNode(child.gameObject, map).transform.SetParent(t, false);
            return copy;
        }
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(field.FieldType) || field.IsInitOnly && !field.FieldType.IsValueType) continue;
                    if (type == typeof(Behaviour) || type == typeof(MonoBehaviour)) { if (field.Name.Contains("enabled")) field.SetValue(to, field.GetValue(from)); continue; }
                    // A script's private fields are not serialized unless marked [SerializeField]: the copy keeps its fresh values.
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false) && type.Assembly != typeof(Component).Assembly) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map, 0));
                }
        }
        private static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 8) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Remap(item, map, depth + 1));
                return copy;
            }
            if (type.IsValueType || !(value is Delegate))
            {
                if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute), false)) return value;
                object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(copy, Remap(field.GetValue(value), map, depth + 1));
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        /// <summary>A prefab root (built by the game, loaded from a bundle or cloned by the modding
        /// API) is never live: its behaviours get no messages until it is instantiated.</summary>
        public bool isPrefab { get; set; }
        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// The setter accepts any string in this stub, unlike Unity, which throws when the tag is
        /// not one defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineLoop.Live.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var type in components) AddComponent(type); }
        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent == null ? !isPrefab : transform.parent.gameObject.activeInHierarchy);
        internal void Attach(Component component) { component.gameObject = this; components.Add(component); }
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            if (was && !activeInHierarchy) EngineLoop.Deactivate(this);
            if (!was && activeInHierarchy) EngineLoop.Activate(this);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            if (component is Transform replacement)
            {
                // A RectTransform takes the place of the plain transform, as the engine does.
                replacement.localPosition = transform.localPosition; replacement.localRotation = transform.localRotation; replacement.localScale = transform.localScale;
                components.Remove(transform); Attach(replacement); transform = replacement;
                return replacement;
            }
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) EngineLoop.Wake(behaviour);
            return component;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject node, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !node.activeSelf_) return;
            result.AddRange(node.GetComponents<T>());
            foreach (Transform child in node.transform) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && t.gameObject.activeSelf_ == false) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null && !(found is Object o && !o)) return found;
            }
            return default;
        }
        /// <summary>
        /// The includeInactive argument is ignored in this stub, so components on inactive
        /// ancestors are always included, unlike Unity, which by default leaves out components on
        /// inactive game objects.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (var t = transform; t != null; t = t.parent) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }
        public bool CompareTag(string value) => tag == value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string value) => gameObject.CompareTag(value);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (this is MonoBehaviour behaviour && gameObject && gameObject.activeInHierarchy && behaviour.awoken) EngineLoop.Send(behaviour, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled_ && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This stub only constructs the instance, unlike Unity, which also calls the new
        /// ScriptableObject's Awake and OnEnable on creation.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>(); internal float resumeAt; internal bool stopped;
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
