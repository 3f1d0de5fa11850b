/*
 * Popup that mirrors a SceneLoader's fetching, loading and saving on screen and offers load, save
 * and abort buttons. While the popup is enabled it listens to the loader's start and end events.
 * Any start shows the operating view and freezes the menu, and each end shows a result message and
 * unfreezes it. Update polls the loader's state flags every frame to refresh the progress text and
 * bar. Static helpers show Windows file dialogs that write the chosen path into a
 * SceneSerializer's scenePath.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Studio.UI;
using XRTwin.AppLogic.NetSync;
using XRTwin.AppLogic.Scene;
using System.Windows.Forms;
using RalmeTor.Studio;
using XRTwin.AppLogic.Scene.Ergo;
using XRTwin.Common;
using static XRTwin.ApplicationState;

namespace XRTwin
{
	public class SceneLoaderPopup : Popup
	{
		/// <summary>
		/// Values are used as indexes into m_loaderStates, so the list order must be idle,
		/// operating, finished.
		/// </summary>
		private enum State
		{
			IDLE,
			OPERATING,
			FINISHED
		}

		#region Private
		/// <summary>
		/// Found in Awake with FindObjectOfType; the event wiring in OnEnable needs a SceneLoader
		/// in the scene.
		/// </summary>
		private SceneLoader m_loader;
		[SerializeField] private List<GameObject> m_loaderStates;

		[SerializeField] private InputField m_fileName;
		[SerializeField] private Text m_loadingMessage;
		[SerializeField] private Text m_loadingMessageFinished;
		[SerializeField] private RectTransform m_loadingProgressBar;
		[SerializeField] private Text m_warningMessage;
		#endregion
		#region MonoBehaviour
		private void Awake()
		{
			m_loader = FindObjectOfType<SceneLoader>();
		}

		private void OnEnable()
		{
			m_loader.FetchingWebFilesStarted += OperationStarted;
			m_loader.SavingStarted += OperationStarted;
			m_loader.LoadingStarted += OperationStarted;

			m_loader.FetchingWebFilesEnded += FetchingWebFilesEnded;
			m_loader.SavingEnded += SavingEnded;
			m_loader.PostLoadingEnded += LoadingEnded;

			// Matches the view to an operation already running when the popup opens, whose start
			// event was raised before subscription.
			SetState(m_loader.IsOperating ? State.OPERATING : State.IDLE);
			RefreshFileName();
		}
		private void OnDisable()
		{
			m_loader.FetchingWebFilesStarted -= OperationStarted;
			m_loader.SavingStarted -= OperationStarted;
			m_loader.LoadingStarted -= OperationStarted;

			m_loader.FetchingWebFilesEnded -= FetchingWebFilesEnded;
			m_loader.SavingEnded -= SavingEnded;
			m_loader.PostLoadingEnded -= LoadingEnded;
		}

		private void Update()
		{
			RefreshLoader();
		}
		#endregion

		#region MonoBehaviour - Private
		private void SetState(State p_state)
		{
			// Activates only the GameObject at the state's index and deactivates all others. If
			// the list is shorter than that index, everything is hidden.
			for (int i = 0; i < m_loaderStates.Count; i++)
			{
				if (i == (int)p_state)
				{
					m_loaderStates[i].SetActive(true);

				}
				else
				{
					m_loaderStates[i].SetActive(false);

				}
			}
		}

		private void OperationStarted()
		{
			SetState(State.OPERATING);
			FreezeMenu(true);
		}
		private void FetchingWebFilesEnded(bool p_success)
		{		
			// A successful fetch leaves the operating view up; only a failure switches to the
			// finished view.
			if(p_success)
				return;

			SetState(State.FINISHED);
			SetLoadingMessageFinished("Fetching from Web failed\n" + Path.GetFileName(m_loader.scenePath));
			FreezeMenu(false);
		}
		private void LoadingEnded()
		{
			SetState(State.FINISHED);
			SetLoadingMessageFinished("Loading complete ! (in " + (int)(m_loader.TotalLoadTiming) + " seconds)\n" + Path.GetFileName(m_loader.scenePath));
			FreezeMenu(false);
		}
		private void SavingEnded(bool p_success)
		{
			SetState(State.FINISHED);
			if (p_success)
				SetLoadingMessageFinished("Saving complete ! (in " + (int)(m_loader.SaveTiming) + " seconds)\n" + Path.GetFileName(m_loader.scenePath));
			else
				SetLoadingMessageFinished("Saving failed\n" + Path.GetFileName(m_loader.scenePath));
			FreezeMenu(false);
		}
		#endregion

		#region Refresh
		private void RefreshLoader()
		{
			// The checks are independent, so if several flags are set in one frame, the last
			// matching block sets the message and the bar.
			if (m_loader.IsFetchingFilesFromWeb)
			{
				SetLoadingMessage("Fetching Scene from Web . . .\n" + Path.GetFileName(m_loader.scenePath) + "\n" + $"\n");
				// Fetching has no progress value, so the bar is held at zero.
				SetProgressBar(0);
			}
			if (m_loader.IsLoading)
			{
				SetLoadingMessage("Loading Scene . . .\n" + Path.GetFileName(m_loader.scenePath) + "\n" + $"\n");
				SetProgressBar(m_loader.LoadingProgress);
			}
			if (m_loader.IsPostLoading)
			{
				SetLoadingMessage("Loading Scene . . . Post Process . . .\n" + Path.GetFileName(m_loader.scenePath) + "\n" + $"\n");
				SetProgressBar(m_loader.PostLoadingProgress);
			}
			if (m_loader.IsSaving)
			{
				SetLoadingMessage("Saving Scene . . .\n" + Path.GetFileName(m_loader.scenePath) + "\n" + $"\n");
				SetProgressBar(m_loader.SavingProgress);
			}
		}
		private void RefreshFileName()
		{
			SetFileName(Path.GetFileNameWithoutExtension(m_loader.scenePath));
		}
		#endregion
		#region Set
		private void SetFileName(string p_name)
		{
			m_fileName.text = p_name;
		}
		private void SetLoadingMessage(string p_message)
		{
			m_loadingMessage.text = p_message;
		}
		private void SetLoadingMessageFinished(string p_message)
		{
			m_loadingMessageFinished.text = p_message;
		}
		private void SetProgressBar(float p_progress)
		{
			// Progress is shown by scaling the bar along x, so the value is expected to run from 0
			// to 1.
			var t_scale = m_loadingProgressBar.localScale;
			t_scale.x = p_progress;
			m_loadingProgressBar.localScale = t_scale;
		}
		private void SetWarningMessage(string p_message)
		{
			m_warningMessage.text = p_message;
			// Clears the warning again after 2 seconds through SetWarningMessageInDt.
			StartCoroutine(SetWarningMessageInDt(2f, ""));
		}

		private IEnumerator SetWarningMessageInDt(float p_dt, string p_message)
		{
			yield return new WaitForSeconds(p_dt);
			m_warningMessage.text = p_message;
		}
		#endregion

		#region Button events
		public void OnFileBrowse()
		{
		}
		public void OnFileLoad()
		{   
			// Loading requires a non-empty path to an existing file, while saving only checks that
			// the path is non-empty.
			if (m_loader.scenePath.Length == 0 || !File.Exists(m_loader.scenePath))
			{
				SetWarningMessage("Please specify a valid scene file.");
				return;
			}
			m_loader.LoadSceneObjects();
		}

		public void OnFileSave()
		{
			if (m_loader.scenePath.Length == 0)
			{
				SetWarningMessage("Please specify a valid scene file.");
				return;
			}
			m_loader.SaveSceneObjects();
		}
		public void OnAbortCurrentOperation()
		{
			m_loader.StopCurrentOperation();
			ClosePopup();
		}
		#endregion

		#region File browse
		public static bool BrowseFile(SceneSerializer p_loader, string p_title, params string [] p_filter)
		{
			// CheckFileExists is false, so a typed name for a file that does not exist is
			// accepted. The dialog opens in the current scene path's folder, or in
			// Application.dataPath when no path is set.
			OpenFileDialog t_fileDialog = new OpenFileDialog
			{
				AutoUpgradeEnabled = false,
				RestoreDirectory = true,
				CheckFileExists = false,
				Title = p_title,
				InitialDirectory = (p_loader.scenePath.Length == 0 ? UnityEngine.Application.dataPath : Path.GetDirectoryName(p_loader.scenePath))
			};
			// Only the first two extensions are used; with none, p_filter[0] throws.
			if (p_filter.Length >= 2)
			{
				t_fileDialog.Filter = "XR Files (*." + p_filter[0] + ",*." + p_filter[1] + ") | *." + p_filter[0] + ";*." + p_filter[1];
			}
			else
			{
				t_fileDialog.Filter = "XR Files (*." + p_filter[0] + ") | *." + p_filter[0];
			}

			if (t_fileDialog.ShowDialog() == DialogResult.OK)
			{
				p_loader.scenePath = t_fileDialog.FileName;
				return true;
			}

			return false;
		}

		public static bool SaveFile(SceneSerializer p_loader, string p_title, params string[] p_filter)
		{
			SaveFileDialog t_fileDialog = new SaveFileDialog()
			{
				RestoreDirectory = true,
				Title = p_title,
				Filter = "XR Files (*." + p_filter[0] + ") | *." + p_filter[0]
			};
			if (t_fileDialog.ShowDialog() == DialogResult.OK)
			{
				// A name without the expected extension gets it appended, so "scene" with filter
				// "xr" becomes "scene.xr". The comparison is case-sensitive, so ".XR" would get a
				// second extension.
				string t_ext = Path.GetExtension(t_fileDialog.FileName).TrimStart('.');

				if (t_ext != p_filter[0])
					t_fileDialog.FileName += "." + p_filter[0];

				p_loader.scenePath = t_fileDialog.FileName;
				return true;
			}

			return false;
		}
		#endregion
	}
}
