// XRTwin's own code, missing from the first commit: the scenario builder's controller. It opens
// the scenario dialog ("scenario" command) and its step dialogs, creates the assembly steps the
// dialogs ask for (through RalmeTor's ScenarioManager) and applies the dialog's edits to the
// scene's scenario; it also starts the scenarios when a simulation starts and stops them after it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using XRTwin.Data;
using XRTwin.UI;

namespace XRTwin.Physics.UI
{
    public class ScenarioController : MonoBehaviour, ICommandHandler
    {
        private const string SCENARIO_CMD = "scenario";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private ScenarioManager m_scenarioManager;

        /// <summary>Raised when the scenario dialog adds a step.</summary>
        public event Action ActionAdded;

        public string[] Commands => new[] { SCENARIO_CMD };

        /// <summary>
        /// For each target entity (a keypoint), the entities of the parts placed on it and of the
        /// robots moved to it by the scene's steps.
        /// </summary>
        public Dictionary<SceneEntity, List<SceneEntity>> TargetBasedActions
        {
            get
            {
                var l_actions = new Dictionary<SceneEntity, List<SceneEntity>>();
                foreach (XdeAsbStep l_step in FindObjectsOfType<XdeAsbStep>())
                {
                    GameObject l_actor = l_step is XdeAsbPlacing l_placing ? l_placing.interestPoints.FirstOrDefault()?.gameObject
                                       : l_step is XdeAsbRobotMove l_move && l_move.robotCoupling != null ? l_move.robotCoupling.gameObject : null;
                    SceneEntity l_actorEntity = m_application.DataModel.GetEntityFromObject(l_actor);
                    if (l_actorEntity == null)
                        continue;
                    foreach (XdeAsbKeypoint l_keypoint in GetStepKeypoints(l_step))
                    {
                        SceneEntity l_target = m_application.DataModel.GetEntityFromObject(l_keypoint.gameObject);
                        if (l_target == null)
                            continue;
                        if (!l_actions.TryGetValue(l_target, out List<SceneEntity> l_list))
                            l_actions[l_target] = l_list = new List<SceneEntity>();
                        if (!l_list.Contains(l_actorEntity))
                            l_list.Add(l_actorEntity);
                    }
                }
                return l_actions;
            }
        }

        private void Awake()
        {
            IOC.Register(this);
        }

        private void Start()
        {
            m_application.RegisterHandler(this);
        }

        private void OnDestroy()
        {
            IOC.Unregister(this);
            m_application.UnregisterHandler(this);
        }

        /// <summary>The scenario builder is for design mode.</summary>
        public bool Validate(MenuItemValidationArgs p_args) =>
            m_application.ApplicationModeMachine.CurrentState.Mode == XRApplicationMode.DESIGN;

        public void Execute(string p_command)
        {
            if (p_command == SCENARIO_CMD)
                OpenScenarioDialog();
        }

        /// <summary>Opens the builder on the scene's first scenario, creating one when there is none; its loaded media steps are bound to their media.</summary>
        public ScenarioDialog OpenScenarioDialog()
        {
            XdeAsbScenario l_scenario = m_scenarioManager.GetRelevantScenarios().FirstOrDefault();
            if (l_scenario == null)
            {
                ScenarioManager.AddAssemblyScenario(m_scenarioManager.sceneObjects.transform);
                l_scenario = m_scenarioManager.GetRelevantScenarios().First();
            }
            foreach (IAsbMedia l_media in ScenarioManager.GetScenarioSeries(l_scenario).SelectMany(p_serie => p_serie).OfType<IAsbMedia>().Where(p_media => p_media.SceneEntity == null))
                BindMedia(l_media);
            ScenarioDialog l_dialog = m_application.WindowManager.CreateDialogWindow(SCENARIO_CMD).GetDialogContent<ScenarioDialog>().First();
            l_dialog.Application = m_application;
            l_dialog.ScenarioController = this;
            l_dialog.Scenario = l_scenario;
            l_dialog.ActionAdded += (p_step, p_serie, p_newSerie) =>
            {
                ScenarioManager.AddAssemblyStep(l_scenario, p_serie, p_step, p_newSerie);
                ActionAdded?.Invoke();
            };
            l_dialog.ActionDeleted += ScenarioManager.DeleteAssemblyStep;
            l_dialog.ActionDisabled += (p_enabled, p_step) => p_step.enabled = p_enabled;
            return l_dialog;
        }

        public PlacingDialog OpenPlacingDialog()
        {
            PlacingDialog l_dialog = m_application.WindowManager.CreateDialogWindow("placing").GetDialogContent<PlacingDialog>().First();
            l_dialog.ScenarioController = this;
            l_dialog.DeleteStep = ScenarioManager.DeleteAssemblyStep;
            return l_dialog;
        }

