using UnityEngine;
using Zenject;

namespace RalmeTor.Core.Component
{
    /// <summary>
    /// The engine side of one XdeBehaviour. XsmSceneManager runs it through the simulation cycle:
    /// its client component is created, Configure is called, then Write and Read every step, and
    /// Destroy when the simulation stops.
    /// </summary>
    public interface IUnityComponent
    {
        MonoBehaviour Behaviour { get; }
        void Configure();
        void Read();
        void Write();
        void Destroy();
    }

    /// <summary>Creation and release of the client component, done by XsmSceneManager only.</summary>
    internal interface IClientComponentOwner
    {
        bool HasClientComponent { get; }
        void CreateClientComponent();
        void ReleaseClientComponent();
    }

    /// <summary>
    /// Base of the unity components: m_behaviour is the registered behaviour, m_icc the engine
    /// client component, which exists only while the simulation runs.
    /// </summary>
    public abstract class UnityComponent<TClient, TBehaviour> : IUnityComponent, IClientComponentOwner
        where TClient : class, new()
        where TBehaviour : MonoBehaviour
    {
        protected TClient m_icc;
        protected TBehaviour m_behaviour;

        [Inject] private XsmSceneManager m_manager = null;

        public TClient ClientComponent => m_icc;
        public MonoBehaviour Behaviour => m_behaviour;

        /// <summary>Hands the behaviour to this component and enters it in the scene manager's cycle.</summary>
        public void RegisterBehaviour(TBehaviour behaviour)
        {
            m_behaviour = behaviour;
            XsmSceneManager manager = m_manager ?? XdeScene.Instance?.Manager;
            if (manager == null)
                Debug.LogError("[" + behaviour.name + "] no scene manager to register with", behaviour);
            else
                manager.Register(this);
        }

        public virtual void Configure() { }
        public virtual void Read() { }
        public virtual void Write() { }
        public virtual void Destroy() { }

        bool IClientComponentOwner.HasClientComponent => m_icc != null;
        void IClientComponentOwner.CreateClientComponent() { m_icc = new TClient(); }
        void IClientComponentOwner.ReleaseClientComponent() { m_icc = null; }
    }
}
