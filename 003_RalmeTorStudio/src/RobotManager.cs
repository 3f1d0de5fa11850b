using UnityEngine;
using Zenject;

using RalmeTor.Core;
using RalmeTor.Assembly;


using RalmeTor.Robots;
using RalmeTor.Robots.Monitoring;
using RalmeTor.Haptic;

using xde_types.haptic;

using System;
using System.Threading.Tasks;

using System.Collections.Generic;
using System.Linq;

namespace RalmeTor.Studio
{
    public partial class RobotManager : MonoBehaviour
    {
        private ObjectManager objectManager;

        private void Awake()
        {
            // Instance methods that use objectManager need an ObjectManager in the scene when
            // Awake runs.
            objectManager = FindObjectOfType<ObjectManager>();
        }

        //************************************************************
        // Trajectory  Management

        #region Trajectory Management
        /// <summary>
        /// Check if a part is a robot trajectory tracker
        /// </summary>
        /// <param name="target"> target transform  </param>
        /// <returns> true if a part is a robot trajectory tracker </returns>
        static public bool IsPartTrajectoryTrackerValid(Transform target)
        {
            return target != null && (target.GetComponent<XdeRobotArticularTrajectoryPlayer>() != null);
        }


        /// <summary>
        /// Add a trajectory player to the current target
        /// </summary>
        public void AddTrajectoryTrackerToCurrentTarget()
        {
            // The current target must lie under an XdeRobot, since the lookup result is
            // dereferenced directly.
            AddTrajectoryTrackerToTarget(objectManager.CurrentTarget.GetComponentInParent<XdeRobot>().transform);
        }

        /// <summary>
        /// Add a trajectory player to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public void AddTrajectoryTrackerToTarget(Transform target, bool addStep = false)
        {
            Transform controller = GetRobotPDController(target);
            // The new player object is parented under the robot's PD controller. With no PD
            // controller the object lands at the scene root and the player's controller stays
            // null.
            var gameObject = new GameObject
            {
                transform = { parent = controller }
            };

            MetadataManager.SetName(gameObject.transform, target.name + "_trajectoryPlayer");

            var trajectoryPlayer = gameObject.gameObject.AddComponent<XdeRobotArticularTrajectoryPlayer>();
            trajectoryPlayer.controller = controller?.GetComponent<XdeRobotPDController>();
            if (addStep)
            {
                var reader = ScenarioManager.CreateComponent(trajectoryPlayer.gameObject,typeof(XdeAsbTrajectoryReader)) as XdeAsbTrajectoryReader;
                // A player driven by a scenario step must not loop or start by itself, because the
                // step decides when it plays.
                trajectoryPlayer.EnableLoop(false);
                trajectoryPlayer.enableAtStartup = false;
                reader.trajectoryPlayer = trajectoryPlayer;
            }
        }

        /// <summary>
        /// Remove a trajectory player to the current target
        /// </summary>
        public void RemoveTrajectoryTrackerFromCurrentTarget()
        {
           // The current target must lie under an XdeRobot, since the lookup result is
           // dereferenced directly.
           RemoveTrajectoryTrackerFromTarget(objectManager.CurrentTarget.gameObject.GetComponentInParent<XdeRobot>().transform);
        }

        /// <summary>
        /// Remove a trajectory player to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public void RemoveTrajectoryTrackerFromTarget(Transform target)
        {
            if (target == null)
            {
                return;
            }

            // The scenario step is removed before the player is destroyed, so the scenario never
            // keeps a step that points at a destroyed player.
            RemoveTargetTrajectoryReaderStep(GetArticularTrajectoryPlayer(target));

            Component trajectoryTracker = target.gameObject.GetComponentInChildren<XdeRobotArticularTrajectoryPlayer>();

            if (trajectoryTracker != null)
            {
                // A player that sits on the robot object itself loses only that component. A
                // player on its own child object takes the whole object with it.
                if (trajectoryTracker.GetComponent<XdeRobot>())
                {
                    DestroyImmediate(trajectoryTracker);
                }
                else
                {
                    DestroyImmediate(trajectoryTracker.gameObject);
                }
            }
        }


        /// <summary>
        /// Get a trajectory player attached to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public Transform GetArticularTrajectoryPlayer(Transform target)
        {
            if (target == null)
            {
                return null;
            }
            // Any trajectory player in the target's subtree counts, including one on the target
            // itself.
            var trayPlayer = target.GetComponentInChildren<XdeRobotArticularTrajectoryPlayer>()?.transform;
            if (trayPlayer)
            {
                return trayPlayer;
            }

            return null;
        }


        /// <summary>
        /// Start a trajectory player attached to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public void StartTrajectoryTracker(Transform target)
        {
            if (!ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectoryPlayer))
            {
                return;
            }

            trajectoryPlayer.Play();
        }

        /// <summary>
        /// Pause a trajectory player attached to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public void PauseTrajectoryTracker(Transform target)
        {
            if (!ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectoryPlayer))
            {
                return;
            }

