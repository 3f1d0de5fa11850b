/*
 * Wraps one ClientData so Netcode can send it. The same NetworkSerialize call writes the six
 * fields when sending and fills them when receiving, so the field order is the wire format.
 */
using Unity.Netcode;

namespace XRTwin.Network
{
    public class ClientDataPayload : INetworkSerializable
    {
        private ClientData m_data;

        public ClientData Data { get => m_data; set => m_data = value; }

        public ClientDataPayload()
        {
            m_data = default;
        }

        public ClientDataPayload(ClientData p_data)
        {
            m_data = p_data;
        }

        /// <summary>
        /// Both ends run this same sequence, so adding, removing or reordering a field changes the
        /// layout and breaks peers that use the old order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> p_serializer) where T : IReaderWriter
        {
            p_serializer.SerializeValue(ref m_data.name);
            p_serializer.SerializeValue(ref m_data.displayDevice);
            p_serializer.SerializeValue(ref m_data.manipulationDevice);
            p_serializer.SerializeValue(ref m_data.bodyTracker);
            p_serializer.SerializeValue(ref m_data.color);
            p_serializer.SerializeValue(ref m_data.hasSceneLoaded);
        }
    }
}
