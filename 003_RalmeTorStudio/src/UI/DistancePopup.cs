using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    /// <summary>
    /// A popup window to manage the distance monitor.
    /// 
    /// This script is attached to the distance popup window.
    /// </summary>
    public class DistancePopup : Popup
    {
        /// <summary>
        /// The object manager.
        /// </summary>
        private ObjectManager objectManager;
        /// <summary>
        /// Looked up once in Awake; Update reads it every frame to pick the warning colour of the
        /// readout.
        /// </summary>
        private DistanceManager distanceManager;
        private XdeScene scene;

        // description panel
        /// <summary>
        /// Panel to display when no distance monitor exists.
        /// </summary>
        private GameObject nonePanel;
        /// <summary>
        /// Panel to display when there is at least one distance monitor.
        /// </summary>
        private GameObject validPanel;
          /// <summary>
        /// Panel to display parameters in the prep mode.
        /// </summary>
        private GameObject prepaPanel;

        // target panel
        /// <summary>
        /// Panel to display the current selected target.
        /// </summary>
        private GameObject targetPanel;
        /// <summary>
        /// Panel to display bodies when a target is selected.
        /// </summary>
        private GameObject targetValidPanel;
        /// <summary>
        /// Textbox to display the name of the current selected target.
        /// </summary>
        private Text targetName;
        /// <summary>
        /// Textbox to display the name of the current selected targets in the first group.
        /// </summary>
        private Text targets1Text;
        /// <summary>
        /// Textbox to display the name of the current selected targets in the second group.
        /// </summary>
        private Text targets2Text;

        // display panel
        /// <summary>
        /// Panel to display distance display parameters.
        /// </summary>
        private GameObject displayPanel;
        /// <summary>
        /// Current monitor index.
        /// </summary>
        private int monitorId;
        /// <summary>
        /// Textbox to display the current minimal distance.
        /// </summary>
        private Text minimalDistance;
        /// <summary>
        /// Textbox to display the current monitor index.
        /// </summary>
        private Text monitorIdTxt;
        /// <summary>
        /// Textbox to display the distance monitor count.
        /// </summary>
        private Text monitorCountTxt;
        /// <summary>
        /// Textbox to display the name of the current selected monitor.
        /// </summary>
        private InputField monitorName;
        /// <summary>
        /// Checkbox if the distance is displayed.
        /// </summary>
        private Toggle showDistance;
        /// <summary>
        /// Textbox for the line width.
        /// </summary>
        private InputField distWidth;
        /// <summary>
        /// Textbox for the line color red.
        /// </summary>
        private InputField distColorR;
        /// <summary>
        /// Textbox for the line color green.
        /// </summary>
        private InputField distColorG;
        /// <summary>
        /// Textbox for the line color blue.
        /// </summary>
        private InputField distColorB;
        /// <summary>
        /// Textbox for the line color alpha.
        /// </summary>
        private InputField distColorA;
        /// <summary>
        /// Textbox for the line warning distance.
        /// </summary>
        private InputField warningDistance;
        /// <summary>
        /// Style and culture shared by every TryParse in this popup, so "0.5" parses the same on
        /// any system locale and thousands separators are accepted.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
                                       
        /// <summary>
        /// Matches the invariant NumberFormatInfo used when the fields are filled, so a value
        /// written out reads back unchanged.
        /// </summary>
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// The list of distance monitors.
        /// </summary>
        private XdeDistanceMonitor[] monitors;
        /// <summary>
        /// The current distance monitor.
        /// </summary>
        private XdeDistanceMonitor currentMonitor;

        /// <summary>
        /// Title of the popup window
        /// </summary>
        private Text titleText;

        #region Monobehaviour functions

        /// <summary>
        /// Awake is called when the script instance is being loaded.
        /// </summary>
        private void Awake()
        {
            // These lookups assume exactly one instance of each manager in the scene; OnEnable and
            // Update dereference them without a null check.
            objectManager = FindObjectOfType<ObjectManager>();
            distanceManager = FindObjectOfType<DistanceManager>();
            scene = FindObjectOfType<XdeScene>();

            // The child names searched here and below must match the popup prefab hierarchy,
            // otherwise Awake throws and no field after it is assigned.
            titleText = transform.Find("Title").GetComponent<Text>();

            // description panel
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            // Prepa, Target and the target lists live under Valid, so they are hidden whenever
            // Valid is hidden, whatever their own state.
            prepaPanel = validPanel.transform.Find("Prepa").gameObject;

            // target panel
            targetPanel = validPanel.transform.Find("Target").gameObject;
            // Valid under Target is a different object from the top-level Valid panel found above.
            targetValidPanel = targetPanel.transform.Find("Valid").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targets1Text = validPanel.transform.Find("Targets1Text").GetComponentInChildren<Text>();
            targets2Text = validPanel.transform.Find("Targets2Text").GetComponentInChildren<Text>();
            monitorIdTxt = transform.Find("MonitorId").GetComponent<Text>();

            // monitor name panel
            monitorCountTxt = validPanel.transform.Find("MonitorCount").GetComponent<Text>();
            monitorName = validPanel.transform.Find("MonitorName").GetComponentInChildren<InputField>();

            // display panel
            displayPanel = validPanel.transform.Find("Display").gameObject;
            minimalDistance = displayPanel.transform.Find("DistanceIndicator/Value").GetComponent<Text>();
            showDistance = displayPanel.transform.Find("DistanceToggle").GetComponent<Toggle>();
            distWidth = displayPanel.transform.Find("Width").GetComponentInChildren<InputField>();
            distColorR = displayPanel.transform.Find("ColorR").GetComponentInChildren<InputField>();
            distColorG = displayPanel.transform.Find("ColorG").GetComponentInChildren<InputField>();
            distColorB = displayPanel.transform.Find("ColorB").GetComponentInChildren<InputField>();
            distColorA = displayPanel.transform.Find("ColorA").GetComponentInChildren<InputField>();
            // The only optional child; when absent the warning field stays null and both its
            // refresh and setter skip it.
            warningDistance = displayPanel.transform.Find("WarningDistance")?.GetComponentInChildren<InputField>();
        }

        /// <summary>
        /// Called when the script is enabled (this component is added a gameobject
        /// or the gameobject becomes active.
        /// </summary>
        private void OnEnable()
        {
            // subscribe to the target change event handler
            objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshTargetPanel);

            // update the interface
            RefreshPanels();
        }

        /// <summary>
        /// Called when the script is disabled (this component is disabled or 
        /// its gameobject becomes inactive.
        /// </summary>
        private void OnDisable()
        {
            // unsubscribe to the target change event handler
            objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshTargetPanel);
        }

        /// <summary>
        /// Called once per frame.
        /// </summary>
        private void Update()
        {
            // The gap is shown in thousandths of its unit, rounded to a whole number: a gap of
            // 0.0237 displays as 24.
            minimalDistance.text = currentMonitor != null ? Mathf.Round(currentMonitor.gap*1000).ToString() : "0";
            if(currentMonitor == null)
            {
                minimalDistance.color = Color.white;
            }
            else
            {
                // Red once the gap falls strictly below the warning distance; a gap equal to the
                // threshold stays white.
                minimalDistance.color = distanceManager.GetWarningDistance(currentMonitor) > currentMonitor.gap ? Color.red : Color.white;

            }
            
        }

        #endregion

        #region Refresh interface
        /// <summary>
        /// Update the interface.
        /// </summary>
        private void RefreshPanels()
        {
            // The title warns that minimal distance is unavailable unless the engine uses the fcl
            // collision solver; the rest of the panel still refreshes.
            if(scene.engine != xde_types.core.collision_solver.fcl)
            {
                titleText.text = "Minimal distance is unavailable for this engine";
                titleText.color = Color.yellow;
            }
            else
            {
                titleText.text = "MINIMAL DISTANCE";
                titleText.color = Color.white;
            }
            // Order matters: RefreshMonitorPanel sets currentMonitor, which the display and bodies
            // refreshes then read.
            RefreshMonitorPanel();
            RefreshTargetPanel();
            RefreshDisplayPanel();
            RefreshBodiesPanel();
        }

        /// <summary>
        /// Update the monitor panel.
        /// </summary>
        private void RefreshMonitorPanel()
        {
            // The monitor list is rebuilt from the scene hierarchy on every refresh, so creation
            // and deletion show up without extra bookkeeping.
            monitors = objectManager.sceneObjects.GetComponentsInChildren<XdeDistanceMonitor>();
            var monitorsLength = monitors.Length;
            // clamp the monitor id different if we are in simulation or prep mode
            if(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
            {
                // In preparation the index may equal the count, one past the last monitor, which
                // selects the empty "None" slot used to create a new monitor.
                monitorId = Mathf.Min(monitorId, monitorsLength);
            }
            else
            {
                // Outside preparation the last monitor is the limit; with no monitors this yields
                // -1, so both None and Valid are hidden.
                monitorId = Mathf.Min(monitorId, monitorsLength - 1);
            }

            // Shown one-based: index 0 displays as 1, and the None slot with two monitors displays
            // as 3.
            monitorIdTxt.text = (monitorId + 1).ToString();
            monitorCountTxt.text = monitorsLength.ToString();
            // Any index outside [0, Length) leaves no current monitor, including the None slot and
            // -1.
            if(monitorId >= 0 && monitorId < monitors.Length)
            {
                currentMonitor = monitors[monitorId];
            }
            else
            {
                currentMonitor = null;
            }

            // None shows only on the slot just past the last monitor, so it never shows with
            // monitors present unless the user steps onto that slot.
            nonePanel.SetActive(monitorId == monitors.Length);
            validPanel.SetActive(monitorId >= 0 && monitorId < monitors.Length);
            RefreshMonitorName();
        }

        /// <summary>
        /// Update the target panel.
        /// </summary>
        private void RefreshTargetPanel()
        {
            // only show in edit
            targetPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && objectManager.CurrentTarget != null);
            // show name
            targetName.text = objectManager.CurrentTarget == null ? "" : objectManager.CurrentTarget.name;
            // Independent of the mode test above, but has no visible effect while targetPanel
            // itself is hidden.
            targetValidPanel.SetActive(objectManager.CurrentTarget != null);
        }

        /// <summary>
        /// Update the display panel.
        /// </summary>
        private void RefreshDisplayPanel()
        {
            // Distance display settings are shown only while simulating or reporting; preparation
            // shows the Prepa panel instead.
            displayPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION || 
                                   ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING);
            showDistance.isOn = currentMonitor != null ? distanceManager.GetShowDistance(currentMonitor) : false;

            prepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            // Unity's implicit bool on the component, so a destroyed monitor also counts as
            // absent; the fields then keep their previous text.
            if (currentMonitor)
            {
                distWidth.text  = distanceManager.GetLineWidth(currentMonitor).ToString(NumberFormatInfo.InvariantInfo);
                var color       = distanceManager.GetLineColor(currentMonitor);
                distColorR.text = color.r.ToString(NumberFormatInfo.InvariantInfo);
                distColorG.text = color.g.ToString(NumberFormatInfo.InvariantInfo);
                distColorB.text = color.b.ToString(NumberFormatInfo.InvariantInfo);
                distColorA.text = color.a.ToString(NumberFormatInfo.InvariantInfo);
                if (warningDistance != null)
                {
                    // Threshold is shown in the same thousandths as the readout: 0.05 displays as
                    // 50.
                    warningDistance.text = Mathf.Round(distanceManager.GetWarningDistance(currentMonitor) * 1000).ToString(NumberFormatInfo.InvariantInfo);
                }
            }
        }

        /// <summary>
        /// Update the bodies panel.
        /// </summary>
        private void RefreshBodiesPanel()
        {
            targets1Text.text = "";
            targets2Text.text = "";
            if (currentMonitor == null)
            {
                return;
            }
            // Null entries in the target arrays are skipped, so removed or destroyed bodies leave
            // no blank lines.
            foreach (var target in currentMonitor.targetRigidBody1)
            {
                if(target != null)
                {
                    targets1Text.text += target.name + "\n";
                }
            }

            foreach (var target in currentMonitor.targetRigidBody2)
            {
                if (target != null)
                {
                    targets2Text.text += target.name + "\n";
                }
            }
        }

        /// <summary>
        /// Update the name in the name panel.
        /// </summary>
        private void RefreshMonitorName()
        {
            monitorName.text = currentMonitor ? currentMonitor.name : "";
        }
        #endregion

        #region UI events
        /// <summary>
        /// Create a new monitor.
        /// </summary>
        public void OnCreateMonitor()
        {
            // New monitors are parented under sceneObjects so RefreshMonitorPanel finds them on
            // its next scan.
            distanceManager.CreateDistanceMonitor(objectManager.sceneObjects.transform);
            RefreshPanels();
        }
        /// <summary>
        /// Callbacked when the users hits the delete monitor button.
        /// </summary>
        public void OnDeleteMonitor()
        {
            if (currentMonitor == null)
            {
                return;
            }
            // After removal RefreshMonitorPanel clamps the index again, moving the selection back
            // if the deleted monitor was last.
            distanceManager.RemoveDistanceMonitor(currentMonitor);
            RefreshPanels();
        }
        /// <summary>
        /// Add the current target in the first target group.
        /// </summary>
        public void OnAddBodyInFirstGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            // The final flag selects the group: true for the first group, false for the second.
            distanceManager.AddBodyTarget(currentMonitor, objectManager.CurrentTarget, true);
            RefreshBodiesPanel();
        }
        /// <summary>
        /// Add the current target in the second target group.
        /// </summary>
        public void OnAddBodyInSecondGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            distanceManager.AddBodyTarget(currentMonitor, objectManager.CurrentTarget, false);
            RefreshBodiesPanel();
        }
        /// <summary>
        /// Remove the current target from the first target group.
        /// </summary>
        public void OnRemoveBodyInFirstGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            distanceManager.RemoveBodyTarget(currentMonitor, objectManager.CurrentTarget, true);
            RefreshBodiesPanel();
        }
        /// <summary>
        /// Remove the current target from the second target group.
        /// </summary>
        public void OnRemoveBodyInSecondGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            distanceManager.RemoveBodyTarget(currentMonitor, objectManager.CurrentTarget, false);
            RefreshBodiesPanel();
        }
        /// <summary>
        /// Remove all the targets from the first group.
        /// </summary>
        public void OnClearBodiesInFirstGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            distanceManager.ClearTargets(currentMonitor, true);
            RefreshBodiesPanel();
        }
        /// <summary>
        /// Remove all the targets from the second group.
        /// </summary>
        public void OnClearBodiesInSecondGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            distanceManager.ClearTargets(currentMonitor, false);
            RefreshBodiesPanel();
        }
        /// <summary>
        /// Tilt all the targets from the first group were taken approx. from above.
        /// </summary>
        public void OnTiltBodiesInFirstGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            // As in RefreshBodiesPanel, null entries are skipped here.
            for (int i = 0; i < currentMonitor.targetRigidBody1.Length; i++)
            {
                if (currentMonitor.targetRigidBody1[i] != null)
                {
                    objectManager.TiltTarget(currentMonitor.targetRigidBody1[i].transform);
                }
            }
        }
        /// <summary>
        /// Tilt all the targets from the second group were taken approx. from above.
        /// </summary>
        public void OnTiltBodiesInSecondGroup()
        {
            if (currentMonitor == null)
            {
                return;
            }
            for (int i = 0; i < currentMonitor.targetRigidBody2.Length; i++)
            {
                if (currentMonitor.targetRigidBody2[i] != null)
                {
                    objectManager.TiltTarget(currentMonitor.targetRigidBody2[i].transform);
                }
            }
        }
        /// <summary>
        /// Callbacked when the user hits the next monitor button.
        /// </summary>
        public void OnNextMonitor()
        {
            // Upper bound per mode mirrors the clamp in RefreshMonitorPanel: preparation may step
            // onto the None slot at Length, other modes stop at the last monitor.
            if ((ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && monitorId < monitors.Length) ||
                (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION   && monitorId < monitors.Length - 1) || 
                (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING    && monitorId < monitors.Length - 1))
            {
                monitorId++;
                RefreshPanels();
            }
        }
        /// <summary>
        /// Callbacked when the user hits the previous monitor button.
        /// </summary>
        public void OnPreviousMonitor()
        {
            // Stops at zero; an index of -1 (no monitors outside preparation) also stays put.
            if (monitorId > 0)
            {
                monitorId--;
                RefreshPanels();
            }
        }
        /// <summary>
        /// Show or hide the distance.
        /// </summary>
        public void OnShowDistance()
        {
            if (currentMonitor == null)
            {
                return;
            }
            distanceManager.ShowDistance(currentMonitor, showDistance.isOn);
        }
        /// <summary>
        /// Callbacked when the user hits the distance width button.
        /// Change the line width to draw the distance.
        /// </summary>
        public void OnSetDistWidth()
        {
            if (currentMonitor == null)
            {
                return;
            }
            // Invalid text is ignored silently, leaving the previous width in place.
            if (float.TryParse(distWidth.text, numberStyle, cultureInfo, out float val))
            {
                distanceManager.SetLineWidth(currentMonitor, val);
            }
        }
        /// <summary>
        /// Callbacked when the user hits the distance color button.
        /// Change the line color to draw the distance.
        /// </summary>
        public void OnSetDistColor()
        {
            if (currentMonitor == null)
            {
                return;
            }
            // All four channels must parse or nothing changes; partial edits are not applied.
            if (float.TryParse(distColorR.text, numberStyle, cultureInfo, out float r) &&
                float.TryParse(distColorG.text, numberStyle, cultureInfo, out float g) &&
                float.TryParse(distColorB.text, numberStyle, cultureInfo, out float b) &&
                float.TryParse(distColorA.text, numberStyle, cultureInfo, out float a))
            {
                // Channels are taken as 0-255 byte values; the float is truncated and out-of-range
                // values wrap rather than clamp, so 255.9 gives 255 and 256 gives 0.
                distanceManager.SetLineColor(currentMonitor, new Color32((byte)r, (byte)g, (byte)b, (byte)a));
            }
        }
        /// <summary>
        /// Callbacked when hitting the set name button.
        /// </summary>
        public void OnSetMonitorName()
        {
            if (currentMonitor == null)
            {
                return;
            }
            MetadataManager.SetName(currentMonitor.transform, monitorName.text);
            RefreshMonitorName();
        }

        /// <summary>
        /// Reads the field in the displayed thousandths and stores it in scene units: 50 becomes
        /// 0.05.
        /// </summary>
        public void OnSetWarningDistance()
        {
            if (warningDistance == null)
            {
                return;
            }
            if (currentMonitor == null)
            {
                return;
            }
            if (float.TryParse(warningDistance.text, numberStyle, cultureInfo, out float val))
            {
                distanceManager.SetWarningDistance(currentMonitor, val/1000f);
            }
        }
        #endregion
    }
}
