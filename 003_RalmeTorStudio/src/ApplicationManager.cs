using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System.Threading.Tasks;

using RalmeTor.Core;

namespace RalmeTor.Studio
{
	[RequireComponent(typeof(ObjectManager))]
	[RequireComponent(typeof(ApplicationSettings))]
	public class ApplicationManager : MonoBehaviour
	{
		/// <summary>
		/// Declaration order matters: each value is cast to and from an index into
		/// ApplicationScenes, so PREPARATION maps to "02_Preparation" and REPORTING to
		/// "05_Reporting".
		/// </summary>
		public enum ApplicationMode { PREPARATION, SIMULATION, COLLABORATION, REPORTING, DESIGN = PREPARATION, PREPA = PREPARATION, PARAMETERS = SIMULATION, EXECUTION = REPORTING };
		public delegate Task ApplicationModeChangedHandler(ApplicationMode previousMode, ApplicationMode newMode);
		public event ApplicationModeChangedHandler ApplicationModeChanged;

		/// <summary>
		/// Static so the mode survives the single-mode reload in LoadApplicationMode, where a new
		/// manager instance is created.
		/// </summary>
		public static ApplicationMode CurrentMode = ApplicationMode.PREPARATION;

		/// <summary>
		/// Scenes corresponding to the application modes
		/// </summary>
		public static List<string> ApplicationScenes
		{
			get
			{
				List<string> sceneList = new List<string>();
				sceneList.Add("02_Preparation");
				sceneList.Add("03_Simulation");
				sceneList.Add("04_Collaboration");
				sceneList.Add("05_Reporting");
				return sceneList;
			}
		}
		/// <summary>
		/// Starting scene
		/// </summary>
		public static string StartScene
		{
			get
			{
				return "00_StartScreen";
			}
		}
		/// <summary>
		/// Main scene that is always loaded, or root scene where all the other scenes are added additively.
		/// Main scene is always index 0. Other scenes are index > 0
		/// </summary>
		public static string MainScene
		{
			get
			{
				return "01_Main";
			}
		}

		private ApplicationSettings applicationSettings;
		private XdeScene xdeScene;
		private ApplicationStartServers applicationStartServers;

		private bool hidden = false;

		private void Awake()
		{
			applicationSettings = FindObjectOfType<ApplicationSettings>();

			xdeScene = FindObjectOfType<XdeScene>();
			applicationStartServers = FindObjectOfType<ApplicationStartServers>();
			
			// Scene 0 is always the main scene, so scene 1 names the active mode. A scene name
			// missing from ApplicationScenes gives IndexOf -1, which casts to an enum value
			// outside the declared modes.
			if (SceneManager.sceneCount > 1)
				CurrentMode = (ApplicationMode)ApplicationScenes.IndexOf(SceneManager.GetSceneAt(1).name);
		}

		/// <summary>
		/// Load the scene of the tool selection
		/// </summary>
		public static void LoadStartScene()
		{
			SceneManager.LoadScene(StartScene);
		}

		/// <summary>
		/// Load the selected application mode
		/// </summary>
		public static void LoadApplicationMode(ApplicationMode mode)
		{
			// Single mode unloads everything first; the mode scene is then added on top of the
			// main scene, keeping it at index 1.
			SceneManager.LoadScene(MainScene, LoadSceneMode.Single);
			SceneManager.LoadScene(ApplicationScenes[(int)mode], LoadSceneMode.Additive);
		}
		/// <summary>
		/// Hide the canvas to stay only on the 3D world
		/// </summary>
		public void HideMenu()
		{
			if (!hidden)
			{
				hidden = true;
				// The unload is asynchronous; the hidden flag is set first so a repeated call
				// before it completes does not unload twice.
				SceneManager.UnloadSceneAsync(ApplicationScenes[(int)CurrentMode]);
			}
		}

		/// <summary>
		/// Restore the UI
		/// </summary>
		public void RestoreMenu()
		{
			if (hidden)
			{
				SceneManager.LoadScene(ApplicationScenes[(int)CurrentMode], LoadSceneMode.Additive);
				hidden = false;
			}
		}

		public void HideOrRestoreMenu()
		{
			if (hidden)
				RestoreMenu();
			else
				HideMenu();
		}


		/// <summary>
		/// Close the application
		/// </summary>
		public void CloseApplication()
		{
			applicationSettings.ExportSettings();

			if (applicationStartServers != null)
			{
				//Stop wamp servers
				applicationStartServers.KillCurrentProcesses();
			}

			Application.Quit();
		}

		/// <summary>
		/// Load the menu screen
		/// </summary>
		public async void GoBackHome()
		{
			applicationSettings.ExportSettings();

			//Stop the simulation
			if (xdeScene != null && xdeScene.SimulationState == SIMULATION_STATE.RUNNING)
				await xdeScene.StopPhysicAsync();

			if (applicationStartServers != null)
			{
				//Stop wamp servers
				applicationStartServers.KillCurrentProcesses();
			}

			SceneManager.LoadScene(StartScene);
			Resources.UnloadUnusedAssets();
		}

		/// <summary>
		/// Change the application mode while application is running
		/// </summary>
		public async Task SwitchApplicationMode(ApplicationMode newMode)
		{
			//Prevent to switch of mode when in simulation mode
			if (xdeScene != null && xdeScene.SimulationState == SIMULATION_STATE.LOCKED) return;

			//Export Settings
			applicationSettings.ExportSettings();
			
			//Prevent to switch if it is the same mode
			if (CurrentMode == newMode) return;

			//Prevent to switch of mode when application is in viewer mode
			if (ApplicationSettings.settings.isViewer) return;

			// The old scene must be unloaded while CurrentMode still names it.
			if (!hidden)
				SceneManager.UnloadSceneAsync(ApplicationScenes[(int)CurrentMode]);

			ApplicationMode previousMode = CurrentMode;
			CurrentMode = newMode;

			SceneManager.LoadScene(ApplicationScenes[(int)newMode], LoadSceneMode.Additive);
			// Loading a mode scene shows the menu again, so the hidden flag is cleared to keep the
			// toggle in step.
			hidden = false;

			if (ApplicationModeChanged != null)
				await ApplicationModeChanged(previousMode, CurrentMode);
		}
	}
}
