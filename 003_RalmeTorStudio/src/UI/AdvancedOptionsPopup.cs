using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Assembly;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    /// <summary>
    /// Popup that edits gizmo snapping thresholds and LOD culling, and shows or hides objects,
    /// keypoints and targets. Each field is refreshed from its manager on enable, and each edit is
    /// written back as it happens.
    /// </summary>
    public class AdvancedOptionsPopup : Popup
    {
        private ObjectManager objectManager;
        private ScenarioManager scenarioManager;
        private PhysicsEngineSettings physicsSettings;
        private GizmoManager gizmoManager;
        private XdeScene xdeScene;

        private Toggle useThresholds;
        private InputField translationThresholdValue;
        private InputField rotationThresholdValue;
        private InputField scaleThresholdValue;

        private Slider lodSlider;
        private Text lodValue;

        private GameObject showAllButton;
        private GameObject showAllLabel;

        private GameObject showTargetsPanel;

        /// <summary>
        /// Distances are shown in the fields multiplied by this factor and divided by it again when
        /// read back. A stored translation threshold of 0.005 shows as "5", and typing "5" stores
        /// 0.005. Rotation is not scaled.
        /// </summary>
        private float distanceUnit = 1000;
        /// <summary>
        /// Number style and invariant culture used when parsing, matching the invariant formatting
        /// in the setters. With these, "0.5" parses the same on every system locale, while "0,5"
        /// reads the comma as a group separator and gives 5.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// Retrieves components of the advanced options popup.
        /// </summary>
        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();
            physicsSettings = FindObjectOfType<PhysicsEngineSettings>();
            gizmoManager = FindObjectOfType<GizmoManager>();
            xdeScene = FindObjectOfType<XdeScene>();
            // The child names must match the prefab hierarchy. If a child is missing,
            // transform.Find returns null and the following GetComponent throws here.
            useThresholds = transform.Find("UseThresholds").GetComponent<Toggle>();
            translationThresholdValue = transform.Find("TranslationThresholdValue").GetComponent<InputField>();
            rotationThresholdValue = transform.Find("RotationThresholdValue").GetComponent<InputField>();
            scaleThresholdValue = transform.Find("ScaleThresholdValue").GetComponent<InputField>();
            lodSlider = transform.Find("LODSlider").GetComponent<Slider>();
            lodValue = transform.Find("LODValue").GetComponent<Text>();
            showAllButton = transform.Find("ShowAllButton").gameObject;
            showAllLabel = transform.Find("ShowAllLabel").gameObject;
            showTargetsPanel = transform.Find("ShowTargets").gameObject;
        }

        /// <summary>
        /// When enabling, attach the observer and refreshes the display of the pop-up window.
        /// </summary>
        void OnEnable()
        {
            // Subscribing only when the scene exists allows for a missing XdeScene. The state
            // refresh below is guarded the same way.
            if (xdeScene != null)
            {
                xdeScene.SimulationStateChangedEvent += RefreshSimulationState;
            }
            // Refreshes run on every enable because the managers can change while the popup is
            // hidden. The popup only pushes values on edits and is never notified of outside
            // changes.
            RefreshGizmoThresholds();
            RefreshLODCullingThreshold();
            // Sets the show-all controls at once, since the event only fires on the next state
            // change.
            if (xdeScene != null)
            {
                RefreshSimulationState(xdeScene.SimulationState);
            }
            RefreshShowTargets();
        }

        /// <summary>
        /// When disabling, detaches the observer.
        /// </summary>
        void OnDisable()
        {
            if (xdeScene != null)
            {
                // Must mirror the subscription in OnEnable. Otherwise a disabled popup keeps
                // receiving state changes, and repeated enables add duplicate handlers.
                xdeScene.SimulationStateChangedEvent -= RefreshSimulationState;
            }
        }

        #region Refreshes

        /// <summary>
        /// Refreshes the slider position of the lod culling threshold parameter.
        /// </summary>
        private void RefreshLODCullingThreshold()
        {
            SetLODCullingThreshold(objectManager.LodCullingThreshold);
        }

        /// <summary>
        /// Sets the value of the slider for the lod culling threshold parameter.
        /// </summary>
        /// <param name="value">New value</param>
        private void SetLODCullingThreshold(float value)
        {
            // The slider works in hundredths of the threshold. A threshold of 0.25 puts the slider
            // at 25, and OnChangeLODCullingThreshold divides by 100 again.
            lodSlider.value = value * 100;
        }

        /// <summary>
        /// Refreshes all the parameters of the gizmo thresholds.
        /// </summary>
        private void RefreshGizmoThresholds()
        {
            SetUseThresholds(gizmoManager.GizmoUseThresholds);
            SetTranslationThreshold(gizmoManager.GizmoTranslationThreshold);
            SetRotationThreshold(gizmoManager.GizmoRotationThreshold);
            SetScaleThreshold(gizmoManager.GizmoScaleThreshold);
        }

        /// <summary>
        /// Sets the setting about thresholds.
        /// </summary>
        /// <param name="use">New value</param>
        private void SetUseThresholds(bool use)
        {
            useThresholds.isOn = use;
        }

        /// <summary>
        /// Sets the value of the translation threshold parameter.
        /// </summary>
        /// <param name="value">New value</param>
        private void SetTranslationThreshold(float value)
        {
            // Invariant formatting keeps the dot decimal separator so that the invariant parse in
            // OnChangeTranslationThreshold reads the same text back.
            translationThresholdValue.text = (distanceUnit * value).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Sets the value of the rotation threshold parameter.
        /// </summary>
        /// <param name="value">New value</param>
        private void SetRotationThreshold(float value)
        {
            rotationThresholdValue.text = value.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Sets the value of the scale threshold parameter.
        /// </summary>
        /// <param name="value">New value</param>
        private void SetScaleThreshold(float value)
        {
            scaleThresholdValue.text = (distanceUnit * value).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Refreshes the state of the physics solver.
        /// </summary>
        /// <param name="state">New physics solver state</param>
        private void RefreshSimulationState(SIMULATION_STATE state)
        {
            // Showing all objects is only offered while the simulation is inactive. Any other
            // state hides both the button and its label.
            showAllButton.SetActive(state == SIMULATION_STATE.SIMULATION_INACTIVE);
            showAllLabel.SetActive(state == SIMULATION_STATE.SIMULATION_INACTIVE);
        }

        /// <summary>
        /// Refreshes the show targets panel.
        /// </summary>
        private void RefreshShowTargets()
        {
            // The targets panel appears only in simulation mode (where assembly scenarios run) and only when at least one outline
            // component exists under the scene objects. Otherwise there are no targets to show.
            bool valid = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION &&
                objectManager.sceneObjects.GetComponentInChildren<XdeAsbOutline>() != null;

            showTargetsPanel.SetActive(valid);
        }

        #endregion

        #region Hierarchy

        /// <summary>
        /// Calls the ObjectManager to delete all the measurement displayers in the scene.
        /// </summary>
        public void OnDeleteAllMeasures()
        {
            objectManager.DeleteAllMeasures();
        }

        /// <summary>
        /// Calls the ObjectManager to show all the targets deactivated in the scene.
        /// </summary>
        public void OnShowAllObjects()
        {
            objectManager.ShowAll();
        }

        #endregion

        #region Options

        /// <summary>
        /// Performs an action on modifying the LOD threshold parameter.
        /// </summary>
        public void OnChangeLODCullingThreshold()
        {
            // This label uses current-culture formatting, unlike the threshold fields. It is
            // display only and is never parsed back.
            lodValue.text = (lodSlider.value / 100).ToString();
            objectManager.LodCullingThreshold = lodSlider.value / 100;
        }

        /// <summary>
        /// Performs an action on modifying the use of gizmo thresholds.
        /// </summary>
        public void OnChangeUseThresholds()
        {
            gizmoManager.GizmoUseThresholds = useThresholds.isOn;
        }

        /// <summary>
        /// Performs an action on modifying the translation threshold of the gizmos.
        /// </summary>
        public void OnChangeTranslationThreshold()
        {
            // Text that does not parse is ignored and leaves the stored threshold unchanged. A
            // blank or partly typed field therefore keeps the last valid value.
            if (float.TryParse(translationThresholdValue.text, numberStyle, cultureInfo, out float res))
            {
                gizmoManager.GizmoTranslationThreshold = res / distanceUnit;
            }
        }

        /// <summary>
        /// Performs an action on modifying the rotation threshold of the gizmos.
        /// </summary>
        public void OnChangeRotationThreshold()
        {
            if (float.TryParse(rotationThresholdValue.text, numberStyle, cultureInfo, out float res))
            {
                gizmoManager.GizmoRotationThreshold = res;
            }
        }

        /// <summary>
        /// Performs an action on modifying the scale threshold of the gizmos.
        /// </summary>
        public void OnChangeScaleThreshold()
        {
            if (float.TryParse(scaleThresholdValue.text, numberStyle, cultureInfo, out float res))
            {
                gizmoManager.GizmoScaleThreshold = res / distanceUnit;
            }
        }

        /// <summary>
        /// Calls the ScenarioManager to show all the keypoints in the scene.
        /// </summary>
        public void OnShowKeypoints()
        {
            scenarioManager.ShowAllKeypoints(true);
        }

        /// <summary>
        /// Calls the ScenarioManager to hide all the keypoints in the scene.
        /// </summary>
        public void OnHideKeypoints()
        {
            scenarioManager.ShowAllKeypoints(false);
        }

        /// <summary>
        /// Calls the ScenarioManager to show all the target scenarios in the scene.
        /// </summary>
        public void OnShowTargets()
        {
            scenarioManager.ShowTargets(true);
        }

        /// <summary>
        /// Calls the ScenarioManager to hide all the target scenarios in the scene.
        /// </summary>
        public void OnHideTargets()
        {
            scenarioManager.ShowTargets(false);
        }

        #endregion
    }
}
