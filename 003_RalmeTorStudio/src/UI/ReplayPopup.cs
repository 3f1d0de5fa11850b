/*
 * Drives the replay popup: it shows one of up to four child panels for idle, playing, paused or
 * fetching from the web. It also displays the replay file name, the current and total time and a
 * frame slider, and passes button presses on to the scene's SceneRecorder. OnEnable subscribes
 * eight handlers to the recorder's replay, record, load and web-fetch events and chooses the first
 * panel from the recorder's flags; OnDisable removes the same eight. Update pushes the replay time
 * and the current frame into the UI every frame. The max-time label, the slider and the
 * web-fetching panel are optional, and each use checks them for null.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class ReplayPopup : Popup
    {
        private SceneRecorder sceneRecorder;
        private Text warningMessage;
        private InputField replayFileBrowseInput;
        private Text replayTime;
        
        private Text replayMaxTime;
        private Slider replaySlider;

        private Text replayWebFetchingMessage;

        /// <summary>
        /// Indexed by State in the order Awake adds them; element 3, the web-fetching panel, is
        /// null when that child is missing.
        /// </summary>
        private List<GameObject> replayStates = new List<GameObject>();

        /// <summary>
        /// UNKNOWN has value 4, past the last panel, so selecting it hides every panel; OnEnable
        /// uses it while a recording is running.
        /// </summary>
        enum State
        {
            IDLE,
            REPLAY,
            PAUSE,
            WEB_FETCHING,
            UNKNOWN
        }

        private void Awake()
        {
            sceneRecorder = FindObjectOfType<SceneRecorder>();

            replayStates.Add(transform.Find("ReplayerIdle").gameObject);
            replayStates.Add(transform.Find("ReplayerReplay").gameObject);
            replayStates.Add(transform.Find("ReplayerPause").gameObject);
            replayStates.Add(transform.Find("ReplayerWebFetching")?.gameObject);
            if (replayStates[3] == null)
                Debug.LogWarning("Scene Recorder Replay Popup: missing web fetching files panel.");
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
            replayFileBrowseInput = transform.Find("ReplayBrowseInput").GetComponent<InputField>();
            replayTime = transform.Find("ReplayTime").GetComponent<Text>();
            replayMaxTime = transform.Find("ReplayMaxTime")?.GetComponent<Text>();
            replaySlider = transform.Find("ReplaySlider")?.GetComponent<Slider>();
            // Null when the web-fetching panel is missing; RefreshFileName checks for that before
            // writing the message.
            replayWebFetchingMessage = replayStates[3]?.transform.Find("ReplayWebFetchingMessage").GetComponent<Text>();
        }

        private void OnEnable()
        {
            sceneRecorder.ReplayStarted += ReplayStarted;
            sceneRecorder.ReplayPaused += ReplayPaused;
            sceneRecorder.ReplayResumed += ReplayResumed;
            sceneRecorder.ReplayEnded += OperationEnded;
            sceneRecorder.RecordEnded += OperationEnded;
            sceneRecorder.ReplayLoaded += InitRecorder;
            sceneRecorder.FetchingWebFilesStarted += FetchingWebFilesStarted;
            sceneRecorder.FetchingWebFilesEnded += FetchingWebFilesEnded;

            // The checks run in priority order: recording, then web fetching, then not replaying,
            // then paused. A paused replay therefore gets the pause panel and a running one the
            // replay panel.
            if (sceneRecorder.IsRecording)
                SetState(State.UNKNOWN);
            else if (sceneRecorder.IsFetchingFilesFromWeb)
                SetState(State.WEB_FETCHING);
            else if (!sceneRecorder.IsReplaying)
                SetState(State.IDLE);
            else if (sceneRecorder.IsPaused)
                SetState(State.PAUSE);
            else
                SetState(State.REPLAY);

            // Fills in the file name, slider range and time for whatever replay the recorder
            // already holds.
            InitRecorder();
        }

        private void OnDisable()
        {
            sceneRecorder.ReplayStarted -= ReplayStarted;
            sceneRecorder.ReplayPaused -= ReplayPaused;
            sceneRecorder.ReplayResumed -= ReplayResumed;
            sceneRecorder.ReplayEnded -= OperationEnded;
            sceneRecorder.RecordEnded -= OperationEnded;
            sceneRecorder.ReplayLoaded -= InitRecorder;
            sceneRecorder.FetchingWebFilesStarted -= FetchingWebFilesStarted;
            sceneRecorder.FetchingWebFilesEnded -= FetchingWebFilesEnded;

        }

        private void Update()
        {
            RefreshRecorder();
        }

        /// <summary>
        /// Activates the panel whose index matches the enum value, deactivates the others and skips
        /// null entries.
        /// </summary>
        private void SetState(State state)
        {
            for (int i = 0; i < replayStates.Count; i++)
            {
                if(replayStates[i]!=null)
                {
                    if (i == (int)state)
                        replayStates[i].SetActive(true);
                    else
                        replayStates[i].SetActive(false);
                }
            }
        }

        private void ReplayStarted()
        {
            // A replay can start out paused, so the panel follows IsPaused instead of always
            // showing the playing panel.
            SetState(sceneRecorder.IsPaused ? State.PAUSE : State.REPLAY);
            FreezeMenu(true);
        }

        private void ReplayPaused()
        {
            SetState(State.PAUSE);
        }

        private void ReplayResumed()
        {
            SetState(State.REPLAY);
        }

        /// <summary>
        /// Also bound to RecordEnded. It refreshes the time once, so the label matches the recorder
        /// after the operation stops.
        /// </summary>
        private void OperationEnded()
        {
            SetState(State.IDLE);
            FreezeMenu(false);

            RefreshTime();
        }

        private void FetchingWebFilesStarted()
        {
            // Refreshing the file name also rewrites the fetching panel's message, which names the
            // file being fetched.
            SetState(State.WEB_FETCHING);
            RefreshFileName();
            FreezeMenu(true);
        }

        private void FetchingWebFilesEnded(bool success)
        {
            // Returns to idle whether or not the fetch succeeded; only a failure adds a warning.
            SetState(State.IDLE);
            FreezeMenu(false);

            if (!success)
                SetWarningMessage("Fetching from Web failed.");
        }

        private void RefreshRecorder()
        {
            RefreshTime();
            RefreshSlider();
        }

        private void RefreshFileName()
        {
            replayFileBrowseInput.text = Path.GetFileNameWithoutExtension(sceneRecorder.recordPath);
            if (replayWebFetchingMessage != null)
                replayWebFetchingMessage.text = "Fetching file from Web . . . Please wait . . .\n" +
                    Path.GetFileName(sceneRecorder.recordPath);
        }

        private void RefreshTime()
        {
            replayTime.text = TimeString(sceneRecorder.ReplayTime);
        }

        private void InitRecorder()
        {
            RefreshFileName();
            InitSlider();

            RefreshTime();
        }

        /// <summary>
        /// The slider spans frame indices 0 to FrameCount - 1; for 300 frames that is 0 to 299, so
        /// the right end is the last frame.
        /// </summary>
        private void InitSlider()
        {
            if(replaySlider != null)
            {
                replaySlider.minValue = 0;
                replaySlider.maxValue = sceneRecorder.FrameCount - 1;
            }
            if(replayMaxTime != null)
            {
                replayMaxTime.text = TimeString(sceneRecorder.LastFrameTime);
            }
        }
        
        private void RefreshSlider()
        {
            if(replaySlider != null)
            {
                replaySlider.value = sceneRecorder.CurrentFrame;
            }
        }

        /// <summary>
        /// Formats whole minutes and seconds, each padded to at least two digits, and drops the
        /// fraction; for example 125.9 gives m = 2, s = 5, shown as "02:05".
        /// </summary>
        private string TimeString(float t)
        {
            int s = ((int)(t)) % 60;
            int m = ((int)(t)) / 60;

            return string.Format("{0:00}:{1:00}", m, s);
        }

        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }
        /// <summary>
        /// Shows the message at once, then starts a coroutine that blanks it two seconds later.
        /// </summary>
        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2, ""));
        }

        public void OnReplayFileBrowse()
        {
            // Passing true makes the dialog require an existing file and load the replay scene on
            // OK. InitRecorder then refreshes the display even if the dialog was cancelled.
            RecordPopup.BrowseRecordingFile(true, sceneRecorder);

            InitRecorder();
        }

        /// <summary>
        /// Awaits ReplaySceneAsync and shows a two-second warning when it returns false.
        /// </summary>
        public async void OnStartReplay()
        {
            if(!await sceneRecorder.ReplaySceneAsync(false))
            {
                SetWarningMessage("Please specify a valid replay file.");
                return;
            }
        }
        
        public void OnStopReplay()
        {
            sceneRecorder.StopCurrentOperation();
        }

        public void OnPauseReplay()
        {
            sceneRecorder.PauseCurrentOperation();
        }

        public void OnResumeReplay()
        {
            sceneRecorder.ResumeCurrentOperation();
        }

        /// <summary>
        /// Casts the slider value to a frame index and seeks only when it differs from the current
        /// frame. A value that RefreshSlider has just copied from CurrentFrame therefore causes no
        /// seek.
        /// </summary>
        public void OnGoToFrame()
        {
            if (replaySlider == null)
                return;

            int frame = (int)replaySlider.value;
                       
            if (frame != sceneRecorder.CurrentFrame)
                sceneRecorder.GoToFrame(frame);
        }
    }
}
