using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using RalmeTor.Core;

namespace RalmeTor.Core.Utils
{
    /// <summary>
    /// Records a player's custom (ergonomic) data into ExportFolder and replays it: one operation
    /// at a time, recording or replaying (which can pause). Each change raises its event.
    /// </summary>
    [AddComponentMenu("XDE/Utils/Xde Multi Custom Exporter")]
    public class XdeMultiCustomExporter : MonoBehaviour
    {
        public string exportFolder = "";

        public event Action RecordStarted, RecordEnded, ReplayStarted, ReplayPaused, ReplayResumed, ReplayEnded;

        public string ExportFolder => exportFolder;
        public bool IsRecording { get; private set; }
        public bool IsReplaying { get; private set; }
        public bool IsPaused { get; private set; }
        public bool IsOperating => IsRecording || IsReplaying;
        /// <summary>Seconds recorded, and seconds replayed, by the current or last operation.</summary>
        public float RecordTime { get; private set; }
        public float ReplayTime { get; private set; }

        public void StopRecording()
        {
            if (!IsRecording)
                return;
            IsRecording = false;
            RecordEnded?.Invoke();
        }

        public void StopReplaying()
        {
            if (!IsReplaying)
                return;
            IsReplaying = false;
            IsPaused = false;
            ReplayEnded?.Invoke();
        }

        /// <summary>Ends the record or the replay that runs.</summary>
        public void StopCurrentOperation()
        {
            StopRecording();
            StopReplaying();
        }

        private void Update()
        {
            if (IsRecording)
                RecordTime += Time.deltaTime;
            else if (IsReplaying && !IsPaused)
                ReplayTime += Time.deltaTime;
        }
    }

    /// <summary>
    /// Builds a roller conveyor under root: rollers of cylinderDiameter and cylinderWidth (m),
    /// cylinderDistance apart, from linearKeypoints[0] to linearKeypoints[1] (LINEAR) or along an arc
    /// of circleAngle degrees and circleRadius starting at circleP0, turning to its right when
    /// circleClockwise (CIRCULAR). Each roller is a fixed body whose surface slides at
    /// desiredVelocity (m/s) along the conveyor.
    /// </summary>
    [AddComponentMenu("XDE/Utils/Xde Conveyor Creator")]
    public class XdeConveyorCreator : MonoBehaviour
    {
        public enum ConveyorType { LINEAR, CIRCULAR }

        public const string RollerName = "Roller";

        [InjectOptional] private DiContainer m_container = null;

        public ConveyorType conveyorType = ConveyorType.LINEAR;
        public float desiredVelocity = 0.1f;
        public float cylinderDiameter = 0.05f;
        public float cylinderWidth = 0.5f;
        public float cylinderDistance = 0.1f;
        public Transform[] linearKeypoints = new Transform[2];
        public float circleAngle = 90f;
        public float circleRadius = 1f;
        public bool circleClockwise = true;
        public Transform circleP0;
        public GameObject root;

        /// <summary>Replaces root's rollers by the ones the settings give.</summary>
        public void CreateConveyor()
        {
            DestroyConveyor();
            var rollers = new List<Displacement>();
            if (conveyorType == ConveyorType.LINEAR)
            {
                Vector3 p0 = linearKeypoints[0].position, p1 = linearKeypoints[1].position;
                Quaternion rotation = Quaternion.LookRotation(p1 - p0, linearKeypoints[0].up);
                int n = Mathf.FloorToInt(Vector3.Distance(p0, p1) / cylinderDistance + 1e-4f) + 1;
                for (int i = 0; i < n; i++)
                    rollers.Add(new Displacement(p0 + rotation * Vector3.forward * (i * cylinderDistance), rotation));
            }
            else
            {
                float sign = circleClockwise ? 1f : -1f;
                Vector3 up = circleP0.up;
                Vector3 center = circleP0.position + circleP0.right * (sign * circleRadius);
                float step = cylinderDistance / circleRadius * Mathf.Rad2Deg;
                int n = Mathf.FloorToInt(circleAngle / step + 1e-4f) + 1;
                for (int i = 0; i < n; i++)
                {
                    Quaternion turn = Quaternion.AngleAxis(sign * i * step, up);
                    rollers.Add(new Displacement(center + turn * (circleP0.position - center), turn * circleP0.rotation));
                }
            }
            for (int i = 0; i < rollers.Count; i++)
                CreateRoller(i, rollers[i]);
        }

        /// <summary>Removes root's rollers.</summary>
        public void DestroyConveyor()
        {
            if (root == null)
                return;
            var rollers = new List<GameObject>();
            foreach (Transform child in root.transform)
                if (child.name.StartsWith(RollerName + " ", StringComparison.Ordinal))
                    rollers.Add(child.gameObject);
            foreach (var roller in rollers)
                DestroyImmediate(roller);
        }

