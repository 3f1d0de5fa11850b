// XRTwin's entity synchronizer (missing from the first commit). The first commit shows only its
// reset, which HostState runs while the connection is still up: the network objects spawned for
// the session (the players' avatars) are despawned, so clients drop them before the host leaves.
using Unity.Netcode;
using UnityEngine;

namespace XRTwin.Network
{
    public class NetworkEntitiesSynchronizer : MonoBehaviour
    {
        public void ResetSynchronization()
        {
            foreach (NetworkObject l_object in FindObjectsOfType<NetworkObject>())
            {
                if (l_object.IsSpawned && l_object.IsPlayerObject) l_object.Despawn();
            }
        }
    }
}
