/*
 * Edits fail-and-retry entries for one chosen assembly scenario. The user pages through the
 * relevant scenarios and through FailAndRetryManager.failAndRetries, and for the selected entry
 * picks a retry step, a success step, a manipulated part, a do-not-touch body and a maximum retry
 * count. Two indices drive the display, scenarioId and failAndRetryId, and either may equal its
 * list's count, which selects a placeholder position that shows the None panel instead of details.
 * Step picking uses a five-row window over scenario.steps, offset by assemblyInitStep. Part
 * picking puts ObjectManager into secondary selection and stores the secondary target when the
 * user returns to main mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Assembly;

namespace RalmeTor.Studio.UI
{
    public class AssemblyFailAndRetryPopup : Popup
    {
        private ObjectManager objectManager;
        private ScenarioManager scenarioManager;
        private FailAndRetryManager failAndRetryManager;

        /// <summary>
        /// Scenario selected by scenarioId, or null when scenarioId sits at the placeholder
        /// position past the last relevant scenario. The step-picking handlers read its steps.
        /// </summary>
        XdeAsbScenario scenario;

        /// <summary>
        /// Number of visible step rows; Awake builds exactly this many rows, and assemblyInitStep
        /// is the index in scenario.steps shown by the first row.
        /// </summary>
        int numSteps = 5;
        int assemblyInitStep;

        /// <summary>
        /// Parallel lists filled in Awake: index i of each list refers to the same row, giving its
        /// root object, its number label and its name label.
        /// </summary>
        List<GameObject> assemblySteps = new List<GameObject>();
        List<Text> assemblyStepsIds = new List<Text>();
        List<Text> assemblyStepsNames = new List<Text>();

        private GameObject scenarioPanel;
        private GameObject scenarioNonePanel;
        private GameObject scenarioValidPanel;
        private GameObject availableStepsPanel;
        private GameObject failAndRetryValidPanel;
        private GameObject failAndRetryNonePanel;
        private GameObject retryStepPanel;
        private GameObject successStepPanel;
        private GameObject manipulatedPartChoosePanel;
        private GameObject doNotTouchBodyChoosePanel;

        private Text scenarioIdTxt;
        private int scenarioId = 0;
        private Text scenarioCountTxt;
        private Text scenarioName;
        private Text failAndRetryIdTxt;
        private int failAndRetryId = 0;
        private Text failAndRetryCountTxt;
        private InputField failAndRetryName;

        /// <summary>
        /// Set by ShowAvailableAssemblyStep so that a later click in the shared step list goes to
        /// the retry slot or the success slot.
        /// </summary>
        public enum ChooseStepMode
        {
            RETRY_STEP = 0,
            SUCCESS_STEP = 1
        };
        private ChooseStepMode chooseStepMode = ChooseStepMode.RETRY_STEP;
        private Text retryStepName;
        private Text successStepName;
        private Text manipulatedPartName;
        private Text doNotTouchBodyName;
        private InputField nbMaxRetryValue;

        /// <summary>
        /// The values match the int that the UI passes to OnSwitchSelectionModeAndConfirm. The
        /// stored value is the mode the popup is currently in, so leaving a secondary mode knows
        /// which slot to fill.
        /// </summary>
        public enum FailAndRetrySelectionMode
        {
            MAIN = 0,
            MANIPULATED_PART = 1,
            DO_NOT_TOUCH_PART = 2
        };
        private FailAndRetrySelectionMode failAndRetrySelectionMode = FailAndRetrySelectionMode.MAIN;

        /// <summary>
        /// Retrieves components of the pop-up.
        /// </summary>
        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();
            failAndRetryManager = FindObjectOfType<FailAndRetryManager>();
            // Resolves the popup's fixed child hierarchy by name; if a child is renamed or
            // missing, Find returns null and the access chained on it throws.
            scenarioPanel = transform.Find("Scenario").gameObject;
            scenarioValidPanel = scenarioPanel.transform.Find("ScenarioValid").gameObject;
            scenarioNonePanel = scenarioPanel.transform.Find("ScenarioNone").gameObject;
            scenarioIdTxt = scenarioValidPanel.transform.Find("ScenarioId").GetComponent<Text>();
            scenarioCountTxt = scenarioValidPanel.transform.Find("ScenarioCount").GetComponent<Text>();
            scenarioName = scenarioValidPanel.transform.Find("ScenarioName").GetComponentInChildren<Text>();
            failAndRetryValidPanel = scenarioValidPanel.transform.Find("FailAndRetryValid").gameObject;
            failAndRetryNonePanel = scenarioValidPanel.transform.Find("FailAndRetryNone").gameObject;
            failAndRetryIdTxt = failAndRetryValidPanel.transform.Find("FailAndRetryId").GetComponent<Text>();
            failAndRetryCountTxt = failAndRetryValidPanel.transform.Find("FailAndRetryCount").GetComponent<Text>();
            failAndRetryName = failAndRetryValidPanel.transform.Find("FailAndRetryName").GetComponentInChildren<InputField>();
            retryStepPanel = failAndRetryValidPanel.transform.Find("RetryStep").gameObject;
            retryStepName = retryStepPanel.transform.Find("Name").GetComponentInChildren<Text>();
            successStepPanel = failAndRetryValidPanel.transform.Find("SuccessStep").gameObject;
            successStepName = successStepPanel.transform.Find("Name").GetComponentInChildren<Text>();


            availableStepsPanel = failAndRetryValidPanel.transform.Find("AvailableSteps").gameObject;

            var manipulatedPart = failAndRetryValidPanel.transform.Find("ManipulatedPart").gameObject;
            manipulatedPartChoosePanel = manipulatedPart.transform.Find("PartChoose").gameObject;
            manipulatedPartName = manipulatedPart.transform.Find("Name").GetComponentInChildren<Text>();

            var doNotTouchBody = failAndRetryValidPanel.transform.Find("DoNotTouch").gameObject;
            doNotTouchBodyChoosePanel = doNotTouchBody.transform.Find("PartChoose").gameObject;
            doNotTouchBodyName = doNotTouchBody.transform.Find("Name").GetComponentInChildren<Text>();

            nbMaxRetryValue = failAndRetryValidPanel.transform.Find("NbMaxRetry").GetComponentInChildren<InputField>();

            // Rows are looked up as Step1, Step2 and so on, so list entry i matches the row named
            // Step(i+1).
            for (int i = 0; i < numSteps; i++)
            {
                assemblySteps.Add(availableStepsPanel.transform.Find("Step" + (i + 1)).gameObject);
                assemblyStepsIds.Add(assemblySteps[i].transform.Find("Id").GetComponent<Text>());
                assemblyStepsNames.Add(assemblySteps[i].transform.Find("Name").GetComponentInChildren<Text>());
            }
        }

        /// <summary>
        /// When enabling, attach the trigger and refreshes the display of the pop-up window.
        /// </summary>
        void OnEnable()
        {
            // Duplicating or deleting targets can change which scenarios are relevant, so these
            // events trigger the lighter RefreshScenarioPanel. That refresh skips
            // UpdateFailAndRetries and the detail fields; the full RefreshPanel runs only on
            // enable.
            objectManager.TargetDuplicated += RefreshScenarioPanel;
            objectManager.TargetDeleted += RefreshScenarioPanel;
            objectManager.AllTargetDeleted += RefreshScenarioPanel;
            RefreshPanel();
        }

        /// <summary>
        /// When disabling, detaches the trigger.
        /// </summary>
        void OnDisable()
        {
            // Mirrors the subscriptions in OnEnable, so a hidden popup stops redrawing and
            // repeated enables do not stack handlers.
            objectManager.TargetDuplicated -= RefreshScenarioPanel;
            objectManager.TargetDeleted -= RefreshScenarioPanel;
            objectManager.AllTargetDeleted -= RefreshScenarioPanel;
        }
       

        #region Refreshes

        /// <summary>
        /// Full redraw. The scenario is drawn first, then FailAndRetryManager updates its list
        /// before the index is clamped against that list and the selected entry's details are
        /// shown.
        /// </summary>
        private void RefreshPanel()
        {
            RefreshScenario();
            failAndRetryManager.UpdateFailAndRetries();
            RefreshFailAndRetries();
            RefreshFailAndRetry();
        }

        private void RefreshScenarioPanel()
        {
            RefreshScenario();
            RefreshFailAndRetries();
        }

        private void RefreshScenario()
        {
            List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
            int scenariosCount = relevantScenarios.Count;
            // Clamps to the count rather than count minus one, so the placeholder position is
            // kept. With 2 relevant scenarios and scenarioId 3, the id becomes 2, scenario becomes
            // null, the labels read 03 and 02, and the None panel is shown.
            scenarioId = Mathf.Min(scenarioId, scenariosCount);

            scenario = scenarioId < scenariosCount ? relevantScenarios[scenarioId] : null;

            // D2 pads to two digits, so index 0 is shown as 01.
            scenarioIdTxt.text = (scenarioId + 1).ToString("D2");
            scenarioCountTxt.text = scenariosCount.ToString("D2");
            scenarioName.text = ScenarioManager.GetAssemblyScenarioName(scenario);
            scenarioValidPanel.SetActive(scenario != null);
            scenarioNonePanel.SetActive(scenario == null);         
        }

        private void RefreshFailAndRetries()
        {
            var failAndRetriesCount = failAndRetryManager.failAndRetries.Count;
            // Same clamp as for scenarios. With 3 entries and failAndRetryId 5, the id becomes 3,
            // which hides the valid panel and shows the None panel. With 0 entries the labels read
            // 01 and 00.
            failAndRetryId = Mathf.Min(failAndRetryId, failAndRetriesCount);

            failAndRetryIdTxt.text = (failAndRetryId + 1).ToString("D2");
            failAndRetryCountTxt.text = failAndRetriesCount.ToString("D2");
            if (0 <= failAndRetryId && failAndRetryId < failAndRetryManager.failAndRetries.Count)
            {
                failAndRetryName.text = failAndRetryManager.failAndRetries[failAndRetryId].name;
            }
            else
            {
                failAndRetryName.text = "";
            }

            // Because the clamp keeps the id no higher than the count, exactly one of these two
            // panels is active.
            failAndRetryValidPanel.SetActive(failAndRetryId < failAndRetriesCount);
            failAndRetryNonePanel.SetActive(failAndRetryId == failAndRetriesCount);
        }

        private void RefreshFailAndRetry()
        {
            // Fills the detail labels of the selected entry. When the list is null or the id is at
            // the placeholder position, it resets them to empty text and a retry count of 0.
            if (failAndRetryManager.failAndRetries != null
                && 0 <= failAndRetryId
                && failAndRetryId < failAndRetryManager.failAndRetries.Count)
            {
                var retryStep = failAndRetryManager.failAndRetries[failAndRetryId].retryStep;
                if (retryStep != null)
                {
                    retryStepName.text = retryStep.name;
                }
                else
                {
                    retryStepName.text = "";
                }

                var successStep = failAndRetryManager.failAndRetries[failAndRetryId].successStep;
                if (successStep != null)
                {
                    successStepName.text = successStep.name;
                }
                else
                {
                    successStepName.text = "";
                }

                // Only the first manipulated part and the first do-not-touch body are shown,
                // matching slot 0, which is the slot written when they are picked.
                if (failAndRetryManager.failAndRetries[failAndRetryId].manipulatedParts != null)
                {
                    var manipulatedPart = failAndRetryManager.failAndRetries[failAndRetryId].manipulatedParts[0];
                    if (manipulatedPart != null)
                    {
                        manipulatedPartName.text = manipulatedPart.name;
                    }
                    else
                    {
                        manipulatedPartName.text = "";
                    }
                }
                else
                {
                    manipulatedPartName.text = "";
                }

                if (failAndRetryManager.failAndRetries[failAndRetryId].doNotTouchBodies != null)
                {
                    var doNotTouchBody = failAndRetryManager.failAndRetries[failAndRetryId].doNotTouchBodies[0];
                    if (doNotTouchBody != null)
                    {
                        doNotTouchBodyName.text = doNotTouchBody.name;
                    }
                    else
                    {
                        doNotTouchBodyName.text = "";
                    }
                }
                else
                {
                    doNotTouchBodyName.text = "";
                }

                nbMaxRetryValue.text = failAndRetryManager.failAndRetries[failAndRetryId].nbMaxRetry.ToString();
            }
            else
            {
                retryStepName.text = "";
                successStepName.text = "";

                manipulatedPartName.text = "";
                doNotTouchBodyName.text = "";

                nbMaxRetryValue.text = "0";
            }
        }

        /// <summary>
        /// Refreshes the details of the panels of assembly steps in the pop-up.
        /// </summary>
        private void RefreshAssemblySteps()
        {
            // Returns without touching the rows when no scenario is selected, so they stay as last
            // drawn.
            if (scenario == null)
                return;

            int assemblyNumber = ScenarioManager.GetScenarioSeries(scenario).Count;

            for (int i = 0; i < numSteps; i++)
            {
                // Row i shows step assemblyInitStep + i. With 8 steps and assemblyInitStep 2, the
                // rows read 3. to 7.; with 3 steps and offset 0, rows 4 and 5 are hidden.
                if (assemblyInitStep + i < scenario.steps.Count)
                {
                    assemblySteps[i].SetActive(true);
                    assemblyStepsIds[i].text = (assemblyInitStep + i + 1).ToString() + ". ";
                    assemblyStepsNames[i].text = scenario.steps[assemblyInitStep + i].name;
                }
                else
                {
                    assemblySteps[i].SetActive(false);
                }
            }
        }

        public void OnCreateFailAndRetry()
        {
            // After creation the list is re-clamped, and then the scenario link is written to the
            // entry at failAndRetryId, so after this refresh the current id must index an existing
            // entry.
            failAndRetryManager.CreateFailAndRetry();
            RefreshFailAndRetries();
            failAndRetryManager.failAndRetries[failAndRetryId].scenario = scenario;

            RefreshFailAndRetry();
        }

        public void OnRenameFailAndRetry(string name)
        {
            // Ignored at the placeholder position, since there is no entry there to rename.
            if (0 <= failAndRetryId && failAndRetryId < failAndRetryManager.failAndRetries.Count)
            {
                failAndRetryManager.failAndRetries[failAndRetryId].name = name;
            }
        }

        public void OnShowAvailableRetryStep()
        {
            ShowAvailableAssemblyStep(ChooseStepMode.RETRY_STEP);
        }

        public void OnShowAvailableSuccessStep()
        {
            ShowAvailableAssemblyStep(ChooseStepMode.SUCCESS_STEP);
        }

        public void ShowAvailableAssemblyStep(ChooseStepMode stepMode)
        {
            // Rows are redrawn before the list is shown, so they reflect the current scenario and
            // scroll offset.
            RefreshAssemblySteps();

            availableStepsPanel.SetActive(true);
            chooseStepMode = stepMode;
        }

        public void OnChooseAssemblyStep(int stepId)
        {
            // stepId is a row index from 0 to 4. The list closes first, then the mode recorded by
            // ShowAvailableAssemblyStep sends the choice to the retry slot or the success slot.
            availableStepsPanel.SetActive(false);
            
            switch (chooseStepMode)
            {
                case ChooseStepMode.RETRY_STEP:
                    OnChooseRetryStep(stepId);
                    break;
                case ChooseStepMode.SUCCESS_STEP:
                    OnChooseSuccessStep(stepId);
                    break;
            }
        }

        public void OnCancelAssemblyStep()
        {
            availableStepsPanel.SetActive(false);
        }

        public void OnChooseRetryStep(int stepId)
        {
            // Converts the row index to a step index using the scroll offset: row 1 with
            // assemblyInitStep 3 picks scenario.steps[4]. The label is set directly here rather
            // than through RefreshFailAndRetry.
            var step = scenario.steps[assemblyInitStep + stepId];
            retryStepName.text = step.name;
            failAndRetryManager.failAndRetries[failAndRetryId].retryStep = step;
        }

        public void OnChooseSuccessStep(int stepId)
        {
            var step = scenario.steps[assemblyInitStep + stepId];
            successStepName.text = step.name;
            failAndRetryManager.failAndRetries[failAndRetryId].successStep = step;
        }

        public void OnTiltRetryStep()
        {
            // Guarded by the same bounds check as the other entry accessors, so at the placeholder
            // position this does nothing.
            if (0 <= failAndRetryId
                && failAndRetryId < failAndRetryManager.failAndRetries.Count)
            {
                objectManager.TiltAssemblyStep(failAndRetryManager.failAndRetries[failAndRetryId].retryStep);
            }
        }

        public void OnTiltSuccessStep()
        {
            if (0 <= failAndRetryId
                && failAndRetryId < failAndRetryManager.failAndRetries.Count)
            {
                objectManager.TiltAssemblyStep(failAndRetryManager.failAndRetries[failAndRetryId].successStep);
            }
        }

        public void OnTiltAssemblyStep(int stepId)
        {
            // stepId is a row index and is offset by assemblyInitStep, just as in the choose
            // handlers.
            objectManager.TiltAssemblyStep(scenario.steps[assemblyInitStep + stepId]);
        }

        public void OnScrollAssemblyStepsDown()
        {
            // Scrolls only while some step lies beyond the last row. With 8 steps the offset stops
            // at 3, where the rows show steps 4 to 8.
            if (assemblyInitStep + numSteps < scenario.steps.Count)
            {
                assemblyInitStep += 1;
                RefreshAssemblySteps();
            }
        }

        public void OnScrollAssemblyStepsUp()
        {
            // Stops at offset 0, so the first row never shows anything before the first step.
            if (assemblyInitStep > 0)
            {
                assemblyInitStep -= 1;
                RefreshAssemblySteps();
            }
        }

        public void OnScrollScenarioIdUp()
        {
            List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
            // Stops at the last real scenario, so these buttons never reach the placeholder
            // position. That position is reached only through the clamp in RefreshScenario, when
            // the list shrinks or is empty.
            if (scenarioId + 1 < relevantScenarios.Count)
            {
                scenarioId += 1;
                scenarioIdTxt.text = (scenarioId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        public void OnScrollScenarioIdDown()
        {
            if (scenarioId > 0)
            {
                scenarioId -= 1;
                scenarioIdTxt.text = (scenarioId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        public void OnScrollFailAndRetryIdDown()
        {
            if (failAndRetryId > 0)
            {
                failAndRetryId -= 1;
                RefreshFailAndRetries();
                RefreshFailAndRetry();
            }
        }

        public void OnScrollFailAndRetryIdUp()
        {
            // Unlike the scenario scroll, this bound lets the id reach the count. One step past
            // the last entry therefore selects the placeholder position and its None panel.
            if (failAndRetryId + 1 <= failAndRetryManager.failAndRetries.Count)
            {
                failAndRetryId += 1;
                RefreshFailAndRetries();
                RefreshFailAndRetry();
            }
        }

        public void OnTiltAssemblyScenario()
        {
            // Passes the selected scenario as is, which is null at the placeholder position.
            objectManager.TiltAssemblyScenario(scenario);
        }

        #endregion

        #region Fail and retries

        /// <summary>
        /// Highlights the manipulated part in view.
        /// </summary>
        public void OnTiltManipulatedPart()
        {
            // Reads slot 0, the same slot that OnSwitchSelectionModeAndConfirm writes.
            objectManager.TiltTarget(failAndRetryManager.GetManipulatedPart(failAndRetryId, 0).transform);
        }

        /// <summary>
        /// Highlights the do-not-touch body in view.
        /// </summary>
        public void OnTiltDoNotTouchBody()
        {
            objectManager.TiltTarget(failAndRetryManager.GetDoNotTouchBody(failAndRetryId, 0).transform);
        }

        /// <summary>
        /// Switches into the main selection mode and cancels the secondary target selection.
        /// </summary>
        public void OnSwitchSelectionModeAndCancel()
        {
            // Returns to main selection without reading ObjectManager.SecondaryTarget, so nothing
            // is stored in either slot.
            failAndRetrySelectionMode = FailAndRetrySelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);

            manipulatedPartChoosePanel.SetActive(false);
            doNotTouchBodyChoosePanel.SetActive(false);
        }

        /// <summary>
        /// Switches into a different selection mode (main or secondary) and starts the secondary target selection if needed.
        /// </summary>
        /// <param name="mode">Selection object selection mode</param>
        public void OnSwitchSelectionModeAndConfirm(int mode)
        {
            // Cast from the UI's int. Values 1 and 2 open a choose panel and put ObjectManager
            // into secondary selection; 0 stores whatever was picked for the mode being left.
            FailAndRetrySelectionMode newSelectionMode = (FailAndRetrySelectionMode)mode;

            switch (newSelectionMode)
            {
                case FailAndRetrySelectionMode.MANIPULATED_PART:
                    manipulatedPartChoosePanel.SetActive(true);
                    failAndRetrySelectionMode = newSelectionMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    break;
                case FailAndRetrySelectionMode.DO_NOT_TOUCH_PART:
                    doNotTouchBodyChoosePanel.SetActive(true);
                    failAndRetrySelectionMode = newSelectionMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    break;
                case FailAndRetrySelectionMode.MAIN:
                    switch (failAndRetrySelectionMode)
                    {
                        case FailAndRetrySelectionMode.MANIPULATED_PART:
                            manipulatedPartChoosePanel.SetActive(false);
                            if (objectManager.SecondaryTarget != null)
                            {
                                // GetComponentInParent searches the target and its ancestors, so
                                // clicking a child object resolves to the enclosing XdeAsbPart. A
                                // target with no such component leaves the slot unchanged.
                                var manipulatedPart = objectManager.SecondaryTarget.GetComponentInParent<XdeAsbPart>();
                                if (manipulatedPart != null)
                                {
                                    failAndRetryManager.SetManipulatedPart(failAndRetryId,0, manipulatedPart);
                                    manipulatedPartName.text = manipulatedPart.name;
                                }
                            }
                            break;
                        case FailAndRetrySelectionMode.DO_NOT_TOUCH_PART:
                            doNotTouchBodyChoosePanel.SetActive(false);
                            if (objectManager.SecondaryTarget != null)
                            {
                                // Same lookup but for XdeRigidBody, so any rigid body can be
                                // picked as a do-not-touch body, not only an assembly part.
                                var doNotTouchPart = objectManager.SecondaryTarget.GetComponentInParent<RalmeTor.Core.XdeRigidBody>();
                                if (doNotTouchPart != null)
                                {
                                    
                                    failAndRetryManager.SetDoNotTouchBody(failAndRetryId, 0, doNotTouchPart);
                                    doNotTouchBodyName.text = doNotTouchPart.name;
                                }
                            }
                            break;
                    }
                    // The mode returns to main whether or not a part was stored. A MAIN request
                    // while already in main mode only reasserts main selection.
                    failAndRetrySelectionMode = newSelectionMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;
            }
        }

        public void OnNbMaxRetryChange(string nb)
        {
            int nbInt;
            // Text that does not parse as an int is ignored and the stored count keeps its value;
            // this int.TryParse overload uses the current culture.
            if (!int.TryParse(nb, out nbInt))
                return;

            if (failAndRetryManager.failAndRetries != null
                && 0 <= failAndRetryId
                && failAndRetryId < failAndRetryManager.failAndRetries.Count)
            {
                failAndRetryManager.failAndRetries[failAndRetryId].nbMaxRetry = nbInt;
            }
        }

        public void OnDeleteFailAndRetry()
        {
            failAndRetryManager.DestroyFailAndRetry(failAndRetryId);
            // Deleting shifts later entries down, and the refresh clamps the id to the new count.
            // The detail fields are then refreshed for the entry now selected.
            RefreshFailAndRetries();
            RefreshFailAndRetry();
        }

        #endregion
    }
}
