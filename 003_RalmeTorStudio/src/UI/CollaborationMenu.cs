/*
 * Shows the sync button only while the simulation is stopped, and runs a client synchronization in
 * two steps. Visibility follows the scene's SimulationStateChangedEvent, and OnEnable applies the
 * current state at once. Synchronization awaits the player manager before the scene synchronizer
 * runs.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class CollaborationMenu : Menu
    {
        #region Variables
        SceneSynchronizer sceneSynchronizer;
        PlayerManager playerManager;
        XdeScene xdeScene;

        Transform syncButton;
        #endregion

        #region Unity callbacks
        void Awake()
        {
            base.Awake();
            sceneSynchronizer = FindObjectOfType<SceneSynchronizer>();
            playerManager = FindObjectOfType<PlayerManager>();
            xdeScene = FindObjectOfType<XdeScene>();
            // Returns null if there is no direct child named "SyncButton". RefreshSimulationState
            // guards against that.
            syncButton = transform.Find("SyncButton");
        }

        new void OnEnable()
        {
            base.OnEnable();
            xdeScene.SimulationStateChangedEvent += RefreshSimulationState;
            // The event only reports changes, so the current state is applied by hand when the
            // menu is enabled.
            RefreshSimulationState(xdeScene.SimulationState);
        }

        new void OnDisable()
        {
            base.OnDisable();
            xdeScene.SimulationStateChangedEvent -= RefreshSimulationState;
        }
        #endregion

        #region Callbacks
        void RefreshSimulationState(SIMULATION_STATE state)
        {
            if (syncButton != null)
            {
                // Every state other than STATE_STOP hides the button, so no one can sync during a
                // running simulation.
                syncButton.gameObject.SetActive(state == SIMULATION_STATE.STATE_STOP);
            }
        }
        #endregion

        #region Callbacks
        public async void OnSynchronizeClient()
        {
            // The scene synchronization starts only after the player synchronization task has
            // finished.
            await playerManager.SynchronizeClient();
            sceneSynchronizer.SynchronizeClient();
        }
        #endregion
    }
}
