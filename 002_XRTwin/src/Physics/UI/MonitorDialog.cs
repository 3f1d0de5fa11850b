/*
 * Shows the current target of the ObjectManager in a dialog and lets the user edit that joint's PD
 * controller through KinematicsManager. Awake finds the manager, and OnEnable subscribes to its
 * target and selection-mode events, so every change redraws the panels from the manager's state.
 * The UI button and field handlers write their values to the manager's current target. Add, remove
 * and mode changes redraw the panels straight away. Position, velocity and gain edits do not
 * redraw, so the fields keep the text that was typed.
 */
using Battlehub.RTEditor;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Studio;
using xde_types.core;

namespace XRTwin.Physics.UI
{
    public class MonitorDialog : GARTATRO.RuntimeEditor.DialogContent
    {
        private ObjectManager m_objectManager;
        /// <summary>
        /// Scale between stored and displayed prismatic values. A stored 0.25 is shown as 250, and
        /// a typed 250 is stored as 0.25. Hinge values are not scaled.
        /// </summary>
        private float m_distanceUnit;
        /// <summary>
        /// Parsing uses Number style with the invariant culture. A decimal must use '.', and ',' is
        /// accepted as a group separator, so "1,000.5" parses as 1000.5.
        /// </summary>
        private NumberStyles m_numberStyle;
        private CultureInfo m_cultureInfo;

        // Controller UI References
        [SerializeField] private GameObject m_targetPanel = null;
        [SerializeField] private GameObject m_controllerPanel = null;
        [SerializeField] private GameObject m_controllerNonePanel = null;
        [SerializeField] private GameObject m_controllerValidPanel = null;
        [SerializeField] private GameObject m_controllerPositionPanel = null;
        [SerializeField] private GameObject m_controllerPositionHingePanel = null;
        [SerializeField] private GameObject m_controllerPositionPrismaticPanel = null;
        [SerializeField] private GameObject m_controllerVelocityPanel = null;
        [SerializeField] private GameObject m_controllerVelocityHingePanel = null;
        [SerializeField] private GameObject m_controllerVelocityPrismaticPanel = null;

        [SerializeField] private Text m_targetName = null;
        [SerializeField] private Text m_targetInfo = null;

        [SerializeField] private Dropdown m_controllerMode = null;
        [SerializeField] private InputField m_desiredPositionValueHinge = null;
        [SerializeField] private InputField m_desiredPositionValuePrismatic = null;
        [SerializeField] private InputField m_proportionalGainValue = null;
        [SerializeField] private InputField m_desiredVelocityValueHinge = null;
        [SerializeField] private InputField m_desiredVelocityValuePrismatic = null;
        [SerializeField] private InputField m_derivedGainValue = null;
        
        /// <summary>
        /// Awake runs before OnEnable, so the manager is found before OnEnable subscribes to its
        /// events.
        /// </summary>
        private void Awake()
        {
            m_objectManager = FindObjectOfType<ObjectManager>();
            m_distanceUnit = 1000.0F;
            m_numberStyle = NumberStyles.Number;
            m_cultureInfo = CultureInfo.InvariantCulture;
        }

        void OnEnable()
        {
            m_objectManager.TargetChanged += RefreshPanels;
            m_objectManager.SelectionModeChanged += RefreshSelectionMode;
            // Redraws once on enable, because the target may have changed while the dialog was
            // hidden and no event was received.
            RefreshPanels();
        }

