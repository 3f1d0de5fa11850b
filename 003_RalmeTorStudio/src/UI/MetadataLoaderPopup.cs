/*
 * Drives a popup that links the metadata manager to an XML file and to the object manager's
 * current target. The file path is stored on the metadata manager: browsing writes it, and the
 * file-name field only mirrors it. Each action button runs a scene-wide call when no target is
 * selected and a per-object call otherwise, then recounts the stats so both count panels match the
 * new state. The target label and stats are rebuilt on enable and on every target change, through
 * a subscription held only while the popup is enabled.
 */
using System.Collections;
using System.IO;
using System.Windows.Forms;

using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
	public class MetadataLoaderPopup : Popup
	{
		private MetadataManager metadataManager;
		private ObjectManager objectManager;

		// Panels : 
		private GameObject filePanel;
		private GameObject importPanel;
		private GameObject metadataPanel;
		private GameObject scenePanel;

		// 1. File panel
		private InputField fileName;

		// 2. Import panel
		private Text warningMessage;

		// 3. Metadata stats panel
		private Text targetName;
		private Toggle importProductToggle;
		private Toggle importProcessToggle;
		private Text metadataProductValue;
		private Text metadataProcessValue;
		private Text sceneProductValue;
		private Text sceneProcessValue;

		/// <summary>
		/// Resolves both managers and every widget once, by child name. If a child is missing, Find
		/// returns null and the chained access throws here. The warning and target-name texts sit
		/// directly under the popup root and the toggles sit under ImportPanel. The two
		/// ProductValue/ProcessValue pairs are told apart only by their parent panel.
		/// </summary>
		private void Awake()
		{
			metadataManager = GameObject.FindObjectOfType<MetadataManager>();
			objectManager = GameObject.FindObjectOfType<ObjectManager>();

			filePanel = transform.Find("FilePanel").gameObject;
			importPanel = transform.Find("ImportPanel").gameObject;
			metadataPanel = transform.Find("MetadataPanel").gameObject;
			scenePanel = transform.Find("ScenePanel").gameObject;
			
			fileName = filePanel.transform.Find("FileName").GetComponent<InputField>();

			warningMessage = transform.Find("WarningMessage").GetComponent<Text>();

			targetName = transform.Find("TargetName").GetComponentInChildren<Text>();
			importProductToggle = importPanel.transform.Find("ImportProductToggle").GetComponent<Toggle>();
			importProcessToggle = importPanel.transform.Find("ImportProcessToggle").GetComponent<Toggle>();
			metadataProductValue = metadataPanel.transform.Find("ProductValue").GetComponent<Text>();
			metadataProcessValue = metadataPanel.transform.Find("ProcessValue").GetComponent<Text>();
			sceneProductValue = scenePanel.transform.Find("ProductValue").GetComponent<Text>();
			sceneProcessValue = scenePanel.transform.Find("ProcessValue").GetComponent<Text>();
		}
		
		/// <summary>
		/// Refreshes on every enable because target changes made while disabled were not received.
		/// OnDisable removes the same handler so a hidden popup is not updated.
		/// </summary>
		private void OnEnable()
		{
			objectManager.TargetChanged += RefreshTarget; 
			RefreshFileName();
			RefreshTarget();
		}

		private void OnDisable()
		{
			objectManager.TargetChanged -= RefreshTarget; 
		}

		private void RefreshFileName()
		{
			fileName.text = Path.GetFileNameWithoutExtension(metadataManager.xmlFile);
		}

		private void RefreshTarget()
		{
			RefreshTargetName();
			RefreshStats();
		}

		/// <summary>
		/// A Unity object converts to false when it is null or destroyed, so a missing target shows
		/// the scene-wide label.
		/// </summary>
		private void RefreshTargetName()
		{
			targetName.text = objectManager.CurrentTarget ? objectManager.CurrentTarget.name : "WHOLE SCENE";
		}

		/// <summary>
		/// Fills two count panels. The first uses GetMetadataCount or GetAllMetadataCount and the
		/// second uses the Scene variants, each chosen by whether a target is selected.
		/// </summary>
		private void RefreshStats()
		{
			int numProductNonExtractable;
			int numProductEffectors;
			int numProductObjects;
			int numProcessSteps;
			int numProcessToolPaths;
			int numProcessToolObjects;
			if (objectManager.CurrentTarget != null)
			{
				metadataManager.GetMetadataCount(objectManager.CurrentTarget.gameObject,
					out numProcessSteps, out numProductNonExtractable, out numProductEffectors,
					out numProductObjects, out numProcessToolPaths, out numProcessToolObjects);
			}
			else
			{
				metadataManager.GetAllMetadataCount(
					out numProcessSteps, out numProductNonExtractable, out numProductEffectors,
					out numProductObjects, out numProcessToolPaths, out numProcessToolObjects);
			}
			// The ints are added before the empty string is appended, because + evaluates left to
			// right. For example, 3 objects, 1 effector and 2 non-extractable give "6", not "312".
			metadataProductValue.text = numProductObjects + numProductEffectors + numProductNonExtractable + "";
			// The process total is tool objects plus tool paths, built the same way.
			metadataProcessValue.text = numProcessToolObjects + numProcessToolPaths + "";
			int numProductObjectsScene;
			int numProductEffectorsScene;
			int numProductNonExtractableScene;
			int numProcessToolObjectsScene;
			int numProcessToolPathsScene;
			int numProcessStepsScene;
			if (objectManager.CurrentTarget != null)
			{
				metadataManager.GetSceneMetadataCount(objectManager.CurrentTarget.gameObject,
					out numProcessStepsScene, out numProductNonExtractableScene, out numProductEffectorsScene,
					out numProductObjectsScene, out numProcessToolPathsScene, out numProcessToolObjectsScene);
			}
			else
			{
				metadataManager.GetAllSceneMetadataCount(
					out numProcessStepsScene, out numProductNonExtractableScene, out numProductEffectorsScene,
					out numProductObjectsScene, out numProcessToolPathsScene, out numProcessToolObjectsScene);
			}
			sceneProductValue.text = numProductObjectsScene + numProductEffectorsScene + numProductNonExtractableScene + "";
			sceneProcessValue.text = numProcessToolObjectsScene + numProcessToolPathsScene + "";
		}

		/// <summary>
		/// Each call starts its own two-second timer that blanks the text. A second message shown
		/// within two seconds of the first is therefore cleared when the first timer fires.
		/// </summary>
		private void SetWarningMessage(string message)
		{
			warningMessage.text = message;
			StartCoroutine(SetWarningMessageInDt(2.0f, ""));
		}

		/// <summary>
		/// WaitForSeconds follows Time.timeScale, so the reset is held back while the time scale is
		/// 0.
		/// </summary>
		private IEnumerator SetWarningMessageInDt(float dt, string message)
		{
			yield return new WaitForSeconds(dt);
			warningMessage.text = message;
		}

		/// <summary>
		/// Opens the dialog without requiring an existing file. The field is refreshed either way,
		/// and a cancelled dialog leaves both the path and the text unchanged.
		/// </summary>
		public void OnFileBrowse()
		{
			BrowseXmlFile(metadataManager, false);
			RefreshFileName();
		}

		public void OnFileImport()
		{

			// Import needs a non-empty path to a file that exists. The two toggles select whether
			// product and process metadata are read.
			if (metadataManager.xmlFile.Length == 0 || !File.Exists(metadataManager.xmlFile))
			{
				SetWarningMessage("Please specify a valid xml file.");
				return;
			}
			metadataManager.ImportMetadata(importProductToggle.isOn, importProcessToggle.isOn);
			RefreshStats();
		}

		public void OnFileExport()
		{
			// Export rejects only an empty path, so the file does not have to exist yet. Unlike
			// the other actions, export does not recount the stats.
			if (metadataManager.xmlFile.Length == 0)
			{
				SetWarningMessage("Please specify a valid xml file.");
				return;
			}
			if (objectManager.CurrentTarget == null)
				metadataManager.ExportAllSceneMetadata();
			
			else
				metadataManager.ExportSceneMetadata(objectManager.CurrentTarget.gameObject);
		}

		/// <summary>
		/// Same pattern as the handlers below: a null target selects the all-scene call, otherwise
		/// the target's GameObject is passed, and then the counts are refreshed.
		/// </summary>
		public void OnClearMetadata()
		{
			if (objectManager.CurrentTarget == null)
				metadataManager.ClearAllMetadata();

			else
				metadataManager.ClearMetadata(objectManager.CurrentTarget.gameObject);

			RefreshStats();
		}

		public void OnApplyMetadata()
		{
			if (objectManager.CurrentTarget == null)
				metadataManager.ApplyAllMetadata();

			else
				metadataManager.ApplyMetadata(objectManager.CurrentTarget.gameObject);

			RefreshStats();
		}

		public void OnExtractMetadata()
		{
			if (objectManager.CurrentTarget == null)
				metadataManager.ExtractAllMetadataFromScene();

			else
				metadataManager.ExtractMetadataFromScene(objectManager.CurrentTarget.gameObject);

			RefreshStats();
		}

		public void OnClearProducts()
		{
			if (objectManager.CurrentTarget == null)
				metadataManager.ClearAllProducts();

			else
				metadataManager.ClearProducts(objectManager.CurrentTarget.gameObject);

			RefreshStats();
		}

		public void OnClearProcesses()
		{
			if (objectManager.CurrentTarget == null)
				metadataManager.ClearAllProcesses();

			else
				metadataManager.ClearProcesses(objectManager.CurrentTarget.gameObject);

			RefreshStats();
		}
		
		/// <summary>
		/// Static helper that opens a WinForms file dialog. It starts in the folder of the current
		/// path, or in the application's data folder when the path is empty. The chosen path is
		/// written into the manager and true is returned only when the user confirms with OK;
		/// otherwise it returns false. checkFile sets whether the dialog insists that the chosen
		/// file exists.
		/// </summary>
		public static bool BrowseXmlFile(MetadataManager metadataManager, bool checkFile)
		{
			var fileDialog = new OpenFileDialog();
			fileDialog.AutoUpgradeEnabled = false;
			// RestoreDirectory makes the dialog restore the process working directory after it
			// closes.
			fileDialog.RestoreDirectory = true;
			fileDialog.CheckFileExists = checkFile;
			if (metadataManager.xmlFile.Length == 0)
			{
				fileDialog.InitialDirectory = UnityEngine.Application.dataPath;
			}
			else
			{
				fileDialog.InitialDirectory = Path.GetDirectoryName(metadataManager.xmlFile);
			}
			// The filter is label|pattern, so only .xml files are listed despite the "All files"
			// label.
			fileDialog.Filter = "All files (*.xml)|*.xml";
			if (fileDialog.ShowDialog() == DialogResult.OK)
			{
				metadataManager.xmlFile = fileDialog.FileName;
				return true;
			}

			return false;
		}
	}
}
