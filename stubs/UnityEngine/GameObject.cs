// Part of the stand-in for the Unity engine: GameObject, Component, Behaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Host.objects.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Shows or hides the object; behaviours get OnEnable/OnDisable as their active state changes.</summary>
        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            var before = Behaviours(this);
            activeSelfValue = value;
            foreach (var (b, was) in before) b.ActiveChanged(was);
        }

        static List<(Behaviour, bool)> Behaviours(GameObject go)
        {
            var list = new List<(Behaviour, bool)>();
            void Walk(GameObject g)
            {
                foreach (var c in g.components) if (c is Behaviour b) list.Add((b, b.isActiveAndEnabled));
                foreach (Transform t in g.transform) Walk(t.gameObject);
            }
            Walk(go);
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; a behaviour gets Awake and then OnEnable at once, as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            c.Attached();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t && c) return t;
            return null;
        }

        public static GameObject Find(string name) =>
            Host.objects.Find(g => g && g.name == name && g.activeInHierarchy);

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            destroyed = true;
            Host.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual void Attached() { }

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;

        /// <summary>Turns the behaviour on or off, with OnEnable/OnDisable as in Unity.</summary>
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                bool was = isActiveAndEnabled;
                enabledValue = value;
                ActiveChanged(was);
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject.activeInHierarchy;
        internal virtual void ActiveChanged(bool was) { }
    }

    /// <summary>Position, rotation and scale, with a parent and children. Positions are kept as world values
    /// plus the parent's offset (no rotation or scale is applied to children).</summary>
    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.position + localPosition;
            set => localPosition = parentValue == null ? value : value - parentValue.position;
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            // Setting rotation under a parent stores the value as is, so reading it back gives the
            // parent's rotation times it; Unity converts the value to local space, so the world
            // rotation it reads back is the one that was set.
            set => localRotation = value;
        }

        public Transform parent { get => parentValue; set => SetParent(value); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        /// <summary>
        /// Adds the angles to the current Euler angles; Unity's Rotate multiplies by a rotation in
        /// local space, which can give a different result once more than one axis is involved.
        /// </summary>
        public void Rotate(float x, float y, float z) =>
            localRotation = Quaternion.Euler(localRotation.eulerAngles + new Vector3(x, y, z));

        internal List<Transform> Children() => new List<Transform>(children);
        public IEnumerator GetEnumerator() => Children().GetEnumerator();

        internal override void DestroyNow() { }
    }
}
