// Stand-in for Unity's Object and Resources: a live-object registry per client, destroyed objects
// that compare equal to null, and Instantiate as a deep copy of a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private Client client;
        private bool destroyed;

        public Object()
        {
            client = Client.current;
            client.objects.Add(this);
        }

        public virtual string name { get; set; }

        public static implicit operator bool(Object item)
        {
            return !ReferenceEquals(item, null) && !item.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a;
            bool bLive = b;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Compares references only, so a destroyed object does not equal null here, unlike Unity's
        /// Equals.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object item)
        {
            // Destruction happens at once; Unity delays it until after the current frame's update
            // loop.
            if (item)
                item.Release();
        }

        /// <summary>
        /// Marks the object destroyed and takes it out of its client's registry.
        /// </summary>
        internal virtual void Release()
        {
            destroyed = true;
            client.objects.Remove(this);
        }

        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Copies the hierarchy. References inside the copy point at the copies, lists are copied
        /// and events start with no listeners.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            Copy(original, copies);
            foreach (Object copy in copies.Values)
            {
                copy.client = Client.current;
                copy.client.objects.Add(copy);
                for (Type type = copy.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                               BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(copy);
                        Object target;
                        if (value is Object && copies.TryGetValue((Object)value, out target))
                            field.SetValue(copy, target);
                        else if (value is UnityEventBase)
                            field.SetValue(copy, Activator.CreateInstance(value.GetType()));
                        else if (value is IList && field.FieldType.IsGenericType)
                        {
                            IList list = (IList)Activator.CreateInstance(field.FieldType);
                            foreach (object item in (IList)value)
                                list.Add(item is Object && copies.TryGetValue((Object)item, out target) ? target : item);
                            field.SetValue(copy, list);
                        }
                    }
                }
            }
            // The copies get no Awake, the root keeps the original's name without Unity's (Clone)
            // suffix, and instantiateInWorldSpace goes unused.
            GameObject root = (GameObject)copies[original];
            root.transform.parent = parent;
            return root;
        }

        private static void Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            copies[original] = (Object)original.MemberwiseClone();
            foreach (Component component in original.components)
                copies[component] = (Object)component.MemberwiseClone();
            foreach (Transform child in original.transform.children)
                Copy(child.gameObject, copies);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object item in Client.current.objects)
                if (item is T)
                    found.Add((T)item);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (Object item in Client.current.objects)
                if (type.IsInstanceOfType(item))
                    found.Add(item);
            return found.ToArray();
        }
    }
}
