/*
 * Drives one row of the robot builder popup, binding its name label, percent slider and number
 * field to one rigid body and, for a hinge or prismatic joint, keeping slider, text and the
 * joint's initial value in step. The popup creates the row, sets popup and jointIndex, then calls
 * SetRigidBody or SetMissingRigidBody after Awake has found the widgets. Each UI handler converts
 * between slider percent and joint units, writes the joint and reports the value to the popup,
 * while a shared flag keeps the two handlers from re-entering each other.
 */
using System.Globalization;
using RalmeTor.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class RobotBuilderJointForwarder : MonoBehaviour
    {
        public RobotBuilderPopup popup;
        /// <summary>
        /// Row number set by the popup and sent back with every value change and tilt request, so
        /// the popup knows which entry the row stands for.
        /// </summary>
        public int jointIndex = 0;

        private Text jointName;
        private GameObject positionPanel;
        private Slider jointSlider;
        private InputField jointValue;

        /// <summary>
        /// Joint limits copied in SetRigidBody; both handlers use them to convert between slider
        /// percent and joint units.
        /// </summary>
        private float jointMin = 0f;
        private float jointMax;

        private XdeHingeJoint hinge = null;
        private XdePrismaticJoint prismatic = null;

        /// <summary>
        /// Set while either handler runs: writing the slider value or the text can raise the other
        /// widget's change event, and the flag makes that nested call return at once.
        /// </summary>
        private bool mutexLock = false;
        private readonly System.Globalization.NumberStyles numberStyle = NumberStyles.Number;
        /// <summary>
        /// Invariant culture, so '.' is the decimal separator for both parsing and display whatever
        /// the system locale.
        /// </summary>
        private readonly System.Globalization.NumberFormatInfo numberFormat = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;

        private void Awake()
        {
            jointName = transform.Find("Name").GetComponentInChildren<Text>();
            positionPanel = transform.Find("Position").gameObject;
            jointSlider = positionPanel.transform.Find("Slider").GetComponent<Slider>();
            jointValue = positionPanel.transform.Find("Value").GetComponent<InputField>();

            positionPanel.SetActive(true);
        }

        public void SetMissingRigidBody()
        {
            jointName.text = "Unknown rigidbody";
            jointName.color = Color.red;
            positionPanel.SetActive(false);
        }

        public void SetRigidBody(XdeRigidBody rb, float position, bool showSlider)
        {
            jointName.text = rb.name;
            jointName.color = new Color(12f / 255f, 73f / 255f, 104f / 255f, 1f);
            // Without a slider the row only labels the body, and no joint is read or written.
            positionPanel.SetActive(showSlider);
            if (showSlider == false)
            {
                return;
            }

            // Check type of joint
            XdeUnitJoint joint = rb.GetComponent<XdeUnitJoint>();
            // A hinge match returns before the prismatic cast, so in that case only hinge is
            // assigned.
            hinge = joint as XdeHingeJoint;
            if (hinge != null)
            {
                jointMin = hinge.minValue;
                jointMax = hinge.maxValue;
                // Maps the position to percent of the range: min -90, max 90, position 45 gives
                // 0.75, so the slider shows 75.
                float jointPosition = (position - jointMin) / (jointMax - jointMin);
                jointSlider.value = jointPosition * 100f;
                hinge.initialAngle = position;
                return;
            }

            prismatic = joint as XdePrismaticJoint;
            if (prismatic != null)
            {
                jointMin = prismatic.minValue;
                jointMax = prismatic.maxValue;
                float jointPosition = (position - jointMin) / (jointMax - jointMin);
                jointSlider.value = jointPosition * 100f;
                prismatic.initialPosition = position;
                return;
            }

        }

        // Methods

        public void OnSetJointProgress()
        {
            if (mutexLock)
            {
                // prevent pb with OnSetJointValue
                return;
            }
            mutexLock = true;

            float fValue = jointSlider.value;
            // Inverse of the mapping in SetRigidBody: slider 25 with a range of 0 to 2 gives 0.5.
            float fTrueValue = jointMin + fValue * (jointMax - jointMin) / 100f;
            jointValue.text = fTrueValue.ToString(numberFormat);
            popup.OnSetJointValue(jointIndex, fTrueValue);

            if (hinge != null)
            {
                hinge.initialAngle = fTrueValue;
            }
            if (prismatic != null)
            {
                prismatic.initialPosition = fTrueValue;
            }

            mutexLock = false;
        }

        public void OnSetJointValue()
        {
            if (mutexLock)
            {
                // prevent pb with OnSetJointProgress
                return;
            }
            mutexLock = true;

            // When parsing fails the out value is 0, which the clamps below then bring into the
            // joint range.
            float.TryParse(jointValue.text, numberStyle, numberFormat, out float newValue);
            // Out-of-range input is clamped and the text rewritten, so '3.5' with max 2 shows and
            // applies 2.
            if (newValue > jointMax)
            {
                newValue = jointMax;
                jointValue.text = newValue.ToString(numberFormat);
            }
            if (newValue < jointMin)
            {
                newValue = jointMin;
                jointValue.text = newValue.ToString(numberFormat);
            }
            float sliderValue = (newValue - jointMin) / (jointMax - jointMin);
            jointSlider.value = sliderValue * 100f;

            // The popup is told before the joint's own initial value is written, as in
            // OnSetJointProgress.
            popup.OnSetJointValue(jointIndex, newValue);

            if (hinge != null)
            {
                hinge.initialAngle = newValue;
            }
            if (prismatic != null)
            {
                prismatic.initialPosition = newValue;
            }

            mutexLock = false;
        }

        public void OnTiltRigidBody()
        {
            popup.OnTiltRigidBody(jointIndex);
        }

    }

}
