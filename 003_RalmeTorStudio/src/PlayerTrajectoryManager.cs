/*
 * Maps a player id and a body-part index to a transform inside that player's hierarchy, and
 * forwards trajectory-recorder commands for it to the scene's TrajectoryManager. Both managers are
 * looked up once in Awake, and the other methods dereference them without null checks. Creating
 * and removing work on one node chosen from a table of candidate paths. The query, playback,
 * display and export methods instead act on every TrajectoryRecorder found under the player's
 * object, and the getters read the first one. Player methods first check PlayerIsCreated and
 * otherwise do nothing or return false, an empty string or an all-false list.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RalmeTor.Studio
{
    public class PlayerTrajectoryManager : MonoBehaviour
    {
        TrajectoryManager trajectoryManager;
        PlayerManager playerManager;
        /// <summary>
        /// Each inner list holds alternative paths, relative to the player's root, for one body
        /// part. The outer index is the trajNodeId taken by the public methods and the index in the
        /// list GetTrajectoryRecordersForPlayer returns. Paths are tried in order and the first
        /// that Transform.Find resolves is used; for index 1, "Devices/RightHand/palm" wins when
        /// present, else the FullBody right_hand path.
        /// </summary>
        List<List<string>> trajNodeNames = new List<List<string>>()
        {
            new List<string>() { "Devices/HeadPos", @"Devices/HumanManager/FullBody/Head" },
            new List<string>() { "Devices/RightHand/palm", @"Devices/HumanManager/FullBody/right_hand" },
            new List<string>() { "Devices/LeftHand/palm", @"Devices/HumanManager/FullBody/left_hand" }
        };

        void Awake()
        {
            // FindObjectOfType returns null when no such object is loaded, so both managers must
            // be in the scene before this component awakes.
            this.trajectoryManager = UnityEngine.Object.FindObjectOfType<TrajectoryManager>();
            this.playerManager = UnityEngine.Object.FindObjectOfType<PlayerManager>();
        }

        /// <summary>
        /// An unknown player, a trajNodeId outside 0..2, or a part none of whose paths resolve all
        /// end silently with no recorder created.
        /// </summary>
        public void CreateTrajectoryRecorderForPlayer(int playerId, int trajNodeId)
        {
            if (!playerManager.PlayerIsCreated(playerId))
            {
                return;
            }
            if (trajNodeId >= 0 && trajNodeId < trajNodeNames.Count)
            {
                for (int i = 0; i < trajNodeNames[trajNodeId].Count; i++)
                {
                    Transform node = playerManager.Player(playerId).transform.Find(trajNodeNames[trajNodeId][i]);
                    if (node != null)
                    {
                        trajectoryManager.CreateTrajectoryRecorder(node);
                        // Returning on the first match means a part whose two hierarchies both
                        // exist still gets just one recorder.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the node with the same lookup as creation, so it removes the recorder from the
        /// node that creation would have picked.
        /// </summary>
        public void RemoveTrajectoryRecordersForPlayer(int playerId, int trajNodeId)
        {
            if (!playerManager.PlayerIsCreated(playerId))
            {
                return;
            }
            if (trajNodeId >= 0 && trajNodeId < trajNodeNames.Count)
            {
                for (int i = 0; i < trajNodeNames[trajNodeId].Count; i++)
                {
                    Transform node = playerManager.Player(playerId).transform.Find(trajNodeNames[trajNodeId][i]);
                    if (node != null)
                    {
                        trajectoryManager.RemoveTrajectoryRecorder(node);
                        return;
                    }
                }
            }
        }

        public List<bool> GetTrajectoryRecordersForPlayer(int playerId)
        {
            // The list is filled with false before the player check, so its length always equals
            // trajNodeNames.Count, even for an unknown player.
            List<bool> trajr = new List<bool>();
            for (int i = 0; i < trajNodeNames.Count; i++)
            {
                trajr.Add(false);
            }
            if (!playerManager.PlayerIsCreated(playerId))
            {
                return trajr;
            }

            for (int i = 0; i < trajNodeNames.Count; i++)
            {
                for (int j = 0; j < trajNodeNames[i].Count; j++)
                {
                    Transform node = playerManager.Player(playerId).transform.Find(trajNodeNames[i][j]);
                    if (node != null)
                    {
                        // Only the first resolved path is tested; the break means a recorder on a
                        // later fallback path for the same part is not seen.
                        trajr[i] = ObjectManager.IsPartValid<TrajectoryRecorder>(node);
                        break;
                    }
                }
            }
            return trajr;
        }

        /// <summary>
        /// Returns true only with a non-null result: the first TrajectoryRecorder in hierarchy
        /// order under the player. It returns false for an unknown player or a player with none.
        /// </summary>
        private bool GetFirstRecorder(int playerId, out TrajectoryRecorder result)
        {
            if (!this.playerManager.PlayerIsCreated(playerId))
            {
                result = null;
                return false;
            }
            // GetComponentsInChildren without includeInactive skips recorders on inactive objects.
            // The root object is searched along with its children.
            TrajectoryRecorder[] arr = this.playerManager.Player(playerId).GetComponentsInChildren<TrajectoryRecorder>();
            result = (arr.Length > 0 ? arr[0] : null);
            return (arr.Length > 0);
        }

        private TrajectoryRecorder[] GetRecorders(int playerId)
        {
            if (!this.playerManager.PlayerIsCreated(playerId))
            {
                // An empty array instead of null lets every caller's loop simply run zero times.
                return new TrajectoryRecorder[0];
            }
            return this.playerManager.Player(playerId).GetComponentsInChildren<TrajectoryRecorder>();
        }

        /// <summary>
        /// These getters reflect only the first recorder; if recorders under the player disagree,
        /// the others are not reported.
        /// </summary>
        public bool GetShowTrajForPlayer(int playerId)
        {
            if (!GetFirstRecorder(playerId, out var rec))
            {
                return false;
            }
            return rec.displayer.showTrajectory;
        }

        public bool GetShowFramesForPlayer(int playerId)
        {
            if (!GetFirstRecorder(playerId, out var rec))
            {
                return false;
            }
            return rec.displayer.showOrientations;
        }

        public bool GetRecordAtStartForPlayer(int playerId)
        {
            if (!GetFirstRecorder(playerId, out var rec))
            {
                return false;
            }
            return rec.recordAtStart;
        }

        public bool IsRecording(int playerId)
        {
            if (!GetFirstRecorder(playerId, out var rec))
            {
                return false;
            }
            return rec.IsRecording;
        }

        public bool IsPaused(int playerId)
        {
            if (!GetFirstRecorder(playerId, out var rec))
            {
                return false;
            }
            return rec.IsPaused;
        }

        /// <summary>
        /// Acts on every recorder under the player, including recorders not created through
        /// CreateTrajectoryRecorderForPlayer.
        /// </summary>
        public void StartRecordingForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.StartRecording(recorders[i]);
            }
        }

        public void PauseRecordingForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.PauseRecording(recorders[i]);
            }
        }

        public void ResumeRecordingForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.ResumeRecording(recorders[i]);
            }
        }

        public void StopRecordingForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.StopRecording(recorders[i]);
            }
        }

        public void ClearRecordingForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.ClearRecording(recorders[i]);
            }
        }

        public void SetRecordAtStartForPlayer(int playerId, bool recordAtStart)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.SetTrajRecordAtStart(recorders[i], recordAtStart);
            }
        }

        public void ShowTrajectoryForPlayer(int playerId, bool show)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.ShowTraj(recorders[i].displayer, show);
            }
        }

        public void ShowFramesForPlayer(int playerId, bool show)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.ShowFrames(recorders[i].displayer, show);
            }
        }

        public void BrowseExportFileForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            if (recorders.Length == 0)
            {
                return;
            }
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.AutoUpgradeEnabled = false;
            ofd.RestoreDirectory = true;
            // CheckFileExists is off so the user can type a new file name rather than pick an
            // existing one.
            ofd.CheckFileExists = false;
            // Starts the dialog in the folder of the first recorder's current export file, or in
            // the Unity data folder when that path is empty.
            if (recorders.Length > 0 && recorders[0].data.exportFile.Length > 0)
            {
                ofd.InitialDirectory = Path.GetDirectoryName(recorders[0].data.exportFile);
            }
            else
            {
                ofd.InitialDirectory = UnityEngine.Application.dataPath;
            }
            ofd.Filter = "Csv files (*.csv) | *.csv";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                string selectedFilePath = ofd.FileName;
                // The extension is dropped and "_" is appended, so the chosen name becomes a
                // prefix shared by one file per recorder.
                string basePath = Path.GetDirectoryName(selectedFilePath) + "/" + Path.GetFileNameWithoutExtension(selectedFilePath) + "_";
                for (int i = 0; i < recorders.Length; i++)
                {
                    // Parent and recorder names keep the files apart. With a chosen file run.csv
                    // in folder D, a recorder "Head" whose parent is "FullBody" exports to D +
                    // "/run_FullBody_Head.csv".
                    recorders[i].data.exportFile = basePath + recorders[i].transform.parent.name + "_" + recorders[i].name + ".csv";
                }
            }
        }

        /// <summary>
        /// Each recorder writes to its own data.exportFile, so running BrowseExportFileForPlayer
        /// first gives them distinct paths.
        /// </summary>
        public void ExportTrajectoryForPlayer(int playerId)
        {
            var recorders = this.GetRecorders(playerId);
            for (int i = 0; i < recorders.Length; i++)
            {
                this.trajectoryManager.ExportTrajectory(recorders[i]);
            }
        }

        /// <summary>
        /// After a browse, this returns the first recorder's derived file name, not the base name
        /// the user picked.
        /// </summary>
        public string GetExportFileForPlayer(int playerId)
        {
            if (GetFirstRecorder(playerId, out var rec))
            {
                return rec.data.exportFile;
            }
            return "";
        }
    }
}
