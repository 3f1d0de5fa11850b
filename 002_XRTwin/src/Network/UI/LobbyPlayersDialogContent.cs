/*
 * Lists the players in a lobby, split between a host area and a viewers area, and lets the local
 * player change their own device and color through a pop-up menu. Start builds the menu once, sets
 * up the host or viewer layout, draws the players from the client registry and selects the local
 * player's current values in the menu. Every later registry update redraws all player items and
 * selects those values again. Picking a device or color builds updated client data and passes it
 * to TryUpdateSelfClientData. The three Attach methods connect outside actions to the start, close
 * session and close buttons.
 */
using UnityEngine;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using TMPro;
using System;
using XRTwin.PlayerDevice;
using XRTwin.Utilities;
using LS.XRSuite.DesignSystem;
using System.Collections.Generic;
using UnityEngine.UI;

namespace XRTwin.Network.UI
{
    public class LobbyPlayersDialogContent : DialogContent, IDialogConfirmable, IDialogCloseable, IDialogCancelable
    {
        /// <summary>
        /// Must be set before the local player picks a device or color, since both menu handlers
        /// invoke it directly.
        /// </summary>
        public Action<ClientData> TryUpdateSelfClientData;

        [Header("Prefabs references")]
        [SerializeField] LobbyPlayerItem m_playerItemPrefab;
        [SerializeField] LobbyPlayerMenu m_playerMenuPrefab;

        [Header("Objects references")]
        [SerializeField] XRApplication m_application;
        [SerializeField] TMP_Text m_subTitleText;
        [SerializeField] Button m_startSessionButton;
        [SerializeField] Button m_closeSessionButton;
        [SerializeField] Button m_closeButton;
        [SerializeField] Transform m_hostParent;
        [SerializeField] Transform m_viewersParent;
        [SerializeField] Sprite m_desktopSprite;
        [SerializeField] Sprite m_vrSprite;
        [SerializeField] Transform m_playerMenuParent;

        /// <summary>
        /// Created once in Start and reused for every redraw; m_playerMenuPanel is the menu's
        /// ClosablePanel, which the local player's item is linked to.
        /// </summary>
        LobbyPlayerMenu m_playerMenu;
        ClosablePanel m_playerMenuPanel;

        public void AttachConfirmationAction(Action p_action)
        {
            m_startSessionButton.onClick.AddListener(p_action.Invoke);
        }

        public void AttachCloseAction(Action p_action)
        {
            m_closeButton.onClick.AddListener(p_action.Invoke);
        }

        public void AttachCancelAction(Action p_action)
        {
            m_closeSessionButton.onClick.AddListener(p_action.Invoke);
        }

        protected override void Start()
        {
            base.Start();

            // The menu has to exist before DrawPlayers, which links the local player's item to
            // m_playerMenuPanel, and before ApplyMenuCurrentValues, which writes into the menu.
            CreatePlayerMenu();
            InitLobbyDialog(m_application.CurrentNetworkMode == NetworkMode.HOST);
            DrawPlayers(m_application.NetworkDataModel.ReadOnlyClientRegistry);
            ApplyMenuCurrentValues();
        }

        void OnEnable()
        {
            m_application.NetworkDataModel.ReadOnlyClientRegistry.ClientRegistryUpdated += OnRegisteryUpdate;
        }

        void OnDisable()
        {
            m_application.NetworkDataModel.ReadOnlyClientRegistry.ClientRegistryUpdated -= OnRegisteryUpdate;
        }

        void OnRegisteryUpdate(IReadOnlyClientRegistry p_clientRegistery)
        {
            DrawPlayers(p_clientRegistery);
            ApplyMenuCurrentValues();
        }

