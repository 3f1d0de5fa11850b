/*
 * Switches between a preparation sub-panel and a simulation sub-panel according to the application
 * mode. It redraws on enable and on every target change while enabled. In preparation, the None or
 * Valid panel follows whether a target is selected; in simulation, it follows the painter count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
	public class PaintPopup : Popup
	{
		private ObjectManager objectManager;

		private GameObject nonePanel;
		private GameObject validPanel;

		private GameObject prepaPanel;
		private GameObject nothingPanel;
		private GameObject nozzlePanel;
		private GameObject texturePanel;

		private GameObject simuPanel;
		private GameObject idlePanel;
		private GameObject paintingPanel;

		private Text targetName;
		private Text nozzleIdTxt;
		private int nozzleId = 0;
		private Text nozzleCountTxt;
		private Toggle mobileToggle;

		/// <summary>
		/// Prepa and Simu are children of Valid. The Nothing, Nozzle and Texture panels live under
		/// Prepa, and Idle and Painting live under Simu, so each Find is made on the matching
		/// parent.
		/// </summary>
		private void Awake()
		{
			objectManager = GameObject.FindObjectOfType<ObjectManager>();
			nonePanel = transform.Find("None").gameObject;
			validPanel = transform.Find("Valid").gameObject;
			prepaPanel = validPanel.transform.Find("Prepa").gameObject;
			simuPanel = validPanel.transform.Find("Simu").gameObject;
			nothingPanel = prepaPanel.transform.Find("Nothing").gameObject;
			nozzlePanel = prepaPanel.transform.Find("Nozzle").gameObject;
			texturePanel = prepaPanel.transform.Find("Texture").gameObject;
			idlePanel = simuPanel.transform.Find("Idle").gameObject;
			paintingPanel = simuPanel.transform.Find("Painting").gameObject;
			targetName = validPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
			nozzleIdTxt = simuPanel.transform.Find("NozzleId").GetComponent<Text>();
			nozzleCountTxt = simuPanel.transform.Find("NozzleCount").GetComponent<Text>();
			mobileToggle = texturePanel.transform.Find("MobileToggle").GetComponentInChildren<Toggle>();
		}
		
		private void OnEnable()
		{
			objectManager.TargetChanged += RefreshPanels;
			RefreshPanels();
		}

		private void OnDisable()
		{
			objectManager.TargetChanged -= RefreshPanels;
		}

		/// <summary>
		/// The matching panel is filled before it is shown. In any other mode both sub-panels are
		/// hidden and None/Valid keep their last state.
		/// </summary>
		private void RefreshPanels()
		{
			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
				RefreshPrepaPanel();
			else if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION)
				RefreshSimuPanel();

			prepaPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
			simuPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION);
		}
		
		private void RefreshPrepaPanel()
		{
			Transform target = objectManager.CurrentTarget;

			nonePanel.SetActive(target == null);
			validPanel.SetActive(target != null);

			targetName.text = target == null ? "" : target.name;

			bool hasNozzle = false;
			bool hasTexture = false;
			bool mobile = false;

			// The Nothing panel is shown only when neither the nozzle panel nor the texture panel
			// is shown.
			nothingPanel.SetActive(!hasNozzle && !hasTexture);
			nozzlePanel.SetActive(hasNozzle);
			texturePanel.SetActive(hasTexture);
			mobileToggle.isOn = mobile;
		}

		private void RefreshSimuPanel()
		{
			int numPainter = 0;
			// Clamps the index to the last painter and shows it 1-based. With the count at 0, the
			// index becomes -1, the label reads "0" and the None panel is shown.
			nozzleId = Mathf.Min(nozzleId, numPainter - 1);
			nozzleIdTxt.text = (nozzleId + 1).ToString();
			nozzleCountTxt.text = numPainter.ToString();

			nonePanel.SetActive(numPainter == 0);
			validPanel.SetActive(numPainter != 0);
		}

		public void OnAddPaintNozzle()
		{
		}

		public void OnRemovePaintNozzle()
		{
		}

		public void OnAddPaintTexture()
		{

		}

		public void OnRemovePaintTexture()
		{

		}

		public void OnPaint(bool paint)
		{
		}

		public void OnSetTextureMobile()
		{
		}

		public void OnNextNozzle()
		{
		}

		public void OnPreviousNozzle()
		{
		}
	}
}
