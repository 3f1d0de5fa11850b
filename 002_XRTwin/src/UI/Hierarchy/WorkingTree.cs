/*
 * Links the hierarchy's search field, filter toggle and filter panels to the application's data
 * model filter. Awake subscribes to panel events. Opening the filter panel locks the hierarchy and
 * checks the toggle, and closing it reverses both. Enabling or disabling an option in the option
 * panel goes through OnEntityFiltered. A filter removed in the cloud panel is handed back to the
 * option panel rather than to the model.
 */
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin.UI.Hierarchy
{
    public class WorkingTree : MonoBehaviour
    {
        [SerializeField] private XRApplication m_application;
        [SerializeField] private ClosablePanel m_filterPanel;
        [SerializeField] private OptionPanel m_optionPanel;
        [SerializeField] private Toggle m_filterToggle;
        [SerializeField] private CloudPanel m_cloudPanel;
        [SerializeField] private HierarchyViewController m_hierarchy;

        private void Awake()
        {
            // The toggle follows the panel's shown or hidden state, so it also updates when the
            // panel is opened or closed by means other than the toggle.
            m_filterPanel.PanelShowed += _ =>
            {
                m_hierarchy.Interactable = false;
                m_filterToggle.isOn = true;
            };
            m_filterPanel.PanelHidden += _ =>
            {
                m_hierarchy.Interactable = true;
                m_filterToggle.isOn = false;
            };
            // Both panels take the application's icon library so they can display the filter
            // entries.
            m_cloudPanel.Library = m_application.IconLibrary;
            m_cloudPanel.FilterDisabled += p_filter => { m_optionPanel.DisableFilter(p_filter); };

            m_optionPanel.Library = m_application.IconLibrary;
            m_optionPanel.FilterEnabled += p_filter => { OnEntityFiltered(p_filter, true); };
            m_optionPanel.FilterDisabled += p_filter => { OnEntityFiltered(p_filter, false); };
        }

        public void OnSearchChanged(string p_search)
        {
            m_application.DataModel.Filter.SearchText = p_search;
        }

        public void ToggleFilterPanel(bool p_value)
        {
            if (p_value)
            {
                m_filterPanel.Show();
            }
            else
            {
                m_filterPanel.Hide();
            }
        }

        public void ResetEntityFilters()
        {
            m_optionPanel.ResetFilters();
        }

        /// <summary>
        /// Keeps the model filter and the cloud panel in step: an enabled option is added to both,
        /// and a disabled one is removed from both.
        /// </summary>
        private void OnEntityFiltered(EntityFilter p_entity, bool p_value)
        {
            if (p_value)
            {
                m_application.DataModel.Filter.AddOption(p_entity);
                m_cloudPanel.EnableFilter(p_entity);
            }
            else
            {
                m_application.DataModel.Filter.RemoveOption(p_entity);
                m_cloudPanel.DisableFilter(p_entity);
            }
        }
    }
}
