// XRTwin's own code, missing from the first commit: the options button of an inspector panel.
// Clicking it builds the panel's context menu (copy / paste of the feature's values, from the
// selected entity's manager) and opens it in the editor's context menu.
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    public class ComponentOption
    {
        private readonly XRApplication m_application;
        private readonly Feature m_feature;

        /// <summary>Binds p_button (replacing its earlier listeners, as panels are activated again and again).</summary>
        public ComponentOption(XRApplication p_application, Feature p_feature, Button p_button)
        {
            m_application = p_application;
            m_feature = p_feature;
            p_button.onClick.RemoveAllListeners();
            p_button.onClick.AddListener(BuildMenu);
        }

        private void BuildMenu()
        {
            SceneEntity l_entity = m_application.DataModel.Selection.Entities.FirstOrDefault();
            Battlehub.RTCommon.IOC.Resolve<ContextMenuPanel>().Open(l_entity?.Manager != null ? l_entity.Manager.ContextMenuOption(l_entity, m_feature) : new List<IMenuItem>());
        }
    }
}
