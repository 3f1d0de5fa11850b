using System.Linq;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using xde_types;
using xde_types.haptic;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots;

namespace RalmeTor.Haptic
{
    /// <summary>Binds the haptic unit components, one per behaviour.</summary>
    [AddComponentMenu("XDE/Haptic/Haptic Installer")]
    public class HapticInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Bind<UCVirtuose>().AsTransient();
            Container.Bind<UCVirtuoseGripperController>().AsTransient();
        }
    }

    /// <summary>
    /// A Haption Virtuose haptic arm reached at address. Its GameObject follows the arm's handle,
    /// placed by baseFrame (Euler angles of the arm's base) in observationFrame; the coupling to what
    /// it holds has stiffness kt, kr and damping bt, br, and the force fed back is scaled by
    /// forceFactor (the motion by speedFactor). Speed control moves the held object on while the
    /// handle is beyond speedControlRadius (m) or speedControlAngle (rad) from its centre.
    /// buttons holds the arm's button states of the last step.
    /// </summary>
    [AddComponentMenu("XDE/Haptic/Xde Virtuose")]
    public class XdeVirtuose : XdeBehaviour
    {
        [Inject] UCVirtuose m_component;

        public string address = "127.0.0.1";
        public double kt = 1000, kr = 10, bt = 10, br = 0.1;
        public double forceFactor = 1, speedFactor = 1;
        public button_mode buttonMode;
        public Vector3 baseFrame = new Vector3(270, 0, 0);
        public Transform observationFrame;
        public double speedControlFactor = 1;
        public bool speedControlTranslationActive;
        public double speedControlRadius = 0.05;
        public bool speedControlRotationActive;
        public double speedControlAngle = 0.3;
        [ReadOnly] public bool[] buttons = new bool[0];

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public xde.client.haptic.Virtuose Component => m_component?.ClientComponent;

        /// <summary>Sends the speed control settings to the arm (they are sent at start otherwise).</summary>
        public void ConfigureSpeedControl()
        {
            if (Component != null)
                m_component.ConfigureSpeedControl();
        }

        public bool Button(int index) => index >= 0 && index < buttons.Length && buttons[index];
    }

    /// <summary>A manipulator whose device is a haptic arm: the engine couples targetRigidBody to the arm and feeds the contact forces back.</summary>
    [AddComponentMenu("XDE/Haptic/Xde Haptic Manipulator")]
    public class XdeHapticManipulator : XdeManipulator
    {
        public XdeVirtuose device;
    }

    /// <summary>
    /// A robot gripper driven by a haptic arm: the engine closes it from openAngle to closeAngle as
    /// the arm's trigger (triggerSource, triggerIndex) goes.
    /// </summary>
    [AddComponentMenu("XDE/Haptic/Xde Virtuose Gripper Controller")]
    public class XdeVirtuoseGripperController : XdeGripperController
    {
        [Inject] UCVirtuoseGripperController m_component;

        public XdeVirtuose virtuose;
        public double closeAngle = 1;
        public double openAngle;
        public trigger_input triggerSource;
        public int triggerIndex;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public override xde.client.core.ClientComponent Component => m_component?.ClientComponent;
    }

    /// <summary>
    /// Maps the haptic arm's buttons: pressing attachButtonIndex attaches the manipulator,
    /// detachButtonIndex detaches it; lockButtonIndex locks the robot's gripper while held. An index
    /// of -1 maps nothing.
    /// </summary>
    [AddComponentMenu("XDE/Haptic/Xde Virtuose Button Listener")]
    public class XdeVirtuoseButtonListener : MonoBehaviour
    {
        public XdeVirtuose virtuose;
        public XdeHapticManipulator manipulator;
        public XdeRobotController robot;
        public int attachButtonIndex = 0;
        public int detachButtonIndex = 1;
        public int lockButtonIndex = -1;

        private bool m_attach, m_detach, m_lock;

        void Reset()
        {
            virtuose = GetComponent<XdeVirtuose>();
            manipulator = GetComponent<XdeHapticManipulator>();
        }

        void Update()
        {
            if (virtuose == null)
                return;
            if (Pressed(attachButtonIndex, ref m_attach) && manipulator != null)
                _ = manipulator.AttachAsync();
            if (Pressed(detachButtonIndex, ref m_detach) && manipulator != null)
                _ = manipulator.DetachAsync();
            bool wasLocked = m_lock;
            Pressed(lockButtonIndex, ref m_lock);
            if (robot != null && m_lock != wasLocked)
                _ = m_lock ? robot.LockGripperAsync() : robot.UnlockGripperAsync();
        }

        /// <summary>True on the step the button goes down; state keeps whether it is down.</summary>
        private bool Pressed(int index, ref bool state)
        {
            bool down = virtuose.Button(index);
            bool pressed = down && !state;
            state = down;
            return pressed;
        }
    }

    /// <summary>The 3D space mice connected (device edge: none is ever connected here).</summary>
    public static class XdeSpaceMouseBridge
    {
        public static int SpacemouseCount() => 0;
    }

    /// <summary>Engine side of an XdeVirtuose: the arm's settings at start, its handle pose and buttons each step.</summary>
    public class UCVirtuose : UnityComponent<xde.client.haptic.Virtuose, XdeVirtuose>
    {
        private Displacement m_pose = Displacement.identity;
        private vector_bool m_buttons = new vector_bool();

        public override void Configure()
        {
            var v = m_behaviour;
            m_icc.p_address = v.address;
            m_icc.p_kt = v.kt; m_icc.p_kr = v.kr; m_icc.p_bt = v.bt; m_icc.p_br = v.br;
            m_icc.p_force_factor = v.forceFactor;
            m_icc.p_speed_factor = v.speedFactor;
            m_icc.p_button_mode = v.buttonMode;
            m_icc.p_base_frame = new Displacement(Vector3.zero, Quaternion.Euler(v.baseFrame));
            if (v.observationFrame != null)
                m_icc.p_observation_frame = Displacement.FromTransformWorld(v.observationFrame);
            ConfigureSpeedControl();
        }

        public override void Read()
        {
            m_icc.read_position(ref m_pose);
            m_pose.ToTransformWorld(m_behaviour.transform);
            m_icc.read_buttons(ref m_buttons);
            m_behaviour.buttons = m_buttons.data.ToArray();
        }

        internal Task ConfigureSpeedControl()
        {
            var v = m_behaviour;
            return m_icc.call_configure_speed_controlAsync(v.speedControlFactor, v.speedControlTranslationActive, v.speedControlRadius, v.speedControlRotationActive, v.speedControlAngle);
        }
    }

    /// <summary>Engine side of an XdeVirtuoseGripperController.</summary>
    public class UCVirtuoseGripperController : UnityComponent<xde.client.haptic.VirtuoseGripperController, XdeVirtuoseGripperController>
    {
        public override void Configure()
        {
            var g = m_behaviour;
            m_icc.p_virtuose = g.virtuose?.Component;
            m_icc.p_open_value = g.openAngle;
            m_icc.p_closed_value = g.closeAngle;
            m_icc.p_trigger_source = g.triggerSource;
            m_icc.p_trigger_index = g.triggerIndex;
        }
    }
}
