// XRTwin's lobby player row (missing from the first commit), written from
// LobbyPlayersDialogContent: name, colour and device of one client; the local player's row opens
// the player menu through its toggle.
using System;
using LS.XRSuite.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.Network.UI
{
    public class LobbyPlayerItem : MonoBehaviour
    {
        [SerializeField] private TMP_Text m_nameText = null;
        [SerializeField] private Image m_colorImage = null;
        [SerializeField] private Image m_deviceImage = null;
        [SerializeField] private Toggle m_menuToggle = null;
        [SerializeField] private RectTransform m_toggleDeadZone = null;

        /// <summary>Raised with the toggle's new value when the local player opens or closes the menu.</summary>
        public event Action<bool, LobbyPlayerItem> OpenPlayerMenu;
        public event Action<LobbyPlayerItem> Destroyed;

        /// <summary>Only the local player's row can open the player menu.</summary>
        public bool IsOwner
        {
            get => m_menuToggle.interactable;
            set => m_menuToggle.interactable = value;
        }

        public string Name
        {
            get => m_nameText.text;
            set => m_nameText.text = value;
        }

        public Color Color
        {
            get => m_colorImage.color;
            set => m_colorImage.color = value;
        }

        public Sprite DeviceSprite
        {
            get => m_deviceImage.sprite;
            set => m_deviceImage.sprite = value;
        }

        /// <summary>Clicks here do not close the player menu, so the toggle can close it itself.</summary>
        public RectTransform ToggleDeadZone => m_toggleDeadZone;

        /// <summary>Mirrors whether the player menu is shown, without raising OpenPlayerMenu.</summary>
        public void SetToggleWithoutNotify(ClosablePanel p_menuPanel)
        {
            m_menuToggle.SetIsOnWithoutNotify(p_menuPanel.gameObject.activeSelf);
        }

        private void Awake()
        {
            m_menuToggle.onValueChanged.AddListener(p_isOn => OpenPlayerMenu?.Invoke(p_isOn, this));
        }

        private void OnDestroy()
        {
            Destroyed?.Invoke(this);
        }
    }
}
