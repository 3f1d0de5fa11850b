// Stands in for the XDE engine's articular trajectory recorder and player clients
// (xde.client.robots). Plain stand-in: the engine does not integrate the robot, so the recorder's
// unity component hands it each step's time and joint values (engine units), which it samples every
// period; recordings are saved to and loaded from a text file of this stand-in's own (one keypoint a
// line: timing; positions; velocities). The player's unity component hands it each step's duration:
// while playing, its time runs through the keypoints (and wraps when looping, stops at the end
// otherwise); it does not move the robot.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using xde_types;

namespace xde.client.robots
{
    using xde.client.core;

    public class ArticularKeypoint
    {
        public double timing;
        public vector_double positions = new vector_double();
        public vector_double velocities = new vector_double();
    }

    public class RobotArticularTrajectoryRecorder : ClientComponent
    {
        public Robot p_robot;
        public double p_period = 0.1;
        public string p_filename = "";
        public bool p_save_at_stop;
        public bool p_record_at_start;

        public readonly List<ArticularKeypoint> keypoints = new List<ArticularKeypoint>();
        public bool recording;
        bool m_started;

        /// <summary>One step of the robot: recorded when recording and a period has passed since the last keypoint.</summary>
        public void write_state(double time, vector_double q)
        {
            if (!m_started)
            {
                m_started = true;
                recording |= p_record_at_start;
            }
            if (!recording)
                return;
            var last = keypoints.Count > 0 ? keypoints[keypoints.Count - 1] : null;
            if (last != null && time - last.timing < p_period - 1e-9)
                return;
            var k = new ArticularKeypoint { timing = time };
            for (int i = 0; i < q.data.Count; i++)
            {
                k.positions.data.Add(q.data[i]);
                k.velocities.data.Add(last != null && time > last.timing ? (q.data[i] - last.positions.data[i]) / (time - last.timing) : 0);
            }
            keypoints.Add(k);
        }

        public Task call_start_recordingAsync(bool append)
        {
            if (!append)
                keypoints.Clear();
            recording = true;
            return Task.CompletedTask;
        }

        public async Task call_stop_recordingAsync()
        {
            recording = false;
            if (p_save_at_stop && !string.IsNullOrEmpty(p_filename))
                await call_save_recordingAsync(p_filename);
        }

        public Task call_reset_recordingAsync()
        {
            keypoints.Clear();
            return Task.CompletedTask;
        }

        public Task<bool> call_save_recordingAsync(string file)
        {
            try
            {
                File.WriteAllLines(file, keypoints.Select(Format));
                return Task.FromResult(true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return Task.FromResult(false);
            }
        }

        public Task<bool> call_enable_save_at_stopAsync(bool value) { p_save_at_stop = value; return Task.FromResult(true); }
        public Task<bool> call_set_filenameAsync(string value) { p_filename = value; return Task.FromResult(true); }

        static string Format(ArticularKeypoint k) =>
            k.timing.ToString("R", CultureInfo.InvariantCulture) + ";" + Join(k.positions) + ";" + Join(k.velocities);

        static string Join(vector_double v) => string.Join(" ", v.data.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
    }

    public class RobotArticularTrajectoryPlayer : ClientComponent
    {
        public Robot p_robot;
        public bool p_loop = true;
        public bool p_smoothing;
        public bool p_play_at_start;

        public readonly List<ArticularKeypoint> keypoints = new List<ArticularKeypoint>();
        public bool playing, paused;

        public Task call_enable_loopAsync(bool value) { p_loop = value; return Task.CompletedTask; }
        public Task call_enable_smoothingAsync(bool value) { p_smoothing = value; return Task.CompletedTask; }
        public Task call_playAsync() { if (!paused) m_time = 0; playing = true; paused = false; return Task.CompletedTask; }
        public Task call_pauseAsync() { paused = true; return Task.CompletedTask; }
        public Task call_stopAsync() { playing = paused = false; m_time = 0; return Task.CompletedTask; }

        public Task<bool> call_set_keypointsAsync(List<ArticularKeypoint> value)
        {
            keypoints.Clear();
            keypoints.AddRange(value);
            return Task.FromResult(true);
        }

        /// <summary>Takes the recorder's keypoints; false when it recorded none.</summary>
        public Task<bool> call_load_recorded_trajectoryAsync(RobotArticularTrajectoryRecorder recorder)
        {
            if (recorder == null || recorder.keypoints.Count == 0)
                return Task.FromResult(false);
            return call_set_keypointsAsync(recorder.keypoints.ToList());
        }

        /// <summary>Reads a saved recording; false when the file cannot be read or holds no keypoint.</summary>
        public Task<bool> call_load_trajectoryAsync(string file)
        {
            var loaded = new List<ArticularKeypoint>();
            try
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length == 0)
                        continue;
                    var parts = line.Split(';');
                    loaded.Add(new ArticularKeypoint { timing = Parse(parts[0]), positions = Vector(parts[1]), velocities = Vector(parts[2]) });
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                return Task.FromResult(false);
            }
            if (loaded.Count == 0)
                return Task.FromResult(false);
            return call_set_keypointsAsync(loaded);
        }

        double m_time;

        /// <summary>One step of dt seconds.</summary>
        public void step(double dt)
        {
            if (!playing || paused || keypoints.Count == 0)
                return;
            m_time += dt;
            double duration = keypoints[keypoints.Count - 1].timing;
            if (m_time > duration + 1e-9)
            {
                if (p_loop && duration > 0)
                    m_time %= duration;
                else
                    call_stopAsync();
            }
        }

        /// <summary>Playback state: keypoint reached, keypoint count, time in the trajectory and its duration.</summary>
        public void read_state(ref int index, ref int total, ref double timing, ref double duration)
        {
            total = keypoints.Count;
            duration = total > 0 ? keypoints[total - 1].timing : 0;
            if (!playing)
                m_time = 0;
            timing = m_time;
            index = 0;
            while (index + 1 < total && keypoints[index + 1].timing <= m_time + 1e-9)
                index++;
        }

        static double Parse(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        static vector_double Vector(string s)
        {
            var v = new vector_double();
            foreach (var x in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                v.data.Add(Parse(x));
            return v;
        }
    }
}
