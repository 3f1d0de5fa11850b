/*
 * Defines an asset, creatable from the editor's Create menu, that stores a list of manipulator
 * types, each wrapped in a serializable item, and exposes them for iteration.
 */
using LS.XRSuite.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin
{
    [CreateAssetMenu(fileName = "ControllersLibrary", menuName = "XRTwin/Library/Controllers", order = 1)]
    public class DeviceLibrary : Library
    {
        [Serializable]
        public struct ControllerItem
        {
            public DeviceController.ManipulatorType m_controllers;
        }

        [SerializeField] private List<ControllerItem> m_controllerType;

        /// <summary>
        /// Hands out the serialized list typed as IEnumerable, so callers iterate it without the
        /// list's add or remove methods.
        /// </summary>
        public IEnumerable<ControllerItem> ControllerType => m_controllerType;
    }
}
