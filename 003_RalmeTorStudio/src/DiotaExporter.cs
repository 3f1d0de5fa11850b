using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using UnityEngine;
using xde.commands.studio;
using xde.runtime.timeline;
using RalmeTor.Assembly;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Holds the file, colour, scenario and progress state for an AR player scene export.
    /// </summary>
    public class DiotaExporter : MonoBehaviour
    {
        #region Constant
        public string FileExtension => ".diotaplayer";
        #endregion

        /// <summary>
        /// Scenario from which data are collected
        /// </summary>
        public XdeAsbScenario scenario;

        /// <summary>
        /// Tracking target for the diota exportation
        /// </summary>
        public Transform trackingModel;
        private Mesh[] trackedMeshes;
        private cysario.unity.math.Displacement[] trackedDisplacements;
        private Vector3[] trackedScales;
        private Guid trackingModelGuid;

        private IEnumerator coroutine;
        /// <summary>
        /// Gets coroutine instance from which the exportation occurs
        /// </summary>
        public IEnumerator Coroutine => coroutine;

        /// <summary>
        /// Path to file where scene is saved
        /// </summary>
        [HideInInspector]
        public string filePath = "";
        
        /// <summary>
        /// Diota Player Scene Object color
        /// </summary>
        [HideInInspector]
        public Color color;


        private float exportBeginTime;
        private float exportTiming;
        private bool isExporting = false;

        private int exportingSteps;
        private int exportingCurrentStep;
        /// <summary>
        /// Gets current exportation progression within 0 and 1
        /// </summary>
        public float ExportingProgress
        {
            get
            {
                // Reports 0 when no steps are set. Otherwise, 3 steps done out of 4 gives 0.75.
                if (exportingSteps == 0)
                    return 0;
                else
                    return ((float)exportingCurrentStep) / (float)exportingSteps;
            }
        }

        /// <summary>
        /// Indicates whether the exportation is in progress or not
        /// </summary>
        public bool IsExporting => isExporting;
        /// <summary>
        /// Gets the exportation timing
        /// </summary>
        public float ExportTiming => exportTiming;

        /// <summary>
        /// Raised when an exportation begins
        /// </summary>
        public event ExportationStartedHandler ExportationStarted;
        /// <summary>
        /// Raised when an exportation ends
        /// </summary>
        public event ExportationEndedHandler ExportationEnded;

        public delegate void ExportationEndedHandler();
        public delegate void ExportationStartedHandler();

        public void BrowseSceneFile()
        {
            OpenFileDialog fileBrowser = new OpenFileDialog();
            fileBrowser.AutoUpgradeEnabled = false;
            fileBrowser.RestoreDirectory = true;
            fileBrowser.CheckFileExists = false;

            
            if (filePath.Length == 0)
                fileBrowser.InitialDirectory = Application.dataPath;
            else
                fileBrowser.InitialDirectory = Path.GetDirectoryName(filePath);

            fileBrowser.Filter = "Diota Player file (*.diotaplayer)|*" + FileExtension;
            if (fileBrowser.ShowDialog() == DialogResult.OK)
            {
                // Only an exact, case-sensitive ".diotaplayer" extension is accepted; any other
                // choice leaves filePath unchanged.
                if (Path.GetExtension(fileBrowser.FileName).Equals(FileExtension))
                    filePath = fileBrowser.FileName;
            }

            // The colour resets to green on every call, even when the dialog is cancelled.
            color = new Color(0.5f, 1f, 0f); // green as default
        }

        public Color ChooseColor()
        {
            ColorDialog colorDialogue = new ColorDialog();
            colorDialogue.AllowFullOpen = true;
            colorDialogue.ShowHelp = false;
            // Channels in 0..1 are truncated to 0..255, so 0.5 becomes 127. Alpha is not passed to
            // the dialog.
            colorDialogue.Color = System.Drawing.Color.FromArgb((int)(color.r * 255), (int)(color.g * 255), (int)(color.b * 255));

            if (colorDialogue.ShowDialog() == DialogResult.OK)
            {
                // The chosen colour is always fully opaque.
                color = new Color((float)colorDialogue.Color.R / 255, (float)colorDialogue.Color.G / 255, (float)colorDialogue.Color.B / 255, 1);
            }

            return color;
        }

        /// <summary>
        /// Logs and returns false at the first failing check.
        /// </summary>
        private bool CheckSceneExporter(bool checkScenePath)
        {
            if (IsExporting)
            {
                Debug.Log("Scene Exporter is already at work. Try later.");
                return (false);
            }

            if (scenario == null)
            {
                Debug.Log("Scene Exporter has no scenario.");
                return (false);
            }

            if (trackingModel == null)
            {
                Debug.Log("Scene Recorder tracking model is null.");
                return (false);
            }

            if (filePath.Length == 0)
            {
                Debug.Log("Scene Exporter file path is not correct.");
                return (false);
            }

            return true;
        }

        /// <summary>
        /// Exports scene named objects for scene object convert tool
        /// </summary>
        public void ExportSceneObjects()
        {
        }

        /// <summary>
        /// Stops the current exportation :
        /// <list type="bullet">
        /// <item><description>stops the coroutine `<see cref="Coroutine"/>`</description></item>
        /// <item><description>triggers the event <see cref="ExportationEnded"/></description></item>
        /// </list>
        /// </summary>
        public void StopExportation()
        {
            // ExportationEnded is raised and the timing is updated even when no coroutine is
            // running.
            if (coroutine != null)

                StopCoroutine(coroutine);
            
            isExporting = false;
            exportTiming = Time.realtimeSinceStartup - exportBeginTime;
            ExportationEnded?.Invoke();
        }
    }
}