            trajectoryPlayer.Pause();
        }

        /// <summary>
        /// Stop a trajectory player attached to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public void StopTrajectoryTracker(Transform target)
        {
            if (!ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectoryPlayer))
            {
                return;
            }

            trajectoryPlayer.Stop();
        }


        /// <summary>
        /// Retrieve trajectory information from target
        /// </summary>
        /// <param name="target"> target transform </param>
        public void GetTrajectorySummary(Transform target, out int numSteps, out double duration, out bool loop, out bool play, out bool smoothing)
        {
            // All outputs are reset first, so an invalid target or an empty trajectory reports
            // zeros and false.
            numSteps = 0;
            duration = 0;
            loop = false;
            play = false;
            smoothing = false;

            if (!ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectory))
            {
                return;
            }

            loop = trajectory.LoopEnabled;
            play = trajectory.enableAtStartup;
            smoothing = trajectory.SmoothingEnabled;

            if ((trajectory.keypoints == null) || (trajectory.keypoints.Count == 0))
            {
                return;
            }

            numSteps = trajectory.keypoints.Count;
            // The timing of the last keypoint is taken as the total duration, which assumes
            // keypoints are stored in time order. For timings 0, 1.5 and 4, this reports 3 steps
            // and a duration of 4.
            duration = trajectory.keypoints[trajectory.keypoints.Count - 1].timing; //total duration
        }


        public void OnChangeTrajectoryPlayAtStartup(Transform target, bool value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectory))
            {
                trajectory.enableAtStartup = value;
            }
        }

        public void OnChangeTrajectoryLoop(Transform target, bool value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectory))
            {
                trajectory.EnableLoop(value);
            }
        }

        public void OnChangeTrajectorySmoothing(Transform target, bool value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryPlayer trajectory))
            {
                trajectory.EnableSmoothing(value);
            }
        }


        /// <summary>
        /// Add an articular trajectory recorder to target
        /// </summary>
        /// <param name="target"> target  </param>

        public void AddArticularTrajectoryRecorderToTarget(Transform target)
        {
            // Nothing is added when the target is not a robot or already has a recorder, so a
            // robot never gets two recorders.
            if(!ObjectManager.IsPartValid(target, out XdeRobot robot) || ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryRecorder recorder)  )  
            {
                return;
            }
            robot.gameObject.AddComponent<XdeRobotArticularTrajectoryRecorder>();

        }

        public void RemoveArticularTrajectoryRecorderToTarget(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotArticularTrajectoryRecorder recorder) )
            {
                DestroyImmediate(recorder);
            }
        }
        #endregion


        //************************************************************
        // Robot Position Monitoring Management
        #region Robot Position Monitoring
        /// <summary>
        /// Check if a part is a robot position monitor
        /// </summary>
        /// <param name="target"> target transform  </param>
        /// <returns> true if a part is robot position monitor </returns>
        static public bool IsPartRobotPositionMonitorValid(Transform target)
        {
            return ObjectManager.IsPartValid<XdeRobotPositionMonitor>(target);
        }

        /// <summary>
        /// Add a monitor to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public bool AddRobotPositionMonitor(Transform target)
        {
            // Nothing is added when a monitor already exists or the target is no robot. The
            // position buffer gets one entry per degree of freedom.
            if ( !ObjectManager.IsPartValid(target, out XdeRobotPositionMonitor monitor) &&
                    ObjectManager.IsPartValid(target, out XdeRobot robot)) 
            {
                var mon = robot.gameObject.AddComponent<XdeRobotPositionMonitor>();
                mon.robot = robot;
                mon.currentPosition = new double[robot.NumDofs];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove a monitor from target
        /// </summary>
        /// <param name="target"> target transform </param>
        public bool RemoveRobotPositionMonitor(Transform target)
        {
            if(ObjectManager.IsPartValid(target, out XdeRobotPositionMonitor monitor))
            {
                DestroyImmediate(monitor);
                return true;
                
            }
            return false;
        }

        #endregion

        
        //***********************************************************
        // Robot Velocity Monitoring Management
        #region Robot Velocity Monitoring
        /// <summary>
        /// Check if a velocity monitor is valid
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <returns> true if a part is robot velocity monitor </returns>
        static public bool IsPartRobotVelocityMonitorValid(Transform target)
        {
            return ObjectManager.IsPartValid<XdeRobotVelocityMonitor>(target);
        }

        /// <summary>
        /// Add a velocity monitor to target
        /// </summary>
        /// <param name="target"> target transform </param>
        public bool AddRobotVelocityMonitor(Transform target)
        {
            // This follows the same rule as the position monitor, with one velocity entry per
            // degree of freedom.
            if (!ObjectManager.IsPartValid(target, out XdeRobotVelocityMonitor monitor) &&
                    ObjectManager.IsPartValid(target, out XdeRobot robot))
            {
                var mon = robot.gameObject.AddComponent<XdeRobotVelocityMonitor>();
                mon.robot = robot;
                mon.currentVelocity = new double[robot.NumDofs];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove a velocity monitor from target
        /// </summary>
        /// <param name="target"> target transform </param>
        public bool RemoveRobotVelocityMonitor(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotVelocityMonitor monitor))
            {
                DestroyImmediate(monitor);
                return true;
            }
            return false;
        }
        #endregion


        //*********************************************************
        // PD controller Management
        #region RobotPDController
        /// <summary>
        /// Check if a PD controller is valid
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <returns> true if a part is robot PD controller </returns>
        static public bool IsPartRobotPDControllerValid(Transform target)
        {
            return ObjectManager.IsPartValid<XdeRobotPDController>(target);
        }


        /// <summary>
        ///  Add pd controller to target
        /// </summary>
        /// <param name="target">target transform</param>
        public async void AddRobotPDController(Transform target)
        {
            await AddRobotPDControllerAsync(target);
        }


        /// <summary>
        ///  Async version of AddRobotPDController
        /// </summary>
        /// <param name="target">target transform</param>
        public async Task<bool> AddRobotPDControllerAsync(Transform target) 
        {
            if (!ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller) &&
                    ObjectManager.IsPartValid(target, out XdeRobot robot))
            {   

                var controller = robot.gameObject.AddComponent<XdeRobotPDController>();
                controller.Initialize(robot);
                // Controller.Initialize must run first because Size comes from the robot. Every
                // joint then gets a proportional gain of 1e6 and a derivative gain of 100. Gains
                // are set before control is enabled, so no joint is driven with unset gains.
                await controller.SetGainsAsync(Enumerable.Repeat(1e+6, controller.Size)
                        .ToArray(), Enumerable.Repeat(100.0, controller.Size).ToArray());
                await controller.EnableControlAsync(Enumerable.Repeat(true, controller.Size).ToArray());

                return true;
            }
            return false;
        }

        /// <summary>
        /// Synchronize the PD controller with the current robot joint positions
        /// </summary>
        /// <param name="target">target transform</param>
        public async Task SynchronizePDControllerPositionAsync(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller)) 
            {
                // In preparation mode the stored initial position is copied rather than reading live
                // joint positions. Otherwise the current joint positions are read and written as
                // the new desired positions, while the desired velocities are kept.
                if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
                {
                    pdcontroller.CopyInitialPosition();
                    return;
                }
                pdcontroller.Write(await pdcontroller.robot.GetJointPositionsAsync(), pdcontroller.desiredVelocity);

            }
        }

        /// <summary>
        /// Remove the pd controller from target
        /// </summary>
        /// <param name="target">target transform</param>
        public bool RemoveRobotPDController(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                ObjectManager.IsPartValid(target, out XdeRobotController controller);
                DestroyImmediate(pdcontroller);
                return true;
            }
            return false;
        }

        #endregion

        //*********************************************************
        // Robot Controller Management
        #region Robot Controller

        /// <summary>
        /// Check if target has a valid robot controller
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <returns> true if a part has a valid robot controller </returns>
        public static bool IsPartRobotControllerValid(Transform target)
        {
            // A target also counts as having a controller when its parent holds an
            // XdeRobotConfiguration.
            return ObjectManager.IsPartValid<XdeRobotController>(target) 
                || ObjectManager.IsPartValid<XdeRobotConfiguration>(target.parent);
        }

        /// <summary>
        /// Check if target has robot controller based on PD 
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <param name="controller"> robot controller if exists </param>
        private static bool IsPartRobotControllerPDBasedValid(Transform target, out XdeRobotController controller)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController _) &&
                ObjectManager.IsPartValid(target, out controller))
            {
                return true;
            }
            controller = null;
            return false;
        }

       
        public static bool IsPartRobotControllerPDBasedValid(Transform target)
        {
            return IsPartRobotControllerPDBasedValid(target, out _);
        }

        /// <summary>
        /// Get robot control type
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <param name="ctype"> returned type command</param>
        /// <returns> true if the target has a robot controller </returns>
        public static bool GetRobotControllerType(Transform target, out ROBOT_CONTROLLER ctype)
        {
            
            // A simple controller is looked for first on the target, then under a parent that
            // holds a robot configuration. ctype is SIMPLE_CONTROLLER even when the result is
            // false, so callers must check the return value.
            if (ObjectManager.IsPartValid(target, out XdeRobotController controller) && controller as XdeRobotSimpleController)
            {
                ctype = ROBOT_CONTROLLER.SIMPLE_CONTROLLER;
                return true;
            }

            var robot=  target?.transform;
            var rec = robot?.parent;

            if (rec?.GetComponent<XdeRobotConfiguration>() != null)
            {
                if (rec?.GetComponentInChildren<XdeRobotSimpleController>())
                {
                    ctype = ROBOT_CONTROLLER.SIMPLE_CONTROLLER;
                    return true;
                }
            }
            ctype = ROBOT_CONTROLLER.SIMPLE_CONTROLLER;
            return false;
        }

        /// <summary>
        /// Add a robot controller to target
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <returns> true if addition is successful </returns>
        public bool AddRobotSpecificController<T>(Transform target, out T controller) where T : XdeRobotController
        {
            // The controller is added only when the target is a robot without any
            // XdeRobotController. On failure the out value is null.
            if (!ObjectManager.IsPartValid(target, out controller) 
                && ObjectManager.IsPartValid(target, out XdeRobot robot))
            {
                controller = robot.gameObject.AddComponent<T>();
                return true;
            }
            controller = null; 

            return false;
        }

        /// <summary>
        /// Add a robot controller to target
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <returns> true if addition is successful </returns>
        public bool AddRobotController(Transform target, ROBOT_CONTROLLER ctype)
        {
            _ = target.gameObject;
            return false;
        }


        /// <summary>
        /// Remove the robot controller from target
        /// </summary>
        /// <param name="target"> target transform </param>
        /// <returns> true if remove the robot controller from target </returns>
        /// 
        public bool RemoveRobotController(Transform target)
        {
            var targetFrom = target.gameObject;
            if (ObjectManager.IsPartValid(target, out XdeRobotController controller))
            {
                GetRobotControllerType(target, out ROBOT_CONTROLLER ctype);
                DestroyImmediate(controller);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set desired position to target for the selected degree of freedom
        /// </summary>
        /// <param name="target"> target transform</param>
        /// <param name="jointIndex"> target degree of freedom </param>
        /// <param name="value"> desired position value </param>
        /// <param name="affect"> application celerity </param>
        public void SetCurrentPDControllerDesiredPosition(Transform target, int jointIndex, float value, bool affect)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                // jointIndex must lie within the desired-position array. The value is only sent to
                // the controller when affect is true.
                pdcontroller.desiredPosition[jointIndex] = value;
                if (affect) 
                {
                    pdcontroller.Write(pdcontroller.desiredPosition, pdcontroller.desiredVelocity);
                }
            }
            
        }

        /// <summary>
        /// Set target all desired positions to target 
        /// </summary>
        /// <param name="target"> target transform</param>
        public void SetCurrentPDControllerDesiredPositions(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                pdcontroller.Write(pdcontroller.desiredPosition, pdcontroller.desiredVelocity);
            }

        }

        /// <summary>
        /// Set proportional gain to target for the selected degree of freedom
        /// </summary>
        /// <param name="target"> target transform</param>
        /// <param name="jointIndex"> target degree of freedom </param>
        /// <param name="value"> gain value </param>
        public void SetCurrentPDControllerProportionalGain(Transform target, int jointIndex, float value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                // The gain is only stored here. It takes effect when SetCurrentPDControllerGains
                // is called.
                pdcontroller.proportionalGain[jointIndex] = value;
            }
        }

        /// <summary>
        ///  Set pd control activation to target for the selected degree of freedom
        /// </summary>
        /// <param name="target"> target transform</param>
        /// <param name="jointIndex"> target degree of freedom </param>
        /// <param name="value"> activation of pd control value </param>
        public void SetCurrentPDControllerActivation(Transform target, int jointIndex, bool value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                // The flag is only stored here. It takes effect through
                // SetCurrentPDControllerActivations.
                pdcontroller.enableOnStart[jointIndex] = value;
            }
        }

        /// <summary>
        /// Set pd controller activations to target
        /// </summary>
        /// <param name="target"> target transform</param>
        public void SetCurrentPDControllerActivations(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                pdcontroller.EnableControl(pdcontroller.enableOnStart);
            }
        }

        /// <summary>
        /// Set derived gain to target for the selected degree of freedom
        /// </summary>
        /// <param name="target"> target transform</param>
        /// <param name="jointIndex"> target degree of freedom </param>
        /// <param name="value"> gain value </param>
        public void SetCurrentPDControllerDerivedGain(Transform target, int jointIndex, float value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                // The gain is only stored here. It takes effect when SetCurrentPDControllerGains
                // is called.
                pdcontroller.derivedGain[jointIndex] = value;
            }
        }

        /// <summary>
        /// Set gains to controller
        /// </summary>
        /// <param name="target"> target transform</param>
        public void SetCurrentPDControllerGains(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobotPDController pdcontroller))
            {
                pdcontroller.SetGains(pdcontroller.proportionalGain, pdcontroller.derivedGain);
            }
        }
        #endregion


        //*********************************************************
        // Robot Trajectory reader management

        #region Robot Trajectory Real Management

        /// <summary>
        /// Get trajectory players of target 
        /// </summary>
        /// <param name="target"> target </param>
        /// <returns> list of trajectory players </returns>
        public List<Transform> GetTargetTrajectoryPlayers(Transform target)
        {
            var trajectoryPlayers = new List<Transform>();

            if (target == null)
            {
                return trajectoryPlayers;
            }

            // Every player in the scene is scanned and kept only when its controller is the
            // target's PD controller. Duplicates are filtered out. A player with no controller is
            // skipped.
            var arrayTrajectoryPlayers = objectManager.sceneObjects.GetComponentsInChildren<XdeRobotArticularTrajectoryPlayer>();
            target =GetRobotPDController(target);

            for (int i = 0; i < arrayTrajectoryPlayers.Length; i++)
            {
                if (arrayTrajectoryPlayers[i].controller != null && arrayTrajectoryPlayers[i].controller.transform == target && !trajectoryPlayers.Contains(arrayTrajectoryPlayers[i].transform))
                {
                    trajectoryPlayers.Add(arrayTrajectoryPlayers[i].transform);
                }
            }

            return trajectoryPlayers;
        }


        /// <summary>
        /// Add a trajectory play step to scenario for target
        /// </summary>
        /// <param name="targetTrajectoryPlayer"> target trajectory player </param>
        public void AddTargetTrajectoryReaderStep(Transform targetTrajectoryPlayer)
        {
            if (!targetTrajectoryPlayer)
            {
                return;
            }

            var trajectoryPlayer = targetTrajectoryPlayer.GetComponent<XdeRobotArticularTrajectoryPlayer>();

            if (trajectoryPlayer == null)
            {
                return;
            }

            var reader = ScenarioManager.CreateComponent(targetTrajectoryPlayer.gameObject,typeof(XdeAsbTrajectoryReader))as XdeAsbTrajectoryReader;
            trajectoryPlayer.EnableLoop(false);
            trajectoryPlayer.enableAtStartup = false;
            reader.trajectoryPlayer = trajectoryPlayer;
        }


        /// <summary>
        /// Remove trajectory player step from scenario for target
        /// </summary>
        /// <param name="trajPlayer"> target </param>
        public void RemoveTargetTrajectoryReaderStep(Transform trajPlayer)
        {

            if (trajPlayer != null)
            {
                var reader = trajPlayer.GetComponent<XdeAsbTrajectoryReader>();
                if (reader == null)
                {
                    return;
                }
                ScenarioManager.RemoveAssemblyStep(reader);
                DestroyImmediate(reader);
            }

        }


        /// <summary>
        /// Get trajectory reader assembly name
        /// </summary>
        /// <param name="trajReader"> target </param>
        /// <returns> target name </returns>
        public static string GetTrajectoryReaderStepName(Transform trajReader)
        {
            // A null target gives an empty name.
            if (trajReader != null)
            {
                return trajReader.name;
            }
            return "";
        }


        /// <summary>
        /// Set a new trajectory reader assembly name
        /// </summary>
        /// <param name="trajReader"> target </param>
        /// <param name="newName"> new name </param>
        public static void SetTrajectoryReaderStepName(Transform trajReader, string newName)
        {
            if (trajReader != null)
            {
                MetadataManager.SetName(trajReader.transform, newName);
            }
        }

        #endregion

        //*********************************************************
        // Robot Manipulation

        #region Robot Management

        /// <summary>
        /// Check if target gameobject belongs  to a robot
        /// </summary>
        /// <param name="rb"> target gameobject </param>
        /// <returns> true if target belongs to a robot </returns>
        private bool IsPartOfRobot(XdeRigidBody rb)
        {
            // Every robot under the object manager is searched, not only the target's own parent
            // robot.
            XdeRobot[] robotList = objectManager.GetComponentsInChildren<XdeRobot>();
            foreach (var robot in robotList)
            {
                foreach (XdeRobot.XdeRobotBody robotBody in robot.robotBodies)
                {
                    if (robotBody.body == rb)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Get the root robot body of target
        /// </summary>
        /// <param name="target"> target </param>
        /// <returns> robot root </returns>
        public Transform GetRoot(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRigidBody rb))
            {
                return GetRoot(rb).transform;
            }
            return null;
        }

        /// <summary>
        /// Get the root robot body of target
        /// </summary>
        /// <param name="rb"> target </param>
        /// <returns> root robot body </returns>
        private XdeRigidBody GetRoot(XdeRigidBody rb)
        {
            XdeRigidBody parentRb = rb;
            XdeJoint joint = parentRb.GetComponent<XdeJoint>();
            // This walks up through parentBody links until it reaches a joint with no parent body.
            // Every body on the way must carry an XdeJoint.
            while (joint.parentBody != null)
            {
                parentRb = joint.parentBody;
                joint = parentRb.GetComponent<XdeJoint>();
            }
            return parentRb;
        }


        /// <summary>
        /// Check if target  is part of a robot
        /// </summary>
        /// <param name="target"> robot part </param>
        /// <returns> true if target is part of a robot </returns>
        public static bool IsPartOfRobot(Transform target)
        {
            if (ObjectManager.IsPartValid(target, out XdeRigidBody rb))
            {
                // Only the nearest parent robot is checked, and the body must be listed in its
                // robotBodies.
                var tmp = target.GetComponentInParent<XdeRobot>();
                if (tmp != null && tmp.robotBodies != null)
                {
                    foreach (var robotBody in tmp.robotBodies)
                    {
                        if (robotBody.body == rb)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Get the robot  of target
        /// </summary>
        /// <param name="target"> robot part</param>
        /// <returns> target robot object  </returns>
        public static Transform GetRobot(Transform target)
        {
            if (target != null)
            {
                var tmp = target.GetComponentInParent<XdeRobot>();
                if (tmp != null)
                {
                    return tmp.transform;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the PD controller of target
        /// </summary>
        /// <param name="target"> robot part </param>
        /// <returns> transform of the PD controller </returns>
        public static Transform GetRobotPDController(Transform target)
        {
            if (target != null)
            {
                var tmp = target.GetComponentInParent<XdeRobotPDController>();
                if (tmp != null)
                {
                    return tmp.transform;
                }
            }

            return null;
        }



        /// <summary>
        /// Create a robot from hierarchy
        /// </summary>
        /// <param name="rb"> target rigid body</param>
        /// <param name="rootTransform">  root transform </param>
        private void CreateRobot(XdeRigidBody rb, Transform rootTransform)
        {
            // The XdeRobot goes on rootTransform, while its root body is found by walking up the
            // joints from rb.
            XdeRigidBody root = GetRoot(rb);

                XdeRobot tmp = rootTransform.gameObject.AddComponent<XdeRobot>();
                tmp.root = root;
                tmp.BuildFromHierarchy();
        }

        /// <summary>
        /// Repair robot from target
        /// </summary>
        /// <param name="target"> target part</param>
        /// <returns> true if repair is succesfull </returns>
        public bool RepairRobot(Transform target)
        {
            //if we select a robot root
            if (ObjectManager.IsPartValid(target, out XdeRobot robot))
            {
                robot.BuildFromHierarchy();
                return true;
            }
            //if we select a robot body
            else if (ObjectManager.IsPartValid(target, out XdeRigidBody rb) && IsPartOfRobot(target))
            {
                // The robot rebuilt is the one above the root body of the selected part's joint
                // chain.
                XdeRigidBody parentRb = GetRoot(rb);
                var tmpRobot = parentRb.GetComponentInParent<XdeRobot>();

                tmpRobot.BuildFromHierarchy();
                return true;

            }

            return false;

        }

        /// <summary>
        /// Remove target robot
        /// </summary>
        /// <param name="target"></param>
        public void RemoveRobot(Transform target)
        {

            // Monitors and controllers are removed before the XdeRobot component they reference.
            // Each removal is a no-op when its component is absent.
            RemoveRobotPositionMonitor(target);
            RemoveRobotVelocityMonitor(target);
            RemoveRobotController(target);
            RemoveRobotPDController(target);


            if (ObjectManager.IsPartValid(target, out XdeRobot robot))
            {
                DestroyImmediate(robot);
            }
        }


        /// <summary>
        /// Set the initial position of at the associated jointIndex 
        /// </summary>
        /// <param name="target"> target </param>
        /// <param name="jointIndex"> jointIndex </param>
        /// <param name="value"> value of the initial position </param>
        public void SetCurrentRobotInitialPosition(Transform target, int jointIndex, float value)
        {
            if (ObjectManager.IsPartValid(target, out XdeRobot robot))
            {
                // Joint indices count only bodies that carry an XdeUnitJoint. Bodies without one
                // are skipped and do not use up an index. For bodies [base without joint, A, B],
                // index 0 sets A and index 1 sets B. An index past the last unit joint ends the
                // loop with no change.
                var nbJointEntries = robot.robotBodies != null ? robot.robotBodies.Length : 0;

                var iterator = 0;
                var curentJointEntry = iterator < nbJointEntries ? robot.robotBodies[iterator] : null;
                while (curentJointEntry != null)
                {
                    var joint = curentJointEntry?.body?.GetComponent<XdeUnitJoint>();
                    if (joint == null)
                    {
                        curentJointEntry = ++iterator < nbJointEntries ? robot.robotBodies[iterator] : null;
                        continue;
                    }
                    else if (joint != null)
                    {
                        if (jointIndex == 0)
                        {
                            // A unit joint that is not a hinge is written through its prismatic
                            // initial position rather than an angle.
                            if (joint as XdeHingeJoint)
                            {
                                (joint as XdeHingeJoint).initialAngle = value;
                            }
                            else
                            {
                                (joint as XdePrismaticJoint).initialPosition = value;
                            }

                            return;
                        }
                        else
                        {
                            // Each unit joint passed over uses up one index, so the search stops
                            // at the jointIndex-th unit joint.
                            jointIndex = jointIndex - 1;
                            curentJointEntry = ++iterator < nbJointEntries ? robot.robotBodies[iterator] : null;
                        }
                    }
                }
            }
        }

        #endregion

        //*********************************************************
        // Gripper Controller management

        #region Gripper Controller Management

        public async static void AssociateSimpleGripperController(Transform robotConfiguration)
        {
            await AssociateSimpleGripperControllerAsync(robotConfiguration);
        }

        /// <summary>
        /// Attach a manual gripper controller to the robot
        /// </summary>
        /// <param name="robotConfiguration"> target robot configuration </param>
        public async static Task AssociateSimpleGripperControllerAsync(Transform robotConfiguration)
        {
            var robotController = robotConfiguration.GetComponentInChildren<XdeRobotController>();
            if (robotController != null)
            {
                // Only one gripper controller kind is kept. A haptic one is removed before the
                // manual one is reused or added.
                var virtuoseGripperController = robotController.gameObject.GetComponent<XdeVirtuoseGripperController>();
                if (virtuoseGripperController != null)
                {
                    DestroyImmediate(virtuoseGripperController);
                }
                var manualGripperController = robotController.gameObject.GetComponent<XdeManualGripperController>();
                if (manualGripperController == null)
                {
                    manualGripperController = robotController.gameObject.AddComponent<XdeManualGripperController>();
                }
                // The manual gripper closes at angle 0 and opens at angle 1.
                manualGripperController.closeAngle = 0;
                manualGripperController.openAngle = 1;
                await robotController.SetGripperControllerAsync(manualGripperController);
            }

            if (robotController is XdeRobotSimpleController simpleRobotController)
            {
                simpleRobotController.connectAtStartup = true;
            }
            else
            {
               await Task.FromResult(0);
            }
        }


        /// <summary>
        /// Attach a virtuose gripper controller
        /// </summary>
        /// <param name="manip"> target virtuose manipulator </param>
        /// <param name="robotConfiguration"> target robot configuration</param>
        public async static void AssociateVirtuoseGripperController(Transform manip, Transform robotConfiguration)
        {
           await AssociateVirtuoseGripperControllerAsync(manip, robotConfiguration);
        }


        /// <summary>
        /// Async version of AssociateVirtuoseGripperController
        /// </summary>
        /// <param name="manip"> target virtuose manipulator </param>
        /// <param name="robotConfiguration"> target robot configuration</param>
        public async static Task AssociateVirtuoseGripperControllerAsync(Transform manip, Transform robotConfiguration)
        {
            if (manip == null || robotConfiguration == null)
                return;

            // Find virtuose robot
            var virtuose = manip.GetComponent<XdeVirtuose>();
            if (virtuose == null)
                return;

            // Find XdeRobot
            XdeRobotConfiguration xdeRobotConfiguration = robotConfiguration.GetComponent<XdeRobotConfiguration>();
            // Setup the virtuose values from what is saved in the robotConfiguration object
            virtuose.kt = xdeRobotConfiguration.kt;
            virtuose.kr = xdeRobotConfiguration.kr;
            virtuose.bt = xdeRobotConfiguration.bt;
            virtuose.br = xdeRobotConfiguration.br;
            virtuose.forceFactor = xdeRobotConfiguration.forceFactor;
            virtuose.speedFactor = xdeRobotConfiguration.speedFactor;

            //We also want to override some settings of the scenario virtuose controller
            //(button mapping)


            // Get robot controller
            var robotController = xdeRobotConfiguration.GetComponentInChildren<XdeRobotController>();
            if (robotController != null)
            {
                // The manual gripper controller is removed so that the haptic one is the only
                // gripper on the controller.
                var manualGripperController = robotController.gameObject.GetComponent<XdeManualGripperController>();
                if (manualGripperController != null)
                {
                    DestroyImmediate(manualGripperController);
                }
                // Initialize a gripper controller
                var virtuoseGripperController = robotController.gameObject.GetComponent<XdeVirtuoseGripperController>();
                if (virtuoseGripperController == null)
                {
                    virtuoseGripperController = robotController.gameObject.AddComponent<XdeVirtuoseGripperController>();
                }
                virtuoseGripperController.virtuose = virtuose;
                await robotController.SetGripperControllerAsync(virtuoseGripperController);

                // Connect mapping to the robot
                var virtuoseButtonListener = virtuose.GetComponent<XdeVirtuoseButtonListener>();
                if (virtuoseButtonListener != null)
                {
                    virtuoseButtonListener.robot = robotController;
                }
                
            }

            // With a haptic gripper, a simple controller is set not to connect at startup.
            switch(robotController as XdeRobotSimpleController)
            {
                case null:
                    await Task.FromResult(0);
                    break;
                default:
                    (robotController as XdeRobotSimpleController).connectAtStartup = false;
                    break;
            }

           
            
            
        }

        /// <summary>
        /// Destroy all gripper controllers of a robot without awaiting
        /// </summary>
        /// <param name="robotConfiguration">target robot configuration</param>
        public async static void DestroyGripperController(Transform robotConfiguration)
        {
           await DestroyGripperControllerAsync(robotConfiguration);
        }

        /// <summary>
        /// Destroy all gripper controllers of a robot
        /// </summary>
        /// <param name="robotConfiguration">target robot configuration</param>
        public async static Task DestroyGripperControllerAsync(Transform robotConfiguration)
        {
            if (robotConfiguration == null)
            {
                return;
            }
            // Find XdeRobot
            XdeRobotConfiguration xdeRobotConfiguration = robotConfiguration.GetComponent<XdeRobotConfiguration>();

            // Get robot controller
            var robotController = xdeRobotConfiguration.GetComponentInChildren<XdeRobotController>();
            if (robotController != null)
            {
                if (robotController.GripperController != null)
                {
                    // The gripper component is destroyed first, then the controller's reference is
                    // cleared so that it does not point at a destroyed object.
                    DestroyImmediate(robotController.GripperController);
                }
                await robotController.SetGripperControllerAsync(null);
            }
        }

        /// <summary>
        /// Read the configuration of the virtuose gripper controller of a robot
        /// </summary>
        /// <param name="robotConfiguration"> target robot configuration</param>
        public static void ReadConfiguration(Transform robotConfiguration, ref double closeAngle, ref double openAngle, ref int positiveRotationButton, ref int negativeRotationButton, ref int triggerSource, ref int triggerIndex)
        {
            // These defaults are returned when there is no controller or no haptic gripper.
            // Rotation buttons are never read here, so they stay at -1.
            closeAngle = 1;
            openAngle = 0;
            positiveRotationButton = -1;
            negativeRotationButton = -1;
            triggerSource = 0;
            triggerIndex = 0;
            var robotController = robotConfiguration.GetComponentInChildren<XdeRobotController>();
            if (robotController == null)
            {
                return;
            }
            var virtuoseGripperController = robotController.gameObject.GetComponent<XdeVirtuoseGripperController>();
            if (virtuoseGripperController != null)
            {
                closeAngle = virtuoseGripperController.closeAngle;
                openAngle = virtuoseGripperController.openAngle;
                triggerSource = (int)virtuoseGripperController.triggerSource;
                triggerIndex = virtuoseGripperController.triggerIndex;
            }
        }

        /// <summary>
        /// Apply the configuration without awaiting
        /// </summary>
        /// <param name="robotConfiguration"> target robot configuration</param>
        /// <param name="closeAngle"> angle closing </param>
        /// <param name="openAngle"> angle opening </param>
        /// <param name="positiveRotationButton"></param>
        /// <param name="negativeRotationButton"></param>
        /// <param name="triggerSource"></param>
        /// <param name="triggerIndex"></param>
        public async static void ApplyConfiguration(Transform robotConfiguration, double closeAngle, double openAngle, int positiveRotationButton, int negativeRotationButton, int triggerSource, int triggerIndex)
        {
            await ApplyConfigurationAsync(robotConfiguration,closeAngle,openAngle,positiveRotationButton,negativeRotationButton,triggerSource,triggerIndex);
        }

        /// <summary>
        /// Apply the configuration to the virtuose gripper controller of a robot
        /// </summary>
        /// <param name="robotConfiguration"> target robot configuration</param>
        /// <param name="closeAngle"> angle closing </param>
        /// <param name="openAngle"> angle opening </param>
        /// <param name="triggerSource"></param>
        /// <param name="triggerIndex"></param>
        public async static Task ApplyConfigurationAsync(Transform robotConfiguration, double closeAngle, double openAngle, int positiveRotationButton, int negativeRotationButton, int triggerSource,int triggerIndex)
        {
            var robotController = robotConfiguration.GetComponentInChildren<XdeRobotController>();
            if (robotController == null)
            {
                return;
            }
            var virtuoseGripperController = robotController.gameObject.GetComponent<XdeVirtuoseGripperController>();
            if (virtuoseGripperController != null)
            {
                virtuoseGripperController.closeAngle = closeAngle;
                virtuoseGripperController.openAngle = openAngle;
                // The int is cast directly to trigger_input, so it must match one of that enum's
                // values.
                virtuoseGripperController.triggerSource = (trigger_input)triggerSource;
                virtuoseGripperController.triggerIndex = triggerIndex;
                // Connect mapping to the robot
                await robotController.SetGripperControllerAsync(virtuoseGripperController);
            }
        }

        #endregion

        /// <summary>
        /// the type of the controller
        /// </summary>
        public enum ROBOT_CONTROLLER
        {
            /// <summary>
            /// This is the only controller type, so every ctype result is SIMPLE_CONTROLLER.
            /// </summary>
            SIMPLE_CONTROLLER
        }
    }
}
