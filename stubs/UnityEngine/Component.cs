// Stand-in for Unity's Component, Behaviour, MonoBehaviour and Transform: not Unity's code. Script messages
// (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) are found by name and called as Unity calls them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner.transform; } }

        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        internal void DestroyComponent()
        {
            if (destroyed) { return; }
            if (this is MonoBehaviour behaviour) { behaviour.Retire(); }
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag and calls neither OnEnable nor OnDisable, unlike
        /// Unity, which calls them when a live script is switched on or off.
        /// </summary>
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();
        internal bool awoken;
        internal bool started;

        internal void SetLive(bool live)
        {
            if (live)
            {
                if (!awoken) { awoken = true; Call("Awake"); }
                if (enabled && this) { Call("OnEnable"); }
            }
            else if (awoken && enabled)
            {
                Call("OnDisable");
            }
        }

        internal void Retire()
        {
            if (!awoken) { return; }
            if (enabled && gameObject.activeInHierarchy) { Call("OnDisable"); }
            Call("OnDestroy");
        }

        /// <summary>An exception in a script message is logged and the frame goes on, as in Unity.</summary>
        internal void Call(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) { return; }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  : Unity] " + GetType().Name + "." + message + ": " + ex.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            string key = type.FullName + "." + message;
            if (Messages.TryGetValue(key, out MethodInfo found)) { return found; }
            for (Type current = type; found == null && current != typeof(MonoBehaviour); current = current.BaseType)
            {
                found = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Messages[key] = found;
            return found;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } }

        public int childCount { get { return children.Count; } }

        public Vector3 position
        {
            get { return parent ? parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition; }
            set { localPosition = parent ? parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent ? parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return parent ? local * parent.worldToLocalMatrix : local;
            }
        }

        /// <summary>The plugin passes worldPositionStays false: the local placement is kept as it is.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // The worldPositionStays argument is ignored, so true keeps the local values as well,
            // unlike Unity, which then changes them to keep the world placement; a move under an
            // active or inactive parent also calls neither OnEnable nor OnDisable here, as Unity
            // would.
            if (!(parentTransform is null)) { parentTransform.children.Remove(this); }
            parentTransform = newParent;
            if (!(newParent is null)) { newParent.children.Add(this); }
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(child => child.name == part);
                if (current is null) { return null; }
            }
            return current;
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }
}
