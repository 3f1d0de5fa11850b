// Stands in for Unity Netcode's prefab list and spawning across peers (NetworkConfig.Prefabs,
// NetworkPrefab, the spawn and despawn messages). A prefab added to the list is known by a hash of
// its name (the same in every process that builds the scene). An object the server spawns as a
// player object gets the next network id and is made, from the prefab of its hash, with its owner,
// on every connected client and on a client that connects later (at the root of its active scene:
// positions and parents are not sent). Its despawn reaches the clients, which destroy their copy;
// when a client leaves, the server despawns and destroys the objects it owned; a peer's shutdown
// destroys the objects spawned for the session.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        internal readonly List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();

        public void Add(NetworkPrefab networkPrefab)
        {
            uint l_hash = 2166136261;
            foreach (char l_char in networkPrefab.Prefab.name) l_hash = (l_hash ^ l_char) * 16777619;
            networkPrefab.Prefab.GetComponent<NetworkObject>().GlobalObjectIdHash = l_hash;
            m_Prefabs.Add(networkPrefab);
        }
    }

    public partial class NetworkManager
    {
        private const byte SPAWN_FRAME = 1, DESPAWN_FRAME = 2;
        /// <summary>The objects spawned for the session, by network id (a client's: the copies the server sent).</summary>
        internal readonly Dictionary<ulong, NetworkObject> m_spawned = new Dictionary<ulong, NetworkObject>();
        private ulong m_lastObjectId;

        internal void SpawnOnPeers(NetworkObject p_object, ulong p_owner)
        {
            p_object.SpawnManager = this;
            p_object.NetworkObjectId = ++m_lastObjectId;
            m_spawned[p_object.NetworkObjectId] = p_object;
            p_object.Spawn(p_owner);
            byte[] l_frame = SpawnFrame(p_object);
            foreach (ulong l_client in ConnectedIds().Where(p_id => p_id != LocalClientId)) Send(l_client, l_frame);
        }

        /// <summary>To a client that came: the objects spawned before.</summary>
        private void SendSpawned(ulong p_client)
        {
            foreach (NetworkObject l_object in m_spawned.Values.ToArray()) Send(p_client, SpawnFrame(l_object));
        }

        internal void Despawned(NetworkObject p_object)
        {
            if (!m_spawned.Remove(p_object.NetworkObjectId) || !IsServer) return;
            var l_frame = new BinaryWriter(new MemoryStream());
            l_frame.Write(DESPAWN_FRAME);
            l_frame.Write(p_object.NetworkObjectId);
            foreach (ulong l_client in ConnectedIds().Where(p_id => p_id != LocalClientId)) Send(l_client, ((MemoryStream)l_frame.BaseStream).ToArray());
        }

        /// <summary>On the server, when p_client left: the objects it owned are destroyed.</summary>
        private void DespawnOwnedBy(ulong p_client)
        {
            foreach (NetworkObject l_object in m_spawned.Values.Where(p_object => p_object.OwnerClientId == p_client).ToArray()) l_object.Despawn();
        }

        private static byte[] SpawnFrame(NetworkObject p_object)
        {
            var l_frame = new BinaryWriter(new MemoryStream());
            l_frame.Write(SPAWN_FRAME);
            l_frame.Write(p_object.GlobalObjectIdHash);
            l_frame.Write(p_object.NetworkObjectId);
            l_frame.Write(p_object.OwnerClientId);
            l_frame.Write(p_object.IsPlayerObject);
            return ((MemoryStream)l_frame.BaseStream).ToArray();
        }

        /// <summary>A spawn or despawn frame from the server, in this client's frame.</summary>
        private void ReadSpawnFrame(BinaryReader p_frame, byte p_kind)
        {
            if (p_kind == DESPAWN_FRAME)
            {
                if (m_spawned.TryGetValue(p_frame.ReadUInt64(), out NetworkObject l_gone)) l_gone.Despawn();
                return;
            }
            uint l_hash = p_frame.ReadUInt32();
            ulong l_id = p_frame.ReadUInt64(), l_owner = p_frame.ReadUInt64();
            bool l_player = p_frame.ReadBoolean();
            if (m_spawned.ContainsKey(l_id)) return;
            NetworkPrefab l_prefab = NetworkConfig.Prefabs.m_Prefabs.FirstOrDefault(p_prefab => p_prefab.Prefab.GetComponent<NetworkObject>().GlobalObjectIdHash == l_hash);
            if (l_prefab == null)
            {
                Debug.LogError($"[Netcode] Object {l_id} not spawned here: no prefab of the NetworkManager's list has its hash {l_hash}.");
                return;
            }
            NetworkObject l_object = Instantiate(l_prefab.Prefab).GetComponent<NetworkObject>();
            l_object.SpawnManager = this;
            l_object.NetworkObjectId = l_id;
            l_object.IsPlayerObject = l_player;
            m_spawned[l_id] = l_object;
            l_object.Spawn(l_owner);
        }
    }
}
