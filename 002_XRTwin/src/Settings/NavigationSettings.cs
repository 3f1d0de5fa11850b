using System.Collections.Generic;
using LS.XRSuite.DesignSystem.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.Settings
{
    /// <summary>
    /// UI components holding the navigation settings
    /// </summary>
    public class NavigationSettings : MonoBehaviour
    {
        /// <summary>
        /// MonoBehaviour event
        /// </summary>
        private void OnEnable()
        {
            // The dropdown is rebuilt each time the object is enabled, so changes to the
            // navigation data list show up without a restart.
            ApplicationSettings settings = m_application.SettingsController.ApplicationSettings;
            
            // Init dropdown content
            InitNavigationDropdown();
            SetDropdownToNavigation(settings.Navigation);
            
            // Add Listener
            m_navigationsDropdown.onValueChanged.AddListener(OnDropdownValueChanged);
            m_infoButton.onClick.AddListener(OnClickInfo);
        }

        /// <summary>
        /// MonoBehaviour event
        /// </summary>
        private void OnDisable()
        {
            m_navigationsDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
            m_infoButton.onClick.RemoveListener(OnClickInfo);
        }
        
        /// <summary>
        /// The application instance.
        /// </summary>
        [SerializeField]
        private XRApplication m_application;
        
        [SerializeField]
        private List<NavigationDatas> m_navigationDatas;

        /// <summary>
        /// The button that forwards to the controls documentation webpage
        /// </summary>
        [SerializeField]
        private Button m_infoButton;

        /// <summary>
        /// Dropdown containning all supported controller presets
        /// </summary>
        [SerializeField]
        private TMP_Dropdown m_navigationsDropdown;
        
        /// <summary> The navigation setting selected in the dropdown menu. </summary>
        public NavigationSoftware CurrentValue
        {
            // The dropdown index is assumed to line up with the list order that
            // InitNavigationDropdown uses.
            get  => m_navigationDatas[m_navigationsDropdown.value].NavigationSoftware;
        }
        
        /// <summary> Event fired when the value of the NavigationSoftware is changed. </summary>
        public event ApplicationSettingsPage.ApplicationSettingsChanged NavigationChanged;

        /// <summary> Populating the NavigationSoftware dropdown values. </summary>
        private void InitNavigationDropdown()
        {
            m_navigationsDropdown.ClearOptions();
            List<TMP_Dropdown.OptionData> options = new();
            
            foreach (NavigationDatas tmp_optionData in m_navigationDatas)
            {
                // Options are added in list order, and that order is what makes a dropdown index
                // map to the same list entry.
                options.Add(new TMP_Dropdown.OptionData(tmp_optionData.Name, tmp_optionData.Icon, Color.white));
            }
            
            m_navigationsDropdown.AddOptions(options);
        }
        
        /// <summary> Called when any NavigationSoftware dropdown value changes. </summary>
        private void OnDropdownValueChanged(int p_dropdownValue)
        {
            var navigation = m_navigationDatas[p_dropdownValue];
            DisplayNavigationControls(navigation.NavigationSoftware);

            var settings = m_application.SettingsController.ApplicationSettings;
            settings.Navigation = navigation.NavigationSoftware;
            // Handlers receive the shared settings object after it has been changed in place.
            NavigationChanged?.Invoke(settings);
        }
        
        /// <summary>
        /// Set the NavigationSoftware dropdown values to fit the user setting
        /// </summary>
        private void SetDropdownToNavigation(NavigationSoftware p_navigation)
        {
            try
            {
                // FindIndex returns -1 for a navigation value that is not in the list; the
                // exception handler only covers what throws here.
                m_navigationsDropdown.value =
                    m_navigationDatas.FindIndex(x => x.NavigationSoftware == p_navigation);
                
                // The controls details are shown for the setting itself, even when the dropdown
                // could not find a matching entry.
                DisplayNavigationControls(p_navigation);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary> Set active the controlsDetails GameObject related to the selected NavigationPreset. </summary>
        private void DisplayNavigationControls(NavigationSoftware p_navigation)
        {
            for (int i = 0; i < m_navigationDatas.Count; i++)
            {
                // Exactly one details panel is shown for a listed navigation value, and none for
                // an unlisted one.
                m_navigationDatas[i].ControlsDetails.SetActive(m_navigationDatas[i].NavigationSoftware == p_navigation);
            }
        }
        
        /// <summary> Opens the controls documentation webpage. </summary>
        private void OnClickInfo()
        {
            Application.OpenURL("https://docs.product.example/xrtwin/userInterface#select-your-navigation-style-preset");
        }
    }
}
