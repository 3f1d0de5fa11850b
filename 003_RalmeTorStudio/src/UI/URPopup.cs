/*
 * Manages a popup for configuring and starting a bridge to a UR controller. Awake caches panels
 * and inputs by child name. OnEnable subscribes to target, selection-mode and simulation-state
 * events, and OnDisable removes the same handlers; each of these handlers resyncs through
 * RefreshPanels or RefreshController. Bridge status flows from a process exit code through
 * URBridgeMonitor into bridgeState, and RefreshBridgeState turns a URConnectionTest value into
 * button text, button interactability and an error line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using RalmeTor.Core;
using System.Diagnostics;

namespace RalmeTor.Studio.UI
{
	public class URPopup : Popup
	{
		ObjectManager					objectManager;
		XdeScene						xdeScene;

		Text							currentValue;

		Text							countValue;

		GameObject						nonePanel;

		GameObject						validPanel;
		
		InputField						address;
		InputField						port;
		InputField						endpoint;

		Toggle							connectAtStartToggle;

		GameObject						bridgePanel;
		Button							bridgeButton;
		Text							bridgeButtonText;
		Text							bridgeStatus;

		GameObject						settingsPanel;

		GameObject						connectionPanel;

		/// <summary>
		/// Last state derived from a bridge process exit; WaitAndRefreshConnectionState reads it
		/// again after its delay.
		/// </summary>
		URConnectionTest				bridgeState;

		int ControllersLength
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
			xdeScene = FindObjectOfType<XdeScene>();

			GameObject container = transform.Find("Container").gameObject;
			currentValue = container.transform.Find("Id").GetComponent<Text>();
			countValue = container.transform.Find("Count").GetComponent<Text>();
			nonePanel = container.transform.Find("None").gameObject;
			validPanel = container.transform.Find("Valid").gameObject;

			bridgePanel = validPanel.transform.Find("Bridge").gameObject;
			bridgeButton = bridgePanel.transform.Find("ConnectionButton").GetComponent<Button>();
			bridgeButtonText = bridgePanel.transform.Find("ConnectionButton").GetComponentInChildren<Text>();
			bridgeStatus = bridgePanel.transform.Find("ConnectionError").GetComponentInChildren<Text>();

			address = validPanel.transform.Find("Address").GetComponentInChildren<InputField>();
			port = validPanel.transform.Find("Port").GetComponentInChildren<InputField>();
			endpoint = validPanel.transform.Find("EndPoint").GetComponentInChildren<InputField>();

			settingsPanel = validPanel.transform.Find("Settings").gameObject;
			connectAtStartToggle = settingsPanel.transform.Find("ConnectAtStart").GetComponent<Toggle>();

			connectionPanel = validPanel.transform.Find("Connection").gameObject;
		}

		void OnEnable()
		{
			// The XdeScene is optional and is only hooked when found, whereas objectManager is
			// used without a null check and must exist in the scene.
			if(xdeScene != null)
			{
				xdeScene.SimulationStateChangedEvent += RefreshController;
			}

			objectManager.TargetChanged += RefreshPanels;
			objectManager.SelectionModeChanged += RefreshSelectionMode;

			SetCurrent(1);		// by default select the first controller
			RefreshPanels();
		}

		void OnDisable()
		{
			// Mirrors OnEnable handler for handler, so the popup holds no subscriptions while
			// disabled.
			if (xdeScene != null)
			{
				xdeScene.SimulationStateChangedEvent -= RefreshController;
			}

			objectManager.TargetChanged -= RefreshPanels;
			objectManager.SelectionModeChanged -= RefreshSelectionMode;
		}

		void RefreshPanels()
		{
			// Panel visibility, the count label, the bridge view and, when a scene exists, the
			// controller view are all rebuilt here, so any event handler can call this alone to
			// resync the popup.
			bool isValid = ControllersLength > 0;
			
			nonePanel.SetActive(!isValid);
			validPanel.SetActive(isValid);
			countValue.text = ControllersLength.ToString();

			RefreshBridgeState(BridgeState());
			if (xdeScene != null)
				RefreshController(xdeScene.SimulationState);
		}

		public void OnScrollDown()
		{

		}

		public void OnScrollUp()
		{

		}

		protected bool SetCurrent(int index)
		{
			bool ret = SetCurrentInternal(index);
			// The Id label keeps its previous number when the selection fails.
			if (ret)
				currentValue.text = index.ToString();

			return ret;
		}

		bool SetCurrentInternal(int index)
		{
			return false;
		}

		void RefreshSelectionMode()
		{
			RefreshPanels();
			// Editing is frozen unless selection is in main mode.
			FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
		}

		void RefreshController(SIMULATION_STATE state)
		{
		}

		public void OnSwitchConnectAtStartup()
		{
		}

		public void OnSetAddress()
		{
		}

		public void OnSetPort()
		{
		}

		public void OnSetEndPoint()
		{
		}

		public async void OnStartController()
		{
			await Task.FromResult(0);
		}

		public async void OnStopController()
		{
			await Task.FromResult(0);
		}

		public void OnStartBridge()
		{
		}

		void URBridgeMonitor(object sender, EventArgs e)
		{
			// The handler has the (object, EventArgs) shape; a sender that is not a Process leaves
			// bridgeState untouched.
			Process p = sender as Process;
			if (p != null)
			{
				// Return code (negative = crash, 1 and 2 IP issues, 3 already used IP port, 4 wrong RTDE)
				bridgeState = URConnectionTest.CRASHED;
				// Traced mapping: exit 1 or 2 gives FAIL_IP, 3 gives FAIL_IP_ALREADY_USED, 4 gives
				// WRONG_RTDE_PORT, a negative code gives CRASHED, and 0 or anything above 4 gives
				// NONE, which clears the status line. Every integer hits one branch, so the
				// CRASHED assignment above is always replaced.
				int v = p.ExitCode;
				if (v == 1)
					bridgeState = URConnectionTest.FAIL_IP;
				else if (v == 2)
					bridgeState = URConnectionTest.FAIL_IP;
				else if (v == 3)
					bridgeState = URConnectionTest.FAIL_IP_ALREADY_USED;
				else if (v == 4)
					bridgeState = URConnectionTest.WRONG_RTDE_PORT;
				else if (v < 0)
					bridgeState = URConnectionTest.CRASHED;
				else
					bridgeState = URConnectionTest.NONE;

				RefreshBridgeState(bridgeState);
			}
		}

		void RefreshBridgeState(URConnectionTest state)
		{
			// Only CONNECTED skips the switch; every other state first resets the button to an
			// enabled START BRIDGE, then its case overrides parts of that.
			if (state == URConnectionTest.CONNECTED)
			{
				
				bridgeButtonText.text = "STARTED";
				bridgeButton.interactable = true;
				bridgeStatus.text = "";
			}
			else
			{
				bridgeButtonText.text = "START BRIDGE";
				bridgeButton.interactable = true;

				switch (state)
				{
					case URConnectionTest.FAIL_IP:
						bridgeStatus.text = "Cannot establish connection (wrong ip)";
						break;

					case URConnectionTest.FAIL_IP_ALREADY_USED:
						// Shown like a running bridge: the button reads STARTED and is disabled,
						// so it cannot be pressed until another state enables it again.
						bridgeButtonText.text = "STARTED";
						bridgeButton.interactable = false;
						bridgeStatus.text = "IP already in use";
						break;

					case URConnectionTest.WRONG_RTDE_PORT:
						bridgeButton.interactable = true;
						bridgeStatus.text = "Wrong RTDE port";
						break;

					case URConnectionTest.CRASHED:
						bridgeStatus.text = "Crashed";
						break;

					// NONE lands here and leaves the status line empty.
					default:
						bridgeStatus.text = "";
						break;
				}
			}
		}

        URConnectionTest BridgeState()
        {
			return URConnectionTest.NONE;
        }

        IEnumerator WaitAndRefreshConnectionState()
		{
			// Waits five seconds of scaled game time, then redraws from whatever bridgeState holds
			// at that moment, which may have changed during the wait.
			yield return new WaitForSeconds(5f);
			RefreshBridgeState(bridgeState);
		}
		enum URConnectionTest
		{
			NONE,			// Not started or crashed
			CONNECTED,		// Connected
			CRASHED,		// Not computable/detectable crash
			FAIL_IP,		// Cannot connect to target
			FAIL_IP_ALREADY_USED,	// Already connected
			WRONG_RTDE_PORT			// Remote port does not respond
		}
	}
}
