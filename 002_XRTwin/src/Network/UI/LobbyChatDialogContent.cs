/*
 * Runs the lobby chat. Messages added to the shared message history are appended to a virtualizing
 * scroll list, and typed text is sent through an application command. OnEnable and OnDisable add
 * and remove the same handlers, so the history, input field and list are connected only while the
 * object is active. Row sizes are measured on a hidden dummy message. Initialize links a comms
 * controller and, when it offers a Vivox service, keeps the audio settings and microphone toggles
 * in step with the Vivox state.
 */
using UnityEngine;
using GARTATRO.RuntimeEditor;
using TMPro;
using Network;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using LS.XRSuite.UI;
using System;

namespace XRTwin.Network.UI
{
    public class LobbyChatDialogContent : DialogContent
    {
        [SerializeField] XRApplication m_application = null;
        [SerializeField] MessageItem m_messageItemPrefab;
        [SerializeField] DynamicVirtualizingScrollRect m_historyScrollRect = null;
        [SerializeField] MessageItem m_dummyMessage = null;
        [SerializeField] TMP_InputField m_messageInputText = null;
        [Header("Buttons")]
        [SerializeField] Button m_messageInputButton = null;
        [SerializeField] UIControl m_settingsToggle = null;
        [SerializeField] MicroToggle m_microToggle = null;
        CommsController m_commsController;

        public string Message {
            get { return m_messageInputText.text; }
            set { m_messageInputText.text = value; }
        }

        void OnEnable()
        {
            m_application.NetworkDataModel.ReadOnlyMessageHistory.MessageAdded += AddMessage;

            m_messageInputText.onValueChanged.AddListener(EditMessage);
            m_messageInputText.onSubmit.AddListener(SubmitMessage);
            m_messageInputButton.onClick.AddListener(SendMessage); 

            // History
            m_historyScrollRect.ItemDataBinding += OnItemDataBinding;
            m_historyScrollRect.ComputeItemsSize = ComputeItemsSize;
        }
        void OnDisable()
        {
            m_application.NetworkDataModel.ReadOnlyMessageHistory.MessageAdded -= AddMessage;

            m_messageInputText.onValueChanged.RemoveListener(EditMessage);
            m_messageInputText.onSubmit.RemoveListener(SubmitMessage);
            m_messageInputButton.onClick.RemoveListener(SendMessage);

            // History
            m_historyScrollRect.ItemDataBinding -= OnItemDataBinding;
            m_historyScrollRect.ComputeItemsSize = null;
        }

        /// <summary>
        /// Unsubscribes from the previous controller's Vivox service first, so calling Initialize
        /// again does not leave an extra state handler attached. Without a Vivox service the
        /// toggles are left untouched.
        /// </summary>
        public void Initialize(CommsController p_commsController) {
            UnsubscribeVivox();
            m_commsController = p_commsController;
            if (m_commsController.TryGetService(out VivoxService vivoxService)) {
                vivoxService.VivoxStateChanged += OnVivoxStateChanged;
                // The settings toggle starts enabled only when Vivox is already ready to talk;
                // later changes arrive through OnVivoxStateChanged.
                bool isReady = vivoxService.VivoxState == VivoxStateName.READY_TO_TALK;
                m_settingsToggle.SetState(isReady);
                m_settingsToggle.GetComponent<Toggle>().onValueChanged.AddListener(DisplayAudioSettings);
                m_commsController.InitializeMicroToggle(m_microToggle);
            }
        }

        protected override void OnDestroy() {
            UnsubscribeVivox();
        }

        void UnsubscribeVivox() {
            if (m_commsController != null && m_commsController.TryGetService(out VivoxService vivoxService)) {
                vivoxService.VivoxStateChanged -= OnVivoxStateChanged;
            }
        }

        void OnVivoxStateChanged(VivoxStateName p_vivoxStateName) {
            // Both toggles are enabled in READY_TO_TALK and disabled in every other state.
            bool isReady = p_vivoxStateName == VivoxStateName.READY_TO_TALK;
            m_settingsToggle.SetState(isReady);
            m_microToggle.SetControlState(isReady);
        }

        void AddMessage(Message p_message)
        {
            // Inserting at index Count appends the message at the end. The holder marks it as the
            // local user's own when its ownerId equals the current client id.
            m_historyScrollRect.InsertItem(m_historyScrollRect.Items.Count, new MessageHolder(p_message, p_message.ownerId == m_application.NetworkDataModel.CurrentClientId));
        }

        void EditMessage(string p_message)
        {
            // Only a text that is exactly one newline is cleared, such as an Enter pressed in an
            // empty field; newlines inside longer text are kept.
            if(p_message.Equals("\n"))
            {
                Message = p_message.Replace("\n", string.Empty);
            }
        }

        void SubmitMessage(string p_text)
        {
            SendMessage();
        }

        void SendMessage()
        {
            // Empty text is ignored. Otherwise the field is cleared, the message is stored as the
            // history's LocalMessage before the send command runs, and the field is reactivated so
            // the next message can be typed at once.
            string content = Message;
            if (!string.IsNullOrEmpty(content))
            {
                Message = string.Empty;
                m_application.NetworkDataModel.ReadOnlyMessageHistory.LocalMessage = new Message(content);
                m_application.OnExecuteCommand("sendlobbymessage");

                m_messageInputText.ActivateInputField();
            }
        }

        void OnItemDataBinding(RectTransform p_transform, object p_item)
        {
            // A null item hides the row instead of binding it.
            p_transform.gameObject.SetActive(p_item != null);
            if(p_item == null) { return; }
            
            MessageItem item = p_transform.GetComponent<MessageItem>();
            item.Item = (MessageHolder)p_item;
        }

        /// <summary>
        /// Uses the hidden dummy message to measure rows. The dummy is shown and its parent's
        /// layout is rebuilt, then each item is assigned in turn and its rect size read, giving one
        /// size per item in the same order. The dummy is hidden again at the end.
        /// </summary>
        List<ItemSize> ComputeItemsSize(IReadOnlyList<object> p_items)
        {
            var itemsSize = new List<ItemSize>();
            m_dummyMessage.gameObject.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_dummyMessage.transform.parent as RectTransform);
            RectTransform dummyMessageRect = m_dummyMessage.transform as RectTransform;
            foreach(object item in p_items)
            {
                m_dummyMessage.Item = (MessageHolder)item;
                ItemSize itemSize = new ItemSize
                {
                    width = dummyMessageRect.rect.width,
                    height = dummyMessageRect.rect.height
                };
                itemsSize.Add(itemSize);
            }
            m_dummyMessage.gameObject.SetActive(false);
            return itemsSize;
        }

        void EnableMicro(bool p_value) {
            m_commsController.EnableMicro(p_value);
        }

        void DisplayAudioSettings(bool p_value) {
            // Turning the toggle on opens the audio settings at a fixed offset from this dialog,
            // and turning it off hides them.
            if (p_value) {
                m_commsController.DisplayAudioSettings(transform, new Vector3(174,-122,0), m_settingsToggle);
            }
            else {
                m_commsController.HideAudioSettings();
            }
        }
    }
}
