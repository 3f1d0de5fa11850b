/*
 * Drives a popup that shows tool-center-point monitoring values. Awake resolves every panel and
 * Text field from the prefab hierarchy by child name. OnEnable selects index 1 and shows either
 * the none panel or the valid panel, and the scroll handlers step a 1-based current index within
 * 1..TcpMonitorsLength, refreshing the panels after each move. Update calls RefreshContent every
 * frame. The cached Text fields are the display slots for linear and angular velocity, force and
 * twist components.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
	public class URMonitorPopup : Popup
	{
		ObjectManager		objectManager;

		Text				targetName;

		GameObject			nonePanel;

		GameObject			validPanel;
		GameObject			tcpPanel;

		GameObject			linearVelocityPanel;
		GameObject			angularVelocityPanel;

		Text				linearValueX;
		Text				linearValueY;
		Text				linearValueZ;
		Text				angularValueX;
		Text				angularValueY;
		Text				angularValueZ;

		Text				forceNorm;
		Text				forceValueX;
		Text				forceValueY;
		Text				forceValueZ;
		Text				twistValueX;
		Text				twistValueY;
		Text				twistValueZ;

		GameObject			closeButton;

		[SerializeField]
		[HideInInspector]
		int					currentIndex = 1;

		int TcpMonitorsLength
		{
			get
			{
				return 0;
			}
		}

		//Unity

		void Awake()
		{
			objectManager = FindObjectOfType<ObjectManager>();
			// Each Find below expects these exact child names; a missing one makes Find return
			// null, and the following .gameObject or GetComponent access throws, leaving later
			// fields unset.
			GameObject container = transform.Find("Container").gameObject;
			targetName = container.transform.Find("Target").GetComponentInChildren<Text>();
			nonePanel = container.transform.Find("None").gameObject;			
			validPanel = container.transform.Find("Valid").gameObject;
			tcpPanel = validPanel.transform.Find("TCP").gameObject;
			linearVelocityPanel = tcpPanel.transform.Find("LinearVelocity").gameObject;
			angularVelocityPanel = tcpPanel.transform.Find("AngularVelocity").gameObject;
			GameObject forceNormPanel = tcpPanel.transform.Find("ForceNorm").gameObject;
			GameObject forceValuePanel = tcpPanel.transform.Find("ForceIndicator").gameObject;
			GameObject twistValuePanel = tcpPanel.transform.Find("TwistIndicator").gameObject;

			// In each indicator panel, every axis value sits two levels down, under aroundX,
			// aroundY or aroundZ and then a child named Value.
			linearValueX = linearVelocityPanel.transform.Find("aroundX").Find("Value").GetComponent<Text>();
			linearValueY = linearVelocityPanel.transform.Find("aroundY").Find("Value").GetComponent<Text>();
			linearValueZ = linearVelocityPanel.transform.Find("aroundZ").Find("Value").GetComponent<Text>();
			angularValueX = angularVelocityPanel.transform.Find("aroundX").Find("Value").GetComponent<Text>();
			angularValueY = angularVelocityPanel.transform.Find("aroundY").Find("Value").GetComponent<Text>();
			angularValueZ = angularVelocityPanel.transform.Find("aroundZ").Find("Value").GetComponent<Text>();

			forceNorm = forceNormPanel.transform.Find("Value").GetComponent<Text>();
			forceValueX = forceValuePanel.transform.Find("aroundX").Find("Value").GetComponent<Text>();
			forceValueY = forceValuePanel.transform.Find("aroundY").Find("Value").GetComponent<Text>();
			forceValueZ = forceValuePanel.transform.Find("aroundZ").Find("Value").GetComponent<Text>();
			twistValueX = twistValuePanel.transform.Find("aroundX").Find("Value").GetComponent<Text>();
			twistValueY = twistValuePanel.transform.Find("aroundY").Find("Value").GetComponent<Text>();
			twistValueZ = twistValuePanel.transform.Find("aroundZ").Find("Value").GetComponent<Text>();

			closeButton = transform.Find("CloseButton").gameObject;
		}

		void OnEnable()
		{
			SetCurrent(1);		// by default select the first controller
			RefreshPanels();
		}

		void RefreshPanels()
		{
			// The valid and none panels exclude each other: exactly one is active after this runs.
			bool isValid = TcpMonitorsLength > 0;
			
			nonePanel.SetActive(!isValid);
			validPanel.SetActive(isValid);
			targetName.text = "UR module not available";
		}

		public void OnScrollDown()
		{
			// The lower bound is 1, so a scroll at index 1 is ignored rather than wrapping.
			if (currentIndex <= 1)
				return;

			SetCurrent(currentIndex - 1);
			RefreshPanels();
		}

		public void OnScrollUp()
		{
			// The upper bound is the monitor count; at index 3 of 3 nothing happens.
			if (currentIndex >= TcpMonitorsLength)
				return;

			SetCurrent(currentIndex + 1);
			RefreshPanels();
		}

		protected bool SetCurrent(int index)
		{
			bool ret = SetCurrentInternal(index);
			// currentIndex is stored even when SetCurrentInternal reports failure, so the scroll
			// bounds track the requested index, not a confirmed one.
			currentIndex = index;
			return ret;
		}

		bool SetCurrentInternal(int index)
		{
			return false;
		}

		void RefreshContent()
		{
		}

		/// <summary>
		/// Runs every frame while the popup is active, so RefreshContent has to stay cheap.
		/// </summary>
		void Update()
		{
			RefreshContent();
		}
	}
}
