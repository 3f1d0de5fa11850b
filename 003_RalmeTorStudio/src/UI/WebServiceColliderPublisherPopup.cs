/*
 * Lets the user step through the XdeColliderMonitor components under ObjectManager's scene
 * objects, rename the current one, and attach or configure a web-service collider publisher on it.
 * Each refresh collects the monitors again, clamps the current index into range and derives
 * currentMonitor from it. The publisher panel and the handlers then work on that monitor, and the
 * handlers return early when there is none.
 */
using UnityEngine.UI;
using UnityEngine;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core;


namespace RalmeTor.Studio.UI
{
    public class WebServiceColliderPublisherPopup : Popup
    {
        // Managers
        private ObjectManager objectManager;
        private WebserviceManager webserviceManager;
        private XdeWebServicePost webservice;

        /// <summary>
        /// Rebuilt on every RefreshMonitorPanel, so monitors added to or removed from the scene are
        /// picked up on the next refresh.
        /// </summary>
        private XdeColliderMonitor[] monitors;
        private XdeColliderMonitor currentMonitor;

        // Context object elements
        private GameObject nonePanel;
        private GameObject validPanel;

        // Publisher panels
        private GameObject publisherPanel;
        private GameObject publisherNonePanel;
        private GameObject publisherValidPanel;

        // Monitor panel
        private Text monitorIdTxt;
        /// <summary>
        /// Zero-based index into monitors. The label shows it one-based.
        /// </summary>
        private int monitorId = 0;
        private Text monitorCountTxt;
        private InputField monitorName;

        // Publisher input values
        private InputField topicValue;
        private Dropdown topicDropdown;
        private Toggle dataPrefixValue;       

        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            webserviceManager = FindObjectOfType<WebserviceManager>();
            webservice = FindObjectOfType<XdeWebServicePost>();

            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            publisherPanel = validPanel.transform.Find("Publisher").gameObject;
            publisherNonePanel = publisherPanel.transform.Find("None").gameObject;
            publisherValidPanel = publisherPanel.transform.Find("Valid").gameObject;

            monitorIdTxt = validPanel.transform.Find("MonitorId").GetComponent<Text>();
            monitorCountTxt = validPanel.transform.Find("MonitorCount").GetComponent<Text>();
            monitorName = validPanel.transform.Find("MonitorName").GetComponentInChildren<InputField>();

            topicValue = publisherValidPanel.transform.Find("Topic").Find("Value").GetComponent<InputField>();
            topicDropdown = publisherValidPanel.transform.Find("Topic").Find("Registered").GetComponent<Dropdown>();
            dataPrefixValue = publisherValidPanel.transform.Find("DataPrefix").GetComponent<Toggle>();
        }

        private void OnEnable()
        {
            RefreshTopicsPanel();
            RefreshPanels();
        }

        private void RefreshPanels()
        {
            RefreshMonitorPanel();
            RefreshColliderPublisherPanel();
        }

        private void RefreshMonitorPanel ()
        {
            // Inactive monitors are left out, since GetComponentsInChildren is called without
            // includeInactive.
            monitors = objectManager.sceneObjects.GetComponentsInChildren<XdeColliderMonitor>();

            int numMonitors = monitors.Length;
            // Clamps to [0, count-1]: with 3 monitors, an index of 5 becomes 2 and shows as 3.
            // With no monitors, Min gives -1 and Max lifts it back to 0, so the label reads 1 of 0
            // and the range check below leaves currentMonitor null.
            monitorId = Mathf.Max(0, Mathf.Min(monitorId, numMonitors-1));
            monitorIdTxt.text = (monitorId+1).ToString();
            monitorCountTxt.text = numMonitors.ToString();

            if (monitorId >= 0 && monitorId < monitors.Length)
            {
                currentMonitor = monitors[monitorId];
            }
            else
            {
                currentMonitor = null;
            }

            nonePanel.SetActive(monitors.Length == 0);
            validPanel.SetActive(monitors.Length != 0);

            RefreshMonitorName();
        }

