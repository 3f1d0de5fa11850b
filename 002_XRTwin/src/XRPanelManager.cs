using UnityEngine;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using LS.XRSuite.DesignSystem.Launcher;

namespace XRTwin
{
    /// <summary>
    /// This class manages how the panels are displayed during a certain application mode.
    /// In this way when setting the application mode to <see cref="XRApplicationMode.View"/> thi
    /// will close all the other panels that aren't relevant and open the ones the will be in use.
    /// </summary>
    public class XRPanelManager : PanelManager
    {
        /// <summary>
        /// These keys must match the names under which the base stores panels in m_openingPanels.
        /// </summary>
        private const string HIERARCHY = "hierarchy";
        private const string INSPECTOR = "inspector";

        private PanelOpening m_hierarchyOpening;
        private PanelOpening m_inspectorOpening;

        public XRPanelManager(IWindowManager p_windowManager, SubWindow[] p_subwindows) : base(p_windowManager, p_subwindows)
        {
        }

        /// <summary>
        /// After the base rebuilds m_openingPanels, the two entries are cached again; a missing key
        /// leaves the field null.
        /// </summary>
        protected override void ResetOpeningPanels()
        {
            base.ResetOpeningPanels();

            this.m_openingPanels.TryGetValue(HIERARCHY, out this.m_hierarchyOpening);
            this.m_openingPanels.TryGetValue(INSPECTOR, out this.m_inspectorOpening);
        }

        /// <summary>
        /// Closes the hierarchy panel by triggering the associated closing panel action
        /// </summary>
        public void CloseHierarchy()
        {
            // A null opening is only logged, so calling this before the panel is registered does
            // nothing.
            if (this.m_hierarchyOpening != null)
                this.m_hierarchyOpening.Close();
            else Debug.LogError("CloseHierarchy() : m_hierarchyOpening is null");
        }

        /// <summary>
        /// Display inspector panel using <see cref="PanelOpening"/> based on <see cref="XRApplicationMode"/> recieved
        /// </summary>
        /// <param name="p_mode"><see cref="XRApplicationMode"/> recieved using <see cref="XRManipulator.XrSelected"/></param>
        public void OpenInspector(XRApplicationMode p_mode)
        {
            if (this.m_inspectorOpening != null)
                this.m_inspectorOpening.Open(p_mode, true);
            else Debug.LogError("OpenInspector() : m_inspectorOpening is null");
        }
    }
}
