/*
 * Drives a panel that looks up its UI children once in Awake, then, while enabled, reruns its
 * controller list refresh and panel refresh whenever the object manager reports a target
 * duplicated or deleted. The panel refresh uses the controller count to choose between the None
 * and Valid panels, and it writes a fixed label into the target text. Scroll buttons move a
 * 1-based index between 1 and the controller count and refresh again. Awake must run before
 * OnEnable, because OnEnable needs objectManager.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using xde.control.unity;

namespace RalmeTor.Studio.UI
{
    public class KukaPopup : Popup
    {
        /// <summary>
        /// Serialized by Unity but hidden from the inspector; it is 1-based, so 1 is the first
        /// controller and also the lower bound for OnScrollDown.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        int currentIndex = 1;

        // Component Managers
        ObjectManager   objectManager;
        XdeScene        xdeScene;

        // Panels
        Text            targetName;
        GameObject      nonePanel;
        GameObject      validPanel;
        GameObject      settingsPanel;
        InputField      address;
        InputField      port;
        Toggle          connectAtStartToggle;
        GameObject      connectionPanel;

        /// <summary>
        /// Always 0, so RefreshPanels always shows the None panel and hides the Valid one, and
        /// OnScrollUp returns at once because 1 &gt;= 0.
        /// </summary>
        int   ControllersLength { get { return 0; } }

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            xdeScene = FindObjectOfType<XdeScene>();

            GameObject container = transform.Find("Container").gameObject;
            targetName = container.transform.Find("Target").GetComponentInChildren<Text>();
            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;
            settingsPanel = validPanel.transform.Find("Settings").gameObject;
            connectionPanel = validPanel.transform.Find("Connection").gameObject;
            address = validPanel.transform.Find("Address").GetComponentInChildren<InputField>();
            port = validPanel.transform.Find("Port").GetComponentInChildren<InputField>();
            connectAtStartToggle = settingsPanel.transform.Find("ConnectAtStart").GetComponent<Toggle>();
        }

        void OnEnable()
        {
            // Each handler added here is removed in OnDisable; C# delegates compare by target and
            // method, so the new delegate instances there match these.
            objectManager.TargetDuplicated += new ObjectManager.TargetDuplicatedHandler(RefreshControllerList);
            objectManager.TargetDuplicated += new ObjectManager.TargetDuplicatedHandler(RefreshPanels);
            objectManager.TargetDeleted += new ObjectManager.TargetDeletedHandler(RefreshControllerList);
            objectManager.TargetDeleted += new ObjectManager.TargetDeletedHandler(RefreshPanels);
            RefreshControllerList();
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetDeleted -= new ObjectManager.TargetDeletedHandler(RefreshPanels);
            objectManager.TargetDeleted -= new ObjectManager.TargetDeletedHandler(RefreshControllerList);
            objectManager.TargetDuplicated -= new ObjectManager.TargetDuplicatedHandler(RefreshPanels);
            objectManager.TargetDuplicated -= new ObjectManager.TargetDuplicatedHandler(RefreshControllerList);
        }

        void RefreshControllerList()
        {
        }

        void RefreshPanels()
        {
            // With a count of 0, nonePanel is activated and validPanel deactivated; any positive
            // count reverses both.
            bool noController = (ControllersLength == 0);

            nonePanel.SetActive(noController);
            validPanel.SetActive(!noController);

            targetName.text = "Kuka module not available";
        }

        public void OnScrollDown()
        {
            if (currentIndex <= 1)
                return;
            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        public void OnScrollUp()
        {
            if (currentIndex >= ControllersLength)
                return;
            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        /// <summary>
        /// currentIndex takes the new value whatever SetCurrentInternal returns, and that result is
        /// passed back to the caller.
        /// </summary>
        protected bool SetCurrent(int index)
        {
            bool res = SetCurrentInternal(index);
            currentIndex = index;
            return res;
        }

        bool SetCurrentInternal(int index)
        {
            return false;
        }

        void RefreshController()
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
