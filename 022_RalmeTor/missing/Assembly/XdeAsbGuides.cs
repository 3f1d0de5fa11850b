using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Core.Collision;

namespace RalmeTor.Assembly
{
    /// <summary>
    /// A guide beside a scenario that shows the operator its running steps. Each update follows
    /// the scenario; disabling the guide hides what it shows, Clear removes it.
    /// </summary>
    public abstract class XdeAsbVisualGuide : MonoBehaviour
    {
        protected XdeAsbScenario scenario;

        /// <summary>Attaches the guide to its scenario and rebuilds what it shows.</summary>
        public virtual void Initialise(XdeAsbScenario owner)
        {
            Clear();
            scenario = owner;
        }

        /// <summary>Removes what the guide shows.</summary>
        public virtual void Clear()
        {
        }

        protected virtual void OnDisable()
        {
            Clear();
        }

        /// <summary>The placings the scenario runs now (none when the scenario is not active).</summary>
        protected List<XdeAsbPlacing> RunningPlacings()
        {
            var placings = new List<XdeAsbPlacing>();
            if (scenario != null && scenario.IsActive)
                foreach (XdeAsbStep step in scenario.Running())
                    if (step is XdeAsbPlacing placing)
                        placings.Add(placing);
            return placings;
        }
    }

    /// <summary>Outlines, in LineColor, the parts the running placings expect (Targets).</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Outline")]
    public class XdeAsbOutline : XdeAsbVisualGuide
    {
        public Color LineColor { get; set; } = Color.red;
        public float LineThickness { get; set; } = 2f;

        /// <summary>The parts outlined now.</summary>
        protected List<XdeAsbPart> Targets { get; } = new List<XdeAsbPart>();

        public override void Clear()
        {
            Targets.Clear();
        }

        protected virtual void Update()
        {
            Targets.Clear();
            foreach (XdeAsbPlacing placing in RunningPlacings())
                foreach (XdeAsbInterestPoint point in placing.interestPoints)
                    if (point != null && point.Part != null && !Targets.Contains(point.Part))
                        Targets.Add(point.Part);
        }
    }

    /// <summary>Outlines the expected parts the operator's hands hold, blinking every blinkingPeriod seconds (0: steady).</summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Outline Grab")]
    public class XdeAsbOutlineGrab : XdeAsbOutline
    {
        public XdeAsbOperatorHands operatorHands;
        public float blinkingPeriod = 0.5f;

        protected override void Update()
        {
            base.Update();
            bool shown = blinkingPeriod <= 0 || Mathf.Repeat(Time.time, blinkingPeriod) < blinkingPeriod / 2;
            List<XdeAsbPart> held = operatorHands != null ? operatorHands.GraspedParts() : new List<XdeAsbPart>();
            Targets.RemoveAll(p => !shown || !held.Contains(p));
        }
    }

    /// <summary>
    /// Draws a line, in color, from each interest point of the running placings to its keypoints
    /// (objects GuidingLineOrigin under the point, GuidingLineDestination under the keypoint).
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Guiding Line")]
    public class XdeAsbGuidingLine : XdeAsbVisualGuide
    {
        public Color color = Color.blue;
        private const float Width = 0.005f;
        private readonly Dictionary<(XdeAsbInterestPoint, XdeAsbKeypoint), LineRenderer> m_lines = new Dictionary<(XdeAsbInterestPoint, XdeAsbKeypoint), LineRenderer>();
        private readonly Dictionary<(XdeAsbInterestPoint, XdeAsbKeypoint), GameObject> m_destinations = new Dictionary<(XdeAsbInterestPoint, XdeAsbKeypoint), GameObject>();

        public override void Clear()
        {
            foreach (var key in new List<(XdeAsbInterestPoint, XdeAsbKeypoint)>(m_lines.Keys))
                Remove(key);
        }

