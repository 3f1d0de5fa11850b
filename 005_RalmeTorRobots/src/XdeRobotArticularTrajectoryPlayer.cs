/*
 * Plays articular trajectories by forwarding play, pause, stop, loop, smoothing and loading
 * requests to the injected UCRobotArticularTrajectoryPlayer, and mirrors playback in isPlaying and
 * isPaused. Zenject fills the injected fields and then calls Register, which hands this behaviour
 * to the component when it is enabled in the hierarchy and subscribes to the scene manager's
 * simulation start and end events; OnDestroy removes those subscriptions. Each async void method
 * only awaits its Task counterpart, and the playback counterparts do nothing when HasComponent is
 * false. Keypoint positions can also be written into a robot chain's initial positions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    [AddComponentMenu("XDE/Robots/Xde Trajectory Player")]
    public class XdeRobotArticularTrajectoryPlayer : XdeBehaviour
    {
        /// <summary>
        /// May stay null; RegisterEvents and UnregisterEvents then skip subscription, so simulation
        /// start and end no longer change isPlaying or isPaused.
        /// </summary>
        [Inject] XsmSceneManager m_manager;
        /// <summary>
        /// Serialized but hidden; read through LoopEnabled and changed through EnableLoopAsync so
        /// the component is told as well.
        /// </summary>
        [SerializeField] [HideInInspector] bool loopEnabled = true;
        [SerializeField] [HideInInspector] bool smoothingEnabled = false;
        /// <summary>
        /// The robot keypoints
        /// </summary>
        public List<RobotKeypoint> keypoints = new List<RobotKeypoint>();
        [Inject] UCRobotArticularTrajectoryPlayer m_component;
        /// <summary>
        /// Its robot is the root of the chain that SetRobotInitialPositionAsKeypoint(int) fills;
        /// Reset and Awake take the PD controller on the same GameObject when this is unset.
        /// </summary>
        public XdeRobotPDController controller;
        [Header("Sources")]
        public XdeRobotArticularTrajectoryRecorder recorder;
        public string filename;

        /// <summary>
        /// Set locally after the component calls finish and by the simulation event handlers;
        /// nothing here reads them back from the component.
        /// </summary>
        [ReadOnly] public bool isPlaying;
        [ReadOnly] public bool isPaused;

        [Header("Options")]
        public bool enableAtStartup = true;

        [ReadOnly] [HideInInspector] public int index;
        [ReadOnly] [HideInInspector] public int total;
        [ReadOnly] [HideInInspector] public double timing;
        [ReadOnly] [HideInInspector] public double duration;

        public override IUnityComponent UnityComponent => m_component;

        /// <summary>
        /// Runs after field injection, so m_component and m_manager are already set; the events are
        /// subscribed even when the behaviour is disabled and therefore not registered with the
        /// component.
        /// </summary>
        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }

            RegisterEvents();
        }

        /// <summary>
        /// Unsubscribing here stops the scene manager from calling handlers on a destroyed object.
        /// </summary>
        protected void OnDestroy()
        {
            UnregisterEvents();
        }

        public void RegisterEvents()
        {
            if (m_manager != null)
            {
                m_manager.SimulationStarted += OnSimulationStarted;
                m_manager.SimulationEnded += OnSimulationStopped;
            }
        }

        public void UnregisterEvents()
        {
            if (m_manager != null)
            {
                m_manager.SimulationStarted -= OnSimulationStarted;
                m_manager.SimulationEnded -= OnSimulationStopped;
            }
        }

        public async Task OnSimulationStarted()
        {
            // Start-up playback follows enableAtStartup; isPaused is left as it is.
            isPlaying = enableAtStartup;

            // Awaiting a completed task only lets this handler return Task, matching the event's
            // handler type.
            await Task.FromResult(0);
        }

        public async Task OnSimulationStopped()
        {
            // Both flags are cleared at simulation end, whatever state playback was in.
            isPlaying = isPaused = false;

            await Task.FromResult(0);
        }

        /// <summary>
        /// If the trajectory repeats from the beginning once it reaches the last keypoint
        /// </summary>
        public bool LoopEnabled => loopEnabled;

        /// <summary>
        /// Enables or disables trajectory repetition from the beginning once it reaches the last keypoint
        /// </summary>
        /// <param name="value"><see langword="true"/> if the trajectory should repeat from the beginning, <see langword="false"/> otherwise</param>
        public async void EnableLoop(bool value)
        {
            // Fire-and-forget form for callers that cannot await; an exception from the Task
            // version surfaces through the async void context instead of being returned.
            await EnableLoopAsync(value);
        }

        public async Task EnableLoopAsync(bool value)
        {
            // Stored before and regardless of the component call, so LoopEnabled reports the
            // requested value even with no component.
            loopEnabled = value;

            if (m_component != null)
            {
                await m_component.EnableLoop(value);
            }
        }

        /// <summary>
        /// If the trajectory smoothing is currently active
        /// </summary>
        public bool SmoothingEnabled => smoothingEnabled;

        /// <summary>
        /// Enables or disables trajectory smoothing
        /// </summary>
        /// <param name="value"><see langword="true"/> to activate it, <see langword="false"/> to disable it</param>
        public async void EnableSmoothing(bool value)
        {
            await EnableSmoothingAsync(value);
        }

        public async Task EnableSmoothingAsync(bool value)
        {
            // Same pattern as loop: local flag first, component only when injected.
            smoothingEnabled = value;

            if (m_component != null)
            {
                await m_component.EnableSmoothing(value);
            }
        }

        void OnEnable()
        {
        }

        public async void Play()
        {
            await PlayAsync();
        }

        public async Task PlayAsync()
        {
            // HasComponent needs both the adapter and its ClientComponent; otherwise the call does
            // nothing and the flags keep their values.
            if (HasComponent)
            {
                await m_component.Play();
                // Flags change only after Play completes, so an exception from the component
                // leaves them untouched.
                isPlaying = true;
                isPaused = false;
            }
        }

        public async void Pause()
        {
            await PauseAsync();
        }

        public async Task PauseAsync()
        {
            if (HasComponent)
            {
                await m_component.Pause();
                // isPlaying stays true while paused; PlayAsync clears isPaused again.
                isPaused = true;
            }
        }

        public async void Stop()
        {
            await StopAsync();
        }

        public async Task StopAsync()
        {
            if (HasComponent)
            {
                await m_component.Stop();
                isPaused = isPlaying = false;
            }
        }

        public async void LoadRecordedTrajectory()
        {
            // Passes the recorder field as it is, which may be null.
            await LoadRecordedTrajectoryAsync(recorder);
        }

        /// <summary>
        /// Returns false without a component, otherwise whatever the component reports for loading
        /// the given recorder's data.
        /// </summary>
        public async Task<bool> LoadRecordedTrajectoryAsync(XdeRobotArticularTrajectoryRecorder data)
        {
            var res = HasComponent;
            if (res)
            {
                res = await m_component.LoadRecordedTrajectoryAsync(data);
            }
            return res;
        }

        public async void SetKeypoints()
        {
            await SetKeypointsAsync();
        }

        public async Task<bool> SetKeypointsAsync()
        {
            var res = HasComponent;
            if(res)
            {
                res = await m_component.SetKeypoints();
            }
            return res;
        }

        /// <summary>
        /// Uses only the file argument; the serialized filename field is not read here.
        /// </summary>
        public async Task<bool> LoadTrajectoryAsync(string file)
        {
            var res = HasComponent;
            if(res)
            {
                res = await m_component.LoadTrajectoryAsync(file);
            }
            return res;
        }

        /// <summary>
        /// Assigns a robot's initial position from the slice of positions starting at start, then
        /// recurses into each runtime-connected child robot, and returns how many values the robot
        /// and its descendants consumed. Example: an arm with 6 dofs and one child gripper with 2
        /// dofs, start 0 and 8 positions: the arm takes positions 0 to 5, start becomes 6, the
        /// gripper takes 6 and 7 and returns 2, so start ends at 8 and 8 is returned.
        /// </summary>
        int SetRobotInitialPositionAsKeypoint(XdeRobot robot, double[] positions, int start)
        {
            if (robot == null)
            {
                // A null robot consumes nothing, so siblings read from the same offset.
                return 0;
            }

            var start_save = start;
            var numdofs = robot.NumDofs;

            // GetRange throws ArgumentException when fewer than NumDofs values remain from start.
            robot.InitialPosition = new List<double>(positions).GetRange(start, robot.NumDofs).ToArray();
            if (robot.GetComponent<XdeRobotPDController>() != null)
            {
                // Copies the new initial position into the PD controller's desiredPosition;
                // without a PD controller only a warning is logged and the initial position is
                // still set.
                robot.GetComponent<XdeRobotPDController>().CopyInitialPosition();
            }
            else
            {
                Debug.LogWarning($"[{name}] Xde Trajectory Player: robot {robot.name} does not have a PD controller", this);
            }
            start += numdofs;

            foreach (var connection in robot.semanticLayer.runtimeConnections)
            {
                // The current start is read before the recursive call, so each child begins right
                // after the values already consumed and start then advances by the child's count.
                start += SetRobotInitialPositionAsKeypoint(connection.childRobot, positions, start);
            }

            // Consumed count for this subtree, not the absolute offset.
            return start - start_save;
        }

        /// <summary>
        /// Entry point: checks the controller and the keypoint index, logging an error and
        /// returning on failure, then walks the chain from controller.robot at offset 0.
        /// </summary>
        public void SetRobotInitialPositionAsKeypoint(int keypointIndex)
        {
            if (controller == null)
            {
                Debug.LogError($"Unable to set the initial position: no valid controller", this);
                return;
            }

            if (keypointIndex < 0 || keypointIndex >= keypoints.Count)
            {
                Debug.LogError($"Unable to set the initial position: the desired index {keypointIndex} is invalid (num keypoints {keypoints.Count}) ", this);
                return;
            }

            SetRobotInitialPositionAsKeypoint(controller.robot, keypoints[keypointIndex].positions, 0);
        }

        bool HasComponent => m_component != null && m_component.ClientComponent != null;

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it always replaces
        /// controller.
        /// </summary>
        void Reset()
        {
            controller = GetComponent<XdeRobotPDController>();
        }

        void Awake()
        {
            // Keeps a controller assigned in the inspector and only falls back to the one on this
            // GameObject.
            if (controller == null)
            {
                controller = GetComponent<XdeRobotPDController>();
            }
        }

        /// <summary>
        /// One trajectory point; positions are laid out depth-first in the order
        /// SetRobotInitialPositionAsKeypoint walks the robot chain: root dofs first, then each
        /// connected child.
        /// </summary>
        [Serializable]
        public struct RobotKeypoint
        {
            /// <summary>
            /// Time in seconds
            /// </summary>
            public double timing;
            /// <summary>
            /// Joint positions in radians
            /// </summary>
            public double[] positions;
            /// <summary>
            /// Joint velocities in radians per second
            /// </summary>
            public double[] velocities;
        }
    }
}
