using System.Collections;
using System.IO;
using System.Windows.Forms;
using UnityEngine;
using xde.commands.studio;
using xde.runtime.timeline;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Scene-side holder for CAD import settings, state and events. The browse and load methods
    /// below only log an error, so nothing here ever sets the timings, flags or coroutine.
    /// </summary>
    public class CADLoader : MonoBehaviour
    {
        /// <summary>
        /// CAD file name
        /// </summary>
        [HideInInspector]
        public string cadFileName="";
        /// <summary>
        /// Path to PiXYZ configuration file
        /// </summary>
        [HideInInspector]
        public string pixyzConfigFile = "";

        /// <summary>
        /// Root game object for the loaded asset
        /// </summary>
        public GameObject cadObjects;
        /// <summary>
        /// Child game object of <see cref="cadObjects"/>  containing the newly loaded geometry
        /// </summary>
        [HideInInspector]
        public GameObject cadPart;

        private IEnumerator coroutine;
        /// <summary>
        /// Get coroutine instance from which the loading occurs
        /// </summary>
        public IEnumerator Coroutine => coroutine;

        private bool isImporting = false;
        private bool isPostImporting = false;
        private float postProgress;
        /// <summary>
        /// The begin times are absolute and the timings are durations. CadTotalImportTiming spans
        /// from the import start to the end of post-import. For example, import begins at 10 s,
        /// post-import begins at 14 s and takes 3 s, giving 7 s in total.
        /// </summary>
        private float cadImportBeginTime;
        private float cadImportTiming;
        private float cadPostImportBeginTime;
        private float cadPostImportTiming;


        /// <summary>
        /// Indicate if there are a loading ongoing or not
        /// </summary>
        public bool IsImporting => isImporting;
        /// <summary>
        /// Indicate if there are a post loading process ongoing or not
        /// </summary>
        public bool IsPostImporting => isPostImporting;
        /// <summary>
        /// Returns the current post process progress
        /// </summary>
        public float PostProgress => postProgress;

        /// <summary>
        /// Indicates the CAD file loading timing
        /// </summary>
        public float CadImportTiming => cadImportTiming;
        /// <summary>
        /// Indicates the CAD post file loading timing
        /// </summary>
        public float CadPostImportTiming => cadPostImportTiming;
        /// <summary>
        /// Indicates the CAD total loading timing (including post processes)
        /// </summary>
        public float CadTotalImportTiming => (cadPostImportTiming + cadPostImportBeginTime - cadImportBeginTime);

        /// <summary>
        /// Whether to enable connecting the different positions of the imported assembly in the cinematic engine
        /// </summary>
        public bool postProcess = true;

        /// <summary>
        /// Raised when a loading begins
        /// </summary>
        public event ImportStartedHandler ImportStarted;
        /// <summary>
        /// Raised when a loading ends
        /// </summary>
        public event ImportEndedHandler ImportEnded;
        /// <summary>
        /// Raised when a post loading processing ends
        /// </summary>
        public event PostImportEndedHandler PostImportEnded;

        public delegate void ImportStartedHandler();
        public delegate void ImportEndedHandler();
        public delegate void PostImportEndedHandler();

        /// <summary>
        /// Any value set in the inspector is replaced by the application setting when the component
        /// wakes.
        /// </summary>
        private void Awake()
        {
            pixyzConfigFile = ApplicationSettings.PiXYZConfigFile;
        }

        /// <summary>
        /// Each of these entry points only reports an error and returns.
        /// </summary>
        public void BrowseCADFile()
        {
            Debug.LogError("Pixyz component is required for that");
        }

        public void BrowsePiXYZConfigFile()
        {
            Debug.LogError("Pixies component is required for that");
        }

        public void LoadCAD()
        {
            Debug.LogError("Pixies component is required for that");
        }
    }
}