        /// <summary>
        /// Rebuilds the whole list on every call: all existing items are destroyed, then one item
        /// is created for each registry entry.
        /// </summary>
        void DrawPlayers(IReadOnlyClientRegistry p_clientRegistery)
        {
            // Destroy players items
            DestroyChildren(m_hostParent);
            DestroyChildren(m_viewersParent);

            // Instantiate players items
            LobbyPlayerItem LobbyPlayerItem;
            foreach (KeyValuePair<ulong, ClientData> entry in p_clientRegistery)
            {
                // Client id 0 goes under the host parent, and every other id goes under the
                // viewers parent.
                if (entry.Key != 0ul)
                {
                    LobbyPlayerItem = Instantiate(m_playerItemPrefab, m_viewersParent);
                }
                else
                {
                    LobbyPlayerItem = Instantiate(m_playerItemPrefab, m_hostParent);
                }
                m_application.ApplyUiAppearance(LobbyPlayerItem.transform);
                var isOwner = entry.Key == m_application.NetworkDataModel.CurrentClientId;
                LobbyPlayerItem.IsOwner = isOwner;
                LobbyPlayerItem.Name = entry.Value.name;
                LobbyPlayerItem.Color = m_application.NetworkDataModel.ColorProvider.GetColorInfo(entry.Value.color).Value;
                // A DESKTOP displayDevice shows the desktop sprite; any other value shows the VR sprite.
                LobbyPlayerItem.DeviceSprite = entry.Value.displayDevice == (int)DisplayDevice.DESKTOP ? m_desktopSprite : m_vrSprite;
                LobbyPlayerItem.OpenPlayerMenu += OpenPlayerMenu;
                // Only the local player's item is linked to the menu panel. Its toggle is set from
                // the panel, hiding the panel updates the toggle, and the toggle area is
                // registered as a dead zone of the panel. The Destroyed handler removes both links
                // when the item is destroyed on the next redraw, and it checks the panel first
                // because the panel may already be gone.
                if(isOwner)
                {
                    LobbyPlayerItem.SetToggleWithoutNotify(m_playerMenuPanel);
                    m_playerMenuPanel.PanelHidden += LobbyPlayerItem.SetToggleWithoutNotify;
                    m_playerMenuPanel.AddDeadZone(LobbyPlayerItem.ToggleDeadZone);
                    LobbyPlayerItem.Destroyed += (LobbyPlayerItem p_lobbyPlayerItem) => {
                        if(m_playerMenuPanel != null ) {
                            m_playerMenuPanel.RemoveDeadZone(p_lobbyPlayerItem.ToggleDeadZone);
                            m_playerMenuPanel.PanelHidden -= p_lobbyPlayerItem.SetToggleWithoutNotify;
                        }
                    };
                }
            }
        }

        void InitLobbyDialog(bool p_isHost)
        {
            var inintDescription = p_isHost ? "Some people have arrived..." : 
                "Some people have arrived...\nPlease wait until the host starts the session.";
            m_subTitleText.text = inintDescription;
            // Only the host sees the start and close session buttons; viewers are also told to
            // wait for the host.
            m_startSessionButton.gameObject.SetActive(p_isHost);
            m_closeSessionButton.gameObject.SetActive(p_isHost);
            UiUtils.RefreshContentFitter(GetComponent<RectTransform>());
        }

        void DestroyChildren(Transform p_parentTransform)
        {
            // Walks backwards and detaches each child before calling Destroy, because Destroy
            // takes effect later in the frame. Detaching removes the old items from the parent at
            // once, so the new items are its only children. Walking backwards keeps the remaining
            // indices valid as children are removed.
            for (int i = p_parentTransform.childCount - 1; i >= 0; i--)
            {
                var child = p_parentTransform.GetChild(i);
                child.parent = null;
                Destroy(child.gameObject);
            }
        }

        void CreatePlayerMenu() 
        {
            // The prefab is deactivated before it is instantiated, so the copy starts hidden until
            // OpenPlayerMenu shows it.
            m_playerMenuPrefab.gameObject.SetActive(false);
            m_playerMenu = Instantiate(m_playerMenuPrefab, m_playerMenuParent);
            m_playerMenuPanel = m_playerMenu.GetComponent<ClosablePanel>();
            m_playerMenu.OnDeviceChanged += OnDeviceChanged;
            m_playerMenu.Devices = GetDeviceDatas();
            m_playerMenu.OnColorChanged += OnColorChanged;
            m_playerMenu.Colors = GetColorDatas();
            m_application.ApplyUiAppearance(m_playerMenu.transform);
        }

