/*
 * Dialog for adding an input device. It maps each entry of the device library, by list index, to
 * its manipulator type and starts on the entry matching InitialType. Every selection change checks
 * that entry's command with the application and enables OK only when the command is valid. OK or a
 * double-click then runs that command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin.UI
{
    /// <inheritdoc />
    public class AddDeviceDialog : LibraryDialog
    {
        [Header("DeviceDialog")]
        [SerializeField]
        private XRApplication m_application;

        private DeviceLibrary m_deviceLibrary;

        private Dictionary<int, DeviceController.ManipulatorType> m_controllerType;

        private int m_lastSelected;
        private bool m_canAddLastSelected;

        /// <summary>
        /// The type of device you want to select first.
        /// </summary>
        public DeviceController.ManipulatorType InitialType { get; set; }

        /// <inheritdoc />
        protected override void InitDialog()
        {
            base.InitDialog();

            m_deviceLibrary = (DeviceLibrary)Library;

            m_controllerType = new Dictionary<int, DeviceController.ManipulatorType>();
            var l_initialIndex = 0;
            // The map keys are list indices, so a selection index from the dialog looks up its
            // type directly.
            for (int i = 0; i < m_deviceLibrary.ControllerType.Count(); i++)
            {
                m_controllerType.Add(i, m_deviceLibrary.ControllerType.ElementAt(i).m_controllers);
                // If several entries match InitialType, the last one wins; if none matches, index
                // 0 stays selected.
                if (m_controllerType[i] == InitialType)
                {
                    l_initialIndex = i;
                }
            }

            // Handlers are attached before the initial selection is set.
            SelectionChanged += OnSelectionChanged;
            DoubleClicked += OnItemDoubleClicked;
            Accepted += OnOkButtonClicked;
            SetSelectedItemID(l_initialIndex);
        }

        private void OnSelectionChanged(int p_index)
        {
            m_lastSelected = p_index;
            string l_command = GetCommand(m_controllerType[m_lastSelected]);
            // The result is kept so that a double-click obeys the same rule as the OK button.
            m_canAddLastSelected = m_application.ValidateCommand(l_command);
            m_parent.IsOkInteractable = m_canAddLastSelected;
        }

        private void OnItemDoubleClicked()
        {
            // A double-click bypasses the disabled OK button, so the check has to be made here.
            if (m_canAddLastSelected)
            {
                OnDeviceChosed(m_controllerType[m_lastSelected]);
            }
        }
        private void OnOkButtonClicked(DialogContent obj)
        {
            // This relies on the OK button being interactable only when the last selection passed
            // validation.
            OnDeviceChosed(m_controllerType[m_lastSelected]);
        }

        private void OnDeviceChosed(DeviceController.ManipulatorType p_partType)
        {
            m_application.OnExecuteCommand(GetCommand(p_partType));
        }

        private static string GetCommand(DeviceController.ManipulatorType p_type)
        {
            switch (p_type)
            {
                case DeviceController.ManipulatorType.SPACEMOUSE:
                    return "addspacemouse";
                case DeviceController.ManipulatorType.VIVE_TRACKER:
                    return "addvivetracker";
                case DeviceController.ManipulatorType.VIRTUOSE:
                    return "addvirtuose";
                default:
                    // Any other type yields no command.
                    return null;
            }
        }
    }
}
