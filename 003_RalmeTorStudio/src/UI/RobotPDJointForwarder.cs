/*
 * Drives one joint row of the PD controller popup, with a position view and a gain view. The
 * position view maps a slider running 0 to 100 linearly onto the joint's range. The gain view
 * holds a coupling toggle and Kp/Kv fields. Every edit is forwarded to the popup with this row's
 * joint index. The popup must set popup and jointIndex and call SetRigidBody before edits arrive,
 * so the range is known. Numbers are formatted and parsed with the invariant culture.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class RobotPDJointForwarder : MonoBehaviour
    {
        /// <summary>
        /// Set by the popup when it creates the row.
        /// </summary>
        public RobotPDControllerPopup popup;

        /// <summary>
        /// Index into the controller's per-joint arrays.
        /// </summary>
        public int jointIndex;

        Text jointName;
        GameObject positionPanel;
        Slider jointSlider;
        InputField jointValue;
        GameObject gainPanel;
        Toggle activeCoupling;
        InputField kpGainValue;
        InputField kvGainValue;


        readonly NumberStyles numberStyle = NumberStyles.Number;
        readonly NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;
        /// <summary>
        /// Range read from a hinge or prismatic joint; only set for those two kinds.
        /// </summary>
        float jointMin, jointMax;
        /// <summary>
        /// Keeps the slider and text handlers from re-entering each other when one updates the
        /// other's control.
        /// </summary>
        bool mutexLock;

        void Awake()
        {
            jointName = transform.Find("Name").GetComponentInChildren<Text>();
            positionPanel = transform.Find("Position").gameObject;
            jointSlider = positionPanel.transform.Find("Slider").GetComponent<Slider>();
            jointValue = positionPanel.transform.Find("Value").GetComponent<InputField>();
            gainPanel = transform.Find("Gains").gameObject;
            activeCoupling = gainPanel.transform.Find("Toggle").GetComponent<Toggle>();
            kpGainValue = gainPanel.transform.Find("KpValue").GetComponent<InputField>();
            kvGainValue = gainPanel.transform.Find("KvValue").GetComponent<InputField>();

            // Rows start in the position view.
            ShowPositionPanel();
        }

        /// <summary>
        /// Hinge joints are checked before prismatic ones; with range -90 to 90 and position 45, f
        /// = 0.75 and the slider reads 75.
        /// </summary>
        public void SetRigidBody(XdeRigidBody rb, float position, float kp, float kv)
        {            
            jointName.text = rb.name;
            kpGainValue.text = kp.ToString(numberFormat);
            kvGainValue.text = kv.ToString(numberFormat);
            XdeHingeJoint xhj = rb.GetComponent<XdeHingeJoint>();
            if (xhj != null)
            {
                jointMin = xhj.minValue;
                jointMax = xhj.maxValue;
                float f = (position - jointMin) / (jointMax - jointMin);
                jointSlider.value = f * 100;
                return;
            }
            XdePrismaticJoint xdpj = rb.GetComponent<XdePrismaticJoint>();
            if (xdpj != null)
            {
                jointMin = xdpj.minValue;
                jointMax = xdpj.maxValue;
                float f = (position - jointMin) / (jointMax - jointMin);
                jointSlider.value = f * 100;
                return;
            }
        }

        /// <summary>
        /// Uses the same mapping as SetRigidBody, with the range it stored.
        /// </summary>
        public void SetPosition(float value)
        {
            float f = (value - jointMin) / (jointMax - jointMin);
            jointSlider.value = (f * 100);
        }

        public void SetCouplingInfo(bool couplingEnabled, float kp, float kv)
        {
            activeCoupling.isOn = couplingEnabled;
            kpGainValue.text = kp.ToString(numberFormat);
            kvGainValue.text = kv.ToString(numberFormat);
        }

        public bool IsCouplingEnabled()
        {
            return activeCoupling.isOn;
        }
        public void SetCouplingEnabled(bool couplingEnabled)
        {
            activeCoupling.isOn = couplingEnabled;
        }

        public void ShowPositionPanel()
        {
            positionPanel.SetActive(true);
            gainPanel.SetActive(false);
        }

        public void ShowGainsPanel()
        {
            positionPanel.SetActive(false);
            gainPanel.SetActive(true);
        }

        public void OnSetJointProgress()
        {
            if (mutexLock)
                return;
            
            mutexLock = true;
            float f = jointSlider.value;
            // Inverse mapping: slider 25 on range -90 to 90 gives -90 + 25*180/100 = -45.
            float v = jointMin + f * (jointMax - jointMin) / 100;
            jointValue.text = v.ToString(numberFormat);
            popup.OnSetJointValue(jointIndex, v);
            mutexLock = false;
        }

        public void OnSetJointValue()
        {
            if (mutexLock)
                return;

            mutexLock = true;
            float v = 0;
            // Unparseable text leaves v at 0, which is then clamped; text "200" with a max of 90
            // becomes 90, and the field is rewritten.
            float.TryParse(jointValue.text, numberStyle, numberFormat, out v);
            if (v > jointMax)
            {
                v = jointMax;
                jointValue.text = v.ToString(numberFormat);
            }
            if (v < jointMin)
            {
                v = jointMin;
                jointValue.text = v.ToString(numberFormat);
            }
            
            // Moves the slider to match; the lock stops the slider handler from forwarding the
            // value a second time.
            float f = (v - jointMin) / (jointMax - jointMin);
            jointSlider.value = (f * 100);
            popup.OnSetJointValue(jointIndex, v);
            mutexLock = false;
        }

        public void OnSetActivation()
        {
            popup.OnSetActivation(jointIndex, activeCoupling.isOn);
        }

        public void OnSetProportionalGain()
        {
            // Unparseable text sends a gain of 0.
            float kp = 0;
            float.TryParse(kpGainValue.text, numberStyle, numberFormat, out kp);
            popup.OnSetProportionalGain(jointIndex, kp);
        }

        public void OnSetDerivedGain()
        {
            // Unparseable text sends a gain of 0.
            float kv = 0;
            float.TryParse(kvGainValue.text, numberStyle, numberFormat, out kv);
            popup.OnSetDerivedGain(jointIndex, kv);
        }
    }
}
