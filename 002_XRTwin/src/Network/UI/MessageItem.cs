/*
 * Chat message row that fills author, time and content from a MessageHolder assigned to Item, then
 * resizes its bubble to the text and aligns it by sender. Awake records the layout's designed
 * heights and side padding. UpdateVisual adds the measured text height to those baselines each
 * time, so sizes do not accumulate when a row is reused. Own messages are pushed right with the
 * send sprite and colour, and others left with the receive ones.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XRTwin.Comms;

namespace XRTwin.Network.UI
{
    public class MessageItem : UIBehaviour
    {
        #region Fields

        [Header("Configuration")]
        [SerializeField]
        private Color m_receiveColor;

        [SerializeField]
        private Sprite m_receiveSprite = null;

        [SerializeField]
        private Color m_sendColor;

        [SerializeField]
        private Sprite m_sendSprite = null;

        private int m_sidePadding;
        private bool m_isSelf;

        [Header("References")]
        [SerializeField]
        private LayoutGroup m_layout = null;

        [SerializeField]
        private LayoutGroup m_titleLayout = null;

        [SerializeField]
        private TextMeshProUGUI m_authorText = null;

        [SerializeField]
        private TextMeshProUGUI m_dateText = null;

        [SerializeField]
        private TextMeshProUGUI m_contentText = null;

        [SerializeField]
        private Image m_contentBackground = null;

        private float m_initialMessageHeight = 0;
        private float m_initialContentHeight = 0;

        private Message m_data;

        #endregion //Fields

        #region Properties

        /// <summary>
        /// The getter returns the Message, not the MessageHolder the setter takes; any other value,
        /// including null, is ignored and leaves the row unchanged.
        /// </summary>
        public object Item
        {
            get
            {
                return m_data;
            }
            set
            {
                MessageHolder l_messageHolder = value as MessageHolder;

                if (l_messageHolder == null) return;

                this.m_data = l_messageHolder.Message;

                m_authorText.text = string.IsNullOrEmpty(m_data.ownerName)?"UnknownUser":m_data.ownerName ;
                m_dateText.text = m_data.time.ToShortTimeString();
                m_contentText.text = m_data.content;

                m_isSelf = l_messageHolder.IsSelf;
                UpdateVisual();
            }
        }
        #endregion //Properties

        #region Methods

        protected override void Awake()
        {
            base.Awake();

            m_initialMessageHeight = m_layout.GetComponent<RectTransform>().rect.height;
            m_initialContentHeight = m_contentBackground.rectTransform.rect.height;
            // Whichever side padding the prefab uses, left checked first, becomes the offset later
            // applied to one side only.
            m_sidePadding = m_layout.padding.left != 0 ? m_layout.padding.left : m_layout.padding.right;
            m_isSelf = false;
        }

        private void UpdateVisual()
        {
            //Resize content background
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_layout.transform as RectTransform);
            // The layout is rebuilt and the text mesh refreshed first, so textBounds reflects the
            // new content when it is measured.
            this.m_contentText.ForceMeshUpdate();
            // Text 37.2 units tall with an initial background of 20 gives a 58 unit background and
            // a row 38 taller than its initial height.
            float l_desiredContentHeight = Mathf.Ceil(this.m_contentText.textBounds.size.y);
            float l_clampContentHeight = l_desiredContentHeight + m_initialContentHeight;
            this.m_contentBackground.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, l_clampContentHeight);

            //Resize background
            m_layout.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(
                              RectTransform.Axis.Vertical,
                              m_initialMessageHeight + l_desiredContentHeight
                              );

            //update message position depending on the author
            m_layout.padding.left = (m_isSelf ? m_sidePadding : 0);
            // Own messages get the stored padding on the left, pushing the bubble right; others
            // get it on the right.
            m_layout.padding.right = (m_isSelf ? 0 : m_sidePadding);
            m_titleLayout.childAlignment = (m_isSelf ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
            m_contentBackground.sprite = (m_isSelf ? m_sendSprite : m_receiveSprite);
            m_contentBackground.color = (m_isSelf ? m_sendColor : m_receiveColor);
        }

        #endregion //Methods
    }
}
