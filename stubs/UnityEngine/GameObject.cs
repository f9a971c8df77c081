// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour: components, activity,
// layers, Unity's messages sent by name, and Destroy reaching components and children.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        /// <summary>
        /// The first component is always the Transform; adding a RectTransform replaces it.
        /// </summary>
        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only sets the flag; Unity also calls OnEnable or OnDisable on the object's
            // behaviours.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            if (component is Transform && components.Count > 0)
            {
                Component replaced = components[0];
                components[0] = component;
                replaced.Release();
            }
            else
                components.Add(component);
            // Awake runs at once, even on an inactive object; Unity waits until the object first
            // becomes active.
            SendMessage(component, "Awake");
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component))
                    return component;
            return null;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            foreach (Component component in components)
                if (component is T)
                    found.Add((T)(object)component);
            foreach (Transform child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Calls the named message, private ones included, on each MonoBehaviour of this object.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A missing method is skipped silently, while Unity's SendMessage by default logs an
            // error when nothing receives it.
            foreach (Component component in components.ToArray())
                SendMessage(component, methodName);
        }

        internal static void SendMessage(Component component, string methodName)
        {
            if (!(component is MonoBehaviour))
                return;
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }

        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Release();
            transform.parent = null;
            foreach (Component component in components.ToArray())
                component.Release();
            base.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            // Walks the parents whether they are active or not; Unity's GetComponentInParent
            // without includeInactive returns components on active objects only.
            for (Transform item = transform; item != null; item = item.parent)
            {
                T found = item.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }

        internal override void Release()
        {
            GameObject.SendMessage(this, "OnDestroy");
            base.Release();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
