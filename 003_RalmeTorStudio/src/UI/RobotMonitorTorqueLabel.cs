/*
 * Shows one joint's name and torque limit as a row in the robot monitor popup. The popup creates
 * the row and calls Init after Awake has found the Name and Value children. Edits are parsed and
 * sent to the popup for the stored body, and the tilt button forwards the same body.
 */
using System.Globalization;
using UnityEngine.UI;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
	public class RobotMonitorTorqueLabel : MonoBehaviour
	{
		private readonly NumberStyles numberStyle = NumberStyles.Number;
		private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        private RobotMonitorPopup popup;

		private XdeRigidBody body;

		private Text bodyName;
		private InputField torqueValue;

        private void Awake()
        {
			bodyName = transform.Find("Name").GetComponentInChildren<Text>();
			torqueValue = transform.Find("Value").GetComponent<InputField>();
		}

        public void Init(RobotMonitorPopup pp, XdeRigidBody rb, double torque)
        {
			popup = pp;
            body = rb;

			bodyName.text = rb.name;
			RefreshTorque(torque);
        }

		public void RefreshTorque(double torque)
		{
			// Invariant-culture formatting matches the invariant parsing in OnSetTorqueValue,
			// whatever the system locale.
			torqueValue.text = torque.ToString(cultureInfo);
		}

		public void OnSetTorqueValue()
		{
			// A text that does not parse is not sent as the limit.
			if (!float.TryParse(torqueValue.text, numberStyle | NumberStyles.AllowExponent, cultureInfo, out float val))
				return;
            popup.OnSetTorqueValue(body, val);
		}

		public void OnTiltBody()
		{
			popup.OnTiltBody(body);
		}
	}
}
