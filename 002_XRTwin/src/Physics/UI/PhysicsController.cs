/*
 * Handles the physics, dephysicalize and actuator menu commands once Start registers this handler
 * with the application, and converts scene entities into kinematic rigid bodies and back. Validate
 * gates each command on feature availability, the selection and a flag that is set only while the
 * design mode is active. Physicalizing first configures kinematics on the scene part, then asks
 * the rigid-body manager to change the entity type. Dephysicalizing reuses that setup with
 * PartType.NONE, removes the PHYSICS feature and restores types. Simulation start and stop add,
 * then destroy, grab components in VR.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GARTATRO.RuntimeEditor;
using Interact;
using RalmeTor.Studio;
using XRTwin.Data;
using XRTwin.AppLogic.Scene.Cameras;
using RalmeTor.Core;
using Interact.Immersion.Interaction;

namespace XRTwin.Physics.UI
{
    public class PhysicsController : MonoBehaviour, ICommandHandler
    {
        private const string PHYSICS_CMD = "physics";
        private const string DEPHYSICALIZE_CMD = "dephysicalize";
        private const string ACTUATOR_CMD = "actuator";
        private const string PROGRESS_CMD = "progress";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private KinematicsManager m_kinematicsManager;

        private RigidBodyEntityManager m_manager;
        private ProgressDialog m_progressDialog;
        /// <summary>
        /// Set when the design mode is entered and cleared when it is exited. It starts false on
        /// each enable, so physics and dephysicalize stay invalid until design mode is next
        /// entered.
        /// </summary>
        private bool m_enableCommands;
        /// <summary>
        /// Holds only the grab components this class added itself, so stopping destroys those and
        /// leaves any the parts already had. It is null when nothing is tracked.
        /// </summary>
        private List<ManipulatorInteractable> m_manipulators;

        /// <summary>
        /// Returns a new array on each access, listing the commands this handler answers.
        /// </summary>
        public string[] Commands => new []{PHYSICS_CMD, ACTUATOR_CMD, DEPHYSICALIZE_CMD};

        /// <summary>
        /// Runs before Start, so m_manager is already set when Start calls Init.
        /// </summary>
        void OnEnable()
        {
            m_manager = m_application.DataModel.Managers.RigidBodies;
            m_manager.ComponentRemoved += OnComponentRemoved;
            m_enableCommands = false;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;
        }

        private void OnDisable()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;
        }

        void OnDesignEntered()
        {
            m_enableCommands = true;
        }

        void OnDesignExited()
        {
            m_enableCommands = false;
        }

        private void Start()
        {
            // The part provider and the entity lookup are assigned before Init, so the manager has
            // both when it initialises with the kinematics manager.
            m_application.RegisterHandler(this);
            m_application.DataModel.Managers.RigidBodies.ParentPartProvider =
                m_application.DataModel.GetEntityById;
            m_application.DataModel.Managers.RigidBodies.GetEntityFromGameobject =
                m_application.DataModel.GetEntityFromObject;
            m_manager.Init(m_kinematicsManager);
        }

        private void OnDestroy()
        {
            m_manager.ComponentRemoved -= OnComponentRemoved;
            m_application.UnregisterHandler(this);
        }

    /// <summary>
    /// With design mode active and ADD_RIGIDBODY available, a selection of one MODEL and one
    /// RIGIDBODY fails the physics check but passes dephysicalize. The actuator command depends on
    /// the feature alone, and any other command is valid.
    /// </summary>
    public bool Validate(MenuItemValidationArgs p_args)
    {
        switch (p_args.Command)
        {
            case PHYSICS_CMD:
                return m_application.FeatureRegistry.IsFeatureAvailable(AppLogic.FeatureRegistry.Feature.ADD_RIGIDBODY) && m_enableCommands &&
                       m_application.DataModel.Selection.Entities.Any() && m_application.DataModel.Selection.Entities.All(p_entity =>
                           p_entity.EntityType == EntityType.NODE ||
                           p_entity.EntityType == EntityType.MODEL ||
                           p_entity.EntityType == EntityType.GROUP);
            case DEPHYSICALIZE_CMD:
                return m_enableCommands && m_application.DataModel.Selection.Entities.Any() &&
                       m_application.DataModel.Selection.Entities.All(p_entity =>
                           p_entity.EntityType == EntityType.RIGIDBODY ||
                           p_entity.EntityType == EntityType.MODEL ||
                           p_entity.EntityType == EntityType.NODE);
            case ACTUATOR_CMD:
                return m_application.FeatureRegistry.IsFeatureAvailable(AppLogic.FeatureRegistry.Feature.ADD_ACTUATOR);
            default:
                return true;
        }
    }

        public void Execute(string p_cmd)
        {
            switch (p_cmd)
            {
                case PHYSICS_CMD:
                    OpenPartTypeDialog();
                    break;

                case DEPHYSICALIZE_CMD:
                    // Nothing is removed until the user confirms. OK runs DeepRemovePhysics on the
                    // selection as it is at that moment, and Cancel only closes the dialog.
                    var l_deleteDialog = m_application.WindowManager.CreateDialogWindow("warning");
                    l_deleteDialog.HeaderText = "Dephysicalize";
                    l_deleteDialog.OkAction = (_, __) => DeepRemovePhysics();
                    l_deleteDialog.CancelAction = (p_sender, _) => p_sender.Close(null, true, true);
                    l_deleteDialog.GetDialogContent<WarningDialog>().FirstOrDefault().Init(m_application.IconLibrary.FetchDialog("warning").icon, "OK", null,
                        "Do you want to remove all physical properties from the selected objects and their children?", "This action cannot be undone.");
                    break;

                case ACTUATOR_CMD:
                    if (m_application.FeatureRegistry.IsFeatureAvailable(AppLogic.FeatureRegistry.Feature.ADD_ACTUATOR))
                    {
                        // AddActuator repeats the feature check for each entity, and its result is
                        // ignored here.
                        foreach (var seletedEntity in m_application.DataModel.Selection.Entities)
                        {
                            AddActuator(seletedEntity);
                        }
                    }
                    break;
            }
        }

        public void OpenPartTypeDialog()
        {
            if (!m_application.FeatureRegistry.IsFeatureAvailable(AppLogic.FeatureRegistry.Feature.ADD_RIGIDBODY))
            {
                return;
            }

            // OK and double-click both send the chosen part type to OnKinematicJointSelected.
            // FinishedInitDialog lets the dialog preselect the current joint when the first
            // selected entity is already a rigid body.
            var dialog = m_application.WindowManager.CreateDialogWindow(PHYSICS_CMD.ToLower());
            dialog.HeaderText = "Kinematic joints";

            var partTypeMenu = dialog.Content.GetComponent<XRTwin.UI.PartTypeDialog>();
            partTypeMenu.OkButtonClicked += OnKinematicJointSelected;
            partTypeMenu.DoubleClicked += OnKinematicJointSelected;
            partTypeMenu.FinishedInitDialog += OnFinishedInitDialog;
        }

        public void RemovePhysics(IEnumerable<Entity> p_entities)
        {
            // Only rigid-body entities are passed on; any others in the input are ignored.
            var l_rigidbodyToRemove = p_entities.Where(p_entity => p_entity is RigidBodyEntity).ToArray();
            RemovePhysicsInternal(l_rigidbodyToRemove);
        }

    /// <summary>
    /// Returns false and leaves p_result null at the first step that fails. If a step after
    /// PhysicalizeObject fails, the kinematic setup already applied to the scene part stays in
    /// place. Only the first converted entity is used, since a single entity goes in.
    /// </summary>
    public bool PhysicalizeWithData(SceneEntity p_entity, RigidbodyBehaviour p_data, out RigidBodyEntity p_result)
    {
        p_result = null;

        // Configure the XdeRigidBodyPart
        if (!PhysicalizeObject(p_data.m_partType, p_entity))
        {
            return false;
        }

        // Transform the entities to rigidbody entity
        var l_convertedEntities = m_manager.ChangeEntityType(new[] { p_entity });

        if (l_convertedEntities.Count == 0)
        {
            return false;
        }

        // Set data for further computation (for instance if one rigidbody has wheel joint, it will look for these values)
        var l_rigidbodyEntity = l_convertedEntities[0] as RigidBodyEntity;

        if (!l_rigidbodyEntity.TryGetBehaviour<RigidbodyBehaviour>(Feature.PHYSICS, out var l_rigidbody))
        {
            return false;
        }

        // The given data overwrites the behaviour's values before the rigid-body handler is
        // synced.
        l_rigidbody.Copy(p_data);
        l_rigidbodyEntity.RigidBodyHandler.SyncWithData();

        p_result = l_rigidbodyEntity;

        return true;
    }

    /// <summary>
    /// Follows the same sequence for an actuator: add it, fetch the ACTUATOR behaviour, copy the
    /// data over it and sync the handler. It returns false at the first step that fails.
    /// </summary>
    public bool AddActuatorWithData(RigidBodyEntity p_entity, ActuatorBehaviour p_data)
    {
        if (!AddActuator(p_entity))
        {
            return false;
        }

        if (!p_entity.TryGetBehaviour<ActuatorBehaviour>(Feature.ACTUATOR, out var l_actuator))
        {
            return false;
        }

        l_actuator.Copy(p_data);
        p_entity.ActuatorHandler.SyncWithData();

        return true;
    }

        public void StartSimulation()
        {
            // Start and stop are both skipped in CLIENT network mode, so grab components are
            // managed only outside it.
            if (m_application.CurrentNetworkMode != NetworkMode.CLIENT)
                EnableGrabOnPhysicEntities(true);
        }

        public void StopSimulation()
        {
            if (m_application.CurrentNetworkMode != NetworkMode.CLIENT)
                EnableGrabOnPhysicEntities(false);
        }

        private void EnableGrabOnPhysicEntities(bool p_enabled)
        {
            // Grab components are added only if an active camera has a VR view type when
            // simulation starts. Otherwise the tracked list is left as it was.
            var l_isVRCameraActive = m_application.SceneCameraManager.CameraSelector.ActiveCameras.ToList().Exists(p_cameraData => p_cameraData.ViewType == ViewType.VR);

            if (p_enabled)
            {
                if (l_isVRCameraActive)
                {
                    m_manipulators = new List<ManipulatorInteractable>();
                    foreach (var physicalNode in m_manager.Entities)
                    {
                        // A part that already has a ManipulatorInteractable keeps it and is not
                        // tracked, so stopping will not destroy it.
                        if (!physicalNode.ScenePart.TryGetComponent(out ManipulatorInteractable l_interactable))
                        {
                            l_interactable = physicalNode.ScenePart.AddComponent<ManipulatorInteractable>();
                            l_interactable.AllowRayInteraction = true;
                            m_manipulators.Add(l_interactable);
                        }
                    }
                }
            }
            else
            {
                // Null when simulation never started in VR or has already been stopped, in which
                // case there is nothing to destroy.
                if (m_manipulators != null)
                {
                    foreach (var interactable in m_manipulators)
                    {
                        Destroy(interactable);
                    }

                    m_manipulators = null;
                }
            }
        }

    private void OnFinishedInitDialog(XRTwin.UI.PartTypeDialog p_partTypeDialog)
    {
        // Only the first selected entity decides the preselected joint. For any other entity type
        // the dialog keeps its own initial state.
        var l_entity = m_application.DataModel.Selection.Entities.First();

        if (l_entity.EntityType == EntityType.RIGIDBODY)
        {
            var l_rigidbodyEntity = l_entity as RigidBodyEntity;
            p_partTypeDialog.InitDialog(l_rigidbodyEntity.RigidBodyHandler.PartType);
        }
    }

    /// <summary>
    /// Existing rigid bodies are retyped in place. Other entities are physicalized one by one, then
    /// converted together in a single ChangeEntityType call.
    /// </summary>
    private void OnKinematicJointSelected(KinematicsManager.PartType p_partType)
    {
        var l_modelEntitiesToPhysicalize = new List<SceneEntity>();

        foreach (var item in m_application.DataModel.Selection.Entities)
        {
            if (item.EntityType == EntityType.RIGIDBODY)
            {
                var l_rigidbody = item as RigidBodyEntity;
                ChangeJointType(l_rigidbody, p_partType);
            }
            else
            {
                // Entities are added to the conversion list only when PhysicalizeObject succeeds;
                // robot parts or an unavailable feature are skipped.
                if (PhysicalizeObject(p_partType, item))
                {
                    l_modelEntitiesToPhysicalize.Add(item);
                }
            }
        }

        m_application.DataModel.Managers.RigidBodies.ChangeEntityType(l_modelEntitiesToPhysicalize);
    }

    private void ChangeJointType(RigidBodyEntity p_entity, KinematicsManager.PartType p_partType)
    {
        // An existing actuator is removed and re-added only for HINGE, PRISMATIC or HELICAL
        // joints. Switching to any other type leaves the entity without one, and an entity that
        // had no actuator never gains one here.
        if (p_entity.HasFeature(XRTwin.Data.Feature.ACTUATOR))
        {
            p_entity.RemoveFeature(XRTwin.Data.Feature.ACTUATOR, 0);

            if (p_partType == KinematicsManager.PartType.HINGE ||
                p_partType == KinematicsManager.PartType.PRISMATIC ||
                p_partType == KinematicsManager.PartType.HELICAL)
            {
                AddActuator(p_entity);
            }
        }

        p_entity.RigidBodyHandler.PartType = p_partType;
        // The manager is told the entity's data changed only after the new part type has been set.
        m_manager.OnEntitiesDataUpdated(p_entity);
    }

    /// <summary>
    /// Returns true only when ADD_RIGIDBODY is available and the part does not belong to a robot.
    /// Any actuator feature is removed before the robot check runs.
    /// </summary>
    private bool PhysicalizeObject(KinematicsManager.PartType p_partType, SceneEntity p_entity)
    {
        if (!m_application.FeatureRegistry.IsFeatureAvailable(AppLogic.FeatureRegistry.Feature.ADD_RIGIDBODY))
        {
            return false;
        }

        if (p_entity.HasFeature(XRTwin.Data.Feature.ACTUATOR))
        {
            p_entity.RemoveFeature(XRTwin.Data.Feature.ACTUATOR, 0);
        }

        if (!RobotManager.IsPartOfRobot(p_entity.ScenePart.transform))
        {
            m_kinematicsManager.PhysicalizeTarget(p_entity.ScenePart.transform, p_partType, false);

            // Axis limit use is switched off for every type. PRISMATIC then gets limit values of
            // -1 and 1, HELICAL a lead of 2, and FIXED a translation damping of 1.
            KinematicsManager.SetTargetAxisMinUse(p_entity.ScenePart.transform, false);
            KinematicsManager.SetTargetAxisMaxUse(p_entity.ScenePart.transform, false);

            if (p_partType == KinematicsManager.PartType.PRISMATIC)
            {
                KinematicsManager.SetTargetAxisMinValue(p_entity.ScenePart.transform, -1);
                KinematicsManager.SetTargetAxisMaxValue(p_entity.ScenePart.transform, 1);
            }

            if (p_partType == KinematicsManager.PartType.HELICAL)
            {
                KinematicsManager.SetTargetHelicalLead(p_entity.ScenePart.transform, 2);
            }

            if (p_partType == KinematicsManager.PartType.FIXED)
            {
                KinematicsManager.SetTargetTranslationDampingValue(p_entity.ScenePart.transform, 1);
            }
        }
        else
        {
            Debug.LogWarning("Cannot physicalize or dephysicalize a robot. Remove XdeRobot first");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Visits each highest selected entity and then all of its deep children. An entity is
    /// collected only when TryToDephysicalize reports a rigid body that was reverted.
    /// </summary>
    private void DeepRemovePhysics()
    {
        var l_convertedEntities = new List<SceneEntity>();

        foreach (var l_entity in m_application.DataModel.Selection.HighestSelectedEntities())
        {
            if (TryToDephysicalize(l_entity))
            {
                l_convertedEntities.Add(l_entity);
            }

            foreach (var l_child in l_entity.GetDeepChildren())
            {
                if (TryToDephysicalize(l_child))
                {
                    l_convertedEntities.Add(l_child as SceneEntity);
                }
            }
        }

        // Remove features
        m_application.DataModel.Managers.RigidBodies.RemoveFeature(0, l_convertedEntities, Feature.PHYSICS);
        // Restore entity types
        m_application.DataModel.RestoreEntityType(l_convertedEntities);
    }

        /// <summary>
        /// Does the same removal as DeepRemovePhysics without visiting children. The foreach casts
        /// each item to SceneEntity.
        /// </summary>
        private void RemovePhysicsInternal(IEnumerable<Entity> p_entities)
        {
            var l_convertedEntities = new List<SceneEntity>();

            foreach (SceneEntity l_entity in p_entities)
            {
                if (TryToDephysicalize(l_entity))
                {
                    l_convertedEntities.Add(l_entity);
                }
            }

            // Remove features
            m_application.DataModel.Managers.RigidBodies.RemoveFeature(0, l_convertedEntities, Feature.PHYSICS);
            // Restore entity types
            m_application.DataModel.RestoreEntityType(l_convertedEntities);
        }

        private bool TryToDephysicalize(Entity p_entity)
        {
            // Beyond the robot case, a rigid body still counts as converted when PhysicalizeObject
            // fails only because ADD_RIGIDBODY is unavailable. Any actuator controller on it is
            // removed before returning true.
            if (p_entity.EntityType == EntityType.RIGIDBODY)
            {
                var l_rigidbodyEntity = p_entity as SceneEntity;
                // PartType.NONE strips the joint configuration from the part; for robot parts this
                // returns false and the entity is not reported as converted.
                if (!PhysicalizeObject(KinematicsManager.PartType.NONE, l_rigidbodyEntity) && RobotManager.IsPartOfRobot(l_rigidbodyEntity.ScenePart.transform))
                {
                    return false;
                }

                if (p_entity.HasFeature(XRTwin.Data.Feature.ACTUATOR))
                {
                    RemoveActuator(p_entity as SceneEntity);
                }

                return true;
            }
            else if (p_entity.EntityType == EntityType.MODEL)
            {
                // Remove the collider to prevent reinjecting
                var l_meshCollider = (p_entity as SceneEntity).ScenePart.GetComponent<XdeMeshCollider>();
                // MODEL entities are never reported as converted; only their mesh collider is
                // destroyed, and it is destroyed immediately rather than at the end of the frame.
                if (l_meshCollider != null)
                {
                    UnityEngine.Object.DestroyImmediate(l_meshCollider);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false with no changes when ADD_ACTUATOR is unavailable. The controller is put on
        /// the scene part before the manager adds the feature, and only rigid-body entities have
        /// their actuator handler synced.
        /// </summary>
        private bool AddActuator(SceneEntity p_entity)
        {
            if (!m_application.FeatureRegistry.IsFeatureAvailable(AppLogic.FeatureRegistry.Feature.ADD_ACTUATOR))
            {
                return false;
            }

            KinematicsManager.AddControllerToTarget(p_entity.ScenePart.transform);
            m_manager.AddFeature(new List<SceneEntity> { p_entity }, Feature.ACTUATOR);

            if (p_entity is RigidBodyEntity l_actuatorEntity)
            {
                l_actuatorEntity.ActuatorHandler.SyncWithData();
            }

            return true;
        }

        /// <summary>
        /// Removes only the controller on the scene part; the ACTUATOR feature itself is left to
        /// the caller.
        /// </summary>
        private void RemoveActuator(SceneEntity p_entity)
        {
            KinematicsManager.RemoveControllerFromTarget(p_entity.ScenePart.transform);
        }

        /// <summary>
        /// When the manager removes the ACTUATOR feature, each affected entity's controller is
        /// removed as well, so the scene part matches the data.
        /// </summary>
        private void OnComponentRemoved(int p_index, IEnumerable<Entity> p_entities, Feature p_feature)
        {
            if (p_feature == Feature.ACTUATOR)
            {
                foreach (SceneEntity entity in p_entities)
                {
                    RemoveActuator(entity);
                }
            }
        }
    }
}
