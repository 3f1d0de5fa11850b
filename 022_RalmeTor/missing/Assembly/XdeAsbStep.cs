using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using XdeNetwork;
using RalmeTor.Core;

namespace RalmeTor.Assembly
{
    /// <summary>
    /// One step of an assembly scenario. The scenario activates it once every step of
    /// dependencies is completed (or disabled); the step then watches the scene and calls Solve
    /// when done. A disabled step (enabled false) is skipped. updateEvent is raised each time the
    /// step is activated, solved or reinitialised.
    /// </summary>
    public class XdeAsbStep : MonoBehaviour
    {
        [System.Serializable]
        public class StepEvent : UnityEvent<XdeAsbStep> { }

        public List<XdeAsbStep> dependencies = new List<XdeAsbStep>();
        public StepEvent updateEvent = new StepEvent();

        protected bool isActive;
        protected bool isCompleted;
        protected SIMULATION_STATE simulationState = SIMULATION_STATE.INACTIVE;
        /// <summary>This client's description: only the primary client drives shared players.</summary>
        protected ClientDescription clientConfig;
        private XdeScene m_scene;

        public bool IsActive => isActive;
        public bool IsCompleted => isCompleted;

        /// <summary>True when the GameObject's permission filter refuses this client the right to act.</summary>
        protected bool UpdateForbidden
        {
            get
            {
                var filter = GetComponent<IXdePermissionFilter>();
                return filter != null && !filter.HasPermission();
            }
        }

        /// <summary>True when every dependency is completed, disabled or missing.</summary>
        public bool DependenciesCompleted => dependencies.TrueForAll(d => d == null || !d.enabled || d.isCompleted);

        protected virtual void Awake()
        {
            clientConfig = ClientSettings.getClientSettings().desc;
        }

        protected virtual void OnEnable()
        {
            m_scene = XdeScene.Instance;
            if (m_scene == null)
                return;
            simulationState = m_scene.SimulationState;
            m_scene.SimulationStateChangedEvent += OnSimulationStateChanged;
        }

        protected virtual void OnDisable()
        {
            if (m_scene != null)
                m_scene.SimulationStateChangedEvent -= OnSimulationStateChanged;
        }

        protected virtual void OnSimulationStateChanged(SIMULATION_STATE state)
        {
            simulationState = state;
        }

        protected virtual void FixedUpdate()
        {
        }

        /// <summary>Starts the step; delayed is for the subclasses that start their work one update later.</summary>
        public virtual void Activate(bool delayed = false)
        {
            isActive = true;
            updateEvent?.Invoke(this);
        }

        public virtual void Deactivate()
        {
            isActive = false;
        }

        /// <summary>Marks the step done; it stays active until the scenario deactivates it.</summary>
        public virtual void Solve()
        {
            isCompleted = true;
            updateEvent?.Invoke(this);
        }

        public virtual void Uncomplete()
        {
            isCompleted = false;
        }

        /// <summary>Puts the step back as before its activation.</summary>
        public virtual void Reinitialise()
        {
            Uncomplete();
            Deactivate();
            updateEvent?.Invoke(this);
        }

        public virtual Task ReinitialiseAsync()
        {
            Reinitialise();
            return Task.CompletedTask;
        }
    }
}
