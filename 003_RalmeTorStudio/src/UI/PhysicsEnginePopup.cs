/*
 * Edits the physics engine settings held by the scene's XdeScene, while PhysicsEngineSettings
 * handles engine switches, presets, the persistence folder and loading or saving a settings file.
 * Awake finds the engine buttons and every parameter field by child name, and OnEnable copies the
 * scene's current values into them. RefreshPanels highlights the button at the engine's integer
 * value and shows only the parameter panels that engine uses. The OnChange handlers parse a field
 * with the invariant culture and write it straight to XdeScene. The engine, preset and file
 * actions go through PhysicsEngineSettings and then re-read the fields it may have changed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.IO;

using cysario.unity;
using RalmeTor.Core;
using CoreTypes = xde_types.core;

namespace RalmeTor.Studio.UI
{
    public class PhysicsEnginePopup : Popup
    {
        XdeScene xdeScene;
        PhysicsEngineSettings physicsSettings;
        /// <summary>
        /// With the invariant culture, every field accepts dot decimals and thousands separators
        /// whatever the system locale.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number | NumberStyles.AllowDecimalPoint;

        CultureInfo cultureInfo = CultureInfo.InvariantCulture;
        
        /// <summary>
        /// Buttons, images and texts share indexes, and each index must equal the collision_solver
        /// value its button stands for.
        /// </summary>
        List<GameObject> physicsTypeButtons = new List<GameObject>();
        List<Image> physicsTypeImages = new List<Image>();
        List<Text> physicsTypeTexts = new List<Text>();

        /// <summary>
        /// Highlight colors are written as 0 to 255 components divided down to Unity's 0 to 1
        /// range; for example, 46/255 is about 0.18.
        /// </summary>
        Color physicsTypeSelectedButtonColor = new Color(46.0f / 255, 134.0f / 255, 125.0f / 255);
        Color physicsTypeUnselectedButtonColor = new Color(211.0f / 255, 211.0f / 255, 211.0f / 255);
        Color physicsTypeSelectedTextColor = new Color(1.0f, 1.0f, 1.0f);
        Color physicsTypeUnselectedTextColor = new Color(50.0f / 255, 50.0f / 255, 50.0f / 255);

        InputField fileName;

        InputField timestepValue;

        GameObject voxelSizePanel;
        InputField voxelSizeValue;

        GameObject lmdMaxPanel;
        InputField lmdMaxValue;

        GameObject angleTolerancePanel;
        InputField angleToleranceValue;

        GameObject contactPenaltyStiffnessPanel;
        InputField contactPenaltyStiffnessValue;

        InputField gaussSeidelMinFactorValue;
        InputField gaussSeidelMaxFactorValue;

        InputField persistenceFolderValue;
        GameObject persistenceFolderRemovalPanel;

        Toggle autoSleepCheckbox;

        void Awake ()
        {
            xdeScene = FindObjectOfType<XdeScene>();
            physicsSettings = FindObjectOfType<PhysicsEngineSettings>();

            //Engine Types
            GameObject engineType = transform.Find("Engine").gameObject;
            // The button order defines the engine index, LMD 0 and CDDIF 1, which RefreshPanels
            // compares with the integer value of xdeScene.engine.
            physicsTypeButtons.Add(engineType.transform.Find("LMD").gameObject);
            physicsTypeButtons.Add(engineType.transform.Find("CDDIF").gameObject);

            //Timestep
            GameObject timestepParent = transform.Find("Timestep").gameObject;
            timestepValue = timestepParent.transform.Find("Value").GetComponent<InputField>();
            // A missing InputField component is logged as an error, and Awake carries on with the
            // remaining lookups.
            if (timestepValue == null)
            {
                Debug.LogError("Could not find type timestep");
            }

            //Voxel Size Panel
            voxelSizePanel = transform.Find("Voxel Size").gameObject;
            voxelSizeValue = voxelSizePanel.transform.Find("Value").GetComponent<InputField>();
            if (voxelSizeValue == null)
            {
                Debug.LogError("Could not find type voxelSize");
            }

            //Lmd Max Panel
            lmdMaxPanel = transform.Find("LMD Max").gameObject;
            lmdMaxValue = lmdMaxPanel.transform.Find("Value").GetComponent<InputField>();
            if (lmdMaxValue == null)
            {
                Debug.LogError("Could not find type lmdMax");
            }

            //Angle Tolerance Panel
            angleTolerancePanel = transform.Find("Angle Tolerance").gameObject;
            angleToleranceValue = angleTolerancePanel.transform.Find("Value").GetComponent<InputField>();
            if (angleToleranceValue == null)
            {
                Debug.LogError("Could not find type angle Tolerance");
            }

            //Contact Penalty Stiffness
            contactPenaltyStiffnessPanel = transform.Find("Contact Penalty Stiffness").gameObject;
            contactPenaltyStiffnessValue = contactPenaltyStiffnessPanel.transform.Find("Value").GetComponent<InputField>();

            //Gauss Seidel
            GameObject gaussSeidelparent = transform.Find("Gauss Seidel").gameObject;
            gaussSeidelMinFactorValue = gaussSeidelparent.transform.Find("MinValue").GetComponent<InputField>();
            if (gaussSeidelMinFactorValue == null)
            {
                Debug.LogError("Could not find type MinValue factor");
            }
            gaussSeidelMaxFactorValue = gaussSeidelparent.transform.Find("MaxValue").GetComponent<InputField>();
            if (gaussSeidelMaxFactorValue == null)
            {
                Debug.LogError("Could not find type MaxValue factor");
            }

            //Persistence Folder
            GameObject persistenceFolder = transform.Find("Persistence Folder").gameObject;
            persistenceFolderValue = persistenceFolder.transform.Find("Value").GetComponent<InputField>();
            persistenceFolderRemovalPanel = persistenceFolder.transform.Find("DeleteButton").gameObject;

            //Auto Sleep
            autoSleepCheckbox = transform.Find("AutoSleep")?.GetComponentInChildren<Toggle>();
            if (autoSleepCheckbox == null)
            {
                Debug.Log("Could not find type autoSleep");
            }

            //Load Section
            GameObject loaderIdle = transform.Find("LoaderIdle").gameObject;
            fileName = loaderIdle.transform.Find("FileName").GetComponent<InputField>();

            // Runs after all buttons are added, so the images and texts line up with the button
            // indexes.
            for (int i = 0; i < physicsTypeButtons.Count; i++)
            {
                physicsTypeImages.Add(physicsTypeButtons[i].GetComponent<Image>());
                physicsTypeTexts.Add(physicsTypeButtons[i].GetComponentInChildren<Text>());
            }
        }

        void OnEnable()
        {
            // Refreshes everything, so values changed elsewhere while the popup was hidden appear
            // when it opens.
            RefreshPanels();
            RefreshTimestepField();
            RefreshAllEngineParameters();
            RefreshFileName();
        }

        void RefreshPanels()
        {
            for (int i = 0; i < physicsTypeImages.Count; i++)
            {
                // Exactly one button gets the selected colors: the one whose index equals the
                // engine's enum value.
                if (i == (int)xdeScene.engine)
                {
                    physicsTypeImages[i].color = physicsTypeSelectedButtonColor;
                    physicsTypeTexts[i].color = physicsTypeSelectedTextColor;
                }
                else
                {
                    physicsTypeImages[i].color = physicsTypeUnselectedButtonColor;
                    physicsTypeTexts[i].color = physicsTypeUnselectedTextColor;
                }
            }

            // LMD shows LMD max and angle tolerance, and the octree solver shows voxel size, LMD
            // max and contact stiffness; any engine not listed leaves panel visibility as it was.
            switch (xdeScene.engine)
            {
                case CoreTypes.collision_solver.LEAST_MOVEMENT_DIRECTION:
                    voxelSizePanel.SetActive(false);
                    lmdMaxPanel.SetActive(true);
                    angleTolerancePanel.SetActive(true);
                    contactPenaltyStiffnessPanel.SetActive(false);
                    break;
                case CoreTypes.collision_solver.NEW_DISCRETE_SPACE_OCT_TREE:
                    voxelSizePanel.SetActive(true);
                    lmdMaxPanel.SetActive(true);
                    angleTolerancePanel.SetActive(false);
                    contactPenaltyStiffnessPanel.SetActive(true);
                    break;
            }
        }

        void RefreshTimestepField()
        {
            // Invariant formatting writes a dot decimal, so the same text parses back in
            // OnChangeTimestep.
            timestepValue.text = xdeScene.timeStep.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Leaves out the timestep field; OnEnable and OnFileLoad, the callers that may see a
        /// changed timestep, refresh it separately.
        /// </summary>
        void RefreshAllEngineParameters()
        {
            RefreshVoxelSizeField();
            RefreshLMDMaxField();
            RefreshAngleToleranceField();
            RefreshContactPenaltyStiffness();
            RefreshGaussSeidelField();
            RefreshPersistenceSubFolderField();
            RefreshAutoSleepField();
        }

        void RefreshVoxelSizeField()
        {
            voxelSizeValue.text = xdeScene.voxelSize.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshLMDMaxField()
        {
            lmdMaxValue.text = xdeScene.LMDmax.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshAngleToleranceField()
        {
            angleToleranceValue.text = xdeScene.angleTolerance.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshContactPenaltyStiffness()
        {
            contactPenaltyStiffnessValue.text = xdeScene.contactPenaltyStiffness.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshGaussSeidelField()
        {
            // Iteration counts are formatted the same invariant way, so they parse back through
            // the int handlers.
            gaussSeidelMinFactorValue.text = xdeScene.gaussSeidelMinIter.ToString(CultureInfo.InvariantCulture.NumberFormat);
            gaussSeidelMaxFactorValue.text = xdeScene.gaussSeidelMaxIter.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshPersistenceSubFolderField()
        {
            persistenceFolderValue.text = xdeScene.PersistenceSceneSubFolder;
            // The delete button appears only while the settings' persistence folder exists on
            // disk, while the text field shows the scene sub-folder, which comes from a different
            // property.
            persistenceFolderRemovalPanel.SetActive(Directory.Exists(physicsSettings.PersistenceFolder));
        }

        void RefreshAutoSleepField()
        {
            // Skipped when the AutoSleep toggle is absent.
            if (autoSleepCheckbox != null)
            {
                autoSleepCheckbox.isOn = xdeScene.enableAutoSleep;
            }
        }

        void RefreshFileName()
        {
            // Shows only the file name, without folder or extension; a path ending in settings.xml
            // shows settings.
            fileName.text = Path.GetFileNameWithoutExtension(physicsSettings.physicsFile);
        }

        public void OnChangeTimestep()
        {
            // Text that does not parse is ignored and leaves the scene value unchanged. The same
            // applies to every handler below.
            if (double.TryParse(timestepValue.text, numberStyle, cultureInfo, out double res))
            {
                xdeScene.timeStep = res;
            }
        }

        public void OnChangeVoxelSize()
        {
            if (double.TryParse(voxelSizeValue.text, numberStyle, cultureInfo, out double res))
            {
                xdeScene.voxelSize = res;
            }
        }

        public void OnChangeLMDMax()
        {
            if (double.TryParse(lmdMaxValue.text, numberStyle, cultureInfo, out double res))
            {
                xdeScene.LMDmax = res;
            }
        }

        public void OnChangeAngleTolerance()
        {
            if (double.TryParse(angleToleranceValue.text, numberStyle, cultureInfo, out double res))
            {
                xdeScene.angleTolerance = res;
            }
        }

        public void OnChangeContactPenaltyStiffness()
        {
            if (double.TryParse(contactPenaltyStiffnessValue.text, numberStyle, cultureInfo, out double res))
            {
                xdeScene.contactPenaltyStiffness = res;
            }
        }

        public void OnChangeGaussSeidelMinIter()
        {
            // NumberStyles.Number allows a decimal point, so "10.0" parses, but "10.5" fails and
            // keeps the iteration count.
            if (int.TryParse(gaussSeidelMinFactorValue.text, numberStyle, cultureInfo, out int res))
            {
                xdeScene.gaussSeidelMinIter = res;
            }
        }

        public void OnChangeGaussSeidelMaxIter()
        {
            if (int.TryParse(gaussSeidelMaxFactorValue.text, numberStyle, cultureInfo, out int res))
            {
                xdeScene.gaussSeidelMaxIter = res;
            }
        }

        public void OnChangePersistenceSubFolder()
        {
            // Stores the text without any parsing or checks; an empty string is passed on as is.
            xdeScene.persistenceSceneCustomSubFolder = persistenceFolderValue.text;
        }

        public void OnChangeAutoSleep()
        {
            xdeScene.enableAutoSleep = autoSleepCheckbox.isOn;
        }

        /// <summary>
        /// The integer comes from the button and matches the button order set in Awake; the panels
        /// and parameters are re-read so the form shows what the switch left in the scene.
        /// </summary>
        public void OnSwitchEngineType(int engineType)
        {
            physicsSettings.SetEngine(engineType);
            RefreshPanels();
            RefreshAllEngineParameters();
        }

        public void OnSetPresetValues(int preset)
        {
            // The integer is cast to the PhysicsEnginePreset enum, so the UI's preset indexes
            // follow that enum's order.
            physicsSettings.SetPresetValues((PhysicsEngineSettings.PhysicsEnginePreset)preset);
            RefreshPanels();
            RefreshAllEngineParameters();
        }

        public void OnRemoveCompositePersistenceFolder()
        {
            // Refreshing afterwards hides the delete button once the folder no longer exists.
            physicsSettings.RemoveCompositePersistenceFolder();
            RefreshPersistenceSubFolderField();
        }

        public void OnFileBrowse()
        {
            // Browsing only records a path in physicsSettings.physicsFile, without checking that
            // it exists; loading and saving are separate actions.
            BrowsePhysicsFile(false);
            RefreshFileName();
        }

        public void OnFileLoad()
        {
            // Loading needs an existing file, while saving only needs a non-empty path, so a new
            // file name picked in the browser can be saved.
            if (string.IsNullOrEmpty(physicsSettings.physicsFile) || !File.Exists(physicsSettings.physicsFile))
            {
                return;
            }
            // An import may change any setting, so every field, including the timestep, is
            // re-read.
            physicsSettings.ImportSettingsFile();
            RefreshPanels();
            RefreshTimestepField();
            RefreshAllEngineParameters();
        }

        public void OnFileSave()
        {
            if (string.IsNullOrEmpty(physicsSettings.physicsFile))
            {
                return;
            }
            physicsSettings.ExportSettingsFile();
        }

        public void BrowsePhysicsFile(bool checkFileExists)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.AutoUpgradeEnabled = false;
            ofd.RestoreDirectory = true;
            // With false, the dialog accepts a name that does not exist yet, so one browse serves
            // both loading and saving to a new file.
            ofd.CheckFileExists = checkFileExists;

            if (string.IsNullOrEmpty(physicsSettings.physicsFile))
            {
                ofd.InitialDirectory = UnityEngine.Application.dataPath;
            }
            else
            {
                // Sets browser's initial directory to directory of existing physics file
                ofd.InitialDirectory = Path.GetDirectoryName(physicsSettings.physicsFile);
            }

            ofd.Filter = "Physics configuration files (*.xml)|*.xml";

            // Cancelling leaves physicsFile unchanged.
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                physicsSettings.physicsFile = ofd.FileName;
            }
        }
    }
}
