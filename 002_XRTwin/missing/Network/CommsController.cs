// XRTwin's voice-chat controller (missing from the first commit), in the global Network
// namespace as its callers name it (NetworkLobbyController, LobbyChatDialogContent, XRTopBar,
// PlayerController): it owns the voice services, the microphone state, the audio settings panel
// and the voice users of the channel, found by the client whose name they logged in with.
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using Unity.Services.Vivox;
using XRTwin.Network;
using AudioSettings = XRTwin.Network.UI.AudioSettings;

namespace Network
{
    public class CommsController : MonoBehaviour, INetworkController
    {
        [SerializeField] private AudioSettings m_audioSettingsPrefab = null;
        [SerializeField] private UIAppearance m_uiAppearance = null;

        /// <summary>
        /// Holds the voice services that TryGetService searches by type; Awake adds a single
        /// VivoxService, so every lookup in this class finds that one or nothing.
        /// </summary>
        private readonly List<IVoiceService> m_services = new List<IVoiceService>();
        /// <summary>
        /// Keyed by participant display name, with a null name stored under the empty string; a
        /// second participant with the same name replaces the first entry, and removing either one
        /// removes the shared entry.
        /// </summary>
        private readonly Dictionary<string, VoiceUser> m_users = new Dictionary<string, VoiceUser>();
        /// <summary>
        /// A set, so registering the same toggle again stores it only once for the state
        /// broadcasts.
        /// </summary>
        private readonly HashSet<MicroToggle> m_microToggles = new HashSet<MicroToggle>();
        private AudioSettings m_audioSettings;
        /// <summary>
        /// Starts true; toggles registered later are set from it, so it is the only record of the
        /// last microphone choice.
        /// </summary>
        private bool m_microEnabled = true;

        public NetworkDataModel NetworkDataModel { get; set; }

        private void Awake()
        {
            var l_vivox = new VivoxService();
            l_vivox.Init();
            // On every Vivox state change each registered toggle is made usable only when the
            // state is READY_TO_TALK; null entries are skipped, and ToList copies the set before
            // the loop runs.
            l_vivox.VivoxStateChanged += p_state => m_microToggles.Where(p_toggle => p_toggle != null).ToList().ForEach(p_toggle => p_toggle.SetControlState(p_state == VivoxStateName.READY_TO_TALK));
            m_services.Add(l_vivox);
            // These participant events are the only place m_users is filled or emptied; OnDestroy
            // detaches the same handlers.
            Unity.Services.Vivox.VivoxService.Instance.ParticipantAddedToChannel += AddUser;
            Unity.Services.Vivox.VivoxService.Instance.ParticipantRemovedFromChannel += RemoveUser;
        }

        private void OnDestroy()
        {
            Unity.Services.Vivox.VivoxService.Instance.ParticipantAddedToChannel -= AddUser;
            Unity.Services.Vivox.VivoxService.Instance.ParticipantRemovedFromChannel -= RemoveUser;
            m_services.ForEach(p_service => p_service.Reset());
        }

        public bool TryGetService<T>(out T p_service) where T : class, IVoiceService
        {
            // OfType matches any service assignable to T and takes the first; with none, the out
            // value is null and the result is false.
            p_service = m_services.OfType<T>().FirstOrDefault();
            return p_service != null;
        }

        /// <summary>The toggle shows the microphone state, drives it, and is usable once voice is ready (and while it stays so).</summary>
        public void InitializeMicroToggle(MicroToggle p_toggle)
        {
            m_microToggles.Add(p_toggle);
            // Set without notification so the toggle's ValueChanged, subscribed next, does not
            // call EnableMicro back with the stored value.
            p_toggle.SetToggleWithoutNotify(m_microEnabled);
            p_toggle.ValueChanged += EnableMicro;
            // Only the current state is read here; later changes reach the toggle through the
            // handler attached in Awake.
            p_toggle.SetControlState(TryGetService(out VivoxService l_vivox) && l_vivox.VivoxState == VivoxStateName.READY_TO_TALK);
        }

