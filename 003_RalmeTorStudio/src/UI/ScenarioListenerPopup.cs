/*
 * Shows and edits the settings of the scene's ScenarioListener: its scenario text, XML file name
 * and take-pictures flag. Awake looks up the listener and the child widgets once. OnEnable
 * subscribes to ScenarioChanged and fills the file name, scenario text and toggle from the
 * listener, and OnDisable unsubscribes. The public handlers are wired to UI inputs: browsing
 * writes a chosen path into listener.xmlFile, saving exports only once a path is set, and the
 * toggle copies its state into the listener and the application settings.
 */
using System.Collections;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class ScenarioListenerPopup : Popup
    {
        private ScenarioListener listener;
        private Text scenarioText;
        private InputField scenarioFile;
        private Text warningMessage;
        private Toggle picturesToggle;

        private new void Awake()
		{
            listener = FindObjectOfType<ScenarioListener>();

			scenarioText = transform.Find("ScenarioText").GetComponentInChildren<Text>();
            scenarioFile = transform.Find("File").GetComponent<InputField>();
 			warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
            picturesToggle = transform.Find("TakePictures").GetComponent<Toggle>();
        }

        private void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so the text follows scenario changes only
            // while the popup is shown, and re-enabling does not add the handler twice.
            listener.ScenarioChanged += RefreshScenario;

            RefreshFileName();
            RefreshScenario();
            RefreshPicturesToggle();
        }

        private void OnDisable()
        {
            listener.ScenarioChanged -= RefreshScenario;
        }

        private void RefreshScenario()
        {
            RefreshScenarioText(listener.ScenarioToString());
        }

        private void RefreshScenarioText(string t)
        {
            scenarioText.text = t;
        }

        private void RefreshFileName()
        {
            // Only the bare name is shown; for example, a listener file of "C:/data/run1.xml"
            // displays as "run1".
            SetFileName(System.IO.Path.GetFileNameWithoutExtension(listener.xmlFile));
        }

        private void SetFileName(string name)
        {
            scenarioFile.text = name;
        }

        private void RefreshPicturesToggle()
        {
            picturesToggle.isOn = listener.takePictures;
        }

        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            // The coroutine below clears the message to an empty string after two seconds.
            StartCoroutine(SetWarningMessageInDt(2f, ""));
        }

        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        /*
         * ASB UI INPUTS
         */
        public void OnFileBrowse()
        {
            BrowseXmlFile(false);
            RefreshFileName();
        }

        public void OnFileSave()
        {
            // Export is refused only while the path is empty; whether the file exists is not
            // checked here.
            if (listener.xmlFile.Length == 0)
            {
                SetWarningMessage("Please specify a valid xml file.");
                return;
            }
            listener.ExportScenario();
        }

        public void OnEnablePictures()
        {
            listener.takePictures = picturesToggle.isOn;
            // Also written into ApplicationSettings, so the settings hold the same value as the
            // listener.
            ApplicationSettings.settings.asbTakePictures = listener.takePictures;
        }

        private bool BrowseXmlFile(bool checkFile)
        {
            OpenFileDialog browser = new OpenFileDialog();
            browser.AutoUpgradeEnabled = false;
            browser.RestoreDirectory = true;
            // OnFileBrowse passes false, so a name that does not exist yet can be entered.
            browser.CheckFileExists = checkFile;
            // The dialog starts in Application.dataPath when no file is set, and otherwise in the
            // folder of the current file.
            if (listener.xmlFile.Length == 0)
            {
                browser.InitialDirectory = Application.dataPath;
            }
            else
            {
                browser.InitialDirectory = System.IO.Path.GetDirectoryName(listener.xmlFile);
            }
            browser.Filter = "All files (*.xml)|*.xml";

            if (browser.ShowDialog() == DialogResult.OK)
            {
                // The full path is stored only on OK; a cancelled dialog leaves xmlFile as it was.
                listener.xmlFile = browser.FileName;
                return true;
            }
            return false;
        }

    }
}
