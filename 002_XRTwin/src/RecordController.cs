/*
 * Handles the start and stop recording commands by driving a SceneRecorder, and writes the
 * record's metadata to the current project. A start picks a fresh GUID-named .xrreplay path under
 * the project's replay folder and stops any running operation first. When the recorder reports the
 * end of a record, metadata with an empty activity list is written and a flag is set. The next
 * replay load consumes that flag and rewrites the metadata with one default activity spanning all
 * frames. While recording, Update keeps the top bar button label showing the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using LS.Launcher.UI;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using TMPro;
using RalmeTor.Common;
using RalmeTor.Studio;
using RalmeTor.Studio.Data;
using RalmeTor.Studio.UI;
using XRTwin.AppLogic.NetSync;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.AppLogic.Serialization;
using XRTwin.AppLogic.Windows;
using XRTwin.AppLogic.Windows.Data.Project;
using XRTwin.Common;
using XRTwin.Launcher;
using static UnityEngine.Rendering.VirtualTexturing.Debugging;

namespace XRTwin
{
	public class RecordController : MonoBehaviour, ICommandHandler
	{
		[SerializeField] private TopBar m_topBar;
		[SerializeField] private XRApplication m_application;
		[SerializeField] private XRTwinProjectManager m_project;
		[SerializeField] private SceneRecorder m_sceneRecorder;
		[SerializeField] private XRTwin.AppLogic.Scene.Cameras.ViewportController m_viewportController;
		/// <summary>
		/// Set and cleared by the viewport controller's spawn and destroy events, so it can be
		/// null; calls on it use ?..
		/// </summary>
		private IViewport m_viewport;

		public const string START_RECORDING_CMD = "startrecording";
		public const string STOP_RECORDING_CMD = "stoprecording";

		public string[] Commands
		{
			// Command names this handler answers; Execute ignores any other string.
			get { return new string[] {START_RECORDING_CMD, STOP_RECORDING_CMD}; }
		}

		private MetaDataRecord m_metaDataRecord;
		/// <summary>
		/// Set by OnRecordEnded and cleared by OnReplayLoaded, so only the first replay load after
		/// a fresh record rewrites the metadata.
		/// </summary>
		private bool m_recorded = false;

		public struct MetaDataRecord
		{
			public string duration;
			public string lastModifiedTime;
			public string description;

			public RecordActivityNotes recordActivityNotes;
		}
		
		private void OnEnable()
		{
			m_application.RegisterHandler(this);

			// The record button is hidden whenever this component is enabled.
			m_topBar.RecordButton.gameObject.SetActive(false);

			m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited += OnSimulationExited;
            m_sceneRecorder.RecordEnded += OnRecordEnded;
            m_sceneRecorder.ReplayLoaded += OnReplayLoaded;

            m_viewportController.ViewportSpawned += OnViewportSpawn;
            m_viewportController.ViewportDestroyed += OnViewportDespawn;
		}

		private void OnDestroy()
		{

			m_application.UnregisterHandler(this);
			m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited -= OnSimulationExited;
            m_sceneRecorder.RecordEnded -= OnRecordEnded;
            m_sceneRecorder.ReplayLoaded -= OnReplayLoaded;

            m_viewportController.ViewportSpawned -= OnViewportSpawn;
            m_viewportController.ViewportDestroyed -= OnViewportDespawn;
		}

		private void OnViewportSpawn(IViewport p_viewport)
		{
			m_viewport = p_viewport;
		}

		private void OnViewportDespawn()
		{
			m_viewport = null;
		}

		/// <summary>
		/// Menu items are enabled only while the SAVE_RECORD feature is available; the start and
		/// stop paths repeat the same check.
		/// </summary>
		public bool Validate(MenuItemValidationArgs p_args)
		{
			if (!m_application.FeatureRegistry.IsFeatureAvailable(XRTwin.AppLogic.FeatureRegistry.Feature.SAVE_RECORD))
			{
				return false;
			}

			return true;
		}

		public void Execute(string p_cmd)
		{
			if (p_cmd == START_RECORDING_CMD)
			{
				OnStartRecording();
			}
			else if (p_cmd == STOP_RECORDING_CMD)
			{
				OnStopRecording();
			}
			else
			{
				return;
			}
		}

		private void OnStartRecording()
		{
			if (!m_application.FeatureRegistry.IsFeatureAvailable(XRTwin.AppLogic.FeatureRegistry.Feature.SAVE_RECORD))
			{
				return;
			}

			// A new GUID on each start gives every record its own file instead of overwriting the
			// previous one.
			m_sceneRecorder.recordPath = System.IO.Path.Combine(m_project.CurrentProject.ReplaysPath, System.Guid.NewGuid().ToString() + ".xrreplay");
	
			// A replay or record that is already running is paused and stopped before the new
			// record begins.
			if (m_sceneRecorder.IsOperating)
			{
				// Pause all replay
				m_sceneRecorder.PauseCurrentOperation();
                m_sceneRecorder.StopCurrentOperation();
			}
			m_sceneRecorder.RecordScene();

			m_viewport?.EnableOutineRecord(true);
		}

		private void OnStopRecording()
		{
			if (!m_application.FeatureRegistry.IsFeatureAvailable(XRTwin.AppLogic.FeatureRegistry.Feature.SAVE_RECORD))
			{
				return;
			}

            m_sceneRecorder.StopCurrentOperation();
		}

		private void OnRecordEnded()
		{
            m_viewport?.EnableOutineRecord(false);

			m_topBar.RecordButton.Label = "Record";

			// Activity notes start empty here and are filled with a default activity in
			// OnReplayLoaded. The file's last write time is formatted day first.
			m_metaDataRecord = new MetaDataRecord()
			{
				duration = TimeString(m_sceneRecorder.RecordTime),
				lastModifiedTime = System.IO.File.GetLastWriteTime(m_sceneRecorder.recordPath).ToString("dd/MM/yyyy  HH:mm:ss"),
				description = string.Empty,
				recordActivityNotes = new RecordActivityNotes()
			};
			m_project.WriteElementRecordMeta(m_sceneRecorder.recordPath, m_metaDataRecord);
			m_recorded = true;
		}

		private void OnReplayLoaded()
		{
			if(!m_recorded)
				return;
			m_recorded = false;

			// One activity from sample 0 covering m_sceneRecorder.FrameCount samples, with color
			// index 0 and marked active. The duration and time stored in OnRecordEnded are kept.
			m_metaDataRecord.recordActivityNotes = new RecordActivityNotes()
			{
				m_Activities = new List<RecordActivity>()
				{
					new RecordActivity(0, m_sceneRecorder.FrameCount, 0, "Activity 1", 1)
				},
				m_Notes = new List<RecordNote>()
			};
			m_project.WriteElementRecordMeta(m_sceneRecorder.recordPath, m_metaDataRecord);
		}


		private void Update()
		{
            if (m_sceneRecorder.IsRecording)
            {
                RefreshRecorder();
            }
        }
		private void RefreshRecorder()
        {
            SetRecordTime(m_sceneRecorder.RecordTime);
        }
        private void SetRecordTime(float p_t)
        {
			m_topBar.RecordButton.Label = TimeString(p_t);
        }
        /// <summary>
        /// Shows mm:ss under an hour and hh:mm:ss from an hour on: 75 s gives "01:15", and 3725 s
        /// gives "01:02:05".
        /// </summary>
        private string TimeString(float p_t)
        {
            TimeSpan t_time = TimeSpan.FromSeconds(p_t);
            if((int)t_time.TotalHours >= 1)
			{
				return t_time.ToString(@"hh\:mm\:ss");
			}
			return t_time.ToString(@"mm\:ss");
        }

		/// <summary>
		/// Leaving simulation mode switches the record button off.
		/// </summary>
		private void OnSimulationExited()
		{
			m_topBar.RecordButton.IsOn = false;
		}

		
	}
}
