using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.RTCommon;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>What runs the menu's commands: the application (or the window manager).</summary>
    public interface ICommandManager
    {
        bool ValidateCommand(string p_command);
        void OnExecuteCommand(string p_command);
    }

    /// <summary>
    /// Builds the main menu from its entries (path and command each): an entry is enabled while
    /// the command manager validates its command and runs that command when chosen. The menu bar
    /// (this object) shows a button (m_menuButtonPrefab, named and labelled after the path's first
    /// part) per top-level path, whose click opens the context menu (ContextMenuPanel) with that
    /// path's entries. Also builds context-menu entries from code.
    /// </summary>
    public class MenuCreator : MonoBehaviour
    {
        [SerializeField] private List<MenuItemInfo> m_entries = new List<MenuItemInfo>();
        [SerializeField] private Button m_menuButtonPrefab = null;

        private readonly List<IMenuItem> m_menu = new List<IMenuItem>();
        private readonly List<Button> m_menuButtons = new List<Button>();

        /// <summary>The visible entries of the menu as last built.</summary>
        public IReadOnlyList<IMenuItem> Menu => m_menu;

        public List<MenuItemInfo> Entries => m_entries;

        public void InitMenu(ICommandManager p_commands) => RecreateMenu(p_commands);

        /// <summary>Rebuilds the menu (e.g. after the enabled features changed).</summary>
        public void RecreateMenu(ICommandManager p_commands)
        {
            m_menu.Clear();
            foreach (MenuItemInfo entry in m_entries)
            {
                if (!entry.m_isVisible)
                    continue;
                string command = entry.m_command;
                var info = new MenuItemInfo
                {
                    m_path = entry.m_path,
                    m_command = command,
                    m_isOn = entry.m_isOn,
                    m_disabledMessage = entry.m_disabledMessage,
                    m_action = new MenuItemEvent(),
                    m_validate = new MenuItemValidationEvent()
                };
                info.m_action.AddListener(_ => p_commands.OnExecuteCommand(command));
                info.m_validate.AddListener(args => args.IsValid = p_commands.ValidateCommand(command));
                m_menu.Add(new MenuItem { Info = info });
            }
            foreach (Button button in m_menuButtons)
                Destroy(button.gameObject);
            m_menuButtons.Clear();
            foreach (string top in m_menu.Select(item => TopLevel(item)).Distinct())
            {
                Button button = Instantiate(m_menuButtonPrefab, transform);
                button.name = top;
                button.gameObject.SetActive(true);
                button.GetComponentInChildren<TMP_Text>(true).text = top;
                button.onClick.AddListener(() => IOC.Resolve<ContextMenuPanel>().Open(m_menu.Where(item => TopLevel(item) == top)));
                m_menuButtons.Add(button);
            }
        }

        private static string TopLevel(IMenuItem p_item) => p_item.Info.m_path.Split('/')[0];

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
