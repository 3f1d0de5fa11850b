using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    /// <summary>
    /// Scene-side front for a trajectory recorder; state mirrors only the calls made through this
    /// class.
    /// </summary>
    [AddComponentMenu("XDE/Robots/Xde Trajectory Recorder")]
    public class XdeRobotArticularTrajectoryRecorder : XdeBehaviour
    {
        [Inject] UCRobotArticularTrajectoryRecorder m_component;
        public XdeRobot robot;

        [Header("Record")]
        [ReadOnly]
        public RecordState state;
        [ReadOnly]
        public double recordDuration;

        [Header("Options")]
        [FormerlySerializedAs("enableAtStartup")] 
        public bool recordAtStart = true;
        /// <summary>
        /// The end of recording will end with a file being created and will close the file.
        /// The user will need to insert a filename and call StartRecordingToFile
        /// before each such operation
        /// </summary>
        public bool saveAtStop = true;
        public double period = 0.1;
        public string filename = "";

        public override IUnityComponent UnityComponent => m_component;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }
        }

        /// <summary>
        /// Takes all accumulated points and sets the recording state to NotRecording
        /// </summary>
        public async void ResetRecording()
        {
            await ResetRecordingAsync();
        }

        public async Task ResetRecordingAsync()
        {
            // A reset is refused while recording, so a running sequence is never cleared.
            if(HasComponent && state != RecordState.Recording)
            {
                await m_component.ResetRecording();
            }
        }

        /// <summary>
        /// Immediately starts recording until StopRecording is called
        /// </summary>
        /// <param name="append">If we continue the current sequence or reset it</param>
        public async void StartRecording(bool append)
        {
            await StartRecordingAsync(append);
        }

        public async Task StartRecordingAsync(bool append = false)
        {
            if (HasComponent)
            {
                await m_component.StartRecording(append);
                // State becomes Recording only after the component accepted the call.
                state = RecordState.Recording;
            }
        }

        /// <summary>
        /// Stops recording if recording is in progress, otherwise no effect
        /// </summary>
        public async void StopRecording()
        {
            await StopRecordingAsync();
        }

        public async Task StopRecordingAsync()
        {
            if(HasComponent)
            {
                await m_component.StopRecording();
                state = RecordState.NotRecording;
            }
        }

        public async void SaveRecording()
        {
            await SaveRecordingAsync();
        }

        /// <summary>
        /// Unlike the other calls this one does not check HasComponent and throws if m_component is
        /// null.
        /// </summary>
        public async Task<bool> SaveRecordingAsync()
        {
            return await m_component.SaveRecordingAsync(filename);
        }

        public async Task SaveRecordingAsync(string file)
        {
            if (HasComponent)
            {
                await m_component.SaveRecordingAsync(file);
            }
        }

        /// <summary>
        /// Without a client component the option is stored locally; with one it is kept only if the
        /// component accepts it.
        /// </summary>
        public async Task EnableSaveAtStopAsync(bool save)
        {
            var res = !HasComponent;
            if(!res)
            {
                res = await m_component.EnableSaveAtStopAsync(save);
            }

            if (res)
            {
                saveAtStop = save;
            }
        }

        /// <summary>
        /// Same rule as EnableSaveAtStopAsync: the filename changes locally when there is no
        /// client, or when the component confirms.
        /// </summary>
        public async Task SetFilenameAsync(string new_name)
        {
            var res = !HasComponent;
            if (!res)
            {
                res = await m_component.SetFilenameAsync(new_name);
            }

            if (res)
            {
                filename = new_name;
            }
        }

        bool HasComponent => m_component != null && m_component.ClientComponent != null;

        void OnEnable()
        {
        }

        void Reset()
        {
            robot = GetComponent<XdeRobot>();
        }

        void Awake()
        {
            if (robot == null)
            {
                robot = GetComponent<XdeRobot>();
            }
        }
    }
}
