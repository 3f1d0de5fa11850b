/*
 * Edits one robot move step, which pairs a robot coupling, chosen through the part it sits on,
 * with a target key point. Init builds a TargetPointHandler from the step's coupling transform and
 * first key point, and binds the part and target editors to it. It also creates a scratch robot
 * move step so AddTarget can create a key point before the real step is touched. Handler events
 * set flags while the dialog is open; OnClosed turns them into ScenarioController calls and public
 * events, then hands the scratch step to DeleteStep. A part without an XdeCartesianPDcoupling gets
 * the coupling returned by CreateRobotCoupling.
 */
using XRTwin.Data;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using UnityEngine.UI;
using RalmeTor.Assembly;

namespace XRTwin.UI
{
    using System;
    using System.Linq;
    using UnityEngine;
    using XRTwin.Physics.UI;

    /// <summary>
    /// Dialog when editing a robot move step
    /// </summary>
    /// <seealso cref="LS.RuntimeEditor.DialogContent" />
    public class RobotMoveDialog : DialogContent
    {

        /// <summary>
        /// Invoked without a null check in OnClosed, so it must be assigned before the dialog
        /// closes.
        /// </summary>
        public System.Action<XdeAsbRobotMove> DeleteStep;

        private ScenarioController m_scenarioController;
        private XdeAsbRobotMove m_moveStep;
        private XdeAsbRobotMove m_stepForKeypointInstantiation;

        public ScenarioController ScenarioController
        {
            set
            {
                m_scenarioController = value;
            }
        }

        [SerializeField] private ObjectEditor m_partToPlace;
        [SerializeField] private ObjectEditor m_targetKeyPoint;
        [SerializeField] private Button m_addTarget;

        private TargetPointHandler m_pointHandler;
        private bool m_stepCreated;
        private bool m_partChanged;
        private bool m_targetChanged;
        private bool m_partRemoved;

        public event System.Action<XdeAsbRobotMove> StepCreated;
        public event System.Action<XdeAsbRobotMove> PartToPlaceChanged;
        public event System.Action<XdeAsbRobotMove> PartToPlaceDeleted;

        protected override void Start()
        {
            base.Start();
            m_addTarget.onClick.AddListener(AddTarget);
        }

        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.OkText = "Done";
            m_parent.OkAction = (sender, agrs) => { };
            m_parent.IsCancelVisible = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            m_addTarget.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Initializes the dialog box with or without a <see cref="XdeAsbRobotMove"/> step.
        /// A new step is created if the argument is null.
        /// </summary>
        /// <param name="p_xdeAsbRobotMove">The xde robot move step.</param>
        public void Init(XdeAsbRobotMove p_xdeAsbRobotMove = null)
        {
            // ScenarioController must already be set, because the scratch action is requested here
            // on every Init.
            m_stepCreated = p_xdeAsbRobotMove == null;
            m_moveStep = p_xdeAsbRobotMove;
            m_stepForKeypointInstantiation = m_scenarioController.CreateEmptyAction<XdeAsbRobotMove>();

            if (m_moveStep == null)
            {
                m_pointHandler = new TargetPointHandler();
            }
            else
            {
                // An existing step with no coupling or no key points leaves the matching handler
                // value null.
                m_pointHandler = new TargetPointHandler(
                    m_moveStep.robotCoupling != null ? m_moveStep.robotCoupling.transform : null,
                    m_moveStep.keypoints.FirstOrDefault() != null ? m_moveStep.keypoints.FirstOrDefault()?.transform : null,
                                                       m_moveStep);
            }

            m_partToPlace.Init(m_pointHandler, Strong.MemberInfo((TargetPointHandler p_targetPointHandler) => p_targetPointHandler.PartToPlace), string.Empty);
            m_targetKeyPoint.Init(m_pointHandler, Strong.MemberInfo((TargetPointHandler p_targetPointHandler) => p_targetPointHandler.Target), string.Empty);

            Closed += OnClosed;
            m_pointHandler.PartToPlaceChanged += OnPartToPlaceChanged;
            m_pointHandler.TargetChanged += OnTargetChanged;

            // Add target starts disabled unless a part is set and no target exists; Unity's bool
            // conversion also counts destroyed objects as missing.
            if (!m_pointHandler.PartToPlace || m_pointHandler.Target)
            {
                m_addTarget.interactable = false;
            }
        }

