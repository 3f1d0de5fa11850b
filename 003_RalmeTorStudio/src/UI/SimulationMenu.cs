/*
 * Shows the Start button only while the simulation is stopped and the Stop button only while it is
 * started. Any other state hides both buttons. Visibility follows the scene's state event and is
 * applied once in OnEnable. Starting runs synchronously, while stopping awaits an asynchronous
 * stop.
 */
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class SimulationMenu : Menu
    {
        #region Variables
        SimulationManager simulationManager;
        XdeScene xdeScene;

        Transform playButton;
        Transform stopButton;
        #endregion

        #region Unity callbacks
        void Awake()
        {
            base.Awake();
            simulationManager = FindObjectOfType<SimulationManager>();
            xdeScene = FindObjectOfType<XdeScene>();
            // Note the child is named "StartButton", not "PlayButton". A missing child leaves the
            // field null, which the refresh skips.
            playButton = transform.Find("StartButton");
            stopButton = transform.Find("StopButton");
        }

        new void OnEnable()
        {
            base.OnEnable();
            xdeScene.SimulationStateChangedEvent += RefreshSimulationState;
            // The event only reports changes, so the current state is applied when the menu is
            // enabled.
            RefreshSimulationState(xdeScene.SimulationState);
        }

        new void OnDisable()
        {
            base.OnDisable();
            xdeScene.SimulationStateChangedEvent -= RefreshSimulationState;
        }

        void RefreshSimulationState(SIMULATION_STATE state)
        {
            if (playButton)
            {
                playButton.gameObject.SetActive(state == SIMULATION_STATE.STATE_STOP);
            }
            if (stopButton)
            {
                // The two checks test different states, so during a state that is neither, both
                // buttons are hidden.
                stopButton.gameObject.SetActive(state == SIMULATION_STATE.STATE_START);
            }
        }
        #endregion

        #region Buttons callbacks
        public void OnStartSimulation()
        {
            simulationManager.StartSimulation();
        }

        public async void OnStopSimulation()
        {
            // The await keeps the asynchronous stop from blocking the UI.
            await simulationManager.StopSimulationAsync();
        }
        #endregion
    }
}
