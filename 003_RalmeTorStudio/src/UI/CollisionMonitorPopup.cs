/*
 * Lets the user page through the collision monitors found under the scene root and edit the
 * selected one through RigidBodyManager: its name, its display flags and mode, and the two groups
 * of bodies it watches. monitorId picks an entry in the monitors array. RefreshMonitorPanel
 * rebuilds that array and sets currentMonitor from it, and the other refresh steps read
 * currentMonitor, so RefreshPanels runs the monitor step first. Each handler that edits a monitor
 * calls a refresh afterwards so the panels show the new state. Outside preparation mode, Update
 * rewrites the two body lists every frame from the monitor's collider data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;
using UnityEngine.Analytics;

using renderer = xde_types.core.renderer;
using xde_types.core;
using xde_types.scene;
using xde_types.core.monitoring;
using RalmeTor.Extension;
using RalmeTor.Core;
using RalmeTor.Core.Converter;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Studio.UI
{
    public class CollisionMonitorPopup : Popup
    {
        /// <summary>
        /// Source of sceneObjects, CurrentTarget and the TargetChanged event, looked up once in
        /// Awake.
        /// </summary>
        ObjectManager objectManager;
        /// <summary>
        /// Snapshot from the last RefreshMonitorPanel. OnNextMonitor checks its bounds against this
        /// array's length, so the check is only as fresh as that refresh.
        /// </summary>
        XdeColliderMonitor[] monitors;
        /// <summary>
        /// Null when monitorId falls outside the array, including the extra slot used in
        /// preparation mode. Every handler that edits a monitor returns early in that case.
        /// </summary>
        XdeColliderMonitor currentMonitor;

        Text titleText;

        GameObject nonePanel;
        GameObject validPanel;
        GameObject prepaPanel; // ShowAtStart + Mode
        GameObject targetPanel;
        GameObject targetValidPanel;
        Text targets1Text;
        Text targets2Text;

        GameObject displayPanel;

        Text targetName;
        Text monitorIdTxt;
        /// <summary>
        /// Zero-based index into monitors. In preparation mode it may equal the array length, which
        /// selects the "None" slot. Outside that mode, with no monitors, it can become -1.
        /// </summary>
        int monitorId;
        Text monitorCountTxt;
        InputField monitorName;

        Toggle showDisplayAtStart;
        Toggle showDisplay;

        Dropdown modeDropdown;

        /// <summary>
        /// Resolves every widget once by its child path. A path that does not match the popup
        /// hierarchy makes Find return null, and the chained call then throws.
        /// </summary>
        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            titleText = transform.Find("Title").GetComponent<Text>();

            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            prepaPanel = validPanel.transform.Find("Prepa").gameObject;

            targetPanel = validPanel.transform.Find("Target").gameObject;
            targetValidPanel = targetPanel.transform.Find("Valid").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targets1Text = validPanel.transform.Find("Targets1Text").GetComponentInChildren<Text>();
            targets2Text = validPanel.transform.Find("Targets2Text").GetComponentInChildren<Text>();

            monitorIdTxt = transform.Find("MonitorId").GetComponent<Text>();
            monitorCountTxt = validPanel.transform.Find("MonitorCount").GetComponent<Text>();
            monitorName = validPanel.transform.Find("MonitorName").GetComponentInChildren<InputField>();

            displayPanel = validPanel.transform.Find("Display").gameObject;
            showDisplay = displayPanel.transform.Find("ShowToggle").GetComponent<Toggle>();

            showDisplayAtStart = prepaPanel.transform.Find("ShowAtStartToggle").GetComponent<Toggle>();
            modeDropdown = prepaPanel.transform.Find("ModeDropdown").GetComponent<Dropdown>();

        }

        void OnEnable()
        {
            // Only the target panel follows target changes. OnDisable removes the subscription, so
            // a disabled popup is not refreshed.
            objectManager.TargetChanged += RefreshTargetPanel;
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshTargetPanel;
        }

        void Update()
        {
            // In preparation mode the body lists come from RefreshBodiesPanel and are left alone
            // here.
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
                return;

            RefreshBodiesSimulationPanel();
        }

        void RefreshPanels()
        {
            // Order matters: the monitor step sets currentMonitor, which the display and bodies
            // steps read.
            RefreshMonitorPanel();
            RefreshTargetPanel();
            RefreshDisplayPanel();
            RefreshBodiesPanel();
        }

        void RefreshMonitorPanel()
        {
            monitors = objectManager.sceneObjects.GetComponentsInChildren<XdeColliderMonitor>();
            int monitorCount = monitors.Length;

            // Refresh id
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
                monitorId = Mathf.Min(monitorId, monitorCount);
            else 
                monitorId = Mathf.Min(monitorId, monitorCount - 1);

            // The clamp above can only lower the index. With 3 monitors and monitorId 5,
            // preparation mode gives 3 (the None slot, shown as "4") and other modes give 2 (shown
            // as "3"). With 0 monitors outside preparation it gives -1, shown as "0".
            monitorIdTxt.text = (monitorId + 1).ToString();
            monitorCountTxt.text = monitorCount.ToString();

            // Refresh references
            if (monitorId >= 0 && monitorId < monitors.Length)
                currentMonitor = monitors[monitorId];
            else
                currentMonitor = null;

            // Refresh panels
            nonePanel.SetActive(monitorId == monitors.Length);
            // The None panel appears only for the slot one past the last monitor. At -1 neither
            // panel is active.
            validPanel.SetActive(monitorId >= 0 && monitorId < monitors.Length);

            RefreshMonitorName();
        }

        void RefreshTargetPanel()
        {
            // Visible only in preparation mode with a target selected, but the name and the inner
            // panel are updated in every case.
            targetPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && objectManager.CurrentTarget != null);

            targetName.text = objectManager.CurrentTarget == null ? "" : objectManager.CurrentTarget.name;
            targetValidPanel.SetActive(objectManager.CurrentTarget != null);
        }

        void RefreshDisplayPanel()
        {
            displayPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION ||
                ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING);

            // The widgets are filled even when their panel is hidden. prepaPanel shows only in
            // preparation mode, and displayPanel only in simulation or reporting.
            showDisplay.isOn = RigidBodyManager.GetDisplay(currentMonitor);

            showDisplayAtStart.isOn = RigidBodyManager.GetDisplayAtStart(currentMonitor);
            // The cast ties the dropdown option order to the integer values of the mode enum.
            // OnSetMonitorMode casts back the same way.
            modeDropdown.value = (int)RigidBodyManager.GetMonitorMode(currentMonitor);
            prepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
        }

        /// <summary>
        /// Lists the first group from the monitor's bodies and the second from
        /// RigidBodyManager.GetOtherTargets, one name per line, skipping null entries.
        /// </summary>
        void RefreshBodiesPanel()
        {
            targets1Text.text = "";
            targets2Text.text = "";

            if (currentMonitor == null)
                return;

            foreach (XdeRigidBody body in currentMonitor.bodies)
            {
                if (body != null)
                    targets1Text.text += body.name + "\n";
            }

            foreach (XdeRigidBody body in RigidBodyManager.GetOtherTargets(currentMonitor))
            {
                if (body != null)
                    targets2Text.text += body.name + "\n";
            }
        }

        /// <summary>
        /// Reads BodyColliders[i] and bodies[i] with the same index, so the two lists are treated
        /// as parallel. A body's name goes to the first text only when its collider list is
        /// non-empty, and each non-null collider goes to the second. Example: bodies A and B, where
        /// A has colliders X and Y and B has none, give "A\n" and "X\nY\n".
        /// </summary>
        void RefreshBodiesSimulationPanel()
        {
            targets1Text.text = "";
            targets2Text.text = "";

            if (currentMonitor == null)
                return;

            for (int i = 0; i < currentMonitor.BodyColliders.Count; ++i)
            {
                if (currentMonitor.BodyColliders[i].colliders.Count > 0)
                    targets1Text.text += currentMonitor.bodies[i].name + "\n";

                for (int j = 0; j < currentMonitor.BodyColliders[i].colliders.Count; ++j)
                {
                    if (currentMonitor.BodyColliders[i].colliders[j] != null)
                        targets2Text.text += currentMonitor.BodyColliders[i].colliders[j].name + "\n";
                }
            }
        }

        void RefreshMonitorName()
        {
            // Uses Unity's object truth test, so a destroyed monitor also yields an empty name.
            monitorName.text = currentMonitor ? currentMonitor.name : "";
        }

        public void OnCreateMonitor()
        {
            // The monitor is created under the scene root, which is where RefreshMonitorPanel
            // searches. monitorId itself is left unchanged.
            RigidBodyManager.CreateCollisionMonitor(objectManager.sceneObjects.transform);
            RefreshPanels();
        }

        public void OnDeleteMonitor()
        {
            if (currentMonitor == null)
                return;

            // The refresh re-reads the monitor list and clamps monitorId to the new count.
            RigidBodyManager.RemoveCollisionMonitor(currentMonitor);
            RefreshPanels();
        }

        public void OnAddBodyInFirstGroup()
        {
            if (currentMonitor == null)
                return;

            // The boolean picks the group: true for the first group, false for the second.
            // RemoveBodyTarget and ClearTargets use the same flag. Only the list texts are
            // refreshed afterwards.
            RigidBodyManager.AddBodyTarget(currentMonitor, objectManager.CurrentTarget, true);
            RefreshBodiesPanel();
        }

        public void OnAddBodyInSecondGroup()
        {
            if (currentMonitor == null)
                return;

            RigidBodyManager.AddBodyTarget(currentMonitor, objectManager.CurrentTarget, false);
            RefreshBodiesPanel();
        }

        public void OnRemoveBodyInFirstGroup()
        {
            if (currentMonitor == null)
                return;

            RigidBodyManager.RemoveBodyTarget(currentMonitor, objectManager.CurrentTarget, true);
            RefreshBodiesPanel();
        }

        public void OnRemoveBodyInSecondGroup()
        {
            if (currentMonitor == null)
                return;

            RigidBodyManager.RemoveBodyTarget(currentMonitor, objectManager.CurrentTarget, false);
            RefreshBodiesPanel();
        }

        public void OnClearBodiesInFirstGroup()
        {
            if (currentMonitor == null)
                return;

            RigidBodyManager.ClearTargets(currentMonitor, true);
            RefreshBodiesPanel();
        }

        public void OnClearBodiesInSecondGroup()
        {

            if (currentMonitor == null)
                return;

            RigidBodyManager.ClearTargets(currentMonitor, false);
            RefreshBodiesPanel();
        }

        public void OnTiltBodiesInFirstGroup()
        {
            if (currentMonitor == null)
                return;

            for (int i = 0; i < currentMonitor.bodies.Count; ++i)
            {
                // Hands each body of the first group to ObjectManager.TiltTarget in list order.
                objectManager.TiltTarget(currentMonitor.bodies[i].transform);
            }
        }

        public void OnTiltBodiesInSecondGroup()
        {
            if (currentMonitor == null)
                return;

            // The second group is whatever list RigidBodyManager.GetOtherTargets returns for this
            // monitor.
            List<XdeRigidBody> rigidBodies = RigidBodyManager.GetOtherTargets(currentMonitor);
            for (int i = 0; i < rigidBodies.Count; ++i)
            {
                objectManager.TiltTarget(rigidBodies[i].transform);
            }
        }

        public void OnNextMonitor()
        {
            // Preparation mode may step one past the last monitor to reach the None slot.
            // Simulation and reporting stop at the last monitor, and any other mode never
            // advances.
            if ((ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && monitorId < monitors.Length)
                || (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION && monitorId < monitors.Length - 1)
                || (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING && monitorId < monitors.Length - 1))
            {
                ++monitorId;
                RefreshPanels();
            }
        }

        public void OnPreviousMonitor()
        {
            // Stops at index 0, so an index of -1 can only be raised by OnNextMonitor.
            if (monitorId > 0)
            {
                --monitorId;
                RefreshPanels();
            }
        }

        public void OnSetMonitorName()
        {
            if (currentMonitor == null) return;
            // The field is reloaded from the monitor's name afterwards, so it shows what SetName
            // stored rather than the raw typed text.
            MetadataManager.SetName(currentMonitor.transform, monitorName.text);
            RefreshMonitorName();
        }

        public void OnShowDisplay()
        {
            if (currentMonitor == null) return;
            // The display and mode handlers forward the widget state without refreshing, because
            // the widget already shows the new value.
            RigidBodyManager.EnableDisplay(currentMonitor, showDisplay.isOn);
        }

        public void OnShowDisplayAtStart()
        {
            if (currentMonitor == null) return;
            RigidBodyManager.EnableDisplayAtStart(currentMonitor, showDisplayAtStart.isOn);
        }

        public void OnSetMonitorMode()
        {
            if (currentMonitor == null) return;
            RigidBodyManager.SetMonitorMode(currentMonitor, (collision_mode)modeDropdown.value);
        }


    }
}
