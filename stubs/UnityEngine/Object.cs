/*
 * Plain stand-in for Unity's core object model (UnityEngine.CoreModule), written from the mod's
 * calls: the alive test and Destroy, GameObjects with components and activation (Awake, OnEnable,
 * OnDisable), the Transform hierarchy with real position, rotation and scale maths, RectTransform
 * rects from anchors, pivot and sizeDelta, and Instantiate as a deep copy. No rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        // Every live object, in creation order; Resources.FindObjectsOfTypeAll reads it.
        internal static readonly List<Object> Live = new();
        private bool destroyed;
        private string objectName;

        public Object() => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Unity's alive test: false for null and for destroyed objects.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b) =>
            a is null ? !b : b is null ? !a : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Immediate here: a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object o)
        {
            // Unity calls OnDestroy on destroyed scripts that had been awoken; nothing like it
            // runs here, only OnDisable for behaviours that were active and enabled.
            if (!o) return;
            if (o is GameObject go)
            {
                bool wasActive = go.activeInHierarchy;
                go.transform.Detach();
                if (wasActive) go.Propagate(false);
                foreach (var t in go.transform.Children.ToList()) Destroy(t.gameObject);
                foreach (var c in go.Components.ToList()) c.Kill();
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.isActiveAndEnabled) b.OnDisable();
                // A Transform is removed here like any other component, though Unity refuses to
                // destroy a Transform and logs an error instead.
                c.gameObject.Components.Remove(c);
            }
            o.Kill();
        }

        internal void Kill()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Scene changes are not modelled: every object lives until destroyed.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Copies original's whole hierarchy; object references inside the copied tree are pointed
        /// at the copies, as Unity does for serialized references.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            // The copy keeps the source's name unchanged here, while Unity appends "(Clone)" to an
            // instantiated object's name.
            var copy = Copy(source, map);
            foreach (var clone in map.Values)
                for (var type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                         BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object target && map.TryGetValue(target, out var mapped))
                            field.SetValue(clone, mapped);
            // Awake and OnEnable run on the copy only if attaching changes its activeInHierarchy
            // from what it had under the source's parent, so a copy of an active object placed
            // under an active parent gets neither here; Unity runs Awake and OnEnable on an
            // instantiated object that is active.
            copy.transform.Attach(parent, worldPositionStays);
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.Fresh(map);
            copy.Components = source.Components.Select(c => (Component)c.Fresh(map)).ToList();
            copy.transform.Children = source.transform.Children.Select(child => Copy(child.gameObject, map).transform).ToList();
            foreach (var child in copy.transform.Children) child.Parent = copy.transform;
            return copy;
        }

        private Object Fresh(Dictionary<Object, Object> map)
        {
            var copy = (Object)MemberwiseClone();
            copy.pointer = IntPtr.Zero;
            if (copy is Behaviour b) b.Awoken = false;
            Live.Add(copy);
            return map[this] = copy;
        }
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new();

        public GameObject(string name, params Il2CppSystem.Type[] components)
        {
            this.name = name;
            Attach(components.Any(t => t.Managed == typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type.Managed))
                    Attach((Component)Activator.CreateInstance(type.Managed));
        }

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        public Transform transform => (Transform)Components[0];
        public Scene scene => new(this);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        /// <summary>Runs Awake, OnEnable or OnDisable on this object and every child that follows it.</summary>
        internal void Propagate(bool active)
        {
            foreach (var c in Components.ToList())
                if (c is Behaviour b) b.Activate(active);
            foreach (var child in transform.Children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.Propagate(active);
        }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        private Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate(true);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Il2CppObjectBase => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } found)
                    return found;
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.Components.OfType<T>());
                foreach (var child in go.transform.Children) Walk(child.gameObject);
            }
            Walk(this);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool Awoken;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!gameObject.activeInHierarchy) return;
                if (value) OnEnable(); else OnDisable();
            }
        }

        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;

        /// <summary>Its object became active or inactive: Awake on the first activation, then OnEnable or OnDisable.</summary>
        internal void Activate(bool active)
        {
            if (active && !Awoken) { Awoken = true; Awake(); }
            if (isEnabled) { if (active) OnEnable(); else OnDisable(); }
        }

        internal virtual void Awake() { }
        internal virtual void OnEnable() { }
        internal virtual void OnDisable() { }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Run once a host frame while the behaviour is active and enabled.</summary>
        internal virtual void Update() { }
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new();

        public Transform parent => Parent;
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => Parent ? Parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = Parent ? Parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => Parent ? Parent.rotation * localRotation : localRotation;
            set => localRotation = Parent ? Quaternion.Inverse(Parent.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return Parent ? Parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Parent ? Parent.InverseTransformPoint(point) : point;
            var unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>A slash-separated path of child names below this transform.</summary>
        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
                if ((node = node.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return node;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t; t = t.Parent)
                if (t == ancestor) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays) => Attach(parent, worldPositionStays);

        internal void Attach(Transform parent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            bool was = gameObject.activeInHierarchy;
            Detach();
            Parent = parent;
            parent?.Children.Add(this);
            // Only position and rotation are kept here; Unity also adjusts localScale so the world
            // scale stays the same.
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
            if (was != gameObject.activeInHierarchy) gameObject.Propagate(!was);
        }

        internal void Detach()
        {
            Parent?.Children.Remove(this);
            Parent = null;
        }
    }

    public sealed class RectTransform : Transform
    {
        private float z;

        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        /// <summary>In local units around the pivot; the anchors stretch it with the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(Parent is RectTransform p ? p.rect.size : Vector2.zero, anchorMax - anchorMin) + sizeDelta;
                return new(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot sits anchoredPosition away from the anchors' point in the parent's rect.</summary>
        public override Vector3 localPosition
        {
            get { var at = AnchorPoint() + anchoredPosition; return new(at.x, at.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint(); z = value.z; }
        }

        private Vector2 AnchorPoint()
        {
            if (Parent is not RectTransform p) return Vector2.zero;
            var area = p.rect;
            return area.min + Vector2.Scale(area.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new(r.xMin, r.yMin));
            corners[1] = TransformPoint(new(r.xMin, r.yMax));
            corners[2] = TransformPoint(new(r.xMax, r.yMax));
            corners[3] = TransformPoint(new(r.xMax, r.yMin));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly GameObject owner;
        internal Scene(GameObject owner) => this.owner = owner;
        /// <summary>There are no prefab assets here: every live object is in the loaded scene.</summary>
        public bool IsValid() => owner;
    }
}
