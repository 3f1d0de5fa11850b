// XRTwin's own device code, missing from the first commit: the live side of one device of a
// player (PlayerEntity.DeviceHandler): its manipulator object under the scene root, what the
// device inspector shows and edits of it, and for a Virtuose arm its settings (VirtuoseHandler).
using System;
using System.Globalization;
using System.Threading.Tasks;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Haptic;
using UnityEngine;
using Object = UnityEngine.Object;
using VirtuoseConfig = XRTwin.VirtuoseController.VirtuoseConfig;

namespace XRTwin.Data
{
    /// <summary>
    /// Wraps one device of a player. Index names the device in every DeviceController call, and
    /// ManipulatorComplement holds its type and camera settings. The properties below read and
    /// write the components found under m_device. Once m_device is null, after RemoveDevice or
    /// ClearHandler, the component getters return their defaults (null, false or 0), and the
    /// setters that go through Manipulator or SpaceMouse do nothing.
    /// </summary>
    public class DeviceHandler
    {
        /// <summary>
        /// Kept so that frame changes and scenario syncing can be routed through the controller,
        /// which needs Index and the complement as well as the object.
        /// </summary>
        private readonly DeviceController m_deviceController;
        /// <summary>
        /// The device's root object. Components are looked up under it on every access rather than
        /// cached, so a component added or removed later is seen the next time.
        /// </summary>
        private GameObject m_device;

        /// <summary>The configuration last loaded from a file (a default, empty one until one is).</summary>
        public VirtuoseConfig m_virtuoseConfig;

        /// <summary>
        /// Changed only through UpdateIndex; every DeviceController call made here passes the
        /// current value.
        /// </summary>
        public int Index { get; private set; }
        public ManipulatorComplement ManipulatorComplement { get; }
        /// <summary>
        /// Derived from the complement, so it can never disagree with the complement's type.
        /// </summary>
        public DeviceController.ManipulatorType Type => ManipulatorComplement.Type;
        /// <summary>The arm's settings; null for other devices.</summary>
        public VirtuoseHandler VirtuoseHandler { get; }

        /// <summary>
        /// Set only by InitVirtuose, and nothing here resets it. IsSettingApplied is never written
        /// in this class.
        /// </summary>
        public bool IsSettingLoaded { get; private set; }
        public bool IsSettingApplied { get; set; }

        /// <summary>Name of the configuration file shown by the inspector.</summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// The enum member name, e.g. VIRTUOSE for an arm.
        /// </summary>
        public string ManipulatorType => Type.ToString();

        /// <summary>
        /// The enum value itself, for code that compares frames without parsing text.
        /// </summary>
        public ManipulatorComplement.CameraFrame TypeCameraFrame => ManipulatorComplement.m_cameraFrame;

        /// <summary>The observation frame as text; setting a frame's name moves the device into that frame.</summary>
        public string CameraFrame
        {
            get => ManipulatorComplement.m_cameraFrame.ToString();
            set
            {
                // Text that is not a member name leaves the frame unchanged without any error.
                // This overload of Enum.TryParse is case-sensitive, and a numeric string parses
                // even when no member has that value.
                if (!Enum.TryParse(value, out ManipulatorComplement.CameraFrame l_frame))
                    return;
                // The camera type and index are passed back unchanged, so only the frame changes.
                // The getter shows the new frame only through the complement's m_cameraFrame.
                m_deviceController.SetObservationFrameInfo(Index, ManipulatorComplement, ManipulatorComplement.m_cameraType, ManipulatorComplement.m_cameraIndex, l_frame);
            }
        }

        /// <summary>
        /// Passing true to GetComponentInChildren also searches inactive objects, so a disabled
        /// manipulator is still found; m_device itself is checked first.
        /// </summary>
        private XdeManipulator Manipulator => m_device != null ? m_device.GetComponentInChildren<XdeManipulator>(true) : null;
        private XdeSpaceMouse SpaceMouse => m_device != null ? m_device.GetComponentInChildren<XdeSpaceMouse>(true) : null;

        /// <summary>The object the device moves (the manipulator's target body).</summary>
        public Transform ManipulatedObject
        {
            // Null both when there is no manipulator and when the manipulator has no target body.
            get => Manipulator?.TargetRigidBody != null ? Manipulator.TargetRigidBody.transform : null;
            // A transform without an XdeRigidBody sends null to SetTargetRigidBody, the same as
            // setting null.
            set => Manipulator?.SetTargetRigidBody(value != null ? value.GetComponent<XdeRigidBody>() : null);
        }

        /// <summary>Whether the device follows the scenario's current target.</summary>
        public bool IsTargetAccordingToScenario
        {
            // Looks only at m_device itself, not its children, unlike the Manipulator and
            // SpaceMouse lookups.
            get => m_device != null && m_device.GetComponent<XdeAsbManipulatorTargetAccordingScenario>() != null;
            // The cast with as gives null for a manipulator that is not velocity based, and the
            // controller then receives that null.
            set => m_deviceController.SyncManipulatorToScenarioTarget(m_device, Index, Manipulator as XdeVelocityBasedManipulator, value);
        }

