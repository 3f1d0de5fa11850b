/*
 * Connects the studio's loaders, recorder, synchronizer and managers by reacting to their events.
 * Awake looks up each collaborator with FindObjectOfType, gives the object manager's scene root to
 * the point-cloud loader and metadata manager when they have none, and fills the recorder's
 * targets. OnEnable subscribes the handlers and OnDisable removes the same set. A save, load,
 * record, replay, synchronization or CAD import start clears the selection and freezes
 * mouse-driven objects, and the end handlers run post-load checks where relevant and unfreeze
 * them. Mode changes run as one awaited sequence, and a startup load waits on a flag that a
 * one-shot PostLoadingEnded handler clears.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Threading.Tasks;

namespace RalmeTor.Studio
{
	public class ApplicationEvents: MonoBehaviour
	{
		ApplicationManager applicationManager;
		ApplicationSettings applicationSettings;
		SceneLoader sceneLoader;
		LibraryLoader libraryLoader;
		CADLoader cadLoader;
		WebLoader webLoader;
		SceneRecorder sceneRecorder;
		SceneSynchronizer sceneSynchronizer;

		ObjectManager objectManager;
		VelocityManager velocityManager;
		MouseManager mouseManager;
		PlayerManager playerManager;
		SimulationManager simulationManager;
		HistoryManager historyManager;
		ManipulatorManager manipulatorManager;
		PhysicsEngineSettings physicsEngineSettings;

		ScenarioListener scenarioListener;
		KinematicsManager kinematicsManager;
		MetadataManager metadataManager;
		DistanceManager distanceManager;
		SafetyZoneManager safetyZoneManager;
		TrackerManager trackerManager;

		RalmeTor.Core.XdeScene xdeScene;
		PclLoader pclLoader;
		ControlManager controlManager;

		/// <summary>
		/// True while a startup scene load is in progress. StartupLoadAsync sets it from the
		/// loader's return value and polls it, and StartupLoadingEnded clears it.
		/// </summary>
		bool isLoadingSceneFile;

		void Awake()
		{
			applicationManager = FindObjectOfType<ApplicationManager>();
			applicationSettings = FindObjectOfType<ApplicationSettings>();
			sceneLoader = FindObjectOfType<SceneLoader>();
			libraryLoader = FindObjectOfType<LibraryLoader>();
			cadLoader = FindObjectOfType<CADLoader>();
			webLoader = FindObjectOfType<WebLoader>();
			sceneRecorder = FindObjectOfType<SceneRecorder>();
			sceneSynchronizer = FindObjectOfType<SceneSynchronizer>();

			objectManager = FindObjectOfType<ObjectManager>();
			velocityManager = FindObjectOfType<VelocityManager>();
			mouseManager = FindObjectOfType<MouseManager>();
			playerManager = FindObjectOfType<PlayerManager>();
			simulationManager = FindObjectOfType<SimulationManager>();
			historyManager = FindObjectOfType<HistoryManager>();
			manipulatorManager = FindObjectOfType<ManipulatorManager>();
			physicsEngineSettings = FindObjectOfType<PhysicsEngineSettings>();

			scenarioListener = FindObjectOfType<ScenarioListener>();
			kinematicsManager = FindObjectOfType<KinematicsManager>();
			metadataManager = FindObjectOfType<MetadataManager>();
			distanceManager = FindObjectOfType<DistanceManager>();
			safetyZoneManager = FindObjectOfType<SafetyZoneManager>();
			trackerManager = FindObjectOfType<TrackerManager>();

			xdeScene = FindObjectOfType<Core.XdeScene>();
			pclLoader = FindObjectOfType<PclLoader>();

			// The scene root is assigned only when the field is still null, so a reference already
			// set on the component is kept.
			if (pclLoader != null && pclLoader.sceneObjects == null)
			{
				pclLoader.sceneObjects = objectManager.sceneObjects;
			}
			controlManager = FindObjectOfType<ControlManager>();

			if (metadataManager != null && metadataManager.sceneObjects == null)
			{
				metadataManager.sceneObjects = objectManager.sceneObjects;
			}

			// For the screenshots
			if (scenarioListener != null && string.IsNullOrEmpty(scenarioListener.screenshotPath))
			{
				scenarioListener.screenshotPath = ApplicationSettings.ScreenshotsFolder;
			}
				
			// Needs sceneRecorder, objectManager and playerManager, so it must come after the
			// lookups above.
			InitRecorderTargets();
		}

		void Start()
		{
			// Applies the current mode's cursor and camera rules once. PlayerChanged runs the same
			// method again later.
			UpdateMouseManager();
		}

		void OnEnable()
		{
			// Operation filters
			sceneLoader.SavingStarted += OperationStarted;
			sceneLoader.LoadingStarted += OperationStarted;
			libraryLoader.SavingStarted += OperationStarted;
			libraryLoader.LoadingStarted += OperationStarted;
			sceneRecorder.RecordStarted += OperationStarted;
			sceneRecorder.ReplayStarted += OperationStarted;
			sceneSynchronizer.SynchronizationStarted += OperationStarted;
			cadLoader.ImportStarted += OperationStarted;

			// Unfreeze mouse
			sceneLoader.SavingEnded += SceneSavingEnded;
			sceneLoader.PostLoadingEnded += ScenePostLoadingEnded;
			libraryLoader.SavingEnded += LibrarySavingEndedHandler;
			libraryLoader.PostLoadingEnded += LibraryPostLoadingEnded;
			// OperationStarted was subscribed to RecordStarted and ReplayStarted above, and
			// multicast delegates run in subscription order. A record or replay start therefore
			// clears the selection and freezes objects, then this handler unfreezes them right
			// away.
			sceneRecorder.RecordStarted += UnfreezeMouseObjects;
			sceneRecorder.ReplayStarted += UnfreezeMouseObjects;
			sceneSynchronizer.SynchronizationEnded += UnfreezeMouseObjects;

			// Serialization and synchronization
			sceneSynchronizer.SynchronizationEnded += SynchronizationEnded;

			// Others
			cadLoader.PostImportEnded += CadPostImportEnded;
			applicationManager.ApplicationModeChanged += ApplicationModeChanged;
			applicationSettings.SettingsImported += SettingsImported;
			applicationSettings.PlayerSettingsImported += PlayerSettingsImported;
			playerManager.PlayerChanged += PlayerChanged;
			playerManager.PlayerRefreshed += PlayerRefreshed;
			xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
		}
		/// <summary>
		/// Removes exactly the handlers OnEnable added, so a disabled component is no longer called
		/// by collaborators that remain alive.
		/// </summary>
		void OnDisable()
		{
			// Operation filters
			sceneLoader.SavingStarted -= OperationStarted;
			sceneLoader.LoadingStarted -= OperationStarted;
			libraryLoader.SavingStarted -= OperationStarted;
			libraryLoader.LoadingStarted -= OperationStarted;
			sceneRecorder.RecordStarted -= OperationStarted;
			sceneRecorder.ReplayStarted -= OperationStarted;
			sceneSynchronizer.SynchronizationStarted -= OperationStarted;
			cadLoader.ImportStarted -= OperationStarted;

			// Unfreeze mouse
			sceneLoader.SavingEnded -= SceneSavingEnded;
			sceneLoader.PostLoadingEnded -= ScenePostLoadingEnded;
			libraryLoader.SavingEnded -= LibrarySavingEndedHandler;
			libraryLoader.PostLoadingEnded -= LibraryPostLoadingEnded;
			sceneRecorder.RecordStarted -= UnfreezeMouseObjects;
			sceneRecorder.ReplayStarted -= UnfreezeMouseObjects;
			sceneSynchronizer.SynchronizationEnded -= UnfreezeMouseObjects;

			// Serialization and synchronization
			sceneSynchronizer.SynchronizationEnded -= SynchronizationEnded;

			// Others
			cadLoader.PostImportEnded -= CadPostImportEnded;
			applicationManager.ApplicationModeChanged -= ApplicationModeChanged;
			applicationSettings.SettingsImported -= SettingsImported;
			applicationSettings.PlayerSettingsImported -= PlayerSettingsImported;
			playerManager.PlayerChanged -= PlayerChanged;
			playerManager.PlayerRefreshed -= PlayerRefreshed;
			xdeScene.SimulationStateChangedEvent -= SimulationStateChanged;
		}

		#region Events actions
		/// <summary>
		/// The bool argument is ignored, so every save end unfreezes.
		/// </summary>
		void SceneSavingEnded(bool v)
		{
			UnfreezeMouseObjects();
		}
		void LibrarySavingEndedHandler(bool v)
		{
			LibrarySavingEnded();
		}
		void ScenePostLoadingEnded()
		{
			// After a load, only the scene root keeps the manipulation filter tag and the freshly
			// loaded part is left untagged.
			sceneLoader.LoadedScenePart.tag = "Untagged";
			sceneLoader.scenePart.tag = objectManager.manipulationFilterTag;

			objectManager.CheckObjectsAfterLoad(sceneLoader.LoadedScenePart);
			velocityManager?.CheckMonitors();
			physicsEngineSettings?.CheckEngine();
			// Point-cloud databases are resolved against the loaded part and the scene file path.
			pclLoader ?.LoadPointcloudDatabases(sceneLoader.LoadedScenePart, sceneLoader.scenePath);

			// The loaded part is selected only in preparation mode. In other modes the selection
			// stays cleared from OperationStarted.
			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
			{
				objectManager.SelectTarget(sceneLoader.LoadedScenePart.transform);
			}

			mouseManager.FreezeObjects(false);
			if (manipulatorManager)
				manipulatorManager.RefreshCameraCount();

			// Every robot in the scene resyncs its joint initial positions after the load.
			foreach(var robot in FindObjectsOfType<Robots.XdeRobot>()) robot.SyncJointInitialPositions();
		}
		void LibrarySavingEnded()
		{
			objectManager.SelectTarget(libraryLoader.libraryTarget.transform);
			mouseManager.FreezeObjects(false);
		}
		void LibraryPostLoadingEnded()
		{
			// Unlike a scene load, this leaves the scene root's tag alone and selects the loaded
			// part in any mode.
			libraryLoader.LoadedScenePart.tag = "Untagged";

			objectManager.CheckObjectsAfterLoad(libraryLoader.LoadedScenePart);
			velocityManager?.CheckMonitors();
			physicsEngineSettings?.CheckEngine();
			pclLoader?.LoadPointcloudDatabases(libraryLoader.LoadedScenePart, libraryLoader.scenePath);

			objectManager.SelectTarget(libraryLoader.LoadedScenePart.transform);
			mouseManager.FreezeObjects(false);
			if (manipulatorManager)
				manipulatorManager.RefreshCameraCount();
		}
		void CadPostImportEnded()
		{
			objectManager.RefreshLODCullingThreshold();
			objectManager.CheckObjectsNames();
			objectManager.SelectTarget(cadLoader.cadPart.transform);
			mouseManager.FreezeObjects(false);
		}
		/// <summary>
		/// Outside collaboration mode, only the unfreeze runs. UnfreezeMouseObjects is also
		/// subscribed to SynchronizationEnded, so FreezeObjects(false) is called twice.
		/// </summary>
		void SynchronizationEnded()
		{
			if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.COLLABORATION)
			{
				KinematicsManager.CheckObjects();
				objectManager.RefreshLODCullingThreshold();

				// Point clouds from synchronization are loaded with an empty path, since no scene
				// file is involved.
				pclLoader?.LoadPointcloudDatabases(sceneSynchronizer.LoadedScenePart, "");
				if (manipulatorManager)
					manipulatorManager.RefreshCameraCount();
			}
			mouseManager.FreezeObjects(false);
		}
		void OperationStarted()
		{
			objectManager.UnselectTarget();
			mouseManager.FreezeObjects(true);
		}
		void UnfreezeMouseObjects()
		{
			mouseManager.FreezeObjects(false);
		}
		void SimulationStateChanged(Core.SIMULATION_STATE state)
		{
			// Only the UNPAUSING state triggers a tracker referential update. All other states are
			// ignored.
			if(state == Core.SIMULATION_STATE.UNPAUSING)
			{
				trackerManager?.UpdateTrackersReferential(playerManager.Players, objectManager.sceneObjects);
			}
		}

		/// <summary>
		/// Each await completes before the next step, so simulation is stopped and objects and
		/// players reach the new mode before recorder targets, the scenario listener and displays
		/// are updated.
		/// </summary>
		async Task ApplicationModeChanged(ApplicationManager.ApplicationMode previousMode, ApplicationManager.ApplicationMode newMode)
		{
			// Simulation control
			await simulationManager.StopSimulationAsync();

			// Applying to objects
			await objectManager.ApplicationModeChanged(previousMode, newMode);

			// Applying to players
			await playerManager.ApplicationModeChanged(previousMode, newMode);

			// Init recorder
			if (previousMode == ApplicationManager.ApplicationMode.PREPARATION || previousMode == ApplicationManager.ApplicationMode.REPORTING)
			{
				// Leaving preparation or reporting rebuilds the recorder targets after
				// playerManager has applied the new mode.
				InitRecorderTargets();
			}

			// Specific actions
			if(newMode == ApplicationManager.ApplicationMode.SIMULATION){
				simulationManager.StartSimulation();
			}
			RefreshScenarioListener(previousMode, newMode);

			// Collisions monitoring
			if (safetyZoneManager != null)
			{
				// Receives true only in simulation or reporting. Preparation and collaboration
				// pass false.
				safetyZoneManager.StartComputing(newMode == ApplicationManager.ApplicationMode.SIMULATION || newMode == ApplicationManager.ApplicationMode.REPORTING);
			}

			// Velocity
			VelocityManager.ShowVelocityDisplay(newMode != ApplicationManager.ApplicationMode.PREPARATION);

			// Collision monitoring display
			if (newMode == ApplicationManager.ApplicationMode.REPORTING)
			{
				RigidBodyManager.EnableCollisionMonitorsDisplay();
			}

			if (controlManager != null)
			{
				controlManager.ShowDisplay(newMode != ApplicationManager.ApplicationMode.PREPARATION);
			}

			// Load asset bundles
			await Task.Yield();
			await Task.Yield();
			BundleManager.LoadAssetBundles(ApplicationSettings.BundlesFolder);
		}

		#region Configurations
		void SettingsImported()
		{
			if (webLoader != null)
			{
				webLoader.webAddress = ApplicationSettings.settings.webloaderAddress;
			}
			Core.XdeBandwidthControl bandwidthControl = FindObjectOfType<Core.XdeBandwidthControl>();
			if (bandwidthControl != null)
			{
				bandwidthControl.compressionLevel = ApplicationSettings.settings.pubCompressionLevel;
				bandwidthControl.publishPeriod = ApplicationSettings.settings.pubPeriod;
			}
			if (scenarioListener != null)
			{
				scenarioListener.takePictures = ApplicationSettings.settings.asbTakePictures;
			}
		}
		/// <summary>
		/// Runs only when loadAtStart is set in the imported settings.
		/// </summary>
		async void PlayerSettingsImported()
		{
			if (ApplicationSettings.settings.loadAtStart)
			{
				await StartupLoadAsync(ApplicationSettings.settings.sceneFile, ApplicationSettings.settings.recordFile, ApplicationSettings.settings.scenesFolder);
			}
		}
		async Task StartupLoadAsync(string sceneFile, string recordFile, string scenesFolder)
		{
			// An empty result means no match. For example, when no .xbf file is found, the search
			// is repeated for .xrscene, and records fall back from .xrf to .xrreplay the same way.
			string newSceneFile = await sceneLoader.GetFirstFile(sceneFile, scenesFolder, ".xbf");
			if (newSceneFile.Length == 0)
			{
				newSceneFile = await sceneLoader.GetFirstFile(sceneFile, scenesFolder, ".xrscene");
			}
			string newRecordFile = await sceneLoader.GetFirstFile(recordFile, scenesFolder, ".xrf");
			if (newRecordFile.Length == 0)
			{
				newRecordFile = await sceneLoader.GetFirstFile(recordFile, scenesFolder, ".xrreplay");
			}

			if (sceneLoader != null && newSceneFile.Length > 0)
			{
				sceneLoader.scenePath = newSceneFile;
				// Subscribed before the load starts so the end event is not missed.
				// StartupLoadingEnded unsubscribes itself, so this runs once per startup load.
				sceneLoader.PostLoadingEnded += StartupLoadingEnded;

				// A local load is tried first and the web load only if it returns false. The
				// returned bool becomes the flag the loop below waits on.
				isLoadingSceneFile = await sceneLoader.LoadSceneObjectsAsync();
				if (!isLoadingSceneFile)
				{
					isLoadingSceneFile = await sceneLoader.LoadSceneObjectsFromWebAsync();
				}
				// Yields until StartupLoadingEnded clears the flag, so the replay below is loaded
				// only after the scene's post-load has finished.
				while (isLoadingSceneFile)
				{
					await Task.Yield();
				}
			}
			if (sceneRecorder != null && newRecordFile.Length > 0)
			{
				sceneRecorder.recordPath = newRecordFile;
				// A local replay load is tried first, with the web load as fallback when it
				// returns false.
				if (!await sceneRecorder.LoadReplaySceneAsync())
				{
					await sceneRecorder.LoadReplaySceneFromWebAsync();
				}
			}
		}
		/// <summary>
		/// ScenePostLoadingEnded was subscribed earlier in OnEnable, so the post-load checks run
		/// before this clears the flag.
		/// </summary>
		void StartupLoadingEnded()
		{
			if (sceneLoader == null)
			{
				return;
			}
			sceneLoader.PostLoadingEnded -= StartupLoadingEnded;

			isLoadingSceneFile = false;
		}
		#endregion

		void PlayerChanged()
		{
			UpdateMouseManager();
			historyManager.CheckHistory();
			if (manipulatorManager)
				manipulatorManager.RefreshCameraCount();
			if (distanceManager)
				distanceManager.CheckObjects();
			if (safetyZoneManager)
				safetyZoneManager.CheckObjects();

			// Pcl camera refresh
			if (pclLoader != null)
			{
				pclLoader.RefreshCamera();
			}
		}
		/// <summary>
		/// Rebuilds targets before reinitialising the recorder, keeping its current deserialized
		/// version and replay state.
		/// </summary>
		void PlayerRefreshed()
		{
			InitRecorderTargets();
			sceneRecorder.InitRecorder(sceneRecorder.DeserializedVersion, sceneRecorder.IsReplaying);

			// Show effort ratios GUI if needed
			if (controlManager != null)
			{
				controlManager.ShowEffortsRatios(ApplicationManager.CurrentMode != ApplicationManager.ApplicationMode.PREPARATION);
			}
		}
		#endregion
		#region Others
		void UpdateMouseManager()
		{
			mouseManager.FindMainCamera();
			// Modes without a case leave the mouse settings unchanged. For example, in simulation
			// a client player that has its own camera gets the cursor shown and mouse camera
			// movement turned off, and objects are never moved by the mouse.
			switch (ApplicationManager.CurrentMode)
			{
				case ApplicationManager.ApplicationMode.PREPARATION:
					mouseManager.showCursor = false;
					mouseManager.moveCamera = true;
					mouseManager.moveObjects = true;
					break;
				case ApplicationManager.ApplicationMode.SIMULATION:
				case ApplicationManager.ApplicationMode.COLLABORATION:
					// If the player has camera handling, let it handle the camera and display the cursor
					mouseManager.showCursor = playerManager.ClientPlayerHasCamera;
					mouseManager.moveCamera = !playerManager.ClientPlayerHasCamera;
					mouseManager.moveObjects = false;
					break;
				case ApplicationManager.ApplicationMode.REPORTING:
					mouseManager.showCursor = true;
					mouseManager.moveCamera = true;
					mouseManager.moveObjects = true;
					break;
			}
		}

		// Init targets for recording
		void InitRecorderTargets()
		{
			// Clearing first keeps repeated calls from stacking duplicates. The scene root is
			// always the first target, followed by created players in index order. With three
			// player slots where slot 1 is not created, the targets are sceneObjects,
			// players[0].player and players[2].player.
			sceneRecorder.sceneTargets.Clear();
			sceneRecorder.sceneTargets.Add(objectManager.sceneObjects);
			for (int i = 0; i < playerManager.players.Count; i++)
			{
				if (playerManager.PlayerIsCreated(i))
				{
					sceneRecorder.sceneTargets.Add(playerManager.players[i].player);
				}
			}
		}

		// ScenarioListener tools
		void RefreshScenarioListener(ApplicationManager.ApplicationMode previousMode, ApplicationManager.ApplicationMode newMode)
		{
			// The scene name is looked up by casting ApplicationManager.CurrentMode to an index
			// into ApplicationScenes.
			Scene scene = SceneManager.GetSceneByName(ApplicationManager.ApplicationScenes[(int)ApplicationManager.CurrentMode]);
			scenarioListener.RefreshScreenshotGUI(scene);

			// Entering preparation or simulation clears the scenario. Listening starts on entering
			// simulation and stops on leaving it.
			if (newMode == ApplicationManager.ApplicationMode.PREPARATION || newMode == ApplicationManager.ApplicationMode.SIMULATION)
			{
				scenarioListener.ClearScenario();
			}

			if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
			{
				scenarioListener.StartListening();
			}
			if (previousMode == ApplicationManager.ApplicationMode.SIMULATION)
			{
				scenarioListener.StopListening();
			}
		}
		#endregion
	}
}
