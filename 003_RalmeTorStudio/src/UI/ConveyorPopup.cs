/*
 * Edits the settings of a conveyor builder through a popup, and builds or removes a conveyor on
 * the object manager's current target. Awake caches every widget by its path under the popup.
 * OnEnable subscribes to the object manager's target and selection-mode events, so each change
 * redraws the panels from the builder's fields. UI callbacks parse typed text back into the
 * builder and scale lengths by distanceUnit. A small picking state machine fills keypoint slots:
 * OnBeginChoose enters a picking mode, the panels preview the object manager's secondary target,
 * and OnApplyChoose or OnCancelChoose returns to MAIN.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core.Utils;

namespace RalmeTor.Studio.UI
{

    public class ConveyorPopup : Popup
    {

        private ObjectManager objectManager;
        private XdeConveyorCreator conveyorCreator;

        private Text warningMessage;
        /// <summary>
        /// Records which keypoint slot, if any, is being picked. The int values 0 to 3 follow
        /// declaration order and are what OnBeginChoose receives from the UI.
        /// </summary>
        private enum ConveyorSelectionMode
        {
            MAIN, LINEAR_PT1, LINEAR_PT2, CIRCULAR_PT1
        }
        private ConveyorSelectionMode conveyorSelectionMode = ConveyorSelectionMode.MAIN;

        private GameObject targetPanel;
        private GameObject creationPanel;
        private GameObject paramsPanel;

        private GameObject linearPanel;
        private GameObject linearPanelPt1Idle;
        private GameObject linearPanelPt1Choose;
        private GameObject linearPanelPt2Idle;
        private GameObject linearPanelPt2Choose;

        private GameObject circularPanel;
        private GameObject circularPanelPt1Idle;
        private GameObject circularPanelPt1Choose;

        private Text targetName;

        private InputField velocityValue;
        private InputField diameterValue;
        private InputField widthValue;
        private InputField spaceValue;

        private Text linearPt1Name;
        private Text linearPt2Name;
        private Text circularPt1Name;

        private InputField angleValue;
        private InputField radiusValue;
        private Toggle clockwiseValue;

        private GameObject closeButton;
        private GameObject linearButton;
        private GameObject circularButton;

        /// <summary>
        /// Scale between the builder's stored lengths and the numbers shown in the fields: stored
        /// values are multiplied by it for display and typed values are divided by it. A typed
        /// width of 250 is stored as 0.25, and a stored 0.25 shows as 250. The angle field is not
        /// scaled.
        /// </summary>
        private readonly float distanceUnit = 1000f;
        /// <summary>
        /// Accepted input forms are surrounding spaces, a sign before or after the number, a
        /// decimal point and group separators; no exponent is allowed, so "1e3" fails to parse.
        /// With the invariant culture, " 1,250.5 " parses to 1250.5 and "5-" parses to -5.
        /// </summary>
        private readonly System.Globalization.NumberStyles numberStyle = System.Globalization.NumberStyles.AllowLeadingWhite |
                                         System.Globalization.NumberStyles.AllowTrailingWhite |
                                         System.Globalization.NumberStyles.AllowTrailingSign |
                                         System.Globalization.NumberStyles.AllowDecimalPoint |
                                         System.Globalization.NumberStyles.AllowLeadingSign | 
                                         System.Globalization.NumberStyles.AllowThousands;

        /// <summary>
        /// Parsing and formatting both use the invariant culture, so '.' is the decimal separator
        /// in both directions and text written by RefreshParamsPanel parses back as the same
        /// number.
        /// </summary>
        private System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
        private System.Globalization.NumberFormatInfo formatInfo = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;

        private readonly Color modeSelectedButtonColor = new Color(46f / 255f, 134f / 255f, 125f / 255f);
        private readonly Color modeUnselectedButtonColor = new Color(211f / 255f, 211f / 255f, 211f / 255f);
        private readonly Color modeSelectedTextColor = new Color(1f, 1f, 1f);
        private readonly Color modeUnselectedTextColor = new Color(50f / 255f, 50f / 255f, 50f / 255f);


        /// <summary>
        /// Resolves collaborators and widgets once. Every child name looked up here must exist
        /// under the popup; a missing one makes Find return null, the member access that follows
        /// throws, and the fields after it stay unset.
        /// </summary>
        void Awake()
        {

            this.objectManager = FindObjectOfType<ObjectManager>();
            this.conveyorCreator = FindObjectOfType<XdeConveyorCreator>();

            this.targetPanel = this.transform.Find("Target").gameObject;
            this.creationPanel = this.transform.Find("Creation").gameObject;
            this.paramsPanel = this.transform.Find("Params").gameObject;

            this.linearPanel = this.paramsPanel.transform.Find("LinearPanel").gameObject;
            this.linearPanelPt1Idle = this.linearPanel.transform.Find("Pt1Idle").gameObject;
            this.linearPanelPt1Choose = this.linearPanel.transform.Find("Pt1Choose").gameObject;
            this.linearPanelPt2Idle = this.linearPanel.transform.Find("Pt2Idle").gameObject;
            this.linearPanelPt2Choose = this.linearPanel.transform.Find("Pt2Choose").gameObject;

            this.circularPanel = this.paramsPanel.transform.Find("CircularPanel").gameObject;
            this.circularPanelPt1Idle = this.circularPanel.transform.Find("Pt1Idle").gameObject;
            this.circularPanelPt1Choose = this.circularPanel.transform.Find("Pt1Choose").gameObject;

            this.targetName = this.targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();

            this.warningMessage = this.transform.Find("WarningMessage").GetComponent<Text>();

            this.linearButton = this.creationPanel.transform.Find("LinearButton").gameObject;
            this.circularButton = this.creationPanel.transform.Find("CircularButton").gameObject;

            this.velocityValue = this.paramsPanel.transform.Find("VelocityValue").GetComponent<InputField>();
            this.diameterValue = this.paramsPanel.transform.Find("DiameterValue").GetComponent<InputField>();
            this.widthValue = this.paramsPanel.transform.Find("WidthValue").GetComponent<InputField>();
            this.spaceValue = this.paramsPanel.transform.Find("SpaceValue").GetComponent<InputField>();

            this.linearPt1Name = this.linearPanel.transform.Find("LinearPt1Name").GetComponentInChildren<Text>();
            this.linearPt2Name = this.linearPanel.transform.Find("LinearPt2Name").GetComponentInChildren<Text>();
            this.circularPt1Name = this.circularPanel.transform.Find("CircularPt1Name").GetComponentInChildren<Text>();

            this.angleValue = circularPanel.transform.Find("AngleValue").GetComponent<InputField>();
            this.radiusValue = circularPanel.transform.Find("RadiusValue").GetComponent<InputField>();
            this.clockwiseValue = circularPanel.transform.Find("ClockwiseValue").GetComponent<Toggle>();

            this.closeButton = this.transform.Find("CloseButton").gameObject;
        }

        /// <summary>
        /// Subscribes before the first refresh so that changes made while the popup is shown are
        /// drawn. OnDisable removes the same two handlers so that a hidden popup no longer redraws.
        /// </summary>
        void OnEnable()
        {
            this.objectManager.TargetChanged += RefreshPanels;
            this.objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        void OnDisable()
        {
            this.objectManager.TargetChanged -= RefreshPanels;
            this.objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        /// <summary>
        /// Runs when the object manager switches selection mode. It redraws first, then passes true
        /// to FreezeMenu whenever that mode is anything but MAIN, which is the case while a
        /// keypoint is being picked.
        /// </summary>
        private void RefreshSelectionMode()
        {
            RefreshPanels();
            FreezeMenu(this.objectManager.SelectMode!=ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            // Hiding the close button outside MAIN keeps the user from leaving through it while a
            // pick is pending.
            this.closeButton.SetActive(this.objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshTargetPanel();
            RefreshParamsPanel();
        }

        private void RefreshTargetPanel()
        {
            var target = this.objectManager.CurrentTarget;
            this.targetPanel.SetActive(true);
            // A null target means OnCreateConveyor will build a fresh root object instead of
            // reusing one, and the placeholder text says so.
            this.targetName.text = target == null ? "NA - New Target will be created" : target.name;
            this.creationPanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
        }

        /// <summary>
        /// Rebuilds the whole parameter area from the builder's current values, which replaces any
        /// typed text that failed to parse with the stored value.
        /// </summary>
        private void RefreshParamsPanel()
        {
            this.paramsPanel.SetActive(true);
            // Converting to decimal before formatting keeps the shown number short and free of
            // float rounding noise; a stored 0.25 shows as "250".
            this.velocityValue.text = ((decimal)(distanceUnit * this.conveyorCreator.desiredVelocity)).ToString(this.formatInfo);
            this.diameterValue.text = ((decimal)(distanceUnit * this.conveyorCreator.cylinderDiameter)).ToString(this.formatInfo);
            this.widthValue.text = ((decimal)(distanceUnit * this.conveyorCreator.cylinderWidth)).ToString(this.formatInfo);
            this.spaceValue.text = ((decimal)(distanceUnit * this.conveyorCreator.cylinderDistance)).ToString(this.formatInfo);

            this.linearPanel.SetActive(this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.LINEAR);
            // In MAIN every idle row is shown and no choose row is. In a picking mode all idle
            // rows are hidden and only the row of the slot being picked shows its choose variant;
            // for LINEAR_PT1, Pt1Choose is the only visible linear row.
            this.linearPanelPt1Idle.SetActive(this.conveyorSelectionMode == ConveyorSelectionMode.MAIN);
            this.linearPanelPt1Choose.SetActive(this.conveyorSelectionMode == ConveyorSelectionMode.LINEAR_PT1);
            this.linearPanelPt2Idle.SetActive(this.conveyorSelectionMode == ConveyorSelectionMode.MAIN);
            this.linearPanelPt2Choose.SetActive(this.conveyorSelectionMode == ConveyorSelectionMode.LINEAR_PT2);

            this.circularPanel.SetActive(this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.CIRCULAR);
            this.circularPanelPt1Idle.SetActive(this.conveyorSelectionMode == ConveyorSelectionMode.MAIN);
            this.circularPanelPt1Choose.SetActive(this.conveyorSelectionMode == ConveyorSelectionMode.CIRCULAR_PT1);

            this.angleValue.text = ((decimal)this.conveyorCreator.circleAngle).ToString(this.formatInfo);
            this.radiusValue.text = ((decimal)(distanceUnit * this.conveyorCreator.circleRadius)).ToString(this.formatInfo);
            this.clockwiseValue.isOn = this.conveyorCreator.circleClockwise;

            // A committed slot shows the builder's stored keypoint, while the slot being picked
            // previews the object manager's SecondaryTarget; a null in either case shows "NA".
            // Mode values outside the enum fall into the MAIN branch.
            switch (this.conveyorSelectionMode)
            {
                case ConveyorSelectionMode.MAIN:
                default:
                    this.linearPt1Name.text = this.conveyorCreator.linearKeypoints[0] == null ? "NA" : this.conveyorCreator.linearKeypoints[0].name;
                    this.linearPt2Name.text = this.conveyorCreator.linearKeypoints[1] == null ? "NA" : this.conveyorCreator.linearKeypoints[1].name;
                    this.circularPt1Name.text = this.conveyorCreator.circleP0 == null ? "NA" : this.conveyorCreator.circleP0.name;
                    break;
                case ConveyorSelectionMode.LINEAR_PT1:
                    this.linearPt1Name.text = this.objectManager.SecondaryTarget == null ? "NA" : this.objectManager.SecondaryTarget.name;
                    this.linearPt2Name.text = this.conveyorCreator.linearKeypoints[1] == null ? "NA" : this.conveyorCreator.linearKeypoints[1].name;
                    this.circularPt1Name.text = this.conveyorCreator.circleP0 == null ? "NA" : this.conveyorCreator.circleP0.name;

                    break;
                case ConveyorSelectionMode.LINEAR_PT2:
                    this.linearPt1Name.text = this.conveyorCreator.linearKeypoints[0] == null ? "NA" : this.conveyorCreator.linearKeypoints[0].name;
                    this.linearPt2Name.text = this.objectManager.SecondaryTarget == null ? "NA" : this.objectManager.SecondaryTarget.name;
                    this.circularPt1Name.text = this.conveyorCreator.circleP0 == null ? "NA" : this.conveyorCreator.circleP0.name;
                    break;
                case ConveyorSelectionMode.CIRCULAR_PT1:
                    this.linearPt1Name.text = this.conveyorCreator.linearKeypoints[0] == null ? "NA" : this.conveyorCreator.linearKeypoints[0].name;
                    this.linearPt2Name.text = this.conveyorCreator.linearKeypoints[1] == null ? "NA" : this.conveyorCreator.linearKeypoints[1].name;
                    this.circularPt1Name.text = this.objectManager.SecondaryTarget==null ? "NA":this.objectManager.SecondaryTarget.name;

                    break;
            }

            // Highlights the mode button that matches the builder's conveyor type; the other
            // button gets the unselected colours.
            this.linearButton.GetComponentInChildren<Image>().color = this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.LINEAR ? this.modeSelectedButtonColor : this.modeUnselectedButtonColor;
            this.circularButton.GetComponentInChildren<Image>().color = this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.CIRCULAR ? this.modeSelectedButtonColor : this.modeUnselectedButtonColor;

            this.linearButton.GetComponentInChildren<Text>().color = this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.LINEAR ? this.modeSelectedTextColor : this.modeUnselectedTextColor;
            this.circularButton.GetComponentInChildren<Text>().color = this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.CIRCULAR ? this.modeSelectedTextColor : this.modeUnselectedTextColor;
        }

        /// <summary>
        /// Shows the message and starts a two-second timer that blanks it. Each call starts its own
        /// timer, so the first timer to finish blanks whatever message is showing at that moment.
        /// </summary>
        private void SetWarningMessage(string message)
        {
            this.warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2f, ""));
        }
        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            this.warningMessage.text = message;
        }

        //Event functions-------------------------------------------------------

        public void OnSetConveyorMode(int mode)
        {
            // The UI's int is cast straight to the builder's type enum, so it must follow that
            // enum's numbering. The panels are redrawn at once because the linear and circular
            // sections swap.
            this.conveyorCreator.conveyorType = (XdeConveyorCreator.ConveyorType)mode;
            RefreshPanels();
        }

        /// <summary>
        /// Commits the velocity field. Text that fails to parse is ignored and the builder keeps
        /// its previous value, while the field keeps showing the rejected text until the next
        /// refresh. Typing 500 stores 0.5.
        /// </summary>
        public void OnSetConveyorVelocity()
        {
            float velocity;
            if (float.TryParse(this.velocityValue.text, numberStyle, cultureInfo, out velocity))
            {
                this.conveyorCreator.desiredVelocity = velocity / distanceUnit;
            }
        }

        /// <summary>
        /// Uses the same parse-and-scale pattern as the velocity handler; a typed 40 stores a
        /// diameter of 0.04.
        /// </summary>
        public void OnSetConveyorCylinderDiameter()
        {
            float diameter;
            if (float.TryParse(this.diameterValue.text, numberStyle, cultureInfo, out diameter))
            {
                this.conveyorCreator.cylinderDiameter = diameter / distanceUnit;
            }
        }

        /// <summary>
        /// Uses the same pattern for the cylinder width; unparsable text leaves the stored width
        /// unchanged.
        /// </summary>
        public void OnSetConveyorCylinderWidth()
        {
            float width;
            if (float.TryParse(this.widthValue.text, numberStyle, cultureInfo, out width))
            {
                this.conveyorCreator.cylinderWidth = width / distanceUnit;
            }
        }

        /// <summary>
        /// Uses the same pattern for the distance between cylinders.
        /// </summary>
        public void OnSetConveyorCylinderSpace()
        {
            float distance;
            if (float.TryParse(this.spaceValue.text, numberStyle, cultureInfo, out distance))
            {
                this.conveyorCreator.cylinderDistance = distance / distanceUnit;
            }
        }

        /// <summary>
        /// The angle is stored exactly as typed, with no distanceUnit scaling, so 90 stays 90.
        /// </summary>
        public void OnSetCircularAngle()
        {
            float angle;
            if (float.TryParse(this.angleValue.text, numberStyle, cultureInfo, out angle))
            {
                this.conveyorCreator.circleAngle = angle;
            }
        }

        /// <summary>
        /// The radius is scaled like the other lengths; a typed 1500 stores 1.5.
        /// </summary>
        public void OnSetCircularRadius()
        {
            float radius;
            if (float.TryParse(this.radiusValue.text, numberStyle, cultureInfo, out radius))
            {
                this.conveyorCreator.circleRadius = radius / distanceUnit;
            }
        }

        /// <summary>
        /// Copies the toggle state. No refresh is needed because the toggle already shows the new
        /// value.
        /// </summary>
        public void OnSetCircularClockwise()
        {
            this.conveyorCreator.circleClockwise = clockwiseValue.isOn;
        }

        /// <summary>
        /// Passes the committed first linear keypoint rather than any live preview; it is null if
        /// that slot was never chosen.
        /// </summary>
        public void OnTiltLinearPt1()
        {
            this.objectManager.TiltTarget(this.conveyorCreator.linearKeypoints[0]);
        }

        public void OnTiltLinearPt2()
        {
            this.objectManager.TiltTarget(this.conveyorCreator.linearKeypoints[1]);
        }

        /// <summary>
        /// Passes the committed circle start point, which may be null in the same way.
        /// </summary>
        public void OnTiltCircularPt1()
        {
            this.objectManager.TiltTarget(this.conveyorCreator.circleP0);
        }

        /// <summary>
        /// Builds a conveyor after checking that the chosen type has its keypoints. If a keypoint
        /// is missing, it shows a warning and returns without touching the builder's root. These
        /// checks also ensure that the keypoint read below for positioning is non-null.
        /// </summary>
        public void OnCreateConveyor()
        {
            //Check if we have all we need before creating the conveyor
            if(this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.LINEAR)
            {
                if(this.conveyorCreator.linearKeypoints[0] == null || this.conveyorCreator.linearKeypoints[1] == null)
                {
                    SetWarningMessage("Conveyor keypoints are not defined");
                    return;
                }
            }
            if(this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.CIRCULAR)
            {
                if(this.conveyorCreator.circleP0 == null)
                {
                    SetWarningMessage("Conveyor starting point is not defined");
                    return;
                }
            }
            //Create conveyor as a new target is there is none 
            if(this.objectManager.CurrentTarget == null)
            {
                // With no current target, a new object is made under the scene-objects root, named
                // through MetadataManager and given the pose of the first linear keypoint or of
                // the circle start point.
                var newObject = new GameObject();
                newObject.transform.parent = this.objectManager.sceneObjects.transform;
                MetadataManager.SetName(newObject.transform, "Conveyor");
                if(this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.LINEAR)
                {
                    newObject.transform.position = this.conveyorCreator.linearKeypoints[0].position;
                    newObject.transform.rotation = this.conveyorCreator.linearKeypoints[0].rotation;
                }
                else if(this.conveyorCreator.conveyorType == XdeConveyorCreator.ConveyorType.CIRCULAR)
                {
                    newObject.transform.position = this.conveyorCreator.circleP0.position;
                    newObject.transform.rotation = this.conveyorCreator.circleP0.rotation;
                }
                this.conveyorCreator.root = newObject;
            }
            else
            {
                // Otherwise the conveyor is built onto the selected target itself.
                this.conveyorCreator.root = this.objectManager.CurrentTarget.gameObject;
            }
            this.conveyorCreator.CreateConveyor();
            // The root is selected after CreateConveyor, so the selection lands on the object the
            // conveyor was built on, whether new or existing.
            this.objectManager.SelectTarget(this.conveyorCreator.root.transform);
        }

        /// <summary>
        /// Removal acts only on the current target, pointing the builder's root at it first; with
        /// no target, nothing happens.
        /// </summary>
        public void OnDestroyConveyor()
        {

            if (this.objectManager.CurrentTarget != null)
            {
                this.conveyorCreator.root = this.objectManager.CurrentTarget.gameObject;
                this.conveyorCreator.DestroyConveyor();
            }
        }

        /// <summary>
        /// Enters a picking mode. The slot is recorded first, the object manager switches to
        /// SECONDARY selection, and the slot's committed object (null if unset) is preselected so
        /// the pick starts from it. MAIN or any unknown value only stores the mode and leaves the
        /// object manager's mode alone.
        /// </summary>
        public void OnBeginChoose(int mode)
        {
            var modeSelected = (ConveyorSelectionMode)mode;
            switch (modeSelected)
            {
                case ConveyorSelectionMode.MAIN:
                default:
                    this.conveyorSelectionMode = modeSelected;
                    break;
                case ConveyorSelectionMode.LINEAR_PT1:
                    this.conveyorSelectionMode = modeSelected;
                    this.objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    this.objectManager.SelectTarget(this.conveyorCreator.linearKeypoints[0]);
                    break;
                case ConveyorSelectionMode.LINEAR_PT2:
                    this.conveyorSelectionMode = modeSelected;
                    this.objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    this.objectManager.SelectTarget(this.conveyorCreator.linearKeypoints[1]);
                    break;
                case ConveyorSelectionMode.CIRCULAR_PT1:
                    this.conveyorSelectionMode = modeSelected;
                    this.objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    this.objectManager.SelectTarget(this.conveyorCreator.circleP0);
                    break;
            }

        }

        /// <summary>
        /// Commits the object manager's SecondaryTarget into the slot being picked, which stores
        /// null if nothing is selected; in MAIN nothing is written. The local mode is reset before
        /// SwitchSelectionMode, so any redraw triggered by that switch already shows the MAIN
        /// layout.
        /// </summary>
        public void OnApplyChoose()
        {
            switch (conveyorSelectionMode)
            {
                case ConveyorSelectionMode.LINEAR_PT1:
                    this.conveyorCreator.linearKeypoints[0] = this.objectManager.SecondaryTarget;
                    break;
                case ConveyorSelectionMode.LINEAR_PT2:
                    this.conveyorCreator.linearKeypoints[1] = this.objectManager.SecondaryTarget;
                    break;
                case ConveyorSelectionMode.CIRCULAR_PT1:
                    this.conveyorCreator.circleP0 = this.objectManager.SecondaryTarget;
                    break;
            }
            this.conveyorSelectionMode = ConveyorSelectionMode.MAIN;
            this.objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        /// <summary>
        /// Leaves picking without writing anything, so the builder keeps its previous keypoints.
        /// </summary>
        public void OnCancelChoose()
        {
            this.conveyorSelectionMode = ConveyorSelectionMode.MAIN;
            this.objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }
    }
}
