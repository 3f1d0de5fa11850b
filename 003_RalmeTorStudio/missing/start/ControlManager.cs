using UnityEngine;
using RalmeTor.Control;

namespace RalmeTor.Studio
{
    /// <summary>
    /// The scene's robot control monitors: ApplicationEvents shows their displays and the efforts
    /// ratios outside Preparation mode and hides them in it.
    /// </summary>
    public class ControlManager : MonoBehaviour
    {
        public void ShowDisplay(bool show)
        {
            foreach (XdeControlRobotMonitorDisplay display in FindObjectsOfType<XdeControlRobotMonitorDisplay>())
                display.enabled = show;
        }

        public void ShowEffortsRatios(bool show)
        {
            foreach (XdeControlEffortsViewer viewer in FindObjectsOfType<XdeControlEffortsViewer>())
                foreach (XdeControlEffortsViewer.XdeControlRatio ratio in viewer.bodyRatios.Values)
                    ratio.show = show;
        }
    }
}
