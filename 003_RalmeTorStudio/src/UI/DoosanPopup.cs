using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using xde.robots.robot_arm;
using xde.devices.interfaces;
using xde.utils;
using UnityEngine.Assertions;

namespace RalmeTor.Studio.UI
{
    /// <summary>
    /// A popup windows to manage Doosan.
    /// 
    /// This script is attached to the Doosan popup window.
    /// </summary>
    public class DoosanPopup : Popup
    {

        /// <summary>
        /// The object manager.
        /// </summary>
        private ObjectManager objectManager;

        /// <summary>
        /// The scene.
        /// </summary>
        private XdeScene xdeScene;

        /// <summary>
        /// Accessor function to get the controllers length.
        /// </summary>
        private int ControllersLength
        {
            // Always zero, so the valid panel never shows and scrolling up never moves past the
            // first index.
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The description panel.
        /// </summary>
        private GameObject nonePanel;
        /// <summary>
        /// The valid panel.
        /// </summary>
        private GameObject validPanel;
        /// <summary>
        /// The settings panel.
        /// </summary>
        private GameObject settingsPanel;
        /// <summary>
        /// The Doosan name panel.
        /// </summary>
        private Text targetName;
        /// <summary>
        /// The panel to control the Doosan controller address.
        /// </summary>
        private InputField address;
        /// <summary>
        /// The panel to control the Doosan connection.
        /// </summary>
        private GameObject connectionPanel;

        /// <summary>
        /// The connect at startup toggle.
        /// </summary>
        private Toggle connectAtStartToggle;

        /// <summary>
        /// The current Doosan controller index.
        /// The index range is [1, controllers.Length].
        /// </summary>
        [SerializeField, HideInInspector]
        private int currentIndex = 1;


        #region Monobehaviour

        /// <summary>
        /// Awake is called when the script instance is being loaded.
        /// </summary>
        private void Awake()
        {
            // One ObjectManager is assumed; OnEnable subscribes to it without a null check.
            objectManager = FindObjectOfType<ObjectManager>();
            xdeScene = FindObjectOfType<XdeScene>();
            GameObject panel = transform.Find("Container").gameObject;
            targetName = panel.transform.Find("Target").GetComponentInChildren<Text>();

            nonePanel           = transform.Find("None").gameObject;
            validPanel          = transform.Find("Valid").gameObject;
            settingsPanel       = validPanel.transform.Find("Settings").gameObject;
            connectionPanel     = validPanel.transform.Find("Connection").gameObject;
            address             = validPanel.transform.Find("Address").GetComponentInChildren<InputField>();
            connectAtStartToggle = settingsPanel.transform.Find("ConnectAtStart").GetComponent<Toggle>();
        }

        /// <summary>
        /// Called when the script is enabled (this component is added a gameobject
        /// or the gameobject becomes active.
        /// </summary>
        private void OnEnable()
        {
            // subscribe to the target duplicated event handler
            objectManager.TargetDuplicated += RefreshControllerList;
            // RefreshControllerList is subscribed before RefreshPanels so the list is rebuilt
            // before the panels that depend on it.
            objectManager.TargetDuplicated += RefreshPanels;

            // subscribe to the target deletedevent handler
            objectManager.TargetDeleted += RefreshControllerList;
            objectManager.TargetDeleted += RefreshPanels;

            // initiate the controller list
            RefreshControllerList();

            // update the interface
            RefreshPanels();
        }

        /// <summary>
        /// Called when the script is disabled (this component is disabled or 
        /// its gameobject becomes inactive.
        /// </summary>
        private void OnDisable()
        {
            // unsubscribe to the target deleted event handler
            objectManager.TargetDeleted -= RefreshPanels;
            objectManager.TargetDeleted -= RefreshControllerList;

            // unsubscribe to the target duplicated event handler
            objectManager.TargetDuplicated -= RefreshPanels;
            objectManager.TargetDuplicated -= RefreshControllerList;
        }

        #endregion

        #region User callbacks

        /// <summary>
        /// Called on enable and on every duplicate or delete event; it currently has nothing to
        /// rebuild.
        /// </summary>
        private void RefreshControllerList()
        {
        }

        /// <summary>
        /// Update the interface.
        /// </summary>
        private void RefreshPanels()
        {
            // With no controllers only the None panel shows.
            bool controllerAvailable = ControllersLength > 0;
            nonePanel.SetActive(!controllerAvailable);
            validPanel.SetActive(controllerAvailable);

            // update name
            targetName.text = "Doosan module not available";
        }

        /// <summary>
        /// Callbacked when the users hits the previous controller button.
        /// Select the previous controller in the controllers list.
        /// </summary>
        public void OnScrollDown()
        {
            // The index is one-based, so 1 is the first controller.
            if(currentIndex <= 1)
            {
                // we are the first controller, we don't do anything
                return;
            }

            // we select the controller previous to the current.
            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        /// <summary>
        /// Callbacked when the users hits the next controller button.
        /// Select the next controller in the controllers list.
        /// </summary>
        public void OnScrollUp()
        {
            // With ControllersLength fixed at zero this always returns.
            if(currentIndex >= ControllersLength)
            {
                // we are the last controller, we don't do anything
                return;
            }

            // we select the controller next after the current.
            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        /// <summary>
        /// Modify the current index.
        /// </summary>
        /// <param name="index">The new index</param>
        /// <returns>
        /// 'True' if the switch to the Doosan controller at index {index}
        /// could be realized, 'False' otherwise.
        /// </returns>
        protected bool SetCurrent(int index)
        {
            // The index is stored even when the switch fails, so currentIndex can differ from the
            // controller actually selected.
            bool flag = SetCurrentInternal(index);
            currentIndex = index;
            return flag;
        }

        /// <summary>
        /// Callbacked when the index modification is requested.
        /// The function makes the swap and determine if the index modification could be assigned.
        /// </summary>
        /// <param name="index">
        /// The new index.
        /// </param>
        /// <returns>
        /// 'True' if the switch to the Doosan controller at index {index}
        /// could be realized, 'False' otherwise.
        /// </returns>
        private bool SetCurrentInternal(int index)
        {
            // Always reports failure, since no controller can be selected.
            return false;
        }


        /// <summary>
        /// Update the panel associated to the Doosan controller selected 
        /// by the user. This function is to added to the user callback table 
        /// of object manager. 
        /// </summary>
        private void RefreshController()
        {
        }

        /// <summary>
        /// Callbacked when the user clicks on the connect at startup button.
        /// The function requetes the engine to enable/disable the connection
        /// of the Doosan when the engine starts.
        /// </summary>
        public void OnSwitchConnectAtStartup()
        {
        }

        /// <summary>
        /// Callbacked when the users clicks on the address button.
        /// The function reads the address of the Doosan server and requests
        /// the engine to assign it to the selected Doosan controller.
        /// </summary>
        public void OnSetAddress()
        {
        }

        /// <summary>
        /// Callbacked when the user clicks on the connect button.
        /// The function requests the engine to connect the selected Doosan controller.
        /// </summary>
        public async void OnConnect()
        {
            // Completes immediately; being async void, any exception here would surface on the
            // Unity synchronization context rather than to a caller.
            await Task.FromResult(0);
        }

        /// <summary>
        /// Callbacked when the users clicks on the disconnect button.
        /// The function requests the engine to disconnect the selected Doosan controller.
        /// </summary>

        public async void OnDisconnect()
        {
            await Task.FromResult(0);
        }
        #endregion
    }
}
