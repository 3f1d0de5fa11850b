/*
 * Drives the scene load and save popup from the scene's SceneLoader. Three child panels (idle,
 * operating, finished) are kept in a list, and SetState shows one of them by matching its index to
 * the State value. OnEnable subscribes to the loader's start and end events. Any start event
 * switches to the operating panel and freezes the menu. The end handlers switch to finished with a
 * summary, except after a successful web fetch. Update redraws the operating panel's message and
 * progress bar every frame from the loader's flags. The button handlers check the scene path and
 * then ask the loader to load, save or stop; the static BrowseSceneFile picks the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class SceneLoaderPopup : Popup
    {
        private SceneLoader loader;

        /// <summary>
        /// Indexed by State, so the order of the Add calls in Awake must match the enum order IDLE,
        /// OPERATING, FINISHED.
        /// </summary>
        private List<GameObject> loaderStates = new List<GameObject>();

        // IDLE state
        private InputField fileName;

        // OPERATING state
        private Text loadingMessage;
        private Text loadingMessageFinished;
        private RectTransform loadingProgressBar;

        private Text warningMessage;

        private new void Awake()
        {
            loader = FindObjectOfType<SceneLoader>();

            loaderStates.Add(transform.Find("LoaderIdle").gameObject);
            loaderStates.Add(transform.Find("LoaderOperating").gameObject);
            loaderStates.Add(transform.Find("LoaderFinished").gameObject);

            fileName = loaderStates[0].transform.Find("FileName").GetComponent<InputField>();
            loadingMessage = loaderStates[1].transform.Find("LoadingMessage").GetComponent<Text>();
            loadingProgressBar = loaderStates[1].transform.Find("LoadingProgressBar").GetComponent<RectTransform>();
            loadingMessageFinished = loaderStates[2].transform.Find("LoadingMessage").GetComponent<Text>();

            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        private void OnEnable()
        {
            loader.FetchingWebFilesStarted += OperationStarted;
            loader.SavingStarted += OperationStarted;
            loader.LoadingStarted += OperationStarted;

            loader.FetchingWebFilesEnded += FetchingWebFilesEnded;
            loader.SavingEnded += SavingEnded;
            loader.PostLoadingEnded += LoadingEnded;

            // The panel is chosen from the loader's current activity, so a popup opened in the
            // middle of an operation shows progress instead of the idle panel.
            if (!loader.IsOperating)
            {
                SetState(State.IDLE);
            }
            else
            {
                SetState(State.OPERATING);
            }

            RefreshFileName();
        }

        private void OnDisable()
        {
            loader.FetchingWebFilesStarted -= OperationStarted;
            loader.SavingStarted -= OperationStarted;
            loader.LoadingStarted -= OperationStarted;

            loader.FetchingWebFilesEnded -= FetchingWebFilesEnded;
            loader.SavingEnded -= SavingEnded;
            loader.PostLoadingEnded -= LoadingEnded;
        }

        private void Update()
        {
            RefreshLoader();
        }

        private void SetState(State state)
        {
            // Afterwards exactly one panel is active; for OPERATING (1), only loaderStates[1] is
            // shown and panels 0 and 2 are hidden.
            for (int i = 0; i < loaderStates.Count; i++)
            {
                if (i == (int)state)
                {
                    loaderStates[i].SetActive(true);
                }
                else
                {
                    loaderStates[i].SetActive(false);
                }
            }
        }

        private void OperationStarted()
        {
            SetState(State.OPERATING);

            FreezeMenu(true);
        }

        private void FetchingWebFilesEnded(bool success)
        {

            // A successful fetch changes nothing here: the popup stays in OPERATING, and
            // FreezeMenu(false) is not called on this path.
            if(success)
            {
                return;
            }

            SetState(State.FINISHED);
            SetLoadingMessageFinished("Fetching from Web failed" +
                "\n" + Path.GetFileName(loader.scenePath));

            FreezeMenu(false);

        }

        private void LoadingEnded()
        {

            SetState(State.FINISHED);
            // The timing is truncated, not rounded; a TotalLoadTiming of 12.9 shows as 12 seconds.
            SetLoadingMessageFinished("Loading complete ! (in " + ((int)loader.TotalLoadTiming).ToString() + " seconds)" +
                 "\n" + Path.GetFileName(loader.scenePath));
            FreezeMenu(false);
        }

        private void SavingEnded(bool success)
        {
            SetState(State.FINISHED);

            if (success)
            {

                SetLoadingMessageFinished("Saving complete ! (in " + ((int)loader.SaveTiming).ToString() + " seconds)" +
                     "\n" + Path.GetFileName(loader.scenePath));
            }
            else
            {
                SetLoadingMessageFinished("Saving failed" + "\n" + Path.GetFileName(loader.scenePath));

            }
            FreezeMenu(false);
        }

        /// <summary>
        /// Runs every frame from Update. The four checks are independent, so when several flags are
        /// set at once the last matching one wins: saving overrides post-loading, post-loading
        /// overrides loading, and loading overrides fetching. Fetching has no progress value, so it
        /// resets the bar to zero.
        /// </summary>
        private void RefreshLoader()
        {


            if (loader.IsFetchingFilesFromWeb)
            {
                SetLoadingMessage("Fetching Scene from Web . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(0);
            }
            if (loader.IsLoading)
            {
                SetLoadingMessage("Loading Scene . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(loader.LoadingProgress);
            }
            if (loader.IsPostLoading)
            {
                SetLoadingMessage("Loading Scene . . . Post Process . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(loader.PostLoadingProgress);
            }
            if (loader.IsSaving)
            {
                SetLoadingMessage("Saving Scene . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(loader.SavingProgress);
            }
        }

        private void RefreshFileName()
        {
            SetFileName(System.IO.Path.GetFileNameWithoutExtension(loader.scenePath));
        }

        private void SetFileName(string name)
        {
            fileName.text = name;
        }

        private void SetLoadingMessage(string message)
        {

            loadingMessage.text = message;
        }

        private void SetLoadingMessageFinished(string message)
        {

            loadingMessageFinished.text = message;
        }

        private void SetProgressBar(float progress)
        {
            // The progress becomes the bar's x scale while y and z are kept, so 0.25 draws the bar
            // at a quarter of its unscaled width.
            Vector3 vec = loadingProgressBar.localScale;
            vec.x = progress;
            loadingProgressBar.localScale = vec;
        }

        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2f, ""));
        }

        System.Collections.IEnumerator SetWarningMessageInDt(float dt, string message)
            {
                yield return new WaitForSeconds(dt);
                warningMessage.text = message;
            }

        public void OnFileBrowse()
        {
            Debug.LogWarning("This method is deprecated, please now use OnFileBrowse(bool isSaving)");
            OnFileBrowse(false);
        }

        public void OnFileBrowse(bool isSaving)
        {
            // When the result is true, the shown name is refreshed from the new scenePath; any
            // false result shows the warning below.
            if (BrowseSceneFile(loader, isSaving))
            {
                RefreshFileName();
            }
            else
            {
                SetWarningMessage("There is no .xbf file attached to the image file.");
            }
        }

        public void OnFileLoad()
        {
            // Loading requires a non-empty path to an existing file, while OnFileSave below checks
            // only that the path is non-empty.
            if (loader.scenePath.Length == 0 || !File.Exists(loader.scenePath))
            {
                SetWarningMessage("Please specify a valid scene file.");
                return;
            }

            loader.LoadSceneObjects();

        }

        public void OnFileSave()
        {

            if (loader.scenePath.Length == 0)
            {
                SetWarningMessage("Please specify a valid scene file.");
                return;
            }

            loader.SaveSceneObjects();
  
        }

        public void OnAbortCurrentOperation()
        {
            loader.StopCurrentOperation();
            ClosePopup();

        }

        /// <summary>
        /// Relies only on scenePath of the SceneSerializer it is given. Returns true after writing
        /// the resolved path into loader.scenePath. Returns false if the dialog is not confirmed or
        /// if, when opening, no scene file matches the chosen base name; in both cases scenePath is
        /// left unchanged.
        /// </summary>
        public static bool BrowseSceneFile(SceneSerializer loader, bool isSaving)
        {
            FileDialog browser;
            if (isSaving)
            {
                browser = new SaveFileDialog();
            }
            else
            {
                browser = new OpenFileDialog();
            }
            browser.AutoUpgradeEnabled = false;
            browser.RestoreDirectory = true;
            // The dialog itself never checks for existence; when opening, the lookup after OK
            // decides instead.
            browser.CheckFileExists = false;
            if (loader.scenePath.Length == 0)
            {
                browser.InitialDirectory = Application.dataPath;
            }
            else
            {
                // Backslashes in the folder are turned into forward slashes for the initial
                // directory.
                browser.InitialDirectory = System.IO.Path.GetDirectoryName(loader.scenePath).Replace('\\', '/');
            }
            // The first filter entry covers every supported extension; the later ones narrow the
            // list to scene, image or XR files.
            browser.Filter = "All files (*.xbf;*.png;*.jpg;*.xrscene;*.xrlib)|*.xbf;*.png;*.jpg;*.xrscene;*.xrlib|Scene " +
                "files (*.xbf)|*.xbf|Image files (*.png;*.jpg)|*.png;*.jpg|XR files (*.xrscene;*.xrlib)|*.xrscene;*.xrlib";

            if (browser.ShowDialog() == DialogResult.OK)
            {
                string ext = Path.GetExtension(browser.FileName);
                string baseName = Path.GetFileNameWithoutExtension(browser.FileName);
                string dirName = Path.GetDirectoryName(browser.FileName);
                // The chosen file supplies only a folder and a base name. Saving always targets
                // the .xbf path whatever extension was picked, so saving as "dir/robot.xrscene"
                // sets scenePath to "dir/robot.xbf".
                string sceneName = dirName + "/" + baseName + ".xbf";
                // Opening tries robot.xbf, then robot.xrscene, then robot.xrlib next to the picked
                // file. Choosing robot.png therefore resolves to the first of these that exists,
                // and if none exists the method returns false.
                if (!isSaving)
                {
                    if (!File.Exists(sceneName))
                    {
                        sceneName = dirName + "/" + baseName + ".xrscene";
                    }
                    if (!File.Exists(sceneName))
                    {
                        sceneName = dirName + "/" + baseName + ".xrlib";
                    }
                    if (!File.Exists(sceneName))
                    {
                        return false;
                    }
                }

                loader.scenePath = sceneName;
                return true;
            }
            return false;
        }

        private enum State
        {
            IDLE,
            OPERATING,
            FINISHED
        }
    }
}
