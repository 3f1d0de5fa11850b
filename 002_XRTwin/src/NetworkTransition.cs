/*
 * The base transition bound to NetworkState, with no added behaviour.
 */
using UnityEngine;

namespace XRTwin
{
    public class NetworkTransition : BaseTransition<NetworkState>
    {
        public NetworkTransition(NetworkState p_origin, NetworkState p_target, IsTargetedHandler p_isTargetedFunc) : base(p_origin, p_target, p_isTargetedFunc) { }
    }
}
