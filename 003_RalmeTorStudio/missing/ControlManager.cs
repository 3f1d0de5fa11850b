using UnityEngine;
using RalmeTor.Control;

namespace RalmeTor.Studio
{
    /// <summary>
    /// The scene's robot control monitors: ApplicationEvents shows their displays and the efforts
    /// ratios outside Preparation mode and hides them in it.
    /// </summary>
    public partial class ControlManager : MonoBehaviour
    {
        public void ShowDisplay(bool show)
        {
            foreach (XdeControlRobotMonitorDisplay display in FindObjectsOfType<XdeControlRobotMonitorDisplay>())
                display.enabled = show;
        }

        /// <summary>Roots the monitor's control model at the target's body; the model takes the bodies jointed from it (RobotMonitorPopup, XRTwin's RobotMonitor panel).</summary>
        public void SetRobotMonitorRoot(XdeControlRobotMonitor monitor, Transform target)
        {
            monitor.model.rootBody = target != null ? target.GetComponent<RalmeTor.Core.XdeRigidBody>() : null;
            monitor.model.UpdateBodies();
            UpdateMonitorParams(monitor);
        }

        public void SetRobotMonitorEffector(XdeControlRobotMonitor monitor, Transform target)
        {
            monitor.body = target != null ? target.GetComponent<RalmeTor.Core.XdeRigidBody>() : null;
            UpdateMonitorParams(monitor);
        }

        public void SetRobotMonitorFrame(XdeControlRobotMonitor monitor, Transform target)
        {
            monitor.toolFrame = target;
            UpdateMonitorParams(monitor);
        }

        public void SetRobotMonitorSensor(XdeControlRobotMonitor monitor, Transform target)
        {
            monitor.sensorFrame = target;
            UpdateMonitorParams(monitor);
        }

        /// <summary>A new monitor, with its control model and its display, on its own object under parent.</summary>
        public XdeControlRobotMonitor AddRobotMonitor(Transform parent)
        {
            GameObject monitorObject = new GameObject("RobotMonitor");
            monitorObject.transform.SetParent(parent, false);
            XdeControlRobotMonitor monitor = monitorObject.AddComponent<XdeControlRobotMonitor>();
            monitor.model = monitorObject.AddComponent<XdeControlModel>();
            monitorObject.AddComponent<XdeControlRobotMonitorDisplay>().monitor = monitor;
            return monitor;
        }

        public void RemoveRobotMonitor(XdeControlRobotMonitor monitor)
        {
            if (monitor != null)
                Destroy(monitor.gameObject);
        }

        /// <summary>The display reads its options every frame; this only re-joins it to its monitor.</summary>
        public void UpdateDisplayerParams(XdeControlRobotMonitorDisplay display)
        {
            if (display != null && display.monitor == null)
                display.monitor = display.GetComponent<XdeControlRobotMonitor>();
        }

        /// <summary>Sends the monitor's new parameters to the physics engine, while it simulates the monitor.</summary>
        public void UpdateMonitorParams(XdeControlRobotMonitor monitor)
        {
            if ((monitor?.UnityComponent as UCControlRobotMonitor)?.ClientComponent != null)
                monitor.UnityComponent.Configure();
        }

        public void ShowEffortsRatios(bool show)
        {
            foreach (XdeControlEffortsViewer viewer in FindObjectsOfType<XdeControlEffortsViewer>())
                foreach (XdeControlEffortsViewer.XdeControlRatio ratio in viewer.bodyRatios.Values)
                    ratio.show = show;
        }
    }
}
