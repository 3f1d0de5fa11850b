/*
 * Maps a two-option point-of-view toggle between its POVMode values and the indices 0 and 1, and
 * turns each toggle change into a view type request sent to the tools controller and the scene
 * camera manager. The application mode is set through a write-only property and is read only in
 * the toggle handler. In simulation on a VR display, choosing first person also focuses desktop
 * navigation on the avatar's bounds.
 */
using GARTATRO.RuntimeEditor;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    public class POVModeBehaviour : WidgetBehaviour<POVMode>
    {
        private readonly SceneCameraManager m_cameraManager;
        private readonly DesktopNavigation m_desktopNavigation;
        private readonly PlayerController m_playerController;
        private readonly ToolsController m_toolController;

        /// <summary>
        /// Written only through ApplicationMode; until it is set, it holds the enum's default
        /// value.
        /// </summary>
        private XRApplicationMode m_applicationMode;
        public XRApplicationMode ApplicationMode
        {
            set
            {
                m_applicationMode = value;
            }
        }

        public POVModeBehaviour(SceneCameraManager p_cameraManager,
                                DesktopNavigation p_desktopNavigation,
                                PlayerController p_playerController,
                                ToolsController p_toolsController)
        {
            m_cameraManager = p_cameraManager;
            m_desktopNavigation = p_desktopNavigation;
            m_playerController = p_playerController;
            m_toolController = p_toolsController;

        }

        /// <summary>
        /// Inverse of FromIntToEnum for the two real modes; None or any other value gives -1,
        /// matching no toggle index.
        /// </summary>
        public override int FromEnumToInt(POVMode p_mode)
        {
            switch (p_mode)
            {
                case POVMode.FirstPerson:
                    return 0;
                case POVMode.ThirdPerson:
                    return 1;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Indices other than 0 and 1, such as -1 or 2, give None rather than throwing.
        /// </summary>
        public override POVMode FromIntToEnum(int p_index)
        {
            switch (p_index)
            {
                case 0:
                    return POVMode.FirstPerson;
                case 1:
                    return POVMode.ThirdPerson;
                default:
                    return POVMode.None;
            }
        }

        public override void OnToggleChanged(int p_index)
        {
            // First person selects the DESKTOP view type; every other index, including
            // out-of-range ones that map to None, selects VR (the avatar's view).
            var l_viewType = (FromIntToEnum(p_index) == POVMode.FirstPerson) ? ViewType.DESKTOP : ViewType.VR;

            m_toolController.OnRequestedViewType(l_viewType);
            m_cameraManager.OnRequestedViewTypeChange(l_viewType);

            // Only this combination refocuses, so switching to first person elsewhere changes the
            // view without moving the desktop camera.
            if (m_playerController.PlayerDisplayDevice == PlayerDevice.DisplayDevice.VR &&
               m_applicationMode == XRApplicationMode.SIMULATION &&
               l_viewType == ViewType.DESKTOP)
            {
                // Find looks only at direct children of the player's scene part for one named
                // "Avatar".
                var l_avatarT = m_playerController.PlayerScenePart.transform.Find("Avatar");
                var l_bounds = Interact.Immersion.DesktopNavigation.Focus.CalculateBounds(new UnityEngine.Transform[] { l_avatarT });
                m_desktopNavigation.Focus(l_bounds, 0.1f);
            }
        }
    }
}
