/*
 * Drives the popup that inspects and edits the robot monitor components found under the object
 * manager's scene objects. RefreshPanels rebuilds the selection: the monitor list, the selected
 * index, the current monitor and its display component. It then copies their settings into the
 * fields and shows the panels that fit the application mode. It runs on enable, whenever the
 * object manager's target changes, and after each edit that changes the monitor set, its links or
 * the export state. Update pushes live values every frame: readouts colored by the monitor's
 * danger flags, and a body map of energy and force images that turn red past per-part thresholds.
 * Field handlers write parsed values back to the monitor or displayer and ask the control manager
 * to apply them, and torque rows report edits back through OnSetTorqueValue.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Control;
using RalmeTor.Core;
using Debug = UnityEngine.Debug;

namespace RalmeTor.Studio.UI
{
	public class RobotMonitorPopup : Popup
	{
		private ObjectManager objectManager;

		private ControlManager controlManager;
		
		/// <summary>
		/// Each value indexes energyImages, forceImages and both threshold arrays in the same
		/// order; MAX is the count of parts (12), not a part.
		/// </summary>
		private enum BodyParts
		{
			SKULL = 0, FACE, NECK, BACK, CHEST, ABDOMEN, PELVIS,
			UPPER_ARMS, LOWER_ARMS, HANDS, THIGHS, LOWER_LEGS, MAX
		};

		private XdeControlRobotMonitor[] monitors;

		private XdeControlRobotMonitor currentMonitor;

		private XdeControlRobotMonitorDisplay currentDisplayer;

		/// <summary>
		/// Index into monitors. In preparation mode it may equal monitors.Length, an extra slot
		/// that shows the None panel instead of a monitor; with no monitors outside preparation it
		/// becomes -1.
		/// </summary>
		private int monitorId;

		private Text monitorIdTxt;

		private Text monitorCountTxt;

		private GameObject nonePanel;

		private GameObject validPanel;

		private GameObject validPrepaPanel;

		private GameObject validSimuPanel;

		private GameObject torquesPanel;

		private GameObject pressurePanel;

		private InputField monitorName;

		private Text rootName;

		private Text effectorName;

		private Text frameName;

		private Text sensorName;

		private Toggle manipDisplay;
		private Toggle massDisplay;
		private Toggle effortDisplay;
		private Toggle projectedMassDisplay;
		private Toggle kineticEnergyDisplay;
		private Toggle toolVelocityDisplay;

		private InputField manipScale;
		private InputField massScale;
		private InputField effortScale;
		private InputField projectedMassScale;
		private InputField kineticEnergyScale;
		private InputField toolVelocityScale;

		private InputField effortMax;
		private InputField speedMax;
		private InputField energyMax;
		private InputField pressureMax;
		private InputField pressureArea;

		private Text kineticEnergyValue;
		private Text effortValue;
		private Text effectiveMassValue;
		private Text toolVelocityValue;
		private Text pressureValue;

		private GameObject isExportingPanel;

		private GameObject isNotExportingPanel;

		private InputField exportFile;

		private NumberStyles numberStyle = NumberStyles.Number;

		private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		private Color safetyColor = Color.white;

		private Color dangerColor = Color.red;

		private List<RawImage> energyImages = new List<RawImage>();

		private List<RawImage> forceImages = new List<RawImage>();

		public GameObject torqueLabelPrefab;
		private List<GameObject> torqueLabels = new List<GameObject>();

		public enum Panel
		{
			Main,
			Pressure,
			Torques,
		}

		/// <summary>
		/// Holds an int value of Panel; OnShowTorques cycles it and RefreshPanels shows the
		/// Pressure or Torques panel to match.
		/// </summary>
		private int panelId;
		/// <summary>
		/// Twelve entries each, one per BodyParts value; RefreshBodyImages compares kinetic energy
		/// and effort magnitude against the entry at the same index.
		/// </summary>
		private float[] energyThresholds = new float[] { 0.23f, 0.11f, 0.84f, 2.5f, 1.6f, 2.4f, 2.6f, 1.5f, 1.3f, 0.49f, 1.9f, 0.52f };
		private float[] forceThresholds = new float[] { 130, 65, 150, 210, 140, 110, 180, 150, 160, 140, 220, 130 };

		/// <summary>
		/// Children are looked up by fixed names. The Simu, Torques and Pressure panels are
		/// optional and looked up with null-conditionals, while the other named children are
		/// expected to exist. Awake runs before OnEnable, so every field is set before the first
		/// RefreshPanels.
		/// </summary>
		private void Awake()
		{
			objectManager = FindObjectOfType<ObjectManager>();
			controlManager = FindObjectOfType<ControlManager>();

			nonePanel = transform.Find("None").gameObject;
			validPanel = transform.Find("Valid").gameObject;
			validPrepaPanel = validPanel.transform.Find("Prepa").gameObject;
			validSimuPanel = validPanel.transform.Find("Simu")?.gameObject;
			torquesPanel = validPanel.transform.Find("Torques")?.gameObject;
			pressurePanel = validPanel.transform.Find("Pressure")?.gameObject; 

			monitorName = validPanel.transform.Find("MonitorName").gameObject.GetComponentInChildren<InputField>();
			rootName = validPanel.transform.Find("RootName").gameObject.GetComponentInChildren<Text>();
			effectorName = validPanel.transform.Find("EffectorName").gameObject.GetComponentInChildren<Text>();
			frameName = validPanel.transform.Find("FrameName").gameObject.GetComponentInChildren<Text>();
			sensorName = validPanel.transform.Find("SensorName").gameObject.GetComponentInChildren<Text>();

			manipDisplay = validPanel.transform.Find("ManipDisplay").GetComponent<Toggle>();
			massDisplay = validPanel.transform.Find("MassDisplay").GetComponent<Toggle>();
			effortDisplay = validPanel.transform.Find("EffortDisplay").GetComponent<Toggle>();
			projectedMassDisplay = validPanel.transform.Find("ProjectedMassDisplay").GetComponent<Toggle>();
			kineticEnergyDisplay = validPanel.transform.Find("KineticEnergyDisplay").GetComponent<Toggle>();
			toolVelocityDisplay = validPanel.transform.Find("ToolVelocityDisplay").GetComponent<Toggle>();

			manipScale = validPanel.transform.Find("ManipScale").GetComponent<InputField>();
			massScale = validPanel.transform.Find("MassScale").GetComponent<InputField>();
			effortScale = validPanel.transform.Find("EffortScale").GetComponent<InputField>();
			projectedMassScale = validPanel.transform.Find("ProjectedMassScale").GetComponent<InputField>();
			kineticEnergyScale = validPanel.transform.Find("KineticEnergyScale").GetComponent<InputField>();
			toolVelocityScale = validPanel.transform.Find("ToolVelocityScale").GetComponent<InputField>();

			effortMax = validPanel.transform.Find("EffortMax").GetComponent<InputField>();
			speedMax = validPanel.transform.Find("ToolVelocityMax").GetComponent<InputField>();
			energyMax = validPanel.transform.Find("KineticEnergyMax").GetComponent<InputField>();
			// pressureMax, pressureArea and pressureValue are null when there is no Pressure
			// panel, so RefreshPanels and RefreshMonitorValues check for it before writing to them.
			pressureMax = pressurePanel?.transform.Find("PressureMax").GetComponent<InputField>();
			pressureArea = pressurePanel?.transform.Find("PressureArea").GetComponent<InputField>();

			kineticEnergyValue = validPanel.transform.Find("KineticEnergyValue").GetComponent<Text>();
			effortValue = validPanel.transform.Find("EffortValue").GetComponent<Text>();
			effectiveMassValue = validPanel.transform.Find("ProjectedMassValue").GetComponent<Text>();
			toolVelocityValue = validPanel.transform.Find("ToolVelocityValue").GetComponent<Text>();
			pressureValue = pressurePanel?.transform.Find("PressureValue").GetComponent<Text>();

			var painMap = validPanel.transform.Find("PainMap");
			for (int i = 0; i < (int)BodyParts.MAX; i++)
			{
				// Images are named Image1 to Image12, so list index i matches BodyParts value i,
				// e.g. SKULL (0) uses Image1.
				energyImages.Add(painMap.transform.Find("EnergyImages/" + "Image" + (i + 1)).GetComponent<RawImage>());
				forceImages.Add(painMap.transform.Find("ForceImages/" + "Image" + (i + 1)).GetComponent<RawImage>());
			}

			monitorIdTxt = transform.Find("MonitorId").GetComponent<Text>();
			monitorCountTxt = validPanel.transform.Find("MonitorCount").GetComponent<Text>();

			isExportingPanel = validSimuPanel?.transform.Find("IsExporting")?.gameObject;
			isNotExportingPanel = validSimuPanel?.transform.Find("IsNotExporting")?.gameObject;

			exportFile = validSimuPanel?.transform.Find("FileName").GetComponent<InputField>();
		}

		/// <summary>
		/// Subscribing here and unsubscribing in OnDisable means only a visible popup reacts to
		/// target changes; the immediate refresh catches changes made while it was hidden.
		/// </summary>
		private void OnEnable()
		{
			objectManager.TargetChanged += RefreshPanels;
			RefreshPanels();
		}

		private void OnDisable()
		{
			objectManager.TargetChanged -= RefreshPanels;
		}

		private void Update()
		{
			RefreshMonitorValues();
			RefreshBodyImages();
		}

		private void RefreshPanels()
		{
			// The list is rebuilt on each call, so monitors added or removed by the control
			// manager are picked up here.
			monitors = objectManager.sceneObjects.GetComponentsInChildren<XdeControlRobotMonitor>();

			var count = monitors.Length;
			// Min only caps the index from above. With 3 monitors, preparation allows 0 to 3,
			// where 3 is the None slot, while other modes cap at 2; after a removal the index is
			// pulled back into range.
			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
			{
				monitorId = Mathf.Min(monitorId, count);
			}
			else
			{
				monitorId = Mathf.Min(monitorId, count - 1);
			}
			
			// Shown one-based, so the None slot with 3 monitors reads 4, and an index of -1 reads
			// 0.
			monitorIdTxt.text = (monitorId + 1).ToString();
			monitorCountTxt.text = count.ToString();

			if (monitorId >= 0 && monitorId < monitors.Length)
			{
				currentMonitor = monitors[monitorId];
			}
			else
			{
				currentMonitor = null;
			}

			currentDisplayer = currentMonitor ? currentMonitor.GetComponent<XdeControlRobotMonitorDisplay>() : null;

			// The None panel appears only on the extra slot; at -1 neither the None nor the Valid
			// panel is active.
			nonePanel.SetActive(monitorId == monitors.Length);
			validPanel.SetActive(monitorId >= 0 && monitorId < monitors.Length);
			validPrepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
			if (validSimuPanel != null)
			{
				validSimuPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);

				// Export state and file name are read only when a Simu panel exists, since the
				// exporting panels and file field live inside it.
				var exporting = controlManager.IsRobotMonitorExporting(currentMonitor);
				isExportingPanel.SetActive(exporting);
				isNotExportingPanel.SetActive(!exporting);
				exportFile.text = Path.GetFileNameWithoutExtension(controlManager.GetRobotMonitorExportFile(currentMonitor));
			}
			if (torquesPanel != null)
			{
				torquesPanel.SetActive(panelId == (int)Panel.Torques);
			}
			if (pressurePanel != null)
			{
				pressurePanel.SetActive(panelId == (int)Panel.Pressure);
			}

			if (currentMonitor)
			{
				// Missing links are shown as "NA" rather than left with the previous monitor's
				// names.
				rootName.text = currentMonitor.model.rootBody ? currentMonitor.model.rootBody.name : "NA";
				effectorName.text = currentMonitor.body ? currentMonitor.body.name : "NA";
				frameName.text = currentMonitor.toolFrame ? currentMonitor.toolFrame.name : "NA";
				sensorName.text = currentMonitor.sensorFrame ? currentMonitor.sensorFrame.name : "NA";

				effortMax.text = currentMonitor.maxEffort.ToString(cultureInfo);
				// The limit is shown multiplied by 1000, e.g. a stored 0.25 reads "250".
				// OnSetVelocityMax divides by 1000 to store it back.
				speedMax.text = (currentMonitor.maxSpeed * 1000).ToString(cultureInfo);
				energyMax.text = currentMonitor.maxEnergy.ToString(cultureInfo);
				if (pressurePanel != null)
				{
					pressureMax.text = currentMonitor.maxPressure.ToString(cultureInfo);
					pressureArea.text = currentMonitor.contactArea.ToString(cultureInfo);
				}
			}

			// Display settings come from a separate component on the monitor; without one the
			// toggles and scale fields keep whatever they last showed.
			if (currentDisplayer)
			{
				manipDisplay.isOn = currentDisplayer.manipDisplay;
				massDisplay.isOn = currentDisplayer.massDisplay;
				effortDisplay.isOn = currentDisplayer.effortDisplay;
				projectedMassDisplay.isOn = currentDisplayer.projectedMassDisplay;
				kineticEnergyDisplay.isOn = currentDisplayer.kineticEnergyDisplay;
				toolVelocityDisplay.isOn = currentDisplayer.toolFrameVelocityDisplay;

				manipScale.text = currentDisplayer.manipScale.ToString(cultureInfo);
				massScale.text = currentDisplayer.massScale.ToString(cultureInfo);
				effortScale.text = currentDisplayer.effortScale.ToString(cultureInfo);
				projectedMassScale.text = currentDisplayer.projectedMassScale.ToString(cultureInfo);
				kineticEnergyScale.text = currentDisplayer.kineticEnergyScale.ToString(cultureInfo);
				toolVelocityScale.text = currentDisplayer.toolFrameVelocityScale.ToString(cultureInfo);
			}

			RefreshMonitorName();
			// Torque rows are rebuilt on every refresh so they always belong to the current
			// monitor.
			RefreshTorquesPanel();
		}

		private void RefreshMonitorName()
		{
			monitorName.text = currentMonitor != null ? currentMonitor.name : "";
		}

		/// <summary>
		/// Called every frame from Update. Values are floored, not rounded, to three decimals:
		/// 1.23456 becomes floor(1234.56) / 1000 = 1.234.
		/// </summary>
		private void RefreshMonitorValues()
		{
			if (currentMonitor == null)
			{
				return;
			}

			kineticEnergyValue.text = (Mathf.Floor((float)currentMonitor.kineticEnergy * 1000) / 1000).ToString(cultureInfo);
			effortValue.text = (Mathf.Floor((float)currentMonitor.effectiveEffort.magnitude * 1000) / 1000).ToString(cultureInfo);
			effectiveMassValue.text = (Mathf.Floor((float)currentMonitor.effectiveMass * 1000) / 1000).ToString(cultureInfo);

            var filteredVelocity = currentMonitor.toolFrameVelocity;
            // Tool velocity is shown as whole thousandths with no division back, e.g. a magnitude
            // of 0.4567 reads "456", matching the ×1000 scale of the speed limit field.
            toolVelocityValue.text = Mathf.Floor((float)(filteredVelocity.linearVelocity.magnitude * 1000)).ToString(cultureInfo);

			if (pressureValue != null)
			{
				pressureValue.text = (Mathf.Floor(currentMonitor.effectivePressure * 1000) / 1000).ToString(cultureInfo);
			}

			// Colors follow the monitor's own danger flags, not a comparison made here.
			kineticEnergyValue.color = currentMonitor.isEnergyDangerous ? dangerColor : safetyColor;
			effortValue.color = currentMonitor.isEffortDangerous ? dangerColor : safetyColor;
			toolVelocityValue.color = currentMonitor.isSpeedDangerous ? dangerColor : safetyColor;
			if (pressureValue != null)
			{
				pressureValue.color = currentMonitor.isPressureDangerous ? dangerColor : safetyColor;
			}
		}

		/// <summary>
		/// Requires a monitor, the row prefab and a Torques panel; otherwise the old rows are left
		/// as they are.
		/// </summary>
		private void RefreshTorquesPanel()
		{
			if (currentMonitor == null)
			{
				return;
			}
            
            if (torqueLabelPrefab == null)
            {
				Debug.LogWarning("Missing torque label prefab in RobotMonitorPopup");
				return;
            }

            if (torquesPanel == null)
            {
				return;
            }

            var bodies = controlManager.GetRobotMonitorBodies(currentMonitor);

			var torques = controlManager.GetRobotMonitorMaxTorques(currentMonitor);

			var jointCount = bodies.Count;
			
			// DestroyImmediate removes the old rows at once, rather than at the end of the frame,
			// before the replacements are created under the same parent.
			foreach(var label in torqueLabels)
			{
				DestroyImmediate(label);
			}
			torqueLabels.Clear();
			
			for (int i = 0; i < jointCount; i++)
			{
				var go = Instantiate(torqueLabelPrefab);
				go.transform.SetParent(torquesPanel.transform, false);
				// Rows are stacked 35 units apart from y = -15, so row 0 sits at -15 and row 2 at
				// -85.
				go.transform.localPosition = new Vector3(-50, -(15 + i * 35), 0);
				go.transform.name = bodies[i].name;
				// Torque limits can be edited only in preparation mode. The rows are made while the
				// Torques panel may be hidden (its children inactive), so inactive ones are searched.
				go.GetComponentInChildren<InputField>(true).interactable = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION;

				var label = go.GetComponent<RobotMonitorTorqueLabel>();
				// The torques list is indexed alongside bodies, so it must hold at least one entry
				// per body.
				label.Init(this, bodies[i], torques[i]);
				torqueLabels.Add(go);
			}

		}

		/// <summary>
		/// Each part is checked separately. With kinetic energy 0.3, SKULL (threshold 0.23) turns
		/// red while BACK (2.5) stays white; equality also counts as danger.
		/// </summary>
		private void RefreshBodyImages()
		{
			if (currentMonitor == null)
			{
				return;
			}

			for (int i = 0; i < (int)BodyParts.MAX; i++)
			{
				if (currentMonitor.kineticEnergy >= energyThresholds[i])
				{
					energyImages[i].color = dangerColor;
				}
				else
				{
					energyImages[i].color = safetyColor;
				}

				if (currentMonitor.effectiveEffort.magnitude >= forceThresholds[i])
				{ 
					forceImages[i].color = dangerColor;
				}
				else
				{
					forceImages[i].color = safetyColor;
				}
			}
		}

		/// <summary>
		/// In preparation mode the index can step onto the None slot. In simulation and reporting
		/// it stops at the last monitor, and in a mode not listed here the button does nothing.
		/// </summary>
		public void OnNextMonitor()
		{
			if ((ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && monitorId < monitors.Length)
				|| (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION && monitorId < monitors.Length - 1)
				|| (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING && monitorId < monitors.Length - 1))
			{
				monitorId += 1;
				RefreshPanels();
			}
		}

		/// <summary>
		/// Stops at 0, so this button never produces the -1 index.
		/// </summary>
		public void OnPreviousMonitor()
		{
			if (monitorId > 0)
			{
				monitorId -= 1;
				RefreshPanels();
			}
		}

		/// <summary>
		/// The object manager's current target becomes the monitor's root. The refresh updates the
		/// shown names; the other Set handlers follow the same pattern for effector, frame and
		/// sensor.
		/// </summary>
		public void OnSetRoot()
		{
			if (currentMonitor == null)
			{
				return;
			}

			controlManager.SetRobotMonitorRoot(currentMonitor, objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetEffector()
		{
			if (currentMonitor == null)
			{
				return;
			}

			controlManager.SetRobotMonitorEffector(currentMonitor, objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetFrame()
		{
			if (currentMonitor == null)
			{
				return;
			}

			controlManager.SetRobotMonitorFrame(currentMonitor, objectManager.CurrentTarget);
			RefreshPanels();
		}

		public void OnSetSensor()
		{
			if (currentMonitor == null)
			{
				return;
			}

			controlManager.SetRobotMonitorSensor(currentMonitor, objectManager.CurrentTarget);
			RefreshPanels();
		}

		/// <summary>
		/// The null-conditionals pass null to TiltTarget when the monitor has no model or root
		/// body; the other Tilt handlers do the same for their links.
		/// </summary>
		public void OnTiltRoot()
		{
			if (currentMonitor == null)
			{
				return;
			}

			objectManager.TiltTarget(currentMonitor.model?.rootBody?.transform);
		}

		public void OnTiltEffector()
		{
			if (currentMonitor == null)
			{
				return;
			}

			objectManager.TiltTarget(currentMonitor.body?.transform);
		}

		public void OnTiltFrame()
		{
			if (currentMonitor == null)
			{
				return;
			}

			objectManager.TiltTarget(currentMonitor.toolFrame);
		}

		public void OnTiltSensor()
		{
			if (currentMonitor == null)
			{
				return;
			}

			objectManager.TiltTarget(currentMonitor.sensorFrame);
		}

		public void OnTiltBody(XdeRigidBody body)
		{
			objectManager.TiltTarget(body?.transform);
		}

		/// <summary>
		/// The new monitor is parented under the scene objects, so the refresh that follows finds
		/// it in monitors.
		/// </summary>
		public void OnAddMonitor()
		{
			controlManager.AddRobotMonitor(objectManager.sceneObjects.transform);
			RefreshPanels();
		}

		public void OnRemoveMonitor()
		{
			if (currentMonitor == null)
			{
				return;
			}

			controlManager.RemoveRobotMonitor(currentMonitor);
			RefreshPanels();
		}

		/// <summary>
		/// Each display toggle copies its state into the displayer, then UpdateDisplayerParams
		/// applies the change; the other toggle handlers follow this pattern.
		/// </summary>
		public void OnDisplayManip()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			currentDisplayer.manipDisplay = manipDisplay.isOn;
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayMass()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			currentDisplayer.massDisplay = massDisplay.isOn;
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayEffort()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			currentDisplayer.effortDisplay = effortDisplay.isOn;
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayProjectedMass()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			currentDisplayer.projectedMassDisplay = projectedMassDisplay.isOn;
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayKineticEnergy()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			currentDisplayer.kineticEnergyDisplay = kineticEnergyDisplay.isOn;
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnDisplayToolVelocity()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			currentDisplayer.toolFrameVelocityDisplay = toolVelocityDisplay.isOn;
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayManipScale()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			// The result goes straight into the displayer's field, so text that does not parse
			// sets the scale to 0 before the update is sent. The other scale and limit handlers
			// below do the same, except OnSetVelocityMax.
			float.TryParse(manipScale.text, numberStyle, cultureInfo, out currentDisplayer.manipScale);
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayMassScale()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			float.TryParse(massScale.text, numberStyle, cultureInfo, out currentDisplayer.massScale);
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayEffortScale()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			float.TryParse(effortScale.text, numberStyle, cultureInfo, out currentDisplayer.effortScale);
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetEffortMax()
		{
			if (currentMonitor == null)
			{
				return;
			}

			// Monitor limits go through UpdateMonitorParams rather than UpdateDisplayerParams,
			// since they belong to the monitor itself.
			float.TryParse(effortMax.text, numberStyle, cultureInfo, out currentMonitor.maxEffort);
			controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetPressureMax()
		{
			if (currentMonitor == null)
			{
				return;
			}

			float.TryParse(pressureMax.text, numberStyle, cultureInfo, out currentMonitor.maxPressure);
			controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetPressureArea()
		{
			if (currentMonitor == null)
			{
				return;
			}

			float.TryParse(pressureArea.text, numberStyle, cultureInfo, out currentMonitor.contactArea);
			controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetDisplayProjectedMassScale()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			float.TryParse(projectedMassScale.text, numberStyle, cultureInfo, out currentDisplayer.projectedMassScale);
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetDisplayKineticEnergyScale()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			float.TryParse(kineticEnergyScale.text, numberStyle, cultureInfo, out currentDisplayer.kineticEnergyScale);
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetEnergyMax()
		{
			if (currentMonitor == null)
			{
				return;
			}

			float.TryParse(energyMax.text, numberStyle, cultureInfo, out currentMonitor.maxEnergy);
			controlManager.UpdateMonitorParams(currentMonitor);
		}

		public void OnSetDisplayToolVelocityScale()
		{
			if (currentDisplayer == null)
			{
				return;
			}

			float.TryParse(toolVelocityScale.text, numberStyle, cultureInfo, out currentDisplayer.toolFrameVelocityScale);
			controlManager.UpdateDisplayerParams(currentDisplayer);
		}

		public void OnSetVelocityMax()
		{
			if (currentMonitor == null)
			{
				return;
			}

			// Unlike the other setters, a failed parse keeps the previous limit. A parsed "250" is
			// stored as 0.25, the inverse of the ×1000 shown by RefreshPanels.
			float max = 0;
			if (float.TryParse(speedMax.text, numberStyle, cultureInfo, out max))
			{
				currentMonitor.maxSpeed = max / 1000;
			}
			controlManager.UpdateMonitorParams(currentMonitor);
		}

		/// <summary>
		/// Only the object name changes; the control manager is not told and the panels are not
		/// refreshed.
		/// </summary>
		public void OnSetMonitorName()
		{
			if (currentMonitor == null)
			{
				return;
			}

			currentMonitor.name = monitorName.text;
		}

		/// <summary>
		/// Called by a torque row with the body it was given in Init, for the currently selected
		/// monitor.
		/// </summary>
		public void OnSetTorqueValue(XdeRigidBody body, float value)
		{
			controlManager.SetRobotMonitorMaxTorque(currentMonitor, body, value);
		}


		/// <summary>
		/// Export needs a file name; without one nothing is started. The refresh after the await
		/// switches between the exporting and not-exporting panels.
		/// </summary>
		public async void OnStartExport()
		{
			if (string.IsNullOrEmpty(controlManager.GetRobotMonitorExportFile(currentMonitor)))
			{
				return;
			}

			await controlManager.StartRobotMonitorExportAsync(currentMonitor);
			RefreshPanels();
		}

		public async void OnStopExport()
		{
			await controlManager.StopRobotMonitorExportAsync(currentMonitor);
			RefreshPanels();
		}

		/// <summary>
		/// Adds one line to the current export file, subject to the same file name check as
		/// OnStartExport.
		/// </summary>
		public async void OnWriteLine()
		{
			if (string.IsNullOrEmpty(controlManager.GetRobotMonitorExportFile(currentMonitor)))
			{
				return;
			}

			await controlManager.AddRobotMonitorExportLineAsync(currentMonitor);
			RefreshPanels();
		}

		/// <summary>
		/// Blocks on a Windows Forms dialog. It starts in the application's data folder when no
		/// file is set, otherwise in the current file's folder. CheckFileExists is off so a new
		/// file name can be typed.
		/// </summary>
		public void OnBrowseExportFile()
		{
			System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
			fileDialog.AutoUpgradeEnabled = false;
			fileDialog.RestoreDirectory = true;
			fileDialog.CheckFileExists = false;
			var exportFilePath = controlManager.GetRobotMonitorExportFile(currentMonitor);
			if (exportFilePath.Length == 0)
			{
				fileDialog.InitialDirectory = Application.dataPath;
			}
			else
			{
				fileDialog.InitialDirectory = Path.GetDirectoryName(exportFilePath);
			}
			fileDialog.Filter = "CSV files (*.csv)|*.csv";
			
			if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				controlManager.SetRobotMonitorExportFile(currentMonitor, fileDialog.FileName);
			}
			// The refresh runs even when the dialog is cancelled, so the file field shows the
			// stored name either way.
			RefreshPanels();
		}

		public void OnShowTorques()
		{
			// Steps Main, Pressure, Torques, then back to Main, e.g. (2 + 1) % 3 = 0.
			panelId = (panelId + 1) % System.Enum.GetValues(typeof(Panel)).Length;
			RefreshPanels();
		}
	}

}
