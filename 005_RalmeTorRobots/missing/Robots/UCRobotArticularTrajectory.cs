/*
 * Runs robot trajectory recording and playback through engine client components. The recorder
 * keeps its own clock and, on each Write, sends that time with the robot's joint values so the
 * engine can sample them; its start, stop, save and filename commands are async engine calls. The
 * player hands its keypoints, or a file to load, to the engine in Configure, advances it one time
 * step per Write and reads the reached position per Read. ToEngine converts keypoints for the
 * engine, and CopyBack copies the ones the engine loads, from a file or from a recorder's client,
 * back to the behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using xde.client.robots;
using xde_types;

namespace RalmeTor.Robots.Component
{
    /// <summary>
    /// Engine side of an XdeRobotArticularTrajectoryRecorder: the engine samples the robot's joint
    /// values (engine units) every period while recording, and saves the samples to a file.
    /// </summary>
    internal class UCRobotArticularTrajectoryRecorder : UnityComponent<RobotArticularTrajectoryRecorder, XdeRobotArticularTrajectoryRecorder>
    {
        /// <summary>
        /// This is the time sent with each sample. It is reset to 0 in Configure and advanced after
        /// each write, so the first sample is stamped 0.
        /// </summary>
        private double m_time;

        public override void Configure()
        {
            m_time = 0;
            m_icc.p_robot = m_behaviour.robot?.Component;
            m_icc.p_period = m_behaviour.period;
            m_icc.p_filename = m_behaviour.filename;
            m_icc.p_save_at_stop = m_behaviour.saveAtStop;
            m_icc.p_record_at_start = m_behaviour.recordAtStart;
            // state starts as Recording exactly when recordAtStart is on, matching
            // p_record_at_start.
            m_behaviour.state = m_behaviour.recordAtStart ? RecordState.Recording : RecordState.NotRecording;
        }

        /// <summary>Hands the engine this step's time and the robot's joint values.</summary>
        public override void Write()
        {
            if (m_behaviour.robot == null)
                return;
            var q = new vector_double();
            foreach (var j in m_behaviour.robot.DofJoints)
                q.data.Add(j.Component?.ClientComponent != null ? j.Component.ClientComponent.position : j.InitialValue / j.Scale);
            m_icc.write_state(m_time, q);
            // The duration is the last timing minus the first, so keypoints at 0.2 and 1.7 give
            // 1.5. With no keypoints it is 0.
            m_behaviour.recordDuration = m_icc.keypoints.Count > 0 ? m_icc.keypoints[m_icc.keypoints.Count - 1].timing - m_icc.keypoints[0].timing : 0;
            // Without a scene instance the clock advances by 0.01 per step.
            m_time += XdeScene.Instance != null ? XdeScene.Instance.timeStep : 0.01;
        }

        /// <summary>The simulation's stop ends a running recording (the engine saves it when save-at-stop is on).</summary>
        public override void Destroy()
        {
            // StopRecording is started but not awaited, and state is set to NotRecording right
            // away.
            if (m_behaviour.state == RecordState.Recording)
                StopRecording();
            m_behaviour.state = RecordState.NotRecording;
        }

        public Task ResetRecording() => m_icc.call_reset_recordingAsync();
        public Task StartRecording(bool append) => m_icc.call_start_recordingAsync(append);
        public Task StopRecording() => m_icc.call_stop_recordingAsync();
        /// <summary>
        /// Returns false without calling the engine when there is no client component.
        /// </summary>
        public Task<bool> SaveRecordingAsync(string file) => m_icc != null ? m_icc.call_save_recordingAsync(file) : Task.FromResult(false);
        public Task<bool> EnableSaveAtStopAsync(bool save) => m_icc.call_enable_save_at_stopAsync(save);
        public Task<bool> SetFilenameAsync(string file) => m_icc.call_set_filenameAsync(file);
    }

    /// <summary>
    /// Engine side of an XdeRobotArticularTrajectoryPlayer: the engine plays the keypoints (engine
    /// units) on the controller's robot, and gives back the keypoint reached each step. Keypoints
    /// loaded in the engine are copied back to the behaviour.
    /// </summary>
    internal class UCRobotArticularTrajectoryPlayer : UnityComponent<RobotArticularTrajectoryPlayer, XdeRobotArticularTrajectoryPlayer>
    {
        public override void Configure()
        {
            m_icc.p_robot = m_behaviour.controller?.robot?.Component;
            m_icc.p_loop = m_behaviour.LoopEnabled;
            m_icc.p_smoothing = m_behaviour.SmoothingEnabled;
            m_icc.p_play_at_start = m_behaviour.enableAtStartup;
            // Keypoints already on the behaviour take precedence over the filename. Neither call
            // is awaited, so Configure returns, and may request play, before the engine has them.
            if (m_behaviour.keypoints.Count > 0)
                m_icc.call_set_keypointsAsync(ToEngine(m_behaviour.keypoints));
            else if (!string.IsNullOrEmpty(m_behaviour.filename))
                LoadTrajectoryAsync(m_behaviour.filename);
            if (m_behaviour.enableAtStartup)
                m_icc.call_playAsync();
        }

        /// <summary>Lets the engine play one step.</summary>
        public override void Write()
        {
            m_icc.step(XdeScene.Instance != null ? XdeScene.Instance.timeStep : 0.01);
        }

        public override void Read()
        {
            // read_state fills index, total, timing and duration on the behaviour directly through
            // ref.
            m_icc.read_state(ref m_behaviour.index, ref m_behaviour.total, ref m_behaviour.timing, ref m_behaviour.duration);
        }

        public Task EnableLoop(bool value) => m_icc.call_enable_loopAsync(value);
        public Task EnableSmoothing(bool value) => m_icc.call_enable_smoothingAsync(value);
        public Task Play() => m_icc.call_playAsync();
        public Task Pause() => m_icc.call_pauseAsync();
        public Task Stop() => m_icc.call_stopAsync();

        public Task<bool> SetKeypoints() => m_icc.call_set_keypointsAsync(ToEngine(m_behaviour.keypoints));

        public async Task<bool> LoadRecordedTrajectoryAsync(XdeRobotArticularTrajectoryRecorder recorder)
        {
            // A null recorder, or a recorder component without a client, sends null as the source.
            var source = recorder != null ? ((UCRobotArticularTrajectoryRecorder)recorder.UnityComponent)?.ClientComponent : null;
            return CopyBack(await m_icc.call_load_recorded_trajectoryAsync(source));
        }

        public async Task<bool> LoadTrajectoryAsync(string file) => CopyBack(await m_icc.call_load_trajectoryAsync(file));

        private bool CopyBack(bool loaded)
        {
            // Keypoints are replaced only when the engine reports success, and the flag is
            // returned unchanged.
            if (loaded)
            {
                m_behaviour.keypoints = m_icc.keypoints.Select(k => new XdeRobotArticularTrajectoryPlayer.RobotKeypoint
                {
                    timing = k.timing,
                    positions = k.positions.data.ToArray(),
                    velocities = k.velocities.data.ToArray(),
                }).ToList();
            }
            return loaded;
        }

        private static List<ArticularKeypoint> ToEngine(List<XdeRobotArticularTrajectoryPlayer.RobotKeypoint> keypoints)
        {
            return keypoints.Select(k =>
            {
                var e = new ArticularKeypoint { timing = k.timing };
                // Null position or velocity arrays are sent as empty lists, so such a keypoint
                // carries no values.
                e.positions.data.AddRange(k.positions ?? new double[0]);
                e.velocities.data.AddRange(k.velocities ?? new double[0]);
                return e;
            }).ToList();
        }
    }
}
