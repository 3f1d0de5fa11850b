/*
 * Shows and edits the controller of the joint selected through ObjectManager, using
 * KinematicsManager calls. Each refresh reads the target, the selection mode and the controller
 * state, then rebuilds which panels are visible and what every field shows. Target and
 * selection-mode events trigger that refresh while the popup is enabled. Prismatic position and
 * velocity values are multiplied by distanceUnit for display and divided by it on input, while
 * hinge values and gains pass through unchanged. Value handlers parse with the invariant culture,
 * ignore text that does not parse, and do not refresh the panel.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;
using UnityEngine.Analytics;

using xde_types.core;
using xde_types.scene;
using RalmeTor.Extension;
using RalmeTor.Core;
using RalmeTor.Core.Converter;
using RalmeTor.Api;

namespace RalmeTor.Studio.UI
{
    public class ControllerPopup : Popup
    {
        ObjectManager objectManager;
        GameObject targetPanel;
        GameObject controllerPanel;
        GameObject controllerNonePanel;
        GameObject controllerValidPanel;
        GameObject controllerPositionPanel;
        GameObject controllerPositionHingePanel;
        GameObject controllerPositionPrismaticPanel;
        GameObject controllerVelocityPanel;
        GameObject controllerVelocityHingePanel;
        GameObject controllerVelocityPrismaticPanel;

        Text targetName;
        Text targetInfo;

        Dropdown controllerMode;
        InputField desiredPositionValueHinge;
        InputField desiredPositionValuePrismatic;
        InputField proportionalGainValue;
        InputField desiredVelocityValueHinge;
        InputField desiredVelocityValuePrismatic;
        InputField derivedGainValue;

        GameObject closeButton;

        /// <summary>
        /// Display factor for prismatic values. A stored 0.25 shows as "250", and typing "250"
        /// stores 0.25.
        /// </summary>
        float distanceUnit = 1000f;
        /// <summary>
        /// NumberStyles.Number with the invariant culture accepts a sign, surrounding spaces, ","
        /// group separators and a "." decimal point, but no exponent, so "1,500.5" parses and "1e3"
        /// is rejected. Values are written with the same culture, so a displayed value parses back
        /// as written.
        /// </summary>
        NumberStyles numberStyle = NumberStyles.Number;
        CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// Resolves every widget once by its child path. A path that does not match the hierarchy
        /// makes Find return null, and the chained call then throws.
        /// </summary>
        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            targetPanel = transform.Find("Target").gameObject;
            controllerPanel = transform.Find("Controller").gameObject;
            controllerNonePanel = controllerPanel.transform.Find("ControllerNone").gameObject;
            controllerValidPanel = controllerPanel.transform.Find("ControllerValid").gameObject;
            controllerPositionPanel = controllerValidPanel.transform.Find("ControllerPosition").gameObject;
            controllerPositionHingePanel = controllerPositionPanel.transform.Find("Hinge").gameObject;
            controllerPositionPrismaticPanel = controllerPositionPanel.transform.Find("Prismatic").gameObject;
            controllerVelocityPanel = controllerValidPanel.transform.Find("ControllerVelocity").gameObject;
            controllerVelocityHingePanel = controllerVelocityPanel.transform.Find("Hinge").gameObject;
            controllerVelocityPrismaticPanel = controllerVelocityPanel.transform.Find("Prismatic").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            controllerMode = controllerValidPanel.transform.Find("ControllerMode").GetComponent<Dropdown>();

            desiredPositionValueHinge = controllerPositionHingePanel.transform.Find("DesiredPositionValueHinge").GetComponent<InputField>();
            desiredPositionValuePrismatic = controllerPositionPrismaticPanel.transform.Find("DesiredPositionValuePrismatic").GetComponent<InputField>();
            proportionalGainValue = controllerPositionPanel.transform.Find("ProportionalGainValue").GetComponent<InputField>();

            desiredVelocityValueHinge = controllerVelocityHingePanel.transform.Find("DesiredVelocityValueHinge").GetComponent<InputField>();
            desiredVelocityValuePrismatic = controllerVelocityPrismaticPanel.transform.Find("DesiredVelocityValuePrismatic").GetComponent<InputField>();
            derivedGainValue = controllerVelocityPanel.transform.Find("DerivedGainValue").GetComponent<InputField>();

            closeButton = transform.Find("CloseButton").gameObject;
        }

        void OnEnable()
        {
            // OnDisable removes both subscriptions, so the handlers only run while the popup is
            // enabled.
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        void RefreshSelectionMode()
        {
            RefreshPanels();
            // Rebuilds the panels first, then passes true to the base FreezeMenu whenever the
            // selection mode is not MAIN.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        void RefreshPanels()
        {
            // The close button is shown only in MAIN selection mode.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
        }

        void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            RefreshTargetPanel(target, selectionMode);
            RefreshControllerPanel(target, selectionMode);
        }

        void RefreshTargetPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Normal selection : display info of target
            if (selectionMode == ObjectManager.SelectionMode.MAIN)
            {
                targetPanel.SetActive(target != null);

                targetName.text = target == null ? "" : target.name;
                // The warning shows whenever IsPartUnitJoint returns false for the target, and the
                // text is cleared otherwise.
                targetInfo.text = KinematicsManager.IsPartUnitJoint(target) ? "" : "Target must be either REVOLUTE or PRISMATIC to enable controller functionalities";
            }
            else
            {
                // Outside MAIN mode the panel is forced visible, and its texts keep whatever the
                // last MAIN refresh wrote.
                targetPanel.SetActive(true);
            }
        }

        void RefreshControllerPanel(Transform target, ObjectManager.SelectionMode selectionMode)
        {
            // Normal selection : display controller of target
            if (selectionMode == ObjectManager.SelectionMode.MAIN)
            {
                // The whole controller panel follows the joint test, while the None and Valid
                // sub-panels follow whether a valid controller exists.
                controllerPanel.SetActive(KinematicsManager.IsPartUnitJoint(target));

                XdeUnitJointPDController controller;
                bool available = KinematicsManager.IsPartControllerValid(target, out controller);

                controllerNonePanel.SetActive(!available);
                controllerValidPanel.SetActive(available);

                coupling_mode mode = KinematicsManager.GetPartControllerMode(target);

                controllerMode.value = (int)mode;

                // POSITION_VELOCITY shows both the position and velocity groups. Each group
                // carries its own gain field.
                controllerPositionPanel.SetActive(mode == coupling_mode.POSITION || mode == coupling_mode.POSITION_VELOCITY);
                controllerVelocityPanel.SetActive(mode == coupling_mode.VELOCITY || mode == coupling_mode.POSITION_VELOCITY);

                // Every field is filled even when its panel is hidden, and the invariant culture
                // keeps "." as the decimal mark.
                proportionalGainValue.text = KinematicsManager.GetPartControllerProportionalGain(target).ToString(cultureInfo.NumberFormat);
                derivedGainValue.text = KinematicsManager.GetPartControllerDerivedGain(target).ToString(cultureInfo.NumberFormat);

                KinematicsManager.PartType type = KinematicsManager.GetPartType(target);

                // HINGE and HELICAL share the hinge fields; a type that is neither these nor
                // PRISMATIC shows no value field.
                controllerPositionHingePanel.SetActive(type == KinematicsManager.PartType.HINGE || type == KinematicsManager.PartType.HELICAL);
                controllerPositionPrismaticPanel.SetActive(type == KinematicsManager.PartType.PRISMATIC);
                controllerVelocityHingePanel.SetActive(type == KinematicsManager.PartType.HINGE || type == KinematicsManager.PartType.HELICAL);
                controllerVelocityPrismaticPanel.SetActive(type == KinematicsManager.PartType.PRISMATIC);

                // Both the prismatic and hinge fields are written from the same value. A desired
                // position of 0.05 shows as "50" in the prismatic field and "0.05" in the hinge
                // field, and only the field for the joint type is visible.
                desiredPositionValuePrismatic.text = (distanceUnit * KinematicsManager.GetPartControllerDesiredPosition(target)).ToString(cultureInfo.NumberFormat);
                desiredVelocityValuePrismatic.text = (distanceUnit * KinematicsManager.GetPartControllerDesiredVelocity(target)).ToString(cultureInfo.NumberFormat);

                desiredPositionValueHinge.text = KinematicsManager.GetPartControllerDesiredPosition(target).ToString(cultureInfo.NumberFormat);
                desiredVelocityValueHinge.text = KinematicsManager.GetPartControllerDesiredVelocity(target).ToString(cultureInfo.NumberFormat);
            }
            // Other kind of selection : hide panel
            else
            {
                controllerPanel.SetActive(false);
            }
        }

        public void OnAddController()
        {
            // Adding, removing and changing the mode all refresh afterwards, because they change
            // which panels apply.
            KinematicsManager.AddControllerToTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnRemoveController()
        {
            KinematicsManager.RemoveControllerFromTarget(objectManager.CurrentTarget);
            RefreshPanels();
        }

        public void OnSetControllerMode()
        {
            // The cast ties the dropdown option order to the integer values of coupling_mode,
            // matching the read in RefreshControllerPanel.
            KinematicsManager.SetTargetControllerMode(objectManager.CurrentTarget, (coupling_mode)controllerMode.value);
            RefreshPanels();
        }

        public void OnSetControllerDesiredPositionHinge()
        {
            double value;
            // On a parse failure nothing is sent, and the field keeps the typed text until the
            // next refresh.
            if (double.TryParse(desiredPositionValueHinge.text, numberStyle, cultureInfo, out value))
            {
                KinematicsManager.SetTargetControllerDesiredPosition(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetControllerDesiredPositionPrismatic()
        {
            double value;
            if (double.TryParse(desiredPositionValuePrismatic.text, numberStyle, cultureInfo, out value))
            {
                // Divides by distanceUnit to undo the display scaling, so "250" stores 0.25.
                KinematicsManager.SetTargetControllerDesiredPosition(objectManager.CurrentTarget, value / distanceUnit);
            }
        }

        public void OnSetControllerDesiredVelocityHinge()
        {
            double value;
            if (double.TryParse(desiredVelocityValueHinge.text, numberStyle, cultureInfo, out value))
            {
                KinematicsManager.SetTargetControllerDesiredVelocity(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetControllerDesiredVelocityPrismatic()
        {
            double value;
            if (double.TryParse(desiredVelocityValuePrismatic.text, numberStyle, cultureInfo, out value))
            {
                // Applies the same scaling as the prismatic position: "40" stores 0.04.
                KinematicsManager.SetTargetControllerDesiredVelocity(objectManager.CurrentTarget, value / distanceUnit);
            }
        }


        public void OnSetControllerProportionalGain()
        {
            double value;
            if (double.TryParse(proportionalGainValue.text, numberStyle, cultureInfo, out value))
            {
                // Gains are sent unscaled for every joint type.
                KinematicsManager.SetTargetControllerProportionalGain(objectManager.CurrentTarget, value);
            }
        }

        public void OnSetControllerDerivedGain()
        {
            double value;
            if (double.TryParse(derivedGainValue.text, numberStyle, cultureInfo, out value))
            {
                KinematicsManager.SetTargetControllerDerivedGain(objectManager.CurrentTarget, value);
            }
        }
    }
}
