/*
 * Edits a scenario dialog that shows one series of steps at a time as a list of rows, one row per
 * step. Setting Scenario sizes a StepController from the series that ScenarioManager derives from
 * the scenario. The navigation buttons move through those series by tearing down and rebuilding
 * the rows. Dropdown picks create new steps, mostly through helper dialogs opened via
 * ScenarioController. Adding, deleting, moving and enabling steps is not applied here but reported
 * through the ActionAdded, ActionDeleted and ActionDisabled events. After every add, the panel is
 * rebuilt from ScenarioManager's current series.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RalmeTor.Assembly;
using Sprite = UnityEngine.Sprite;
using XRTwin.Physics.UI;
using TMPro;
using XRTwin.Physics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using RalmeTor.Assembly;
using XRTwin.Physics.Extension;
using RalmeTor.Studio;
using Battlehub.Utils;

namespace XRTwin.UI
{
    public class ScenarioDialog : GARTATRO.RuntimeEditor.DialogContent
    {
        /// <summary>
        /// Name of scenario
        /// </summary>
        [SerializeField] private TextMeshProUGUI m_scenarioName;

        /// <summary>
        /// List of actions
        /// </summary>
        [SerializeField] private TMP_Dropdown m_actionOption;

        /// <summary>
        /// Supplies the icon and warning images for each action type through FetchImage, used by
        /// ConfigureItem and the settings callbacks.
        /// </summary>
        [SerializeField] private XRTwin.Data.ScenarioItem m_data;

        /// <summary>
        /// Container for the step rows; ClearScenarioPanel destroys all of its children and
        /// UpdatedStep refills it.
        /// </summary>
        [SerializeField] private Transform m_parentTransform;

        /// <summary>
        /// Row prefab; AddActionItem instantiates one copy of it per displayed step.
        /// </summary>
        [SerializeField] private ScenarioItem m_scenarioItem;

        [SerializeField] private Button m_delete;

        /// <summary>
        /// Only interactable once the controller has at least one series or after any dropdown pick
        /// (see UpdateAddButton calls).
        /// </summary>
        [SerializeField] private Button m_addSeries;

        [SerializeField] private Button m_leftSeries;

        [SerializeField] private Button m_rightSeries;

        /// <summary>
        /// Shows the current series as a one-based number, while the total text shows the
        /// controller's count.
        /// </summary>
        [SerializeField] private TextMeshProUGUI m_currentSeriesText;

        [SerializeField] private TextMeshProUGUI m_totalSeriesText;

        [SerializeField] private XRApplication m_application;

        /// <summary>
        /// Assigned only through the Scenario setter; every series lookup goes through
        /// ScenarioManager.GetScenarioSeries on this object.
        /// </summary>
        private XdeAsbScenario m_scenario;

        private ScenarioController m_scenarioController;

        /// <summary>
        /// Raised with the step, the series depth it targets, and whether that series was empty in
        /// the controller before this add.
        /// </summary>
        public event Action<XdeAsbStep, int, bool> ActionAdded;

        public event Action<XdeAsbStep> ActionDeleted;

        /// <summary>
        /// Raised with the new enabled value first, then the step whose toggle changed.
        /// </summary>
        public event Action<bool, XdeAsbStep> ActionDisabled;

        /// <summary>
        /// Keeps two indexings: ids (CurrentId, used for the counter, menus and OnActionAdded) and
        /// depths (CurrentDepth, used to index GetScenarioSeries); GetDepthForStep and
        /// GetStepForDepth convert between them.
        /// </summary>
        private StepController m_stepController;

        /// <summary>
        /// Resolved in Awake and may be null; every Focus call checks it first.
        /// </summary>
        private SceneObjectController m_scene;
        public ScenarioController ScenarioController
        {
            set { m_scenarioController = value; }
        }

        public XdeAsbScenario Scenario
        {
            // Awake must have run before this is set, because m_stepController is created there;
            // the controller is initialised with the number of series found, e.g. 3 series give
            // Init(3).
            set 
            { 
                m_scenario = value;

                List<List<XdeAsbStep>> seriesStepsList = ScenarioManager.GetScenarioSeries(m_scenario);

                m_stepController.Init(seriesStepsList.Count);

                // The name is displayed upper-cased, so "Assembly a" shows as "ASSEMBLY A".
                m_scenarioName.text = m_scenario.name.ToUpper();
            }
        }

        public XRApplication Application
        {
            set { m_application = value; }
        }

        protected void Awake()
        {
            // Looked up from the runtime editor's IOC container rather than serialized, so it
            // depends on a registration made elsewhere.
            m_scene = Battlehub.RTCommon.IOC.Resolve<SceneObjectController>();

            m_stepController = new StepController();
        }

        protected override void Start()
        {
            base.Start();

            // The dialog works through its own buttons, so the host dialog's OK and Cancel buttons
            // are hidden.
            m_parent.IsOkVisible = false;

            m_parent.IsCancelVisible = false;

            // The dropdown index decides which kind of step AddActionFromList creates.
            m_actionOption.onValueChanged.AddListener(AddActionFromList);

            m_delete.onClick.AddListener(Delete);

            m_addSeries.onClick.AddListener(AddSeries);

            m_leftSeries.onClick.AddListener(ShowPreviousSeries);

            m_rightSeries.onClick.AddListener(ShowNextSeries);

            // With no series yet, the add-series button stays disabled until a step is added from
            // the dropdown.
            UpdateAddButton(m_stepController.Count > 0);

            // With no argument this loads series 0; if the scenario has no series the call returns
            // without adding rows.
            UpdatedStep();

            //if step series not empty show targets of current step
            if (!m_stepController.IsCurrentEmpty)
                ShowTargetsForStep(m_stepController.CurrentDepth ,true);

            UpdatedSeriesUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            m_delete.onClick.RemoveAllListeners();

            m_addSeries.onClick.RemoveAllListeners();

            m_leftSeries.onClick.RemoveAllListeners();

            m_rightSeries.onClick.RemoveAllListeners();
            
        }

        /// <summary>
        /// Reports every step of the current series as deleted before the controller drops the
        /// series, so subscribers still see each step while the series exists.
        /// </summary>
        private void Delete()
        {
            //if step serie not empty delete it
            if (!m_stepController.IsCurrentEmpty)
                foreach (var step in ScenarioManager.GetScenarioSeries(m_scenario)[m_stepController.CurrentDepth])
                    OnActionDeleted(step);


            // After this the current position may point to another series; the code below reloads
            // whatever is current, if it is not empty.
            m_stepController.Delete();

            ClearScenarioPanel();

            UpdatedSeriesUI();

            //if step serie is not empty load next serie data
            if (!m_stepController.IsCurrentEmpty)
            {
                UpdatedStep(m_stepController.CurrentDepth);
                ShowTargetsForStep(m_stepController.CurrentDepth, true);
            }
        }

        /// <summary>
        /// The new series starts empty, so after clearing the panel nothing is loaded; only the
        /// counters are refreshed.
        /// </summary>
        private void AddSeries()
        {
            //hide targets for prev step
            if (!m_stepController.IsCurrentEmpty)
                ShowTargetsForStep(m_stepController.CurrentDepth, false);

            m_stepController.Add();

            // The move result is not checked: the freshly added series is expected to be next in
            // line.
            m_stepController.TryMoveNext();

            ClearScenarioPanel();

            UpdatedSeriesUI();
        }

        private void UpdateAddButton(bool p_status)
        {
            m_addSeries.interactable = p_status;
        }

        private void ShowNextSeries()
        {
            // Captured before moving, because TryMoveNext changes CurrentDepth and the old series'
            // previews must still be hidden.
            int previousDepth = m_stepController.CurrentDepth;

            //if next series exist
            if (m_stepController.TryMoveNext())
            {
                //hide targets for previous step
                ShowTargetsForStep(previousDepth, false);

                ClearScenarioPanel();

                UpdatedSeriesUI();

                //if step serie not empty load next serie data
                if (!m_stepController.IsCurrentEmpty)
                {
                    UpdatedStep(m_stepController.CurrentDepth);
                    ShowTargetsForStep(m_stepController.CurrentDepth, true);
                }
            }

        }

        /// <summary>
        /// Mirror of ShowNextSeries: nothing changes when TryMovePrev fails, e.g. when already on
        /// the first series.
        /// </summary>
        private void ShowPreviousSeries()
        {
            int previousDepth = m_stepController.CurrentDepth;

            //if prev series exist
            if (m_stepController.TryMovePrev())
            {
                //hide previous targets
                ShowTargetsForStep(previousDepth, false);

                ClearScenarioPanel();

                UpdatedSeriesUI();

                //if step serie not empty load previous serie data
                if (!m_stepController.IsCurrentEmpty)
                {
                    UpdatedStep(m_stepController.CurrentDepth);
                    ShowTargetsForStep(m_stepController.CurrentDepth, true);
                }
            }
        }

        /// <summary>
        /// Unity's Destroy is deferred to the end of the frame, so the children are still present
        /// while this loop iterates and until then.
        /// </summary>
        private void ClearScenarioPanel()
        {
            foreach (Transform child in m_parentTransform.transform)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Runs synchronously: clears all rows and rebuilds the current series from
        /// ScenarioManager, which is why rows created by the Create methods get replaced after an
        /// add.
        /// </summary>
        private void RefreshCurrentStepCoroutine()
        {
            ClearScenarioPanel();

            if (!m_stepController.IsCurrentEmpty)
                UpdatedStep(m_stepController.CurrentDepth);
        }

        private void UpdatedSeriesUI()
        {
            // CurrentId is zero-based, so the first series shows "1"; the total text shows the raw
            // Count.
            m_currentSeriesText.text = (m_stepController.CurrentId + 1).ToString();

            m_totalSeriesText.text = (m_stepController.Count).ToString();
        }

        /// <summary>
        /// Turns the keypoint previews of every step in series p_index on or off; an index past the
        /// last series does nothing.
        /// </summary>
        private void ShowTargetsForStep(int p_index, bool p_show)
        {
            if (ScenarioManager.GetScenarioSeries(m_scenario).Count <= p_index)
                return;

            // Keypoints of target entities that are currently selected are collected so their
            // preview state is left untouched below.
            var selectedTargets = m_application.DataModel.Selection.Entities.OfType<XRTwin.Data.TargetEntity>().Select(t => t.TargetPointHandler.Keypoint).ToList();

            for (int i = 0; i < ScenarioManager.GetScenarioSeries(m_scenario)[p_index].Count; i++)
            {
                XdeAsbStep item = ScenarioManager.GetScenarioSeries(m_scenario)[p_index][i];

                // A step may yield several keypoints; each one not in the selection gets the same
                // show/hide value.
                m_scenarioController.GetStepKeypoints(item).ForEach(l_keypoint =>
                {
                    //if keypoint is not in selected targets
                    if (!selectedTargets.Contains(l_keypoint))
                        l_keypoint.SetShowPreview(p_show);
                });
            }
        }

        /// <summary>
        /// Builds one row per step of series p_index; an index equal to or beyond the series count
        /// returns with the panel left as it is.
        /// </summary>
        private void UpdatedStep(int p_index = 0)
        {
            if(ScenarioManager.GetScenarioSeries(m_scenario).Count <= p_index)
                return;

            var steps = ScenarioManager.GetScenarioSeries(m_scenario)[p_index];

            // The row number is the step's position plus one, so the third step is shown as "3.".
            for (int i = 0; i < ScenarioManager.GetScenarioSeries(m_scenario)[p_index].Count; i++)
            {
                XdeAsbStep item = ScenarioManager.GetScenarioSeries(m_scenario)[p_index][i];

                // Checked in this order; a step matching none of these types gets no row, but its
                // position still counts in the numbering.
                if (item is XdeAsbTempo tempoStep)
                    BindTempoStep(tempoStep, i);
                else if (item is XdeAsbPlacing placingStep)
                    BindPlacingStep(placingStep, i);
                else if (item is XdeAsbRobotMove robotMoveStep)
                    BindRobotMoveAction(robotMoveStep, i);
                else if(item is IAsbMedia mediaStep)
                    BindMediaStep(mediaStep, i);
            }

            // Applied after all rows are instantiated, with the dialog's own transform as root.
            m_application.ApplyUiAppearance(this.transform);

        }

        /// <summary>
        /// Creates a row for an existing wait step, wires its duration and name fields, its context
        /// menu and its enable toggle.
        /// </summary>
        private void BindTempoStep(XdeAsbTempo p_xdeAsbTempo, int p_i)
        {
            // The row starts with the step's own enabled value; the toggle listener is added only
            // afterwards, so this initial value raises no event.
            ScenarioItem scenarioItem = AddActionItem(global::XRTwin.Data.ActionType.WAIT, p_xdeAsbTempo.enabled);

            ConfigureWaitAction(scenarioItem, p_xdeAsbTempo);

            ConfigureMenu(scenarioItem, p_xdeAsbTempo);

            ConfigureItem(global::XRTwin.Data.ActionType.WAIT, scenarioItem, p_i + 1);

            // Each toggle change goes to SwitchEnableStep with this row and step, which reports it
            // and rebuilds the menu.
            scenarioItem.Toggle.onValueChanged.AddListener((bool p_value) =>
            {
                SwitchEnableStep(p_value, p_xdeAsbTempo, scenarioItem);
            });
        }

        private void BindPlacingStep(XdeAsbPlacing p_xdeAsbPlacing , int p_i)
        {
            ScenarioItem scenarioItem = AddActionItem(global::XRTwin.Data.ActionType.PLACING, p_xdeAsbPlacing.enabled);

            ConfigurePlacingAction(scenarioItem, p_xdeAsbPlacing);

            ConfigureMenu(scenarioItem, p_xdeAsbPlacing);

            // A placing step is flagged with a warning image when it has no first keypoint or no
            // first interest point.
            bool isMissingData = p_xdeAsbPlacing.keypoints.FirstOrDefault() == null 
                || p_xdeAsbPlacing.interestPoints.FirstOrDefault() == null;

            ConfigureItem(global::XRTwin.Data.ActionType.PLACING, scenarioItem, p_i + 1 , isMissingData);

            scenarioItem.Toggle.onValueChanged.AddListener((bool p_value) =>
            {
                SwitchEnableStep(p_value, p_xdeAsbPlacing, scenarioItem);
            });
        }

        private void BindRobotMoveAction(XdeAsbRobotMove p_xdeAsbMove, int p_i)
        {
            ScenarioItem scenarioItem = AddActionItem(global::XRTwin.Data.ActionType.ROBOTMOVE, p_xdeAsbMove.enabled);

            ConfigureRobotMoveAction(scenarioItem, p_xdeAsbMove);

            ConfigureMenu(scenarioItem, p_xdeAsbMove);

            // A robot-move step is flagged when it has no first keypoint or no robot coupling.
            bool isMissingData = p_xdeAsbMove.keypoints.FirstOrDefault() == null
                || p_xdeAsbMove.robotCoupling == null;

            ConfigureItem(global::XRTwin.Data.ActionType.ROBOTMOVE, scenarioItem, p_i + 1, isMissingData);

            scenarioItem.Toggle.onValueChanged.AddListener((bool p_value) =>
            {
                SwitchEnableStep(p_value, p_xdeAsbMove, scenarioItem);
            });
        }

        /// <summary>
        /// Media steps without an XdeAsb step get no row.
        /// </summary>
        private void BindMediaStep(IAsbMedia p_mediaStep, int p_i)
        {
            if (p_mediaStep.XdeAsb == null)
                return;

            global::XRTwin.Data.ActionType type;

            // Images and videos map to the MEDIA type; any other IAsbMedia is shown as AUDIO.
            if (p_mediaStep is AsbImage || p_mediaStep is AsbVideo)
                type = global::XRTwin.Data.ActionType.MEDIA;
            else
                type = global::XRTwin.Data.ActionType.AUDIO;

            ScenarioItem scenarioItem = AddActionItem(type, (p_mediaStep as XdeAsbStep).enabled);

            ConfigureMediaAction(scenarioItem, p_mediaStep, type);

            ConfigureMenu(scenarioItem, p_mediaStep.XdeAsb);

            // The warning image is shown when the step's scene entity has no scene part.
            bool isMissingData = p_mediaStep.SceneEntity.ScenePart == null;

            ConfigureItem(type, scenarioItem, p_i + 1,isMissingData);

            scenarioItem.Toggle.onValueChanged.AddListener((bool p_value) =>
            {
                SwitchEnableStep(p_value, p_mediaStep.XdeAsb, scenarioItem);
            });
        }

        /// <summary>
        /// Maps a dropdown pick to a step creator: 0 placing, 1 robot move, 2 and 3 media, 4 wait.
        /// </summary>
        private void AddActionFromList(int p_index)
        {
            switch (p_index)
            {
                case 0:
                    CreatePlacingStep();
                    break;
                case 1:
                    CreateRobotMoveStep();
                    break;
                case 2:
                case 3:
                    CreateMediaStep(p_index);
                    break;
                case 4:
                    CreateTempoStep();
                    break;
                case 5:
                    // Index 5 creates nothing, but the add-series button is still enabled and the
                    // dropdown still reset below.
                    break;
            }

            // Any pick enables adding further series.
            UpdateAddButton(true);

            // Resetting the value to -1 without an event means picking the same entry next time
            // still changes the value and fires onValueChanged again.
            m_actionOption.SetValueWithoutNotify(-1);

            m_actionOption.RefreshShownValue();
        }

        /// <summary>
        /// The row is created enabled and hidden by ConfigurePlacingAction until the placing dialog
        /// reports a new step.
        /// </summary>
        private void CreatePlacingStep()
        {
            ScenarioItem scenarioItem = AddActionItem(global::XRTwin.Data.ActionType.PLACING, true);

            ConfigurePlacingAction(scenarioItem);
        }

        private void CreateRobotMoveStep()
        {
            ScenarioItem scenarioItem = AddActionItem(global::XRTwin.Data.ActionType.ROBOTMOVE, true);

            ConfigureRobotMoveAction(scenarioItem);
        }

        /// <summary>
        /// Unlike the other creators, a wait step is made at once with no dialog.
        /// </summary>
        private void CreateTempoStep()
        {
            ScenarioItem scenarioItem = AddActionItem(global::XRTwin.Data.ActionType.WAIT, true);

            // New wait steps start with a tempo of 1.0.
            XdeAsbTempo action = m_scenarioController.CreateTempoAction(1.0f);

            ConfigureWaitAction(scenarioItem, action);

            // Adds to the current series; OnActionAdded then rebuilds the panel, replacing the row
            // created above.
            OnActionAdded(action, m_stepController.CurrentId);
        }

        private void CreateMediaStep(int p_indexStep)
        {
            // The dropdown index is turned into an ActionType by number: index 2 gives value 3,
            // any other (here 3) gives value 4.
            global::XRTwin.Data.ActionType type = (global::XRTwin.Data.ActionType)(p_indexStep == 2 ? 3 : 4);

            ScenarioItem scenarioItem = AddActionItem(type, true);

            ConfigureMediaAction(scenarioItem, null, type);
        }
        
        /// <summary>
        /// Instantiates a row under m_parentTransform, keeping the prefab's local layout
        /// (worldPositionStays is false), and sets both toggle and enabled look to p_value.
        /// </summary>
        private ScenarioItem AddActionItem(global::XRTwin.Data.ActionType p_actionType , bool p_value)
        {
            var l_scenarioItem = UnityEngine.Object.Instantiate(m_scenarioItem, m_parentTransform, false);

            // Set before any toggle listener exists, so no SwitchEnableStep call results from it.
            l_scenarioItem.Toggle.isOn = p_value;

            l_scenarioItem.Enable(p_value);

            l_scenarioItem.Init(p_actionType);
    
            return l_scenarioItem;
        }
        /// <summary>
        /// Binds the row's duration input to the step's tempo and its name field to the step's
        /// name.
        /// </summary>
        private void ConfigureWaitAction(ScenarioItem p_scenarioItem, XdeAsbTempo p_action)
        {
            //Tempo
            p_scenarioItem.InputDuration.enabled = true;

            p_scenarioItem.InputDuration.SetState(true);

            // When the duration changes, the name's "<number> sec" part is rewritten with the new
            // tempo: "Wait 1,5 sec" with tempo 2 becomes "Wait 2 sec"; a name without such a part
            // stays unchanged.
            p_scenarioItem.InputDuration.Init(p_action, p_action, Strong.MemberInfo((XdeAsbTempo p_action) => p_action.tempo), null, string.Empty, null, null, () =>
            {
                p_scenarioItem.ActionName.SetValue(Regex.Replace(p_action.name, "(\\d+(?:[.,]\\d+)?) sec", p_action.tempo.ToString() + " sec"));
            }, true);

            //Name
            p_scenarioItem.ActionName.enabled = true;

            p_scenarioItem.ActionName.SetState(true);

            // The name field writes straight to the step's name member.
            p_scenarioItem.ActionName.Init(p_action, Strong.MemberInfo((XdeAsbTempo p_action) => p_action.name), string.Empty);
        }

        /// <summary>
        /// Called with null for a new step and with a step to bind; listeners are removed first so
        /// that repeated calls on the same row replace rather than stack the button handlers.
        /// </summary>
        private void ConfigurePlacingAction(ScenarioItem p_scenarioItem, XdeAsbPlacing p_xdeAsbPlacing = null)
        {
            p_scenarioItem.Settings.onClick.RemoveAllListeners();

            p_scenarioItem.HighlightObject.onClick.RemoveAllListeners();

            p_scenarioItem.HighlightTarget.onClick.RemoveAllListeners();

            // No step yet: the row stays hidden while the placing dialog runs, and the method
            // returns before any button wiring, which needs a step.
            if (p_xdeAsbPlacing == null)
            {
                p_scenarioItem.gameObject.SetActive(false);

                var placingDialog = m_scenarioController.OpenPlacingDialog();

                // When the dialog creates the step, this method runs again with it, showing the
                // row, then the step is added to the current series.
                placingDialog.StepCreated += (p_asbPlacing) =>
                {
                    ConfigurePlacingAction(p_scenarioItem, p_asbPlacing);

                    OnDialogClosed(p_asbPlacing);
                };
                placingDialog.Init(null);
                return;
            }
            else if (p_xdeAsbPlacing != null)
            {
                p_scenarioItem.ActionName.enabled = true;

                p_scenarioItem.ActionName.SetState(true);

                p_scenarioItem.ActionName.Init(p_xdeAsbPlacing, Strong.MemberInfo((XdeAsbPlacing p_action) => p_action.name), string.Empty);

                ConfigureMenu(p_scenarioItem, p_xdeAsbPlacing);

                p_scenarioItem.gameObject.SetActive(true);
            }

            // Edits the existing step in a new placing dialog; changes rebind this row and refresh
            // its warning, deletion removes the row and the step.
            p_scenarioItem.Settings.onClick.AddListener(() =>
            {
                PlacingDialog l_placingDialog = m_scenarioController.OpenPlacingDialog();

                l_placingDialog.PartToPlaceChanged += (p_placingStep) =>
                {
                    ConfigurePlacingAction(p_scenarioItem, p_placingStep);

                    bool isComplete = p_placingStep.keypoints.FirstOrDefault() != null &&
                                      p_placingStep.interestPoints.FirstOrDefault() != null;

                    // The warning image is cleared only when both a keypoint and an interest point
                    // are present.
                    p_scenarioItem.SetWarning = isComplete ? null : m_data.FetchImage(global::XRTwin.Data.ActionType.PLACING).warning;
                };

                l_placingDialog.PartToPlaceDeleted += (l_xdeAsbPlacing) =>
                {
                    DeleteStep(p_scenarioItem, l_xdeAsbPlacing);
                };

                l_placingDialog.Init(p_xdeAsbPlacing);
            });

            // The button is interactable only when a first interest point exists, which is what
            // its click handler dereferences.
            p_scenarioItem.HighlightObject.interactable = p_xdeAsbPlacing.interestPoints.FirstOrDefault()!=null;
            p_scenarioItem.HighlightObject.onClick.AddListener(() =>
            {
                var interestPoint = p_xdeAsbPlacing.interestPoints.FirstOrDefault();

                XRTwin.Data.SceneEntity entity = m_application.DataModel.GetEntityFromObject(interestPoint.gameObject);

                if(m_scene!=null)
                    m_scene.Focus(entity, true);
            });

            p_scenarioItem.HighlightTarget.interactable = p_xdeAsbPlacing.keypoints.FirstOrDefault() != null;
            p_scenarioItem.HighlightTarget.onClick.AddListener(() =>
            {
                var part = p_xdeAsbPlacing.keypoints.FirstOrDefault();

                XRTwin.Data.SceneEntity entity = m_application.DataModel.GetEntityFromObject(part.gameObject);

                if (m_scene != null)
                    m_scene.Focus(entity, true);
            });
        }

        /// <summary>
        /// Same flow as ConfigurePlacingAction, using the robot-move dialog and the robot coupling
        /// instead of the interest point.
        /// </summary>
        private void ConfigureRobotMoveAction(ScenarioItem p_scenarioItem, XdeAsbRobotMove p_xdeAsbRobotMove = null)
        {
            p_scenarioItem.Settings.onClick.RemoveAllListeners();

            p_scenarioItem.HighlightObject.onClick.RemoveAllListeners();

            p_scenarioItem.HighlightTarget.onClick.RemoveAllListeners();

            if (p_xdeAsbRobotMove == null)
            {
                p_scenarioItem.gameObject.SetActive(false);

                var placingDialog = m_scenarioController.OpenRobotMoveAction();

                placingDialog.StepCreated += (p_robotMove) =>
                {
                    ConfigureRobotMoveAction(p_scenarioItem, p_robotMove);

                    OnDialogClosed(p_robotMove);
                };
                placingDialog.Init(null);
                return;
            }
            else if (p_xdeAsbRobotMove != null)
            {
                p_scenarioItem.ActionName.enabled = true;

                p_scenarioItem.ActionName.SetState(true);

                p_scenarioItem.ActionName.Init(p_xdeAsbRobotMove, Strong.MemberInfo((XdeAsbRobotMove p_action) => p_action.name), string.Empty);

                ConfigureMenu(p_scenarioItem, p_xdeAsbRobotMove);

                p_scenarioItem.gameObject.SetActive(true);
            }

            p_scenarioItem.Settings.onClick.AddListener(() =>
            {
                var l_robotMove = m_scenarioController.OpenRobotMoveAction();

                l_robotMove.PartToPlaceChanged += (p_robotMove) =>
                {
                    ConfigureRobotMoveAction(p_scenarioItem, p_robotMove);

                    bool isComplete = p_robotMove.keypoints.FirstOrDefault() != null &&
                                      p_robotMove.robotCoupling != null;

                    p_scenarioItem.SetWarning = isComplete ? null : m_data.FetchImage(global::XRTwin.Data.ActionType.ROBOTMOVE).warning;
                };

                l_robotMove.PartToPlaceDeleted += (l_xdeAsbPlacing) =>
                {
                    DeleteStep(p_scenarioItem, l_xdeAsbPlacing);
                };

                l_robotMove.Init(p_xdeAsbRobotMove);
            });

            // The object button focuses the robot coupling and is interactable only when one is
            // set.
            p_scenarioItem.HighlightObject.interactable = p_xdeAsbRobotMove.robotCoupling != null;
            p_scenarioItem.HighlightObject.onClick.AddListener(() =>
            {
                XRTwin.Data.SceneEntity entity = m_application.DataModel.GetEntityFromObject(p_xdeAsbRobotMove.robotCoupling.gameObject);

                if (m_scene != null)
                    m_scene.Focus(entity, true);
            });

            p_scenarioItem.HighlightTarget.interactable = p_xdeAsbRobotMove.keypoints.FirstOrDefault() != null;
            p_scenarioItem.HighlightTarget.onClick.AddListener(() =>
            {
                var part = p_xdeAsbRobotMove.keypoints.FirstOrDefault();

                XRTwin.Data.SceneEntity entity = m_application.DataModel.GetEntityFromObject(part.gameObject);

                if (m_scene != null)
                    m_scene.Focus(entity, true);
            });
        }

        /// <summary>
        /// Same create-or-bind flow for media steps, with only a settings button; p_actionType
        /// decides which media dialog opens and is kept for later reconfiguration.
        /// </summary>
        private void ConfigureMediaAction(ScenarioItem p_scenarioItem, IAsbMedia p_asbMedia = null, global::XRTwin.Data.ActionType p_actionType = global::XRTwin.Data.ActionType.MEDIA)
        {
            p_scenarioItem.Settings.onClick.RemoveAllListeners();

            if (p_asbMedia == null)
            {
                p_scenarioItem.gameObject.SetActive(false);

                var mediaDialog = m_scenarioController.OpenMediaActionDialog(p_actionType);

                // The created media reports its XdeAsb step, which is what gets added to the
                // current series.
                mediaDialog.MediaCreated += (l_asbMedia) => 
                {
                    ConfigureMediaAction(p_scenarioItem, l_asbMedia, p_actionType);

                    OnDialogClosed(l_asbMedia.XdeAsb);
                };
                mediaDialog.Init(null);
                return;
            }
            else if (p_asbMedia != null)
            {
                p_scenarioItem.ActionName.enabled = true;

                p_scenarioItem.ActionName.SetState(true);

                p_scenarioItem.ActionName.Init(p_asbMedia as XdeAsbStep, Strong.MemberInfo((XdeAsbStep p_action) => p_action.name), string.Empty);

                ConfigureMenu(p_scenarioItem, p_asbMedia.XdeAsb);

                p_scenarioItem.gameObject.SetActive(true);
            }

            p_scenarioItem.Settings.onClick.AddListener(() =>
            {
                var l_mediaDialog = m_scenarioController.OpenMediaActionDialog(p_actionType);

                l_mediaDialog.MediaCreated += (l_asbMedia) => 
                {
                    ConfigureMediaAction(p_scenarioItem, l_asbMedia , p_actionType);

                    OnDialogClosed(l_asbMedia.XdeAsb);
                };

                l_mediaDialog.MediaDeleted += (p_mediaStep) =>
                {
                    DeleteStep(p_scenarioItem, p_mediaStep.XdeAsb);
                };

                l_mediaDialog.Init(p_asbMedia);
            });
        }

        /// <summary>
        /// Every dialog-created step is added to the series that is current when the dialog reports
        /// it.
        /// </summary>
        private void OnDialogClosed(XdeAsbStep p_action)
        {
            OnActionAdded(p_action, m_stepController.CurrentId);
        }
        
        /// <summary>
        /// Sets the row's icon, optional warning image and displayed number; p_index 3 shows "3.".
        /// </summary>
        private void ConfigureItem(global::XRTwin.Data.ActionType p_actionType, ScenarioItem p_scenarioItem, int p_index , bool p_isMissingData = false)
        {
            XRTwin.Data.ScenarioDataItem scenarioDataItem = new XRTwin.Data.ScenarioDataItem();

            p_scenarioItem.SetImage = m_data.FetchImage(p_actionType).icon;
            // The warning image is cleared when no data is missing, so reused rows do not keep an
            // old warning.
            p_scenarioItem.SetWarning = p_isMissingData ? m_data.FetchImage(p_actionType).warning : null;

            scenarioDataItem.actionType = p_actionType;

            p_scenarioItem.Index = p_index.ToString() + ".";
        }

        /// <summary>
        /// Replaces the row's whole context menu, so calling it again after a state change rebuilds
        /// it from scratch.
        /// </summary>
        private void ConfigureMenu(ScenarioItem p_scenarioItem, XdeAsbStep p_xdeAsbStep)
        {
            p_scenarioItem.ContextMenu = GenerateContextMenu(p_scenarioItem, p_xdeAsbStep).ToArray();
        }

        /// <summary>
        /// Builds "Move to..." entries for each other series (only when there is more than one),
        /// then a Duplicate and a Delete entry.
        /// </summary>
        private List<GARTATRO.RuntimeEditor.MenuItem> GenerateContextMenu(ScenarioItem p_scenarioItem, XdeAsbStep p_xdeAsbStep)
        {
            List<GARTATRO.RuntimeEditor.MenuItem> contextMenu = new List<GARTATRO.RuntimeEditor.MenuItem>();

            // The row's enabled look is reset here from the step's own enabled flag each time the
            // menu is built.
            p_scenarioItem.Enable(p_xdeAsbStep.enabled);

            //Generate move to context menu if have more than one scenario series
            if (m_stepController.Count > 1)
                for (int i = 0; i < m_stepController.Count; i++)
                {
                    // The current series is skipped; with 3 series and CurrentId 1, entries are
                    // built for 0 and 2.
                    if (m_stepController.CurrentId != i)
                    {
                        var info = new GARTATRO.RuntimeEditor.MenuItemInfo
                        {
                            m_path = "Move to.../" + m_stepController.GetDefaultStepName(i),
                            m_isOn = false,
                            m_isVisible = true,
                            m_action = new GARTATRO.RuntimeEditor.MenuItemEvent()
                        };

                        // Copied per iteration because the for-loop variable is shared, and the
                        // delegate would otherwise see its final value.
                        int l_indexToMove = i;
                        info.m_action.AddListener(delegate (GARTATRO.RuntimeEditor.IMenuItem p_data)
                        {
                            MoveTo(p_scenarioItem, p_xdeAsbStep, l_indexToMove);
                        });

                        contextMenu.Add(new GARTATRO.RuntimeEditor.MenuItem() { Info = info });
                    }
                }

            // Duplicate adds a copy of the step to the current series.
            var fullInfo = new GARTATRO.RuntimeEditor.MenuItemInfo
            {
                m_path = "Duplicate",
                m_isOn = false,
                m_isVisible = true,
                m_action = new GARTATRO.RuntimeEditor.MenuItemEvent()
            };
            fullInfo.m_action.AddListener(delegate (GARTATRO.RuntimeEditor.IMenuItem p_data)
            {
                DuplicateStep(p_xdeAsbStep);
            });
            contextMenu.Add(new GARTATRO.RuntimeEditor.MenuItem() { Info = fullInfo });

            // Delete destroys this row and reports the step as deleted.
            var detailInfo = new GARTATRO.RuntimeEditor.MenuItemInfo
            {
                m_path = "Delete",
                m_isOn = false,
                m_isVisible = true,
                m_action = new GARTATRO.RuntimeEditor.MenuItemEvent(),
                m_validate = new GARTATRO.RuntimeEditor.MenuItemValidationEvent()
            };
            detailInfo.m_action.AddListener(delegate (GARTATRO.RuntimeEditor.IMenuItem p_data)
            {
                DeleteStep(p_scenarioItem, p_xdeAsbStep);

            });
            contextMenu.Add(new GARTATRO.RuntimeEditor.MenuItem() { Info = detailInfo });

            return contextMenu;
        }

        /// <summary>
        /// Reports the toggle, rebuilds the menu, then applies p_value last so the row matches the
        /// toggle even if the menu rebuild applied the step's older enabled flag.
        /// </summary>
        private void SwitchEnableStep(bool p_value, XdeAsbStep p_xdeAsbStep, ScenarioItem p_scenarioItem)
        {
            OnSwitchActionEnabled(p_value, p_xdeAsbStep);

            ConfigureMenu(p_scenarioItem, p_xdeAsbStep);

            p_scenarioItem.Enable(p_value);
        }

        /// <summary>
        /// The copy is made before the original is deleted, then added to series id p_index, which
        /// OnActionAdded converts to a depth.
        /// </summary>
        private void MoveTo(ScenarioItem p_scenarioItem, XdeAsbStep p_xdeAsbStep, int p_index)
        {
            if (p_xdeAsbStep != null)
            {
                var actionToMove = m_scenarioController.DuplicateAction(p_xdeAsbStep);

                DeleteStep(p_scenarioItem, p_xdeAsbStep);

                OnActionAdded(actionToMove, p_index);
            }
        }

        /// <summary>
        /// Null steps are ignored; the copy goes to the current series.
        /// </summary>
        private void DuplicateStep(XdeAsbStep p_xdeAsbStep)
        {
            if (p_xdeAsbStep != null)
            {
                var actionToMove = m_scenarioController.DuplicateAction(p_xdeAsbStep);

                OnActionAdded(actionToMove, m_stepController.CurrentId);
            }
        }

        /// <summary>
        /// The row is destroyed here; the step itself is only reported through ActionDeleted.
        /// </summary>
        private void DeleteStep(ScenarioItem p_scenarioItem, XdeAsbStep p_xdeAsbStep)
        {
            Destroy(p_scenarioItem.gameObject);

            OnActionDeleted(p_xdeAsbStep);
        }

        /// <summary>
        /// p_seriesIndex is a controller id, converted to the depth passed to subscribers.
        /// </summary>
        protected virtual void OnActionAdded(XdeAsbStep p_action, int p_seriesIndex)
        {
            int depth = m_stepController.GetDepthForStep(p_seriesIndex);

            // Emptiness is read before Fill below, so subscribers learn whether this add opens a
            // series that had no steps.
            ActionAdded?.Invoke(p_action, depth, m_stepController.IsStepEmpty(p_seriesIndex));

            // Marks the series as holding steps so later adds report it as not empty.
            if (m_stepController.IsStepEmpty(p_seriesIndex))
                m_stepController.Fill(p_seriesIndex);

            // Rebuilds the visible rows of the current series, whichever series received the step.
            RefreshCurrentStepCoroutine();
        }

        /// <summary>
        /// Runs before ActionDeleted is raised, so the series counts still include the step being
        /// removed.
        /// </summary>
        protected virtual void OnActionDeleted(XdeAsbStep p_obj)
        {
            int l_serie = ScenarioManager.GetScenarioSerie(p_obj);

            List<List<XdeAsbStep>> steps = ScenarioManager.GetScenarioSeries(m_scenario);

            // When the step is the only one left in its series, that series is cleared in the
            // controller; a step in no series (-1) skips this.
            if(l_serie != -1 && steps[l_serie].Count ==1)
                m_stepController.Clear(m_stepController.GetStepForDepth(l_serie));


            ActionDeleted?.Invoke(p_obj);
        }

        /// <summary>
        /// Only forwards the change; the step's enabled flag is left to subscribers.
        /// </summary>
        protected virtual void OnSwitchActionEnabled(bool p_value, XdeAsbStep p_action)
        {
            ActionDisabled?.Invoke(p_value, p_action);
        }
    }
}