        public float LinearSpeed
        {
            // The space mouse speeds are doubles and are narrowed to float here. A device without
            // a space mouse reads 0.
            get => SpaceMouse != null ? (float)SpaceMouse.LinearSpeed : 0f;
            // Ignored when the device has no space mouse, so the inspector's value is not kept
            // anywhere.
            set => SpaceMouse?.SetLinearSpeed(value);
        }

        public float AngularSpeed
        {
            get => SpaceMouse != null ? (float)SpaceMouse.AngularSpeed : 0f;
            set => SpaceMouse?.SetAngularSpeed(value);
        }

        /// <summary>
        /// Only a VIRTUOSE device gets a VirtuoseHandler. It is created once and keeps its own
        /// reference to p_device, which ClearHandler here does not clear.
        /// </summary>
        public DeviceHandler(int p_index, DeviceController p_deviceController, ManipulatorComplement p_manipulatorComplement, GameObject p_device)
        {
            Index = p_index;
            m_deviceController = p_deviceController;
            ManipulatorComplement = p_manipulatorComplement;
            m_device = p_device;
            if (Type == DeviceController.ManipulatorType.VIRTUOSE)
                VirtuoseHandler = new VirtuoseHandler(p_device);
        }

        public void UpdateIndex(int p_index)
        {
            // Only the number changes; the device object and its components stay as they are.
            Index = p_index;
        }

        /// <summary>Moves the device in p_frame (the world when null).</summary>
        public void SetObservationFrame(Transform p_frame)
        {
            // Without a device object there is nothing to move.
            if (m_device == null)
                return;
            XdeManipulator l_manipulator = Manipulator;
            if (l_manipulator != null)
            {
                l_manipulator.observationFrame = p_frame;
                // A null frame also clears the flag, so the manipulator falls back to working
                // without an observation frame.
                l_manipulator.useObservationFrame = p_frame != null;
            }
            // The arm keeps its own observationFrame, set separately; it has no flag, so null is
            // written as is.
            XdeVirtuose l_virtuose = m_device.GetComponentInChildren<XdeVirtuose>(true);
            if (l_virtuose != null)
                l_virtuose.observationFrame = p_frame;
        }

        /// <summary>Takes a loaded configuration and applies it to the arm.</summary>
        public void InitVirtuose(VirtuoseConfig p_virtuoseConfig)
        {
            // Stored and marked loaded before applying, so m_virtuoseConfig and IsSettingLoaded
            // change even on a device whose VirtuoseHandler is null.
            m_virtuoseConfig = p_virtuoseConfig;
            IsSettingLoaded = true;
            VirtuoseHandler?.Apply(p_virtuoseConfig);
        }

        /// <summary>Destroys the device's manipulator object.</summary>
        public void RemoveDevice()
        {
            // Unity's Destroy takes effect at the end of the frame; m_device is nulled at once so
            // that the getters stop finding components immediately.
            if (m_device != null)
                Object.Destroy(m_device);
            m_device = null;
        }

        /// <summary>Lets go of the scene object when the player is cleared (the object goes with the scene).</summary>
        public void ClearHandler()
        {
            // Only the reference is dropped, and the object is not destroyed here.
            m_device = null;
        }
    }

    /// <summary>The settings of a Virtuose arm, read from and written to its XdeVirtuose and button listener.</summary>
    public class VirtuoseHandler
    {
        private readonly GameObject m_device;
        /// <summary>
        /// Used only by VirtuoseTestConnection.
        /// </summary>
        private readonly VirtuoseController m_controller = new VirtuoseController();

        /// <summary>
        /// Looked up on every access. After the device object is destroyed, Unity's null check
        /// makes this return null, and every setter below then does nothing.
        /// </summary>
        private XdeVirtuose Virtuose => m_device != null ? m_device.GetComponentInChildren<XdeVirtuose>(true) : null;
        private XdeVirtuoseButtonListener Buttons => m_device != null ? m_device.GetComponentInChildren<XdeVirtuoseButtonListener>(true) : null;

        public VirtuoseHandler(GameObject p_device)
        {
            m_device = p_device;
        }

        /// <summary>
        /// Each setter skips quietly when its component is missing, so a configuration can apply in
        /// part: arm values without button indices, or the other way round.
        /// </summary>
        public void Apply(VirtuoseConfig p_config)
        {
            SetVirtuoseAddress(p_config.address);
            SetVirtuoseBaseFrame(p_config.baseFrame);
            SetTranslationFactor(p_config.translationFactor);
            SetVirtuoseForceFactor(p_config.virtuoseForceFactor);
            SetVirtuoseSpeedControl(p_config.controlFactor, p_config.controlTranslationActive, p_config.controlRadius, p_config.controlRotationActive, p_config.controlAngle);
            SetVirtuoseGains(p_config.kt, p_config.bt, p_config.kr, p_config.br);
            SetVirtuoseButtons(p_config.attachButton, p_config.detachButton, p_config.lockButton);
        }

        /// <summary>
        /// Empty both when there is no arm and when its address is null.
        /// </summary>
        public string GetVirtuoseAddress() => Virtuose?.address ?? string.Empty;