        public RobotMoveDialog OpenRobotMoveAction()
        {
            RobotMoveDialog l_dialog = m_application.WindowManager.CreateDialogWindow("robotmove").GetDialogContent<RobotMoveDialog>().First();
            l_dialog.ScenarioController = this;
            l_dialog.DeleteStep = ScenarioManager.DeleteAssemblyStep;
            return l_dialog;
        }

        /// <summary>p_actionType is MEDIA (image or video) or AUDIO.</summary>
        public MediaDialog OpenMediaActionDialog(ActionType p_actionType)
        {
            MediaDialog l_dialog = m_application.WindowManager.CreateDialogWindow("media").GetDialogContent<MediaDialog>().First();
            l_dialog.ScenarioController = this;
            return l_dialog;
        }

        /// <summary>A step of type T on its own object under the scene objects, in no scenario yet.</summary>
        public T CreateEmptyAction<T>() where T : XdeAsbStep
        {
            GameObject l_object = new GameObject(typeof(T).Name);
            l_object.transform.SetParent(m_scenarioManager.sceneObjects.transform, false);
            return (T)ScenarioManager.CreateComponent(l_object, typeof(T));
        }

        public XdeAsbTempo CreateTempoAction(float p_tempo)
        {
            XdeAsbTempo l_tempo = CreateEmptyAction<XdeAsbTempo>();
            l_tempo.tempo = p_tempo;
            l_tempo.name = $"Wait {p_tempo} sec";
            return l_tempo;
        }

        /// <summary>A placing step of the part, on an object under the part; its keypoint is bound later.</summary>
        public XdeAsbPlacing CreatePlacingAction(Transform p_partToPlace)
        {
            GameObject l_object = new GameObject("Placing " + p_partToPlace.name);
            l_object.transform.SetParent(p_partToPlace, false);
            XdeAsbPlacing l_placing = (XdeAsbPlacing)ScenarioManager.CreateComponent(l_object, typeof(XdeAsbPlacing));
            l_placing.interestPoints.Add(p_partToPlace.GetComponent<XdeAsbPart>());
            return l_placing;
        }

        public void BindPlacingTarget(XdeAsbPlacing p_placing, Transform p_target)
        {
            ScenarioManager.SetPlacingKeypoint(p_placing, p_target);
            if (p_target != null)
                p_placing.name = "Placing " + p_placing.interestPoints.FirstOrDefault()?.name + " on " + p_target.name;
        }

        /// <summary>A ghost copy of the part as the step's keypoint, with its target entity.</summary>
        public TargetEntity CreatePlacingTarget(XdeAsbPlacing p_placing, Transform p_partToPlace)
        {
            Transform l_keypoint = CreateGhost(p_partToPlace);
            ScenarioManager.SetPlacingKeypoint(p_placing, l_keypoint);
            return m_application.DataModel.Managers.Targets.CreateTargetEntity(l_keypoint);
        }

        public XdeAsbRobotMove CreateRobotMoveAction(Transform p_robot)
        {
            GameObject l_object = new GameObject("Robot " + p_robot.name + " move");
            l_object.transform.SetParent(p_robot, false);
            XdeAsbRobotMove l_move = (XdeAsbRobotMove)ScenarioManager.CreateComponent(l_object, typeof(XdeAsbRobotMove));
            l_move.robotCoupling = CreateRobotCoupling(p_robot);
            return l_move;
        }

        public void BindRobotMoveTarget(XdeAsbRobotMove p_move, Transform p_target)
        {
            ScenarioManager.SetRobotKeypoint(p_move, p_target);
            if (p_target != null && p_move.robotCoupling != null)
                p_move.name = "Robot " + p_move.robotCoupling.name + " move to " + p_target.name;
        }

        /// <summary>The robot tool's Cartesian coupling, made as ScenarioManager makes a robot's (its reference frame at the tool's pose) when it has none.</summary>
        public XdeCartesianPDcoupling CreateRobotCoupling(Transform p_robot)
        {
            ScenarioManager.AddRobotToTarget(p_robot);
            return p_robot.GetComponent<XdeCartesianPDcoupling>();
        }

        public TargetEntity CreateRobotMoveTarget(XdeAsbRobotMove p_move, Transform p_robot)
        {
            Transform l_keypoint = CreateGhost(p_robot);
            ScenarioManager.SetRobotKeypoint(p_move, l_keypoint);
            return m_application.DataModel.Managers.Targets.CreateTargetEntity(l_keypoint);
        }

