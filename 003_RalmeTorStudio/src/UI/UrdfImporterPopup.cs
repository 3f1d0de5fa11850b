/*
 * Front end for the URDF importer: it keeps the importer's file path and target object matching
 * the UI, and starts import or export. The target follows ObjectManager.CurrentTarget through the
 * TargetChanged event while the popup is enabled. Two child panels represent the idle and finished
 * states, and SetState turns on only the panel whose list index equals the state's value. Import
 * and export check the file path and target first, showing a warning that clears after two seconds
 * when one is missing. Opening the popup always resets it to the idle panel.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    using static UnityEngine.Debug;

    public class UrdfImporterPopup : Popup
    {
        /// <summary>
        /// The numeric values are used as indexes into loaderStates, so they must stay in the same
        /// order as the panels added in Awake.
        /// </summary>
        enum State
        {
            IDLE = 0,
            FINISHED
        }

        private UrdfImporter loader;
        private ObjectManager objectManager;
        /// <summary>
        /// Index 0 is the idle panel and index 1 the finished panel, following the order of the Add
        /// calls.
        /// </summary>
        private List<GameObject> loaderStates = new List<GameObject>();
        private InputField fileName;
        private GameObject targetName;
        private Text loadingMessageFinished;
        private Text warningMessage;

        void Awake()
        {
            loader = FindObjectOfType<UrdfImporter>();
            objectManager = FindObjectOfType<ObjectManager>();

            // Find various UI elements
            loaderStates.Add(transform.Find("LoaderIdle").gameObject);
            loaderStates.Add(transform.Find("LoaderFinished").gameObject);

            // The file and target widgets live in the idle panel, the completion text in the
            // finished panel.
            fileName = loaderStates[0].transform.Find("FileName").GetComponent<InputField>();
            targetName = loaderStates[0].transform.Find("TargetName").gameObject;
            loadingMessageFinished = loaderStates[1].transform.Find("LoadingMessage").GetComponent<Text>();

            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        void OnEnable()
        {
            objectManager.TargetChanged += RefreshTargetName;

            // Resetting to idle here means a popup reopened after an import shows the form again
            // rather than the last result.
            SetState(State.IDLE);
            RefreshFileName();
            RefreshTargetName();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshTargetName;
        }

        void SetState(State state)
        {
            // Deactivates every panel except the one at the state's index, so exactly one is
            // visible.
            for (int i = 0; i < loaderStates.Count; i++)
            {
                if (i == ((int)state))
                {
                    loaderStates[i].SetActive(true);
                }
                else
                {
                    loaderStates[i].SetActive(false);
                }
            }
        }

        void RefreshFileName()
        {
            // The importer owns the path; the field only shows the bare name without folder or
            // extension.
            SetFileName(Path.GetFileNameWithoutExtension(loader.urdfFile));
        }

        void SetFileName(string name)
        {
            fileName.text = name;
        }

        void RefreshTargetName()
        {
            SetTargetName(objectManager.CurrentTarget);
            // Uses Unity's object truth test, so a destroyed target counts as none; the importer's
            // target is cleared in that case.
            if (objectManager.CurrentTarget)
            {
                loader.urdfTarget = objectManager.CurrentTarget.gameObject;
            }
            else
            {
                loader.urdfTarget = null;
            }
        }

        void SetTargetName(Transform target)
        {
            // The label is always shown, and "NA" stands for no selection.
            targetName.SetActive(true);
            if (target != null)
            {
                targetName.GetComponentInChildren<Text>().text = target.name;
            }
            else
            {
                targetName.GetComponentInChildren<Text>().text = "NA";
            }
        }

        void SetLoadingMessageFinished(string message)
        {
            loadingMessageFinished.text = message;
        }

        void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        public void OnFileBrowse()
        {
            BrowseUrdfFile();
            RefreshFileName();
        }

        public void OnFileImport()
        {
            // Import needs an existing file, while export below only needs a non-empty path, since
            // exporting can write a new file.
            if (loader.urdfFile.Length == 0 || !File.Exists(loader.urdfFile))
            {
                SetWarningMessage("Please specify a valid urdf file.");
                return;
            }
            if (loader.urdfTarget == null)
            {
                SetWarningMessage("Please select a valid urdf target.");
                return;
            }

            // Runs directly on this call, and the finished panel is shown only after it returns.
            loader.ImportUrdfFile();

            SetState(State.FINISHED);
            SetLoadingMessageFinished("Import complete ! \n" + Path.GetFileName(loader.urdfFile));
        }

        public void OnFileExport()
        {
            if (loader.urdfFile.Length == 0)
            {
                SetWarningMessage("Please specify a valid urdf file.");
                return;
            }
            if (loader.urdfTarget == null)
            {
                SetWarningMessage("Please select a valid urdf target.");
                return;
            }

            loader.ExportUrdfFile();

            SetState(State.FINISHED);
            SetLoadingMessageFinished("Export complete ! \n" + Path.GetFileName(loader.urdfFile));
        }

        public void BrowseUrdfFile()
        {
            OpenFileDialog openFile = new OpenFileDialog()
            {
                AutoUpgradeEnabled = false,
                RestoreDirectory = true,
                CheckFileExists = false,
            };

            if (loader.urdfFile.Length == 0)
            {
                openFile.InitialDirectory = Application.dataPath;
            }
            else
            {
                openFile.InitialDirectory = Path.GetDirectoryName(loader.urdfFile);
            }

            openFile.Filter = "Urdf files (*.xml)|*.xml";
            // On cancel the importer's path stays unchanged, and OnFileBrowse then re-shows the
            // same name.
            if (openFile.ShowDialog() == DialogResult.OK)
            {
                loader.urdfFile = openFile.FileName;
            }
        }
    }
}