        private void Update()
        {
            var live = new List<(XdeAsbInterestPoint, XdeAsbKeypoint)>();
            foreach (XdeAsbPlacing placing in RunningPlacings())
                foreach (XdeAsbInterestPoint point in placing.interestPoints)
                    foreach (XdeAsbKeypoint keypoint in placing.keypoints)
                    {
                        if (point == null || keypoint == null)
                            continue;
                        var key = (point, keypoint);
                        live.Add(key);
                        if (!m_lines.TryGetValue(key, out LineRenderer line) || line == null)
                        {
                            var destination = new GameObject("GuidingLineDestination");
                            destination.transform.SetParent(keypoint.transform, false);
                            var origin = new GameObject("GuidingLineOrigin");
                            origin.transform.SetParent(point.transform, false);
                            m_lines[key] = line = origin.AddComponent<LineRenderer>();
                            m_destinations[key] = destination;
                            line.positionCount = 2;
                        }
                        line.SetPosition(0, point.transform.position);
                        line.SetPosition(1, keypoint.transform.position);
                        line.startColor = line.endColor = color;
                        line.startWidth = line.endWidth = Width;
                    }
            foreach (var key in new List<(XdeAsbInterestPoint, XdeAsbKeypoint)>(m_lines.Keys))
                if (!live.Contains(key))
                    Remove(key);
        }

        private void Remove((XdeAsbInterestPoint, XdeAsbKeypoint) key)
        {
            if (m_lines[key] != null)
                Destroy(m_lines[key].gameObject);
            if (m_destinations[key] != null)
                Destroy(m_destinations[key]);
            m_lines.Remove(key);
            m_destinations.Remove(key);
        }
    }

    /// <summary>
    /// Shows where to go: a marker, in color, runs from each interest point of the running
    /// placings to its keypoint at speed (m/s), each run lasting at least durationMin seconds.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Target")]
    public class XdeAsbTarget : XdeAsbVisualGuide
    {
        public Color color = new Color(0, 0.5f, 0.9f, 0.4f);
        public float durationMin = 1f;
        public float speed = 0.2f;
        private readonly Dictionary<XdeAsbInterestPoint, GameObject> m_markers = new Dictionary<XdeAsbInterestPoint, GameObject>();
        private float m_runTime;

        public override void Clear()
        {
            foreach (GameObject go in m_markers.Values)
                if (go != null)
                    Destroy(go);
            m_markers.Clear();
            m_runTime = 0;
        }

        private void Update()
        {
            var running = new List<XdeAsbInterestPoint>();
            m_runTime += Time.deltaTime;
            foreach (XdeAsbPlacing placing in RunningPlacings())
                for (int i = 0; i < placing.interestPoints.Count && i < placing.keypoints.Count; i++)
                {
                    XdeAsbInterestPoint point = placing.interestPoints[i];
                    XdeAsbKeypoint keypoint = placing.keypoints[i];
                    if (point == null || keypoint == null)
                        continue;
                    running.Add(point);
                    if (!m_markers.TryGetValue(point, out GameObject marker) || marker == null)
                        m_markers[point] = marker = new GameObject("Assembly Target");
                    float distance = Vector3.Distance(point.transform.position, keypoint.transform.position);
                    float duration = Mathf.Max(durationMin, speed > 0 ? distance / speed : 0, 1e-3f);
                    float t = Mathf.Repeat(m_runTime, duration) / duration;
                    marker.transform.position = Vector3.Lerp(point.transform.position, keypoint.transform.position, t);
                    marker.transform.rotation = Quaternion.Slerp(point.transform.rotation, keypoint.transform.rotation, t);
                }
            foreach (XdeAsbInterestPoint point in new List<XdeAsbInterestPoint>(m_markers.Keys))
                if (!running.Contains(point))
                {
                    Destroy(m_markers[point]);
                    m_markers.Remove(point);
                }
        }
    }

    /// <summary>
    /// A check list of the scenario's steps, shown at referential: its generator lists the
    /// enabled steps from the first one not completed, at most maxNbStepsDisplayed of them.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Task List")]
    public class XdeAsbTaskList : XdeAsbVisualGuide
    {
        public Transform referential;
        public int maxNbStepsDisplayed = 5;
        public XdeAsbTaskListGenerator taskListGenerator;

