/*
 * Drives a Unity popup that shows and edits the kinematic setup of the object selected through
 * ObjectManager: its part type, mass, persistence, parent, damping, joint axis, axis center,
 * limits, helical lead and joint mapping. Awake caches each child panel and control by its
 * hierarchy name. OnEnable subscribes to the manager's target and selection-mode events, and each
 * event reruns a chain of Refresh methods that toggle panels and copy current values from
 * KinematicsManager and RigidBodyManager into the controls. The public On methods are UI callbacks
 * that work the other way: they parse control text with the invariant culture and push the result
 * to static setters, and they drop text that fails to parse. Choosing a parent, axis referential
 * or controlling joint takes two calls: one records which relation is being edited and switches
 * ObjectManager to secondary selection, and a later confirm with MAIN writes the chosen secondary
 * target into that relation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using xde_types.core;

namespace RalmeTor.Studio.UI {
    /// <summary>
    /// The popup keeps no part data of its own, only references to controls, so every refresh reads
    /// values fresh from the static managers, and every edit writes straight back to them.
    /// </summary>
    public class KinematicsPopup : Popup
    {
        /// <summary>
        /// Records which relation a pending secondary pick will edit. The values are the integers
        /// the UI passes to OnSwitchSelectionModeAndConfirm, so an axis-referential button must
        /// send 11, not 3. Any other integer matches no case there, and the call does nothing.
        /// </summary>
        private enum KinematicsSelectionMode
        {
            MAIN,
            PARENT,
            MAPPED_JOINT_REF,
            AXIS_REFERENTIAL = 11
        }

        // get references
        private ObjectManager objectManager;
        /// <summary>
        /// This instance is used only for PhysicalizeTarget. Every other kinematics read or write
        /// goes through static KinematicsManager members.
        /// </summary>
        private KinematicsManager kinematicsManager;

        // scale
        private float distanceUnit = 1000f;

        // private fields
        private KinematicsSelectionMode kinematicsSelectionMode = KinematicsSelectionMode.MAIN;

        // parameter parsing
        NumberStyles numberStyle = NumberStyles.Number;
        /// <summary>
        /// With NumberStyles.Number, every parse accepts surrounding spaces, a sign, a '.' decimal
        /// point and ',' thousands separators, but no exponent. Because ',' is a group separator in
        /// this culture, typing 0,5 yields 5, not one half.
        /// </summary>
        CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        // panels
        private GameObject targetPanel;
        /// <summary>
        /// Looked up with a null-conditional in Awake, so it is null when the prefab has no Scale
        /// child. RefreshScalePanel only ever hides it.
        /// </summary>
        private GameObject scalePanel;
        private GameObject physicalizePanel;
        private GameObject massPanel;
        /// <summary>
        /// Refresh and setter both check this for null before touching the persistence checkbox.
        /// </summary>
        private GameObject persistencePanel;
        private GameObject parentPanel;
        /// <summary>
        /// The Idle child shows the stored relation in MAIN mode, and the Choose child shows the
        /// candidate during a secondary pick. RefreshParentPanel activates one and deactivates the
        /// other whenever the parent panel is shown.
        /// </summary>
        private GameObject parentIdlePanel;
        private GameObject parentChoosePanel;
        private GameObject weldablePanel;
        /// <summary>
        /// Optional like the Scale panel. RefreshBallPanel returns early when it is null.
        /// </summary>
        private GameObject ballPanel;
        private GameObject axisRefPanel;
        /// <summary>
        /// Same Idle/Choose pairing as the parent panels, switched by RefreshAxisRefPanel.
        /// </summary>
        private GameObject axisRefIdlePanel;
        private GameObject axisRefChoosePanel;
        private GameObject axisPanel;
        private GameObject axisCenterPanel;
        private GameObject axisParamsPanel;
        /// <summary>
        /// Only one of the Hinge, Prismatic and Helical sub-panels matches a given part type. The
        /// Hinge sub-panel serves both HINGE and HELICAL parts.
        /// </summary>
        private GameObject axisParamsHingePanel;
        private GameObject axisParamsPrismaticPanel;
        /// <summary>
        /// Optional, and null when the prefab has no Helical child. Both the helical refresh and
        /// the lead field lookup tolerate that.
        /// </summary>
        private GameObject axisParamsHelicalPanel;
        private GameObject mappedPanel;
        /// <summary>
        /// Same Idle/Choose pairing, switched by RefreshMappingPanel.
        /// </summary>
        private GameObject mappedIdlePanel;
        private GameObject mappedChoosePanel;

        // text fields
        private Text targetName;
        private InputField scaleMultiplierXValue;
        private InputField scaleMultiplierYValue;
        private InputField scaleMultiplierZValue;
        /// <summary>
        /// Index i must match the integer value of KinematicsManager.PartType, because
        /// RefreshPhysicalizePanel highlights the entry whose index equals the target's part type.
        /// Missing optional buttons stay in the list as null entries, so later indices do not
        /// shift.
        /// </summary>
        private List<GameObject> partTypeButtons = new List<GameObject>();   // RadioButonGroup RadioButon button related list
        /// <summary>
        /// Filled in Awake in step with partTypeButtons, so the three lists share length and
        /// indices, and any entry may be null.
        /// </summary>
        private List<Image> partTypeImages = new List<Image>();   // RadioButonGroup RadioButon button related list
        private List<Text> partTypeTexts = new List<Text>();   // RadioButonGroup RadioButon button related list
        /// <summary>
        /// RefreshPhysicalizePanel gives the selected button and text colors to the button that
        /// matches the current part type, and the unselected pair to all the others.
        /// </summary>
        private Color partSelectedButtonColor = new Color(0.18039216f, 0.5254902f, 0.49019608f);
        private Color partUnselectedButtonColor = new Color(0.827451f, 0.827451f, 0.827451f);
        private Color partSelectedTextColor = new Color(1f, 1f, 1f);
        private Color partUnselectedTextColor = new Color(0.19607843f, 0.19607843f, 0.19607843f);
        private Toggle massCheckbox;
        private InputField massValue;
        private Toggle persistenceCheckbox;
        private Text parentName;
        private Toggle weldableDampingCheckbox;
        private InputField weldableTranslationDampingValue;
        private InputField weldableRotationDampingValue;
        private Toggle weldableWeldAtStartCheckbox;
        private Text axisRefName;
        private InputField axisXValue;
        private InputField axisYValue;
        private InputField axisZValue;
        private InputField axisCenterXValue;
        private InputField axisCenterYValue;
        private InputField axisCenterZValue;
        private Toggle axisMinCheckbox;
        /// <summary>
        /// Hinge limits are shown and parsed without scaling.
        /// </summary>
        private InputField axisMinValueHinge;
        /// <summary>
        /// Prismatic limits are shown multiplied by distanceUnit and divided by it again when
        /// parsed.
        /// </summary>
        private InputField axisMinValuePrismatic;
        private Toggle axisMaxCheckbox;
        private InputField axisMaxValueHinge;
        private InputField axisMaxValuePrismatic;
        private Toggle axisDampingCheckbox;
        private InputField axisDampingValue;
        private Toggle axisFrictionCheckbox;
        private InputField axisFrictionValue;
        private InputField ballRotationDampingValue;
        private InputField helicalLeadValue;
        /// <summary>
        /// The dropdown index is cast directly to and from mapped_joint_type, so the option order
        /// must follow that enum's numeric values.
        /// </summary>
        private Dropdown mappingType;
        /// <summary>
        /// Found under the mapped panel itself, not under its Idle child, so the label stays
        /// visible in both the idle and choose states. parentName and axisRefName are looked up the
        /// same way.
        /// </summary>
        private Text mappingControllingJoint;
        private InputField mappingScaleValue;
        private InputField mappingOffsetValue;

        // buttons
        private GameObject closeButton;

        /// <summary>
        /// Resolves every control once by its child name. Panels are found before controls because
        /// the controls are looked up inside them. Children reached through a plain .gameObject
        /// must exist, or a NullReferenceException is thrown. The Scale, BallJoint and Helical
        /// panels, the Ball and Helical buttons, and the ball damping and helical lead fields use
        /// null-conditionals, so those may be absent.
        /// </summary>
        void Awake()
        {
            // get references
            objectManager = FindObjectOfType<ObjectManager>();
            // Both managers must exist in the scene when this popup wakes, because OnEnable
            // dereferences objectManager right away.
            kinematicsManager = FindObjectOfType<KinematicsManager>();

            // panels
            targetPanel = transform.Find("Target").gameObject;
            scalePanel = transform.Find("Scale")?.gameObject;
            physicalizePanel = transform.Find("Physicalize").gameObject;
            massPanel = transform.Find("Mass").gameObject;
            persistencePanel = transform.Find("Persistence").gameObject;
            parentPanel = transform.Find("Parent").gameObject;
            parentIdlePanel = parentPanel.transform.Find("ParentIdle").gameObject;
            parentChoosePanel = parentPanel.transform.Find("ParentChoose").gameObject;
            weldablePanel = transform.Find("WeldableJoint").gameObject;
            ballPanel = transform.Find("BallJoint")?.gameObject;
            axisRefPanel = transform.Find("AxisRef").gameObject;
            axisRefIdlePanel = axisRefPanel.transform.Find("AxisRefIdle").gameObject;
            axisRefChoosePanel = axisRefPanel.transform.Find("AxisRefChoose").gameObject;
            axisPanel = transform.Find("JointAxis").gameObject;
            axisCenterPanel = transform.Find("JointAxisCenter").gameObject;
            axisParamsPanel = transform.Find("JointAxisParams").gameObject;
            axisParamsHingePanel = axisParamsPanel.transform.Find("Hinge").gameObject;
            axisParamsPrismaticPanel = axisParamsPanel.transform.Find("Prismatic").gameObject;
            axisParamsHelicalPanel = axisParamsPanel.transform.Find("Helical")?.gameObject;
            mappedPanel = transform.Find("MappedJoint").gameObject;
            mappedIdlePanel = mappedPanel.transform.Find("MappedJointIdle").gameObject;
            mappedChoosePanel = mappedPanel.transform.Find("MappedJointChoose").gameObject;

            // text fields
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            // Without a Scale panel, the three multiplier fields stay null.
            if (scalePanel != null)
            {
                scaleMultiplierXValue = scalePanel.transform.Find("ScaleMultiplyXValue").GetComponent<InputField>();
                scaleMultiplierYValue = scalePanel.transform.Find("ScaleMultiplyYValue").GetComponent<InputField>();
                scaleMultiplierZValue = scalePanel.transform.Find("ScaleMultiplyZValue").GetComponent<InputField>();
            }

            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeNoneButton").gameObject);
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeMobileButton").gameObject);
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeFixedButton").gameObject);
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeHingeButton").gameObject);
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizePrismaticButton").gameObject);
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeMappedButton").gameObject);
            // The null-conditional adds null, not nothing, when these buttons are missing, which
            // keeps the later indices aligned with PartType.
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeBallButton")?.gameObject);
            partTypeButtons.Add(physicalizePanel.transform.Find("PhysicalizeHelicalButton")?.gameObject);

            // Builds the image and text lists in parallel with the buttons. A null button carries
            // through as a null image and a null text, and the refresh loop skips those entries.
            for (var i = 0; i < partTypeButtons.Count; i++)
            {
                partTypeImages.Add(partTypeButtons[i]?.GetComponent<Image>());
                partTypeTexts.Add(partTypeImages[i]?.GetComponentInChildren<Text>());
            }

            massCheckbox = massPanel.transform.Find("MassCheckbox").GetComponent<Toggle>();
            massValue = massPanel.transform.Find("MassValue").GetComponent<InputField>();
            // Null when there is no persistence panel. Every later use is guarded by a check on
            // persistencePanel.
            persistenceCheckbox = persistencePanel != null ? persistencePanel.transform.Find("PersistenceCheckbox").GetComponent<Toggle>() : null;
            weldableDampingCheckbox = weldablePanel.transform.Find("WeldableDampingCheckbox").GetComponent<Toggle>();
            weldableTranslationDampingValue = weldablePanel.transform.Find("WeldableTranslationDampingValue").GetComponent<InputField>();
            weldableRotationDampingValue = weldablePanel.transform.Find("WeldableRotationDampingValue").GetComponent<InputField>();
            weldableWeldAtStartCheckbox = weldablePanel.transform.Find("WeldableWeldAtStartCheckbox").GetComponent<Toggle>();

            parentName = parentPanel.transform.Find("ParentName").gameObject.GetComponentInChildren<Text>();
            axisRefName = axisRefPanel.transform.Find("AxisRefName").gameObject.GetComponentInChildren<Text>();

            axisXValue = axisPanel.transform.Find("AxisXValue").GetComponent<InputField>();
            axisYValue = axisPanel.transform.Find("AxisYValue").GetComponent<InputField>();
            axisZValue = axisPanel.transform.Find("AxisZValue").GetComponent<InputField>();
            axisCenterXValue = axisCenterPanel.transform.Find("AxisCenterXValue").GetComponent<InputField>();
            axisCenterYValue = axisCenterPanel.transform.Find("AxisCenterYValue").GetComponent<InputField>();
            axisCenterZValue = axisCenterPanel.transform.Find("AxisCenterZValue").GetComponent<InputField>();
            axisMinCheckbox = axisParamsPanel.transform.Find("AxisMinCheckbox").GetComponent<Toggle>();
            axisMinValueHinge = axisParamsHingePanel.transform.Find("AxisMinValueHinge").GetComponent<InputField>();
            axisMinValuePrismatic = axisParamsPrismaticPanel.transform.Find("AxisMinValuePrismatic").GetComponent<InputField>();
            axisMaxCheckbox = axisParamsPanel.transform.Find("AxisMaxCheckbox").GetComponent<Toggle>();
            axisMaxValueHinge = axisParamsHingePanel.transform.Find("AxisMaxValueHinge").GetComponent<InputField>();
            axisMaxValuePrismatic = axisParamsPrismaticPanel.transform.Find("AxisMaxValuePrismatic").GetComponent<InputField>();
            axisDampingCheckbox = axisParamsPanel.transform.Find("AxisDampingCheckbox").GetComponent<Toggle>();
            axisDampingValue = axisParamsPanel.transform.Find("AxisDampingValue").GetComponent<InputField>();
            axisFrictionCheckbox = axisParamsPanel.transform.Find("AxisFrictionCheckbox").GetComponent<Toggle>();
            axisFrictionValue = axisParamsPanel.transform.Find("AxisFrictionValue").GetComponent<InputField>();
            // Null when either the ball panel or its field is absent. RefreshBallPanel returns
            // before this field is read whenever the panel is missing.
            ballRotationDampingValue = ballPanel?.transform.Find("BallRotationDampingValue")?.GetComponent<InputField>();
            // Null when there is no Helical sub-panel, and RefreshAxisParamsHelicalPanel checks
            // that first.
            helicalLeadValue= axisParamsHelicalPanel?.transform.Find("HelicalLeadValue")?.GetComponent<InputField>();

            // These three controls live under the Idle child, so they are hidden while a
            // controlling joint is being chosen.
            mappingType = mappedIdlePanel.transform.Find("MappingType").GetComponent<Dropdown>();
            mappingControllingJoint = mappedPanel.transform.Find("MappingControllingJoint").gameObject.GetComponentInChildren<Text>();
            mappingScaleValue = mappedIdlePanel.transform.Find("MappingScaleValue").GetComponent<InputField>();
            mappingOffsetValue = mappedIdlePanel.transform.Find("MappingOffsetValue").GetComponent<InputField>();

            // buttons
            closeButton = transform.Find("CloseButton").gameObject;
        }

        /// <summary>
        /// Unity calls this after Awake, so the references already exist. The immediate
        /// RefreshPanels makes the controls match the current target before any event fires.
        /// </summary>
        void OnEnable()
        {
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        /// <summary>
        /// Removes exactly the handlers OnEnable added. Without this, a hidden popup would keep
        /// refreshing, and each re-enable would add another subscription, so every event would
        /// refresh once per subscription.
        /// </summary>
        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        /// <summary>
        /// Panels are rebuilt first. FreezeMenu then gets true whenever selection has left MAIN and
        /// false once it returns.
        /// </summary>
        private void RefreshSelectionMode()
        {
            RefreshPanels();
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        private void RefreshPanels()
        {
            // The close button shows only in MAIN mode, so the popup cannot be closed through it
            // during a secondary pick.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }

        /// <summary>
        /// Each Refresh method touches only its own panel and the controls under it, so the call
        /// order does not change the outcome. Together they give every panel a definite active
        /// state for the current mode.
        /// </summary>
        private void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, selectionMode);
            RefreshScalePanel(target, selectionMode);
            RefreshPhysicalizePanel(target, selectionMode);
            RefreshMassPanel(target, selectionMode);
            RefreshPersistencePanel(target, selectionMode);
            RefreshParentPanel(target, secondaryTarget, selectionMode);
            RefreshWeldablePanel(target, selectionMode);
            RefreshBallPanel(target, selectionMode);
            RefreshAxisRefPanel(target, secondaryTarget, selectionMode);
            RefreshAxisPanel(target, selectionMode);
            RefreshAxisCenterPanel(target, selectionMode);
            RefreshAxisParamsPanel(target, selectionMode);
            RefreshMappingPanel(target, secondaryTarget, selectionMode);
        }

        /// <summary>
        /// During a secondary pick the panel stays visible, and its text is not rewritten, so it
        /// keeps the main target's name from the last MAIN refresh. In MAIN, a null target hides
        /// the panel and empties the name.
        /// </summary>
        private void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(true);
                return;
            }

            targetPanel.SetActive(target != null);
            targetName.text = target == null ? "" : target.name;
        }

        private void RefreshScalePanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Scale panel is always hidden
            if (scalePanel != null)
            {
                scalePanel.SetActive(false);
            }
        }

        /// <summary>
        /// Hidden during any secondary pick. In MAIN it is shown when there is a target, and then
        /// every present button is recolored. GetPartType is queried once per button. For example,
        /// if the target's part type casts to 3, the fourth list entry (the Hinge button) gets the
        /// selected colors.
        /// </summary>
        private void RefreshPhysicalizePanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                physicalizePanel.SetActive(false);
                return;
            }
            physicalizePanel.SetActive(target != null);
            for (var i = 0; i < partTypeImages.Count; i++)
            {
                // Skips entries for optional buttons that are not in the prefab.
                if (partTypeImages[i] == null || partTypeTexts[i] == null)
                {
                    continue;
                }

                if (i == (int)KinematicsManager.GetPartType(target))
                {
                    partTypeImages[i].color = partSelectedButtonColor;
                    partTypeTexts[i].color = partSelectedTextColor;
                }
                else
                {
                    partTypeImages[i].color = partUnselectedButtonColor;
                    partTypeTexts[i].color = partUnselectedTextColor;
                }
            }
        }
        
        /// <summary>
        /// Hidden outside MAIN. In MAIN it is visible only for physicalized parts, yet the checkbox
        /// and text are written either way, so the panel already holds current data whenever it
        /// reappears.
        /// </summary>
        private void RefreshMassPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                massPanel.SetActive(false);
                return;
            }
            massPanel.SetActive(KinematicsManager.IsPartPhysicalized(target));
            massCheckbox.isOn = RigidBodyManager.GetWeightEnabled(target);
            // The decimal cast makes the text plain digits, since decimal never prints an
            // exponent, so OnSetMassValue's NumberStyles.Number parse can read it back. A stored
            // 2.5 shows as "2.5".
            massValue.text = ((decimal)RigidBodyManager.GetMassValue(target)).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Returns at once when the prefab has no persistence panel, so the null checkbox is never
        /// touched.
        /// </summary>
        private void RefreshPersistencePanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (persistencePanel == null)
            {
                return;
            }
            
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                persistencePanel.SetActive(false);
                return;
            }
            persistencePanel.SetActive(KinematicsManager.IsPartPhysicalized(target));
            persistenceCheckbox.isOn = RigidBodyManager.GetPersistenceUse(target);
        }

        /// <summary>
        /// Three cases. During a secondary pick, the panel shows only when the pending relation is
        /// PARENT, and the Choose label describes the candidate. In MAIN it shows when the parent
        /// can be modified, and the Idle label shows the stored parent. Any other SelectionMode
        /// hides it.
        /// </summary>
        private void RefreshParentPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case ObjectManager.SelectionMode.SECONDARY:
                    var show = kinematicsSelectionMode == KinematicsSelectionMode.PARENT;
                    parentPanel.SetActive(show);
                    if (!show)
                    {
                        break;
                    }
                    parentIdlePanel.SetActive(false);
                    parentChoosePanel.SetActive(true);
                    // "NA" means nothing is picked yet.
                    if (secondaryTarget == null)
                    {
                        parentName.text = "NA";
                        break;
                    }
                    // A candidate with part type NONE is reported as "NOT A CORRECT PART". The
                    // label is only informative, because confirming still passes the candidate to
                    // SetTargetParent.
                    if (KinematicsManager.GetPartType(secondaryTarget) == KinematicsManager.PartType.NONE)
                    {
                        parentName.text = "NOT A CORRECT PART";
                    }
                    else
                    {
                        parentName.text = secondaryTarget.name;
                    }
                    break;
                case ObjectManager.SelectionMode.MAIN:
                    // Idle and Choose are reset here, so leaving a pick never leaves the Choose
                    // state showing.
                    parentPanel.SetActive(KinematicsManager.IsPartParentModifiable(target));
                    parentIdlePanel.SetActive(true);
                    parentChoosePanel.SetActive(false);
                    var parent = KinematicsManager.GetPartParent(target);
                    parentName.text = parent == null ? "NA" : parent.name;
                    break;
                default:
                    parentPanel.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Hidden outside MAIN. In MAIN, visibility follows IsPartDampingModifiable, and the
        /// damping flag, both damping values and the weld-at-start flag are always copied.
        /// </summary>
        private void RefreshWeldablePanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                weldablePanel.SetActive(false);
                return;
            }
            weldablePanel.SetActive(KinematicsManager.IsPartDampingModifiable(target));
            weldableDampingCheckbox.isOn = KinematicsManager.GetPartDampingUse(target);
            weldableTranslationDampingValue.text = KinematicsManager.GetPartTranslationDampingValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            weldableRotationDampingValue.text = KinematicsManager.GetPartRotationDampingValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            weldableWeldAtStartCheckbox.isOn = KinematicsManager.GetPartWeldAtStart(target);
        }

        /// <summary>
        /// Visible in MAIN only for BALL parts. Its field shows the same stored rotation damping as
        /// the weldable panel, and both edit callbacks write it through
        /// SetTargetRotationDampingValue.
        /// </summary>
        private void RefreshBallPanel(Transform target, ObjectManager.SelectionMode selectionMode ) {
            if (ballPanel == null) {
                return;
            }
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                ballPanel.SetActive(false);
                return;
            }
            ballPanel.SetActive(KinematicsManager.GetPartType(target) == KinematicsManager.PartType.BALL );
            ballRotationDampingValue.text = KinematicsManager.GetPartRotationDampingValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Follows the same three-way pattern as RefreshParentPanel, keyed on AXIS_REFERENTIAL.
        /// </summary>
        private void RefreshAxisRefPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case ObjectManager.SelectionMode.SECONDARY:
                    var show = kinematicsSelectionMode == KinematicsSelectionMode.AXIS_REFERENTIAL;
                    axisRefPanel.SetActive(show);
                    if (!show)
                    {
                        break;
                    }
                    axisRefIdlePanel.SetActive(false);
                    axisRefChoosePanel.SetActive(true);
                    // Here a missing candidate shows "NOT A CORRECT PART", and any non-null
                    // candidate shows its name with no part-type check.
                    if (secondaryTarget == null)
                    {
                        axisRefName.text = "NOT A CORRECT PART";
                    }
                    else
                    {
                        axisRefName.text = secondaryTarget.name;
                    }
                    break;
                case ObjectManager.SelectionMode.MAIN:
                    axisRefPanel.SetActive(KinematicsManager.IsPartAxisRefModifiable(target));
                    axisRefIdlePanel.SetActive(true);
                    axisRefChoosePanel.SetActive(false);
                    var axisReferential = KinematicsManager.GetPartAxisReferential(target);
                    axisRefName.text = axisReferential == null ? "NA" : axisReferential.name;
                    break;
                default:
                    axisRefPanel.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Hidden outside MAIN, and shown in MAIN when the axis can be modified. Each component is
        /// written unscaled through the same decimal conversion as the mass, so the text stays
        /// parseable by OnSetAxis.
        /// </summary>
        private void RefreshAxisPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                axisPanel.SetActive(false);
                return;
            }
            axisPanel.SetActive(KinematicsManager.IsPartAxisModifiable(target));
            axisXValue.text = ((decimal)KinematicsManager.GetPartAxis(target).x).ToString(CultureInfo.InvariantCulture.NumberFormat);
            axisYValue.text = ((decimal)KinematicsManager.GetPartAxis(target).y).ToString(CultureInfo.InvariantCulture.NumberFormat);
            axisZValue.text = ((decimal)KinematicsManager.GetPartAxis(target).z).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Hidden outside MAIN, and shown in MAIN when the axis center can be modified. Each
        /// component is multiplied by distanceUnit (1000) before display, so a stored x of 0.125
        /// appears as "125". OnSetAxisCenter divides by the same factor.
        /// </summary>
        private void RefreshAxisCenterPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                axisCenterPanel.SetActive(false);
                return;
            }
            axisCenterPanel.SetActive(KinematicsManager.IsPartAxisCenterModifiable(target));
            axisCenterXValue.text = ((decimal)(distanceUnit * KinematicsManager.GetPartAxisCenter(target).x)).ToString(CultureInfo.InvariantCulture.NumberFormat);
            axisCenterYValue.text = ((decimal)(distanceUnit * KinematicsManager.GetPartAxisCenter(target).y)).ToString(CultureInfo.InvariantCulture.NumberFormat);
            axisCenterZValue.text = ((decimal)(distanceUnit * KinematicsManager.GetPartAxisCenter(target).z)).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// The outer panel's visibility depends only on IsPartAxisMinMaxModifiable. The use flags
        /// and the damping and friction values are copied without scaling. The three sub-panel
        /// refreshes then pick which limit or lead fields appear for the part type.
        /// </summary>
        private void RefreshAxisParamsPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            if (selectionMode != ObjectManager.SelectionMode.MAIN)
            {
                axisParamsPanel.SetActive(false);
                return;
            }
            axisParamsPanel.SetActive(KinematicsManager.IsPartAxisMinMaxModifiable(target));
            axisMinCheckbox.isOn = KinematicsManager.GetPartAxisMinUse(target);
            axisMaxCheckbox.isOn = KinematicsManager.GetPartAxisMaxUse(target);
            axisDampingCheckbox.isOn = KinematicsManager.GetPartAxisDampingUse(target);
            axisFrictionCheckbox.isOn = KinematicsManager.GetPartAxisFrictionUse(target);
            axisDampingValue.text = KinematicsManager.GetPartAxisDampingValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            axisFrictionValue.text = KinematicsManager.GetPartAxisFrictionValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
            RefreshAxisParamsHingePanel(target);
            RefreshAxisParamsPrismaticPanel(target);
            RefreshAxisParamsHelicalPanel(target);
        }

        /// <summary>
        /// HINGE and HELICAL parts both use the hinge limit fields. Their min and max are shown
        /// unscaled.
        /// </summary>
        private void RefreshAxisParamsHingePanel(Transform target)
        {
            // HINGE and HELICAL fall through to the same block. Every other type hides the hinge
            // fields.
            switch (KinematicsManager.GetPartType(target))
            {
                case KinematicsManager.PartType.HINGE:
                case KinematicsManager.PartType.HELICAL:
                    axisParamsHingePanel.SetActive(true);
                    axisMinValueHinge.text =
                        KinematicsManager.GetPartAxisMinValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    axisMaxValueHinge.text =
                        KinematicsManager.GetPartAxisMaxValue(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    break;
                default:
                    axisParamsHingePanel.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Shown only for PRISMATIC parts, with limits multiplied by distanceUnit. A stored maximum
        /// of 0.3 shows as "300", and typing "-20" as the minimum stores -0.02 through
        /// OnSetAxisMinValuePrismatic.
        /// </summary>
        private void RefreshAxisParamsPrismaticPanel(Transform target)
        {
            if (KinematicsManager.GetPartType(target) != KinematicsManager.PartType.PRISMATIC)
            {
                axisParamsPrismaticPanel.SetActive(false);
                return;
            }
            axisParamsPrismaticPanel.SetActive(true);
            axisMinValuePrismatic.text = (distanceUnit * KinematicsManager.GetPartAxisMinValue(target)).ToString(CultureInfo.InvariantCulture.NumberFormat);
            axisMaxValuePrismatic.text = (distanceUnit * KinematicsManager.GetPartAxisMaxValue(target)).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }
        /// <summary>
        /// Returns first when the prefab has no Helical sub-panel. Otherwise it is shown only for
        /// HELICAL parts, with the lead unscaled.
        /// </summary>
        private void RefreshAxisParamsHelicalPanel(Transform target)
        {
            if (axisParamsHelicalPanel == null)
            {
                return;
            }
            if (KinematicsManager.GetPartType(target) != KinematicsManager.PartType.HELICAL)
            {
                axisParamsHelicalPanel.SetActive(false);
                return;
            }
            axisParamsHelicalPanel.SetActive(true);
            helicalLeadValue.text=KinematicsManager.GetPartHelicalLead(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Follows the same three-way pattern as the parent panel, keyed on MAPPED_JOINT_REF. In
        /// MAIN it also copies the mapping type, scale and offset.
        /// </summary>
        private void RefreshMappingPanel(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case ObjectManager.SelectionMode.SECONDARY:
                    var show = kinematicsSelectionMode == KinematicsSelectionMode.MAPPED_JOINT_REF;
                    mappedPanel.SetActive(show);
                    if (!show)
                    {
                        break;
                    }
                    mappedIdlePanel.SetActive(false);
                    mappedChoosePanel.SetActive(true);
                    // The candidate label has three outcomes: "NA" for no pick, "NOT A CORRECT
                    // PART" for a part that fails IsPartUnitJoint, or the part's name.
                    if (secondaryTarget == null)
                    {
                        mappingControllingJoint.text = "NA";
                    }
                    else if (!KinematicsManager.IsPartUnitJoint(secondaryTarget))
                    {
                        mappingControllingJoint.text = "NOT A CORRECT PART";
                    }
                    else
                    {
                        mappingControllingJoint.text = secondaryTarget.name;
                    }
                    break;
                case ObjectManager.SelectionMode.MAIN:
                    mappedPanel.SetActive(KinematicsManager.IsPartMappingModifiable(target));
                    mappedIdlePanel.SetActive(true);
                    mappedChoosePanel.SetActive(false);
                    // The enum's integer value becomes the dropdown index, mirroring the cast in
                    // OnSetMappingType.
                    mappingType.value = (int)KinematicsManager.GetPartMappingType(target);
                    var controllingJoint = KinematicsManager.GetPartMappingControllingJoint(target);
                    mappingControllingJoint.text = controllingJoint == null ? "NA" : controllingJoint.name;
                    mappingScaleValue.text = KinematicsManager.GetPartMappingScale(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    mappingOffsetValue.text = KinematicsManager.GetPartMappingOffset(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    break;
                default:
                    mappedPanel.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// All three fields must parse, and the &amp;&amp; chain stops at the first failure, so a
        /// partly valid entry changes nothing.
        /// </summary>
        public void OnMultiplyScale()
        {
            if (float.TryParse(scaleMultiplierXValue.text, numberStyle, cultureInfo, out var x)
                && float.TryParse(scaleMultiplierYValue.text, numberStyle, cultureInfo, out var y)
                && float.TryParse(scaleMultiplierZValue.text, numberStyle, cultureInfo, out var z))
            {
                objectManager.MultiplyScaleCurrentTarget(new Vector3(x, y, z));
            }
        }

        /// <summary>
        /// The argument is the integer of a PartType, as in the button list order. For robot parts,
        /// the guard lets through only a request equal to the current type when that type is not
        /// NONE. A robot part typed HINGE can receive HINGE again, while NONE or any other type
        /// logs a message and returns.
        /// </summary>
        public void OnPhysicalizeCurrentObject(int partType)
        {
            if (RobotManager.IsPartOfRobot(objectManager.CurrentTarget))
            {
                KinematicsManager.PartType currentPartType = KinematicsManager.GetPartType(objectManager.CurrentTarget);
                if (((int)currentPartType!=partType) || (currentPartType==KinematicsManager.PartType.NONE) )
                {
                    Debug.Log("Cannot physicalize or dephysicalize a robot. Remove XdeRobot first");
                    return;
                }
            }
            // RefreshPanels is called directly so that the panels that depend on the part type
            // (mass, axis, limits, mapping and so on) reflect the new type at once.
            kinematicsManager.PhysicalizeTarget(objectManager.CurrentTarget, (KinematicsManager.PartType)partType, true);
            RefreshPanels();
        }

        /// <summary>
        /// Entering PARENT, MAPPED_JOINT_REF or AXIS_REFERENTIAL starts a pick. MAIN confirms the
        /// pending pick. Any other integer is ignored.
        /// </summary>
        public void OnSwitchSelectionModeAndConfirm(int mode)
        {
            var currentKomMode = (KinematicsSelectionMode)mode;
            switch (currentKomMode)
            {
                case KinematicsSelectionMode.PARENT:
                    // The pending relation is stored before the mode switch because the Refresh
                    // methods read it to choose which Choose panel to show.
                    kinematicsSelectionMode = currentKomMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    // Pre-selects the current parent as the secondary target, so the pick starts
                    // from the existing relation.
                    objectManager.SelectTarget(KinematicsManager.GetPartParent(objectManager.CurrentTarget));
                    break;
                case KinematicsSelectionMode.MAPPED_JOINT_REF:
                    kinematicsSelectionMode = currentKomMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    objectManager.SelectTarget(KinematicsManager.GetPartMappingControllingJoint(objectManager.CurrentTarget));
                    break;
                case KinematicsSelectionMode.AXIS_REFERENTIAL:
                    kinematicsSelectionMode = currentKomMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
                    objectManager.SelectTarget(KinematicsManager.GetPartAxisReferential(objectManager.CurrentTarget));
                    break;
                case KinematicsSelectionMode.MAIN:
                    // Writes SecondaryTarget into whichever relation was pending. When nothing was
                    // pending (MAIN), no setter runs, and only the mode switch happens. The
                    // candidate goes in whatever its label showed.
                    switch (kinematicsSelectionMode)
                    {
                        case KinematicsSelectionMode.PARENT:
                            KinematicsManager.SetTargetParent(objectManager.CurrentTarget, objectManager.SecondaryTarget);
                            break;
                        case KinematicsSelectionMode.MAPPED_JOINT_REF:
                            KinematicsManager.SetTargetMappingControllingJoint(objectManager.CurrentTarget, objectManager.SecondaryTarget);
                            break;
                        case KinematicsSelectionMode.AXIS_REFERENTIAL:
                            KinematicsManager.SetTargetAxisReferential(objectManager.CurrentTarget, objectManager.SecondaryTarget);
                            break;
                    }
                    // The pending state is cleared before switching back, so the MAIN refresh
                    // shows Idle panels.
                    kinematicsSelectionMode = currentKomMode;
                    objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
                    break;
            }
        }

        /// <summary>
        /// Ends a pick without writing anything: the pending relation is cleared and ObjectManager
        /// returns to MAIN.
        /// </summary>
        public void OnSwitchSelectionModeAndCancel(int mode)
        {
            kinematicsSelectionMode = KinematicsSelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        /// <summary>
        /// The parent is read fresh at each call, so after a confirmed change it passes the new
        /// parent to TiltTarget.
        /// </summary>
        public void OnTiltParent()
        {
            objectManager.TiltTarget(KinematicsManager.GetPartParent(objectManager.CurrentTarget), objectManager.SecondaryTargetColor);
        }

        public void OnTiltAxisReferential()
        {
            objectManager.TiltTarget(KinematicsManager.GetPartAxisReferential(objectManager.CurrentTarget), objectManager.SecondaryTargetColor);
        }

        /// <summary>
        /// Mass is parsed as a double, unlike most fields here. On a failed parse the field keeps
        /// the typed text, because no refresh follows.
        /// </summary>
        public void OnSetMassValue()
        {
            if (Double.TryParse(massValue.text, numberStyle, cultureInfo, out var value))
            {
                RigidBodyManager.SetMassValue(objectManager.CurrentTarget, value);
            }
        }

        /// <summary>
        /// Reads the checkbox state at call time, so the callback must fire after the toggle has
        /// changed.
        /// </summary>
        public void OnSetMassUse()
        {
            RigidBodyManager.SetWeightEnabled(objectManager.CurrentTarget, massCheckbox.isOn);
        }

        /// <summary>
        /// Returns when the prefab has no persistence panel, because the checkbox is null in that
        /// case.
        /// </summary>
        public void OnSetPersistenceUse()
        {
            if (persistencePanel == null)
            {
                return;
            }

            RigidBodyManager.SetPersistenceUse(objectManager.CurrentTarget, persistenceCheckbox.isOn);
        }

        /// <summary>
        /// Writes the value only. Whether damping applies is a separate flag set by
        /// OnSetDampingUse.
        /// </summary>
        public void OnSetTransDampingValue()
        {
            if (Double.TryParse(weldableTranslationDampingValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetTranslationDampingValue(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetRotDampingValue()
        {
            if (Double.TryParse(weldableRotationDampingValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetRotationDampingValue(objectManager.CurrentTarget, value);
            }
        }
        public void OnSetDampingUse()
        {
            KinematicsManager.SetTargetDampingUse(objectManager.CurrentTarget, weldableDampingCheckbox.isOn);
        }

        public void OnSetWeldAtStart()
        {
            KinematicsManager.SetTargetWeldAtStart(objectManager.CurrentTarget, weldableWeldAtStartCheckbox.isOn);
        }
        /// <summary>
        /// Shares its setter with OnSetRotDampingValue, so the ball and weldable fields edit one
        /// stored value.
        /// </summary>
        public void OnSetBallRotDampingValue()
        {
            if (Double.TryParse(ballRotationDampingValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetRotationDampingValue(objectManager.CurrentTarget, value);
            }
        }
        /// <summary>
        /// Components are passed unscaled, exactly as typed, and none of the three is applied
        /// unless all parse.
        /// </summary>
        public void OnSetAxis()
        {
            if (float.TryParse(axisXValue.text, numberStyle, cultureInfo, out var x)
                && float.TryParse(axisYValue.text, numberStyle, cultureInfo, out var y)
                && float.TryParse(axisZValue.text, numberStyle, cultureInfo, out var z))
            {
                KinematicsManager.SetTargetAxis(objectManager.CurrentTarget, new Vector3(x, y, z));
            }
        }

        /// <summary>
        /// Reverses the display scaling: typing 250 stores 0.25 once divided by distanceUnit
        /// (1000).
        /// </summary>
        public void OnSetAxisCenter()
        {
            if (float.TryParse(axisCenterXValue.text, numberStyle, cultureInfo, out var x)
                && float.TryParse(axisCenterYValue.text, numberStyle, cultureInfo, out var y)
                && float.TryParse(axisCenterZValue.text, numberStyle, cultureInfo, out var z))
            {
                KinematicsManager.SetTargetAxisCenter(objectManager.CurrentTarget, new Vector3(x, y, z) / distanceUnit);
            }
        }

        /// <summary>
        /// Unscaled, to match how RefreshAxisParamsHingePanel displays it. HELICAL parts use this
        /// path as well.
        /// </summary>
        public void OnSetAxisMinValueHinge()
        {
            if (float.TryParse(axisMinValueHinge.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetAxisMinValue(objectManager.CurrentTarget, value);
            }
        }

        /// <summary>
        /// Divided by distanceUnit to match the scaled prismatic display, so "-20" becomes -0.02.
        /// </summary>
        public void OnSetAxisMinValuePrismatic()
        {
            if (float.TryParse(axisMinValuePrismatic.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetAxisMinValue(objectManager.CurrentTarget, value / distanceUnit);
            }
        }

        public void OnSetAxisMinUse()
        {
            KinematicsManager.SetTargetAxisMinUse(objectManager.CurrentTarget, axisMinCheckbox.isOn);
        }

        /// <summary>
        /// Unscaled, like the hinge minimum.
        /// </summary>
        public void OnSetAxisMaxValueHinge()
        {
            if (float.TryParse(axisMaxValueHinge.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetAxisMaxValue(objectManager.CurrentTarget, value);
            }
        }

        /// <summary>
        /// Scaled back the same way as the prismatic minimum.
        /// </summary>
        public void OnSetAxisMaxValuePrismatic()
        {
            if (float.TryParse(axisMaxValuePrismatic.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetAxisMaxValue(objectManager.CurrentTarget, value / distanceUnit);
            }
        }

        public void OnSetAxisMaxUse()
        {
            KinematicsManager.SetTargetAxisMaxUse(objectManager.CurrentTarget, axisMaxCheckbox.isOn);
        }

        /// <summary>
        /// Stored unscaled. The value is independent of the damping-use checkbox.
        /// </summary>
        public void OnSetAxisDampingValue()
        {
            if (float.TryParse(axisDampingValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetAxisDampingValue(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetAxisDampingUse()
        {
            KinematicsManager.SetTargetAxisDampingUse(objectManager.CurrentTarget, axisDampingCheckbox.isOn);
        }

        /// <summary>
        /// Stored unscaled. The value is independent of the friction-use checkbox.
        /// </summary>
        public void OnSetAxisFrictionValue()
        {
            if (float.TryParse(axisFrictionValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetAxisFrictionValue(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetAxisFrictionUse()
        {
            KinematicsManager.SetTargetAxisFrictionUse(objectManager.CurrentTarget, axisFrictionCheckbox.isOn);
        }

        /// <summary>
        /// The lead is stored as typed, with no distanceUnit scaling, unlike the prismatic limits.
        /// </summary>
        public void OnSetHelicalLeadValue()
        {
            if (float.TryParse(helicalLeadValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetHelicalLead(objectManager.CurrentTarget, value);
            }
        }

        /// <summary>
        /// Casts the dropdown index straight to mapped_joint_type, so index n selects the enum
        /// member whose value is n.
        /// </summary>
        public void OnSetMappingType()
        {
            KinematicsManager.SetTargetMappingType(objectManager.CurrentTarget, (mapped_joint_type)mappingType.value);
        }

        /// <summary>
        /// Failed parses are ignored, as in the other numeric setters.
        /// </summary>
        public void OnSetMappingScale()
        {
            if (float.TryParse(mappingScaleValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetMappingScale(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetMappingOffset()
        {
            if (float.TryParse(mappingOffsetValue.text, numberStyle, cultureInfo, out var value))
            {
                KinematicsManager.SetTargetMappingOffset(objectManager.CurrentTarget, value);
            }
        }

        /// <summary>
        /// Passes the stored controlling joint, read fresh from KinematicsManager, to TiltTarget
        /// with the secondary target color, like the parent and axis-referential variants.
        /// </summary>
        public void OnTiltMappingJoint()
        {
            objectManager.TiltTarget(KinematicsManager.GetPartMappingControllingJoint(objectManager.CurrentTarget), objectManager.SecondaryTargetColor);
        }
    }
}
