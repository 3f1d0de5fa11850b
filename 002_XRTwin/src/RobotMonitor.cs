/*
 * Lets the user step through the robot monitors found under the object manager's scene root. For
 * the selected monitor it edits the assigned bodies and frames, display flags, scales and limits,
 * and shows its live readings every frame. Awake finds both managers, and OnEnable subscribes to
 * target changes and calls RefreshPanels. RefreshPanels re-reads the monitors, clamps monitorId,
 * picks currentMonitor and currentDisplayer, and copies their settings into the widgets. Update
 * then reads from those two references. The UI callbacks write edits back through the control
 * manager and usually call RefreshPanels again.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Control;
using RalmeTor.Language;
using RalmeTor.Mathematics;
using RalmeTor.Robotics;
using RalmeTor.Studio;

namespace XRTwin {
	/// <summary>
	/// Panel of the robot monitor.
	/// </summary>
	public class RobotMonitor : MonoBehaviour {

		/// <summary>
		/// Both managers are looked up once in Awake, and OnEnable uses m_objectManager right away,
		/// so the scene must contain an ObjectManager.
		/// </summary>
		ObjectManager m_objectManager;
		ControlManager m_controlManager;

		/// <summary>
		/// Re-read on every RefreshPanels, so its order and length can change after monitors are
		/// added or removed; monitorId indexes into it.
		/// </summary>
		XdeControlRobotMonitor[] monitors;
		XdeControlRobotMonitor currentMonitor;

		XdeControlRobotMonitorDisplay currentDisplayer;

		/// <summary>
		/// Zero-based and shown as monitorId + 1. In PREPA mode it may equal the monitor count,
		/// which selects no monitor and shows the none panel. Outside PREPA with zero monitors it
		/// clamps to -1, so the label reads "0" and neither the none panel nor the valid panel is
		/// shown.
		/// </summary>
		int monitorId;

		[SerializeField]
		private Text m_monitorIdTxt;
		[SerializeField]
		private Text m_monitorCountTxt;

		[SerializeField]
		private GameObject m_nonePanel;
		[SerializeField]
		private GameObject m_validPanel;
		[SerializeField]
		private GameObject m_validPrepaPanel;

		[SerializeField]
		private InputField m_monitorName;

		[SerializeField]
		private Text m_rootName;
		[SerializeField]
		private Text m_effectorName;
		[SerializeField]
		private Text m_frameName;
		[SerializeField]
		private Text m_sensorName;

		[SerializeField]
		private Toggle m_manipDisplay;
		[SerializeField]
		private Toggle m_massDisplay;
		[SerializeField]
		private Toggle m_effortDisplay;
		[SerializeField]
		private Toggle m_projectedMassDisplay;
		[SerializeField]
		private Toggle m_kineticEnergyDisplay;
		[SerializeField]
		private Toggle m_toolVelocityDisplay;

		[SerializeField]
		private InputField m_manipScale;
		[SerializeField]
		private InputField m_massScale;
		[SerializeField]
		private InputField m_effortScale;
		[SerializeField]
		private InputField m_projectedMassScale;
		[SerializeField]
		private InputField m_kineticEnergyScale;
		[SerializeField]
		private InputField m_toolVelocityScale;

		[SerializeField]
		private InputField m_effortMax;
		[SerializeField]
		private InputField m_speedMax;
		[SerializeField]
		private InputField m_energyMax;

		[SerializeField]
		private Text m_kineticEnergyValue;
		[SerializeField]
		private Text m_effortValue;
		[SerializeField]
		private Text m_effectiveMassValue;
		[SerializeField]
		private Text m_toolVelocityValue;
		[SerializeField]
		private Transform m_painmapPanel;

		[SerializeField]
		private List<RawImage> m_energyImages;
		[SerializeField]
		private List<RawImage> m_forceImages;

		/// <summary>
		/// Parsing and formatting use the invariant culture, so decimals always use a dot whatever
		/// the system locale.
		/// </summary>
		NumberStyles m_numberStyle = NumberStyles.Number;
		CultureInfo m_cultureInfo = CultureInfo.InvariantCulture;

		Color m_safetyColor = Color.white;
		Color m_dangerColor = Color.red;

		/// <summary>
		/// Entry i of each threshold array belongs to the BodyParts value i and to entry i of
		/// m_energyImages and m_forceImages. Both arrays hold 12 values, and both image lists need
		/// at least 12 entries.
		/// </summary>
		float[] m_energyThresholds = { 0.23f, 0.11f, 0.84f, 2.5f, 1.6f, 2.4f, 2.6f, 1.5f, 1.3f, 0.49f, 1.9f, 0.52f };
		float[] m_forceThresholds = { 130f, 65f, 150f, 210f, 140f, 110f, 180f, 150f, 160f, 140f, 220f, 130f };

		/// <summary>
		/// MAX is not a body part; its value of 12 is the loop bound in RefreshBodyImages.
		/// </summary>
		enum BodyParts {
			SKULL,
			FACE,
			NECK,
			BACK,
			CHEST,
			ABDOMEN,
			PELVIS,
			UPPER_ARMS,
			LOWER_ARMS,
			HANDS,
			THIGHS,
			LOWER_LEGS,
			MAX
		}

		void Awake () {
			m_objectManager = FindObjectOfType<ObjectManager>();
			m_controlManager = FindObjectOfType<ControlManager>();
		}

		/// <summary>
		/// The unsubscribe in OnDisable pairs with this line, so repeated enable/disable cycles
		/// never stack handlers.
		/// </summary>
		void OnEnable () {
			m_objectManager.TargetChanged += RefreshPanels;
			RefreshPanels();
		}

		void OnDisable () {
			m_objectManager.TargetChanged -= RefreshPanels;
		}

		void Update () {
			RefreshMonitorValues();
			RefreshBodyImages();
		}

		void RefreshPanels () {
			monitors = m_objectManager.sceneObjects.GetComponentsInChildren<XdeControlRobotMonitor>();
			var count = monitors.Length;
			// Example with 3 monitors and monitorId 5: PREPA clamps to 3, the none slot, and shows
			// "4" of "3". Other modes clamp to 2, the last monitor.
			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPA) {
				monitorId = Mathf.Min(monitorId, count);
			}
			else {
				monitorId = Mathf.Min(monitorId, count - 1);
			}
			m_monitorIdTxt.text = (monitorId + 1).ToString();
			m_monitorCountTxt.text = count.ToString();
			currentMonitor = (monitorId >= 0 && monitorId < monitors.Length) ? monitors[monitorId] : null;
			// Uses Unity object truthiness, so a destroyed monitor counts as absent.
			currentDisplayer = currentMonitor ? currentMonitor.GetComponent<XdeControlRobotMonitorDisplay>() : null;
			// After the clamp above, monitorId can equal the count only in PREPA mode.
			m_nonePanel.SetActive(monitorId == monitors.Length);
			m_validPanel.SetActive(monitorId >= 0 && monitorId < monitors.Length);
			m_validPrepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPA);

			if (currentMonitor) {
				m_rootName.text = currentMonitor.model.rootBody ? currentMonitor.model.rootBody.name : "NA";
				m_effectorName.text = currentMonitor.body ? currentMonitor.body.name : "NA";
				m_frameName.text = currentMonitor.toolFrame ? currentMonitor.toolFrame.name : "NA";
				m_sensorName.text = currentMonitor.sensorFrame ? currentMonitor.sensorFrame.name : "NA";

				m_effortMax.text = currentMonitor.maxEffort.ToString(m_cultureInfo);
				// The monitor stores maxSpeed in units 1000 times larger than the field shows. For
				// example, 0.25 appears as "250", and OnSetVelocityMax divides by 1000 on the way
				// back.
				m_speedMax.text = (currentMonitor.maxSpeed * 1000f).ToString(m_cultureInfo);
				m_energyMax.text = currentMonitor.maxEnergy.ToString(m_cultureInfo);
			}

			if (currentDisplayer) {
				m_manipDisplay.isOn = currentDisplayer.manipDisplay;
				m_massDisplay.isOn = currentDisplayer.massDisplay;
				m_effortDisplay.isOn = currentDisplayer.effortDisplay;
				m_projectedMassDisplay.isOn = currentDisplayer.projectedMassDisplay;
				m_kineticEnergyDisplay.isOn = currentDisplayer.kineticEnergyDisplay;
				m_toolVelocityDisplay.isOn = currentDisplayer.toolFrameVelocityDisplay;

				m_manipScale.text = currentDisplayer.manipScale.ToString(m_cultureInfo);
				m_massScale.text = currentDisplayer.massScale.ToString(m_cultureInfo);
				m_effortScale.text = currentDisplayer.effortScale.ToString(m_cultureInfo);
				m_projectedMassScale.text = currentDisplayer.projectedMassScale.ToString(m_cultureInfo);
				m_kineticEnergyScale.text = currentDisplayer.kineticEnergyScale.ToString(m_cultureInfo);
				m_toolVelocityScale.text = currentDisplayer.toolFrameVelocityScale.ToString(m_cultureInfo);
			}

			// Runs even with no monitor selected, which clears the name field to an empty string.
			RefreshMonitorName();
		}

		void RefreshMonitorName () {
			m_monitorName.text = currentMonitor != null ? currentMonitor.name : "";
		}

		/// <summary>
		/// Values are floored to three decimals: an energy of 1.23456 becomes 1234.56, floors to
		/// 1234 and displays as 1.234. Tool velocity is multiplied by 1000 and floored but not
		/// divided back, so 0.0456 shows as "45", matching the scale of the speed limit field.
		/// Effective mass gets no danger colour.
		/// </summary>
		void RefreshMonitorValues () {
			if (currentMonitor == null) return;
			m_kineticEnergyValue.text = (Mathf.Floor((float)currentMonitor.kineticEnergy * 1000f) / 1000f).ToString(m_cultureInfo);
			m_effortValue.text = (Mathf.Floor((float)currentMonitor.effectiveEffort.magnitude * 1000f) / 1000f).ToString(m_cultureInfo);
			m_effectiveMassValue.text = (Mathf.Floor((float)currentMonitor.effectiveMass * 1000f) / 1000f).ToString(m_cultureInfo);
			m_toolVelocityValue.text = Mathf.Floor((float)currentMonitor.toolFrameVelocity.linearVelocity.magnitude * 1000f).ToString(m_cultureInfo);

			m_kineticEnergyValue.color = currentMonitor.isEnergyDangerous ? m_dangerColor : m_safetyColor;
			m_effortValue.color = currentMonitor.isEffortDangerous ? m_dangerColor : m_safetyColor;
			m_toolVelocityValue.color = currentMonitor.isSpeedDangerous ? m_dangerColor : m_safetyColor;
		}

		void RefreshBodyImages () {
			if (currentMonitor == null) return;
			// Compares the raw energy and effort magnitude with each part's threshold,
			// inclusively. With a kinetic energy of 0.5, only SKULL (0.23), FACE (0.11) and HANDS
			// (0.49) turn red. All other energy images stay white.
			for (int i = 0; i < (int)BodyParts.MAX; i++) {
				if (currentMonitor.kineticEnergy >= m_energyThresholds[i])
					m_energyImages[i].color = m_dangerColor;
				else
					m_energyImages[i].color = m_safetyColor;

				if (currentMonitor.effectiveEffort.magnitude >= m_forceThresholds[i])
					m_forceImages[i].color = m_dangerColor;
				else
					m_forceImages[i].color = m_safetyColor;
			}
		}

		#region UI CALLBACKS
		public void OnNextMonitor () {
			// && binds tighter than ||, so each mode pairs with its own bound. PREPA can advance
			// onto the none slot, PARAMETERS and EXECUTION stop at the last monitor, and any other
			// mode never advances.
			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPA && monitorId < monitors.Length ||
				ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PARAMETERS && monitorId < monitors.Length - 1 
				|| ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.EXECUTION && monitorId < monitors.Length - 1) {
				monitorId++;
				RefreshPanels();
			}
		}

		public void OnPreviousMonitor () {
			// The lower bound is 0, so the selection cannot move back past the first monitor from
			// here.
			if (monitorId > 0) {
				monitorId--;
				RefreshPanels();
			}
		}

		public void OnSetRoot () {
			if (currentMonitor == null) return;
			// The object manager's current target becomes the root. The refresh afterwards shows
			// the new name, or "NA" if none was set.
			m_controlManager.SetRobotMonitorRoot(currentMonitor, m_objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetEffector () {
			if (currentMonitor == null) return;
			m_controlManager.SetRobotMonitorEffector(currentMonitor, m_objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetFrame () {
			if (currentMonitor == null) return;
			m_controlManager.SetRobotMonitorFrame(currentMonitor, m_objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetSensor () {
			if (currentMonitor == null) return;
			m_controlManager.SetRobotMonitorSensor(currentMonitor, m_objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnTiltRoot () {
			if (currentMonitor == null) return;
			// The null-conditional chain passes null to TiltTarget when the model or its root body
			// is missing.
			m_objectManager.TiltTarget(currentMonitor.model?.rootBody?.transform);
		}

		public void OnTiltEffector () {
			if (currentMonitor == null) return;
			m_objectManager.TiltTarget(currentMonitor.body?.transform);
		}

		public void OnTiltFrame () {
			if (currentMonitor == null) return;
			m_objectManager.TiltTarget(currentMonitor.toolFrame);
		}

		public void OnTiltSensor () {
			if (currentMonitor == null) return;
			m_objectManager.TiltTarget(currentMonitor.sensorFrame);
		}

		public void OnAddMonitor () {
			// The new monitor is parented under the scene root, which is where RefreshPanels
			// searches. monitorId itself is left unchanged.
			m_controlManager.AddRobotMonitor(m_objectManager.sceneObjects.transform);
			RefreshPanels();
		}

		public void OnRemoveMonitor () {
			if (currentMonitor == null) return;
			// RefreshPanels then re-clamps monitorId against the shorter list.
			m_controlManager.RemoveRobotMonitor(currentMonitor);
			RefreshPanels();
		}

		/// <summary>
		/// Each display toggle copies its widget state into the displayer, then pushes the whole
		/// displayer through UpdateDisplayerParams.
		/// </summary>
		public void OnDisplayManip () {
			if (currentDisplayer == null) return;
			currentDisplayer.manipDisplay = m_manipDisplay.isOn;
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayMass () {
			if (currentDisplayer == null) return;
			currentDisplayer.massDisplay = m_massDisplay.isOn;
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayEffort () {
			if (currentDisplayer == null) return;
			currentDisplayer.effortDisplay = m_effortDisplay.isOn;
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayProjectedMass () {
			if (currentDisplayer == null) return;
			currentDisplayer.projectedMassDisplay = m_projectedMassDisplay.isOn;
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayKineticEnergy () {
			if (currentDisplayer == null) return;
			currentDisplayer.kineticEnergyDisplay = m_kineticEnergyDisplay.isOn;
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayToolVelocity () {
			if (currentDisplayer == null) return;
			currentDisplayer.toolFrameVelocityDisplay = m_toolVelocityDisplay.isOn;
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayManipScale () {
			if (currentDisplayer == null) return;
			// TryParse writes straight into the displayer field. When the text does not parse, the
			// field is set to 0 and that value is still pushed.
			float.TryParse(m_manipScale.text, m_numberStyle, m_cultureInfo, out currentDisplayer.manipScale);
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayMassScale () {
			if (currentDisplayer == null) return;
			float.TryParse(m_massScale.text, m_numberStyle, m_cultureInfo, out currentDisplayer.massScale);
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayEffortScale () {
			if (currentDisplayer == null) return;
			float.TryParse(m_effortScale.text, m_numberStyle, m_cultureInfo, out currentDisplayer.effortScale);
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetEffortMax () {
			if (currentMonitor == null) return;
			// Parses straight into the monitor, so unparsable text sets maxEffort to 0 before
			// UpdateMonitorParams runs.
			float.TryParse(m_effortMax.text, m_numberStyle, m_cultureInfo, out currentMonitor.maxEffort);
			m_controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetDisplayProjectedMassScale () {
			if (currentDisplayer == null) return;
			float.TryParse(m_projectedMassScale.text, m_numberStyle, m_cultureInfo, out currentDisplayer.projectedMassScale);
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayKineticEnergyScale () {
			if (currentDisplayer == null) return;
			float.TryParse(m_kineticEnergyScale.text, m_numberStyle, m_cultureInfo, out currentDisplayer.kineticEnergyScale);
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetEnergyMax () {
			if (currentMonitor == null) return;
			float.TryParse(m_energyMax.text, m_numberStyle, m_cultureInfo, out currentMonitor.maxEnergy);
			m_controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetDisplayToolVelocityScale () {
			if (currentDisplayer == null) return;
			float.TryParse(m_toolVelocityScale.text, m_numberStyle, m_cultureInfo, out currentDisplayer.toolFrameVelocityScale);
			m_controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetVelocityMax () {
			if (currentMonitor == null) return;
			// Unlike the other setters, maxSpeed changes only when parsing succeeds, so bad text
			// keeps the old limit. For example, "250" becomes 0.25.
			float speedMax = 0;
			if (float.TryParse(m_speedMax.text, m_numberStyle, m_cultureInfo, out speedMax))
				currentMonitor.maxSpeed = speedMax / 1000f;
			m_controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetMonitorName () {
			if (currentMonitor == null) return;
			// Renaming only sets the object's name and makes no control manager call.
			currentMonitor.name = m_monitorName.text;
		}
		#endregion
	}
}