        public void EnableMicro(bool p_enabled)
        {
            m_microEnabled = p_enabled;
            // Mutes or unmutes the input device for the whole session; toggles already shown are
            // not updated here, and only toggles registered later read m_microEnabled.
            if (p_enabled) Unity.Services.Vivox.VivoxService.Instance.UnmuteInputDevice();
            else Unity.Services.Vivox.VivoxService.Instance.MuteInputDevice();
        }

        /// <summary>Shows the device panel at p_localPosition under p_parent; closing it turns p_toggle off.</summary>
        public void DisplayAudioSettings(Transform p_parent, Vector3 p_localPosition, UIControl p_toggle)
        {
            // The panel needs the local participant, so before this client appears in the channel
            // nothing is shown.
            VoiceUser l_self = m_users.Values.FirstOrDefault(p_user => p_user.IsSelf);
            if (!TryGetService(out VivoxService l_vivox) || l_self == null)
            {
                return;
            }
            // The panel is built once and then reused, so only the toggle passed on the first call
            // is switched off when it closes.
            if (m_audioSettings == null)
            {
                m_audioSettings = Instantiate(m_audioSettingsPrefab, p_parent);
                m_audioSettings.Initialize(l_vivox, l_self, m_uiAppearance);
                m_audioSettings.Closed += () => p_toggle.GetComponent<Toggle>().SetIsOnWithoutNotify(false);
            }
            m_audioSettings.transform.localPosition = p_localPosition;
            m_audioSettings.gameObject.SetActive(true);
        }

        public void HideAudioSettings()
        {
            // Hidden rather than destroyed, so the next DisplayAudioSettings reuses it with its
            // handlers.
            if (m_audioSettings != null) m_audioSettings.gameObject.SetActive(false);
        }

        /// <summary>The voice user of a session client: the participant that logged in with the client's name.</summary>
        public bool TryGetUser(ulong p_clientId, out IVoiceUser p_user)
        {
            p_user = null;
            // No data model or an unknown client id gives false with a null user.
            if (NetworkDataModel == null || !NetworkDataModel.ClientRegistry.HasClientConnected(p_clientId)) return false;
            // Uses the same key as AddUser: client 3 registered as "Pilot" finds the participant
            // that logged in with DisplayName "Pilot"; a null client name is looked up under the
            // empty string.
            bool l_found = m_users.TryGetValue(NetworkDataModel.ClientRegistry[p_clientId].name ?? string.Empty, out VoiceUser l_user);
            p_user = l_user;
            return l_found;
        }

        private void AddUser(VivoxParticipant p_participant) => m_users[p_participant.DisplayName ?? string.Empty] = new VoiceUser(p_participant);
        private void RemoveUser(VivoxParticipant p_participant) => m_users.Remove(p_participant.DisplayName ?? string.Empty);

        /// <summary>A channel participant seen as a voice user.</summary>
        private class VoiceUser : IVoiceUser
        {
            private readonly VivoxParticipant m_participant;

            public VoiceUser(VivoxParticipant p_participant)
            {
                m_participant = p_participant;
                // The speaking event passes SpeechDetected as read when the event fires; these
                // handlers stay attached for as long as the participant exists.
                m_participant.ParticipantSpeechDetected += () => IsSpeakingChanged?.Invoke(IsSpeaking);
                m_participant.ParticipantAudioEnergyChanged += () => AudioEnergyChanged?.Invoke();
            }

            public event System.Action<bool> IsSpeakingChanged;
            public event System.Action AudioEnergyChanged;

            public string Id => m_participant.PlayerId;
            public string Name => m_participant.DisplayName;
            public bool IsSpeaking => m_participant.SpeechDetected;
            public bool IsMuted => m_participant.IsMuted;
            public bool IsSelf => m_participant.IsSelf;
            public double AudioEnergy => m_participant.AudioEnergy;

            public void MutePlayerLocally() => m_participant.MutePlayerLocally();
            public void UnmutePlayerLocally() => m_participant.UnmutePlayerLocally();
        }
    }
}
