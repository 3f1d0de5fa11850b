/*
 * Carries a whole ClientRegistry across the network as two arrays, client ids and client data, and
 * on receipt replaces the local registry's contents with them. The parameterless constructor
 * starts from an empty registry, so a received payload has somewhere to load into.
 */
using System;
using System.Linq;
using Unity.Netcode;

namespace XRTwin.Network
{
    public class ClientRegistryPayload : INetworkSerializable
    {
        private ClientRegistry m_registry;

        public ClientRegistry Registry => m_registry;

        public ClientRegistryPayload()
        {
            m_registry = new ClientRegistry();
        }

        public ClientRegistryPayload(ClientRegistry p_registry)
        {
            m_registry = p_registry;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> p_serializer) where T : IReaderWriter
        {
            // On a writer, Deserialize copies the registry out. On a reader, Serialize reads the
            // arrays back and loads them into the registry.
            if(p_serializer.IsWriter)
            {
                Deserialize(p_serializer);
            }
            else
            {
                Serialize(p_serializer);
            }
        }

        private void Deserialize<T>(BufferSerializer<T> p_serializer) where T : IReaderWriter
        {
            // Ids are written before clients, and Serialize reads them back in that same order.
            var l_ids = m_registry.Ids.ToArray();
            var l_clients = m_registry.Clients.Select(p_clientData => new ClientDataPayload(p_clientData)).ToArray();

            p_serializer.SerializeValue(ref l_ids);
            p_serializer.SerializeValue(ref l_clients);
        }

        private void Serialize<T>(BufferSerializer<T> p_serializer) where T : IReaderWriter
        {
            var l_ids = Array.Empty<ulong>();
            var l_clients = Array.Empty<ClientDataPayload>();

            p_serializer.SerializeValue(ref l_ids);
            p_serializer.SerializeValue(ref l_clients);

            // Received payloads are unwrapped to plain ClientData before ReplaceData swaps in both
            // arrays.
            m_registry.ReplaceData(l_ids, l_clients.Select(p_clientData => p_clientData.Data).ToArray());
        }
    }
}
