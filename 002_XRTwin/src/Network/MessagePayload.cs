/*
 * Wraps a Message for Netcode, writing or reading its owner id, owner name, content and time
 * through one NetworkSerialize call.
 */
using Unity.Netcode;

namespace XRTwin.Network
{
    public class MessagePayload : INetworkSerializable
    {
        private Message m_data;

        public Message Data { get => m_data; set => m_data = value; }

        public MessagePayload()
        {
            m_data = default;
        }

        public MessagePayload(Message p_data)
        {
            m_data = p_data;
        }

        /// <summary>
        /// The order of these four calls is the wire layout and must match on sender and receiver.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> p_serializer) where T : IReaderWriter
        {
            p_serializer.SerializeValue(ref m_data.ownerId);
            p_serializer.SerializeValue(ref m_data.ownerName);
            p_serializer.SerializeValue(ref m_data.content);
            p_serializer.SerializeValue(ref m_data.time);
        }
    }
}
