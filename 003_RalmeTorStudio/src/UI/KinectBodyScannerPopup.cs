/*
 * A Unity popup that lets the user pick a Kinect server executable, start or stop it through the
 * scene's ApplicationStartServers, and lists one dropdown entry per player held by PlayerManager.
 * Awake looks up those scene objects and the child widgets by name, so they must exist before the
 * popup wakes. OnEnable then copies the stored server path into the text field each time the popup
 * is shown. A failed start shows a warning that a coroutine clears after two seconds.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using System.Windows.Forms;
using Application = UnityEngine.Application;
using System.Threading.Tasks;

using RalmeTor.Studio;

namespace RalmeTor.Studio.UI {

    public class KinectBodyScannerPopup : Popup {

        private PlayerManager playerManager;
        private ApplicationStartServers startServers;

        private InputField serverFile;
        private Dropdown players;
        private InputField xmlFile;
        private Text numBodies;
        private Text warningMessage;

        private void Awake() {
            playerManager = FindObjectOfType<PlayerManager>();
            startServers = FindObjectOfType<ApplicationStartServers>();
            serverFile = transform.Find("ServerFile").GetComponent<InputField>();
            players = transform.Find("Players").GetComponent<Dropdown>();
            // set players dropdown list
            List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
            // Labels are numbered from one, so three players give Player1, Player2 and Player3;
            // with no players the dropdown is left empty.
            for (int i = 0; i < playerManager.players.Count; i++) {
                options.Add(new Dropdown.OptionData("Player" + (i + 1).ToString()));
            }
            players.options = options;
            xmlFile = transform.Find("XmlFile").GetComponent<InputField>();
            numBodies = transform.Find("NumBodies").GetComponent<Text>();
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        void OnEnable() {
            RefreshPanels();
        }

        private void RefreshPanels() {
            // Runs on every enable, so a path typed into the field but never used to start a
            // server is replaced by the stored path when the popup reopens.
            serverFile.text = startServers.KinectServerPath;
        }

        private void SetWarningMessage(string message) {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2f, ""));
        }

        /// <summary>
        /// Waits dt seconds of scaled game time, then writes the given text; SetWarningMessage
        /// passes an empty string to clear the warning.
        /// </summary>
        private IEnumerator SetWarningMessageInDt(float dt, string message) {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        public void OnServerFileBrowse() {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.AutoUpgradeEnabled = false;
            dialog.RestoreDirectory = true;
            dialog.CheckFileExists = true;
            // An empty field opens the dialog in Unity's data folder; otherwise it opens in the
            // folder holding the current path.
            if (serverFile.text.Length == 0) {
                dialog.InitialDirectory = Application.dataPath;
            } else {
                dialog.InitialDirectory = Path.GetDirectoryName(serverFile.text);
            }
            // Only executables whose names start with run and contain kinect are listed.
            dialog.Filter = "exe files (run*kinect*.exe) | run*kinect*.exe";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                serverFile.text = dialog.FileName;
            }
        }

        public void OnStartKinectServer() {
            string server = serverFile.text;
            // A false result means the server was not started, so the user is asked for a valid
            // file instead.
            if (!startServers.StartKinectServer(server)) {
                SetWarningMessage("Please specify a valid server file.");
            }
        }

        public void OnKillKinectServer() {
            startServers.KillKinectProcesses();
        }

        public void OnScanBodies() {
        }

        public async void OnUpdatePlayer() {
            await Task.FromResult(0);
        }

        public void OnXmlFileBrowse() {
        }

        public void OnExportBodies() {
        }

    }
}
