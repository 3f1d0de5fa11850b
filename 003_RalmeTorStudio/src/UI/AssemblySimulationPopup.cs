/*
 * Drives assembly scenario playback. The user picks one of the relevant scenarios by index, resets
 * it or all scenarios, steps forward, or steps back by a count typed in a field. The user can also
 * toggle assistance and looping. The shown scenario is resolved again from ScenarioManager on each
 * enable and each scroll, and every callback passes that stored scenario on.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections.Generic;

using RalmeTor.Assembly;

#pragma warning disable IDE0090 // Demander un "new" simplifié

namespace RalmeTor.Studio.UI {
    public class AssemblySimulationPopup : Popup {
        private ScenarioManager scenarioManager;
        /// <summary>
        /// Null only when no relevant scenario exists, because scenarioId is clamped to the last
        /// one.
        /// </summary>
        private XdeAsbScenario scenario = null;

        // Panel Scenario
        private GameObject scenarioTitlePanel;
        private GameObject scenarioValidPanel;
        private Text scenarioIdTxt;
        private int scenarioId = 0;
        private Text scenarioCountTxt;

        // Panel Options
        private Toggle assistanceToggle;
        private Toggle scenarioLoopToggle;
        private InputField nbStepBack;

        //-----------------------------------------------------------
        // MonoBehaviour methods
        //-----------------------------------------------------------

        void Awake() {
            
            scenarioManager = GameObject.FindObjectOfType<ScenarioManager>();
            
            // Récup des widgets
            scenarioTitlePanel = transform.Find("ScenarioTitle").gameObject;
            scenarioValidPanel = transform.Find("ScenarioValid").gameObject;
            scenarioIdTxt = scenarioTitlePanel.transform.Find("ScenarioId").GetComponent<Text>();
            scenarioCountTxt = scenarioTitlePanel.transform.Find("ScenarioCount").GetComponent<Text>();
            assistanceToggle = scenarioValidPanel.transform.Find("AssistanceToggle").GetComponent<Toggle>();
            scenarioLoopToggle =
                scenarioValidPanel.transform.Find("ScenarioLoop").GetComponent<Toggle>();

            nbStepBack = scenarioValidPanel.transform.Find("PreviousStep")
                .Find("NbStepBack").GetComponent<InputField>();
        }

        /// <summary>
        /// Refreshes each time the popup opens, so the index and labels follow the current scenario
        /// list.
        /// </summary>
        private void OnEnable() {
            RefreshScenarioPanel();
        }


        // ----------------------------------------------------------
        // UI Functions
        // ----------------------------------------------------------

        private void RefreshScenarioPanel() {
            RefreshScenario();
        }

        private void RefreshScenario() {

            // Mise à jour des widget du scenario
            List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
            int count = relevantScenarios.Count;
            // Clamps into 0 to count-1. With 3 scenarios and scenarioId 5 it becomes 2. With none
            // it becomes 0, the scenario is null and the options panel hides while the labels read
            // 1 and 0.
            scenarioId = Mathf.Max(0, Mathf.Min(scenarioId, count-1));
            XdeAsbScenario scenario = scenarioId<count ? relevantScenarios[scenarioId] : null;
            this.scenario = scenario;
            scenarioIdTxt.text = (scenarioId + 1).ToString();
            scenarioCountTxt.text = count.ToString();
            scenarioValidPanel.SetActive(scenario != null);
            
            // Options
            assistanceToggle.isOn = ScenarioManager.GetShowScenarioAssistance(scenario);
            scenarioLoopToggle.isOn = ScenarioManager.GetAssemblyScenarioLoop(scenario);
        }

        // ----------------------------------------------------------
        // Les callbacks
        // ----------------------------------------------------------

        public async void OnAssemblyResetAllScenarios() {
            // async void lets this bind to a UI event. The panel is not refreshed after the reset.
            await scenarioManager.ResetAllAssemblyScenarios();
        }

        public void OnAssemblyResetScenario() {
            scenarioManager.ResetAssemblyScenario(scenario);
        }

        public void OnAssemblyNextStep() {
            scenarioManager.GoToNextAssemblyStep(scenario);
        }

        public void OnAssemblyPreviousStep() {
            // int.Parse throws a FormatException when the field text is not an integer, so the
            // count must be typed as digits.
            scenarioManager.GoToPreviousAssemblyStep(scenario, int.Parse(nbStepBack.text));
        }

        public void OnAssemblyShowAssistance() {
            scenarioManager.ShowScenarioAssistance(scenario, assistanceToggle.isOn);
        }

        public void OnLoopAssemblyScenarioLoop() {
            ScenarioManager.SetAssemblyScenarioLoop(scenario, scenarioLoopToggle.isOn);
        }

        // Scroll sur l'identifiant du scénario courant
        public void OnScrollScenarioIdUp() {
            List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
            // Stops at the last scenario, matching the clamp in RefreshScenario, so no empty slot
            // can be selected.
            if (scenarioId + 1 < relevantScenarios.Count) {
                scenarioId += 1;
                scenarioIdTxt.text = (scenarioId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        // Scroll sur l'identifiant du scénario courant Id-1
        public void OnScrollScenarioIdDown() {
            if (scenarioId > 0) {
                scenarioId -= 1;
                scenarioIdTxt.text = (scenarioId + 1).ToString();
                RefreshScenarioPanel();
            }
        }
    }
}
#pragma warning restore IDE0090 // Demander un "new" simplifié
