/*
 * Inspector panel for the physics properties of the selected rigid bodies. Activation turns the
 * selected entities into handler arrays, binds the common editors and joint sections to them,
 * subscribes to joint-type changes and picks the joint section to show. Axis picking runs across
 * three handlers: a joint toggle calls CanPick, hovering stores the nearest detected shape and
 * draws its gizmo, and release writes that shape's center and axis into the first handler.
 * Restriction changes rebind the weld editors and switch themes and control states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Studio;
using XRTwin.Data;
using XRTwin.Physics.UI;
using XRTwin.UI.Inspector;

// ReSharper disable once CheckNamespace
namespace XRTwin
{
    public class PhysicsComponent : InspectorEditor
    {
        [SerializeField] XRApplication m_application;
        [SerializeField] PhysicsJointConfigurator m_configurator;
        [Header("Common")] [SerializeField] FloatEditor m_massValue;
        [SerializeField] BoolEditor m_enableGravity;
        [SerializeField] StringEditor m_jointType;
        [SerializeField] ObjectEditor m_parentType;
        [SerializeField] Button m_jointTypeBtn;

        [Header("Joints")] [SerializeField] FreeJoint m_freeJoint;
        [SerializeField] HingeJoint m_hingeJoint;
        [SerializeField] HelicalJoint m_helicalJoint;
        [SerializeField] BallJoint m_ballJoint;
        [SerializeField] PrismaticJoint m_prismaticJoint;

        [Header("")] [SerializeField] Button m_removeComponent;
        [SerializeField] Button m_openContextMenu;
        [SerializeField] ComponentBehaviour m_componentBehaviour;
        [SerializeField] ComponentBehaviour m_isWeldBehaviour;
        [SerializeField] GizmoController m_gizmoController;

        /// <summary>
        /// Reference handler for the selection: joint callbacks, shape picking and joint-type
        /// display read or write only this one. It is null after an empty activation.
        /// </summary>
        RigidBodyHandler m_firstRigidBodyHandler;

        int m_index;

        PhysicsController m_physicsController;

        RigidBodyHandler[] m_rigidBodyHandlers;
        SceneObjectController m_scene;
        /// <summary>
        /// Shape found by the last hover that found one; it is cleared on each moved hover and
        /// after each release.
        /// </summary>
        ShapeData m_selectedShape;
        ShapeDetectionController m_shapeDetectionController;
        /// <summary>
        /// Joint toggle that started axis picking, kept so release can switch it off; it is null
        /// while picking is not active.
        /// </summary>
        private Toggle m_toggleAxisUse;
        private UIControl[] m_controls;
        private RigidBodyEntity[] m_rbEntities;

        void Awake()
        {
            // The true argument includes inactive children, so controls in hidden joint sections
            // are initialized too and are later reached by OnRestrictionChanged.
            m_controls = GetComponentsInChildren<UIControl>(true);
            UIControl.InitControls(m_controls, m_application.UIAppearance);
        }

        void Start()
        {
            m_toggleAxisUse = null;
            var componentOption = new ComponentOption(m_application, Feature.PHYSICS, m_openContextMenu);
            m_removeComponent.onClick.AddListener(RemoveComponent);
            m_jointTypeBtn.onClick.AddListener(OpenJointTypeDialog);

            // The free joint is not given this callback; the other four report their toggle
            // changes to CanPick.
            m_helicalJoint.SetCanPickCallback(CanPick);
            m_prismaticJoint.SetCanPickCallback(CanPick);
            m_hingeJoint.SetCanPickCallback(CanPick);
            m_ballJoint.SetCanPickCallback(CanPick);
            m_scene = Battlehub.RTCommon.IOC.Resolve<SceneObjectController>();

            var toolsController = Battlehub.RTCommon.IOC.Resolve<ToolsController>();
            // This is Unity's object truth test, so the subscriptions happen only when the tools
            // controller resolves to a live object; OnDestroy repeats the check before
            // unsubscribing.
            if (toolsController)
            {
                m_shapeDetectionController = toolsController.ShapeDetectionController;
                var interaction = toolsController.GetMouseInteractions(InteractiveTool.PICKSHAPE);
                interaction.Hover.ActionOnAllHits += OnHover;
                interaction.Release.Action += OnSelectShape;
            }
        }

        void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
            m_jointTypeBtn.onClick.RemoveAllListeners();
            m_prismaticJoint.OnDestroy();
            m_hingeJoint.OnDestroy();
            m_helicalJoint.OnDestroy();
            m_ballJoint.OnDestroy();
            var toolsController = Battlehub.RTCommon.IOC.Resolve<ToolsController>();
            if (toolsController)
            {
                var interaction = toolsController.GetMouseInteractions(InteractiveTool.PICKSHAPE);
                interaction.Hover.ActionOnAllHits -= OnHover;
                interaction.Release.Action -= OnSelectShape;
            }
        }

        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index)
        {
            // This matches the exact runtime type, so a subclass of PhysicsController would not be
            // found, and the result is null when none is registered.
            m_physicsController = m_application.CommandHandlers.FirstOrDefault(p_p =>
                p_p.GetType() == typeof(PhysicsController)) as PhysicsController;
            var entitiesArray = p_entities as SceneEntity[] ?? p_entities.ToArray();
            // With an empty selection the handler fields are cleared, and OnJointTypeChanged
            // below shows the select-one state.
            if (entitiesArray.Length != 0)
            {
                m_index = p_index;
                // Every selected entity must be a RigidBodyEntity, because Cast throws
                // InvalidCastException at the first one that is not.
                m_rbEntities = entitiesArray.Cast<RigidBodyEntity>().ToArray();

                m_rigidBodyHandlers = m_rbEntities
                    .Select(p_rigidBodyEntity => p_rigidBodyEntity.RigidBodyHandler).ToArray();

                // The editors receive the whole handler array, while the first handler is also
                // passed separately as the reference for the joint sections and for picking.
                m_firstRigidBodyHandler = m_rigidBodyHandlers.First();
                m_enableGravity.Init(m_rigidBodyHandlers, p_rigidbodyHandler => p_rigidbodyHandler.EnableGravity,
                    "Enable gravity");
                m_massValue.Init(m_rigidBodyHandlers, p_rigidbodyHandler => p_rigidbodyHandler.MassValue);
                m_jointType.Init(m_rigidBodyHandlers, p_x => p_x.JointType);
                m_parentType.Init(m_rigidBodyHandlers, p_rigidbodyHandler => p_rigidbodyHandler.PartParent,
                    focusOnClick: FocusOnClick);

                // The free joint gets no focus callback; the other sections can focus a clicked
                // transform in the scene.
                m_freeJoint.Initialize(m_rigidBodyHandlers, m_firstRigidBodyHandler, null);
                m_hingeJoint.Initialize(m_rigidBodyHandlers, m_firstRigidBodyHandler, FocusOnClick);
                m_prismaticJoint.Initialize(m_rigidBodyHandlers, m_firstRigidBodyHandler, FocusOnClick);
                m_helicalJoint.Initialize(m_rigidBodyHandlers, m_firstRigidBodyHandler, FocusOnClick);
                m_ballJoint.Initialize(m_rigidBodyHandlers, m_firstRigidBodyHandler, FocusOnClick);
            }
            else
            {
                m_rbEntities = Array.Empty<RigidBodyEntity>();
                m_rigidBodyHandlers = Array.Empty<RigidBodyHandler>();
                m_firstRigidBodyHandler = null;
            }

            // This runs on every activation and is removed in OnDeactivation, so the two must stay
            // paired or OnJointTypeChanged would be called more than once per event.
            m_application.DataModel.Managers.RigidBodies.JointTypeChanged += OnJointTypeChanged;
            // This must follow the handler assignments above, because OnJointTypeChanged reads
            // those fields.
            InitUi();
            SetMode(true, Theme.Dark);
        }

        /// <summary>
        /// Binds the weld editors of the free, hinge, prismatic and helical sections to WeldAtStart
        /// when editing is unrestricted; InitWeldMode binds the same four to IsWeld.
        /// </summary>
        void InitWeldAtStart()
        {
            m_freeJoint.InitWeldAtStart(m_rigidBodyHandlers);
            m_hingeJoint.InitWeldAtStart(m_rigidBodyHandlers);
            m_prismaticJoint.InitWeldAtStart(m_rigidBodyHandlers);
            m_helicalJoint.InitWeldAtStart(m_rigidBodyHandlers);
        }

        void InitWeldMode()
        {
            m_freeJoint.InitWeldMode(m_rigidBodyHandlers);
            m_hingeJoint.InitWeldMode(m_rigidBodyHandlers);
            m_prismaticJoint.InitWeldMode(m_rigidBodyHandlers);
            m_helicalJoint.InitWeldMode(m_rigidBodyHandlers);
        }

        void OnHover(UniversalRaycastHit[] p_universalRaycastHits)
        {
            if (m_gizmoController == null) return;
            // Hover events are ignored while the mouse has not moved on either axis, so a still
            // cursor keeps its current gizmo and selected shape.
            if (Input.GetAxis("Mouse X") == 0 && Input.GetAxis("Mouse Y") == 0) return;
            var hit = p_universalRaycastHits.OrderBy(p_hit => p_hit.distance).FirstOrDefault();
            // The selection and gizmos are cleared before the lookup, so hovering over a non-part,
            // or over a spot with no detected shape, leaves nothing for OnSelectShape to apply.
            m_selectedShape = null;
            m_gizmoController.RemoveAllGizmos();
            if (hit.transform && m_application.DataModel.SceneParts.TryGetValue(hit.transform.gameObject.GetInstanceID(),
                    out var entity))
            {
                var shape = m_shapeDetectionController.GetClosestShape(entity, hit);
                if (shape == null) return;
                var tf = entity.ScenePart.transform;
                m_selectedShape = new ShapeData
                {
                    m_tf = tf,
                    m_shape = shape
                };
                var gizmo = ShapeUtility.GetGizmoFromShape(shape, tf);
                if (gizmo != null) m_gizmoController.DrawGizmo(gizmo);
            }
        }

        void OnHoverDrawAllShapeOfMesh(UniversalRaycastHit[] p_universalRaycastHits)
        {
            if (m_gizmoController == null) return;
            if (Input.GetAxis("Mouse X") == 0 && Input.GetAxis("Mouse Y") == 0) return;
            var hit = p_universalRaycastHits.OrderBy(p_hit => p_hit.distance).FirstOrDefault();
            if (hit.transform && hit.transform.TryGetComponent(out MeshFilter mf))
            {
                var shapes = m_shapeDetectionController.GetAllShapeOfMesh(mf.sharedMesh);
                m_gizmoController.RemoveAllGizmos();
                foreach (var shape in shapes.Where(shape => shape != null))
                {
                    var gizmo = ShapeUtility.GetGizmoFromShape(shape, mf.transform);
                    if (gizmo != null) m_gizmoController.DrawGizmo(gizmo);
                }
            }
        }

        void CanPick(Toggle p_toggle, bool p_isOn)
        {
            // Keeps the toggle only while it is on, then runs the pickaxis command when it turns
            // on and the selection command when it turns off.
            m_toggleAxisUse = p_isOn ? p_toggle : null;
            m_gizmoController.RemoveAllGizmos();
            m_application.OnExecuteCommand(p_isOn ? "pickaxis" : "selection");
        }

        void OnSelectShape()
        {
            // A release with no hovered shape skips the write but still clears the gizmos and ends
            // picking.
            if (m_selectedShape != null)
            {
                var refTf = m_firstRigidBodyHandler.TransformHandler.Transform;
                // When the world transformation changed, we need to unset the reference transform to recalculate the center point
                m_firstRigidBodyHandler.ReferenceTransform = refTf;
                // The shape center is in the shape transform's local space. TransformPoint moves
                // it to world space, and InverseTransformPoint moves it into the reference
                // transform's space, dividing out that transform's scale, which lossyScale then
                // puts back. For example, with scale (2,2,2) and a world point 1 unit along the
                // reference x axis, the local point is (0.5,0,0) and Center becomes (1,0,0).
                var localCenter = refTf.InverseTransformPoint(m_selectedShape.m_tf.TransformPoint(m_selectedShape.m_shape.center));
                var scale = refTf.lossyScale;
                m_firstRigidBodyHandler.Center = RoundVector(Vector3.Scale(new Vector3(scale.x, scale.y, scale.z), localCenter));
                // Direction transforms ignore position and scale, so the axis changes only by the
                // rotation between the two transforms.
                var newAxis = refTf.InverseTransformDirection(m_selectedShape.m_tf.TransformDirection(m_selectedShape.m_shape.axis));
                m_firstRigidBodyHandler.Axis = RoundVector(newAxis);
            }
            m_gizmoController.RemoveAllGizmos();
            m_selectedShape = null;
            // Turning the toggle off raises its onValueChanged. For the ball joint this runs
            // CanPick with false, which clears the stored toggle and returns to the selection
            // command.
            if(m_toggleAxisUse) m_toggleAxisUse.isOn = false;
        }

        /// <summary>
        /// Rounds each component to four decimals: 1.234567 times 10000 is 12345.67, Mathf.Round
        /// gives 12346, and dividing gives 1.2346. Exact halves round to the even integer.
        /// </summary>
        Vector3 RoundVector(Vector3 l_vector)
        {
            const float multiplication = 10000f;
            l_vector.x = Mathf.Round(l_vector.x * multiplication) / multiplication;
            l_vector.y = Mathf.Round(l_vector.y * multiplication) / multiplication;
            l_vector.z = Mathf.Round(l_vector.z * multiplication) / multiplication;

            return l_vector;
        }

        void RemoveComponent()
        {
            var dialog = m_application.WindowManager.CreateDialogWindow("warning");
            dialog.HeaderText = "Dephysicalize";
            // The lambda reads m_rbEntities when OK is pressed, not when the dialog is built, so
            // if the panel is reactivated while the dialog is open, the newer entities are
            // removed.
            dialog.OkAction = (_, _) => { m_physicsController.RemovePhysics(m_rbEntities); };

            dialog.GetDialogContent<WarningDialog>().FirstOrDefault().Init(
                m_application.IconLibrary.FetchDialog("warning").icon,
                "OK",
                null,
                "Do you want to remove all physical properties from the selected object?",
                "This action cannot be undone."
            );
        }

        protected override void OnDeactivation()
        {
            m_application.DataModel.Managers.RigidBodies.JointTypeChanged -= OnJointTypeChanged;
            m_componentBehaviour.SetMode(false, Theme.Light);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // When restricted, the weld editors show IsWeld, the sections get SetMode(false,
            // Light), and weld mode is applied only in simulation mode. When unrestricted, the
            // weld editors show WeldAtStart and SetMode uses its defaults (true, Dark).
            if (p_isRestricted)
            {
                InitWeldMode();
                SetMode(false, Theme.Light);
                if(m_application.CurrentMode == XRApplicationMode.SIMULATION)
                    SetWeldedMode(true);
            }
            else
            {
                InitWeldAtStart();
                SetMode();
            }

            foreach (var control in m_controls)
            {
                // Only controls that are currently active and enabled change state; hidden ones
                // keep their previous state.
                if (control.isActiveAndEnabled)
                    control.SetState(!p_isRestricted);
            }
        }

        void OpenJointTypeDialog()
        {
            m_physicsController.OpenPartTypeDialog();
        }

        void FocusOnClick(object p_object)
        {
            if (p_object is Transform t)
            {
                var entity = m_application.DataModel.GetEntityFromObject(t.gameObject);
                m_scene.Focus(entity);
            }
        }

        void InitUi()
        {
            OnJointTypeChanged();
        }

        /// <summary>
        /// Applies the same mode and theme to the shared component behaviour and to all five joint
        /// sections; OnActivation calls it with the defaults.
        /// </summary>
        void SetMode(bool p_restricted = true, Theme p_theme = Theme.Dark)
        {
            m_componentBehaviour.SetMode(p_restricted, p_theme);

            m_freeJoint.SetMode(p_restricted, p_theme);
            m_hingeJoint.SetMode(p_restricted, p_theme);
            m_helicalJoint.SetMode(p_restricted, p_theme);
            m_ballJoint.SetMode(p_restricted, p_theme);
            m_prismaticJoint.SetMode(p_restricted, p_theme);
        }

        void SetWeldedMode(bool p_restricted = true, Theme p_theme = Theme.Dark)
        {
            m_isWeldBehaviour.SetMode(p_restricted, p_theme);

            m_freeJoint.SetWeldedMode(p_restricted, p_theme);
            m_hingeJoint.SetWeldedMode(p_restricted, p_theme);
            m_helicalJoint.SetWeldedMode(p_restricted, p_theme);
            m_ballJoint.SetWeldedMode(p_restricted, p_theme);
            m_prismaticJoint.SetWeldedMode(p_restricted, p_theme);
        }

        void OnJointTypeChanged()
        {
            if (m_firstRigidBodyHandler == null)
            {
                m_configurator.ApplyState(KinematicsManager.PartType.NONE);
                return;
            }
            var l_jointName = m_firstRigidBodyHandler.JointType;
            // A single handler always passes this check. Two handlers with different JointType
            // values fail it and show no section.
            if (m_rigidBodyHandlers.All(p_rigidBody => p_rigidBody.JointType == l_jointName))
            {
                m_configurator.ApplyState(m_firstRigidBodyHandler.PartType);
                // A mapped part that mimics a hinge or a prismatic joint shows that section and
                // its mimic fields instead; if both flags are set, the prismatic state is applied
                // last and wins.
                if (m_firstRigidBodyHandler.PartType == KinematicsManager.PartType.MAPPED)
                {
                    if (m_firstRigidBodyHandler.IsMimicHinge)
                    {
                        m_configurator.ApplyState(KinematicsManager.PartType.HINGE);
                        m_hingeJoint.ShowMimic(true);
                    }

                    if (m_firstRigidBodyHandler.IsMimicPrismatic)
                    {
                        m_configurator.ApplyState(KinematicsManager.PartType.PRISMATIC);
                        m_prismaticJoint.ShowMimic(true);
                    }
                }
            }
            else
            {
                m_configurator.ApplyState(KinematicsManager.PartType.NONE);
            }
        }

        /// <summary>
        /// Shape picked on hover, together with the transform that its center and axis are
        /// expressed in.
        /// </summary>
        public class ShapeData
        {
            public XdeGeometry.Shape m_shape;
            public Transform m_tf;
        }
    }
}
