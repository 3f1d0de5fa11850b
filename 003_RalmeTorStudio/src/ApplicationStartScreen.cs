/*
 * Drives the start menu. On Awake it looks up the mode buttons and network fields by fixed child
 * names, imports the settings file and fills the panel from ApplicationSettings.settings. The UI
 * callbacks write each edited field straight into that shared settings object. The player id, mode
 * and WAN callbacks also redraw the panel, because those values decide which controls are shown.
 * Settings are written to the file only through ExportSettings, which runs before a mode is loaded
 * or the application quits. ImportWebSettingsFile lets a caller await a coroutine that downloads
 * settings from the SettingsFile URI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RalmeTor.Studio
{
    public class ApplicationStartScreen : MonoBehaviour
    {
        /// <summary>
        /// Mode buttons under the ModeButtons child. RefreshNetworkPanel shows or hides them by
        /// player id and viewer flag; viewerMode stays null when no ViewerButton child exists.
        /// </summary>
        private GameObject prepMode;
        private GameObject simuMode;
        private GameObject reportMode;
        private GameObject collabMode;
        private GameObject viewerMode;

        /// <summary>
        /// Network panel controls. The ones looked up with ?. (mode, routerUseWan, routerWss) may
        /// be null, and each use of them is guarded.
        /// </summary>
        private InputField serverAddress;
        private InputField localAddress;
        private Dropdown playerId;
        private Dropdown mode;

        private Toggle routerUseWan;
        private InputField routerAddress;
        private InputField routerPort;
        private InputField routerRealm;
        private Dropdown routerWss;
        public List<string> viewerKeywords = new List<string>();

        public Color hoveredTextColor;
        public Color unhoveredTextColor;
        public Color hoveredNumberColor;
        public Color unhoveredNumberColor;

        /// <summary>
        /// Can be assigned in the Inspector; when it is left empty, Awake falls back to the
        /// NetworkPanel child.
        /// </summary>
        public GameObject networkPanel;
        public bool isViewer = false;

        private void Awake()
        {
            // Transform.Find returns null for a missing child, so .gameObject or GetComponent
            // throws for every name that is not guarded with ?.; only those guarded names are
            // optional.
            GameObject modeButtons = transform.Find("ModeButtons").gameObject;

            prepMode = modeButtons.transform.Find("PreparationButton").gameObject;
            simuMode = modeButtons.transform.Find("SimulationButton").gameObject;
            reportMode = modeButtons.transform.Find("ReportingButton").gameObject;
            collabMode = modeButtons.transform.Find("CollaborationButton").gameObject;
            viewerMode = modeButtons.transform.Find("ViewerButton")?.gameObject;

            if (networkPanel == null)
            {
                networkPanel = transform.Find("NetworkPanel").gameObject;
            }

            serverAddress = networkPanel.transform.Find("ServerAddressValue").GetComponent<InputField>();
            localAddress = networkPanel.transform.Find("LocalAddressValue").GetComponent<InputField>();
            playerId = networkPanel.transform.Find("PlayerIdValue").GetComponent<Dropdown>();
            mode = networkPanel.transform.Find("AdvancedModeValue")?.GetComponent<Dropdown>();

            routerUseWan = networkPanel.transform.Find("RouterUseWan")?.GetComponent<Toggle>();
            routerAddress = networkPanel.transform.Find("RouterAddressValue").GetComponent<InputField>();
            routerPort = networkPanel.transform.Find("RouterPortValue").GetComponent<InputField>();
            routerRealm = networkPanel.transform.Find("RouterRealmValue").GetComponent<InputField>();
            routerWss = networkPanel.transform.Find("RouterWssValue")?.GetComponent<Dropdown>();

            // The import runs before RefreshNetworkPanel so the panel reads the imported values.
            ApplicationSettings.ImportSettingsFile();
            RefreshNetworkPanel();
        }

        /// <summary>
        /// The int from the caller is cast directly to ApplicationManager.ApplicationMode. Settings
        /// are exported first so the current network values are in the file before the mode
        /// changes.
        /// </summary>
        public void LoadScene(int applicationMode)
        {
            ExportSettings();
            ApplicationManager.LoadApplicationMode((ApplicationManager.ApplicationMode)applicationMode);
        }

        /// <summary>
        /// Settings are exported before Application.Quit, which has no effect in the editor.
        /// </summary>
        public void CloseApplication()
        {
            ExportSettings();
            Application.Quit();
        }

        /// <summary>
        /// Redraws the whole panel from ApplicationSettings.settings. The id, mode and WAN handlers
        /// call it again so that visibility follows the new values.
        /// </summary>
        private void RefreshNetworkPanel()
        {
            bool closed = false;

            string server = ApplicationSettings.settings.serverAddress;
            string local = ApplicationSettings.settings.localAddress;
            int id = ApplicationSettings.settings.playerId;
            bool viewer = ApplicationSettings.settings.isViewer;

            // Player id 1 without the viewer flag gets preparation, simulation and reporting; any
            // other id gets only collaboration; id 1 with the viewer flag gets the viewer button.
            // For example, id 2 shows collaboration alone whatever the viewer flag is.
            prepMode.SetActive(id == 1 && !viewer);
            simuMode.SetActive(id == 1 && !viewer);
            reportMode.SetActive(id == 1 && !viewer);
            collabMode.SetActive(id != 1);
            if (viewerMode != null)
            {
                viewerMode.SetActive(id == 1 && viewer);
            }
            else if (viewer)
            {
                Debug.Log("You should add a viewer button in viewer mode.");
            }
            // With useWan on, the server address field is hidden and the router fields below are
            // shown instead, matching GetEndpoint in ApplicationStartServers, which uses router
            // values when useWan is set.
            serverAddress.gameObject.SetActive(!ApplicationSettings.settings.useWan);
            // A viewer gets read-only address fields, but the player id stays editable.
            serverAddress.interactable = !closed && !viewer;
            localAddress.interactable = !closed && !viewer;
            playerId.interactable = !closed;

            serverAddress.text = server;
            localAddress.text = local;
            // Dropdown indices start at 0 and player ids at 1, so id 1 selects index 0;
            // OnSetPlayerId adds the 1 back.
            playerId.value = id - 1;
            
            routerAddress.gameObject.SetActive(ApplicationSettings.settings.useWan);
            routerPort.gameObject.SetActive(ApplicationSettings.settings.useWan);
            routerRealm.gameObject.SetActive(ApplicationSettings.settings.useWan);
            if (routerWss != null)
            {
                routerWss.gameObject.SetActive(ApplicationSettings.settings.useWan);
            }
            routerAddress.interactable = !closed && !viewer;
            routerPort.interactable = !closed && !viewer;
            routerRealm.interactable = !closed && !viewer;
            if (routerWss != null)
            {
                routerWss.interactable = !closed && !viewer;
            }
            if (routerUseWan != null)
            {
                routerUseWan.interactable = !closed && !viewer;
            }

            routerAddress.text = ApplicationSettings.settings.routerAddress;
            // The port is stored as an int and shown as text; OnSetRouterPort parses it back.
            routerPort.text = ApplicationSettings.settings.routerPort.ToString();
            routerRealm.text = ApplicationSettings.settings.routerRealm;
            if (routerWss != null)
            {
                // Index 1 means wss and 0 means plain; OnSetRouterWss reads it back the same way.
                routerWss.value = ApplicationSettings.settings.useWss ? 1 : 0;
            }
            if (routerUseWan != null)
            {
                routerUseWan.isOn = ApplicationSettings.settings.useWan;
            }

            if (mode != null)
            {
                // The advanced mode selector is visible only for player id 1.
                mode.gameObject.SetActive(id == 1);

                // The stored mode is a hash produced by Password.GetHash, so each option's text is
                // checked with Password.Verify. When several options match, the last one wins;
                // when none match, the dropdown keeps its current index.
                if (mode.options != null && mode.options.Count > 0)
                {
                    for (int i = 0; i < mode.options.Count; ++i)
                    {
                        if (Password.Verify(mode.options[i].text, ApplicationSettings.settings.mode))
                        {
                            mode.value = i;
                        }
                    }
                }
                else
                {
                    // With no options, the index is reset to 0.
                    mode.value = 0;
                }
            }
        }

        public void OnSetPlayerId()
        {
            // Turns the zero-based index back into a one-based id (index 2 stores id 3), then
            // redraws, because the id decides which mode buttons and the mode selector show.
            int newId = playerId.value + 1;
            ApplicationSettings.settings.playerId = newId;
            RefreshNetworkPanel();
        }

        public void OnSetMode()
        {
            // Stores a hash of the selected option's text rather than the text itself;
            // RefreshNetworkPanel matches it back with Password.Verify.
            ApplicationSettings.settings.mode = Password.GetHash(mode.options[mode.value].text);
            RefreshNetworkPanel();
        }

        /// <summary>
        /// These handlers only update the shared settings object; nothing is written to the file
        /// until ExportSettings runs.
        /// </summary>
        public void OnSetServerAddress()
        {
            ApplicationSettings.settings.serverAddress = serverAddress.text;
        }

        public void OnSetLocalAddress()
        {
            ApplicationSettings.settings.localAddress = localAddress.text;
        }

        public void OnSetRouterAddress()
        {
            ApplicationSettings.settings.routerAddress = routerAddress.text;
        }

        public void OnSetRouterPort()
        {
            // int.Parse throws on empty or non-numeric text, and routerPort then keeps its
            // previous value.
            ApplicationSettings.settings.routerPort = int.Parse(routerPort.text);
        }

        public void OnSetRouterRealm()
        {
            ApplicationSettings.settings.routerRealm = routerRealm.text;
        }

        public void OnSetRouterWss()
        {
            ApplicationSettings.settings.useWss = routerWss.value == 1;
        }

        /// <summary>
        /// Redraws because useWan switches between the server address field and the router fields.
        /// </summary>
        public void OnSetRouterUseWan()
        {
            ApplicationSettings.settings.useWan = routerUseWan.isOn;
            RefreshNetworkPanel();
        }

        private void ExportSettings()
        {
            ApplicationSettings.ExportSettingsFile();
        }

        /// <summary>
        /// The button needs children named Text and Number, each with a Text component; if either
        /// child is missing, Find returns null and GetComponent on it throws.
        /// </summary>
        public void OnHoverButtonEnter(Transform button)
        {
            Text text = button.Find("Text").GetComponent<Text>();
            Text number = button.Find("Number").GetComponent<Text>();
            text.color = hoveredTextColor;
            number.color = hoveredNumberColor;
        }

        public void OnHoverButtonExit(Transform button)
        {
            Text text = button.Find("Text").GetComponent<Text>();
            Text number = button.Find("Number").GetComponent<Text>();
            text.color = unhoveredTextColor;
            number.color = unhoveredNumberColor;
        }

        /// <summary>
        /// True while the download coroutine runs; ImportWebSettingsFile polls it to know when to
        /// return.
        /// </summary>
        private bool isImportingWebSettings = false;

        /// <summary>
        /// Returns at once when SettingsFile is empty. Otherwise it starts the coroutine, which
        /// sets the flag before its first yield, so the loop already sees true and yields on each
        /// pass until the coroutine clears the flag. Because it uses StartCoroutine, it has to be
        /// called from the Unity main thread.
        /// </summary>
        public async Task ImportWebSettingsFile()
        {
            if (ApplicationSettings.SettingsFile.Length == 0)
            {
                return;
            }

            StartCoroutine(ImportWebSettingsFileAsync(ApplicationSettings.SettingsFile));
            while (isImportingWebSettings)
            {
                await Task.Yield();
            }
        }

        IEnumerator ImportWebSettingsFileAsync(string uri)
        {
            // Set before the first yield, so the flag is already true when StartCoroutine returns
            // to ImportWebSettingsFile.
            isImportingWebSettings = true;
            using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
            {
                // Request and wait for the desired page.
                yield return webRequest.SendWebRequest();
                // A failed request is only logged; the flag is still cleared at the end so the
                // awaiting task finishes.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log("Web request error: " + webRequest.error);
                }
                else
                {
                    Debug.Log("Web request success");
                    try
                    {
                        // The downloaded text is passed to ImportSettingsFile with false as its
                        // second argument. The finally clears the flag even if the import throws,
                        // so the polling loop in ImportWebSettingsFile still ends.
                        ApplicationSettings.ImportSettingsFile(webRequest.downloadHandler.text, false);
                    }
                    finally
                    {
                        isImportingWebSettings = false;
                    }
                }
            }
            // Clears the flag on the failure path, which has no finally of its own.
            isImportingWebSettings = false;
        }
    }
}
