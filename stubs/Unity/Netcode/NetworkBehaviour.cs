// Stands in for Unity Netcode's networked components and RPC declarations (NetworkBehaviour,
// NetworkObject, NetworkObjectReference, [ServerRpc]/[ClientRpc] and their parameters,
// NetworkSceneManager). A NetworkManager spawns the scene's network objects that have no other
// NetworkManager under their root; an exception in a behaviour's OnNetworkDespawn is logged and the
// despawn goes on, as in Netcode. RPC calls go where Netcode sends them (../xrnet2/NetcodeRpc.cs).
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum RpcDelivery { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    public struct ClientRpcSendParams
    {
        public System.Collections.Generic.IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public class NetworkSceneManager
    {
        public LoadSceneMode ClientSynchronizationMode { get; private set; }
        public void SetClientSynchronizationMode(LoadSceneMode mode) { ClientSynchronizationMode = mode; }
    }

    public partial class NetworkManager
    {
        public NetworkSceneManager SceneManager { get; } = new NetworkSceneManager();

        // The scene's network objects (owned by the server) spawn when the peer joins the network
        // and despawn when it leaves.
        partial void SpawnSceneObjects()
        {
            PatchRpcs();
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
                if (!networkObject.IsSpawned && Owns(networkObject)) { networkObject.SpawnManager = this; networkObject.Spawn(0); }
        }

        partial void DespawnSceneObjects()
        {
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
                if (!networkObject.IsPlayerObject && networkObject.SpawnManager == this) networkObject.Despawn(false);
        }
    }

    public partial class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            IsPlayerObject = true;
            Spawn(clientId);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>())
            {
                try { behaviour.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (destroy) Destroy(gameObject);
        }

        internal void Spawn(ulong ownerClientId)
        {
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>()) behaviour.OnNetworkSpawn();
        }
    }

    public struct NetworkObjectReference
    {
        private NetworkObject m_object;
        public NetworkObjectReference(NetworkObject networkObject) { m_object = networkObject; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = m_object;
            return networkObject != null;
        }
    }

    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkObject?.SpawnManager ?? NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        /// <summary>Scene objects without a NetworkObject belong to the server (id 0).</summary>
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
