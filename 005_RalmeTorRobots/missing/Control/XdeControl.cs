using System;
using System.Collections.Generic;
using System.Linq;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots;

namespace RalmeTor.Control
{
    /// <summary>Binds the control unit components, one per behaviour, as RobotsInstaller does for the robots.</summary>
    [AddComponentMenu("XDE/Control/Robot Control Installer")]
    public class RobotControlInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Bind<UCControlModel>().AsTransient();
            Container.Bind<UCControlRobotMonitor>().AsTransient();
            Container.Bind<UCControlEfforts>().AsTransient();
        }
    }

    /// <summary>
    /// The control model of a kinematic tree: rootBody and the bodies joined below it, which the
    /// engine's control library (dynamics, Jacobians) works on; gravity counts when useGravity.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Control Model")]
    public class XdeControlModel : XdeBehaviour
    {
        [Inject] UCControlModel m_component;

        public XdeRigidBody rootBody;
        public bool useGravity = true;
        /// <summary>rootBody, then each body after the body its joint hangs from.</summary>
        public List<XdeRigidBody> bodies = new List<XdeRigidBody>();

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        /// <summary>Lists the bodies of the tree from rootBody.</summary>
        public void UpdateBodies()
        {
            bodies.Clear();
            if (rootBody == null)
                return;
            var all = rootBody.transform.root.GetComponentsInChildren<XdeRigidBody>(true);
            bodies.Add(rootBody);
            for (int i = 0; i < bodies.Count; i++)
                foreach (var b in all)
                    if (b.GetComponent<XdeJoint>()?.parentBody == bodies[i] && !bodies.Contains(b))
                        bodies.Add(b);
        }

        void Awake()
        {
            if (bodies.Count == 0)
                UpdateBodies();
        }
    }

    /// <summary>
    /// Safety monitor of a robot moving near people: the engine gives, at the tool frame of body,
    /// the kinetic energy, the effective mass and effort, the tool velocity and the manipulability
    /// and mass ellipsoids; each is dangerous above its maximum. The contact pressure is the effort
    /// over contactArea.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Control Robot Monitor")]
    public class XdeControlRobotMonitor : XdeBehaviour
    {
        [Inject] UCControlRobotMonitor m_component;

        public XdeControlModel model;
        public XdeRigidBody body;
        public Transform toolFrame;
        public Transform sensorFrame;
        /// <summary>N</summary>
        public float maxEffort = 140;
        /// <summary>m/s</summary>
        public float maxSpeed = 0.25f;
        /// <summary>J</summary>
        public float maxEnergy = 0.5f;
        /// <summary>N/cm²</summary>
        public float maxPressure = 20;
        /// <summary>cm²</summary>
        public float contactArea = 1;

        [ReadOnly] public double kineticEnergy;
        [ReadOnly] public Vector3 effectiveEffort;
        [ReadOnly] public double effectiveMass;
        [ReadOnly] public Twistd toolFrameVelocity;
        [ReadOnly] public float effectivePressure;
        public List<double> manipulatibilityEigenValues = new List<double>();
        public List<Vector3> manipulatibilityEigenVectors = new List<Vector3>();
        public List<double> massEigenValues = new List<double>();
        public List<Vector3> massEigenVectors = new List<Vector3>();

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public bool isEnergyDangerous => kineticEnergy > maxEnergy;
        public bool isEffortDangerous => effectiveEffort.magnitude > maxEffort;
        public bool isSpeedDangerous => toolFrameVelocity.linearVelocity.magnitude > maxSpeed;
        public bool isPressureDangerous => effectivePressure > maxPressure;
    }

    /// <summary>Exports the values of the robot monitor on its GameObject.</summary>
    [AddComponentMenu("XDE/Control/Xde Control Robot Monitor Exporter")]
    public class XdeControlRobotMonitorExporter : MonoBehaviour
    {
    }

    /// <summary>
    /// Shows a robot monitor's values on indicators: the manipulability and mass ellipsoids (axes
    /// scaled by the eigenvalues) and the effort (a bar as long as the effort), each coloured safe or
    /// dangerous, shown when its display flag is on.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Control Robot Monitor Display")]
    public class XdeControlRobotMonitorDisplay : MonoBehaviour
    {
        public XdeControlRobotMonitor monitor;
        public bool manipDisplay, massDisplay, effortDisplay, projectedMassDisplay, kineticEnergyDisplay, toolFrameVelocityDisplay;
        public float manipScale = 1, massScale = 1, effortScale = 0.01f, projectedMassScale = 1, kineticEnergyScale = 1, toolFrameVelocityScale = 1;
        public Color32 manipColor = Color.blue, massColor = Color.magenta, projectedMassColor = Color.cyan;
        public Color32 effortSafetyColor = Color.green, effortDangerousColor = Color.red;
        public Color32 energySafetyColor = Color.green, energyDangerousColor = Color.red;
        public Color32 speedSafetyColor = Color.green, speedDangerousColor = Color.red;
        public MeshRenderer manipIndicator, massIndicator, effortIndicator;

        void Reset()
        {
            monitor = GetComponent<XdeControlRobotMonitor>();
        }

        void Update()
        {
            if (monitor == null)
                return;
            Show(manipIndicator, manipDisplay, Ellipsoid(monitor.manipulatibilityEigenValues, manipScale), manipColor);
            Show(massIndicator, massDisplay, Ellipsoid(monitor.massEigenValues, massScale), massColor);
            float effort = monitor.effectiveEffort.magnitude * effortScale;
            Show(effortIndicator, effortDisplay, new Vector3(effort, effort, effort), monitor.isEffortDangerous ? effortDangerousColor : effortSafetyColor);
        }

        static Vector3 Ellipsoid(List<double> values, float scale)
        {
            float Axis(int i) => i < values.Count ? (float)values[i] * scale : 0;
            return new Vector3(Axis(0), Axis(1), Axis(2));
        }

        static void Show(MeshRenderer indicator, bool show, Vector3 scale, Color color)
        {
            if (indicator == null)
                return;
            indicator.enabled = show;
            indicator.transform.localScale = scale;
            indicator.material.color = color;
        }
    }

    /// <summary>
    /// The joint efforts of a control model under external wrenches: wrench i is applied at the
    /// frame of extWrench[i]; the engine gives back the effort of each joint, in body order.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Control Efforts")]
    public class XdeControlEfforts : XdeBehaviour
    {
        [Serializable]
        public class ExternalWrench
        {
            public Transform frame;
            public Wrench wrench;
        }

        [Inject] UCControlEfforts m_component;

        public XdeControlModel model;
        public List<ExternalWrench> extWrench = new List<ExternalWrench>();
        [ReadOnly] public double[] jointEfforts = new double[0];

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        /// <summary>Sets external wrench i (none when there is no such entry).</summary>
        public void SetWext(int i, Wrench wrench)
        {
            if (i >= 0 && i < extWrench.Count)
                extWrench[i].wrench = wrench;
        }
    }

    /// <summary>
    /// Shows how loaded each body's joint is: bodyRatios holds, for each body of the efforts'
    /// model with a joint, its effort over the joint's maximum torque; a shown body is tinted from
    /// green (0) to red (1 and above).
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Control Efforts Viewer")]
    public class XdeControlEffortsViewer : MonoBehaviour
    {
        public class XdeControlRatio
        {
            public float ratio;
            public bool show = true;
        }

        public XdeControlEfforts efforts;
        public Dictionary<XdeRigidBody, XdeControlRatio> bodyRatios = new Dictionary<XdeRigidBody, XdeControlRatio>();

        void Awake()
        {
            if (efforts == null)
                efforts = GetComponent<XdeControlEfforts>();
            if (efforts?.model == null)
                return;
            efforts.model.UpdateBodies();
            foreach (var body in efforts.model.bodies)
                if (body.GetComponent<XdeUnitJoint>() != null)
                    bodyRatios[body] = new XdeControlRatio();
        }

        void Update()
        {
            if (efforts == null)
                return;
            int i = 0;
            foreach (var pair in bodyRatios)
            {
                double effort = i < efforts.jointEfforts.Length ? efforts.jointEfforts[i] : 0;
                double max = pair.Key.GetComponent<XdeUnitJointAdditionalParameters>()?.maxTorque ?? 0;
                pair.Value.ratio = max > 0 ? (float)(Math.Abs(effort) / max) : 0;
                if (pair.Value.show)
                    foreach (var r in pair.Key.GetComponentsInChildren<MeshRenderer>())
                        r.material.color = Color.Lerp(Color.green, Color.red, pair.Value.ratio);
                i++;
            }
        }
    }
}
