using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// Runs the registered unity components through the simulation cycle: on start every client
    /// component is created, then every component configured; each step every component writes its
    /// commands and reads its state; on stop every component is destroyed. Bound once in the
    /// container (XdeCoreInstaller) and reached through XdeScene.Manager.
    /// </summary>
    public class XsmSceneManager
    {
        private readonly List<IUnityComponent> m_components = new List<IUnityComponent>();
        private XdeScene m_scene;

        /// <summary>Raised after every component is configured, before physics starts.</summary>
        public event Func<Task> OnPostConfiguration;
        public event Func<Task> SimulationStarted;
        public event Func<Task> SimulationEnded;
        public event Action SimulationLoadingStart;
        public event Action SimulationLoadingEnd;
        /// <summary>Messages of the engine (configuration errors).</summary>
        public event Action<string> LogReport;

        public IReadOnlyList<IUnityComponent> Components => m_components;

        /// <summary>This client's connection to the engine server.</summary>
        public XdeNetwork.XsmClient Client { get; } = new XdeNetwork.XsmClient();

        internal XdeScene Scene { get => m_scene; set => m_scene = value; }

        private bool Running => m_scene != null && (m_scene.SimulationState == SIMULATION_STATE.INITIALIZED || m_scene.SimulationState == SIMULATION_STATE.ACTIVE);

        /// <summary>
        /// Enters a component in the cycle. A later registration of the same behaviour (the
        /// GameObject injected again) replaces the earlier one. While the simulation runs, the
        /// component joins it at once.
        /// </summary>
        public void Register(IUnityComponent component)
        {
            for (int i = m_components.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(m_components[i].Behaviour, component.Behaviour))
                {
                    DestroyComponent(m_components[i]);
                    m_components.RemoveAt(i);
                }
            }
            m_components.Add(component);
            if (Running)
            {
                ((IClientComponentOwner)component).CreateClientComponent();
                component.Configure();
            }
        }

        internal async Task StartAsync()
        {
            if (m_scene.SimulationState != SIMULATION_STATE.INACTIVE)
                return;
            SimulationLoadingStart?.Invoke();
            try
            {
                RemoveDestroyed();
                // Every client component exists before any Configure, so a joint can refer to its bodies'.
                foreach (var c in m_components)
                    ((IClientComponentOwner)c).CreateClientComponent();
                foreach (var c in m_components)
                    c.Configure();
                await Raise(OnPostConfiguration);
                m_scene.SetSimulationState(SIMULATION_STATE.INITIALIZED);
                m_scene.SetSimulationState(SIMULATION_STATE.ACTIVE);
                await Raise(SimulationStarted);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                LogReport?.Invoke(e.Message);
                m_scene.SetSimulationState(SIMULATION_STATE.UNINITIALIZED);
            }
            SimulationLoadingEnd?.Invoke();
        }

        /// <summary>One simulation step: components allowed to drive write, then all read.</summary>
        internal void Step()
        {
            RemoveDestroyed();
            var components = m_components.ToArray();
            foreach (var c in components)
                if (HasPermission(c))
                    c.Write();
            foreach (var c in components)
                c.Read();
        }

        internal async Task StopAsync()
        {
            if (m_scene.SimulationState == SIMULATION_STATE.INACTIVE)
                return;
            foreach (var c in m_components)
                DestroyComponent(c);
            RemoveDestroyed();
            await Raise(SimulationEnded);
            m_scene.SetSimulationState(SIMULATION_STATE.INACTIVE);
        }

        /// <summary>Brings the registered components under the GameObject into the running simulation.</summary>
        internal void CreateComponents(GameObject go)
        {
            if (!Running)
                return;
            var created = new List<IUnityComponent>();
            foreach (var c in m_components)
            {
                if (c.Behaviour != null && c.Behaviour.transform.IsChildOf(go.transform) && !((IClientComponentOwner)c).HasClientComponent)
                {
                    ((IClientComponentOwner)c).CreateClientComponent();
                    created.Add(c);
                }
            }
            foreach (var c in created)
                c.Configure();
        }

        /// <summary>Takes the components under the GameObject out of the simulation.</summary>
        internal void DestroyComponents(GameObject go)
        {
            foreach (var c in m_components)
                if (c.Behaviour != null && c.Behaviour.transform.IsChildOf(go.transform))
                    DestroyComponent(c);
        }

        private static bool HasPermission(IUnityComponent c)
        {
            var filter = c.Behaviour.GetComponent<IXdePermissionFilter>();
            return filter == null || filter.HasPermission();
        }

        private static void DestroyComponent(IUnityComponent c)
        {
            var owner = (IClientComponentOwner)c;
            if (!owner.HasClientComponent)
                return;
            c.Destroy();
            owner.ReleaseClientComponent();
        }

        /// <summary>Components whose behaviour was destroyed leave the cycle.</summary>
        private void RemoveDestroyed()
        {
            for (int i = m_components.Count - 1; i >= 0; i--)
            {
                if (m_components[i].Behaviour == null)
                {
                    DestroyComponent(m_components[i]);
                    m_components.RemoveAt(i);
                }
            }
        }

        private static async Task Raise(Func<Task> handlers)
        {
            if (handlers == null)
                return;
            foreach (Func<Task> h in handlers.GetInvocationList())
                await h();
        }
    }
}
