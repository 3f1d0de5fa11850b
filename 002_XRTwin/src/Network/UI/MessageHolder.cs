/*
 * Immutable pairing of a chat message with whether the local user sent it; MessageItem.Item uses
 * only this type and ignores anything else.
 */
using System;
using XRTwin.Comms;

namespace XRTwin.Network.UI
{
    [Serializable]
    public class MessageHolder
    {
        #region Properties

        public Message Message { get; }
        public bool IsSelf { get; }

        #endregion //Properties

        #region Methods

        public MessageHolder(Message p_message, bool p_isSelf)
        {
            this.Message = p_message;
            this.IsSelf = p_isSelf;
        }

        #endregion //Methods
    }
}
