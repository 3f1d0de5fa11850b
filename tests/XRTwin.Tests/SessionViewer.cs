using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using XRTwin.Example;
using XRTwin.Network;
using XRTwin.Network.UI;

namespace XRTwin.Tests
{
    /// <summary>
    /// A second XRTwin process (this assembly run as a program): XRTwin started as the example
    /// starts it, it joins the session at 127.0.0.1:port (or the relay session of a 6-character
    /// session id, the online toggle left on) through the join dialog as a user fills it, says p_message in the lobby chat once joined, waits for p_expected messages, then leaves
    /// through the lobby's close button (with "stay", waits for the host to end the session
    /// instead, prints "LOBBY open|closed", joins the port read from its input and leaves that lobby; with "play", waits for the host's start, in SIMULATION prints its player and the
    /// avatars it sees, then leaves through the top bar's leave button and its dialog). It prints
    /// what it sees: "MODE x", "REFUSED code", "ERROR the join dialog's error", "MSG owner: content", "LOST", "PLAYER owner isOwner",
    /// "DUMMY owner label colour". Arguments: projects folder, port or session id, user name, message, expected
    /// message count[, stay|play], then
    /// -xdePort and the port of its physics server (ApplicationStartServers reads it)[, -password and the password it types]. Its result
    /// is printed last, "EXIT code": Mono may end a finished process with 1 when it aborts its timer
    /// thread in the middle of a sort at shutdown.
    /// </summary>
    public static class SessionViewer
    {
        public static int Main(string[] p_args)
        {
            int l_code = Join(p_args);
            Console.WriteLine("EXIT " + l_code);
            return l_code;
        }

        private static int Join(string[] p_args)
        {
            string l_root = p_args[0], l_session = p_args[1], l_name = p_args[2], l_message = p_args[3];
            int l_expected = int.Parse(p_args[4]);
            string l_mode = p_args.Length > 5 ? p_args[5] : "";
            int l_password = Array.IndexOf(p_args, "-password");
            MainScene l_scene = SceneJobTests.StartAsTheExample(l_root, Path.Combine(Path.GetTempPath(), "xrtwin-viewer-" + Guid.NewGuid().ToString("N")));
            XRApplication l_application = l_scene.Application;
            l_application.NetworkModeMachine[NetworkMode.CLIENT].Entered += () => Console.WriteLine("MODE CLIENT");
            l_application.NetworkModeMachine[NetworkMode.SOLO].Entered += () => Console.WriteLine("MODE SOLO");
            bool l_refused = false;
            ClientEvent l_events = l_scene.Network.GetComponent<NetworkConnectionController>().ClientEvent;
            l_events.ConnectionRefused += p_code =>
            {
                l_refused = true;
                Console.WriteLine("REFUSED " + p_code);
            };
            l_events.ConnectionLost += () => Console.WriteLine("LOST");
            int l_messages = 0;
            l_application.NetworkDataModel.ReadOnlyMessageHistory.MessageAdded += p_message =>
            {
                l_messages++;
                Console.WriteLine("MSG " + p_message.ownerName + ": " + p_message.content);
            };
            try
            {
                JoinSessionDialog l_join = OpenAndJoin(l_session, l_name, l_password > 0 ? p_args[l_password + 1] : null);
                if (!Run(() => l_application.CurrentNetworkMode == NetworkMode.CLIENT || (l_refused && l_application.CurrentNetworkMode == NetworkMode.SOLO)))
                    return 1;
                if (l_refused)
                {
                    if (Field<GameObject>(l_join, "m_error").activeInHierarchy)
                        Console.WriteLine("ERROR " + Field<TextMeshProUGUI>(l_join, "m_errorText").text);
                    return 0;
                }
                // The user speaks as soon as the lobby shows its chat: types the line in its field (Enter sends it).
                LobbyChatDialogContent l_chat = null;
                Run(() => (l_chat = UnityEngine.Object.FindObjectOfType<LobbyChatDialogContent>()) != null);
                Dialog l_lobby = l_chat.GetComponentInParent<Dialog>();
                Type(Field<TMP_InputField>(l_chat, "m_messageInputText"), l_message);
                Run(() => l_messages >= l_expected);
                if (l_mode == "stay")
                {
                    // The host ended the session: back in SOLO, is the lobby still open? Then the port of the
                    // host's next session (a line on its input) joined, and that lobby left by its close button.
                    if (!Run(() => l_application.CurrentNetworkMode == NetworkMode.SOLO && !l_application.NetworkModeMachine.Processing))
                        return 1;
                    Console.WriteLine("LOBBY " + (l_lobby.IsClosed ? "closed" : "open"));
                    OpenAndJoin(Console.ReadLine(), l_name, null);
                    if (!Run(() => l_application.CurrentNetworkMode == NetworkMode.CLIENT && UnityEngine.Object.FindObjectOfType<LobbyChatDialogContent>() != null))
                        return 1;
                }
                if (l_mode == "play")
                    return Play(l_scene) ? 0 : 1;
                SceneJobTests.Click(Field<Button>(UnityEngine.Object.FindObjectOfType<LobbyPlayersDialogContent>(), "m_closeButton").gameObject);
                Run(() => l_application.CurrentNetworkMode == NetworkMode.SOLO);
                return 0;
            }
            finally
            {
                l_scene.Network.Shutdown();
            }
        }

