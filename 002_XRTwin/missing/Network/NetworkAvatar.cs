// XRTwin's own network code, missing from the first commit (namespace Network, as
// PlayerController imports it): the parts of a user's avatar in a group session. The owner
// publishes its headset pose; other peers cull the remote avatar's local-only parts and hang its
// hands under its synchronised root; the avatar tells when it leaves the session.
using System;
using Unity.Netcode;
using UnityEngine;

namespace Network
{
    /// <summary>Raises Despawned when the avatar leaves the session.</summary>
    public class NetworkPlayer : NetworkBehaviour
    {
        public event Action<NetworkBehaviour> Despawned;

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            Despawned?.Invoke(this);
        }
    }

    /// <summary>On the owner, puts this (synchronised) object at the headset's pose each frame.</summary>
    public class PublishHMDTransform : NetworkBehaviour
    {
        [SerializeField] private Transform m_hmd;

        private void LateUpdate()
        {
            if (m_hmd != null && IsOwner)
                transform.SetPositionAndRotation(m_hmd.position, m_hmd.rotation);
        }
    }

    /// <summary>Switches off the parts of an avatar that only its owner uses (cameras, input, local colliders).</summary>
    public class NetworkCuller : MonoBehaviour
    {
        [SerializeField] private GameObject[] m_ownerOnlyParts = new GameObject[0];
        [SerializeField] private Behaviour[] m_ownerOnlyComponents = new Behaviour[0];

        public void Cull()
        {
            foreach (GameObject l_part in m_ownerOnlyParts)
            {
                if (l_part != null)
                    l_part.SetActive(false);
            }
            foreach (Behaviour l_component in m_ownerOnlyComponents)
            {
                if (l_component != null)
                    l_component.enabled = false;
            }
        }
    }

    /// <summary>Hangs a remote VR avatar's hands under the objects that carry their synchronised poses.</summary>
    public class NetworkVrPlayer : MonoBehaviour
    {
        [SerializeField] private Transform m_leftHand;
        [SerializeField] private Transform m_rightHand;
        [SerializeField] private Transform m_leftHandAnchor;
        [SerializeField] private Transform m_rightHandAnchor;

        public void ReorganizeHandsHierarchy()
        {
            Attach(m_leftHand, m_leftHandAnchor);
            Attach(m_rightHand, m_rightHandAnchor);
        }

        private static void Attach(Transform p_hand, Transform p_anchor)
        {
            if (p_hand == null || p_anchor == null)
                return;
            p_hand.SetParent(p_anchor, false);
            p_hand.localPosition = Vector3.zero;
            p_hand.localRotation = Quaternion.identity;
        }
    }
}