        /// <summary>Creates the list's panel under referential (or this object).</summary>
        public XdeAsbTaskListGenerator InstantiateTaskListGenerator()
        {
            if (taskListGenerator != null)
                Destroy(taskListGenerator.gameObject);
            var go = new GameObject("Task List");
            go.transform.SetParent(referential != null ? referential : transform, false);
            return taskListGenerator = go.AddComponent<XdeAsbTaskListGenerator>();
        }

        public override void Initialise(XdeAsbScenario owner)
        {
            base.Initialise(owner);
            if (taskListGenerator == null)
                InstantiateTaskListGenerator();
        }

        public override void Clear()
        {
            if (taskListGenerator != null)
                taskListGenerator.Show(new List<XdeAsbStep>());
        }

        private void Update()
        {
            if (scenario == null || taskListGenerator == null)
                return;
            var shown = new List<XdeAsbStep>();
            List<XdeAsbStep> steps = scenario.steps.FindAll(s => s != null && s.enabled);
            int first = steps.FindIndex(s => !s.IsCompleted);
            if (first < 0)
                first = steps.Count;
            for (int i = first; i < steps.Count && shown.Count < maxNbStepsDisplayed; i++)
                shown.Add(steps[i]);
            taskListGenerator.Show(shown);
        }
    }

    /// <summary>The panel (frame) of a task list: one line per step, a toggle ticked when done and the step's name.</summary>
    public class XdeAsbTaskListGenerator : MonoBehaviour
    {
        public Transform frame;

        /// <summary>The lines shown: step name, and whether it is done.</summary>
        public List<KeyValuePair<string, bool>> Lines { get; } = new List<KeyValuePair<string, bool>>();

        private void Awake()
        {
            if (frame == null)
            {
                frame = new GameObject("Frame").transform;
                frame.SetParent(transform, false);
            }
        }

        public void Show(List<XdeAsbStep> steps)
        {
            var lines = steps.ConvertAll(s => new KeyValuePair<string, bool>(s.name, s.IsCompleted));
            if (lines.Count == Lines.Count && lines.TrueForAll(l => Lines[lines.IndexOf(l)].Equals(l)))
                return;
            Lines.Clear();
            Lines.AddRange(lines);
            for (int i = frame.childCount - 1; i >= 0; i--)
                Destroy(frame.GetChild(i).gameObject);
            foreach (var line in Lines)
            {
                var item = new GameObject(line.Key);
                item.transform.SetParent(frame, false);
                item.AddComponent<Toggle>().SetIsOnWithoutNotify(line.Value);
                var label = new GameObject("Label");
                label.transform.SetParent(item.transform, false);
                label.AddComponent<Text>().text = line.Key;
            }
        }
    }

    /// <summary>
    /// Gives every part below it a collision group of its own (SeparateGroups), so the collision
    /// rules can set apart parts that overlap once assembled; CleanGroups takes those groups away.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Group Separator")]
    public class XdeAsbGroupSeparator : MonoBehaviour
    {
        private readonly Dictionary<XdeRigidBody, XdeCollisionGroup> m_groups = new Dictionary<XdeRigidBody, XdeCollisionGroup>();

        public void SeparateGroups()
        {
            CleanGroups();
            foreach (XdeAsbPart part in GetComponentsInChildren<XdeAsbPart>())
            {
                XdeRigidBody body = part.GetComponent<XdeRigidBody>();
                if (body == null || m_groups.ContainsKey(body))
                    continue;
                var group = ScriptableObject.CreateInstance<XdeCollisionGroup>();
                group.name = "Assembly " + part.name;
                body.collisionGroups.Add(group);
                m_groups[body] = group;
            }
        }

        public void CleanGroups()
        {
            foreach (var pair in m_groups)
                if (pair.Key != null)
                    pair.Key.collisionGroups.Remove(pair.Value);
            m_groups.Clear();
        }
    }
}