        /// <summary>A roller: its axis across the conveyor (local x), its surface sliding along local z.</summary>
        private void CreateRoller(int index, Displacement pose)
        {
            var roller = new GameObject(RollerName + " " + index);
            roller.transform.SetParent(root.transform, false);
            pose.ToTransformWorld(roller.transform);
            var shape = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            shape.name = "Cylinder";
            shape.transform.SetParent(roller.transform, false);
            shape.transform.localRotation = Quaternion.Euler(0, 0, 90);
            shape.transform.localScale = new Vector3(cylinderDiameter, cylinderWidth / 2, cylinderDiameter);
            shape.AddComponent<XdeMeshCollider>().mesh = shape.GetComponent<MeshFilter>().sharedMesh;
            var body = roller.AddComponent<XdeRigidBody>();
            var joint = roller.AddComponent<XdeFixedJoint>();
            joint.parentBody = root.GetComponent<XdeRigidBody>();
            joint.childBody = body;
            var sliding = roller.AddComponent<XdeRigidBodySlidingVelocity>();
            sliding.targetBody = body;
            sliding.velocity = desiredVelocity;
            sliding.direction = Vector3.forward;
            m_container?.InjectGameObject(roller);
        }
    }

    /// <summary>
    /// Calibrates a tracked device (trackedNode, this transform when null) against the scene by
    /// moving the frame it is tracked in (calibratedFrame, its parent when null). FRAME: the device
    /// laid on worldNode gives the correction at once. POINTS: the device laid in turn on the three
    /// worldNodes records three points (NewCalibrationPoint), whose frame is matched to theirs.
    /// </summary>
    [AddComponentMenu("XDE/Utils/Xde Calibration Tool")]
    public class XdeCalibrationTool : MonoBehaviour
    {
        public enum CalibrationMode { POINTS, FRAME }

        public CalibrationMode mode = CalibrationMode.POINTS;
        public Transform trackedNode;
        public Transform calibratedFrame;
        public Transform worldNode;
        public Transform[] worldNodes = new Transform[3];
        /// <summary>A model of the device, shown while calibrating.</summary>
        public Transform model;
        /// <summary>XML file the calibration is exported to and imported from.</summary>
        public string calibFile = "";

        /// <summary>Raised with the number of recorded points when it changes.</summary>
        public event Action<int> CalibrationPoint;

        private readonly List<Vector3> m_points = new List<Vector3>();

        public bool IsEnabled { get; private set; }
        public int CalibrationPointId => m_points.Count;

        private Transform Tracked => trackedNode != null ? trackedNode : transform;
        private Transform Frame => calibratedFrame != null ? calibratedFrame : Tracked.parent;

        public void EnableCalibration(bool enable) { IsEnabled = enable; }

        public void ShowModel(bool show)
        {
            if (model != null)
                model.gameObject.SetActive(show);
        }

        public void ResetCalibrationPoints()
        {
            m_points.Clear();
            CalibrationPoint?.Invoke(0);
        }

        /// <summary>Records where the device is now, for the next of the worldNodes.</summary>
        public void NewCalibrationPoint()
        {
            if (!IsEnabled || m_points.Count >= worldNodes.Length)
                return;
            m_points.Add(Tracked.position);
            CalibrationPoint?.Invoke(m_points.Count);
        }

        /// <summary>Moves the calibrated frame so that the device is where the world nodes say.</summary>
        public void Calibrate()
        {
            if (!IsEnabled || Frame == null)
                return;
            Displacement correction;
            if (mode == CalibrationMode.FRAME)
            {
                if (worldNode == null)
                    return;
                correction = Displacement.FromTransformWorld(worldNode) * Displacement.FromTransformWorld(Tracked).inverse;
            }
            else
            {
                if (m_points.Count < 3 || worldNodes[0] == null || worldNodes[1] == null || worldNodes[2] == null)
                    return;
                correction = FrameOf(worldNodes[0].position, worldNodes[1].position, worldNodes[2].position) * FrameOf(m_points[0], m_points[1], m_points[2]).inverse;
            }
            (correction * Displacement.FromTransformWorld(Frame)).ToTransformWorld(Frame);
        }

        /// <summary>Writes the calibrated frame's pose to calibFile.</summary>
        public void ExportCalibration()
        {
            if (string.IsNullOrEmpty(calibFile) || Frame == null)
                return;
            Vector3 p = Frame.position;
            Quaternion q = Frame.rotation;
            new XElement("Calibration",
                new XElement("Position", Attr("x", p.x), Attr("y", p.y), Attr("z", p.z)),
                new XElement("Rotation", Attr("x", q.x), Attr("y", q.y), Attr("z", q.z), Attr("w", q.w))).Save(calibFile);
        }

        /// <summary>Places the calibrated frame at the pose calibFile holds.</summary>
        public void ImportCalibration()
        {
            if (string.IsNullOrEmpty(calibFile) || !System.IO.File.Exists(calibFile) || Frame == null)
                return;
            var xml = XElement.Load(calibFile);
            XElement p = xml.Element("Position"), q = xml.Element("Rotation");
            Frame.position = new Vector3(Get(p, "x"), Get(p, "y"), Get(p, "z"));
            Frame.rotation = new Quaternion(Get(q, "x"), Get(q, "y"), Get(q, "z"), Get(q, "w"));
        }

        /// <summary>Frame at a, x towards b, y normal to the plane of a, b and c.</summary>
        private static Displacement FrameOf(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 x = (b - a).normalized;
            Vector3 y = Vector3.Cross(c - a, x).normalized;
            return new Displacement(a, Quaternion.LookRotation(Vector3.Cross(x, y), y));
        }

        private static XAttribute Attr(string name, float value) => new XAttribute(name, value.ToString("R", CultureInfo.InvariantCulture));

        private static float Get(XElement e, string name) => float.Parse((string)e.Attribute(name), CultureInfo.InvariantCulture);
    }
}
