/*
 * Shows the live joint position, velocity and torque of one robot found under the scene objects,
 * with buttons to step through the robots. OnEnable builds the robot list. The 1-based
 * currentIndex selects a robot, SetCurrent caches its three monitors, and RefreshPanels writes the
 * header. Update then rewrites the three value texts every frame from whichever monitors exist.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Robots.Monitoring;
using RalmeTor.Robots;

namespace RalmeTor.Studio.UI
{
    public class RobotArticularMonitorPopup : Popup
    {
        // Inspector hidden fields
        [SerializeField, HideInInspector]
        int currentIndex = 1;

        // Attributes
        ObjectManager objectManager;
        /// <summary>
        /// A snapshot taken in OnEnable; robots added later appear only after the popup is enabled
        /// again.
        /// </summary>
        XdeRobot[] robots;
        Transform robot;
        XdeRobotPositionMonitor positionMonitor;
        XdeRobotVelocityMonitor velocityMonitor;
        XdeRobotTorqueMonitor torqueMonitor;

        // Widgets
        Text robotName;
        GameObject nonePanel, validPanel, closeButton;
        Text qValue;
        Text dqValue;
        Text tauValue;

        // ---------------- Unity functions ----------------
        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            GameObject container = transform.Find("Container").gameObject;
            robotName = container.transform.Find("RobotName").GetComponent<Text>();
            nonePanel = container.transform.Find("None").gameObject;
            validPanel = container.transform.Find("Valid").gameObject;
            GameObject panelPos = validPanel.transform.Find("Position").gameObject;
            qValue = panelPos.transform.Find("Value").GetComponent<Text>();
            GameObject panelVel = validPanel.transform.Find("Velocity").gameObject;
            dqValue = panelVel.transform.Find("Value").GetComponent<Text>();
            GameObject panelTor = validPanel.transform.Find("Torque").gameObject;
            tauValue = panelTor.transform.Find("Value").GetComponent<Text>();
            closeButton = transform.Find("CloseButton").gameObject;
        }

        void OnEnable()
        {
            RefreshRobotList();
            if (currentIndex <= 0 || currentIndex >= RobotsLength)
                currentIndex = 1;
            SetCurrent(1);
            RefreshPanels();
        }

        /// <summary>
        /// Steps to the previous robot, stopping at index 1.
        /// </summary>
        public void OnScrollDown()
        {
            if (currentIndex <= 1)
                return;

            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        /// <summary>
        /// Steps to the next robot, stopping at RobotsLength, the last 1-based index.
        /// </summary>
        public void OnScrollUp()
        {
            if (currentIndex >= RobotsLength)
                return;

            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        /// <summary>
        /// The index is stored even when it is out of range and the cached robot and monitors were
        /// left unchanged.
        /// </summary>
        protected bool SetCurrent(int index)
        {
            bool success = SetCurrentInternal(index);
            currentIndex = index;
            return success;
        }

        private bool SetCurrentInternal(int index)
        {
            // Indices are 1-based: 1 maps to robots[0], and 0 or any value past the count fails.
            bool success = index > 0 && index <= robots.Length;
            if (success)
            {
                robot = robots[index - 1].transform;
                positionMonitor = robot.GetComponentInChildren<XdeRobotPositionMonitor>();
                velocityMonitor = robot.GetComponentInChildren<XdeRobotVelocityMonitor>();
                torqueMonitor = robot.GetComponentInChildren<XdeRobotTorqueMonitor>();
                // A missing monitor's message is written once here. RefreshContent skips null
                // monitors, so the message stays in place.
                if (positionMonitor == null)
                    qValue.text = "No position monitor found";
                if (velocityMonitor == null)
                    dqValue.text = "No velocity monitor found";
                if (torqueMonitor == null)
                    tauValue.text = "No torque monitor found";
            }
            return success;
        }

        // --------------------- Widget behaviors ------------------
        void Update()
        {
            RefreshContent();
        }

        void RefreshRobotList()
        {
            robots = objectManager.sceneObjects.GetComponentsInChildren<XdeRobot>();
        }

        void RefreshPanels()
        {
            bool hasRobot = RobotsLength > 0;
            nonePanel.SetActive(!hasRobot);
            validPanel.SetActive(hasRobot);

            if (!hasRobot)
            {
                robotName.text = "No robot found";
                robot = null;
                return;
            }

            // For example, "Robot n°2 / 3 : " followed by the robot's name.
            robotName.text = "Robot n°" + currentIndex + " / " + RobotsLength + " : " + robot.name;

            RefreshContent();
        }

        /// <summary>
        /// Writes each value with three decimals followed by four spaces, and starts a new line
        /// after every third value; six joints give two lines.
        /// </summary>
        string ToString(double[] value)
        {
            StringBuilder txt = new StringBuilder();
            int count = 0;
            foreach (double v in value)
            {
                if (count != 0 && (count % 3) == 0)
                    txt.Append("\n");
                txt.Append(v.ToString("F3")).Append("    ");
                count++;
            }
            return txt.ToString();
        }

        void RefreshContent()
        {
            // robot is null after RefreshPanels finds no robots, and then each frame does nothing.
            if (robot == null)
                return;

            if (positionMonitor != null)
                qValue.text = ToString(positionMonitor.currentPosition);
            if (velocityMonitor != null)
                dqValue.text = ToString(velocityMonitor.currentVelocity);
            if (torqueMonitor != null)
                tauValue.text = ToString(torqueMonitor.CurrentTorque);
        }

        int RobotsLength
        {
            get
            {
                // Treats a list that has not been built yet as empty.
                if (robots == null)
                    return 0;
                return robots.Length;
            }
        }
    }
}
