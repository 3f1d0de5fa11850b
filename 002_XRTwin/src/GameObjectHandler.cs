/*
 * Resolves the runtime editor through the IOC container on wake and lets UI callers delete the
 * editor's current selection; the icon update is reached only when exactly one object is selected.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.UI;

namespace XRTwin
{
    public class GameObjectHandler : MonoBehaviour
    {
        [SerializeField]
        private Image m_icon = null;

        [SerializeField]
        private IconLibrary m_hierarchyImages = null;

        private IRuntimeEditor m_editor = null;

        private void Awake()
        {
            m_editor = IOC.Resolve<IRuntimeEditor>();
   
            if(m_editor.Selection.gameObjects.Length == 1)
            {
                UpdateIcon();
            }
        }

        /// <summary>
        /// Passes the whole selection array, so every selected object is deleted in one call.
        /// </summary>
        public void DeleteSelectedItem()
        {
            m_editor.Delete(m_editor.Selection.gameObjects);
        }

        private void UpdateIcon()
        {
        }
    }
}
