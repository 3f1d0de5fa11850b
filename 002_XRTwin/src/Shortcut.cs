/*
 * Turns held keys into application commands, with a per-shortcut cooldown. DetectAndExecute checks
 * the keys and modifiers and the cooldown, then CanExecute checks the window, input-field focus
 * and command validity. The timestamp is the only state kept between frames, and Reset clears it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin
{
    [System.Serializable]
    public class Shortcut
    {
        /// <summary>
        /// Per-frame snapshot of where the user is, used to decide whether a triggered shortcut may
        /// run.
        /// </summary>
        public struct ExecutingContext
        {
            public string ActiveWindow;
            public bool AnyInputFieldFocused;
            public XRApplication Application;

            public ExecutingContext(string p_activeWindow, bool p_anyInputFieldFocused, XRApplication p_application)
            {
                ActiveWindow = p_activeWindow;
                AnyInputFieldFocused = p_anyInputFieldFocused;
                Application = p_application;
            }
        }


        [SerializeField]
        protected string m_name;
        [SerializeField]
        protected List<KeyCode> m_keyCode;
        [SerializeField]
        private List<KeyCode> m_modifiers;
        [SerializeField]
        [Tooltip("Use the same window names as in the MainWindow prefab")]
        protected List<string> m_executingWindows;
        [SerializeField]
        private string m_command;
        [SerializeField]
        private bool m_overrideCooldown;
        [SerializeField]
        private float m_overridedCooldown;
        [SerializeField]
        [Tooltip("Allow this shortcut to execute even when an input field is focused")]
        private bool m_executeWhenInputFocused;

        /// <summary>
        /// Time.time of the last trigger; a new trigger needs Time.time to exceed this plus the
        /// cooldown.
        /// </summary>
        protected float m_timestamp;

        public void Reset()
        {
            m_timestamp = 0;
        }


        public void DetectAndExecute(ExecutingContext p_currentContext, float p_cooldown = 0.5f)
        {
            float cooldown = m_overrideCooldown ? m_overridedCooldown : p_cooldown;

            // Modifiers use OR: holding any one listed modifier is enough, and an empty list
            // counts as satisfied.
            bool modifierAvailable = m_modifiers.Count == 0;
            foreach (var modifier in m_modifiers)
            {
                modifierAvailable |= Input.GetKey(modifier);
            }

            // Keys use AND: every listed key must be held, and an empty key list counts as held.
            bool shortcutCommandAvailable = true;
            foreach (var key in m_keyCode)
            {
                shortcutCommandAvailable = shortcutCommandAvailable && Input.GetKey(key);
            }

            bool execute = shortcutCommandAvailable && modifierAvailable;

            // With a 0.5 cooldown and a trigger at t=10, the next trigger needs t>10.5, so holding
            // the keys repeats every cooldown. After Reset the first trigger needs
            // Time.time>cooldown.
            if (!(execute && Time.time > m_timestamp + cooldown))
            {
                return;
            }

            // The timestamp is stamped before CanExecute, so a blocked attempt still starts the
            // cooldown.
            m_timestamp = Time.time;

            if (CanExecute(p_currentContext))
            {
                p_currentContext.Application.OnExecuteCommand(m_command);
            }
        }

        private bool CanExecute(ExecutingContext p_currentContext)
        {
            // Window names compare case-insensitively; an empty window list lets the shortcut run
            // nowhere.
            bool canExecuteInThisWindow = m_executingWindows.Any(p_executingWindow => string.Equals(p_executingWindow, p_currentContext.ActiveWindow, System.StringComparison.OrdinalIgnoreCase));
            bool canExecuteInInputField = m_executeWhenInputFocused || !p_currentContext.AnyInputFieldFocused;
            bool isCommandValid = p_currentContext.Application.ValidateCommand(m_command);
            return canExecuteInThisWindow && canExecuteInInputField && isCommandValid;
        }
    }
}
