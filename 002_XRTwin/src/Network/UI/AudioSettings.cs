/*
 * Audio settings panel that lists the speaker and microphone devices of an IVoiceService in two
 * dropdowns and shows the local voice level as a row of bars. Initialize must be called with the
 * service, the voice user and an appearance before use. It subscribes to AudioEnergyChanged and
 * fills both lists. The lists are rebuilt whenever a dropdown receives a pointer-down, so devices
 * added later appear there. A selection is mapped back to a device by its displayed name and
 * passed to the service by index, and Close hides the panel and raises Closed.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static TMPro.TMP_Dropdown;

namespace XRTwin.Network.UI
{
    public class AudioSettings : MonoBehaviour
    {
        public event Action Closed;

        #region SerializedFields
        [SerializeField]
        private Button m_closeButton = null;

        [SerializeField]
        private TMP_Dropdown m_speakers = null;

        [SerializeField]
        private SelectableListener m_speakersListener = null;


        [SerializeField]
        private TMP_Dropdown m_micros = null;

        [SerializeField]
        private SelectableListener m_microsListener = null;

        /// <summary>
        /// Lit in order from index 0; ShowAudioEnergy can address up to index 10, so it expects at
        /// least eleven entries.
        /// </summary>
        [SerializeField]
        List<GARTATRO.RuntimeEditor.UITint> m_soundBars = null;

        [SerializeField]
        GARTATRO.RuntimeEditor.UIControl m_uiControl = null;
        #endregion //SerializedFields

        #region Fields
        IVoiceService m_commsHandler = null;
        IVoiceUser m_voiceUser = null;
        /// <summary>
        /// Number of bars currently lit, so ShowAudioEnergy restyles only the bars that changed.
        /// </summary>
        int m_lastNbrBars = 0;
        #endregion //Fields

        #region LifeCycle
        void Start()
        {
            // Device lists are re-read each time a dropdown is pressed.
            m_speakersListener.PointerDown += OnOpenSpeaker;
            m_microsListener.PointerDown += OnOpenMicros;


            m_speakers.onValueChanged.AddListener(OnSpeakerSelected);
            m_micros.onValueChanged.AddListener(OnMicroSelected);

            m_closeButton.onClick.AddListener(Close);
        }

        private void OnDestroy()
        {
            m_speakersListener.PointerDown -= OnOpenSpeaker;
            m_microsListener.PointerDown -= OnOpenMicros;


            m_speakers.onValueChanged.RemoveListener(OnSpeakerSelected);
            m_micros.onValueChanged.RemoveListener(OnMicroSelected);

            m_closeButton.onClick.RemoveListener(Close);
            m_voiceUser.AudioEnergyChanged -= ShowAudioEnergy;
        }
        #endregion //Lifecycle

        #region Callbacks
        private void OnOpenSpeaker(UnityEngine.EventSystems.PointerEventData p_data)
        {
            RefreshSpeakers();
        }

        private void OnOpenMicros(UnityEngine.EventSystems.PointerEventData p_data)
        {
            RefreshMicros();
        }

        private void ShowAudioEnergy()
        {
            // Energy is clamped to 0.2–0.7 and mapped to 0–1: 0.45 gives 0.5, which becomes 5 of
            // 11 bars (5.5 truncated), 0.2 or less gives 0 bars and 0.7 or more gives all 11.
            float l_nbrBarNormalized = (Mathf.Clamp((float)m_voiceUser.AudioEnergy, 0.2f, 0.7f) - 0.2f) / (0.5f);
            int l_barCount = 11;
            int l_desiredBars = (int)(l_nbrBarNormalized * l_barCount);
            int l_barsDiff = l_desiredBars - m_lastNbrBars;

            if (l_barsDiff == 0)
            {
                return;
            }

            int l_start = 0;
            int l_end = 0;
            // Either +1 or -1, the direction in which to walk through the bars.
            int l_step = l_barsDiff / Mathf.Abs(l_barsDiff);

            string l_stateName;
            // Growing from 3 to 5 lights indices 3 and 4; shrinking from 5 to 2 starts at index 4
            // and dims 4, 3 and 2 before stopping at 1.
            if (l_step > 0)
            {
                l_start = m_lastNbrBars;
                l_end = l_start + Mathf.Abs(l_barsDiff);
                l_stateName = "custom_accentuation";
            }
            else
            {
                l_start = m_lastNbrBars -1;
                l_end = l_start - Mathf.Abs(l_barsDiff);
                l_stateName = "text_disabled";
            }

            for (int l_barIndex = l_start; l_barIndex != l_end; l_barIndex += l_step)
            {
                m_soundBars[l_barIndex].Name = l_stateName;
            }

            m_lastNbrBars = l_desiredBars;
        }

        #endregion //Callbacks

        #region Methods
        /// <summary>
        /// Must run before the panel is used, because the refresh and selection handlers and
        /// OnDestroy all use the service and voice user stored here.
        /// </summary>
        public void Initialize(IVoiceService p_commsHandler, IVoiceUser p_voiceUser, GARTATRO.RuntimeEditor.UIAppearance p_uiAppearance)
        {
            m_commsHandler = p_commsHandler;
            m_voiceUser = p_voiceUser;
            m_voiceUser.AudioEnergyChanged += ShowAudioEnergy;

            UIControl.InitControls(new List<UIControl>() { m_uiControl }, p_uiAppearance);
            RefreshSpeakers();
            RefreshMicros();
        }

        private void RefreshSpeakers()
        {
            // Options are rebuilt in the service's device order, so a dropdown index matches a
            // position in OutputDevices.
            m_speakers.ClearOptions();


            List<string> l_options = m_commsHandler.OutputDevices.Select(p_device => p_device.name).ToList();
            m_speakers.AddOptions(l_options);

            // SetValueWithoutNotify shows the current device without firing OnSpeakerSelected, so
            // a refresh does not re-select it.
            int l_selectedIndex = m_commsHandler.OutputDevices.IndexOf(m_commsHandler.SelectedOutputDevice);
            m_speakers.SetValueWithoutNotify(l_selectedIndex);
        }

        private void RefreshMicros()
        {
            m_micros.ClearOptions();

            List<string> l_options = m_commsHandler.InputDevices.Select(p_device => p_device.name).ToList();
            m_micros.AddOptions(l_options);

            int l_selectedIndex = m_commsHandler.InputDevices.IndexOf(m_commsHandler.SelectedInputDevice);
            m_micros.SetValueWithoutNotify(l_selectedIndex);
        }

        private void OnSpeakerSelected(int p_index)
        {
            // The device is found by its displayed name, so when two devices share a name the
            // first match is used.
            string l_optionSelected = m_speakers.options[p_index].text;
            var l_optionValue = m_commsHandler.OutputDevices.FirstOrDefault(p_speaker => p_speaker.name == l_optionSelected);

            if (l_optionValue.IsValid())
            {
                int l_id = m_commsHandler.OutputDevices.IndexOf(l_optionValue);
                m_commsHandler.SelectSpeaker(l_id);
            }
            else
            {
                Debug.LogError("Micro not found : " + l_optionSelected);
            }
        }

        private void OnMicroSelected(int p_index)
        {
            string l_optionSelected = m_micros.options[p_index].text;
            var l_optionValue = m_commsHandler.InputDevices.FirstOrDefault(p_micro => p_micro.name == l_optionSelected);

            if (l_optionValue.IsValid())
            {
                int l_id = m_commsHandler.InputDevices.IndexOf(l_optionValue);
                m_commsHandler.SelectMicrophone(l_id);
            }
            else
            {
                Debug.LogError("Micro not found : " + l_optionSelected);
            }
        }

        /// <summary>
        /// The GameObject is deactivated before Closed is raised, so listeners see the panel
        /// already hidden.
        /// </summary>
        public void Close()
        {
            this.gameObject.SetActive(false);
            OnClose();
        }

        private void OnClose()
        {
            Closed?.Invoke();
        }

        #endregion //Methods
    }
}
