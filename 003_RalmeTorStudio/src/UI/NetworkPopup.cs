/*
 * Shows the scene synchronizer's progress in one of three child panels: idle, operating or
 * finished. The panel is chosen by the synchronizer's start and end events, while Update polls
 * progress, the peer list and client throughput every frame. The menu is frozen from the start
 * event until the end event. The scene, performance and peer monitors are looked up once and
 * skipped when absent, and the sync-all controls are shown only while the simulation is stopped.
 */
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
	public class NetworkPopup : Popup
	{
		/// <summary>
		/// The values double as indices into loaderStates, so Awake must add the panels in this
		/// same order.
		/// </summary>
		private enum State
		{
			IDLE,
			OPERATING,
			FINISHED
		}
		private SceneSynchronizer loader;
		private PlayerManager playerManager;
		private RalmeTor.Core.XdeScene xdeScene;
		private RalmeTor.Core.Monitoring.XdePerformancesTimerMonitor xdePerfMonitor;
		private XdeNetwork.XdePeersMonitor xdePeersMonitor;

		// loader states
		private List<GameObject> loaderStates = new List<GameObject>();
		private Text loadingMessage;
		private Text loadingMessageFinished;
		private RectTransform loadingProgressBar;
		private GameObject syncAllButton;
		private GameObject syncAllLabel;

		// Network performances
		private float NetworkMbps { get { return (xdePerfMonitor != null ? xdePerfMonitor.XsmClientMpbs : 0f); } }

		private Text peers;
		private Text clientMbps;

		private void Awake()
		{
			loader = GameObject.FindObjectOfType<SceneSynchronizer>();
			playerManager = GameObject.FindObjectOfType<PlayerManager>();
			xdeScene = GameObject.FindObjectOfType<RalmeTor.Core.XdeScene>();
			xdePerfMonitor = GameObject.FindObjectOfType<RalmeTor.Core.Monitoring.XdePerformancesTimerMonitor>();
			xdePeersMonitor = GameObject.FindObjectOfType<XdeNetwork.XdePeersMonitor>();

			loaderStates.Add(transform.Find("LoaderIdle").gameObject);
			loaderStates.Add(transform.Find("LoaderOperating").gameObject);
			loaderStates.Add(transform.Find("LoaderFinished").gameObject);

			// Loader Operating
			loadingMessage = loaderStates[(int)State.OPERATING].transform.Find("LoadingMessage").GetComponent<Text>();
			loadingProgressBar = loaderStates[(int)State.OPERATING].transform.Find("LoadingProgressBar").GetComponent<RectTransform>();

			// Loader Finished
			loadingMessageFinished = loaderStates[(int)State.FINISHED].transform.Find("LoadingMessage").GetComponent<Text>();

			// Loader Idle
			syncAllButton = loaderStates[(int)State.IDLE].transform.Find("SyncAllButton").gameObject;
			syncAllLabel = loaderStates[(int)State.IDLE].transform.Find("SyncAllLabel").gameObject;

			// Network performances
			peers = loaderStates[(int)State.IDLE].transform.Find("PeersValue").GetComponent<Text>();
			clientMbps = loaderStates[(int)State.IDLE].transform.Find("ClientMbpsValue").GetComponent<Text>();
		}

		private void OnEnable()
		{
			loader.SynchronizationStarted += SynchronizationStarted;
			loader.SynchronizationEnded += SynchronizationEnded;
			
			// The scene and the peers monitor may be absent, so their events are hooked only when
			// they were found. The synchronizer is used without a check.
			if (xdeScene != null)
				xdeScene.SimulationStateChangedEvent += RefreshSimulationState;

			if (xdePeersMonitor != null)
				xdePeersMonitor.OnPeersChanged += RefreshPeers;

			// Picks the panel from the synchronizer's current state, because a start event raised
			// while disabled was missed. A finished synchronization reopens as idle.
			if (!loader.IsWaitingOrOperating)
				SetState(State.IDLE);
			else
				SetState(State.OPERATING);
			if (xdeScene != null)
				RefreshSimulationState(xdeScene.SimulationState);
		}

		private void OnDisable()
		{
			loader.SynchronizationStarted -= SynchronizationStarted;
			loader.SynchronizationEnded -= SynchronizationEnded;
			
			if (xdeScene != null)
				xdeScene.SimulationStateChangedEvent -= RefreshSimulationState;
			
			if (xdePeersMonitor != null)
				xdePeersMonitor.OnPeersChanged -= RefreshPeers;
		}

		private void Update()
		{
			RefreshLoader();
			RefreshPeers();
			RefreshNetworkMbps();
		}

		/// <summary>
		/// Activates only the panel whose index equals the state and hides all the others.
		/// </summary>
		private void SetState(State state)
		{
			for (int i = 0; i < loaderStates.Count; i++)
			{
				if(i == (int)state)
					loaderStates[i].SetActive(true);
				else
					loaderStates[i].SetActive(false);
			}
		}

		private void SynchronizationStarted()
		{
			SetState(State.OPERATING);
			FreezeMenu(true);
		}

		private void SynchronizationEnded()
		{
			SetState(State.FINISHED);
			SetLoadingMessageFinished("Synchronization complete !\n");
			FreezeMenu(false);
		}

		private void RefreshLoader()
		{
			// The flags are checked in turn and each one sets the message, so when several are
			// true the last one checked wins. Waiting for clients leaves the bar where it was,
			// while waiting for master resets it to 0.
			if (loader.IsLoading)
			{
				SetLoadingMessage("Synchronizing Scene . . .\n");
				SetProgressBar(loader.LoadingProgress);
			}
			if (loader.IsPostLoading)
			{
				SetLoadingMessage("Synchronizing Scene . . . Post Process . . .\n");
				SetProgressBar(loader.PostLoadingProgress);
			}
			if (loader.IsSaving)
			{
				SetLoadingMessage("Synchronizing Scene . . .\n");
				SetProgressBar(loader.SavingProgress);
			}
			if (loader.IsWaitingForClients)
			{
				SetLoadingMessage("Waiting synchronization of clients . . .\n");
			}
			if (loader.IsWaitingForMaster)
			{
				SetLoadingMessage("Waiting synchronization from master . . .\n");
				SetProgressBar(0f);
			}
		}

		private void SetLoadingMessage(string message)
		{
			loadingMessage.text = message;
		}

		private void SetLoadingMessageFinished(string message)
		{
			loadingMessageFinished.text = message;
		}

		private void SetProgressBar(float progress)
		{
			// Only x is changed, so a progress of 0.5 draws the bar at half its width while y and
			// z are kept.
			Vector3 newScale = loadingProgressBar.localScale;
			newScale.x = progress;
			loadingProgressBar.localScale = newScale;
		}

		private void RefreshPeers()
		{
			// Cleared first so that an absent monitor shows nothing. Each peer is followed by the
			// separator, giving "A / B / " for two peers.
			peers.text = "";
			if (xdePeersMonitor == null)
				return;

			for(int i = 0; i < xdePeersMonitor.peerList.Length; i++)
			{
				peers.text += xdePeersMonitor.peerList[i] + " / ";
			}
		}

		private void RefreshNetworkMbps()
		{
			SetNetworkMbps(NetworkMbps);
		}

		private void SetNetworkMbps(float mbps)
		{
			// The invariant culture keeps a period as the decimal separator whatever the system
			// locale is.
			clientMbps.text = mbps.ToString(CultureInfo.InvariantCulture.NumberFormat);
		}

		private void RefreshSimulationState(RalmeTor.Core.SIMULATION_STATE state)
		{
			syncAllButton.SetActive(state == RalmeTor.Core.SIMULATION_STATE.STOPPED);
			syncAllLabel.SetActive(state == RalmeTor.Core.SIMULATION_STATE.STOPPED);
		}
		
		/// <summary>
		/// Waits for the player manager's client sync to finish before the scene sync starts.
		/// Without a player manager, the scene sync starts at once.
		/// </summary>
		public async void OnSynchronizeAllClients()
		{
			if (playerManager != null)
				await playerManager.SynchronizeAllClients();
			loader.SynchronizeAllClients();
		}

		public void OnAbortCurrentOperation()
		{
			loader.AbortSynchronization();
		}
	}
}
