/*
 * Wraps Unity's immediate-mode GUI.enabled, GUI.color and GUI.backgroundColor in three separate
 * save-and-restore stacks. Each Push records the current value before it sets the new one, and the
 * matching Pop writes the most recent saved value back. Pushes and pops of one kind must pair in
 * nested order, and the Layout helpers bracket their drawing this way.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GARTATRO.Tools
{
    public static class GUI
    {
        /// <summary>
        /// Saved values, with the most recent last. The lists are static, so every caller shares
        /// them.
        /// </summary>
        private static readonly List<bool> ENABLED_STATES = new List<bool>();
        private static readonly List<Color> COLORS = new List<Color>();
        private static readonly List<Color> BACKGROUND_COLORS = new List<Color>();

        public static void PushEnabled(bool p_state)
        {
            ENABLED_STATES.Add(UnityEngine.GUI.enabled);
            UnityEngine.GUI.enabled = p_state;
        }

        public static void PopEnabled()
        {
            // Popping an empty stack does nothing and leaves the current value in place.
            if (ENABLED_STATES.Count <= 0)
                return;

            UnityEngine.GUI.enabled = ENABLED_STATES.Last();
            ENABLED_STATES.RemoveAt(ENABLED_STATES.Count - 1);
        }

        public static void PushColor(Color p_value)
        {
            COLORS.Add(UnityEngine.GUI.color);
            UnityEngine.GUI.color = p_value;
        }
        public static void PopColor()
        {
            if (COLORS.Count <= 0)
                return;

            UnityEngine.GUI.color = COLORS.Last();
            COLORS.RemoveAt(COLORS.Count - 1);
        }

        public static void PushBackgroundColor(Color p_value)
        {
            BACKGROUND_COLORS.Add(UnityEngine.GUI.backgroundColor);
            UnityEngine.GUI.backgroundColor = p_value;
        }
        public static void PopBackgroundColor()
        {
            if (BACKGROUND_COLORS.Count <= 0)
                return;

            UnityEngine.GUI.backgroundColor = BACKGROUND_COLORS.Last();
            BACKGROUND_COLORS.RemoveAt(BACKGROUND_COLORS.Count - 1);
        }
    }
}
