// Stands in for UnityEngine.GameObject: a named node holding a Transform and components, with
// activation (SetActive/activeInHierarchy) that drives the MonoBehaviour lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal SceneData m_Scene;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            m_Transform = new Transform();
            Attach(m_Transform);
            m_Scene = SceneData.ForNewObject;
            Engine.Register(this);
        }

        internal void Attach(Component c) { c.m_GameObject = this; m_Components.Add(c); }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public Scene scene => new Scene(m_Scene);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);
        // Whether this object takes part in the frame loop (active, and not a prefab held as an asset).
        internal bool IsRunning => !m_Destroyed && m_Scene != null && !m_Scene.IsAsset && !m_Scene.Building && activeInHierarchy;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = Engine.RunningBehaviours(this);
            m_ActiveSelf = value;
            Engine.ApplyActivation(this, before);
        }

        internal void MoveToScene(SceneData s)
        {
            m_Scene = s;
            foreach (Transform c in m_Transform.m_Children) c.gameObject.MoveToScene(s);
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.CopyTreeFrom(old);
            int i = m_Components.IndexOf(old);
            m_Components[i] = t;
            t.m_GameObject = this;
            m_Transform = t;
            old.m_Destroyed = true;
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_Transform)) return m_Transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                ReplaceTransform(t);
                return t;
            }
            // As Unity: the required components first; one that cannot be added (abstract) refuses the add.
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && GetComponent(req) == null)
                    {
                        if (req.IsAbstract) { Debug.LogError("Adding component failed: " + type.Name + " requires a " + req.Name + " on " + name); return null; }
                        AddComponent(req);
                    }
            Component c;
            c = (Component)Activator.CreateInstance(type, true);
            if (c is MonoBehaviour) ScriptableObject.EmptySerializedLists(c, typeof(MonoBehaviour));
            Attach(c);
            // As Unity's Reset: a MeshCollider takes the MeshFilter's mesh, a BoxCollider fits its bounds.
            if (c is MeshCollider mc) mc.sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
            else if (c is BoxCollider bc && GetComponent<MeshFilter>()?.sharedMesh is Mesh m) { bc.center = m.bounds.center; bc.size = m.bounds.size; }
            Engine.OnComponentAdded(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        // As Unity: the object itself is searched even when inactive; includeInactive is for the children.
        public T GetComponentInChildren<T>(bool includeInactive) => ComponentsInChildren(includeInactive, true).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(includeInactive).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => ComponentsInChildren(includeInactive).Where(type.IsInstanceOfType).ToArray();
        IEnumerable<Component> ComponentsInChildren(bool includeInactive, bool self = false)
        {
            if (!includeInactive && !activeInHierarchy && !self) yield break;
            foreach (var c in m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
            foreach (var child in m_Transform.m_Children.ToArray())
                foreach (var c in child.gameObject.ComponentsInChildren(includeInactive)) yield return c;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => ComponentsInParent(includeInactive).OfType<T>().ToArray();
        IEnumerable<Component> ComponentsInParent(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
        }


        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in Engine.Live().Where(g => g.transform.m_Parent == null && g.activeInHierarchy && g.name == parts[0]))
                {
                    Transform t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Engine.Live().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => Engine.Live().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
