/*
 * Token holder whose Description is also pushed into a tooltip; ToolTip sets the tooltip text
 * alone without changing Description.
 */
using LicenseManager.View;
using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin.License
{
    public class XRTokenHolder : TokenHolder
    {
        [SerializeField]
        private GARTATRO.RuntimeEditor.Tooltip m_tooltip = null;

        public string ToolTip { set => m_tooltip.Text = value; }

        public override string Description {
            get => m_description;
            set {
                m_description = value;
                m_tooltip.Text = m_description;
            }
        }
    }
}
