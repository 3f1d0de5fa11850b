/*
 * Lets the user pick an installation file through a Windows Forms open-file dialog and shows its
 * name along with the current target's name. Target name updates follow
 * ObjectManager.TargetChanged while the popup is enabled. The chosen path is kept in filePath; the
 * dialog starts in the application's data folder until a path exists, then in that file's folder.
 * Warning texts clear themselves after two seconds through a coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    using static UnityEngine.Debug;

    public class URInstallationParserPopup : Popup
    {

        public GameObject boundaryTemplate;

        private ObjectManager objectManager;
        private Text targetName;
        private Text parserText;
        private InputField parserFile;
        private Text warningMessage;
        /// <summary>
        /// An empty path means no file has been chosen yet; BrowseFile uses this to pick its
        /// starting folder.
        /// </summary>
        private string filePath = "";
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            targetName = transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            parserText = transform.Find("ParserText").GetComponentInChildren<Text>();
            parserFile = transform.Find("File").GetComponent<InputField>();
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        void OnEnable()
        {
            objectManager.TargetChanged += RefreshTarget;

            RefreshTarget();
            RefreshFileName();
            RefreshParserText();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshTarget;
        }

        void RefreshTarget()
        {
            // Shows an empty name when there is no target or no ObjectManager.
            targetName.text = objectManager?.CurrentTarget == null ? "" : objectManager.CurrentTarget.name;
        }

        void RefreshFileName()
        {
            // Only the bare file name is shown, e.g. "C:\cells\line1.installation" displays as
            // "line1".
            parserFile.text = Path.GetFileNameWithoutExtension(filePath);
        }

        void RefreshParserText()
        {
        }

        void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            // Each call starts its own two-second timer, which then sets the text to empty.
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        public void OnFileBrowse()
        {
            BrowseFile();
            RefreshFileName();
        }

        public void BrowseFile()
        {
            OpenFileDialog openFile = new OpenFileDialog()
            {
                AutoUpgradeEnabled = false,
                RestoreDirectory = true,
                CheckFileExists = true,
            };

            if (filePath.Length == 0)
            {
                openFile.InitialDirectory = Application.dataPath;
            }
            else
            {
                openFile.InitialDirectory = Path.GetDirectoryName(filePath);
            }

            openFile.Filter = "Installation files (*.installation)|*.installation|All files (*)|*";
            // ShowDialog is modal and blocks until closed; on cancel filePath keeps its previous
            // value.
            if (openFile.ShowDialog() == DialogResult.OK)
            {
                filePath = openFile.FileName;
            }
        }

        public void OnParseURInstallFile()
        {
        }

        public void OnGenerateBoundaries()
        {
        }
    }
}
