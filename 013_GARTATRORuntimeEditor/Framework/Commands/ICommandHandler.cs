using System;
using UnityEngine.Events;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Handles a set of named commands (menu entries, shortcuts): Validate says whether the menu
    /// item of a command is enabled, Execute runs it.
    /// </summary>
    public interface ICommandHandler
    {
        string[] Commands { get; }
        bool Validate(MenuItemValidationArgs p_args);
        void Execute(string p_cmd);
    }

    /// <summary>What a validation is asked about: the command of the menu item.</summary>
    public class MenuItemValidationArgs
    {
        public MenuItemValidationArgs(string p_command)
        {
            Command = p_command;
        }

        public string Command { get; }

        /// <summary>Set by validators that grey the item out.</summary>
        public bool IsValid { get; set; } = true;
    }

    public interface IMenuItem
    {
        MenuItemInfo Info { get; }
        /// <summary>Runs the item's validators; the item is enabled when none refuses.</summary>
        bool Validate();
        void Execute();
    }

    [Serializable]
    public class MenuItemEvent : UnityEvent<IMenuItem> { }

    [Serializable]
    public class MenuItemValidationEvent : UnityEvent<MenuItemValidationArgs> { }

    /// <summary>Description of a menu entry: its "A/B/C" path, check mark, visibility and actions.</summary>
    [Serializable]
    public class MenuItemInfo
    {
        public string m_path;
        public string m_command;
        public bool m_isOn;
        public bool m_isVisible = true;
        public string m_disabledMessage;
        public MenuItemEvent m_action;
        public MenuItemValidationEvent m_validate;

        public string Text
        {
            get
            {
                int index = m_path == null ? -1 : m_path.LastIndexOf('/');
                return index < 0 ? m_path : m_path.Substring(index + 1);
            }
        }
    }

    public class MenuItem : IMenuItem
    {
        public MenuItemInfo Info { get; set; }

        public bool Validate()
        {
            var args = new MenuItemValidationArgs(Info.m_command ?? Info.m_path);
            Info.m_validate?.Invoke(args);
            return args.IsValid;
        }

        public void Execute()
        {
            if (Validate())
                Info.m_action?.Invoke(this);
        }
    }

    /// <summary>A context-menu entry that carries the object it was opened for.</summary>
    public class ContextMenuItem<T> : MenuItem
    {
        public T Context { get; set; }
    }
}
