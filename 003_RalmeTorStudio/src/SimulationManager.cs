using UnityEngine;

using System.Threading.Tasks;
using XdeNetwork;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Manages the start and the stop of the XDE simulation. 
    /// </summary>
    [RequireComponent(typeof(XdeIdentity))]
    public class SimulationManager : MonoBehaviour
    {
        /// <summary>
        /// The scene objects is used to destroy the scene objects if the simulation is not started
        /// </summary>
        public GameObject sceneObjects;
        /// <summary>
        /// The object manager of the XDE Studio
        /// </summary>
        private ObjectManager objectManager;
        private PlayerManager playerManager;
        /// <summary>
        /// The current scene of the simulation
        /// </summary>
        private XdeScene xdeScene;

        /// <summary>
        /// The Studio component is used through a RPC
        /// </summary>
        private XdeIdentity xdeIdentity;

        /// <summary>
        /// Used to check if all assets are synchronized before starting the simulation
        /// </summary>
        private SceneSynchronizer sceneSynchronizer;

        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            playerManager = FindObjectOfType<PlayerManager>();
            xdeScene = FindObjectOfType<XdeScene>();
            xdeIdentity = GetComponent<XdeIdentity>();
            sceneSynchronizer = FindObjectOfType<SceneSynchronizer>();
        }


        /// <summary>
        /// Starts the simulation  
        /// </summary>
        public void StartSimulation()
        {
            // Subscribes just before the check; the handler unsubscribes itself so repeated starts
            // do not stack handlers.
            sceneSynchronizer.CheckSceneSynchronizationEnded += CheckSceneSynchronizationEnded;
            sceneSynchronizer.CheckSceneSynchronizationWithClients();
        }

        private void CheckSceneSynchronizationEnded(bool isSceneSynchronized)
        {
            sceneSynchronizer.CheckSceneSynchronizationEnded -= CheckSceneSynchronizationEnded;
            if (isSceneSynchronized)
            {
                // Runs StartSimulationLocally only where the RPC authority mode targets.
                xdeIdentity.CallRPC("StartSimulationLocally", XdeRPCMode.AUTHORITY);
            }
            else
            {
                // Scene differs on some client: synchronise everyone first, then start once that
                // finishes.
                sceneSynchronizer.SynchronizationEnded += SynchronizationEnded;
                sceneSynchronizer.SynchronizeAllClients();
            }
        }

        private void SynchronizationEnded()
        {
            sceneSynchronizer.SynchronizationEnded -= SynchronizationEnded;
            xdeIdentity.CallRPC("StartSimulationLocally", XdeRPCMode.AUTHORITY);
        }



        /// <summary>
        /// Starting is ignored unless the scene is stopped, so duplicate RPCs do nothing.
        /// </summary>
        [XdeRPC]
        public async void StartSimulationLocally()
        {
            // If the scene is not in stop mode, then return
            if (xdeScene.SimulationState != SIMULATION_STATE.STOP)
                return;

            // Start the physic
            if (playerManager != null)
            {
                playerManager.StartSimulation();
            }

            if (objectManager != null)
            {
                objectManager.StartSimulation();
            }

            // Players and objects are prepared before physics starts.
            await xdeScene.StartPhysicAsync();
        }


        /// <summary>
        /// Stops the simulation
        /// </summary>
        public async Task StopSimulationAsync()
        {
            // Notify clients that the stop operation was requested,
            // and wait for the signal to continue.
            xdeIdentity.CallRPC(nameof(StopSimulationLocally), XdeRPCMode.AUTHORITY);

            // Polls the state roughly every 0.1 s, yielding frames in between, until the stop RPC
            // has run; never returns if the state never reaches STOP.
            while (xdeScene.SimulationState != SIMULATION_STATE.STOP)
            {
                var start = System.DateTime.Now;
                while((System.DateTime.Now - start).TotalSeconds < 0.1)
                  await Task.Yield();
            }
        }

        [XdeRPC]
        public async void StopSimulationLocally()
        {
            // Physics is stopped before objects and players, the reverse of the start order.
            await xdeScene.StopPhysicAsync();

            if (objectManager != null)
            {
                objectManager.StopSimulation();
            }
            if (playerManager != null)
            {
                playerManager.StopSimulation();
            }
        }
    }
}
