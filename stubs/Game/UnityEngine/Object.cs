// Stand-in for the Unity engine's object model: objects that can be destroyed (and then compare
// equal to null), GameObjects with components in a transform tree, MonoBehaviours driven by the
// frame loop in Engine.cs, and Instantiate copying a tree with references inside it pointed at
// the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = !a, bMissing = !b;
            return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Compares references only, so a destroyed object does not equal null through Equals here,
        /// unlike the engine, whose Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Gives the bare name, whereas the engine's ToString adds the type in brackets after the
        /// name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object target)
        {
            if (target) Engine.QueueDestroy(target);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(source, copies);
            foreach (var pair in copies)
                if (pair.Value is Component component) Remap(component, copies);
            copy.transform.SetParent(parent, worldPositionStays);
            Engine.Register(copy);
            Engine.Awaken(copy);
            return (T)copies[original];
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source, null);
            copies[source] = copy;
            foreach (Component component in source.components)
            {
                var clone = (Component)component.MemberwiseCloneComponent();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.ResetLifecycle();
                if (clone is Transform transform)
                {
                    transform.parentTransform = null;
                    transform.children = new List<Transform>();
                    copy.transform = transform;
                }
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, copies);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Points every engine-object reference held by a copied component (and by the structs it
        /// holds, such as Navigation) at the copy when the target was copied too. Runtime event
        /// listeners are not copied, as in the engine.
        /// </summary>
        private static void Remap(Component component, Dictionary<Object, Object> copies)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name == "gameObject" || field.Name == "parentTransform" || field.Name == "children") continue;
                    object value = field.GetValue(component);
                    if (value is Object target && copies.TryGetValue(target, out Object mapped))
                        field.SetValue(component, mapped);
                    else if (value is Events.UnityEventBase)
                        field.SetValue(component, Activator.CreateInstance(value.GetType()));
                    else if (value != null && field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
                    {
                        bool changed = false;
                        foreach (FieldInfo inner in field.FieldType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (inner.GetValue(value) is Object innerTarget && copies.TryGetValue(innerTarget, out Object innerMapped))
                            {
                                inner.SetValue(value, innerMapped);
                                changed = true;
                            }
                        if (changed) field.SetValue(component, value);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            bool rect = componentTypes.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.Register(this);
            foreach (Type type in componentTypes)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public GameObject() : this("New Game Object") { }

        /// <summary>Copy constructor used by Instantiate: name, layer and active state only.</summary>
        internal GameObject(GameObject source, object unused)
        {
            // The copy keeps the source's name unchanged, unlike the engine, which appends
            // "(Clone)" to the name of the instantiated root.
            name = source.name;
            layer = source.layer;
            active = source.active;
        }

        public bool activeSelf => active;

        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) Engine.Awaken(this);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            foreach (RequireComponent requirement in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(requirement.type) == null) AddComponent(requirement.type);
            if (activeInHierarchy && component is MonoBehaviour behaviour) Engine.Awaken(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject target, bool includeInactive, List<T> found)
        {
            if (!target || (!includeInactive && !target.activeInHierarchy)) return;
            found.AddRange(target.components.Where(c => c).OfType<T>());
            foreach (Transform child in target.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Climbs through inactive objects too, unlike the engine, whose GetComponentInParent
            // without includeInactive skips components on inactive GameObjects.
            for (Transform item = transform; item is not null; item = item.parent)
            {
                T found = item.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObject_;
        public GameObject gameObject { get => gameObject_; internal set => gameObject_ = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal object MemberwiseCloneComponent() => MemberwiseClone();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so setting it calls no OnEnable or OnDisable, unlike the engine's enabled
        /// property, which does.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void ResetLifecycle() { awoken = started = false; }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }
}
