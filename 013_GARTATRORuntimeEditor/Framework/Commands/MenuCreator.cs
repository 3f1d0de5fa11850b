using System;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Builds menu entries from code (the entity context menus).</summary>
    public class MenuCreator : MonoBehaviour
    {
        /// <summary>
        /// An entry named p_text that runs p_action. With p_validate, the entry is enabled only
        /// while it returns true, and p_disabledMessage says why it is not.
        /// </summary>
        public static IMenuItem CreateContextMenuItem(string p_text, Action p_action, Func<bool> p_validate = null, string p_disabledMessage = null)
        {
            var info = new MenuItemInfo
            {
                m_path = p_text,
                m_isVisible = true,
                m_disabledMessage = p_disabledMessage,
                m_action = new MenuItemEvent(),
                m_validate = new MenuItemValidationEvent()
            };
            info.m_action.AddListener(_ => p_action());
            if (p_validate != null)
                info.m_validate.AddListener(args => args.IsValid = p_validate());
            return new MenuItem { Info = info };
        }
    }
}
