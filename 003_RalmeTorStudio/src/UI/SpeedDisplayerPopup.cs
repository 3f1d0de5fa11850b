/*
 * Shows the live linear and angular velocity of one velocity monitor in the scene and lets the
 * user step through the monitors. The monitor list is captured once in Awake. The 1-based index in
 * the Id label is what the scroll handlers rely on: they parse it back, move it and call
 * SetCurrent, which picks monitors[index - 1]. Update copies the chosen monitor's velocity into
 * the text fields every frame. RefreshPanels, run on enable, on target change and after scrolling,
 * updates the name, the count and the display toggle.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Globalization;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;

namespace RalmeTor.Studio.UI
{
    public class SpeedDisplayerPopup : Popup
    {

        private ObjectManager objectManager;
        private VelocityManager velocityManager;
        /// <summary>
        /// Snapshot taken in Awake and never reassigned, so monitors created or destroyed later do
        /// not show up in the count or the scrolling.
        /// </summary>
        private XdeRigidBodyVelocityMonitor[] monitors;
        /// <summary>
        /// The monitor being displayed. It stays null until SetCurrent succeeds, which keeps Update
        /// from doing anything.
        /// </summary>
        private XdeRigidBodyVelocityMonitor monitor;

        private Text currentValue;
        private Text countValue;
        private Text targetName;

        private GameObject validPanel;
        private GameObject speedIndicatorPanel;
        private GameObject linearVelocityIndicatorPanel;
        private GameObject angularVelocityIndicatorPanel;


        private Text linearVelocity;
        private Text linearValueX;
        private Text linearValueY;
        private Text linearValueZ;
        private Text angularValueX;
        private Text angularValueY;
        private Text angularValueZ;

        private Toggle displayVisualIndicator;


        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            monitors = FindObjectsOfType<XdeRigidBodyVelocityMonitor>();
            velocityManager = FindObjectOfType<VelocityManager>();

            GameObject container = transform.Find("Container").gameObject;
            currentValue = container.transform.Find("Id").GetComponent<Text>();
            countValue = container.transform.Find("Count").GetComponent<Text>();
            validPanel = container.transform.Find("Valid").gameObject;

            targetName = validPanel.transform.Find("Target").Find("TargetName").gameObject.GetComponentInChildren<Text>();

            speedIndicatorPanel = validPanel.transform.Find("SpeedIndicator").gameObject;
            speedIndicatorPanel = validPanel.transform.Find("SpeedIndicator").gameObject;
            linearVelocityIndicatorPanel = validPanel.transform.Find("LinearVelocityIndicator").gameObject;
            angularVelocityIndicatorPanel = validPanel.transform.Find("AngularVelocityIndicator").gameObject;

            linearVelocity = speedIndicatorPanel.transform.Find("Value").GetComponent<Text>();
            linearValueX = linearVelocityIndicatorPanel.transform.Find("aroundX").Find("Value").GetComponent<Text>();
            linearValueY = linearVelocityIndicatorPanel.transform.Find("aroundY").Find("Value").GetComponent<Text>();
            linearValueZ = linearVelocityIndicatorPanel.transform.Find("aroundZ").Find("Value").GetComponent<Text>();
            angularValueX = angularVelocityIndicatorPanel.transform.Find("aroundX").Find("Value").GetComponent<Text>();
            angularValueY = angularVelocityIndicatorPanel.transform.Find("aroundY").Find("Value").GetComponent<Text>();
            angularValueZ = angularVelocityIndicatorPanel.transform.Find("aroundZ").Find("Value").GetComponent<Text>();

            displayVisualIndicator = validPanel.transform.Find("DisplayToggle").gameObject.GetComponent<Toggle>();
        }

        void OnEnable()
        {
            objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshPanels);
            // Selects the first monitor each time the popup opens. With no monitors the index is
            // rejected, and the previous selection and label stay.
            SetCurrent(1);
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshPanels);
        }

        private void RefreshPanels()
        {
            // The Valid panel depends only on whether any monitor exists, not on the selected
            // target.
            validPanel.SetActive(monitors.Length > 0);
            targetName.text = monitor != null ? monitor.name : "";
            countValue.text = monitors.Length.ToString();
            if(monitor != null)
            {
                // Needs a VelocityDisplayer on the monitor's GameObject. The toggle is set from
                // that component's showVelocityAtStart flag.
                displayVisualIndicator.isOn = monitor.GetComponent<VelocityDisplayer>().showVelocityAtStart;
            }

        }


        public void OnScrollDownMonitor()
        {
            // Gets the current index by parsing the Id label with the invariant culture. Going
            // below 1 is refused, so at "1" the call only refreshes.
            int currentInt = int.Parse(currentValue.text, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            if (currentInt > 1)
            {
                SetCurrent(currentInt - 1);
            }
            RefreshPanels();
        }


        public void OnScrollUpMonitor()
        {
            int currentInt = int.Parse(currentValue.text, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            // The real upper bound is applied in SetCurrentInternal. With 3 monitors and the label
            // at "3", SetCurrent(4) is rejected, and both the label and the monitor stay on 3.
            if (currentInt > monitors.Length)
            {
                return;
            }
            SetCurrent(currentInt + 1);

            RefreshPanels();
        }


        /// <summary>
        /// Changes the label only when the index was accepted, so the label and the selected
        /// monitor stay in step.
        /// </summary>
        protected void SetCurrent(int index)
        {
            if (SetCurrentInternal(index))
            {
                currentValue.text = index.ToString();
            }
        }


        private bool SetCurrentInternal(int index)
        {
            // Valid range is 1 to monitors.Length inclusive. Index 0, or an empty list, returns
            // false without touching monitor.
            bool indexIsValid = (index > 0 && index <= monitors.Length);

            if (indexIsValid)
            {
                monitor = monitors[index - 1];
            }

            return indexIsValid;
        }



        void Update()
        {
            if(monitor == null)
            {
                return;
            }

            Vector3 linearVelocityVector3 = monitor.velocity.linearVelocity;
            Vector3 angularVelocityVector3 = monitor.velocity.angularVelocity;

            // Rounds to four places and then prints three. For example, 1.23456 becomes 1.2346 and
            // is shown as "1.235". The speed line shows the length of the linear velocity vector.
            linearVelocity.text = System.Math.Round(linearVelocityVector3.magnitude, 4).ToString("F3");
            linearValueX.text = System.Math.Round(linearVelocityVector3[0], 4).ToString("F3");
            linearValueY.text = System.Math.Round(linearVelocityVector3[1], 4).ToString("F3");
            linearValueZ.text = System.Math.Round(linearVelocityVector3[2], 4).ToString("F3");

            angularValueX.text = System.Math.Round(angularVelocityVector3[0], 4).ToString("F3");
            angularValueY.text = System.Math.Round(angularVelocityVector3[1], 4).ToString("F3");
            angularValueZ.text = System.Math.Round(angularVelocityVector3[2], 4).ToString("F3");
        }

        public void OnCheckDisplay()
        {
            // Passes the toggle's new state to VelocityManager for the displayer attached to the
            // current monitor.
            velocityManager.ShowDisplayer(monitor.GetComponent<VelocityDisplayer>(), displayVisualIndicator.isOn);
        }


    }

}
