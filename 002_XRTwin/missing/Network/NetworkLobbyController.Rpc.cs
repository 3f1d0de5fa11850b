// The rest of XRTwin's NetworkLobbyController (missing from the first commit): the RPCs its
// first-commit half calls (client join confirmation, client data updates, lobby messages) and
// the registry broadcast that keeps every peer's lobby the same; it hands the network model to the
// connection and voice controllers.
using System.Linq;
using Unity.Netcode;

namespace XRTwin.Network
{
    public partial class NetworkLobbyController
    {
        /// <summary>The controllers the lobby works with share the application's network model.</summary>
        private void Awake()
        {
            m_application.RegisterNetworkController(m_connectionController);
            if (m_commsController != null)
            {
                m_application.RegisterNetworkController(m_commsController);
            }
        }

        /// <summary>
        /// Server: a client that has the host's project enters the lobby with the first free
        /// colour; every peer then gets the new registry.
        /// </summary>
        [ServerRpc(RequireOwnership = false, Delivery = RpcDelivery.Reliable)]
        private void ConfirmUserJoinServerRpc(ClientDataPayload p_client, ServerRpcParams p_serverRpcParams = default)
        {
            ClientData l_data = p_client.Data;
            l_data.color = m_networkDataModel.ColorProvider.GetFirstAvailable()?.Ref ?? string.Empty;
            m_networkDataModel.ClientRegistry.AddClient(p_serverRpcParams.Receive.SenderClientId, l_data);
            DispatchRegistry();
        }

        /// <summary>Server: a client changed its device, colour or loaded state.</summary>
        [ServerRpc(RequireOwnership = false, Delivery = RpcDelivery.Reliable)]
        private void UpdateClientDataServerRpc(ulong p_clientId, ClientDataPayload p_client)
        {
            m_networkDataModel.ClientRegistry.AddClient(p_clientId, p_client.Data);
            DispatchRegistry();
        }

        /// <summary>Server: a client's message is stamped, kept and sent on like the host's own.</summary>
        [ServerRpc(RequireOwnership = false, Delivery = RpcDelivery.Reliable)]
        private void AddMessageServerRpc(MessagePayload p_message)
        {
            AddMessage(p_message.Data, false);
        }

        [ClientRpc(Delivery = RpcDelivery.Reliable)]
        private void DispatchMessageClientRpc(MessagePayload p_message, ClientRpcParams p_clientRpcParams = default)
        {
            // The server kept the message when it received it.
            if (!NetworkManager.IsListening || IsServer)
            {
                return;
            }
            m_networkDataModel.MessageHistory.AddMessage(p_message.Data);
        }

        private void DispatchRegistry()
        {
            var l_params = CreateBroadcastParams(m_networkDataModel.ClientRegistry.Ids.Where(p_id => p_id != OwnerClientId).ToArray());
            UpdateRegistryClientRpc(new ClientRegistryPayload(m_networkDataModel.ClientRegistry), l_params);
        }

        [ClientRpc(Delivery = RpcDelivery.Reliable)]
        private void UpdateRegistryClientRpc(ClientRegistryPayload p_registry, ClientRpcParams p_clientRpcParams = default)
        {
            if (!NetworkManager.IsListening || IsServer)
            {
                return;
            }
            m_networkDataModel.ClientRegistry.ReplaceData(p_registry.Registry.Ids.ToArray(), p_registry.Registry.Clients.ToArray());
        }
    }
}
