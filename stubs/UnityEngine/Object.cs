// Stand-in for the Unity engine's object model (UnityEngine.Object): not Unity's code. An object reads as null
// once destroyed, Destroy waits for the end of the frame, and Instantiate copies a hierarchy with what Unity
// serializes: public and [SerializeField] fields, with references into the copied hierarchy pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private string objectName = "";
        internal bool destroyed;

        /// <summary>
        /// A destroyed object still gives and takes its name here, unlike Unity, which throws a
        /// MissingReferenceException.
        /// </summary>
        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static implicit operator bool(Object value)
        {
            return !(value is null) && !value.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) { return !b; }
            if (b is null) { return !a; }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object obj)
        {
            if (obj && !PendingDestroy.Contains(obj)) { PendingDestroy.Add(obj); }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) { return; }
            if (obj is GameObject gameObject) { gameObject.DestroyTree(); }
            else if (obj is Component component) { component.DestroyComponent(); }
            else { obj.destroyed = true; }
        }

        /// <summary>The plugin passes worldPositionStays false: the local placement is copied as it is.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            return Wake(Copy(original, parent));
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Copy(original, null);
            clone.transform.localPosition = position;
            clone.transform.localRotation = rotation;
            return Wake(clone);
        }

        internal static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                Object next = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyImmediate(next);
            }
        }

        /// <summary>The host's reset: every object of the scene goes, prefabs included.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject gameObject in GameObject.Live.ToArray())
            {
                if (gameObject && !gameObject.transform.parent) { DestroyImmediate(gameObject); }
            }
            PendingDestroy.Clear();
        }

        private static GameObject Wake(GameObject clone)
        {
            if (clone.activeInHierarchy) { clone.Propagate(true); }
            return clone;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(original, parent, copies);
            clone.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component && !(pair.Key is Transform)) { CopyFields(pair.Key, pair.Value, copies); }
            }
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.activeSelf = source.activeSelf;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component && !(component is Transform)) { copies[component] = copy.AddComponent(component.GetType(), false); }
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, copy.transform, copies);
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> copies)
        {
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || !IsSerializable(field.FieldType)) { continue; }
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) { continue; }
                    field.SetValue(target, CopyValue(field.GetValue(source), copies));
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) { return true; }
            if (type.IsArray) { return IsSerializable(type.GetElementType()); }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) { return IsSerializable(type.GetGenericArguments()[0]); }
            return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false)
                && !typeof(Delegate).IsAssignableFrom(type) && type.Assembly != typeof(object).Assembly;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> copies)
        {
            // A null array, list or serializable class field stays null in the copy, unlike Unity,
            // whose serializer gives the clone an empty array or list or a new instance.
            if (value == null || value is string || value.GetType().IsValueType) { return value; }
            if (value is Object reference) { return copies.TryGetValue(reference, out Object copy) ? copy : reference; }
            if (value is Array array)
            {
                Array copiedArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) { copiedArray.SetValue(CopyValue(array.GetValue(i), copies), i); }
                return copiedArray;
            }
            if (value is IList list)
            {
                IList copiedList = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) { copiedList.Add(CopyValue(item, copies)); }
                return copiedList;
            }
            object instance = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, instance, copies);
            return instance;
        }
    }
}
