/*
 * Lets the user give the selected part a sliding velocity and edit its speed and direction in
 * input fields. On enable it subscribes to the ObjectManager target-change event and rebuilds the
 * panels. Every target change, add or remove ends in RefreshPanels, which first sets which panels
 * are visible and then reloads the field texts from RigidBodyManager. Edits flow the other way:
 * the input handlers parse the text with the invariant culture and write it back through
 * RigidBodyManager. The speed is divided by distanceUnit on the way back, so the shown speed and
 * the stored speed differ by that factor.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Globalization;
using RalmeTor.Core;


namespace RalmeTor.Studio.UI
{
    public class SlidingVelocityPopup : Popup
    {

        /// <summary>
        /// Scale between the stored and the shown speed: the text shows the stored value times
        /// 1000, and typed text is divided by 1000. A stored 0.002 appears as "2", and typing "2"
        /// stores 0.002.
        /// </summary>
        private float distanceUnit = 1000.0f;

        /// <summary>
        /// Accepts surrounding whitespace, a decimal point, a sign at either end and thousands
        /// separators, but no exponent. With the invariant culture "1,250.5" parses to 1250.5,
        /// while "1e3" is rejected.
        /// </summary>
        System.Globalization.NumberStyles numberStyle =
                System.Globalization.NumberStyles.AllowLeadingWhite |
                System.Globalization.NumberStyles.AllowTrailingWhite |
                System.Globalization.NumberStyles.AllowDecimalPoint |
                System.Globalization.NumberStyles.AllowLeadingSign |
                System.Globalization.NumberStyles.AllowTrailingSign |
                System.Globalization.NumberStyles.AllowThousands;
        private System.Globalization.CultureInfo cultureInfo =
            System.Globalization.CultureInfo.InvariantCulture;

        private System.Globalization.NumberFormatInfo formatInfo =
            System.Globalization.CultureInfo.InvariantCulture.NumberFormat;


        private ObjectManager objectManager;

        private GameObject targetPanel;
        private GameObject nonePanel;
        private GameObject validPanel;

        private Text targetName;
        private Text targetInfo;

        private InputField velocityValue;
        private InputField[] dirValues = new InputField[3];


        /// <summary>
        /// The lookups expect the child names Target, None and Valid and the nested field paths
        /// below. If a child is missing, Find returns null and the following .gameObject or
        /// GetComponent call throws.
        /// </summary>
        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            targetPanel = transform.Find("Target").gameObject;
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            velocityValue = validPanel.transform.Find("Velocity/VelocityValue").GetComponent<InputField>();

            dirValues[0] = validPanel.transform.Find("Direction/DirXValue").GetComponent<InputField>();
            dirValues[1] = validPanel.transform.Find("Direction/DirYValue").GetComponent<InputField>();
            dirValues[2] = validPanel.transform.Find("Direction/DirZValue").GetComponent<InputField>();
        }

        void OnEnable()
        {
            objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshPanels);
            RefreshPanels();
        }

        void OnDisable()
        {
            // Removing a newly built delegate still undoes the OnEnable subscription, because
            // delegate equality compares the target object and the method.
            objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshPanels);
        }

        private void RefreshPanels()
        {
            RefreshTargetPanel();
            RefreshParamsPanel();
        }


        private void RefreshTargetPanel()
        {
            Transform target = objectManager.CurrentTarget;

            bool isPhysical = KinematicsManager.IsPartPhysicalized(target);
            bool isValid = ObjectManager.IsPartValid<XdeRigidBodySlidingVelocity>(target);

            // None shows only for a physicalized part without the component, and Valid only for a
            // part that has it. A part that is not physicalized hides both and gets the message
            // below instead.
            nonePanel.SetActive(isPhysical && !isValid);
            validPanel.SetActive(isPhysical && isValid);
            targetPanel.SetActive(target != null);

            targetName.text = target == null ? "" : target.name;
            targetInfo.text = !isPhysical ? "Target must be physicalized to add a sliding velocity" : "";
        }


        private void RefreshParamsPanel()
        {
            Transform target = objectManager.CurrentTarget;
            
            float value = distanceUnit*RigidBodyManager.GetSlidingVelocity(target);
            // Casting to decimal before formatting prints plain digits instead of exponent
            // notation. The invariant format keeps '.' as the separator, which is what the parse
            // handlers expect.
            velocityValue.text = ((decimal)value).ToString(formatInfo);

            Vector3 dir = RigidBodyManager.GetSlidingDirection(target);
            dirValues[0].text = ((decimal)dir.x).ToString(formatInfo);
            dirValues[1].text = ((decimal)dir.y).ToString(formatInfo);
            dirValues[2].text = ((decimal)dir.z).ToString(formatInfo);
        }



        public void OnAddSlidingVelocity()
        {
            // Add and remove both refresh afterwards, so the None and Valid panels and the fields
            // match the new component state.
            RigidBodyManager.AddSlidingVelocity(objectManager.CurrentTarget);
            RefreshPanels();
        }


        public void OnRemoveSlidingVelocity()
        {
            RigidBodyManager.RemoveSlidingVelocity(objectManager.CurrentTarget);
            RefreshPanels();
        }


        public void OnSetVelocityValue()
        {
            float value;
            // Text that does not parse is ignored and the stored velocity stays as it was. The
            // field keeps the typed text until the next refresh.
            if (float.TryParse(velocityValue.text, numberStyle, cultureInfo, out value))
            {
                RigidBodyManager.SetSlidingVelocity(objectManager.CurrentTarget, value/distanceUnit);
            }
        }


        public void OnSetDirectionValue()
        {
            Vector3 value;
            // All three components must parse. If any one fails, nothing is written and the
            // previous direction stays.
            if (float.TryParse(dirValues[0].text, numberStyle, cultureInfo, out value.x) &&
                float.TryParse(dirValues[1].text, numberStyle, cultureInfo, out value.y) &&
                float.TryParse(dirValues[2].text, numberStyle, cultureInfo, out value.z))
            {
                RigidBodyManager.SetSlidingDirection(objectManager.CurrentTarget, value);
            }
        }





    }

}
