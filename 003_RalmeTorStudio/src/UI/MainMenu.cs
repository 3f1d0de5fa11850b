/*
 * Acts as the hub menu: background work starting elsewhere opens the matching popup here. Scene
 * synchronization, scene loading, fetching and saving, library loading and saving, and replay
 * loading each raise an event that opens the popup whose index is stored in a public id field. Any
 * simulation state other than stopped closes every popup. The scene button is shown only when the
 * simulation is stopped and this client is primary. Freezing this menu also freezes the sibling
 * menus and closes their popups. The file buttons first run a browse dialog and load or save only
 * when it returns true.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class MainMenu : Menu
    {
        #region Variables
        SceneSynchronizer sceneSynchronizer;
        SceneLoader sceneLoader;
        LibraryLoader libraryLoader;
        SceneRecorder sceneRecorder;
        ObjectManager objectManager;
        XdeScene xdeScene;

        public List<Menu> otherMenus = new List<Menu>();

        /// <summary>
        /// Popup ids index into the inherited popups list. OpenPopup closes all popups and then
        /// ignores an id outside that list. sceneLoaderPopupId has no initializer, so it defaults
        /// to index 0.
        /// </summary>
        public int networkPopupId = 5;
        public int sceneLoaderPopupId;
        public int libraryLoaderPopupId = 2;
        public int sceneReplayPopupId = 4;

        Transform sceneButton;
        #endregion

        #region Unity callbacks
        void Awake()
        {
            base.Awake();
            sceneSynchronizer = FindObjectOfType<SceneSynchronizer>();
            sceneLoader = FindObjectOfType<SceneLoader>();
            libraryLoader = FindObjectOfType<LibraryLoader>();
            sceneRecorder = FindObjectOfType<SceneRecorder>();
            objectManager = FindObjectOfType<ObjectManager>();
            xdeScene = FindObjectOfType<XdeScene>();
            sceneButton = transform.Find("PopupButtons/SceneButton");
        }

        new void OnEnable()
        {
            base.OnEnable();
            // Several events share one handler. For example, loading, saving and web fetching in
            // sceneLoader all open popup sceneLoaderPopupId.
            sceneSynchronizer.SynchronizationStarted += OpenNetworkPopup;
            sceneLoader.FetchingWebFilesStarted += OpenSceneLoaderPopup;
            sceneLoader.LoadingStarted += OpenSceneLoaderPopup;
            sceneLoader.SavingStarted += OpenSceneLoaderPopup;
            libraryLoader.LoadingStarted += OpenLibraryLoaderPopup;
            libraryLoader.SavingStarted += OpenLibraryLoaderPopup;
            sceneRecorder.FetchingWebFilesStarted += OpenSceneRecorderPopup;
            sceneRecorder.ReplayLoaded += OpenSceneRecorderPopup;
            // Only the scene reference is null-checked. The other managers must exist, or
            // subscribing throws.
            if (xdeScene != null)
            {
                xdeScene.SimulationStateChangedEvent += RefreshSimulationState;
                RefreshSimulationState(xdeScene.SimulationState);
            }
        }

        new void OnDisable()
        {
            base.OnDisable();
            sceneSynchronizer.SynchronizationStarted -= OpenNetworkPopup;
            sceneLoader.FetchingWebFilesStarted -= OpenSceneLoaderPopup;
            sceneLoader.LoadingStarted -= OpenSceneLoaderPopup;
            sceneLoader.SavingStarted -= OpenSceneLoaderPopup;
            libraryLoader.LoadingStarted -= OpenLibraryLoaderPopup;
            libraryLoader.SavingStarted -= OpenLibraryLoaderPopup;
            sceneRecorder.FetchingWebFilesStarted -= OpenSceneRecorderPopup;
            sceneRecorder.ReplayLoaded -= OpenSceneRecorderPopup;
            if (xdeScene != null)
            {
                xdeScene.SimulationStateChangedEvent -= RefreshSimulationState;
            }
        }

        /// <summary>
        /// Reached through the PopupFreezed events of this menu's popups. Freezing (true) disables
        /// the sibling menus' buttons and closes their popups. Unfreezing only re-enables the
        /// buttons.
        /// </summary>
        public override void FreezeMenu(bool freeze)
        {
            base.FreezeMenu(freeze);
            for (int i = 0; i < otherMenus.Count; ++i)
            {
                if (otherMenus[i]) { otherMenus[i].FreezeMenuAndClosePopups(freeze); }
            }
        }
        #endregion

        #region Callbacks
        void OpenNetworkPopup()
        {
            OpenPopup(networkPopupId);
        }

        void OpenSceneLoaderPopup()
        {
            OpenPopup(sceneLoaderPopupId);
        }

        void OpenLibraryLoaderPopup()
        {
            OpenPopup(libraryLoaderPopupId);
        }

        void OpenSceneRecorderPopup()
        {
            // Replay popups open only in REPORTING mode. In other modes the recorder's events have
            // no effect on this menu.
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING)
            {
                OpenPopup(sceneReplayPopupId);
            }
        }

        void RefreshSimulationState(SIMULATION_STATE state)
        {
            // The popups are closed on any transition out of STATE_STOP.
            if (state != SIMULATION_STATE.STATE_STOP)
            {
                CloseAllPopups();
            }
            if (sceneButton)
            {
                // Both conditions are required. A stopped simulation on a non-primary client still
                // hides the scene button.
                sceneButton.gameObject.SetActive(state == SIMULATION_STATE.STATE_STOP && XdeNetwork.ClientSettings.getClientSettings().desc.isPrimary);
            }
        }
        #endregion

        #region Buttons callbacks
        public void OnDeleteAllObjects()
        {
            objectManager.DeleteAllObjects();
        }

        public void OnLoadSceneFile()
        {
            // The flag is false for loading and true for saving, matching how the library buttons
            // call it.
            if (SceneLoaderPopup.BrowseSceneFile(sceneLoader, false))
            {
                sceneLoader.LoadSceneObjects();
            }
        }

        public void OnSaveSceneFile()
        {
            if (SceneLoaderPopup.BrowseSceneFile(sceneLoader, true))
            {
                // The selection is cleared before the scene is written.
                objectManager.UnselectTarget();
                sceneLoader.SaveSceneObjects();
            }
        }

        public void OnLoadLibraryFile()
        {
            // The library loader gets the selected object, or null when nothing is selected,
            // before the browse dialog opens.
            libraryLoader.libraryTarget = objectManager.CurrentTarget ? objectManager.CurrentTarget.gameObject : null;
            if (SceneLoaderPopup.BrowseSceneFile(libraryLoader, false))
            {
                libraryLoader.LoadLibraryPart();
            }
        }

        public void OnSaveLibraryFile()
        {
            libraryLoader.libraryTarget = objectManager.CurrentTarget ? objectManager.CurrentTarget.gameObject : null;
            if (SceneLoaderPopup.BrowseSceneFile(libraryLoader, true))
            {
                // The library target was read before this point, so clearing the selection does
                // not change what gets saved.
                objectManager.UnselectTarget();
                libraryLoader.SaveLibraryPart();
            }
        }
        #endregion
    }
}
