/*
 * Asset holding the shortcut list, which it forwards to Reset and to per-frame detection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin
{
    [CreateAssetMenu(fileName = "ShortcutSettings", menuName = "LS/Shortcut Settings", order = 2)]
    public class ShortcutSettings : ScriptableObject
    {
        /// <summary>
        /// Cooldown given to every shortcut; a shortcut with its own override ignores it.
        /// </summary>
        protected const float COOLDOWN = 0.5f;

        [SerializeField]
        protected List<Shortcut> m_shortcuts;

        public void Init()
        {
            for (int i = 0; i < m_shortcuts.Count; i++)
            {
                m_shortcuts[i].Reset();
            }
        }

        public void DetectAndExecuteAll(Shortcut.ExecutingContext p_context)
        {
            // Runs in list order, so several shortcuts can fire in the same frame.
            for (int i = 0; i < m_shortcuts.Count; i++)
            {
                m_shortcuts[i].DetectAndExecute(p_context, COOLDOWN);
            }
        }
    }
}