        /// <summary>
        /// Handler callback for the chosen part; the overload taking a step raises the public event
        /// instead. Setting a part cancels a pending removal and clearing it cancels a pending
        /// change, and the button is enabled exactly when a part is set.
        /// </summary>
        private void OnPartToPlaceChanged(UnityEngine.Transform p_robotCoupling)
        {
            if (p_robotCoupling != null)
            {
                m_partChanged = true;
                m_partRemoved = false;
            }
            else
            {
                m_partChanged = false;
                m_partRemoved = true;
            }
            m_addTarget.interactable = p_robotCoupling;
        }

        private void OnTargetChanged(UnityEngine.Transform p_target)
        {
            if (p_target != null)
            {
                m_targetChanged = true;
            }
            else
            {
                m_targetChanged = false;
            }
            // Clearing the target re-enables the button even with no part chosen; AddTarget then
            // does nothing because of its null check.
            m_addTarget.interactable = !p_target;
        }

        /// <summary>
        /// Only the first matching flag is applied: creation, part change (with any target change),
        /// target change, removal.
        /// </summary>
        private void OnClosed(DialogContent p_obj)
        {
            if (m_stepCreated)
            {
                // A new step needs both a part and a target; with either missing, nothing is
                // created and no event is raised.
                if (m_pointHandler.PartToPlace != null && m_pointHandler.Target != null)
                {
                    var step = m_scenarioController.CreateRobotMoveAction(m_pointHandler.PartToPlace);
                    m_scenarioController.BindRobotMoveTarget(step, m_pointHandler.Target);
                    OnStepCreated(step);
                }
            }
            else if (m_partChanged)
            {
                // An existing XdeCartesianPDcoupling on the new part is reused; only when none is
                // found, or it was destroyed, is the value returned by CreateRobotCoupling for the
                // part used instead.
                m_moveStep.robotCoupling = m_pointHandler.PartToPlace.GetComponent<RalmeTor.Core.XdeCartesianPDcoupling>();
                if (!m_moveStep.robotCoupling)
                {
                    m_moveStep.robotCoupling = m_scenarioController.CreateRobotCoupling(m_pointHandler.PartToPlace);
                }
                if (m_targetChanged)
                {
                    m_scenarioController.BindRobotMoveTarget(m_moveStep, m_pointHandler.Target);
                }
                OnPartToPlaceChanged(m_moveStep);
            }
            else if (m_targetChanged)
            {
                // Only the target changed: the step keeps its coupling and is rebound, and
                // listeners get PartToPlaceChanged just as for a part change.
                m_scenarioController.BindRobotMoveTarget(m_moveStep, m_pointHandler.Target);
                OnPartToPlaceChanged(m_moveStep);
            }
            else if (m_partRemoved)
            {
                OnPartToPlaceDeleted(m_moveStep);
            }

            Closed -= OnClosed;
            m_pointHandler.PartToPlaceChanged -= OnPartToPlaceChanged;

            //Delete step that is temporarily used to instanciate the target point.   
            m_stepForKeypointInstantiation.keypoints.Clear();
            DeleteStep(m_stepForKeypointInstantiation);
        }

        /// <summary>
        /// Adds the target key point under the selected part.
        /// Diables the dropdown button to prevent additional target points under the same parent.
        /// </summary>
        private void AddTarget()
        {

            if (m_pointHandler.PartToPlace != null)
            {
                // The scratch step gets the part's coupling, created if missing, so it can carry
                // the new key point before the edited step is touched; OnClosed later binds that
                // point to the real step through BindRobotMoveTarget.
                m_stepForKeypointInstantiation.robotCoupling = m_pointHandler.PartToPlace.GetComponent<RalmeTor.Core.XdeCartesianPDcoupling>();
                if (!m_stepForKeypointInstantiation.robotCoupling)
                {
                    m_stepForKeypointInstantiation.robotCoupling = m_scenarioController.CreateRobotCoupling(m_pointHandler.PartToPlace);
                }
                // PartToPlace is already a Transform, so .transform returns the same object. The
                // new key point's handler is reset to defaults before its transform becomes this
                // dialog's target.
                TargetEntity keyPoint = m_scenarioController.CreateRobotMoveTarget(m_stepForKeypointInstantiation, m_pointHandler.PartToPlace.transform);
                keyPoint.TargetPointHandler.SetDefaultValues();
                m_pointHandler.Target = keyPoint.ScenePart.transform;
            }
        }

        private void OnStepCreated(XdeAsbRobotMove p_obj)
        {
            StepCreated?.Invoke(p_obj);
        }

        private void OnPartToPlaceDeleted(XdeAsbRobotMove p_obj)
        {
            PartToPlaceDeleted?.Invoke(p_obj);
        }

        private void OnPartToPlaceChanged(XdeAsbRobotMove p_moveStep)
        {
            PartToPlaceChanged?.Invoke(p_moveStep);
        }
    }
}
