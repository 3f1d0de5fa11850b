/*
 * Edits one placing step, which pairs a part to place with a target key point. Init builds a
 * TargetPointHandler, from the step's first interest point and first key point when editing, and
 * binds the part and target editors to it. It also creates a scratch placing step used only so
 * that AddTarget can create a key point under the chosen part. Handler events set flags while the
 * dialog is open, and OnClosed turns them into ScenarioController calls and StepCreated,
 * PartToPlaceChanged or PartToPlaceDeleted events, then discards the scratch step through the
 * DeleteStep callback. ScenarioController must be set before Init, which already calls it.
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
    /// Dialog when editing a placing step
    /// </summary>
    /// <seealso cref="LS.RuntimeEditor.DialogContent" />
    public class PlacingDialog : DialogContent
    {

        /// <summary>
        /// Must be assigned before the dialog closes: OnClosed invokes it without a null check,
        /// which throws NullReferenceException when it is unset.
        /// </summary>
        public System.Action<RalmeTor.Assembly.XdeAsbPlacing> DeleteStep;

        private ScenarioController m_scenarioController;
        private XdeAsbPlacing m_placingStep;
        private XdeAsbPlacing m_stepForKeypointInstanciation;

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

        public event System.Action<XdeAsbPlacing> StepCreated;
        public event System.Action<XdeAsbPlacing> PartToPlaceChanged;
        public event System.Action<XdeAsbPlacing> PartToPlaceDeleted;

        protected override void Start()
        {
            base.Start();
            // The button listener is added here and removed in OnDestroy; the handler and Closed
            // subscriptions are made in Init instead.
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
        /// Initializes the dialog box with or without a <see cref="XdeAsbPlacing"/> step.
        /// A new step is create if the argument is null.
        /// </summary>
        /// <param name="p_xdeAsbPlacing">The xde asb placing.</param>
        public void Init(XdeAsbPlacing p_xdeAsbPlacing = null)
        {
            // A new step is only created at close, but the scratch action is created on every
            // Init, whether or not a target is ever added.
            m_stepCreated = p_xdeAsbPlacing == null;
            m_placingStep = p_xdeAsbPlacing;
            m_stepForKeypointInstanciation = m_scenarioController.CreateEmptyAction<XdeAsbPlacing>();

            if (m_placingStep == null)
            {
                m_pointHandler = new TargetPointHandler();
            }
            else
            {
                // An existing step with no interest points or no key points gives the handler a
                // null part or target; the step itself is passed along as well.
                m_pointHandler = new TargetPointHandler(
                                                        m_placingStep.interestPoints.FirstOrDefault() != null ? m_placingStep.interestPoints.FirstOrDefault()?.transform : null,
                                                        m_placingStep.keypoints.FirstOrDefault() != null ? m_placingStep.keypoints.FirstOrDefault()?.transform : null,
                                                        m_placingStep);
            }

            m_partToPlace.Init(m_pointHandler, Strong.MemberInfo((TargetPointHandler p_targetPointHandler) => p_targetPointHandler.PartToPlace), string.Empty);
            m_targetKeyPoint.Init(m_pointHandler, Strong.MemberInfo((TargetPointHandler p_targetPointHandler) => p_targetPointHandler.Target), string.Empty);

            Closed += OnClosed;
            m_pointHandler.PartToPlaceChanged += OnPartToPlaceChanged;
            m_pointHandler.TargetChanged += OnTargetChanged;

            // Add target starts enabled only when a part is chosen and no target exists yet;
            // Unity's bool conversion also treats a destroyed Transform as absent.
            if (!m_pointHandler.PartToPlace || m_pointHandler.Target)
            {
                m_addTarget.interactable = false;
            }
        }

        /// <summary>
        /// Handler callback, distinct from the overload taking a step, which raises the public
        /// event. Choosing a part cancels a pending removal and clearing it cancels a pending
        /// change; the button follows whether a part is set.
        /// </summary>
        private void OnPartToPlaceChanged(Transform p_partToPlace)
        {
            if (p_partToPlace != null)
            {

                m_partChanged = true;
                m_partRemoved = false;
            }
            else
            {
                m_partChanged = false;
                m_partRemoved = true;
            }
            m_addTarget.interactable = p_partToPlace;
        }

        private void OnTargetChanged(Transform p_target)
        {
            if (p_target != null)
            {
                m_targetChanged = true;
            }
            else
            {
                m_targetChanged = false;
            }
            // The button is enabled whenever the target is cleared, even with no part chosen;
            // AddTarget's null check then makes a click do nothing.
            m_addTarget.interactable = !p_target;
        }

        private void OnClosed(DialogContent p_obj)
        {
            // The flags are checked in priority order: creation, then part change (with any target
            // change), then target change, then removal; only the first that holds is applied.
            if (m_stepCreated)
            {
                // A new step with only a part, or only a target, is dropped without raising any
                // event.
                if (m_pointHandler.PartToPlace != null && m_pointHandler.Target != null)
                {
                    var step = m_scenarioController.CreatePlacingAction(m_pointHandler.PartToPlace);
                    m_scenarioController.BindPlacingTarget(step, m_pointHandler.Target);
                    OnStepCreated(step);
                }
            }
            else if (m_partChanged)
            {
                // The step's interest points are reduced to the part's XdeAsbPart component, which
                // GetComponent returns as null when the part has none.
                m_placingStep.interestPoints.Clear();
                m_placingStep.interestPoints.Add(m_pointHandler.PartToPlace.GetComponent<XdeAsbPart>());
                if (m_targetChanged)
                {
                    m_scenarioController.BindPlacingTarget(m_placingStep, m_pointHandler.Target);
                }
                OnPartToPlaceChanged(m_placingStep);
            }
            else if (m_targetChanged)
            {
                m_scenarioController.BindPlacingTarget(m_placingStep, m_pointHandler.Target);
                OnPartToPlaceChanged(m_placingStep);
            }
            else if (m_partRemoved)
            {
                OnPartToPlaceDeleted(m_placingStep);
            }

            Closed -= OnClosed;
            m_pointHandler.PartToPlaceChanged -= OnPartToPlaceChanged;

            //Delete step that is temporarily used to instanciate the target point.   
            m_stepForKeypointInstanciation.keypoints.Clear();
            DeleteStep(m_stepForKeypointInstanciation);
            // References are cleared so that the closed dialog holds no handler or steps.
            m_stepForKeypointInstanciation = null;
            m_pointHandler = null;
            m_placingStep = null;
        }

        /// <summary>
        /// Adds the target key point under the selected part.
        /// Diables the dropdown button to prevent additional target points under the same parent.
        /// </summary>
        private void AddTarget()
        {
            // The scratch step, not the edited one, carries the chosen part as its only interest
            // point into CreatePlacingTarget, so the edited step is left untouched until OnClosed
            // binds the target. The new point's transform then becomes the handler's Target, which
            // the target editor is bound to.
            if (m_pointHandler.PartToPlace != null)
            {
                m_stepForKeypointInstanciation.interestPoints.Clear();
                m_stepForKeypointInstanciation.interestPoints.Add(m_pointHandler.PartToPlace.GetComponent<XdeAsbPart>());
                TargetEntity keyPoint = m_scenarioController.CreatePlacingTarget(m_stepForKeypointInstanciation, m_pointHandler.PartToPlace);
                m_pointHandler.Target = keyPoint.ScenePart.transform;
            }
        }

        private void OnStepCreated(XdeAsbPlacing p_obj)
        {
            StepCreated?.Invoke(p_obj);
        }

        private void OnPartToPlaceDeleted(XdeAsbPlacing p_obj)
        {
            PartToPlaceDeleted?.Invoke(p_obj);
        }

        private void OnPartToPlaceChanged(XdeAsbPlacing p_placingStep)
        {
            PartToPlaceChanged?.Invoke(p_placingStep);
        }
    }
}