        void ApplyMenuCurrentValues()
        {
            // Reads the local client's stored device and color, so after each registry update the
            // menu shows what the registry holds.
            m_playerMenu.SelectedDevice = (DisplayDevice)m_application.NetworkDataModel.CurrentClient.displayDevice;
            m_playerMenu.SelectedColor = m_application.NetworkDataModel.ColorProvider.GetColorInfo(m_application.NetworkDataModel.CurrentClient.color);
        }

        void OpenPlayerMenu(bool p_value, LobbyPlayerItem p_player)
        {
            m_playerMenu.GetComponent<RectTransform>().localPosition = GetPlayerMenuPosition(p_player);
            m_playerMenu.gameObject.SetActive(p_value);
        }

        Vector2 GetPlayerMenuPosition(LobbyPlayerItem p_player)
        {
            // With a null camera, the item's world position is used as a screen point and mapped
            // into the menu parent's local space, which suits screen-space overlay canvases. The
            // menu is then shifted right by the item's width plus 4; for example, an item 200 wide
            // places the menu 204 to the right of the item's pivot.
            Vector2 canvasPos = RectTransformUtility.WorldToScreenPoint(null, p_player.transform.position);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(m_playerMenuParent.transform as RectTransform,
                                                                    canvasPos,
                                                                    null,
                                                                    out Vector2 localCanvasPosition);
            localCanvasPosition = new Vector2(localCanvasPosition.x + p_player.gameObject.GetComponent<RectTransform>().sizeDelta.x + 4.0f,
                                                  localCanvasPosition.y);
            return localCanvasPosition;
        }

        Tuple<DisplayDevice, string>[] GetDeviceDatas()
        {
            List<Tuple<DisplayDevice, string>> listData = new List<Tuple<DisplayDevice, string>>();
            // Creates one entry per enum value with a display label. Names longer than two
            // characters become title case, so DESKTOP shows as "Desktop", while a two-letter name
            // such as VR stays upper case.
            foreach (var value in Enum.GetValues(typeof(DisplayDevice)))
            {
                var name = value.ToString();
                if(name.Length > 2)
                {
                    name = name.ToLower();
                    name = name[0].ToString().ToUpper() + name.Substring(1);
                }
                listData.Add(new Tuple<DisplayDevice, string>((DisplayDevice)value, name));
            }
            return listData.ToArray();
        }

        void OnDeviceChanged(bool p_isOn, DisplayDevice p_value)
        {
            // Only a toggle turning on sends an update, and turning one off is ignored. The update
            // is the current client with just its display device changed, stored as a byte.
            if (p_isOn)
            {
                ClientData updatedClient = m_application.NetworkDataModel.CurrentClient;
                updatedClient.displayDevice = (byte)p_value;
                TryUpdateSelfClientData(updatedClient);
            }
        }

        ColorInfo[] GetColorDatas()
        {
            List<ColorInfo> listData = new List<ColorInfo>();
            m_application.NetworkDataModel.ColorProvider.GetAllAvailable();
            // The menu offers every color in the provider's palette, in palette order.
            foreach(var item in m_application.NetworkDataModel.ColorProvider.Pallet)
            {
                listData.Add(item);
            }

            return listData.ToArray();
        }

        void OnColorChanged(bool p_isOn, ColorInfo p_value)
        {
            // As with devices, only a selection turning on counts; the client stores the chosen
            // color as its Ref.
            if(p_isOn)
            {
                ClientData updatedClient = m_application.NetworkDataModel.CurrentClient;
                updatedClient.color = p_value.Ref;
                TryUpdateSelfClientData(updatedClient);
            }
        }
    }
}
