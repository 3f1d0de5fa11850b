/*
 * Lists scene (.xbf) and record (.xrf) files offered by the web loader and lets the user load one
 * of them. Awake caches the loader components and child widgets by name, then starts a fetch that
 * fills both dropdowns. Each fetch or load freezes the menu while it is awaited. When the scene
 * loader raises LoadingStarted, this popup opens the scene loading popup and closes itself.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class WebLoaderPopup : Popup
    {
        private WebLoader webLoader;
        private SceneLoader sceneLoader;
        private SceneRecorder sceneRecorder;

        //Scene loading popup
        public SceneLoaderPopup sceneLoaderPopup;

        /// <summary>
        /// Full paths as returned by the web loader. The dropdowns show only file names, so a
        /// dropdown index is used directly as an index into these lists.
        /// </summary>
        private List<string> sceneFiles = new List<string>();
        private List<string> recordFiles = new List<string>();

        private InputField webAddress;
        private Dropdown sceneFilesDropdown;
        private Dropdown recordFilesDropdown;
        private Text warningMessage;
        private GameObject infoMessage;
        private GameObject buttons;

        private void Awake()
        {
            webLoader = FindObjectOfType<WebLoader>();
            sceneLoader = FindObjectOfType<SceneLoader>();
            sceneRecorder = FindObjectOfType<SceneRecorder>();

            webAddress = transform.Find("WebAddress").GetComponent<InputField>();
            sceneFilesDropdown = transform.Find("SceneFiles").GetComponent<Dropdown>();
            recordFilesDropdown = transform.Find("RecordFiles").GetComponent<Dropdown>();
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
            infoMessage = transform.Find("InfoMessage").gameObject;
            buttons = transform.Find("Buttons").gameObject;
            // Runs synchronously up to its first await, so the menu is already frozen when Awake
            // returns.
            OnRefreshWebFiles();
        }

        private void OnEnable()
        {
            // Subscribed only while enabled and paired with the removal in OnDisable, so a closed
            // popup does not react to loads started elsewhere.
            sceneLoader.LoadingStarted += LoadingStarted;
            RefreshWebAddress();
        }

        private void OnDisable()
        {
            sceneLoader.LoadingStarted -= LoadingStarted;
        }

        private void LoadingStarted ()
        {
            sceneLoaderPopup.OpenPopup();
            ClosePopup();
        }

        private void RefreshWebAddress()
        {
            webAddress.text = webLoader.webAddress;
            webAddress.interactable = !ApplicationSettings.settings.isViewer;
        }

        private void RefreshWebFiles()
        {
            List<Dropdown.OptionData> sceneOptions = new List<Dropdown.OptionData>();
            foreach (string file in sceneFiles)
            {
                sceneOptions.Add(new Dropdown.OptionData(Path.GetFileName(file)));
            }
            sceneFilesDropdown.options = sceneOptions;

            List<Dropdown.OptionData> recordOptions = new List<Dropdown.OptionData>();
            foreach (string file in recordFiles)
            {
                recordOptions.Add(new Dropdown.OptionData(Path.GetFileName(file)));
            }
            recordFilesDropdown.options = recordOptions;

        }

        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;

            // Shows the message for 2 seconds, after which a coroutine resets it to empty.
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private System.Collections.IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);

            warningMessage.text = message;
        }

        protected override void FreezeMenu(bool freeze)
        {
            buttons.SetActive(!freeze);
            // Unfreezing still leaves the address read-only in viewer mode, matching
            // RefreshWebAddress.
            webAddress.interactable = !freeze && !ApplicationSettings.settings.isViewer;
            sceneFilesDropdown.interactable = !freeze;
            recordFilesDropdown.interactable = !freeze;
            infoMessage.SetActive(freeze);
            base.FreezeMenu(freeze);
        }

        public void OnSetWebAddress ()
        {
            // Only stores the address. The file lists are not fetched again until
            // OnRefreshWebFiles runs.
            webLoader.webAddress = webAddress.text;
        }

        public async void OnRefreshWebFiles()
        {
            FreezeMenu(true);
            bool success = await webLoader.FetchWebFilesAsync(".xbf");
            // WebFiles is read right after each fetch, before the next fetch with the other
            // extension is started.
            sceneFiles = webLoader.WebFiles;

            // The |= reports success if either fetch succeeded: a failed .xbf fetch followed by a
            // successful .xrf fetch still shows the success message.
            success |= await webLoader.FetchWebFilesAsync(".xrf");
            recordFiles = webLoader.WebFiles;
            FreezeMenu(false);

            if (success)
            {
                SetWarningMessage("Web request success.");
            }
            else
            {
                SetWarningMessage("Web request error.");
            }

            RefreshWebFiles();
        }

        public async void OnLoadSceneFile ()
        {
            // An empty list or an out-of-range dropdown index makes this call do nothing.
            if (sceneFilesDropdown.value >=0 && sceneFilesDropdown.value < sceneFiles.Count)
            {
                sceneLoader.scenePath = sceneFiles[sceneFilesDropdown.value];
                FreezeMenu(true);
                // The path is handed over through scenePath, set just above, rather than as an
                // argument.
                await sceneLoader.LoadSceneObjectsFromWebAsync();
                FreezeMenu(false);
            }
        }

        public async void OnLoadRecordFile ()
        {
            if (recordFilesDropdown.value >= 0 && recordFilesDropdown.value < recordFiles.Count)
            {
                sceneRecorder.recordPath = recordFiles[recordFilesDropdown.value];
                FreezeMenu(true);
                await sceneRecorder.LoadReplaySceneFromWebAsync();
                FreezeMenu(false);
            }
        }
    }
}
