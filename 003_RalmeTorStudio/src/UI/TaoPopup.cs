/*
 * Popup for a Tao module whose controller count is fixed at zero, so it always shows the None
 * panel and a not-available label. Awake caches the container panels, the address and port fields
 * and the connect-at-start toggle. OnEnable subscribes the list and panel refreshes to target
 * duplication and deletion, and OnDisable removes them. Scrolling moves a serialized one-based
 * index within the controller count, which with zero controllers never moves upward.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using cysario.unity.math;
using xde;

namespace RalmeTor.Studio.UI
{
    public class TaoPopup : Popup
    {
        /// <summary>
        /// Serialized but hidden, so the index persists with the component without appearing in the
        /// Inspector.
        /// </summary>
        [SerializeField][HideInInspector]
        private int currentIndex = 1;

        /// <summary>
        /// Because this is zero, RefreshPanels treats every state as invalid and OnScrollUp returns
        /// at once.
        /// </summary>
        private int ControllersLength => 0;

        private ObjectManager objectManager;
        private XdeScene xdeScene;

        private Text targetName;

        private GameObject nonePanel;

        private GameObject validPanel;
        private GameObject settingsPanel;

        private InputField address;
        private InputField port;
        private Toggle connectAtStartToggle;

        private GameObject connectionPanel;

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            xdeScene = FindObjectOfType<XdeScene>();

            var container = transform.Find("Container");

            targetName = container.Find("Target").GetComponentInChildren<Text>();

            nonePanel = container.Find("None").gameObject;

            validPanel = container.Find("Valid").gameObject;
            settingsPanel = validPanel.transform.Find("Settings").gameObject;

            connectionPanel = validPanel.transform.Find("Connection").gameObject;
            address = validPanel.transform.Find("Address").GetComponentInChildren<InputField>();
            port = validPanel.transform.Find("Port").GetComponentInChildren<InputField>();

            connectAtStartToggle = settingsPanel.transform.Find("ConnectAtStart").GetComponent<Toggle>();
        }

        void OnEnable()
        {
            // Each handler added here has a matching removal in OnDisable. For both events, the
            // list refresh runs before the panel refresh.
            objectManager.TargetDuplicated += RefreshControllerList;
            objectManager.TargetDuplicated += RefreshPanels;
            objectManager.TargetDeleted += RefreshControllerList;
            objectManager.TargetDeleted += RefreshPanels;
            RefreshControllerList();
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetDeleted -= RefreshPanels;
            objectManager.TargetDeleted -= RefreshControllerList;
            objectManager.TargetDuplicated -= RefreshPanels;
            objectManager.TargetDuplicated -= RefreshControllerList;
        }

        public void OnScrollDown()
        {
            // Indices are one-based, so 1 is the lowest.
            if (currentIndex <= 1)
            {
                return;
            }
            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        public void OnScrollUp()
        {
            if (currentIndex >= ControllersLength)
            {
                return;
            }
            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        protected bool SetCurrent(int index)
        {
            var ret = SetCurrentInternal(index);
            // The index is stored even when SetCurrentInternal reports failure, which it always
            // does here.
            currentIndex = index;
            return ret;
        }

        private bool SetCurrentInternal(int index)
        {
            return false;
        }

        private void RefreshControllerList()
        {
        }

        private void RefreshPanels()
        {
            // valid is false while ControllersLength is 0, so nonePanel is shown and validPanel is
            // hidden.
            var valid = ControllersLength > 0;
            nonePanel.SetActive(!valid);
            validPanel.SetActive(valid);
            targetName.text = "Tao module not available";
        }

        private void RefreshController(
        )
        {
        }

        public void OnSwitchConnectAtStartup()
        {
        }

        public void OnSetAddress()
        {
        }

        public void OnSetPort()
        {
        }

        public void OnConnect()
        {
        }

        public void OnDisconnect()
        {
        }
    }
}
