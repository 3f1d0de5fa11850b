/*
 * Controls a Unity VideoPlayer from a popup and can lock it to a SceneRecorder replay. Replay
 * events are subscribed in Awake and removed in OnDestroy, so they keep arriving while the popup
 * is hidden; prepareCompleted is tied to OnEnable and OnDisable. When syncWithReplay is on,
 * ApplyVideoSync mirrors the replay's play or pause state and seeks the video to ReplayTime plus
 * timeOffset, and Update holds playback speed at zero while that sum is negative. Update also
 * redraws time, frame and slider every frame, while RefreshPanels rebuilds every field from the
 * player and the video RectTransform.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace RalmeTor.Studio.UI
{
	public class VideoPlayerPopup : Popup
	{
		public VideoPlayer videoPlayer;
		public RawImage videoImage;

		/// <summary>
		/// Number of frames moved by one press of a step button.
		/// </summary>
		public int frameIncr = 10;

		public bool syncWithReplay = false;
		/// <summary>
		/// Seconds added to replay time to get video time; a positive value puts the video ahead of
		/// the replay.
		/// </summary>
		public float timeOffset = 0f;

		/// <summary>
		/// Typed numbers are parsed with the invariant culture, so a dot is the decimal separator
		/// whatever the system locale.
		/// </summary>
		NumberStyles numberStyle = NumberStyles.Number;
		CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		/// <summary>
		/// Indexed by State: Awake adds the idle, replay and pause panels in that order, matching
		/// IDLE=0, PLAY=1 and PAUSE=2.
		/// </summary>
		List<GameObject> videoStates = new List<GameObject>();

		SceneRecorder sceneRecorder;

		GameObject commonPanel;
		GameObject displayPanel;
		GameObject syncPanel;

		Text warningMessage;
		InputField videoFileBrowseInput;
		Text videoTime;
		Text videoMaxTime;
		Text videoFrame;
		Text videoMaxFrame;
		Slider videoSlider;
		Toggle showVideo;

		GameObject posPanel;
		GameObject sizePanel;
		InputField posX;
		InputField posY;
		InputField sizeW;
		InputField sizeH;

		Toggle switchSync;
		InputField timeOffsetInput;

		enum State
		{
			IDLE = 0,
			PLAY,
			PAUSE,
			/// <summary>
			/// UNKNOWN has no panel in videoStates, so SetState(UNKNOWN) would hide all three.
			/// </summary>
			UNKNOWN
		}

		//Unity

		void Awake()
		{
			sceneRecorder = FindObjectOfType<SceneRecorder>();
			sceneRecorder.ReplayStarted += ReplayStarted;
			sceneRecorder.ReplayPaused += ReplayPaused;
			sceneRecorder.ReplayResumed += ReplayResumed;
			sceneRecorder.ReplayEnded += ReplayEnded;
			sceneRecorder.OnNewFrame += ApplyVideoSync;

			commonPanel = transform.Find("VideoCommon").gameObject;
			displayPanel = transform.Find("VideoDisplay").gameObject;
			syncPanel = transform.Find("VideoSync").gameObject;

			videoStates.Add(transform.Find("VideoIdle").gameObject);
			videoStates.Add(transform.Find("VideoReplay").gameObject);
			videoStates.Add(transform.Find("VideoPause").gameObject);

			warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
			videoFileBrowseInput = commonPanel.transform.Find("VideoBrowseInput").GetComponent<InputField>();
			videoTime = commonPanel.transform.Find("VideoTime").GetComponent<Text>();
			// Unlike the other lookups, a missing child leaves these fields null instead of
			// throwing in Awake.
			videoMaxTime = commonPanel.transform.Find("VideoMaxTime")?.GetComponent<Text>();
			videoFrame = commonPanel.transform.Find("VideoFrame").GetComponent<Text>();
			videoMaxFrame = commonPanel.transform.Find("VideoMaxFrame")?.GetComponent<Text>();
			videoSlider = commonPanel.transform.Find("VideoSlider")?.GetComponent<Slider>();
			posPanel = displayPanel.transform.Find("Pos").gameObject;
			sizePanel = displayPanel.transform.Find("Size").gameObject;
			showVideo = displayPanel.transform.Find("ShowVideoToggle").GetComponent<Toggle>();
			posX = posPanel.transform.Find("Value X").GetComponentInChildren<InputField>();
			posY = posPanel.transform.Find("Value Y").GetComponentInChildren<InputField>();
			sizeW = sizePanel.transform.Find("Value W").GetComponentInChildren<InputField>();
			sizeH = sizePanel.transform.Find("Value H").GetComponentInChildren<InputField>();
			switchSync = syncPanel.transform.Find("SwitchSyncToggle").GetComponent<Toggle>();
			timeOffsetInput = syncPanel.transform.Find("TimeOffset").GetComponentInChildren<InputField>();
		}

		private void OnDestroy()
		{
			sceneRecorder.ReplayStarted -= ReplayStarted;
			sceneRecorder.ReplayPaused -= ReplayPaused;
			sceneRecorder.ReplayResumed -= ReplayResumed;
			sceneRecorder.ReplayEnded -= ReplayEnded;
			sceneRecorder.OnNewFrame -= ApplyVideoSync;
		}

		void OnEnable()
		{
			videoPlayer.prepareCompleted += PrepareCompleted;
			RefreshPanels();
		}

		void OnDisable()
		{
			videoPlayer.prepareCompleted -= PrepareCompleted;
		}

		void Update()
		{
			if (syncWithReplay && sceneRecorder.IsReplaying)
			{
				// Example: timeOffset -2 and ReplayTime 1.5 give -0.5, so the video is held at
				// speed 0 until the replay passes 2 s.
				if((sceneRecorder.ReplayTime + timeOffset) < 0)
				{
					videoPlayer.playbackSpeed = 0;
				}
				else
				{
					videoPlayer.playbackSpeed = 1;
				}
			}
			RefreshTime();
			UpdateSlider();
		}

		//Panel refresh

		void RefreshPanels()
		{
			RefreshState();
			RefreshFileName();
			RefreshSlider();
			RefreshTime();
			RefreshPosPanel();
			RefreshSizePanel();
			RefreshToggles();
			RefreshTimeOffset();
			ApplyVideoSync();
		}

		void RefreshState()
		{
			// Pause takes precedence over play; a player that is neither paused nor playing shows
			// the idle panel.
			if(videoPlayer.isPaused)
			{
				SetState(State.PAUSE);
				return;
			}
			if(videoPlayer.isPlaying)
			{
				SetState(State.PLAY);
				return;
			}
			SetState(State.IDLE);
		}

		void SetState(State state)
		{
			for(int i = 0; i < videoStates.Count; i++)
			{
				// Skips entries whose object was destroyed, which Unity compares equal to null.
				if (videoStates[i] == null)
				{
					continue;
				}

				if (i == (int)state)
				{
					videoStates[i].SetActive(true);
				}
				else
				{
					videoStates[i].SetActive(false);
				}
			}
		}

		void RefreshFileName()
		{
			videoFileBrowseInput.text = Path.GetFileNameWithoutExtension(videoPlayer.url);
		}

		void RefreshTime()
		{
			videoTime.text = TimeString((float)videoPlayer.time);
			// The frame is shown 1-based and capped at frameCount - 1: with frameCount 100, frame
			// 0 shows 1 and frame 99 shows 99.
			videoFrame.text = Mathf.Min(videoPlayer.frame + 1, videoPlayer.frameCount - 1).ToString(NumberFormatInfo.InvariantInfo);
		}

		void RefreshSlider()
		{
			videoSlider.minValue = 0;
			// The slider spans frame indices 0..frameCount-1, the same range UpdateSlider writes
			// from videoPlayer.frame.
			videoSlider.maxValue = videoPlayer.frameCount - 1;
			videoMaxTime.text = TimeString((float)videoPlayer.length);
			videoMaxFrame.text = videoPlayer.frameCount.ToString(NumberFormatInfo.InvariantInfo);
		}

		void UpdateSlider()
		{
			videoSlider.value = videoPlayer.frame;
		}

		string TimeString(float t)
		{
			// Only whole seconds count: 125.7 gives 2 minutes and 5 seconds, shown as 02:05;
			// minutes are never carried into hours.
			int seconds = (int)t % 60;
			int minutes = (int)t / 60;
			return string.Format("{0:00}:{1:00}", minutes, seconds);
		}

		void RefreshPosPanel()
		{
			posX.text = videoImage.rectTransform.anchoredPosition.x.ToString(NumberFormatInfo.InvariantInfo);
			posY.text = videoImage.rectTransform.anchoredPosition.y.ToString(NumberFormatInfo.InvariantInfo);
		}

		void RefreshSizePanel()
		{
			sizeW.text = videoImage.rectTransform.sizeDelta.x.ToString(NumberFormatInfo.InvariantInfo);
			sizeH.text = videoImage.rectTransform.sizeDelta.y.ToString(NumberFormatInfo.InvariantInfo);
		}

		void RefreshToggles()
		{
			switchSync.isOn = syncWithReplay;
			showVideo.isOn = videoImage.enabled;
		}

		void RefreshTimeOffset()
		{
			timeOffsetInput.text = timeOffset.ToString(NumberFormatInfo.InvariantInfo);
		}

		//Callbacks

		void PrepareCompleted(VideoPlayer vp)
		{
			// Runs after Prepare finishes, when frameCount and length are known, so the slider
			// range and the max labels are rebuilt here.
			RefreshPanels();
		}

		void ReplayStarted()
		{
			ApplyVideoSync();
		}

		void ReplayPaused()
		{
			if (syncWithReplay)
			{
				OnPause();
			}
		}

		void ReplayResumed()
		{
			if (syncWithReplay)
			{
				OnResume();
			}
		}

		void ReplayEnded()
		{
			if (syncWithReplay)
			{
				OnStop();
			}
		}

		void ApplyVideoSync()
		{
			if ( syncWithReplay)
			{
				if(sceneRecorder.IsReplaying)
				{
					// Play is issued first and pause second, so a paused replay leaves the video
					// loaded and paused rather than idle.
					OnPlay();
				}
				if(sceneRecorder.IsPaused)
				{
					OnPause();
				}

				// The seek runs on every call, including each replay frame through OnNewFrame, so
				// the video is realigned continually while syncing.
				videoPlayer.time = (sceneRecorder.ReplayTime + timeOffset);
			}
		}

		void SetWarningMessage(string message)
		{
			warningMessage.text = message;
			// A coroutine clears the message two seconds later.
			StartCoroutine(SetWarningMessageInDt(2f, ""));
		}

		IEnumerator SetWarningMessageInDt(float dt, string message)
		{
			yield return new WaitForSeconds(dt);
			warningMessage.text = message;
		}

		// Public API

		public void OnFileBrowse()
		{
			BrowseRecordingFile();
			// Prepare runs even when the dialog is cancelled, which re-prepares the current url.
			videoPlayer.Prepare();
		}

		public void OnPlay()
		{
			videoPlayer.Play();
			RefreshState();
		}

		public void OnStop()
		{
			videoPlayer.Stop();
			RefreshState();
			RefreshTime();
		}

		public void OnPause()
		{
			videoPlayer.Pause();
			RefreshState();
		}

		public void OnResume()
		{
			videoPlayer.Play();
			RefreshState();
		}

		public void OnGoToFrame()
		{
			int frame = (int)videoSlider.value;
			if(frame != videoPlayer.frame)
			{
				// When the player is idle and the target is not 0, it is started, and
				// GoToFrameReady pauses it on the started event, leaving it paused at the new
				// frame.
				if (!videoPlayer.isPlaying && !videoPlayer.isPaused && frame != 0)
				{
					OnPlay();
					videoPlayer.started += GoToFrameReady;
				}
				videoPlayer.frame = frame;
			}
		}

		void GoToFrameReady(VideoPlayer source)
		{
			// Unsubscribes itself first, so only the seek that registered it causes a pause.
			videoPlayer.started -= GoToFrameReady;
			OnPause();
		}

		public void OnSetPos()
		{
			float x, y;
			// Both fields must parse; if either fails, the image keeps its position.
			if(float.TryParse(posX.text, numberStyle, cultureInfo, out x) && float.TryParse(posY.text, numberStyle, cultureInfo, out y))
			{
				videoImage.rectTransform.anchoredPosition = new Vector2(x, y);
			}
		}

		public void OnSetSize()
		{
			float x, y;
			if (float.TryParse(sizeW.text, numberStyle, cultureInfo, out x) && float.TryParse(sizeH.text, numberStyle, cultureInfo, out y))
			{
				videoImage.rectTransform.sizeDelta = new Vector2(x, y);
			}
		}

		public void OnSwitchSync()
		{
			syncWithReplay = switchSync.isOn;
			RefreshState();
			ApplyVideoSync();
		}

		public void OnSetTimeOffset()
		{
			float t;
			// Unparsable text keeps the previous offset, but the sync is still reapplied.
			if(float.TryParse(timeOffsetInput.text, numberStyle, cultureInfo, out t))
			{
				timeOffset = t;
			}
			ApplyVideoSync();
		}

		public void OnComputeTimeOffset()
		{
			// Example: video at 12.0 s and replay at 10.0 s give an offset of 2, so ApplyVideoSync
			// then seeks to replay time plus 2.
			timeOffset = (float)videoPlayer.time - sceneRecorder.ReplayTime;
			RefreshTimeOffset();
		}

		public void OnShowVideo()
		{
			videoImage.enabled = showVideo.isOn;
		}

		public void OnStepForward()
		{
			// Capped at the last frame: frameIncr 10 at frame 95 of 100 gives min(99, 105) = 99.
			videoPlayer.frame = (long)Mathf.Min(videoPlayer.frameCount - 1, videoPlayer.frame + frameIncr);
		}

		public void OnStepBackward()
		{
			// Held at 0: frame 4 minus 10 gives max(0, -6) = 0.
			videoPlayer.frame = (long)Mathf.Max(0, videoPlayer.frame - frameIncr);
		}

		public bool BrowseRecordingFile()
		{
			OpenFileDialog dlg = new OpenFileDialog();

			// AutoUpgradeEnabled false selects the older dialog style; RestoreDirectory puts the
			// process working directory back after the dialog closes.
			dlg.AutoUpgradeEnabled = false;
			dlg.RestoreDirectory = true;
			dlg.CheckFileExists = true;

			// With no video set, browsing starts in Application.dataPath; otherwise it starts in
			// the current video's folder, written with forward slashes.
			if (videoPlayer.url.Length == 0)
				dlg.InitialDirectory = Application.dataPath;
			else
				dlg.InitialDirectory = Path.GetDirectoryName(videoPlayer.url).Replace('\\', '/');

			dlg.Filter = "Video files (*.avi;*.mp4)|*.avi;*.mp4";

			if (dlg.ShowDialog() == DialogResult.OK)
			{
				videoPlayer.url = dlg.FileName;
				// Only the url changes here; OnFileBrowse then prepares it, and PrepareCompleted
				// refreshes the panels.
				return true;
			}
			return false;
		}
	}
}
