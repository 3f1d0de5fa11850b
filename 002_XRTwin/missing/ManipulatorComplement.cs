// XRTwin's own device code, missing from the first commit: what a player's manipulator needs
// besides its scene object (the XRTwin form of RalmeTor.Studio's XdeManipulatorComplement): its
// kind, the camera whose frame it moves in, the robot whose gripper it drives and the gripper
// settings. DeviceComponent imports it with `using static ManipulatorComplement;`, so it lives in
// the global namespace like that import says.
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using XRTwin;

public class ManipulatorComplement
{
    /// <summary>Which camera gives the observation frame (value kept from XdeManipulatorComplement.CAMERA_TYPE).</summary>
    public enum CameraType
    {
        PLAYER = 1,
    }

    /// <summary>Which frame of that camera (values kept from XdeManipulatorComplement.CAMERA_FRAME, they are saved).</summary>
    public enum CameraFrame
    {
        BASE_FRAME = 0,
        EYE_FRAME = 1,
        EYE_2D_FRAME = 2,
    }

    public CameraType m_cameraType = CameraType.PLAYER;
    public int m_cameraIndex;
    public CameraFrame m_cameraFrame = CameraFrame.EYE_FRAME;
    /// <summary>The robot whose gripper this device drives, null when none.</summary>
    public Transform m_robotConfiguration;

    private float m_closeAngle;
    private float m_openAngle = 1f;
    private int m_positiveRotationButton = -1;
    private int m_negativeRotationButton = -1;
    private int m_triggerSource;
    private int m_triggerIndex;

    public DeviceController.ManipulatorType Type { get; }

    public ManipulatorComplement(DeviceController.ManipulatorType p_type, XdeScene p_scene, DeviceController p_controller)
    {
        Type = p_type;
    }

    public ManipulatorComplement(DeviceController.ManipulatorType p_type, XdeScene p_scene, DeviceController p_controller, CameraFrame p_cameraFrame, int p_cameraIndex)
        : this(p_type, p_scene, p_controller)
    {
        m_cameraFrame = p_cameraFrame;
        m_cameraIndex = p_cameraIndex;
    }

    public void SetButtons(float p_closeAngle, float p_openAngle, int p_positiveRotationButton, int p_negativeRotationButton, int p_triggerSource, int p_triggerIndex)
    {
        m_closeAngle = p_closeAngle;
        m_openAngle = p_openAngle;
        m_positiveRotationButton = p_positiveRotationButton;
        m_negativeRotationButton = p_negativeRotationButton;
        m_triggerSource = p_triggerSource;
        m_triggerIndex = p_triggerIndex;
    }

    public void GetButtons(out float p_closeAngle, out float p_openAngle, out int p_positiveRotationButton, out int p_negativeRotationButton, out int p_triggerSource, out int p_triggerIndex)
    {
        p_closeAngle = m_closeAngle;
        p_openAngle = m_openAngle;
        p_positiveRotationButton = m_positiveRotationButton;
        p_negativeRotationButton = m_negativeRotationButton;
        p_triggerSource = m_triggerSource;
        p_triggerIndex = m_triggerIndex;
    }
}

namespace XRTwin
{
    public static class RobotConfigurationExtensions
    {
        /// <summary>Takes the device's gripper controllers off the robot (RobotManager.DestroyGripperController).</summary>
        public static void DisconnectGripper(this Transform p_robotConfiguration)
        {
            RobotManager.DestroyGripperController(p_robotConfiguration);
        }
    }
}