        public void SetVirtuoseAddress(string p_address)
        {
            if (Virtuose != null)
                Virtuose.address = p_address;
        }

        public Task<bool> VirtuoseTestConnection()
        {
            // The address is read on the calling thread, and only the string is handed to the pool
            // thread, so the component is never touched off the main thread.
            string l_address = GetVirtuoseAddress();
            return Task.Run(() => m_controller.TestVirtuoseConnection(l_address));
        }

        public void SetVirtuoseForceFactor(double p_forceFactor)
        {
            if (Virtuose != null)
                Virtuose.forceFactor = p_forceFactor;
        }

        /// <summary>
        /// With no arm, the factors read 1, distances, angles and gains read 0, and button indices
        /// read -1.
        /// </summary>
        public double GetVirtuoseForceFactor() => Virtuose?.forceFactor ?? 1;

        public void SetVirtuoseSpeedControl(double p_controlFactor, bool p_translationActive, double p_radius, bool p_rotationActive, double p_angle)
        {
            XdeVirtuose l_virtuose = Virtuose;
            if (l_virtuose == null)
                return;
            l_virtuose.speedControlFactor = p_controlFactor;
            l_virtuose.speedControlTranslationActive = p_translationActive;
            l_virtuose.speedControlRadius = p_radius;
            l_virtuose.speedControlRotationActive = p_rotationActive;
            l_virtuose.speedControlAngle = p_angle;
            // Called once after all five values are written, so the arm takes them together.
            l_virtuose.ConfigureSpeedControl();
        }

        public void GetVirtuoseSpeedControl(out double p_controlFactor, out bool p_translationActive, out double p_radius, out bool p_rotationActive, out double p_angle)
        {
            XdeVirtuose l_virtuose = Virtuose;
            // The defaults match the ones the other getters use when no arm is found.
            p_controlFactor = l_virtuose?.speedControlFactor ?? 1;
            p_translationActive = l_virtuose != null && l_virtuose.speedControlTranslationActive;
            p_radius = l_virtuose?.speedControlRadius ?? 0;
            p_rotationActive = l_virtuose != null && l_virtuose.speedControlRotationActive;
            p_angle = l_virtuose?.speedControlAngle ?? 0;
        }

        public void SetVirtuoseGains(double p_kt, double p_bt, double p_kr, double p_br)
        {
            XdeVirtuose l_virtuose = Virtuose;
            if (l_virtuose == null)
                return;
            l_virtuose.kt = p_kt;
            l_virtuose.bt = p_bt;
            l_virtuose.kr = p_kr;
            l_virtuose.br = p_br;
        }

        public void GetVirtuoseGains(out double p_kt, out double p_bt, out double p_kr, out double p_br)
        {
            XdeVirtuose l_virtuose = Virtuose;
            p_kt = l_virtuose?.kt ?? 0;
            p_bt = l_virtuose?.bt ?? 0;
            p_kr = l_virtuose?.kr ?? 0;
            p_br = l_virtuose?.br ?? 0;
        }

        public void SetVirtuoseButtons(int p_attachButton, int p_detachButton, int p_lockButton)
        {
            XdeVirtuoseButtonListener l_buttons = Buttons;
            if (l_buttons == null)
                return;
            l_buttons.attachButtonIndex = p_attachButton;
            l_buttons.detachButtonIndex = p_detachButton;
            l_buttons.lockButtonIndex = p_lockButton;
        }

        public void GetVirtuoseButtons(out int p_attachButton, out int p_detachButton, out int p_lockButton)
        {
            XdeVirtuoseButtonListener l_buttons = Buttons;
            // -1 marks a missing listener, which keeps it distinct from a real index of 0.
            p_attachButton = l_buttons?.attachButtonIndex ?? -1;
            p_detachButton = l_buttons?.detachButtonIndex ?? -1;
            p_lockButton = l_buttons?.lockButtonIndex ?? -1;
        }

        /// <summary>Gain from the arm's motion to the motion in the scene.</summary>
        public void SetTranslationFactor(double p_value)
        {
            if (Virtuose != null)
                Virtuose.speedFactor = p_value;
        }

        /// <summary>
        /// Reads the same speedFactor that SetTranslationFactor writes.
        /// </summary>
        public double GetTranslationFactor() => Virtuose?.speedFactor ?? 1;

        public void SetVirtuoseBaseFrame(Vector3 p_baseFrame)
        {
            if (Virtuose != null)
                Virtuose.baseFrame = p_baseFrame;
        }

        /// <summary>
        /// Vector3.zero when no arm is found.
        /// </summary>
        public Vector3 GetVirtuoseBaseFrame() => Virtuose?.baseFrame ?? Vector3.zero;

        /// <summary>The current value of the arm input that opens the gripper: 1 or 0 for a button.</summary>
        public string GetVirtuoseTriggerValue(int p_triggerMode, int p_triggerIndex)
        {
            XdeVirtuose l_virtuose = Virtuose;
            // Reads the button at p_triggerIndex as "1" when it is pressed; without an arm it
            // reads "0".
            return l_virtuose != null && l_virtuose.Button(p_triggerIndex) ? "1" : "0";
        }
    }
}
