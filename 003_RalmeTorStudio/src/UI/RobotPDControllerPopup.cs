/*
 * Lists the robot PD controllers found under the object manager's scene objects, lets the user
 * page through them by a 1-based index, and builds one joint row per controlled joint of the
 * selected controller. Each row reports edits back through the On* methods here, which hand them
 * to the robot manager keyed by the controller's transform. While enabled, the popup listens for
 * target duplication and deletion to rescan controllers and rebuild the rows. Every rebuild lays
 * out sizes and positions from the joint count and starts in the position view, with a gain view
 * available on demand.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Robots;

namespace RalmeTor.Studio.UI
{
    public class RobotPDControllerPopup : Popup
    {        
        /// <summary>
        /// 1-based position of the selected controller; 1 is the first entry, and the value is
        /// stored even when it falls outside the list.
        /// </summary>
        [SerializeField, HideInInspector]
        int currentIndex = 1;

        /// <summary>
        /// Treats a not-yet-scanned list as empty, so index checks and the label work before the
        /// first scan.
        /// </summary>
        int ControllersLength {
            get {
                if (controllers == null)
                    return 0;
                else
                    return controllers.Length;
            }
        }

        public GameObject jointPrefab;
        ObjectManager objectManager;
        RobotManager robotManager;
        List<GameObject> instanciatedPrefabs = new List<GameObject>();
        XdeRobotPDController[] controllers;
        /// <summary>
        /// Assigned only when an index is in range, so it keeps its previous value otherwise.
        /// </summary>
        XdeRobotPDController controller;
        bool sendPositionAutomatically;

        RectTransform containerPanel;
        RectTransform separatorPanel;
        GameObject nonePanel;
        GameObject validPanel;
        GameObject positionPanel;
        GameObject jointPositionsPanel;
        GameObject activateAllPanel;
        GameObject gainPanel;
        GameObject sendGainButton;
        GameObject sendPositionButton;

        Text robotName;
        Toggle automaticPositionSend;
        Text jointPositionsLabel;

        GameObject[] jointGameObjects;
        /// <summary>
        /// Vertical spacing of one joint row, used both for the container height and for each row's
        /// position.
        /// </summary>
        readonly int hspan = 50;
        readonly NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;
        
        /// <summary>
        /// Caches the two managers and the UI children by hierarchy name; every named child must
        /// exist, because its result is dereferenced immediately.
        /// </summary>
        void Awake()
        {
            objectManager = GameObject.FindObjectOfType<ObjectManager>();
            if(objectManager == null)
                Debug.LogError("No robot manager");
            robotManager = GameObject.FindObjectOfType<RobotManager>();
            if(robotManager == null)
                Debug.LogError("No robot manager");

            containerPanel = transform.Find("Container").gameObject.GetComponent<RectTransform>();
            separatorPanel = transform.Find("Separator").gameObject.GetComponent<RectTransform>();
            nonePanel = containerPanel.transform.Find("RobotNone").gameObject;
            validPanel = containerPanel.transform.Find("RobotValid").gameObject;
            robotName = validPanel.transform.Find("RobotName").GetComponent<Text>();
            positionPanel = validPanel.transform.Find("RobotPositions").gameObject;
            jointPositionsPanel = positionPanel.transform.Find("CopyPosition").gameObject;
            jointPositionsLabel = jointPositionsPanel.transform.GetComponentInChildren<Text>();
            automaticPositionSend = positionPanel.transform.Find("Toggle").GetComponent<Toggle>();
            sendPositionButton = positionPanel.transform.Find("Button").gameObject;
            gainPanel = validPanel.transform.Find("RobotGains").gameObject;
            sendGainButton = gainPanel.transform.Find("GainButton").gameObject;
            activateAllPanel = gainPanel.transform.Find("ActivateAll").gameObject;
        }

        /// <summary>
        /// Each event gets the list rescan subscribed before the panel rebuild, and delegates run
        /// in subscription order, so panels are always built from the fresh array; then the popup
        /// resets to the first controller.
        /// </summary>
        void OnEnable()
        {
            objectManager.TargetDuplicated += RefreshControllerList;
            objectManager.TargetDuplicated += RefreshPanels;
            objectManager.TargetDeleted += RefreshControllerList;
            objectManager.TargetDeleted += RefreshPanels;

            RefreshControllerList();
            SetCurrent(1);
            RefreshPanels();
            RefreshPositionLabel();
        }

        /// <summary>
        /// Removes the same handlers, so a hidden popup no longer rebuilds on scene changes.
        /// </summary>
        void OnDisable()
        {
            objectManager.TargetDeleted -= RefreshPanels;
            objectManager.TargetDeleted -= RefreshControllerList;
            objectManager.TargetDuplicated -= RefreshPanels;
            objectManager.TargetDuplicated -= RefreshControllerList;
        }

        /// <summary>
        /// Moves to the previous controller, stopping at the first.
        /// </summary>
        public void OnScrollDown()
        {
            if(currentIndex <= 1)
                return;
            SetCurrent(currentIndex-1);
            RefreshPanels();
        }

        /// <summary>
        /// Moves to the next controller, stopping at the last.
        /// </summary>
        public void OnScrollUp()
        {
            if(currentIndex >= ControllersLength)
                return;
            SetCurrent(currentIndex+1);
            RefreshPanels();
        }

        /// <summary>
        /// Sets the current index and controller.
        /// </summary>
        /// <returns><c>true</c>, if current was set, <c>false</c> otherwise.</returns>
        /// <param name="index">Index.</param>
        protected bool SetCurrent(int index)
        {
            // The index is stored even on failure, so the label shows it, while the controller
            // stays unchanged.
            bool success = SetCurrentInternal(index);
            currentIndex = index;
            return success;
        }

        bool SetCurrentInternal(int index)
        {
            // With 3 controllers, index 3 selects controllers[2]; 0 and 4 fail.
            bool success = (index > 0 && index <= ControllersLength);
            if(success)
                controller = controllers[index-1];
            return success;
        }

        void RefreshControllerList()
        {
            // The order returned by this scan defines the numbering shown to the user.
            controllers = objectManager.sceneObjects.GetComponentsInChildren<XdeRobotPDController>();
            
            // A destroyed Unity object compares equal to null, so deleting the selected robot
            // falls back to the first controller.
            if (controller == null)
                SetCurrent(1);
        }
        
        void RefreshPanels()
        {            
            nonePanel.SetActive(ControllersLength == 0);
            validPanel.SetActive(ControllersLength > 0);

            // No selection gives zero rows, so the loop below never touches a missing controller.
            int jointCount = (controller != null) ? controller.Size : 0;

            robotName.text = "Robot n°" + currentIndex + " / " + ControllersLength
                + " :\n" + ((controller != null) ? controller.robot.name : "") ;

            // With 6 joints the container is 490 wide and 80 + 8*50 = 480 tall; the two extra row
            // slots hold the header and the bottom panel.
            Vector2 containerSize = new Vector2(490, 80 + (jointCount + 2) * hspan);
            containerPanel.sizeDelta = containerSize;
            // For that container the anchored position is (-245, 480 + 70 = 550), centering it
            // horizontally.
            containerPanel.anchoredPosition = new Vector2(-containerSize.x / 2, containerSize.y + 20 + 30 + 20);
            separatorPanel.sizeDelta = new Vector2(containerSize.x + 10, 1);

            RectTransform rt = gameObject.GetComponent<RectTransform>();
            // The popup itself is 70 wider and 120 taller than its container, e.g. 560 by 600.
            rt.sizeDelta = containerSize + new Vector2(70, 120);

            BoxCollider2D cl = rt.GetComponent<BoxCollider2D>();

            if (rt != null && cl != null)
            {
                Vector2 v = rt.sizeDelta;

                // The collider offset follows the anchor: an anchorMin of 0 shifts by plus half
                // the size, 1 by minus half, anything else keeps it centered; a 560 by 600 rect
                // anchored at 0,0 gets offset (280, 300).
                float x = rt.anchorMin.x == 0.0f ? 1 :
                    rt.anchorMin.x == 1.0f ? -1 :
                        0.0f;
                float y = rt.anchorMin.y == 0.0f ? 1 :
                        rt.anchorMin.y == 1.0f ? -1 :
                            0.0f;

                cl.size = v;
                cl.offset = new Vector2(v.x * 0.5f * x, v.y * 0.5f * y);
            }

            // Old rows are destroyed at once rather than at frame end, so later
            // GetComponentsInChildren lookups on the valid panel find only the new rows.
            foreach (GameObject go in instanciatedPrefabs)
            {
                DestroyImmediate(go);
            };
            instanciatedPrefabs.Clear();

            jointGameObjects = new GameObject[jointCount];

            positionPanel.transform.localPosition = new Vector3(0, -60, 0);
            gainPanel.transform.localPosition = new Vector3(0, -60, 0);

            // Explicit send buttons appear only in simulation mode.
            sendGainButton.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION );
            sendPositionButton.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);

            // k walks the robot's bodies separately from the joint index i, skipping bodies
            // without an XdeUnitJoint; with bodies [base, j1, j2] and no joint on base, row 0 maps
            // to j1 and row 1 to j2, which assumes jointed bodies appear in the controller's joint
            // order.
            int k = -1;
            for (int i = 0; i < jointCount; i++)
            {
                GameObject go = GameObject.Instantiate(jointPrefab);
                go.transform.SetParent(validPanel.transform, false);
                // x = 245 centers the row in the 490-wide container; row 0 sits at y = -150, row 1
                // at -200.
                go.transform.localPosition = new Vector3(245, -(100 + (i + 1) * hspan), 0);

                RobotPDJointForwarder rpdjf = go.GetComponent<RobotPDJointForwarder>();
                rpdjf.popup = this;
                rpdjf.jointIndex = i;

                XdeRobot.XdeRobotBody rb = controller.robot.robotBodies[++k];
                while (rb != null && rb.body.GetComponent<XdeUnitJoint>() == null)
                {
                    rb = controller.robot.robotBodies[++k];
                }

                if (rb.body != null)
                {
                    // The controller's per-joint arrays are indexed by the row index i, not by the
                    // body index k.
                    rpdjf.SetRigidBody(rb.body, (float)controller.desiredPosition[i],
                        (float)controller.proportionalGain[i], (float)controller.derivedGain[i]);

                    go.transform.name = rb.body.name;
                }

                jointGameObjects[i] = go;
                instanciatedPrefabs.Add(go);
            }
            // Placed one slot below the last row: with 6 joints at y = -(25 + 7*50) = -375.
            jointPositionsPanel.transform.localPosition = new Vector3(245, -(25 + (jointCount + 1) * hspan), 0);
            activateAllPanel.transform.localPosition = new Vector3(245, -(25 + (jointCount + 1) * hspan), 0);

            // Automatic sending is switched off on each rebuild.
            automaticPositionSend.isOn = false;

            // Each rebuild returns to the position view.
            OnShowPositionPanels();
        }

        void RefreshPositionLabel()
        {
            // The wording reflects whether positions come from preparation or from the running
            // simulation.
            jointPositionsLabel.text = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION ?
                "Copy initial position" : "Copy current position";
        }

        public void OnShowPositionPanels()
        {
            foreach(GameObject go in instanciatedPrefabs)
            {
                RobotPDJointForwarder rpdjf = go.GetComponent<RobotPDJointForwarder>();
                if(rpdjf != null)
                    rpdjf.ShowPositionPanel();
            }
            
            positionPanel.SetActive(true);
            gainPanel.SetActive(false);
        }

        /// <summary>
        /// Refreshes each row from the controller's current activation flags and gains before
        /// showing them, relying on rows being in joint order.
        /// </summary>
        public void OnShowGainPanels()
        {
            bool[] bGain = controller.ControlEnabled;

            for (int i = 0; i < instanciatedPrefabs.Count; i++)
            {
                RobotPDJointForwarder rpdjf = instanciatedPrefabs[i].GetComponent<RobotPDJointForwarder>();
                if (rpdjf != null) 
                {
                    rpdjf.SetCouplingInfo(controller.ControlEnabled[i],(float)controller.proportionalGain[i],(float)controller.derivedGain[i]);
                    rpdjf.ShowGainsPanel();
                }
            }

            positionPanel.SetActive(false);
            gainPanel.SetActive(true);
        }

        /// <summary>
        /// Turning the option on sends all desired positions once; afterwards each single-joint
        /// edit passes the flag to the robot manager.
        /// </summary>
        public void OnTooglePositionAutoUpdate()
        {
            sendPositionAutomatically = automaticPositionSend.isOn;
            if (sendPositionAutomatically)
                OnSetJointValues();
        }

        /// <summary>
        /// Waits for the robot manager to synchronize the controller's desired positions, then
        /// moves each row's slider to match; rows are matched to joints by their child order.
        /// </summary>
        public async void OnCopyPositions()
        {
            await robotManager.SynchronizePDControllerPositionAsync(controller.transform);
            
            RobotPDJointForwarder[] rpdjfs = validPanel.transform.GetComponentsInChildren<RobotPDJointForwarder>();
            for (int i = 0; i < rpdjfs.Length; i++)
            {
                rpdjfs[i].SetPosition((float)controller.desiredPosition[i]);
            }
        }
        
        /// <summary>
        /// Called by a joint row for each position edit.
        /// </summary>
        public void OnSetJointValue(int jointIndex, float value)
        {
            robotManager.SetCurrentPDControllerDesiredPosition(controller.transform, jointIndex, value, sendPositionAutomatically);
        }

        public void OnSetJointValues()
        {
            robotManager.SetCurrentPDControllerDesiredPositions(controller.transform);
        }

        public void OnSetProportionalGain(int jointIndex, float value)
        {
            robotManager.SetCurrentPDControllerProportionalGain(controller.transform, jointIndex, value);
        }

        /// <summary>
        /// Sets every row to the opposite of the first row's state: for [on, off, on] all rows
        /// become off. No rows leaves the state false and changes nothing.
        /// </summary>
        public void OnSetAllActivations()
        {
            RobotPDJointForwarder[] rpdjfs = validPanel.transform.GetComponentsInChildren<RobotPDJointForwarder>();
            bool stateY = rpdjfs != null && rpdjfs.Length > 0 ? (rpdjfs[0].IsCouplingEnabled()) : false;
            for (int i = 0; i < rpdjfs.Length; i++)
            {
                rpdjfs[i].SetCouplingEnabled(!stateY);
            }
        }

        public void OnSetActivation(int jointIndex, bool value)
        {
            robotManager.SetCurrentPDControllerActivation(controller.transform, jointIndex, value);
        }

        /// <summary>
        /// Sends the activation flags accumulated by per-joint calls.
        /// </summary>
        public void OnSendActivation()
        {
            robotManager.SetCurrentPDControllerActivations(controller.transform);
        }

        public void OnSetDerivedGain(int jointIndex, float value)
        {
            robotManager.SetCurrentPDControllerDerivedGain(controller.transform, jointIndex, value);
        }

        /// <summary>
        /// Sends the gains accumulated by per-joint calls.
        /// </summary>
        public void OnSendGain()
        {
            robotManager.SetCurrentPDControllerGains(controller.transform);
        }
    }
}
