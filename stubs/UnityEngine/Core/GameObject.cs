// Stand-in for UnityEngine (Unity engine): GameObject, a named, tagged, activatable holder of components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal bool prefab; // made by the start as a template: no messages until instantiated
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Register(this);
            Engine.AttachComponent(this, new Transform());
            if (components != null) foreach (Type t in components) AddComponent(t);
        }

        public bool activeSelf { get { return selfActive; } }
        public bool activeInHierarchy { get { Transform p = transform.parent; return selfActive && (p == null || p.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { Engine.SetActive(this, value); }
        /// <summary>
        /// Any string is compared as it stands in this stub, while Unity reports an error when the
        /// tag is not defined in the project.
        /// </summary>
        public bool CompareTag(string t) { return tag == t; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t) && components.Count > 0 && t.IsInstanceOfType(components[0])) return components[0];
            return Engine.AttachComponent(this, (Component)Activator.CreateInstance(t, true));
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type t) { foreach (Component c in components) if (t.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() { return Engine.Cast<T>(GetComponents(typeof(T))); }
        public Component[] GetComponents(Type t) { return components.FindAll(c => t.IsInstanceOfType(c) && !c.destroyed).ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type t) { return GetComponentInChildren(t, false); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { Component[] all = GetComponentsInChildren(t, includeInactive); return all.Length > 0 ? all[0] : null; }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Engine.Cast<T>(GetComponentsInChildren(typeof(T), includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public Component[] GetComponentsInChildren(Type t) { return GetComponentsInChildren(t, false); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive)
        {
            List<Component> res = new List<Component>();
            Engine.Walk(transform, includeInactive, go => res.AddRange(go.GetComponents(t)));
            return res.ToArray();
        }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
        public Component GetComponentInParent(Type t)
        {
            for (Transform p = transform; p != null; p = p.parent) if (p.gameObject.activeInHierarchy) { Component c = p.gameObject.GetComponent(t); if (c != null) return c; }
            return null;
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { Engine.Send(this, methodName, value, options); }
        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            // The options argument is ignored here, so every object in the walk is sent the
            // message as if DontRequireReceiver were given; Unity reports an error under
            // RequireReceiver when no receiver is found.
            Engine.Walk(transform, false, go => Engine.Send(go, methodName, parameter, SendMessageOptions.DontRequireReceiver));
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.Objects())
                if (go.activeInHierarchy && (name.Contains("/") ? ("/" + Engine.Path(go.transform)).EndsWith(name.StartsWith("/") ? name : "/" + name) && (!name.StartsWith("/") || "/" + Engine.Path(go.transform) == name) : go.name == name)) return go;
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            Type collider = type == PrimitiveType.Cube ? typeof(BoxCollider) : type == PrimitiveType.Sphere ? typeof(SphereCollider)
                : type == PrimitiveType.Plane || type == PrimitiveType.Quad ? typeof(MeshCollider) : typeof(CapsuleCollider);
            return new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), collider); // blank mesh: nothing is drawn
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
