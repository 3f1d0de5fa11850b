// XRTwin's group-session dialogs (missing from the first commit), written from
// NetworkLobbyController and the Network/UI dialog contents: it opens the create-session,
// join-session, lobby and session-ended popups through the window manager, writes what the user
// enters into the session of the network model, drives the network mode machine, and joins the
// session's voice channel with the lobby (left when the session disconnects).
using System;
using System.Linq;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using Network;
using UnityEngine;
using XRTwin.Network.UI;

namespace XRTwin.Network
{
    public class NetworkDialogService
    {
        /// <summary>Names the popups are registered under in the window manager.</summary>
        public const string CREATE_SESSION_DIALOG = "createsession";
        public const string JOIN_SESSION_DIALOG = "joinsession";
        public const string LOBBY_DIALOG = "lobby";
        public const string WARNING_DIALOG = "warning";

        private readonly XRApplication m_application;
        private CreateSessionDialog m_createSessionDialog;
        /// <summary>The voice controller whose channel the current session joined.</summary>
        private CommsController m_voiceComms;

        public NetworkDialogService(XRApplication p_application)
        {
            m_application = p_application;
            m_application.NetworkModeMachine[NetworkMode.DISCONNECTING].Entered += LeaveVoiceChannel;
        }

        /// <summary>
        /// The host's dialog: the session runs the current project; creating it starts the host
        /// (CONNECTING, then HOST), cancelling it afterwards stops the session.
        /// </summary>
        public Dialog CreateNewSessionDialog(XRTwinProjectManager p_projectManager, ClientEvent p_clientEvent)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(CREATE_SESSION_DIALOG);
            l_dialog.IsOkVisible = l_dialog.IsCancelVisible = false; // its own buttons lead through it
            CreateSessionDialog l_content = l_dialog.GetDialogContent<CreateSessionDialog>().First();
            m_createSessionDialog = l_content;

            ClientEvent.ConnectionSucceedeedHandler l_succeeded = () =>
            {
                l_content.OnConnected(m_application.NetworkDataModel.JoinCode ?? string.Empty, (p_sender, p_args) => LeaveSession());
                MoveOn(NetworkMode.HOST);
            };
            ClientEvent.ConnectionRefusedHandler l_refused = p_code => { l_content.ShowError(p_code); MoveOn(NetworkMode.SOLO); };
            l_content.CreateSessionClicked += () =>
            {
                if (!l_content.Validate())
                {
                    return;
                }
                SetSession(l_content.Username, (byte)l_content.Device, l_content.ConnectionMethod, l_content.Ip, l_content.Port,
                    string.Empty, l_content.Password, p_projectManager.CurrentProjectID);
                l_content.OnConnecting();
                m_application.SwitchNetworkMode(NetworkMode.HOST);
            };
            p_clientEvent.ConnectionSucceedeed += l_succeeded;
            p_clientEvent.ConnectionRefused += l_refused;
            l_dialog.Closed += (p_sender, p_cancelled) =>
            {
                p_clientEvent.ConnectionSucceedeed -= l_succeeded;
                p_clientEvent.ConnectionRefused -= l_refused;
                if (m_createSessionDialog == l_content) m_createSessionDialog = null;
            };
            return l_dialog;
        }

        /// <summary>A client's dialog: joining starts the client (CONNECTING, then CLIENT).</summary>
        public Dialog CreateJoinSessionDialog(ClientEvent p_clientEvent)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(JOIN_SESSION_DIALOG);
            l_dialog.IsOkVisible = l_dialog.IsCancelVisible = false; // its own buttons lead through it
            JoinSessionDialog l_content = l_dialog.GetDialogContent<JoinSessionDialog>().First();