        private void RefreshMonitorName ()
        {
            // Uses Unity's implicit bool conversion, which is false for a missing or destroyed
            // monitor.
            monitorName.text = currentMonitor ? currentMonitor.name : "";
        }

        private void RefreshTopicsPanel()
        {
            topicDropdown.options = new System.Collections.Generic.List<Dropdown.OptionData>();
            // Blank first entry. Picking it is ignored by
            // OnSetWSColliderPublisherTopicNameFromList, and typing a topic resets the dropdown to
            // it.
            topicDropdown.options.Add(new Dropdown.OptionData());
            if (webserviceManager != null)
            {
                foreach (var topic in webserviceManager.topics)
                {
                    topicDropdown.options.Add(new Dropdown.OptionData(topic));
                }
            }
        }

        private void RefreshColliderPublisherPanel()
        {
            // With no monitor, the previous publisher values stay in the fields. The valid panel
            // holding them is hidden by RefreshMonitorPanel in that case.
            if (currentMonitor == null)
            {
                return;
            }
            // isPublisher chooses which publisher sub-panel is shown. The topic and prefix fields
            // are still filled from the static getters.
            bool isPublisher = WebserviceManager.IsPartValid(currentMonitor.transform, out XdeWSColliderPublisher part);

            publisherNonePanel.SetActive(!isPublisher);
            publisherValidPanel.SetActive(isPublisher);

            topicValue.text = WebserviceManager.GetPartWSColliderPublisherTopicName(currentMonitor.transform).ToString();

            dataPrefixValue.isOn = WebserviceManager.GetPartWSColliderPublisherUseDataPrefix(currentMonitor.transform);
        }

        public void OnAddWSColliderPublisher()
        {
            if (currentMonitor == null)
            {
                return;
            }

            // Nothing is added when no XdeWebServicePost exists in the scene.
            if (webservice != null)
            {
                WebserviceManager.AddWSColliderPublisherToTarget(currentMonitor.transform, webservice);
                RefreshPanels();
            }
        }

        public void OnRemoveWSColliderPublisher()
        {
            if (currentMonitor == null)
            {
                return;
            }

            WebserviceManager.RemoveWSColliderPublisherFromTarget(currentMonitor.transform);
            RefreshPanels();
        }

        public void OnSetWSColliderPublisherTopicNameFromList()
        {
            if (currentMonitor == null)
            {
                return;
            }

            // The blank entry at index 0 leaves the topic unchanged.
            if (!string.IsNullOrEmpty(topicDropdown.options[topicDropdown.value].text))
            {
                WebserviceManager.SetTargetWSColliderPublisherTopicName(currentMonitor.transform, topicDropdown.options[topicDropdown.value].text);
                RefreshPanels();
            }
        }

        public void OnSetWSColliderPublisherTopicName()
        {
            if (currentMonitor == null)
            {
                return;
            }

            WebserviceManager.SetTargetWSColliderPublisherTopicName(currentMonitor.transform, topicValue.text);
            // Back to the blank entry, because a typed topic may not be in the list. Unlike the
            // list handler, no refresh follows.
            topicDropdown.value = 0;
        }

        public void OnSetUseDataPrefix ()
        {
            if (currentMonitor == null)
            {
                return;
            }

            // Writes the toggle state straight through without refreshing the panels.
            WebserviceManager.SetTargetWSColliderPublisherUseDataPrefix(currentMonitor.transform, dataPrefixValue.isOn);
        }

        public void OnNextMonitor()
        {
            // Stops at the last monitor, with no wrap-around.
            if (monitorId < (monitors.Length - 1))
            {
                monitorId++;
                RefreshPanels();
            }
        }

        public void OnPreviousMonitor()
        {
            if (monitorId > 0)
            {
                monitorId--;
                RefreshPanels();
            }
        }

        public void OnSetMonitorName()
        {
            if (currentMonitor == null)
            {
                return;
            }

            // The name field is then reloaded from the monitor's object name, so it shows what
            // SetName applied.
            MetadataManager.SetName(currentMonitor.transform, monitorName.text);
            RefreshMonitorName();
        }
    }
}