        /// <summary>The launcher's join button clicked, its dialog filled as a user does for p_session (a port, or a relay session's id), Join clicked.</summary>
        private static JoinSessionDialog OpenAndJoin(string p_session, string p_name, string p_password)
        {
            SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<GARTATRO.XRSuite.UI.LauncherController>().transform.Find("JoinSession").gameObject);
            JoinSessionDialog l_join = UnityEngine.Object.FindObjectOfType<JoinSessionDialog>();
            // A session id (6 characters, a port has 5 at most) in the session id field, the online toggle left on (relay).
            if (p_session.Length == 6)
                Type(Field<StringEditor>(l_join, "m_sessionIdEditor").Input, p_session);
            else
            {
                // The online toggle (on: relay) clicked off: the IP and port fields.
                SceneJobTests.Click(Field<Toggle>(l_join, "m_toggleOnline").gameObject);
                Type(Field<StringEditor>(l_join, "m_ipEditor").Input, "127.0.0.1");
                Type(Field<StringEditor>(l_join, "m_portEditor").Input, p_session);
            }
            Type(Field<StringEditor>(l_join, "m_usernameEditor").Input, p_name);
            if (p_password != null)
                Type(Field<StringEditor>(l_join, "m_passwordEditor").Input, p_password);
            SceneJobTests.Click(Field<Button>(l_join, "m_joinButton").gameObject);
            return l_join;
        }

        /// <summary>
        /// Once the host started the session: in SIMULATION, its player (owner and IsOwner of its
        /// scene part) and the other avatars under the users' root, then, once the host has read its own (a line on its input), it leaves the session.
        /// </summary>
        private static bool Play(MainScene p_scene)
        {
            XRApplication l_application = p_scene.Application;
            Transform l_users = Field<GameObject>(p_scene.Application.transform.root.GetComponentInChildren<PlayerController>(true), "m_userRoot").transform;
            GameObject l_player = null;
            if (!Run(() => l_application.CurrentMode == XRApplicationMode.SIMULATION && !l_application.ApplicationModeMachine.Processing
                && (l_player = l_application.DataModel.Managers.Players.CurrentPlayer?.ScenePart) != null && l_users.GetComponentsInChildren<NetworkObject>().Length == 2, 60))
                return false;
            Console.WriteLine($"PLAYER {l_player.GetComponent<NetworkObject>().OwnerClientId} {l_player.GetComponent<NetworkObject>().IsOwner}");
            foreach (NetworkObject l_avatar in l_users.GetComponentsInChildren<NetworkObject>().Where(p_avatar => p_avatar.gameObject != l_player))
            {
                var l_info = l_avatar.GetComponent<Interact.PlayerInfo>();
                Console.WriteLine($"DUMMY {l_avatar.OwnerClientId} {l_info.PlayerLabel.Text} {l_info.PlayerColor}");
            }
            Console.ReadLine(); // the host has read its avatars
            SceneJobTests.Click(Field<LS.XRSuite.UI.XRToggle>(p_scene.TopBar, "m_leaveSessionButton").gameObject);
            Host.Step(2);
            SceneJobTests.Click(Field<Button>(UnityEngine.Object.FindObjectOfType<WarningDialog>().GetComponentInParent<Dialog>(), "m_okButton").gameObject);
            return Run(() => l_application.CurrentNetworkMode == NetworkMode.SOLO);
        }

        /// <summary>Runs frames (p_seconds, 60 s by default as the tests wait for the viewer, at most) until p_done holds.</summary>
        private static bool Run(Func<bool> p_done, int p_seconds = 60)
        {
            DateTime l_end = DateTime.UtcNow.AddSeconds(p_seconds);
            while (!p_done())
            {
                if (DateTime.UtcNow > l_end)
                    return false;
                Host.Step();
                Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>
        /// What a user does in a text field: clicks it (its edit begins, its text all selected), types
        /// p_text with the host's keys (Backspace for no text), then presses Enter, which ends the edit.
        /// </summary>
        internal static void Type(TMP_InputField p_input, string p_text)
        {
            SceneJobTests.Click(p_input.gameObject);
            if (p_text.Length == 0)
                Press(KeyCode.Backspace);
            Keys(p_text);
            Press(KeyCode.Return);
        }

        /// <summary>p_text typed with the host's keys, a key a frame (Shift held for a capital).</summary>
        internal static void Keys(string p_text)
        {
            foreach (char l_char in p_text)
            {
                bool l_shift = char.IsUpper(l_char);
                if (l_shift)
                    Host.KeyDown(KeyCode.LeftShift);
                Press((KeyCode)char.ToLowerInvariant(l_char));
                if (l_shift)
                    Host.KeyUp(KeyCode.LeftShift);
            }
        }

        private static void Press(KeyCode p_key)
        {
            Host.KeyDown(p_key);
            Host.Step();
            Host.KeyUp(p_key);
        }

        /// <summary>A user's click on p_dialog's own button p_button (m_okButton, m_cancelButton or m_closeButton).</summary>
        internal static void ClickButton(Dialog p_dialog, string p_button) => SceneJobTests.Click(p_dialog.transform.Find(p_button).gameObject);

        /// <summary>Whether p_dialog's frame shows its OK and its Cancel button.</summary>
        internal static bool[] FrameButtons(Dialog p_dialog) => new[] { "m_okButton", "m_cancelButton" }.Select(p_button => Field<Button>(p_dialog, p_button).gameObject.activeInHierarchy).ToArray();

        /// <summary>p_target's non-public field p_name, declared by its type or a base type.</summary>
        internal static T Field<T>(object p_target, string p_name)
        {
            for (System.Type l_type = p_target.GetType(); l_type != null; l_type = l_type.BaseType)
            {
                var l_field = l_type.GetField(p_name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (l_field != null)
                    return (T)l_field.GetValue(p_target);
            }
            throw new MissingFieldException(p_name);
        }
    }
}
