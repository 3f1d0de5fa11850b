// Stands in for Unity Netcode's networked components and RPC declarations (NetworkBehaviour,
// NetworkObject, NetworkObjectReference, [ServerRpc]/[ClientRpc] and their parameters,
// NetworkSceneManager). A NetworkManager spawns the scene's network objects that have no other
// NetworkManager under their root, on each peer by itself (they share no network id); an object the
// server spawns as a player object reaches every peer (NetworkSpawnManager.cs), and a reference to
// it travels as its network id, which TryGet looks up among the peer's spawned objects. An exception
// in a behaviour's OnNetworkDespawn is logged and the despawn goes on, as in Netcode. RPC calls go
// where Netcode sends them (NetcodeRpc.cs).
using System;
using System.Linq;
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
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
                if (!networkObject.IsSpawned && Owns(networkObject)) { networkObject.SpawnManager = this; networkObject.Spawn(0); }
        }

        // The objects the server spawned for the session are destroyed with it.
        partial void DespawnSceneObjects()
        {
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
                if (!networkObject.IsPlayerObject && networkObject.SpawnManager == this) networkObject.Despawn(false);
            NetworkObject[] spawned = m_spawned.Values.ToArray();
            m_spawned.Clear();
            foreach (NetworkObject networkObject in spawned) networkObject.Despawn();
        }
    }

    public partial class NetworkObject : MonoBehaviour
    {
        /// <summary>The prefab this object was made from, among the NetworkManager's prefabs (its instances copy it).</summary>
        [SerializeField] internal uint GlobalObjectIdHash;
        /// <summary>The id every peer knows the object by (0: a scene object, spawned by each peer itself).</summary>
        internal ulong NetworkObjectId;
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>On the server: spawned here and on every client, owned by clientId.</summary>
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            IsPlayerObject = true;
            NetworkManager manager = transform.root.GetComponentInChildren<NetworkManager>(true) ?? NetworkManager.Singleton;
            manager.SpawnOnPeers(this, clientId);
        }

        /// <summary>On the server, the peers' copies go too.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            SpawnManager?.Despawned(this);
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

    public struct NetworkObjectReference : INetworkSerializable
    {
        private ulong m_networkObjectId;
        public NetworkObjectReference(NetworkObject networkObject) { m_networkObjectId = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter => serializer.SerializeValue(ref m_networkObjectId);

        /// <summary>This peer's object of the reference's network id.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager manager = networkManager ?? NetworkManager.Singleton;
            return manager != null && manager.m_spawned.TryGetValue(m_networkObjectId, out networkObject);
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
