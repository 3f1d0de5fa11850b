/*
 * Connects the editor's load-library and save-library commands to a LibraryLoader, and enables
 * them only while the application is in design mode. A load picks a file and starts the loader.
 * When the loader reports that loading has started, a progress dialog opens, and Update polls the
 * loader's progress each frame. When post-loading ends, the loaded part is merged, given mesh
 * colliders and parsed into an entity, and the user may be offered to swap it in for the current
 * selection. A save, started by the menu or by any of four managers' EntitySavedInLibrary events,
 * needs exactly one eligible selected entity and follows the same progress-dialog pattern; the two
 * end flags and two dialog references are the state shared between the event handlers and Update.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GARTATRO.RuntimeEditor;
using GARTATRO.Tools;
using UnityEngine;
using RalmeTor.Studio;
using XRTwin.Data;
using XRTwin.Utilities;

namespace XRTwin.AppLogic.Scene
{
    public class LibrarySerializationController : MonoBehaviour, ICommandHandler
    {
        /// <summary>
        /// Window type passed to CreateDialogWindow to build both progress dialogs; it is not one
        /// of the handled commands.
        /// </summary>
        private const string PROGRESS_DIALOG_CMD = "progress";

        /// <summary>
        /// The two command strings reported by Commands and matched in Execute.
        /// </summary>
        private const string LOAD_LIBRARY_CMD = "loadlibrary";
        private const string SAVE_LIBRARY_CMD = "savelibrary";

        ////////////////////////////////////////////////////////////
        #region Serialized fields

        [SerializeField] private XRApplication m_application = null;

        /// <summary>
        /// Also passed to BrowseFile and SaveFile as their SceneSerializer, so its scenePath holds
        /// the last path chosen by either a load or a save.
        /// </summary>
        [SerializeField] private LibraryLoader m_libraryLoader = null;

        #endregion

        /// <summary>
        /// Built in Awake from m_application and used for every warning this class shows.
        /// </summary>
        private WarningManager m_warningManager;
        // Dialogs
        private ProgressDialog m_loadingLibraryProgress;
        /// <summary>
        /// Assigned by the Init methods when an operation starts and set to null by
        /// OnClosedProgress; Update polls a dialog only while its reference is set.
        /// </summary>
        private ProgressDialog m_savingLibraryProgress;
        //flags
        private bool m_canUseLibrary;
        /// <summary>
        /// True while no operation of that kind is running; the started handlers clear it and the
        /// ended handlers set it back.
        /// </summary>
        private bool m_loadingEnded;
        private bool m_savingEnded;

        ////////////////////////////////////////////////////////////
        #region ICommandHandler API

        public string[] Commands => new string[]
        {
            LOAD_LIBRARY_CMD, // Setup loading library
            SAVE_LIBRARY_CMD // Save selected library
        };

        #endregion
        ////////////////////////////////////////////////////////////
        #region MonoBehaviour API

        protected void Awake()
        {
            // Awake runs before OnEnable, so the warning manager exists before any event that can
            // lead to SaveLibrary is subscribed.
            m_warningManager = new WarningManager(m_application);

            // The commands stay unavailable until the design mode's Entered event fires.
            m_canUseLibrary = false;
            m_loadingEnded = true;
            m_savingEnded = true;
        }

        protected void OnEnable()
        {
            // Registration is what makes the application consult Commands, Validate and Execute on
            // this object.
            m_application.RegisterHandler(this);

            m_libraryLoader.LoadingStarted += OnLoadingLibraryStarted;
            m_libraryLoader.PostLoadingEnded += OnLoadingLibraryEnded;

            m_libraryLoader.SavingStarted += OnSavingLibraryStarted;
            m_libraryLoader.SavingEnded += OnSavingLibraryEnd;

            // Each of the four managers routes into the same SaveLibrary, so a save started from
            // any of them passes the same selection checks as the menu command.
            m_application.DataModel.Managers.Nodes.EntitySavedInLibrary +=SaveLibrary;
            m_application.DataModel.Managers.Models.EntitySavedInLibrary += SaveLibrary;
            m_application.DataModel.Managers.RigidBodies.EntitySavedInLibrary += SaveLibrary;
            m_application.DataModel.Managers.Groups.EntitySavedInLibrary += SaveLibrary;

            // Entering and leaving design mode toggles the flag that Validate returns.
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEnter;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExit;
        }

        /// <summary>
        /// Removes exactly the subscriptions added in OnEnable, so a disabled component gets no
        /// commands and no loader or mode events.
        /// </summary>
        protected void OnDisable()
        {
            m_application.UnregisterHandler(this);

            m_libraryLoader.LoadingStarted -= OnLoadingLibraryStarted;
            m_libraryLoader.PostLoadingEnded -= OnLoadingLibraryEnded;

            m_libraryLoader.SavingStarted -= OnSavingLibraryStarted;
            m_libraryLoader.SavingEnded -= OnSavingLibraryEnd;

            m_application.DataModel.Managers.Nodes.EntitySavedInLibrary -= SaveLibrary;
            m_application.DataModel.Managers.Models.EntitySavedInLibrary -= SaveLibrary;
            m_application.DataModel.Managers.RigidBodies.EntitySavedInLibrary -= SaveLibrary;
            m_application.DataModel.Managers.Groups.EntitySavedInLibrary -= SaveLibrary;

            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEnter;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExit;
        }
        protected void Update()
        {
            // Polling needs both a live dialog reference and an unfinished operation; once
            // OnClosedProgress nulls the reference, polling stops even if the end flag is still
            // false.
            if (m_loadingLibraryProgress && !m_loadingEnded)
            {
                UpdateLoadingLibraryProgress();
            }
            if (m_savingLibraryProgress && !m_savingEnded)
            {
                UpdateSavingLibraryProgress();
            }
        }

        #endregion

        /// <summary>
        /// Both commands get the same answer, and it depends only on whether design mode is active.
        /// </summary>
        public bool Validate(MenuItemValidationArgs p_args) => m_canUseLibrary;

        public void Execute(string p_cmd)
        {
            // Commands other than the two known strings fall through and do nothing.
            switch (p_cmd)
            {
                case LOAD_LIBRARY_CMD:
                {
                    LoadLibrary();
                    break;
                }
                case SAVE_LIBRARY_CMD:
                {
                    SaveLibrary();
                    break;
                }
            }
        }

        private void LoadLibrary()
        {
            // Both xrlib and xbf files are offered. LoadLibraryPart takes no path argument; the
            // chosen path is stored by BrowseFile in the loader's scenePath.
            if (BrowseFile(m_libraryLoader, "Load Library", out string l_path, "xrlib", "xbf"))
            {
                Debug.Log($"[{GetType().Name}] Start loading library at path {l_path}");
                m_libraryLoader.libraryTarget = null;
                m_libraryLoader.LoadLibraryPart();
            }
        }
        private void SaveLibrary()
        {
            // A selection of zero entities or of several entities falls through to the warning
            // below.
            if (m_application.DataModel.Selection.Entities.Count() == 1)
            {
                SceneEntity l_entity = m_application.DataModel.Selection.Entities.First();
                // Player, environment and scenario entities are refused, though the warning text
                // names only player and environment.
                if (l_entity.EntityType != EntityType.PLAYER
                    && l_entity.EntityType != EntityType.ENVIRONMENT
                    && l_entity.EntityType != EntityType.SCENARIO)
                {
                    m_libraryLoader.libraryTarget = l_entity.ScenePart;

                    // The entity's name is the default file name, and only the xrlib extension is
                    // offered and enforced.
                    if (SaveFile(m_libraryLoader, "Save Library",l_entity.Name, out string l_path, "xrlib"))
                    {
                        Debug.Log($"[{GetType().Name}] Start saving entity {l_entity.Name} as library at path {l_path}");
                        m_libraryLoader.SaveLibraryPart();
                    }
                }
                else
                {
                    m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon
                    , "Save Library ", $"we can not save player or environment", string.Empty, "OK", "");
                }
            }
            else
            {
                m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon
                    , "Save Library ", $"Please select only one item from hierarchy ", string.Empty, "OK", "");
            }

        }

        private void OnLoadingLibraryStarted()
        {
            // The flag is cleared first; Update starts polling once InitLoadingLibraryProgress has
            // stored the dialog reference.
            m_loadingEnded = false;
            Dialog l_loadingProgress = CreateProgressDialog("XR Library import");
            InitLoadingLibraryProgress(l_loadingProgress);
        }
        private void OnLoadingLibraryEnded()
        {
            Debug.Log($"[{GetType().Name}] Loading library ended");

            m_loadingLibraryProgress.CloseDialog();
            m_loadingEnded = true;

            // Meshes are merged by material first, so the colliders are built from the merged mesh
            // filters; only then is the part parsed into the data model.
            m_libraryLoader.LoadedScenePart.MergeByMaterial();
            InteractionUtils.CreateMeshCollider(m_libraryLoader.LoadedScenePart.GetComponentsInChildren<MeshFilter>());

            Entity l_entity = m_application.DataModel.ParseObject(m_libraryLoader.LoadedScenePart, false);
            // The replace offer appears only when exactly one entity is selected and its hierarchy
            // configuration allows deletion; otherwise this method does nothing further with the
            // parsed entity.
            if(m_application.DataModel.Selection.Entities.Count() == 1 
                && m_application.DataModel.Selection.Entities.First().HierarchyConfiguration.canDelete)
            {
                Dialog l_warningDialog = m_application.WindowManager.CreateDialogWindow("warning");
                l_warningDialog.HeaderText = "Load library ";
                WarningDialog l_dialogContent = l_warningDialog.GetDialogContent<WarningDialog>().FirstOrDefault();
                l_dialogContent.Init(m_application.IconLibrary.FetchDialog("import").icon,
                                    "Yes", "No",
                                    "Do you want to replace the selected object with the library element ? ",
                                    "Choose Yes to replace the currently selected object in the scene with the chosen library object. Choose No to import the library object at the root of the scene hierarchy, creating a new instance.");
                // func Yes
                l_dialogContent.Accepted += (DialogContent p_content) =>
                {
                    Debug.Log($"[{GetType().Name}] Replace current selection with loaded entity");
                    Entity l_oldSelectedSceneEntity = m_application.DataModel.Selection.Entities.First();
                    // A selected entity with no parent cannot be replaced, so Yes does nothing in
                    // that case.
                    if (l_oldSelectedSceneEntity.Parent == null) return;
                    Entity l_parentEntity = l_oldSelectedSceneEntity.Parent;

                    // The index is read before any change, so the new entity takes the old one's
                    // slot.
                    int l_indexOldSelectedEntity = l_parentEntity.GetChildIndex(l_oldSelectedSceneEntity);

                    m_application.DataModel.Selection.ClearSelection();
                    SceneEntity l_selectedSceneEntity = l_entity as SceneEntity;
                    SceneEntity l_oldSelectedScene = l_oldSelectedSceneEntity as SceneEntity;
                    // Only world position and rotation are copied, not scale.
                    l_selectedSceneEntity.ScenePart.transform.position = l_oldSelectedScene.ScenePart.transform.position;
                    l_selectedSceneEntity.ScenePart.transform.rotation = l_oldSelectedScene.ScenePart.transform.rotation;

                    // The new entity is inserted before the old one is destroyed; for children [A,
                    // B, C] with B selected at index 1, the insert gives [A, N, B, C] and the
                    // destroy leaves [A, N, C].
                    l_parentEntity.AddChild(l_entity, l_indexOldSelectedEntity, true);
                    m_application.DataModel.DestroyEntity(l_oldSelectedSceneEntity as SceneEntity);
                    // The new entity becomes the selection, and Invalidate is called on the data
                    // model last.
                    m_application.DataModel.Selection.UpdateSelectionIfNecessary(new SceneEntity[] { l_selectedSceneEntity });
                    m_application.DataModel.Invalidate();
                };
            }
        }

        private void OnSavingLibraryStarted()
        {
            m_savingEnded = false;
            Dialog l_savingProgress = CreateProgressDialog("XR Library export");
            InitSavingLibraryProgress(l_savingProgress);
        }
        private void OnSavingLibraryEnd(bool p_sucess)
        {
            // The same handler runs on success and on failure; only a failed save shows a warning
            // dialog.
            m_savingLibraryProgress.CloseDialog();
            m_savingEnded = true;

            if (p_sucess)
            {
                Debug.Log($"[{GetType().Name}] Library saving ended successfully");
            }
            else
            {
                Debug.LogWarning($"[{GetType().Name}] Library saving failed");
                m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog(
                        "warning").icon, "Save Library failed", $"Could not save library file", string.Empty, "OK", "" );
            }
        }

        // Update status modal
        private void UpdateLoadingLibraryProgress()
        {
            // Loading counts for 90% of the bar and post-loading for 10%; loading at 1.0 and
            // post-loading at 0.5 give 0.9 + 0.05 = 0.95.
            float l_totalProgress = m_libraryLoader.LoadingProgress * 0.9f + m_libraryLoader.PostLoadingProgress * 0.1f;

            m_loadingLibraryProgress.ProgressBarManager.SetProgress(l_totalProgress);
        }
        private void UpdateSavingLibraryProgress()
        {
            float totalProgress = m_libraryLoader.SavingProgress;
            m_savingLibraryProgress.ProgressBarManager.SetProgress(totalProgress);
        }
        private void OnDesignEnter()
        {
            m_canUseLibrary = true;
        }
        private void OnDesignExit()
        {
            m_canUseLibrary = false;
        }

        // Progress dialogs
        private Dialog CreateProgressDialog(string p_title)
        {
            // Each call creates a new progress window; the caller stores its ProgressDialog
            // content through an Init method.
            Dialog l_status = m_application.WindowManager.CreateDialogWindow(PROGRESS_DIALOG_CMD);
            l_status.HeaderText = p_title;
            return l_status;
        }
        private void InitLoadingLibraryProgress(Dialog p_dialog)
        {
            m_loadingLibraryProgress = p_dialog.GetDialogContent<ProgressDialog>().First();
            m_loadingLibraryProgress.Init("Loading Library file", "Please Wait ...", 1, 1, 1);
            // Both progress dialogs share one close handler, which clears whichever reference
            // matches the dialog that closed.
            m_loadingLibraryProgress.Closed += OnClosedProgress;
        }
        private void InitSavingLibraryProgress(Dialog p_dialog)
        {
            m_savingLibraryProgress = p_dialog.GetDialogContent<ProgressDialog>().First();
            m_savingLibraryProgress.Init("Saving Library file", "Please Wait ...", 1, 1, 1);
            m_savingLibraryProgress.Closed += OnClosedProgress;
        }
        private void OnClosedProgress(DialogContent p_obj)
        {
            // Only the reference of the dialog that closed is cleared, so an overlapping load or
            // save keeps its own dialog.
            if (p_obj == m_loadingLibraryProgress) m_loadingLibraryProgress = null;
            if (p_obj == m_savingLibraryProgress) m_savingLibraryProgress = null;
        }

        ////////////////////////////////////////////////////////////
        #region Private methods

        private static bool BrowseFile(SceneSerializer p_loader, string p_title, out string p_filePath, params string[] p_filter)
        {
            // With CheckFileExists off, a name that does not exist can also be confirmed. The
            // dialog opens in the folder of the last scenePath, or in Unity's dataPath when that
            // path is empty.
            OpenFileDialog l_openFileDialog = new OpenFileDialog
            {
                AutoUpgradeEnabled = false,
                RestoreDirectory = true,
                CheckFileExists = false,
                Title = p_title,
                InitialDirectory = (p_loader.scenePath.Length == 0) ? UnityEngine.Application.dataPath : Path.GetDirectoryName(p_loader.scenePath)
            };

            // With two or more extensions, the first two give the filter "XR Files (*.xrlib,*.xbf)
            // | *.xrlib;*.xbf" and any further ones are ignored; at least one extension must be
            // passed.
            if (p_filter.Length >= 2)
            {
                l_openFileDialog.Filter = "XR Files (*." + p_filter[0] + ",*." + p_filter[1] + ") | *." + p_filter[0] + ";*." + p_filter[1];
            }
            else
            {
                l_openFileDialog.Filter = "XR Files (*." + p_filter[0] + ") | *." + p_filter[0];
            }

            if (l_openFileDialog.ShowDialog() == DialogResult.OK)
            {
                p_filePath = l_openFileDialog.FileName;
                // The loader's scenePath is written only on OK; a cancel returns false with an
                // empty path and leaves scenePath unchanged.
                p_loader.scenePath = l_openFileDialog.FileName;
                return true;
            }
            p_filePath = string.Empty;
            return false;
        }

        private static bool SaveFile(SceneSerializer p_loader, string p_title, string p_fileName, out string p_filePath, params string[] p_filter)
        {
            SaveFileDialog l_saveFileDialog = new()
            {
                RestoreDirectory = true,
                Title = p_title,
                Filter = "XR Files (*." + p_filter[0] + ") | *." + p_filter[0],
                FileName = p_fileName,
            };
            if (l_saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The extension check is an exact string comparison, so "Crate" becomes
                // "Crate.xrlib" and "Crate.txt" becomes "Crate.txt.xrlib".
                if (Path.GetExtension(l_saveFileDialog.FileName).TrimStart('.') != p_filter[0])
                {
                    l_saveFileDialog.FileName = l_saveFileDialog.FileName + "." + p_filter[0];
                }

                p_filePath = l_saveFileDialog.FileName;
                p_loader.scenePath = l_saveFileDialog.FileName;
                return true;
            }
            p_filePath = string.Empty;
            return false;
        }

        #endregion
    }
}
