/*
 * Turns an application mode, a requested view type and the set of known cameras into three
 * selections, and tells listeners when any of them changes. Assigning Parameters is the only
 * trigger. The setter either resets everything on entering LAUNCHER or, when the mode, requested
 * view or camera list differ, calls Run. Run builds a Context whose current view comes from the
 * camera displayed so far. It then asks three CameraRuleEngine instances, built from one shared
 * rule set, for the active, displayed and priority cameras, in that order. OnStateExit sets a flag
 * that blocks Run until a different application mode is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.XR.CoreUtils.Collections;
using UnityEngine;

namespace XRTwin.AppLogic.Scene.Cameras
{
    /// <summary>
    /// This class is responsible for determining the appropriate camera(s) to display in the application.
    /// It evaluates conditions based on the application mode, requested view type, and the current view type
    /// to select the active cameras, a displayed camera and a priority camera.
    /// The selection process involves evaluating a set of rules defined in ConfigureCameraRules. Each rule consists of:
    /// A condition that determines whether the rule is applicable.
    /// A filter that matches camera configurations.
    /// Three lists of CameraRule objects are maintained: one for the active rules, one for the displayed rules, and one for the priority rules.
    /// The active camera is used to enable/disable the appropriate camera objects in the scene.
    /// The displayed camera is a camera allowed to render the scene in a viewport. 
    /// The priority camera is a camera that have the priority over other cameras.
    /// </summary>
    public class CameraSelector
    {
        /// <summary>
        /// Mutable value type: reading Parameters yields a copy, so a caller changes a field on
        /// that copy and assigns it back for the setter to see it.
        /// </summary>
        public struct CameraSelectorParameters
        {
            public XRApplicationMode ApplicationMode;
            public ViewType RequestedViewType;
            /// <summary>
            /// Every known camera: the candidates the engines filter, and the set whose complement
            /// of the active cameras becomes the inactive list.
            /// </summary>
            public IReadOnlyList<CameraData> CameraDatas;

            public CameraSelectorParameters(XRApplicationMode p_applicationMode, ViewType p_requestedViewType, IReadOnlyList<CameraData> p_activeCameras)
            {
                ApplicationMode = p_applicationMode;
                RequestedViewType = p_requestedViewType;
                CameraDatas = p_activeCameras;
            }
        }

        /// <summary>
        /// Each engine gets its own rule list from ConfigureCameraRules, but the three lists share
        /// the same rule instances.
        /// </summary>
        private readonly CameraRuleEngine m_activeCameraEngine;
        private readonly CameraRuleEngine m_displayedCameraEngine;
        private readonly CameraRuleEngine m_priorityCameraEngine;

        /// <summary>
        /// Raised only when the active list differs from the previous one, not when only the
        /// inactive list does.
        /// </summary>
        public event Action<IReadOnlyList<CameraData>> ActivatedCameraChanged;
        public event Action<CameraData> PriorityCameraChanged;
        public event Action<CameraData> DisplayedCameraChanged;
        /// <summary>
        /// Raised from OnReset, which bypasses the displayed and priority change events.
        /// </summary>
        public event Action Reset;

        /// <summary>
        /// Exposes the live internal list: SetActiveCameras, OnStateExit and ResetActiveCameras
        /// replace it, while OnReset empties it in place.
        /// </summary>
        public IReadOnlyList<CameraData> ActiveCameras => m_activeCameras;

        /// <summary>
        /// The setter compares with Equals and raises DisplayedCameraChanged only on a real change,
        /// so repeated runs with the same result stay silent.
        /// </summary>
        public CameraData DisplayedCamera
        {
            get => m_displayedCamera;
            private set
            {
                if (m_displayedCamera.Equals(value) == false)
                {
                    m_displayedCamera = value;
                    OnDisplayedCameraChange(m_displayedCamera);
                }
            }
        }

        private List<CameraData> m_activeCameras;
        /// <summary>
        /// Every camera of the parameters not selected as active; compared on each run so that a
        /// change in the inactive set alone still reaches the activation delegate.
        /// </summary>
        private List<CameraData> m_inactiveCameras;
        private CameraData m_displayedCamera;
        /// <summary>
        /// Same change-only notification as DisplayedCamera, through PriorityCameraChanged.
        /// </summary>
        public CameraData PriorityCamera
        {
            get => m_priorityCamera;
            private set
            {
                if (m_priorityCamera.Equals(value) == false)
                {
                    m_priorityCamera = value;
                    OnPriorityCameraChange(m_priorityCamera);
                }
            }
        }

        private CameraData m_priorityCamera;

        private CameraSelectorParameters m_parameters;
        /// <summary>
        /// Set by OnStateExit and cleared only when a new Parameters value carries a different
        /// application mode; while true, parameter changes are stored but Run is skipped.
        /// </summary>
        private bool m_isInStateTransition;

        public CameraSelectorParameters Parameters
        {
            get => m_parameters;
            set
            {
                // Leaving any other mode for LAUNCHER stores the value and resets instead of
                // running, so no rule is evaluated for LAUNCHER and the current selections are
                // dropped. Assigning LAUNCHER while already in LAUNCHER falls through to the
                // normal path, where Run is still skipped.
                if (m_parameters.ApplicationMode != value.ApplicationMode &&
                    value.ApplicationMode == XRApplicationMode.LAUNCHER)
                {
                    m_parameters = value;
                    OnReset();
                    return;
                }

                // A new mode ends the blocking set by OnStateExit, so entering SIMULATION after
                // leaving DESIGN evaluates the rules again.
                if (m_parameters.ApplicationMode != value.ApplicationMode) m_isInStateTransition = false;

                bool isModeChanged = m_parameters.RequestedViewType != value.RequestedViewType ||
                                     m_parameters.ApplicationMode != value.ApplicationMode;

                // When CameraData.AreListEqual reports equal lists and neither the mode nor the
                // view changed, the new value is not even stored.
                bool areCameraDatasChanged = !CameraData.AreListEqual(m_parameters.CameraDatas, value.CameraDatas);

                if (isModeChanged || areCameraDatasChanged)
                {
                    m_parameters = value;
                    // The value is stored even while Run is blocked, so the next allowed run works
                    // on the latest cameras.
                    if (m_isInStateTransition == false && m_parameters.ApplicationMode != XRApplicationMode.LAUNCHER)
                        Run();
                }
            }
        }

        private Action<IReadOnlyList<CameraData>> m_activateCamerasDelegate;

        /// <summary>
        /// Starts in LAUNCHER with DESKTOP and an empty camera list, so the first assignment of any
        /// other mode counts as a mode change and runs the rules. The delegate receives the active
        /// list whenever the active or inactive list changes; SceneCameraManager passes a method
        /// that switches camera GameObjects.
        /// </summary>
        public CameraSelector(Action<IReadOnlyList<CameraData>> p_activateCamerasDelegate)
        {
            m_activeCameras = new List<CameraData>();
            m_inactiveCameras = new List<CameraData>();
            m_isInStateTransition = false;

            m_parameters = new CameraSelectorParameters(XRApplicationMode.LAUNCHER, ViewType.DESKTOP,
                new ReadOnlyList<CameraData>(new List<CameraData>()));

            ConfigureCameraRules(
                out List<CameraRule> activeCameraRules,
                out List<CameraRule> displayedCameraRules,
                out List<CameraRule> priorityCameraRules);

            m_activeCameraEngine = new CameraRuleEngine("Active", activeCameraRules);
            m_displayedCameraEngine = new CameraRuleEngine("Displayed", displayedCameraRules, true);
            m_priorityCameraEngine = new CameraRuleEngine("Priority", priorityCameraRules, true);

            m_activateCamerasDelegate = p_activateCamerasDelegate;
        }

        /// <summary>
        /// Replaces both lists with empty ones without raising events or touching the transition
        /// flag. The next Run then reports a change, and calls the delegate, as soon as it selects
        /// any camera or leaves any camera inactive.
        /// </summary>
        public void ResetActiveCameras()
        {
            m_activeCameras = new List<CameraData>();
            m_inactiveCameras = new List<CameraData>();
        }

        /// <summary>
        /// The current view type is that of the camera displayed before this run, or null when none
        /// is valid, so the same mode and requested view can pick different rules depending on what
        /// is shown. Example: SIMULATION requesting DESKTOP while a VR camera is displayed matches
        /// both the desktop viewer rule and the VR actor rule in the active list; the displayed
        /// list holds only the first rule, the priority list only the second.
        /// </summary>
        private void Run()
        {
            var currentMode = m_parameters.ApplicationMode;
            var requestedViewType = m_parameters.RequestedViewType;
            var currentViewType = m_displayedCamera.IsValid() ? (ViewType?)m_displayedCamera.ViewType : null;

            var context = new Context(currentMode, requestedViewType, currentViewType);

            // Active cameras are set first because both checks below test membership in
            // ActiveCameras.
            SetActiveCameras(m_activeCameraEngine.Run(context, m_parameters.CameraDatas));

            var displayedCameras = m_displayedCameraEngine.Run(context, m_parameters.CameraDatas);
            // Only the first returned camera counts; an empty result stores the default value.
            DisplayedCamera = displayedCameras.Count > 0 ? displayedCameras[0] : default;
            // The displayed camera must be one of the active cameras; the setter has already
            // raised DisplayedCameraChanged by the time this check can throw.
            if (DisplayedCamera.IsValid() && !ActiveCameras.Contains(DisplayedCamera))
                throw new Exception(
                    $"{GetType().Name}" +
                    $" : m_activeCameras does not contain m_displayedCamera. the displayed camera must be active. " +
                    $"{DisplayedCamera}");

            // Same selection for the priority camera, from a rule list that differs from the
            // displayed one, so the priority and displayed cameras can be two different cameras.
            var priorityCameras = m_priorityCameraEngine.Run(context, m_parameters.CameraDatas);
            PriorityCamera = priorityCameras.Count > 0 ? priorityCameras[0] : default;
            if (PriorityCamera.IsValid() && !ActiveCameras.Contains(PriorityCamera))
                throw new Exception(
                    $"{GetType().Name}" +
                    $" : m_activeCameras does not contain m_priorityCamera. the priority camera must be active. " +
                    $"{PriorityCamera}");
        }

        /// <summary>
        /// Except gives the cameras of the parameters that are not in the new active list, as a set
        /// difference with duplicates dropped. The delegate runs when either list changed, the
        /// event only when the active list did. Example: a camera is added that no rule picks; the
        /// active list is unchanged but the inactive list grows, so the delegate runs and can
        /// switch the new camera off, while ActivatedCameraChanged stays silent.
        /// </summary>
        private void SetActiveCameras(List<CameraData> p_activesCameras)
        {
            var inactiveCameras = m_parameters.CameraDatas.Except(p_activesCameras).ToList();
            bool areCamerasChanged = !CameraData.AreListEqual(m_activeCameras, p_activesCameras);
            bool areinactiveChanged = !CameraData.AreListEqual(m_inactiveCameras, inactiveCameras);

            if (areCamerasChanged || areinactiveChanged)
            {
                m_activeCameras = p_activesCameras;
                m_inactiveCameras = inactiveCameras;

                m_activateCamerasDelegate?.Invoke(m_activeCameras);

                if (areCamerasChanged) OnActivatedCameraChange(m_activeCameras);
            }
        }

        /// <summary>
        /// Blocks Run until a new application mode is assigned and empties both lists without
        /// events, so the first run in the next mode compares its result against empty lists.
        /// </summary>
        public void OnStateExit()
        {
            m_isInStateTransition = true;
            m_activeCameras = new List<CameraData>();
            m_inactiveCameras = new List<CameraData>();
        }

        /// <summary>
        /// Empties the existing list objects in place, so anyone holding the list from
        /// ActiveCameras sees it emptied. It writes the backing fields directly, so only Reset
        /// fires; the displayed and priority change events do not, and the activation delegate is
        /// not called.
        /// </summary>
        private void OnReset()
        {
            m_activeCameras.Clear();
            m_inactiveCameras.Clear();
            m_displayedCamera = default;
            m_priorityCamera = default;
            Reset?.Invoke();
        }

        /// <summary>
        /// Each rule pairs a condition on mode, requested view and current view with a filter on
        /// the view, role and mode of cameras. The active list holds all sixteen rules. The
        /// displayed and priority lists each leave out one of the two SIMULATION rules for
        /// requesting DESKTOP while VR is shown, and share every other rule. List order is the
        /// order handed to each engine.
        /// </summary>
        private void ConfigureCameraRules(
            out List<CameraRule> p_activeCameraRules,
            out List<CameraRule> p_displayedCameraRules,
            out List<CameraRule> p_priorityCameraRules)
        {
            p_activeCameraRules = new List<CameraRule>();
            p_displayedCameraRules = new List<CameraRule>();
            p_priorityCameraRules = new List<CameraRule>();

            // A null current view means this rule applies only while no valid camera is displayed.
            var cameraRuleDesignToDesignDesktop = 
                new CameraRule(
                    new ContextCondition(
                        XRApplicationMode.DESIGN, ViewType.DESKTOP, null),
                    new CameraFilter(ViewType.DESKTOP, Role.ACTOR, Mode.EDITOR));
            // DESIGN requesting DESKTOP resolves to the desktop actor editor camera whatever view
            // was shown before; no rule covers DESIGN with a VR request.
            var cameraRuleDesignToDesignXR = 
                new CameraRule(
                    new ContextCondition(
                        XRApplicationMode.DESIGN, ViewType.DESKTOP, ViewType.VR),
                    new CameraFilter(ViewType.DESKTOP, Role.ACTOR, Mode.EDITOR));
            var cameraRuleDesignToDesignSimulatorDesktop = 
                new CameraRule(
                    new ContextCondition(XRApplicationMode.DESIGN, ViewType.DESKTOP,
                        ViewType.DESKTOP),
                    new CameraFilter(ViewType.DESKTOP, Role.ACTOR, Mode.EDITOR));

            var cameraRuleSimulationDesktopToDesktop = 
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION,
                        ViewType.DESKTOP, null),
                    new CameraFilter(ViewType.DESKTOP, Role.ACTOR, Mode.PLAY));
            var cameraRuleSimulationVRToVR = 
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION,
                        ViewType.VR, null),
                    new CameraFilter(ViewType.VR, Role.ACTOR, Mode.PLAY));
            var cameraRuleSimulationDesktopToDesktop2 = 
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION, ViewType.DESKTOP,
                        ViewType.DESKTOP),
                    new CameraFilter(ViewType.DESKTOP, Role.ACTOR, Mode.PLAY));
            var cameraRuleSimulationVRToVR2 = 
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION, ViewType.VR,
                        ViewType.VR),
                    new CameraFilter(ViewType.VR, Role.ACTOR, Mode.PLAY));
            // This rule and the next share one condition, SIMULATION requesting DESKTOP while a VR
            // camera is shown; they pick a desktop viewer and the VR actor, and both become
            // active.
            var cameraRuleSimulationDesktopToV =
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION, ViewType.DESKTOP,
                        ViewType.VR),
                    new CameraFilter(ViewType.DESKTOP, Role.VIEWER, Mode.PLAY));
            var cameraRuleSimulationDesktopToA =
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION,
                        ViewType.DESKTOP, ViewType.VR),
                    new CameraFilter(ViewType.VR, Role.ACTOR, Mode.PLAY));
            // Requesting VR while a desktop camera is shown keeps the VR actor camera.
            var cameraRuleSimulationVRToDesktop =
                new CameraRule(
                    new ContextCondition(XRApplicationMode.SIMULATION, ViewType.VR,
                        ViewType.DESKTOP),
                    new CameraFilter(ViewType.VR, Role.ACTOR, Mode.PLAY));

            // In REPORTING every rule picks viewer editor cameras whose view equals the requested
            // view, whatever the current view.
            var cameraRuleReportingToReportingDesktop =
                new CameraRule(
                    new ContextCondition(XRApplicationMode.REPORTING, ViewType.DESKTOP, null),
                    new CameraFilter(ViewType.DESKTOP, Role.VIEWER, Mode.EDITOR));
            var cameraRuleReportingDesktopToReportingDesktop =
                new CameraRule(
                    new ContextCondition(XRApplicationMode.REPORTING, ViewType.DESKTOP,
                        ViewType.DESKTOP),
                    new CameraFilter(ViewType.DESKTOP, Role.VIEWER, Mode.EDITOR));
            var cameraRuleReportingToReportingVR =
                new CameraRule(new ContextCondition(XRApplicationMode.REPORTING, ViewType.VR,
                    ViewType.VR), new CameraFilter(ViewType.VR, Role.VIEWER, Mode.EDITOR));
            var cameraRuleReportingToReportingVR2 =
                new CameraRule(new ContextCondition(XRApplicationMode.REPORTING, ViewType.VR,
                    null), new CameraFilter(ViewType.VR, Role.VIEWER, Mode.EDITOR));
            var cameraRuleReportingToReportingDesktopFromVR =
                new CameraRule(new ContextCondition(XRApplicationMode.REPORTING, ViewType.VR,
                    ViewType.DESKTOP), new CameraFilter(ViewType.VR, Role.VIEWER, Mode.EDITOR));
            var cameraRuleReportingToReportingVRFromDesktop =
                new CameraRule(new ContextCondition(XRApplicationMode.REPORTING, ViewType.DESKTOP,
                    ViewType.VR), new CameraFilter(ViewType.DESKTOP, Role.VIEWER, Mode.EDITOR));

            // Active camera rules
            p_activeCameraRules.Add(cameraRuleDesignToDesignDesktop);
            p_activeCameraRules.Add(cameraRuleDesignToDesignXR);
            
            p_activeCameraRules.Add(cameraRuleSimulationDesktopToDesktop);
            p_activeCameraRules.Add(cameraRuleSimulationVRToVR);
            p_activeCameraRules.Add(cameraRuleSimulationDesktopToV);
            p_activeCameraRules.Add(cameraRuleSimulationDesktopToA);
            p_activeCameraRules.Add(cameraRuleSimulationVRToDesktop);
            
            p_activeCameraRules.Add(cameraRuleReportingToReportingDesktop);
            p_activeCameraRules.Add(cameraRuleReportingToReportingDesktopFromVR);
            p_activeCameraRules.Add(cameraRuleReportingToReportingVRFromDesktop);
            p_activeCameraRules.Add(cameraRuleReportingDesktopToReportingDesktop);
            p_activeCameraRules.Add(cameraRuleReportingToReportingVR);
            p_activeCameraRules.Add(cameraRuleReportingToReportingVR2);
            
            
            // Rules whose current view equals the requested view come after all the others in each
            // list.
            p_activeCameraRules.Add(cameraRuleDesignToDesignSimulatorDesktop);
            p_activeCameraRules.Add(cameraRuleSimulationDesktopToDesktop2);
            p_activeCameraRules.Add(cameraRuleSimulationVRToVR2);

            // Displayed camera rules not contain cameraRuleSimulationDesktopToA
            p_displayedCameraRules.Add(cameraRuleDesignToDesignDesktop);
            p_displayedCameraRules.Add(cameraRuleDesignToDesignXR);
            
            p_displayedCameraRules.Add(cameraRuleSimulationDesktopToDesktop);
            p_displayedCameraRules.Add(cameraRuleSimulationVRToVR);
            p_displayedCameraRules.Add(cameraRuleSimulationDesktopToV);
            p_displayedCameraRules.Add(cameraRuleSimulationVRToDesktop);

            p_displayedCameraRules.Add(cameraRuleReportingToReportingDesktop);
            p_displayedCameraRules.Add(cameraRuleReportingToReportingDesktopFromVR);
            p_displayedCameraRules.Add(cameraRuleReportingToReportingVRFromDesktop);
            p_displayedCameraRules.Add(cameraRuleReportingDesktopToReportingDesktop);
            p_displayedCameraRules.Add(cameraRuleReportingToReportingVR);
            p_displayedCameraRules.Add(cameraRuleReportingToReportingVR2);
            
            p_displayedCameraRules.Add(cameraRuleDesignToDesignSimulatorDesktop);
            p_displayedCameraRules.Add(cameraRuleSimulationDesktopToDesktop2);
            p_displayedCameraRules.Add(cameraRuleSimulationVRToVR2);

            // Priority camera rules not contain cameraRuleSimulationDesktopToV
            p_priorityCameraRules.Add(cameraRuleDesignToDesignDesktop);
            p_priorityCameraRules.Add(cameraRuleDesignToDesignXR);
            
            p_priorityCameraRules.Add(cameraRuleSimulationDesktopToDesktop);
            p_priorityCameraRules.Add(cameraRuleSimulationVRToVR);
            p_priorityCameraRules.Add(cameraRuleSimulationDesktopToA);
            p_priorityCameraRules.Add(cameraRuleSimulationVRToDesktop);

            p_priorityCameraRules.Add(cameraRuleReportingToReportingDesktop);
            p_priorityCameraRules.Add(cameraRuleReportingToReportingDesktopFromVR);
            p_priorityCameraRules.Add(cameraRuleReportingToReportingVRFromDesktop);
            p_priorityCameraRules.Add(cameraRuleReportingDesktopToReportingDesktop);
            p_priorityCameraRules.Add(cameraRuleReportingToReportingVR);
            p_priorityCameraRules.Add(cameraRuleReportingToReportingVR2);
            
            p_priorityCameraRules.Add(cameraRuleDesignToDesignSimulatorDesktop);
            p_priorityCameraRules.Add(cameraRuleSimulationDesktopToDesktop2);
            p_priorityCameraRules.Add(cameraRuleSimulationVRToVR2);
        }

        /// <summary>
        /// Logs the stored active list, then forwards the given list to subscribers.
        /// </summary>
        private void OnActivatedCameraChange(IReadOnlyList<CameraData> p_cameraDatas)
        {
            Debug.Log(CameraData.ToString(GetType().Name + " - ACTIVE CAMERA changed ", m_activeCameras));
            ActivatedCameraChanged?.Invoke(p_cameraDatas);
        }

        private void OnPriorityCameraChange(CameraData p_cameraData)
        {
            Debug.Log($"{GetType().Name} - PRIORITY CAMERA changed : {p_cameraData}");
            PriorityCameraChanged?.Invoke(p_cameraData);
        }

        private void OnDisplayedCameraChange(CameraData p_cameraData)
        {
            Debug.Log($"{GetType().Name} - DISPLAYED CAMERA changed : {p_cameraData}");
            DisplayedCameraChanged?.Invoke(p_cameraData);
        }
    }
}
