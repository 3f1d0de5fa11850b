/*
 * Restarts the XR UI input module each time the application regains focus by disabling then
 * re-enabling it, falling back to the module on the same GameObject when none is assigned.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace XRTwin
{
    /// <summary>
    /// Work around to fix Dpad navigation getting stuck when alt+tab
    /// </summary>
    public class XRUIInputModuleHelper : MonoBehaviour
    {
        [SerializeField]
        private XRUIInputModule m_xrUiInputModule;

        private void Start()
        {
            if (m_xrUiInputModule == null)
            {
                m_xrUiInputModule = GetComponent<XRUIInputModule>();
            }
        }

        void OnApplicationFocus(bool focus)
        {
            if (focus)
            {
                m_xrUiInputModule.enabled = false;
                m_xrUiInputModule.enabled = true;
            }
        }
    }
}
