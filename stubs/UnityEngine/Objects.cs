/*
 * Stand-in for the Unity engine's object model: objects that compare equal to null once destroyed,
 * after which their name can't be read, game objects with a transform hierarchy and components,
 * and behaviours whose messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate,
 * OnDisable, OnDestroy) the engine calls. An asset (a prefab) takes no messages; Instantiate copies
 * it into the scene the way the engine does: a new instance of each component, its public and
 * [SerializeField] fields copied, and references inside the copied hierarchy pointed at the copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name
        {
            get => destroyed ? throw new InvalidOperationException("The object has been destroyed.") : objectName;
            set => objectName = value;
        }

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = !a, bMissing = !b;
            return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction takes effect at once here, so the target compares equal to null and drops
        /// out of component lookups straight after this call; Unity delays the actual destruction
        /// until after the current Update loop, although it finishes before rendering.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject gameObject: gameObject.DestroyHierarchy(); break;
                case Transform: throw new InvalidOperationException("A transform cannot be destroyed on its own.");
                case Component component: component.gameObject.RemoveComponent(component); break;
                default: target.destroyed = true; break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, (Vector3?)position, rotation);

        private static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only game objects and components can be copied in this stub. Unity's Instantiate
            // also accepts other objects, such as ScriptableObjects and materials, and returns a
            // copy of them.
            if (source is null) throw new ArgumentException("Only game objects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            // The copy takes no messages until it is complete.
            Engine.copying++;
            GameObject copy;
            try { copy = source.CopyHierarchy(map); }
            finally { Engine.copying--; }
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component component && component is not Transform)
                    CopyFields(pair.Key, component, map);
            copy.Wake();
            return (T)map[original];
        }

        /// <summary>Copies what the engine serializes: public fields and [SerializeField] ones.</summary>
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = field.IsPublic ? !field.IsNotSerialized && !field.IsInitOnly : field.IsDefined(typeof(SerializeField));
                    if (serialized) field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object reference:
                    return map.TryGetValue(reference, out Object copy) ? copy : reference;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var copied = (Array)array.Clone();
                    for (int i = 0; i < copied.Length; i++) copied.SetValue(Remap(copied.GetValue(i), map), i);
                    return copied;
                case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) items.Add(Remap(item, map));
                    return items;
                default:
                    return value;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in FindObjectsOfType<T>()) return found;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject root in Engine.Roots())
                if (root.activeSelf)
                    found.AddRange(root.GetComponentsInChildren<T>(false));
            return found.ToArray();
        }

        /// <summary>Keeps an object's root when the scene is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject) gameObject.transform.root.gameObject.persistent = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        /// <summary>Marks the root of an asset hierarchy: a prefab, which takes no messages.</summary>
        internal bool asset;
        /// <summary>Marks a root that outlives the scene.</summary>
        internal bool persistent;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        internal bool InScene => !transform.root.gameObject.asset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.Track(this);
            foreach (Type type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour && InScene && activeInHierarchy) behaviour.Wake();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match && component) return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component) && component) return component;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in components)
                if (component is T match && component) found.Add(match);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node is not null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length == 0 ? default : found[0];
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            found.AddRange(node.GetComponents<T>());
            foreach (Transform child in node.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!InScene) return;
            if (!was && activeInHierarchy) Wake();
            else if (was && !activeInHierarchy) Sleep();
        }

        /// <summary>Awakens and enables the behaviours of this active hierarchy, parents first.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy || !InScene) return;
            foreach (Component component in components.ToArray())
                if (component is MonoBehaviour behaviour && behaviour) behaviour.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        private void Sleep()
        {
            foreach (Component component in components.ToArray())
                if (component is MonoBehaviour behaviour) behaviour.Disable();
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Sleep();
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviour.Finish();
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component component in components.ToArray())
                if (component is not Transform) RemoveComponent(component);
            transform.SetParent(null, true);
            transform.destroyed = true;
            destroyed = true;
            Engine.Untrack(this);
        }

        internal GameObject CopyHierarchy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.active = active;
            copy.layer = layer;
            copy.transform.CopyPose(transform);
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component component in components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CopyHierarchy(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject owner) => gameObject = owner;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour) behaviour.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Track(this);
                Engine.Send(this, "Awake");
            }
            if (this && enabled && gameObject.activeInHierarchy && !live)
            {
                live = true;
                Engine.Send(this, "OnEnable");
            }
        }

        internal void Disable()
        {
            if (!live) return;
            live = false;
            Engine.Send(this, "OnDisable");
        }

        internal void EnabledChanged()
        {
            if (!awoken) return;
            if (enabled) Wake();
            else Disable();
        }

        internal void Finish()
        {
            Disable();
            if (awoken) Engine.Send(this, "OnDestroy");
            Engine.Untrack(this);
        }

        public void Invoke(string methodName, float time) => Engine.Schedule(this, methodName, time);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public Transform parent { get; private set; }
        public Transform root => parent is null ? this : parent.root;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 lossyScale => parent is null ? localScaleValue : Vector3.Scale(parent.lossyScale, localScaleValue);

        public Vector3 position
        {
            get => parent is null ? localPositionValue : parent.TransformPoint(localPositionValue);
            set => localPositionValue = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotationValue : parent.rotation * localRotationValue;
            set => localRotationValue = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasRoot = parent is null;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (wasRoot != (parent is null))
            {
                if (parent is null) Engine.Track(gameObject);
                else Engine.Untrack(gameObject);
            }
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
            if (parent is not null && gameObject.InScene && Engine.copying == 0) gameObject.Wake();
        }

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in node.children)
                    if (child.gameObject.name == part) { next = child; break; }
                if (next is null) return null;
                node = next;
            }
            return node;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform node = this; node is not null; node = node.parent)
                if (node == ancestor) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal void CopyPose(Transform source)
        {
            localPositionValue = source.localPositionValue;
            localRotationValue = source.localRotationValue;
            localScaleValue = source.localScaleValue;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// These are plain fields that default to zero and drive no layout. In Unity they are
        /// properties whose setters move and resize the rectangle, and a new RectTransform has its
        /// pivot and anchors at (0.5, 0.5).
        /// </summary>
        public Vector2 pivot, anchorMin, anchorMax, sizeDelta, anchoredPosition;
    }
}
