/*
 * Shows a None or Valid panel each time the player manager reports a refresh. It also forwards the
 * apply-efforts toggle and the sole-size dropdown to every non-null wrench held in its two sole
 * slots.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
	public class MoticonPopup : Popup
	{
		private PlayerManager playerManager;

		private MoticonExternalWrench[] soleWrenches = new MoticonExternalWrench[2];

		public RectTransform[] soleCops = new RectTransform[2];
		public RectTransform[] soleBoxes = new RectTransform[2];
		public Text[] forceTexts = new Text[2];
		private RawImage[] soleCopImages = new RawImage[2];

		private GameObject nonePanel;
		private GameObject validPanel;

		public Toggle applyEffortsToggle;
		public Dropdown soleSizeDropdown;

		private float maxForce = 600f;

		/// <summary>
		/// soleCops is filled in the inspector, and each entry must carry a RawImage, which is
		/// fetched once here.
		/// </summary>
		private void Awake()
		{
			playerManager = GameObject.FindObjectOfType<PlayerManager>();
			nonePanel = transform.Find("None").gameObject;
			validPanel = transform.Find("Valid").gameObject;
			for (int i = 0; i < 2; i++)
			{
				soleCopImages[i] = soleCops[i].GetComponent<RawImage>();
			}
		}
		
		/// <summary>
		/// The subscription is held only while the popup is enabled, and the refresh on enable
		/// covers changes that happened while it was disabled.
		/// </summary>
		private void OnEnable()
		{
			playerManager.PlayerRefreshed += RefreshSoles;
			RefreshSoles();
		}

		private void OnDisable()
		{
			playerManager.PlayerRefreshed -= RefreshSoles;
		}

		private void RefreshSoles()
		{
			bool valid = false;
			nonePanel.SetActive(!valid);
			validPanel.SetActive(valid);		
		}

		private void Update()
		{	
		}

		public void OnApplyEfforts()
		{
			bool apply = applyEffortsToggle.isOn;

			for (int i = 0; i < soleWrenches.Length; i++)
			{
				if (soleWrenches[i] == null)
					continue;
	
				soleWrenches[i].enabled = apply;
			}
		}

		public void OnSwitchSoleSize()
		{
			// The dropdown's selected index is cast to the enum, so the option order must follow
			// the enum's declaration order.
			MoticonExternalWrench.MoticonSoleSize size = (MoticonExternalWrench.MoticonSoleSize)soleSizeDropdown.value;

			for (int i = 0; i < soleWrenches.Length; i++)
			{
				if (soleWrenches[i] == null)
					continue;
			
				soleWrenches[i].soleSize = size;
			}
		}
	}
}
