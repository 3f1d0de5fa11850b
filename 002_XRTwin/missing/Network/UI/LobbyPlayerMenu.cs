// XRTwin's lobby player menu (missing from the first commit), written from
// LobbyPlayersDialogContent: the local player's choice of display device and colour, one toggle
// per option in two toggle groups; the panel it sits on (ClosablePanel) hides it.
using System;
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.PlayerDevice;

namespace XRTwin.Network.UI
{
    public class LobbyPlayerMenu : MonoBehaviour
    {
        [SerializeField] private Toggle m_deviceTogglePrefab = null;
        [SerializeField] private Transform m_devicesParent = null;
        [SerializeField] private Toggle m_colorTogglePrefab = null;
        [SerializeField] private Transform m_colorsParent = null;

        private readonly List<KeyValuePair<DisplayDevice, Toggle>> m_deviceToggles = new List<KeyValuePair<DisplayDevice, Toggle>>();
        private readonly List<KeyValuePair<ColorInfo, Toggle>> m_colorToggles = new List<KeyValuePair<ColorInfo, Toggle>>();

        /// <summary>Raised by the device toggle that changed: (is on, its device).</summary>
        public event Action<bool, DisplayDevice> OnDeviceChanged;
        /// <summary>Raised by the colour toggle that changed: (is on, its colour).</summary>
        public event Action<bool, ColorInfo> OnColorChanged;

        /// <summary>The devices offered, with the label shown for each.</summary>
        public Tuple<DisplayDevice, string>[] Devices
        {
            set
            {
                Clear(m_deviceToggles);
                foreach (Tuple<DisplayDevice, string> l_device in value)
                {
                    Toggle l_toggle = CreateToggle(m_deviceTogglePrefab, m_devicesParent);
                    TMP_Text l_label = l_toggle.GetComponentInChildren<TMP_Text>(true);
                    if (l_label != null) l_label.text = l_device.Item2;
                    l_toggle.onValueChanged.AddListener(p_isOn => OnDeviceChanged?.Invoke(p_isOn, l_device.Item1));
                    m_deviceToggles.Add(new KeyValuePair<DisplayDevice, Toggle>(l_device.Item1, l_toggle));
                }
            }
        }

        /// <summary>The palette offered, one swatch per colour.</summary>
        public ColorInfo[] Colors
        {
            set
            {
                Clear(m_colorToggles);
                foreach (ColorInfo l_color in value)
                {
                    Toggle l_toggle = CreateToggle(m_colorTogglePrefab, m_colorsParent);
                    if (l_toggle.targetGraphic != null) l_toggle.targetGraphic.color = l_color.Value;
                    l_toggle.onValueChanged.AddListener(p_isOn => OnColorChanged?.Invoke(p_isOn, l_color));
                    m_colorToggles.Add(new KeyValuePair<ColorInfo, Toggle>(l_color, l_toggle));
                }
            }
        }

        /// <summary>Shows the local player's device without raising OnDeviceChanged.</summary>
        public DisplayDevice SelectedDevice
        {
            set { foreach (var l_entry in m_deviceToggles) l_entry.Value.SetIsOnWithoutNotify(l_entry.Key == value); }
        }

        /// <summary>Shows the local player's colour without raising OnColorChanged.</summary>
        public ColorInfo SelectedColor
        {
            set { foreach (var l_entry in m_colorToggles) l_entry.Value.SetIsOnWithoutNotify(value != null && l_entry.Key.Ref == value.Ref); }
        }

        private static Toggle CreateToggle(Toggle p_prefab, Transform p_parent)
        {
            Toggle l_toggle = Instantiate(p_prefab, p_parent);
            l_toggle.gameObject.SetActive(true);
            return l_toggle;
        }

        private static void Clear<T>(List<KeyValuePair<T, Toggle>> p_toggles)
        {
            foreach (var l_entry in p_toggles) Destroy(l_entry.Value.gameObject);
            p_toggles.Clear();
        }
    }
}
