using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using xde_types.core;

namespace RalmeTor.Core
{
    /// <summary>
    /// The engine scene of a Unity scene (one per scene): the solver settings, the simulation
    /// state and its change event. Starting and stopping the physics runs the scene manager's
    /// cycle; while the simulation is active, every frame is one step.
    /// </summary>
    public partial class XdeScene : MonoBehaviour
    {
        private static XdeScene s_instance;

        [Inject] private XsmSceneManager m_manager = null;
        [Inject] private DiContainer m_container = null;

        private SIMULATION_STATE m_state = SIMULATION_STATE.UNINITIALIZED;
        private readonly SemaphoreSlim m_lock = new SemaphoreSlim(1, 1);

        public collision_solver engine;
        public contact_restitution_mode contactMode;
        public double timeStep = 0.01;
        public double LMDmax = 0.01;
        public double angleTolerance = 0.05;
        public double voxelSize = 0.01;
        public double contactPenaltyStiffness = 50000;
        public int gaussSeidelMinIter = 3;
        public int gaussSeidelMaxIter = 10000;
        public double gaussSeidelLinearPositionTolerance = 1e-4;
        public double gaussSeidelAngularPositionTolerance = 1e-4;
        public double gaussSeidelLinearVelocityTolerance = 1e-4;
        public double gaussSeidelAngularVelocityTolerance = 1e-4;
        public bool enableAutoSleep = false;
        public double autoSleepThreshold = 0.01;
        /// <summary>Persistence folder of this scene, under the server's persistence root; empty for the scene's name.</summary>
        public string persistenceSceneCustomSubFolder = "";

        public event Action<SIMULATION_STATE> SimulationStateChangedEvent;

        /// <summary>The scene of the loaded Unity scene.</summary>
        public static XdeScene Instance => s_instance != null ? s_instance : (s_instance = FindObjectOfType<XdeScene>());

        public XsmSceneManager Manager
        {
            get
            {
                if (m_manager == null)
                    m_manager = new XsmSceneManager();
                m_manager.Scene = this;
                return m_manager;
            }
        }

        public SIMULATION_STATE SimulationState => m_state;

        public string PersistenceSceneSubFolder => string.IsNullOrEmpty(persistenceSceneCustomSubFolder) ? gameObject.scene.name : persistenceSceneCustomSubFolder;

        [Inject]
        private void Construct()
        {
            Manager.Scene = this;
        }

        private void Awake()
        {
            s_instance = this;
            Manager.Scene = this;
            SetSimulationState(SIMULATION_STATE.INACTIVE);
        }

        private void OnDestroy()
        {
            if (s_instance == this)
                s_instance = null;
        }

        private void Update()
        {
            if (m_state == SIMULATION_STATE.ACTIVE && m_lock.CurrentCount > 0)
                Manager.Step();
        }

        internal void SetSimulationState(SIMULATION_STATE state)
        {
            m_state = state;
            SimulationStateChangedEvent?.Invoke(state);
        }

        public void SetDefaultParameters()
        {
            timeStep = 0.01;
            LMDmax = 0.01;
            angleTolerance = 0.05;
            voxelSize = 0.01;
            contactPenaltyStiffness = 50000;
            gaussSeidelMinIter = 3;
            gaussSeidelMaxIter = 10000;
            gaussSeidelLinearPositionTolerance = gaussSeidelAngularPositionTolerance = 1e-4;
            gaussSeidelLinearVelocityTolerance = gaussSeidelAngularVelocityTolerance = 1e-4;
            enableAutoSleep = false;
            autoSleepThreshold = 0.01;
        }

        public Task StartPhysicAsync() => Manager.StartAsync();

        public Task StopPhysicAsync() => Manager.StopAsync();

        /// <summary>
        /// Brings a GameObject's behaviours into the simulation. Those added after the scene
        /// context injected the scene (physicalised parts, robots, loaded scenes and libraries)
        /// have no unity component yet: they are injected here, once, which registers them.
        /// </summary>
        public void ActivateGameObject(GameObject go)
        {
            if (go == null)
                return;
            foreach (var behaviour in go.GetComponentsInChildren<XdeBehaviour>(true))
                if (behaviour.UnityComponent == null)
                    m_container?.Inject(behaviour);
            Manager.CreateComponents(go);
        }

        /// <summary>Takes a GameObject's behaviours out of the simulation, and deactivates it when asked.</summary>
        public void DeactivateGameObject(GameObject go, bool setInactive = false)
        {
            if (go == null)
                return;
            Manager.DestroyComponents(go);
            if (setInactive)
                go.SetActive(false);
        }

        public Task DeactivateGameObjectAsync(GameObject go, bool setInactive = false)
        {
            DeactivateGameObject(go, setInactive);
            return Task.CompletedTask;
        }

        public Task DestroyGameObjectAsync(GameObject go)
        {
            DeactivateGameObject(go);
            if (go != null)
                Destroy(go);
            return Task.CompletedTask;
        }

        /// <summary>Holds the steps while the caller moves things in the scene.</summary>
        public Task AcquireLock() => m_lock.WaitAsync();

        public Task ReleaseLock()
        {
            m_lock.Release();
            return Task.CompletedTask;
        }
    }
}
