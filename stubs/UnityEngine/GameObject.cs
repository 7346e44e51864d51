// Stand-in for Unity's GameObject: not Unity's code. A named object in a hierarchy with its components; scripts
// wake (Awake, OnEnable) only while the object is active in its hierarchy, so prefabs under an inactive parent
// never wake.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform), false);
            Live.Add(this);
        }

        public Transform transform { get; }

        /// <summary>
        /// Any int is kept here, unlike Unity, which accepts layers 0 to 31 only.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf { get; internal set; } = true;

        internal bool activeInHierarchy
        {
            get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) { return; }
            bool parentActive = !transform.parent || transform.parent.gameObject.activeInHierarchy;
            activeSelf = value;
            if (parentActive) { Propagate(value); }
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match && component) { return match; }
            }
            return default(T);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T), true);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        internal Component AddComponent(Type type, bool wake)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (wake && component is MonoBehaviour behaviour && activeInHierarchy) { behaviour.SetLive(true); }
            return component;
        }

        /// <summary>Called where the object's activity in its hierarchy has just changed to live.</summary>
        internal void Propagate(bool live)
        {
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour) { behaviour.SetLive(live); }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) { child.gameObject.Propagate(live); }
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component component in components.ToArray())
            {
                component.DestroyComponent();
            }
            transform.SetParent(null, false);
            destroyed = true;
            Live.Remove(this);
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) { return; }
            foreach (Component component in components)
            {
                if (component is T match && component) { found.Add(match); }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }
    }
}
