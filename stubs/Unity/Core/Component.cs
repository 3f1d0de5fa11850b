// Stands in for UnityEngine.Component, Behaviour and MonoBehaviour: parts attached to a GameObject.
using System;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
    }
}
