/*
 * Lets the user step through the robots found under the object manager's scene objects, using a
 * 1-based index where one step past the last robot means creating a new one. Each selection or tab
 * change goes through SetCurrent and then RefreshPanels, which toggles the creation and robot
 * panels, resizes container, canvas and collider to the row count, and rebuilds rows from
 * jointPrefab, each wired back to this popup. Button handlers call RobotManager and refresh only
 * on success. While enabled, the popup follows ObjectManager target events to keep list and panels
 * current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalmeTor.Core;
using RalmeTor.Robots;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI {
    public class RobotBuilderPopup : Popup {

        // Elements

        [SerializeField, HideInInspector]
        private int currentIndex = 1;
        /// <summary>
        /// Rows built by the last refresh; each refresh destroys and clears them before building
        /// new ones, so rows never pile up.
        /// </summary>
        private List<GameObject> instanciatedPrefabs = new List<GameObject>();
        public GameObject jointPrefab;
        /// <summary>
        /// Vertical spacing in pixels between rows, also used to size the container.
        /// </summary>
        private readonly int hspan = 45;

        private Dropdown controllerType;
        /// <summary>
        /// Maps a dropdown option index to the controller enum value in enum order, so option i is
        /// the i-th value of ROBOT_CONTROLLER.
        /// </summary>
        private Dictionary<int, RobotManager.ROBOT_CONTROLLER> availableControllers;
        private ObjectManager objectManager;
        private RobotManager robotManager;
        /// <summary>
        /// Snapshot of the robots in the scene, taken in RefreshRobotList; every index and count in
        /// the popup refers to it.
        /// </summary>
        private XdeRobot[] robots;
        private UnityEngine.Transform robot;
        private RectTransform containerPanel;
        private GameObject nonePanel;
        private GameObject validPanel;
        private GameObject summaryPanel;
        private GameObject initialPositionPanel;
        private GameObject additionalCompsPanel;
        private GameObject createRobotPanel;
        private GameObject associatedRobotPanel;
        private GameObject targetPanel;
        private GameObject rootPanel;
        private Text targetName;
        private Text rootName;
        private Text associatedRobotName;
        private InputField futureRobotName;
        private GameObject monitorPanel;
        private GameObject positionMonitorCreationPanel;
        private GameObject positionMonitorRemovalPanel;
        private GameObject velocityMonitorCreationPanel;
        private GameObject velocityMonitorRemovalPanel;
        private GameObject controllerPanel;
        private GameObject robotControllerCreationPanel;
        private GameObject robotControllerRemovalPanel;
        private GameObject pdControllerCreationPanel;
        private GameObject pdControllerRemovalPanel;
        private GameObject pdControllerSynchronizationPanel;
        private GameObject repairPanel;
        private GameObject removalPanel;
        private PANEL_DISPLAYED panelDisplayed;
        private Text robotName;
        private GameObject[] jointGameObjects;

        private enum PANEL_DISPLAYED {
            SUMMARY,
            INITIAL_POSITION,
            ADDITIONAL_COMPS
        }

        private readonly NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;

        /// <summary>
        /// Number of robots in the current snapshot, 0 before the first refresh.
        /// </summary>
        int ControllersLength {
            get {
                if (robots == null) {
                    return 0;
                }
                return robots.Length;
            }
        }

        void Awake() {

            objectManager = UnityEngine.Object.FindObjectOfType<ObjectManager>();

            if (objectManager == null) {
                // Only logged: later calls such as OnEnable still use this manager.
                Debug.LogError("No robot manager");
            }

            robotManager = UnityEngine.Object.FindObjectOfType<RobotManager>();

            if (robotManager == null) {
                Debug.LogError("No robot manager");
            }

            containerPanel = transform.Find("Container").gameObject.GetComponent<RectTransform>();

            robotName = containerPanel.transform.Find("RobotName").GetComponent<Text>();

            // None
            nonePanel = containerPanel.transform.Find("RobotNone").gameObject;
            createRobotPanel = nonePanel.transform.Find("CreateRobot").gameObject;
            futureRobotName = createRobotPanel.transform.Find("Name").GetComponentInChildren<InputField>();
            associatedRobotPanel = nonePanel.transform.Find("Robot").gameObject;
            targetPanel = nonePanel.transform.Find("Target").gameObject;
            targetName = targetPanel.transform.Find("Name").GetComponentInChildren<Text>();
            rootPanel = nonePanel.transform.Find("Root").gameObject;
            rootName = rootPanel.transform.Find("Name").GetComponentInChildren<Text>();
            associatedRobotName = associatedRobotPanel.transform.Find("Name").GetComponentInChildren<Text>();

            validPanel = containerPanel.transform.Find("RobotValid").gameObject;
            // Summary
            summaryPanel = validPanel.transform.Find("Summary").gameObject;
            initialPositionPanel = validPanel.transform.Find("InitialPosition").gameObject;
            additionalCompsPanel = validPanel.transform.Find("Additional").gameObject;
            // Monitor
            monitorPanel = additionalCompsPanel.transform.Find("Monitor").gameObject;
            positionMonitorCreationPanel = monitorPanel.transform.Find("PositionMonitorCreation").gameObject;
            positionMonitorRemovalPanel = monitorPanel.transform.Find("PositionMonitorRemoval").gameObject;
            velocityMonitorCreationPanel = monitorPanel.transform.Find("VelocityMonitorCreation").gameObject;
            velocityMonitorRemovalPanel = monitorPanel.transform.Find("VelocityMonitorRemoval").gameObject;
            // Controller
            controllerPanel = additionalCompsPanel.transform.Find("Controller").gameObject;
            controllerType = controllerPanel.GetComponentInChildren<Dropdown>();
            robotControllerCreationPanel = controllerPanel.transform.Find("RobotControllerCreation").gameObject;
            robotControllerRemovalPanel = controllerPanel.transform.Find("RobotControllerRemoval").gameObject;
            pdControllerCreationPanel = controllerPanel.transform.Find("PDControllerCreation").gameObject;
            pdControllerRemovalPanel = controllerPanel.transform.Find("PDControllerRemoval").gameObject;
            pdControllerSynchronizationPanel = controllerPanel.transform.Find("PDControllerSynchronization").gameObject;
            repairPanel = summaryPanel.transform.Find("RobotRepair").gameObject;
            removalPanel = summaryPanel.transform.Find("RobotRemoval").gameObject;

            int iController = 0;
            availableControllers = new Dictionary<int, RobotManager.ROBOT_CONTROLLER>();
            List<Dropdown.OptionData> joinedValues = new List<Dropdown.OptionData>();
            // Builds the dictionary and the dropdown options in the same loop, so a dropdown value
            // is also a dictionary key.
            foreach (RobotManager.ROBOT_CONTROLLER e in Enum.GetValues(typeof(RobotManager.ROBOT_CONTROLLER))) {
                availableControllers.Add(iController++, e);
                joinedValues.Add(new Dropdown.OptionData(e.ToString()));
            }
            controllerType.options = joinedValues;


        }
        private void OnEnable() {
            // Every handler added here is removed in OnDisable; the two lists must stay paired so
            // no handler stays subscribed once the popup is disabled.
            objectManager.TargetDuplicated += RefreshRobotList;
            objectManager.TargetDuplicated += RefreshPanels;
            objectManager.TargetDeleted += RefreshRobotList;
            objectManager.TargetDeleted += RefreshPanels;
            objectManager.TargetChanged += RefreshCreationPanel;

            // The list must be loaded first, since the index check below and SetCurrent depend on
            // ControllersLength.
            RefreshRobotList();
            // Restore index
            if (currentIndex <= 0 || currentIndex >= ControllersLength + 1) {
                currentIndex = 1;
            }
            SetCurrent(currentIndex);
            RefreshPanels();
        }

        private void OnDisable() {
            objectManager.TargetDeleted -= RefreshPanels;
            objectManager.TargetDeleted -= RefreshRobotList;
            objectManager.TargetDuplicated -= RefreshPanels;
            objectManager.TargetDuplicated -= RefreshRobotList;
            objectManager.TargetChanged -= RefreshCreationPanel;
        }

        public void OnScrollDown() {
            // Stops at index 1, the first robot.
            if (currentIndex <= 1) {
                return;
            }
            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        public void OnScrollUp() {
            // Allows one step past the last robot: with 3 robots the index can reach 4, the
            // creation view.
            if (currentIndex > ControllersLength) {
                return;
            }
            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        // Private Methods
        protected bool SetCurrent(int index) {
            bool isSucess = SetCurrentInternal(index);
            // The index is kept even when invalid, so ControllersLength + 1 keeps robot null and
            // RefreshPanels shows the creation view.
            currentIndex = index;
            return isSucess;
        }

        private bool SetCurrentInternal(int index) {

            // Valid indices run from 1 to ControllersLength and map to robots[index - 1].
            bool isValid = !(index <= 0 || index > ControllersLength);

            if (isValid) {
                robot = robots[index - 1].transform;
                return isValid;
            }
            robot = null;
            return isValid;
        }

        private void RefreshRobotList() {
            robots = objectManager.sceneObjects.GetComponentsInChildren<XdeRobot>();

            // May not be on if it is deleted from outside
            if (robot == null) {
                SetCurrent(1);
            }
        }

        void RefreshPanels() {

            // Exactly one of the two panels is active: the creation view when no robot is
            // selected, the robot view otherwise.
            nonePanel.SetActive(robot == null);
            validPanel.SetActive(robot != null);

            if (robot != null) {
                robotName.text = "Robot n°" + currentIndex.ToString() + " / " + ControllersLength.ToString() + " :\n"
                                 + robot.name;

                // Position monitor ?
                var positionMonitorValid = RobotManager.IsPartRobotPositionMonitorValid(robot);
                positionMonitorCreationPanel.SetActive(!positionMonitorValid);
                positionMonitorRemovalPanel.SetActive(positionMonitorValid);

                // Velocity monitor ?
                var velocityMonitorValid = RobotManager.IsPartRobotVelocityMonitorValid(robot);
                velocityMonitorCreationPanel.SetActive(!velocityMonitorValid);
                velocityMonitorRemovalPanel.SetActive(velocityMonitorValid);

                // Robot controller exists
                var isRobotControllerValid = RobotManager.IsPartRobotControllerValid(robot);
                robotControllerCreationPanel.SetActive(!isRobotControllerValid);
                robotControllerRemovalPanel.SetActive(isRobotControllerValid);
                // The controller type is locked once a controller exists, and the dropdown then
                // shows the installed type.
                controllerType.GetComponent<Dropdown>().interactable = !isRobotControllerValid;
                if (isRobotControllerValid) {
                    RobotManager.ROBOT_CONTROLLER robotControllerType;
                    RobotManager.GetRobotControllerType(robot, out robotControllerType);
                    // Finds the option whose enum value matches the installed controller and
                    // selects its index.
                    foreach (var controllerAssoc in availableControllers) {
                        if (controllerAssoc.Value == robotControllerType) {
                            controllerType.GetComponent<Dropdown>().value = controllerAssoc.Key;
                        }
                    }
                }
                // PD Controller exists
                var isPDControllerValid = RobotManager.IsPartRobotPDControllerValid(robot);
                pdControllerCreationPanel.SetActive(!isPDControllerValid);
                pdControllerRemovalPanel.SetActive(isPDControllerValid);
                pdControllerSynchronizationPanel.SetActive(isPDControllerValid);
                var isPDControllerAssociatedToRobotControllerValid =
                    isRobotControllerValid && RobotManager.IsPartRobotControllerPDBasedValid(robot);
                // A PD controller cannot be removed while the robot controller is PD based.
                pdControllerRemovalPanel.GetComponent<Button>().interactable = !isPDControllerAssociatedToRobotControllerValid;

                XdeRobot r = robot.GetComponent<XdeRobot>();
                // Row count per tab: one per body for the summary, one per degree of freedom for
                // initial positions, two for additional components.
                int elementLength = r.robotBodies.Length;
                if (panelDisplayed == PANEL_DISPLAYED.INITIAL_POSITION) {
                    elementLength = r.NumDofs;
                } else if (panelDisplayed == PANEL_DISPLAYED.ADDITIONAL_COMPS) {
                    elementLength = 2;
                }

                // Compute new dimension
                Vector2 newDim = new Vector2(containerPanel.sizeDelta.x, 70 + (elementLength + 1) * hspan);
                containerPanel.sizeDelta = newDim;
                containerPanel.anchoredPosition = new Vector2(-newDim.x / 2f, -60);
                // Canvas
                RectTransform canvasRect = gameObject.GetComponent<RectTransform>();
                // The canvas adds margins of 70 in width and 120 in height around the container.
                canvasRect.sizeDelta = newDim + new Vector2(70, 120);
                var boxCollider2DOfCanvas = canvasRect.GetComponent<BoxCollider2D>();
                if (canvasRect != null && boxCollider2DOfCanvas != null) {
                    Vector2 newSize = canvasRect.sizeDelta;
                    // Anchored on the left or bottom edge gives +1, on the right or top gives -1,
                    // otherwise 0, so the collider is moved inward by half its size from the
                    // anchored edge.
                    float ax = canvasRect.anchorMin.x == 0 ? 1 : canvasRect.anchorMin.x == 1 ? -1 : 0;
                    float ay = canvasRect.anchorMin.y == 0 ? 1 : canvasRect.anchorMin.y == 1 ? -1 : 0;
                    boxCollider2DOfCanvas.size = newSize;
                    // For example anchorMin (0, 1) and size (400, 415) give an offset of (200,
                    // -207.5).
                    boxCollider2DOfCanvas.offset = new Vector2(newSize.x * 0.5f * ax, newSize.y * 0.5f * ay);
                }

                // Display the panel corresponding to the selected one
                if (panelDisplayed == PANEL_DISPLAYED.SUMMARY) {
                    RefreshBodyList();
                    summaryPanel.SetActive(true);
                    initialPositionPanel.SetActive(false);
                    additionalCompsPanel.SetActive(false);
                } else if (panelDisplayed == PANEL_DISPLAYED.INITIAL_POSITION) {
                    RefreshInitialPosition();
                    summaryPanel.SetActive(false);
                    initialPositionPanel.SetActive(true);
                    additionalCompsPanel.SetActive(false);
                } else if (panelDisplayed == PANEL_DISPLAYED.ADDITIONAL_COMPS) {
                    RefreshAdditionalComponents();
                    summaryPanel.SetActive(false);
                    initialPositionPanel.SetActive(false);
                    additionalCompsPanel.SetActive(true);
                }
            } else {
                RefreshCreationPanel();
            }
        }

        private void RefreshCreationPanel() {
            // Only the creation view uses this panel; the handler is also called on target changes
            // while a robot is shown.
            if (robot != null) {
                return;
            }

            // The next robot number is one more than the count, the same slot index that shows
            // this view.
            robotName.text = "Create robot n°" + (ControllersLength + 1).ToString();

            UnityEngine.Transform target = objectManager.CurrentTarget;
            // A target is offered only when it is a valid rigid body part.
            if (target != null && ObjectManager.IsPartValid<XdeRigidBody>(target)) {

                targetName.text = target.name;
                bool isPartOfRobot = RobotManager.IsPartOfRobot(target);
                if (isPartOfRobot) {
                    // Local variable shadowing the selected-robot field; it holds the robot that
                    // already owns the target.
                    UnityEngine.Transform robot = RobotManager.GetRobot(target);
                    rootName.text = robotManager.GetRoot(target).name;
                    associatedRobotName.text = robot.name;
                } else {
                    UnityEngine.Transform root = robotManager.GetRoot(target);
                    rootName.text = root.name;
                    associatedRobotName.text = "";

                    // Redefine name
                    if (root.parent != null && root.parent.GetComponents<Component>().Length == 1) {
                        futureRobotName.text = root.parent.name;
                    } else {
                        futureRobotName.text = "Robot_" + robots.Length.ToString();

                    }
                }

                createRobotPanel.SetActive(!isPartOfRobot);
                associatedRobotPanel.SetActive(isPartOfRobot);
            } else {
                // No target
                targetName.text = "";
                createRobotPanel.SetActive(false);
                associatedRobotPanel.SetActive(false);
            }

            // Compute new dimension
            Vector2 newDim = new Vector2(containerPanel.sizeDelta.x, 180);
            containerPanel.sizeDelta = newDim;
            containerPanel.anchoredPosition = new Vector2(-newDim.x / 2f, -60);
            // Canvas
            RectTransform canvasRect = gameObject.GetComponent<RectTransform>();
            canvasRect.sizeDelta = newDim + new Vector2(70, 120);
            var boxCollider2DOfCanvas = canvasRect.GetComponent<BoxCollider2D>();
            if (canvasRect != null && boxCollider2DOfCanvas != null) {
                Vector2 newSize = canvasRect.sizeDelta;
                float ax = canvasRect.anchorMin.x == 0 ? 1 : canvasRect.anchorMin.x == 1 ? -1 : 0;
                float ay = canvasRect.anchorMin.y == 0 ? 1 : canvasRect.anchorMin.y == 1 ? -1 : 0;
                boxCollider2DOfCanvas.size = newSize;
                boxCollider2DOfCanvas.offset = new Vector2(newSize.x * 0.5f * ax, newSize.y * 0.5f * ay);
            }

        }

        void RefreshBodyList() {

            XdeRobot r = robot.GetComponent<XdeRobot>();
            int bodyLength = r.robotBodies.Length;

            // Remove previous one
            foreach (GameObject go in instanciatedPrefabs) {
                // Immediate destruction removes the old rows before the new ones are built in the
                // same frame.
                DestroyImmediate(go);
            }
            instanciatedPrefabs.Clear();

            jointGameObjects = new GameObject[bodyLength];
            int rigidBodyIndex = -1;
            for (int i = 0; i < bodyLength; ++i) {

                GameObject go = Instantiate(jointPrefab);
                go.transform.SetParent(validPanel.transform, false);
                // Rows are stacked downward from the top: row 0 at y = -100, row 1 at y = -145.
                go.transform.localPosition = new Vector3(245, -(55 + (i + 1) * hspan), 0);
                var forwarder = go.GetComponent<RobotBuilderJointForwarder>();
                forwarder.popup = this;
                forwarder.jointIndex = i;

                // The pre-increment keeps rigidBodyIndex equal to i here; a null entry leaves the
                // row as the prefab built it.
                var b = r.robotBodies[++rigidBodyIndex];
                if (b != null) {
                    if (b.body == null) {
                        forwarder.SetMissingRigidBody();
                        go.transform.name = "Missing rigid body";
                    } else {
                        // Summary rows only label the body, so the position is not used and no
                        // slider is shown.
                        forwarder.SetRigidBody(b.body, 0.0f, false);
                        go.transform.name = b.body.name;
                    }
                }
                jointGameObjects[i] = go;
                instanciatedPrefabs.Add(go);
            }
            // Repair and removal buttons sit one slot below the last row.
            repairPanel.transform.localPosition = new Vector3(75, -(35 + (bodyLength + 1) * hspan), 0);
            removalPanel.transform.localPosition = new Vector3(410, -(35 + (bodyLength + 1) * hspan), 0);
        }

        void RefreshInitialPosition() {

            XdeRobot r = robot.GetComponent<XdeRobot>();
            // One row per degree of freedom rather than per body.
            int bodyLength = r.NumDofs;

            // Remove previous one
            foreach (GameObject go in instanciatedPrefabs) {
                DestroyImmediate(go);
            }
            instanciatedPrefabs.Clear();

            jointGameObjects = new GameObject[bodyLength];
            int rigidBodyIndex = -1;
            for (int i = 0; i < bodyLength; ++i) {

                GameObject go = Instantiate(jointPrefab);
                go.transform.SetParent(validPanel.transform, false);
                go.transform.localPosition = new Vector3(245, -(55 + (i + 1) * hspan), 0);
                var forwarder = go.GetComponent<RobotBuilderJointForwarder>();
                forwarder.popup = this;
                forwarder.jointIndex = i;

                // Find a body with a unit joint
                var b = r.robotBodies[++rigidBodyIndex];
                while (b != null && b.body != null && b.body.GetComponent<XdeUnitJoint>() == null) {
                    b = r.robotBodies[++rigidBodyIndex];
                }

                if (b.body != null) {
                    var j = b.body.GetComponent<XdeUnitJoint>();
                    // Reads the stored initial value: the angle for a hinge, otherwise the
                    // prismatic position.
                    double position = (j as XdeHingeJoint) != null ? (j as XdeHingeJoint).initialAngle : (j as XdePrismaticJoint).initialPosition;
                    forwarder.SetRigidBody(b.body, (float)position, true);
                    go.transform.name = b.body.name;
                }
                // Rows keep their DOF index as jointIndex, which OnSetJointValue passes on as the
                // joint index.
                jointGameObjects[i] = go;
                instanciatedPrefabs.Add(go);
            }
        }

        void RefreshAdditionalComponents() {

            // Remove previous one
            foreach (GameObject go in instanciatedPrefabs) {
                DestroyImmediate(go);
            }
            instanciatedPrefabs.Clear();

            // Keeps each panel's x and places the controller panel one row slot below the monitor
            // panel, at y = -115.
            monitorPanel.transform.localPosition = new Vector3(monitorPanel.transform.localPosition[0], -15, 0);
            controllerPanel.transform.localPosition = new Vector3(controllerPanel.transform.localPosition[0], -(70 + hspan), 0);

        }

        // Methods

        public void OnChangePanel(int index) {
            // Tab index from the UI: 0 summary, 1 initial position, 2 additional components; any
            // other value shows the summary.
            if (index == 0) {
                panelDisplayed = PANEL_DISPLAYED.SUMMARY;
            } else if (index == 1) {
                panelDisplayed = PANEL_DISPLAYED.INITIAL_POSITION;
            } else if (index == 2) {
                panelDisplayed = PANEL_DISPLAYED.ADDITIONAL_COMPS;
            } else {
                panelDisplayed = PANEL_DISPLAYED.SUMMARY;
            }
            RefreshPanels();
        }

        public void OnSelect() {
            // Passes the selected transform, which is null in the creation view.
            objectManager.SelectTarget(robot);
        }

        public void OnCreateRobot() {
            UnityEngine.Transform target = objectManager.CurrentTarget;
            bool success = robotManager.CreateRobot(target, futureRobotName.text);
            if (success) {
                // After creation the list is reloaded and the new robot is searched by transform
                // to select it with its 1-based index; if it is not found, the index stays
                // unchanged.
                RefreshRobotList();
                var robot = RobotManager.GetRobot(target);
                for (int i = 0; i < robots.Length; ++i) {
                    if (robots[i].transform == robot) {
                        SetCurrent(i + 1);
                        break;
                    }
                }
                RefreshPanels();
            }
        }

        public void OnRepairRobot() {
            if (robotManager.RepairRobot(robot)) {
                RefreshPanels();
            }
        }

        public void OnRemoveRobot() {
            robotManager.RemoveRobot(robot);
            RefreshRobotList();
            // Reapplies the same index to the shorter list: removing robot 2 of 3 selects the
            // former robot 3, while removing the last robot lands on the creation view.
            SetCurrent(currentIndex);
            RefreshPanels();
        }

        public void OnTiltRigidBody(int index) {
            // Here the index counts entries of robotBodies, as set by summary rows.
            if (objectManager == null || robot == null || index < 0) {
                return;
            }
            XdeRobot r = robot.GetComponent<XdeRobot>();
            // Out-of-range indices and entries without a body are ignored.
            if (r != null && index < r.robotBodies.Length && r.robotBodies[index].body != null) {
                var body = r.robotBodies[index].body.transform;
                objectManager.TiltTarget(body);
            }
        }

        public async void OnCreatePDController() {
            // async void: the panels refresh only after the manager's task completes and reports
            // success.
            bool ok = await robotManager.AddRobotPDControllerAsync(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public async void OnSynchronizePDControllerPosition() {
            // Nothing is refreshed afterwards, since no component is added or removed.
            await robotManager.SynchronizePDControllerPositionAsync(robot);
        }

        public void OnRemovePDController() {
            bool ok = robotManager.RemoveRobotPDController(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnCreateRobotController() {
            bool ok = false;
            // The dropdown value is looked up in the map built in Awake; an unknown value counts
            // as failure and skips the refresh.
            if (availableControllers.ContainsKey(controllerType.value)) {
                RobotManager.ROBOT_CONTROLLER controller = availableControllers[controllerType.value];
                ok = robotManager.AddRobotController(robot, controller);
            }
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnRemoveRobotController() {
            bool ok = robotManager.RemoveRobotController(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnCreatePositionMonitor() {
            bool ok = robotManager.AddRobotPositionMonitor(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnRemovePositionMonitor() {
            bool ok = robotManager.RemoveRobotPositionMonitor(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnCreateVelocityMonitor() {
            bool ok = robotManager.AddRobotVelocityMonitor(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnRemoveVelocityMonitor() {
            bool ok = robotManager.RemoveRobotVelocityMonitor(robot);
            if (ok) {
                RefreshPanels();
            }
        }

        public void OnSetJointValue(int jointIndex, float value) {
            // Forwards a row's DOF index and value to the manager for the selected robot.
            robotManager.SetCurrentRobotInitialPosition(robot, jointIndex, value);
        }

    }

}
