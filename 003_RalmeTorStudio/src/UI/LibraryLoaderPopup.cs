/*
 * Shows a library loader's progress in three mutually exclusive panels, idle, operating and
 * finished, chosen by their index in the State enum. While enabled, it switches panels and freezes
 * or unfreezes the menu on the loader's start and end events, and shows the current target's name
 * when the target changes. Every frame it polls the loader's flags to update the progress message
 * and bar. The load and save buttons copy the current target to the loader and check the path and
 * target before starting the library operation; a failed check shows a warning that is cleared two
 * seconds later.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class LibraryLoaderPopup : Popup
    {
        /// <summary>
        /// The values double as indexes into loaderStates, so the enum order must match the Add
        /// order in Awake.
        /// </summary>
        private enum State { IDLE, OPERATING, FINISHED };
        private List<GameObject>    loaderStates = new List<GameObject>();

        LibraryLoader loader;
        ObjectManager objectManager;

        InputField fileName;
        GameObject libraryTargetName;
        Text loadingMessage;
        Text loadingMessageFinished;
        RectTransform loadingProgressBar;
        Text warningMessage;

        void Awake()
        {
            loader = FindObjectOfType<LibraryLoader>();
            objectManager = FindObjectOfType<ObjectManager>();

            //register all the objects of the different states.
            loaderStates.Add(transform.Find("LoaderIdle").gameObject);
            loaderStates.Add(transform.Find("LoaderOperating").gameObject);
            loaderStates.Add(transform.Find("LoaderFinished").gameObject);

            // Children are found under the state objects: the file name and target live in the
            // idle panel, and the messages in the operating and finished panels.
            fileName = loaderStates[0].transform.Find("FileName").GetComponent<InputField>();
            libraryTargetName = loaderStates[0].transform.Find("TargetName").gameObject;
            loadingMessage = loaderStates[1].transform.Find("LoadingMessage").GetComponent<Text>();
            loadingProgressBar = loaderStates[1].transform.Find("LoadingProgressBar").GetComponent<RectTransform>();
            loadingMessageFinished = loaderStates[2].transform.Find("LoadingMessage").GetComponent<Text>();
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        void OnEnable()
        {
            // Events
            loader.FetchingWebFilesStarted += new SceneSerializer.FetchingWebFilesStartedHandler(OperationStarted);
            loader.SavingStarted += new SceneSerializer.SavingStartedHandler(OperationStarted);
            loader.LoadingStarted += new SceneSerializer.LoadingStartedHandler(OperationStarted);

            loader.FetchingWebFilesEnded += new SceneSerializer.FetchingWebFilesEndedHandler(FetchingWebFilesEnded);
            loader.SavingEnded += new SceneSerializer.SavingEndedHandler(SavingEnded);
            loader.PostLoadingEnded += new SceneSerializer.PostLoadingEndedHandler(LoadingEnded);

            objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshLibraryTargetName);

            // display correct state
            if (!loader.IsOperating)
                SetState(State.IDLE);
            else
                SetState(State.OPERATING);

            RefreshFileName();
            RefreshLibraryTargetName();
        }

        void OnDisable()
        {
            // Events
            loader.FetchingWebFilesStarted -= new SceneSerializer.FetchingWebFilesStartedHandler(OperationStarted);
            loader.SavingStarted -= new SceneSerializer.SavingStartedHandler(OperationStarted);
            loader.LoadingStarted -= new SceneSerializer.LoadingStartedHandler(OperationStarted);

            loader.FetchingWebFilesEnded -= new SceneSerializer.FetchingWebFilesEndedHandler(FetchingWebFilesEnded);
            loader.SavingEnded -= new SceneSerializer.SavingEndedHandler(SavingEnded);
            loader.PostLoadingEnded -= new SceneSerializer.PostLoadingEndedHandler(LoadingEnded);

            objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshLibraryTargetName);
        }

        void Update()
        {
            RefreshLoader();
        }

        void SetState(State state)
        {
            // Only the object at the state's index is activated, and every other one is
            // deactivated.
            for (int i = 0; i < loaderStates.Count; ++i)
            {
                if (i == (int)state)
                    loaderStates[i].SetActive(true);
                else
                    loaderStates[i].SetActive(false);
            }
        }

        void OperationStarted()
        {
            SetState(State.OPERATING);
            FreezeMenu(true);
        }

        void FetchingWebFilesEnded(bool success)
        {
            // just reset to initial state, no need to show on UI
            if (success)
                return;

            SetState(State.FINISHED);
            SetLoadingMessageFinished("Fetching from Web failed\n" + Path.GetFileName(loader.scenePath));
            FreezeMenu(false);
        }

        void LoadingEnded()
        {
            SetState(State.FINISHED);
            // The load time is cut to whole seconds by the int cast, so 12.8 shows as 12.
            SetLoadingMessageFinished("Loading complete ! (in " + ((int)loader.TotalLoadTiming).ToString() + " seconds)\n" + Path.GetFileName(loader.scenePath));
            FreezeMenu(false);
        }

        void SavingEnded(bool success)
        {
            SetState(State.FINISHED);
            if (success)
                SetLoadingMessageFinished("Saving complete ! (in " + ((int)loader.SaveTiming).ToString() + " seconds)\n" + Path.GetFileName(loader.scenePath));
            else
                SetLoadingMessageFinished("Saving failed\n" + Path.GetFileName(loader.scenePath));
            FreezeMenu(false);
        }

        void RefreshLoader()
        {
            // These are independent ifs, so when several flags are set the last in the order
            // fetch, load, post-load, save sets the message and bar; fetching always shows an
            // empty bar.
            if (loader.IsFetchingFilesFromWeb)
            {
                SetLoadingMessage("Fetching Library from Web . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(0f);
            }
            if (loader.IsLoading)
            {
                SetLoadingMessage("Loading Library . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(loader.LoadingProgress);
            }
            if (loader.IsPostLoading)
            {
                SetLoadingMessage("Loading Library . . . Post Process . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(loader.PostLoadingProgress);
            }
            if (loader.IsSaving)
            {
                SetLoadingMessage("Saving Library . . .\n" + Path.GetFileName(loader.scenePath) + "\n\n");
                SetProgressBar(loader.SavingProgress);
            }
        }

        void RefreshFileName()
        {
            SetFileName(Path.GetFileNameWithoutExtension(loader.scenePath));
        }

        void SetFileName(string name)
        {
            fileName.text = name;
        }

        void RefreshLibraryTargetName()
        {
            SetLibraryTargetName(objectManager.CurrentTarget);
        }

        void SetLibraryTargetName(Transform target)
        {
            libraryTargetName.SetActive(true);
            if (target != null)
                libraryTargetName.GetComponentInChildren<Text>().text = target.name;
            else
                libraryTargetName.GetComponentInChildren<Text>().text = "NA";
        }

        void SetLoadingMessage(string message)
        {
            loadingMessage.text = message;
        }

        void SetLoadingMessageFinished(string message)
        {
            loadingMessageFinished.text = message;
        }

        void SetProgressBar(float progress)
        {
            // Only the x scale changes, so 0 gives an empty bar and 1 the full width.
            Vector3 prog = loadingProgressBar.localScale;
            prog.x = progress;
            loadingProgressBar.localScale = prog;
        }

        void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            // The coroutine runs on this component and writes an empty string after two seconds;
            // Unity stops coroutines when the object is deactivated.
            StartCoroutine(SetWarningMessageInDt(2f, ""));
        }

        System.Collections.IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        public void OnFileBrowse()
        {
            // Forwards to the load variant, with isSaving false.
            Debug.LogWarning("This method is deprecated, please now use OnFileBrowse(bool isSaving)");
            OnFileBrowse(false);
        }

        public void OnFileBrowse(bool isSaving)
        {
            // On success only the file name field is refreshed from loader.scenePath; a false
            // result shows the .xbf warning.
            if (SceneLoaderPopup.BrowseSceneFile(loader, isSaving))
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
            // The Transform's implicit bool is Unity's check for null or destroyed, so a destroyed
            // target counts as none.
            if (objectManager.CurrentTarget)
                loader.libraryTarget = objectManager.CurrentTarget.gameObject;
            else
                loader.libraryTarget = null;

            // Loading needs a non-empty path to an existing file, whereas OnFileSave only requires
            // a non-empty path.
            if (loader.scenePath.Length == 0 || !File.Exists(loader.scenePath))
            {
                SetWarningMessage("Please specify a valid library file.");
                return;
            }

            // No target at all, or a target carrying the loader's filter tag, is rejected.
            if (loader.libraryTarget == null || loader.libraryTarget.CompareTag(loader.libraryFilterTag))
            {
                SetWarningMessage("Please select a valid library target.");
                return;
            }

            loader.LoadLibraryPart();
        }

        public void OnFileSave()
        {
            if (objectManager.CurrentTarget)
                loader.libraryTarget = objectManager.CurrentTarget.gameObject;
            else
                loader.libraryTarget = null;

            if (loader.scenePath.Length == 0)
            {
                SetWarningMessage("Please specify a valid library file.");
                return;
            }

            if (loader.libraryTarget == null || loader.libraryTarget.CompareTag(loader.libraryFilterTag))
            {
                SetWarningMessage("Please select a valid library target.");
                return;
            }

            loader.SaveLibraryPart();
        }

        public void OnAbortCurrentOperation()
        {
            // The loader is stopped and the popup closed straight away, without waiting for an end
            // event to change the panel.
            loader.StopCurrentOperation();
            ClosePopup();
        }
    }
}
