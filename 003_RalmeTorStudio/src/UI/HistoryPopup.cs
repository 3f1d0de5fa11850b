/*
 * Shows the text of a HistoryManager and lets the user browse for, save or clear the history file.
 * Child objects are looked up by name once in Awake. The text is refreshed on enable and whenever
 * the manager raises HistoryChanged while the popup is active.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class HistoryPopup : Popup
    {
        private HistoryManager historyManager;
        private Text historyText;
        private InputField historyFile;
        private Text warningMessage;

        /// <summary>
        /// Requires children named HistoryText, File and WarningMessage; if one is missing, Find
        /// returns null and the lookup throws.
        /// </summary>
        void Awake()
        {
            historyManager = FindObjectOfType<HistoryManager>();
            historyText = transform.Find("HistoryText").GetComponentInChildren<Text>();
            historyFile = transform.Find("File").GetComponent<InputField>();
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        // From MonoBehavior
        void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so a hidden popup stops receiving updates.
            historyManager.HistoryChanged += RefreshHistoryItems;
            RefreshFileName();
            RefreshHistoryItems();
        }

        // From MonoBehavior
        void OnDisable()
        {
            historyManager.HistoryChanged -= RefreshHistoryItems;
        }

        void RefreshHistoryItems()
        {
            // The whole history is rendered from the manager's ToString output.
            RefreshHistoryItems(historyManager.ToString());
        }

        void RefreshHistoryItems(string t)
        {
            historyText.text = t;
        }

        void RefreshFileName()
        {
            // Shows only the file name, without its folder or extension.
            SetFileName(System.IO.Path.GetFileNameWithoutExtension(historyManager.exportPath));
        }

        void SetFileName(string name)
        {
            historyFile.text = name;
        }

        void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            // The message is cleared again two seconds later.
            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        public void OnFileBrowse()
        {
            historyManager.BrowseHistoryFile();
            // Refreshed after browsing so the field shows the newly chosen path.
            RefreshFileName();
        }

        public void OnFileSave()
        {
            // An empty export path shows a warning and skips the export.
            if (historyManager.exportPath.Length == 0)
            {
                SetWarningMessage("Please specify a valid history file.");
                return;
            }
            historyManager.ExportHistory();
        }

        public void OnClearAll()
        {
            historyManager.ClearAllItems();
        }
    }
}
