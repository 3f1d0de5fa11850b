// Stands in for UnityEngine.GameObject: a named node holding a Transform and components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; m_Transform = new Transform(); Attach(m_Transform); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        internal void Attach(Component c) { c.m_GameObject = this; m_Components.Add(c); }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    }
}
