/*
 * Inspector panel for target points: it binds editors to the TargetPointHandler of the first
 * selected target and lists the scenario actions that use the first passed entity as their target.
 * Activation picks either a trajectory group (linear and angular speed) or an action group (snap
 * and weld) from IsRobotAction, then binds distance and orientation. The orientation value
 * decides, through InitProperties, which two angle rows are shown and which handler angle each row
 * edits. The action list is rebuilt on activation and on each ActionAdded event from the scenario
 * controller until deactivation unsubscribes.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using XRTwin.Physics.UI;
using XRTwin.UI.Inspector;

namespace XRTwin
{
    public class TargetComponent : InspectorEditor
    {
        [SerializeField] private XRApplication m_application;

        [SerializeField] private GameObject m_targetOf;
        [SerializeField] private Transform m_holder;
        
        [SerializeField] private GameObject m_trajectoryHolder;

        [SerializeField] private FloatEditor m_linearSpeed;
        [SerializeField] private FloatEditor m_angularSpeed;
        [SerializeField] private FloatEditor m_distance;
        [SerializeField] private EnumEditor m_orientation;
        [SerializeField] private GameObject m_xAnglegb;
        [SerializeField] private FloatEditor m_xAngle;
        [SerializeField] private BoolEditor m_xSymmetry;
        [SerializeField] private GameObject m_yAnglegb;
        [SerializeField] private FloatEditor m_yAngle;
        [SerializeField] private BoolEditor m_ySymmetry;
        [SerializeField] private GameObject m_zAnglegb;
        [SerializeField] private FloatEditor m_zAngle;
        [SerializeField] private BoolEditor m_zSymmetry;

        [SerializeField] private GameObject m_actionHolder;

        [SerializeField] private BoolEditor m_snapToTarget;
        [SerializeField] private ObjectEditor m_weldTo;

        [SerializeField] private ComponentBehaviour m_componentBehaviour;

        private SceneObjectController m_scene;

        /// <summary>
        /// Entities passed at activation; only the first one is used to look up target-based
        /// actions.
        /// </summary>
        private SceneEntity[] m_targets; 

        /// <summary>
        /// The single handler every editor here is bound to; null when the application's selection
        /// was empty.
        /// </summary>
        private TargetPointHandler m_targetPointHandlers;

        private ScenarioController m_scenarioController;

        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            m_targets = p_entities.ToArray();

            if (m_targets.Length > 0)
            {
                m_scenarioController = IOC.Resolve<ScenarioController>();
                m_scene = IOC.Resolve<SceneObjectController>();

                // Reads the application's selection rather than p_entities. The query is lazy and
                // FirstOrDefault stops after one element, so only the first selected entity is
                // cast and must be a TargetEntity or the cast throws; an empty selection yields
                // null.
                TargetPointHandler l_targetPointHandlers = m_application.DataModel.Selection.Entities.Cast<TargetEntity>().Select(p_targetPointHandlers => p_targetPointHandlers.TargetPointHandler).FirstOrDefault();
                m_targetPointHandlers = l_targetPointHandlers;

                // With a null handler no editor is bound, but the mode and the action list below
                // are still handled.
                if (l_targetPointHandlers != null)
                {
                    // Robot actions show the speed editors and hide snap and weld; other targets
                    // do the reverse, and editors in the hidden group keep their earlier binding.
                    if (l_targetPointHandlers.IsRobotAction)
                    {
                        m_trajectoryHolder.SetActive(true);
                        m_linearSpeed.Init(l_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.LinearSpeed));
                        m_angularSpeed.Init(l_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.AngularSpeed));
                        m_actionHolder.SetActive(false);
                    }
                    else
                    {
                        m_trajectoryHolder.SetActive(false);
                        m_actionHolder.SetActive(true);
                        m_snapToTarget.Init(l_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.SnapToTarget), string.Empty);
                        m_weldTo.Init(l_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.WeldTo), string.Empty);
                    }
                    m_distance.Init(l_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Distance));
                    // The editor also receives a delegate to InitProperties; the direct call on
                    // the next line lays out the angle rows for the current MainAxis right away.
                    m_orientation.Init(l_targetPointHandlers, l_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.MainAxis), null, string.Empty, null, null, InitProperties, true);
                    InitProperties();
                }
            }

            // Runs even when no entities were passed; the subscription and button rebuild below
            // use m_scenarioController and m_targets[0], so they run only on the non-empty path.
            m_componentBehaviour.SetMode(true, Theme.Light);
            if (m_targets.Length > 0)
            {
                // Keeps the button list in step with newly added actions; OnDeactivation removes
                // this handler again.
                m_scenarioController.ActionAdded += InitTargetofButtons;

                InitTargetofButtons();
            }
        }

        protected override void OnDeactivation()
        {
            // m_scenarioController is assigned only when activation received entities, so it can
            // still be null here.
            if (m_scenarioController != null)
            {
                m_scenarioController.ActionAdded -= InitTargetofButtons;
            }

            m_componentBehaviour.SetMode(false, Theme.Dark);
        }

        private void InitTargetofButtons()
        {
            // Destroy is deferred to the end of the frame, so old buttons are still children while
            // the new ones are added below and disappear afterwards.
            foreach (Transform child in m_holder.transform)
            {
                Destroy(child.gameObject);
            }

            // A target with no entry in TargetBasedActions ends up with an empty list.
            if (m_scenarioController.TargetBasedActions.ContainsKey(m_targets[0]))
            {
                foreach (SceneEntity l_sceneEntity in m_scenarioController.TargetBasedActions[m_targets[0]])
                {
                    GameObject l_targetGO = Instantiate(m_targetOf, m_holder);
                    l_targetGO.GetComponentInChildren<TextMeshProUGUI>().text = l_sceneEntity.Name;

                    // Each loop iteration has its own l_sceneEntity, so every button focuses the
                    // entity whose name it shows.
                    l_targetGO.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        m_scene.Focus(l_sceneEntity, true);
                    });
                }
            }
        }

        /// <summary>
        /// Relies on m_targetPointHandlers being non-null; the direct call in OnActivation comes
        /// after the null check. The handler's generic angles map to axis rows per orientation: for
        /// XY the X row edits Angle2 and the Y row edits Angle1, while for XZ the X row edits
        /// Angle1 and the Z row edits Angle2. The row of the axis outside the pair is hidden and
        /// keeps its earlier binding.
        /// </summary>
        private void InitProperties()
        {
            if (m_targetPointHandlers.MainAxis == TargetPointHandler.Orientation.XY)
            {
                m_xAngle.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle2));
                m_yAngle.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle1));
                m_xSymmetry.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle2Symmetry), string.Empty);
                m_ySymmetry.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle1Symmetry), string.Empty);
                m_xAnglegb.gameObject.SetActive(true);
                m_yAnglegb.gameObject.SetActive(true);
                m_zAnglegb.gameObject.SetActive(false);
            }
            else if (m_targetPointHandlers.MainAxis == TargetPointHandler.Orientation.XZ)
            {
                m_xAngle.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle1));
                m_zAngle.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle2));
                m_xSymmetry.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle1Symmetry), string.Empty);
                m_zSymmetry.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle2Symmetry), string.Empty);
                m_xAnglegb.gameObject.SetActive(true);
                m_yAnglegb.gameObject.SetActive(false);
                m_zAnglegb.gameObject.SetActive(true);
            }
            else
            {
                m_yAngle.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle2));
                m_zAngle.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle1));
                m_ySymmetry.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle2Symmetry), string.Empty);
                m_zSymmetry.Init(m_targetPointHandlers, Strong.MemberInfo((TargetPointHandler x) => x.Angle1Symmetry), string.Empty);
                m_xAnglegb.gameObject.SetActive(false);
                m_yAnglegb.gameObject.SetActive(true);
                m_zAnglegb.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Mirrors activation and deactivation: restricted means the inactive dark mode,
        /// unrestricted the active light mode.
        /// </summary>
        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Dark);
            }
            else
            {
                m_componentBehaviour.SetMode(true, Theme.Light);
            }
        }
    }
}