        /// <summary>A media step (image, video or sound by the entity's type) showing p_media.</summary>
        public IAsbMedia CreateMediaAction(GameObject p_media, float p_displayDuration, bool p_hideWhenComplete)
        {
            SceneEntity l_entity = m_application.DataModel.GetEntityFromObject(p_media);
            Type l_type = l_entity.EntityType == EntityType.IMAGE ? typeof(AsbImage)
                        : l_entity.EntityType == EntityType.VIDEO ? typeof(AsbVideo) : typeof(AsbAudio);
            GameObject l_object = new GameObject("Show " + p_media.name);
            l_object.transform.SetParent(m_scenarioManager.sceneObjects.transform, false);
            IAsbMedia l_step = (IAsbMedia)ScenarioManager.CreateComponent(l_object, l_type);
            l_step.Init(m_application, l_entity);
            l_step.DisplayDuration = p_displayDuration;
            l_step.HideWhenCompete = p_hideWhenComplete;
            return l_step;
        }

        /// <summary>A copy of the step (object and component), beside the original, in no scenario yet.</summary>
        public XdeAsbStep DuplicateAction(XdeAsbStep p_step)
        {
            GameObject l_copy = Instantiate(p_step.gameObject, p_step.transform.parent);
            l_copy.name = p_step.name;
            XdeAsbStep l_step = l_copy.GetComponent(p_step.GetType()) as XdeAsbStep;
            l_step.dependencies.Clear();
            return l_step;
        }

        public List<XdeAsbKeypoint> GetStepKeypoints(XdeAsbStep p_step)
        {
            if (p_step is XdeAsbPlacing l_placing)
                return l_placing.keypoints.Where(p_keypoint => p_keypoint != null).ToList();
            if (p_step is XdeAsbRobotMove l_move)
                return l_move.keypoints.Where(p_keypoint => p_keypoint != null).Cast<XdeAsbKeypoint>().ToList();
            return new List<XdeAsbKeypoint>();
        }

        /// <summary>
        /// On entering SIMULATION: the scene's state stored as the initial one, the media steps bound to
        /// their media (which records how each is shown) and their media hidden, then the scenarios
        /// reset and started, as the Studio's ObjectManager does.
        /// </summary>
        public async Task SetCurrentStateAsInitStateAsync()
        {
            await m_scenarioManager.SetCurrentStateAsInitStateAsync();
            List<IAsbMedia> l_media = MediaSteps();
            l_media.ForEach(BindMedia);
            l_media.ForEach(p_media => p_media.Disable());
            await m_scenarioManager.ResetAllAssemblyScenarios();
            m_scenarioManager.InitAllAssemblyScenarios();
        }

        /// <summary>On leaving SIMULATION: the scenarios reset and stopped (no step runs outside SIMULATION), every media as it was.</summary>
        public async Task ResetAllAssemblyScenarios()
        {
            await m_scenarioManager.ResetAllAssemblyScenarios();
            ScenarioManager.ClearAllAssemblyScenarios();
            MediaSteps().ForEach(p_media => p_media.SetAtInitialState());
        }

        private List<IAsbMedia> MediaSteps() => m_scenarioManager.GetRelevantScenarios().SelectMany(p_scenario => p_scenario.steps).OfType<IAsbMedia>().ToList();

        /// <summary>The step bound to its media, a loaded step by its entity id.</summary>
        private void BindMedia(IAsbMedia p_media) => p_media.Init(m_application, p_media.SceneEntity ?? m_application.DataModel.GetEntityById(p_media.ScenePart));

        private static Transform CreateGhost(Transform p_part)
        {
            GameObject l_ghost = Instantiate(p_part.gameObject, p_part.parent);
            l_ghost.name = p_part.name + "_Keypoint";
            // As ScenarioManager.DuplicateTargetAsNewKeypoint: the copy of the part's robot coupling (and the identity made with it) is removed, so the ghost is not driven,
            // and the copy, its steps gone, is dephysicalised, so it is no engine body.
            ScenarioManager.RemoveComponent(l_ghost, typeof(XdeCartesianPDcoupling));
            ScenarioManager.RemoveComponent(l_ghost, typeof(XdeNetwork.XdeIdentity));
            foreach (XdeAsbStep l_step in l_ghost.GetComponentsInChildren<XdeAsbStep>())
                DestroyImmediate(l_step.gameObject == l_ghost ? (UnityEngine.Object)l_step : l_step.gameObject);
            KinematicsManager.DephysicalizeTarget(l_ghost.transform, true);
            return l_ghost.transform;
        }
    }
}