        void OnDisable()
        {
            // Removes the handlers that OnEnable added, so a later re-enable does not attach them
            // twice.
            m_objectManager.TargetChanged -= RefreshPanels;
            m_objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        protected override void InitDialog()
        {
            // Configures the host dialog as a single "Close" button, with the OK button shown and
            // Cancel hidden.
            m_parent.OkText = "Close";
            m_parent.IsOkVisible = true;
            m_parent.IsCancelVisible = false;
        }

        private void RefreshSelectionMode()
        {
            RefreshPanels();
        }

        private void RefreshPanels()
        {
            RefreshPanels(m_objectManager.CurrentTarget, m_objectManager.SecondaryTarget, m_objectManager.SelectMode);
        }

        private void RefreshPanels(Transform p_target, Transform p_secondaryTarget, ObjectManager.SelectionMode p_selectionMode)
        {
            RefreshTargetPanel(p_target, p_selectionMode);
            RefreshControllerPanel(p_target, p_selectionMode);
        }
        
        private void RefreshTargetPanel(Transform p_target, ObjectManager.SelectionMode p_selectionMode)
        {
            // In any selection mode other than Default, the panel stays visible and the early
            // return leaves the name and info text as they were.
            if (p_selectionMode != ObjectManager.SelectionMode.Default)
            {
                m_targetPanel.SetActive(true);
                return;
            }

            m_targetPanel.SetActive(p_target != null);
            m_targetName.text = (p_target == null) ? "" : p_target.name;
            // The warning text is cleared only when the target is a unit joint, and it is shown
            // otherwise, including when there is no target.
            m_targetInfo.text = KinematicsManager.IsPartUnitJoint(p_target) ? "" : "Target must be either REVOLUTE or PRISMATIC to enable controller functionalities";
        }

        private void RefreshControllerPanel(Transform p_target, ObjectManager.SelectionMode p_selectionMode)
        {
            // Outside Default selection mode, all controller editing is hidden.
            if (p_selectionMode != ObjectManager.SelectionMode.Default)
            {
                m_controllerPanel.SetActive(false);
                return;
            }

            m_controllerPanel.SetActive(KinematicsManager.IsPartUnitJoint(p_target));
            
            // The none and valid panels are mutually exclusive, so exactly one of them is shown
            // for a joint target.
            bool isControllerValid = KinematicsManager.IsPartControllerValid(p_target, out XdeUnitJointPDController controller);
            m_controllerNonePanel.SetActive(!isControllerValid);
            m_controllerValidPanel.SetActive(isControllerValid);

            var mode = KinematicsManager.GetPartControllerMode(p_target);
            // The dropdown index is the coupling_mode value cast to int, so the dropdown's options
            // must be in the enum's order.
            m_controllerMode.value = (int)mode;

            // POSITION_VELOCITY turns on both the position and the velocity panels.
            m_controllerPositionPanel.SetActive(mode == coupling_mode.POSITION || mode == coupling_mode.POSITION_VELOCITY);
            m_controllerVelocityPanel.SetActive(mode == coupling_mode.VELOCITY || mode == coupling_mode.POSITION_VELOCITY);
            m_proportionalGainValue.text = KinematicsManager.GetPartControllerProportionalGain(p_target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            m_derivedGainValue.text = KinematicsManager.GetPartControllerDerivedGain(p_target).ToString(CultureInfo.InvariantCulture.NumberFormat);

            var partType = KinematicsManager.GetPartType(p_target);

            // Each sub-panel is chosen by part type. A part that is neither HINGE nor PRISMATIC
            // shows no value fields.
            m_controllerPositionHingePanel.SetActive(partType == KinematicsManager.PartType.HINGE);
            m_controllerPositionPrismaticPanel.SetActive(partType == KinematicsManager.PartType.PRISMATIC);
            m_controllerVelocityHingePanel.SetActive(partType == KinematicsManager.PartType.HINGE);
            m_controllerVelocityPrismaticPanel.SetActive(partType == KinematicsManager.PartType.PRISMATIC);

            // Both the prismatic and hinge fields are filled regardless of part type, and only the
            // pair matching the part type is visible. Prismatic values are multiplied by
            // m_distanceUnit for display.
            m_desiredPositionValuePrismatic.text = (m_distanceUnit * KinematicsManager.GetPartControllerDesiredPosition(p_target)).ToString(CultureInfo.InvariantCulture.NumberFormat);
            m_desiredVelocityValuePrismatic.text = (m_distanceUnit * KinematicsManager.GetPartControllerDesiredVelocity(p_target)).ToString(CultureInfo.InvariantCulture.NumberFormat);

            m_desiredPositionValueHinge.text = KinematicsManager.GetPartControllerDesiredPosition(p_target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            m_desiredVelocityValueHinge.text = KinematicsManager.GetPartControllerDesiredVelocity(p_target).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void OnAddController()
        {
            // The controller is added to the manager's current target, not to a value cached by
            // the dialog.
            KinematicsManager.AddControllerToTarget(m_objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnRemoveController()
        {
            KinematicsManager.RemoveControllerFromTarget(m_objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnSetControllerMode()
        {
            // This is the reverse of the cast in RefreshControllerPanel: the dropdown index
            // becomes the coupling mode.
            KinematicsManager.SetTargetControllerMode(m_objectManager.CurrentTarget, (coupling_mode)m_controllerMode.value);
            RefreshPanels();
        }

        public void OnSetControllerDesiredPositionHinge()
        {
            // If the text does not parse, the call does nothing and the controller keeps its
            // previous value.
            if (double.TryParse(m_desiredPositionValueHinge.text, m_numberStyle, m_cultureInfo, out double desiredPosition))
            {
                KinematicsManager.SetTargetControllerDesiredPosition(m_objectManager.CurrentTarget, desiredPosition);
            }
        }

        public void OnSetControllerDesiredPositionPrismatic()
        {
            if (double.TryParse(m_desiredPositionValuePrismatic.text, m_numberStyle, m_cultureInfo, out double desiredPosition))
            {
                // The typed prismatic value is divided by m_distanceUnit to undo the display
                // scaling. For example, 500 is stored as 0.5.
                KinematicsManager.SetTargetControllerDesiredPosition(m_objectManager.CurrentTarget, desiredPosition / m_distanceUnit);
            }
        }

        public void OnSetControllerDesiredVelocityHinge()
        {
            if (double.TryParse(m_desiredVelocityValueHinge.text, m_numberStyle, m_cultureInfo, out double desiredVelocity))
            {
                KinematicsManager.SetTargetControllerDesiredVelocity(m_objectManager.CurrentTarget, desiredVelocity);
            }
        }

        public void OnSetControllerDesiredVelocityPrismatic()
        {
            if (double.TryParse(m_desiredVelocityValuePrismatic.text, m_numberStyle, m_cultureInfo, out double desiredVelocity))
            {
                // Velocity uses the same scaling as position, so a typed 20 is stored as 0.02.
                KinematicsManager.SetTargetControllerDesiredVelocity(m_objectManager.CurrentTarget, desiredVelocity / m_distanceUnit);
            }
        }

        public void OnSetControllerProportionalGain()
        {
            if (double.TryParse(m_proportionalGainValue.text, m_numberStyle, m_cultureInfo, out double proportionalGain))
            {
                // Gains are passed through unscaled for both hinge and prismatic joints.
                KinematicsManager.SetTargetControllerProportionalGain(m_objectManager.CurrentTarget, proportionalGain);
            }
        }

        public void OnSetControllerDerivedGain()
        {
            if (double.TryParse(m_derivedGainValue.text, m_numberStyle, m_cultureInfo, out double derivedGain))
            {
                KinematicsManager.SetTargetControllerDerivedGain(m_objectManager.CurrentTarget, derivedGain);
            }
        }
    }
}