            ClientEvent.ConnectionSucceedeedHandler l_succeeded = () => { l_content.OnConnectionSucceeded(); MoveOn(NetworkMode.CLIENT); };
            ClientEvent.ConnectionRefusedHandler l_refused = p_code => { l_content.ShowError(p_code); MoveOn(NetworkMode.SOLO); };
            l_content.JoinSessionClicked += p_content =>
            {
                if (!p_content.Validate())
                {
                    return;
                }
                SetSession(p_content.Username, (byte)p_content.Device, p_content.ConnectionMethod, p_content.Ip, p_content.Port,
                    p_content.SessionId, p_content.Password, string.Empty);
                p_content.EnterConnectingState();
                m_application.SwitchNetworkMode(NetworkMode.CLIENT);
            };
            p_clientEvent.ConnectionSucceedeed += l_succeeded;
            p_clientEvent.ConnectionRefused += l_refused;
            l_dialog.Closed += (p_sender, p_cancelled) =>
            {
                p_clientEvent.ConnectionSucceedeed -= l_succeeded;
                p_clientEvent.ConnectionRefused -= l_refused;
            };
            return l_dialog;
        }

        /// <summary>
        /// Once hosting, the create-session dialog's "join lobby" closes it and opens the host's
        /// lobby, where the host starts or closes the session.
        /// </summary>
        public void LinkHostLobbyCreation(Action<ClientData> p_updateSelfClientData, CommsController p_commsController)
        {
            CreateSessionDialog l_content = m_createSessionDialog;
            if (l_content == null)
            {
                return;
            }
            l_content.JoinLobbyClicked += () =>
            {
                l_content.Close();
                CreateLobbyDialog(p_updateSelfClientData, p_commsController, true);
            };
        }

        /// <summary>A client's lobby, opened as soon as it is connected; closing it leaves the session.</summary>
        public Dialog CreateClientLobbyDialog(Action<ClientData> p_updateSelfClientData, CommsController p_commsController)
        {
            return CreateLobbyDialog(p_updateSelfClientData, p_commsController, false);
        }

        /// <summary>Tells the user the session ended; p_onClose runs when the message is dismissed.</summary>
        public Dialog CreateSessionStoppedDialog(Action p_onClose)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(WARNING_DIALOG);
            l_dialog.HeaderText = "Session ended";
            l_dialog.Closed += (p_sender, p_cancelled) => p_onClose?.Invoke();
            l_dialog.GetDialogContent<WarningDialog>().FirstOrDefault()?.Init(m_application.IconLibrary?.FetchDialog("warning").icon, "OK", null,
                "The group session has ended.", "You are back in the project launcher.");
            return l_dialog;
        }

        private Dialog CreateLobbyDialog(Action<ClientData> p_updateSelfClientData, CommsController p_commsController, bool p_isHost)
        {
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(LOBBY_DIALOG);
            l_dialog.IsOkVisible = l_dialog.IsCancelVisible = false; // its own buttons lead through it
            // Leaving closes the lobby first: the session's model is reset as the network stops.
            Action l_leave = () =>
            {
                l_dialog.Close();
                LeaveSession();
            };
            // Its X (which runs the cancel action) leaves as its close button does, once.
            l_dialog.CancelAction = (p_sender, p_args) => { p_args.Cancel = true; l_leave(); };
            foreach (LobbyPlayersDialogContent l_players in l_dialog.GetDialogContent<LobbyPlayersDialogContent>())
            {
                l_players.TryUpdateSelfClientData = p_updateSelfClientData;
                l_players.AttachCloseAction(l_leave);
                if (p_isHost)
                {
                    l_players.AttachConfirmationAction(() =>
                    {
                        l_dialog.Close();
                        m_application.OnExecuteCommand("startcollab");
                    });
                    l_players.AttachCancelAction(l_leave);
                }
            }
            foreach (LobbyChatDialogContent l_chat in l_dialog.GetDialogContent<LobbyChatDialogContent>())
            {
                l_chat.Initialize(p_commsController);
            }
            // The lobby's voice channel is the session's project; each peer talks under its client name.
            if (p_commsController != null && p_commsController.TryGetService(out VivoxService l_voice))
            {
                m_voiceComms = p_commsController;
                IReadOnlyNetworkDataModel l_model = m_application.NetworkDataModel;
                l_voice.StartVoiceSession(new CommsData { username = l_model.Session.identification.name, channel = l_model.Project });
            }
            return l_dialog;
        }

        /// <summary>
        /// The connection's result is recorded by the machine's CONNECTING state (it may arrive
        /// while the machine is still entering it); once the result's other handlers have run and
        /// that transition is over, the machine is evaluated again, towards the mode connected (or
        /// back to SOLO after a failure).
        /// </summary>
        private async void MoveOn(NetworkMode p_mode)
        {
            do
            {
                await Task.Yield();
            }
            while (m_application.NetworkModeMachine.Processing);
            await m_application.SwitchNetworkMode(p_mode);
        }

        /// <summary>The session is over: its voice channel is left.</summary>
        private void LeaveVoiceChannel()
        {
            if (m_voiceComms != null && m_voiceComms.TryGetService(out VivoxService l_voice))
            {
                l_voice.StopVoiceSession();
            }
            m_voiceComms = null;
        }

        /// <summary>Leaving (client) or closing (host) a session: the machine goes back to SOLO through DISCONNECTING.</summary>
        private void LeaveSession()
        {
            m_application.SwitchNetworkMode(NetworkMode.SOLO);
        }

        private void SetSession(string p_name, byte p_device, ConnectionMethod p_method, string p_ip, string p_port, string p_joinCode, string p_password, string p_project)
        {
            NetworkDataModel l_model = m_application.NetworkDataModel;
            Session l_session = l_model.Session;
            l_session.identification.name = p_name;
            l_session.identification.device = p_device;
            l_session.connection.isRelay = p_method == ConnectionMethod.RELAY;
            l_session.connection.address = p_ip;
            l_session.connection.port = ushort.TryParse(p_port, out ushort l_port) ? l_port : (ushort)0;
            l_session.connection.joinCode = p_joinCode;
            l_session.validation.password = p_password;
            l_session.validation.project = p_project;
            l_model.Session = l_session;
        }
    }
}
