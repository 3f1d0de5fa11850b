/*
 * Exposes a settable NetworkDataModel, the only member of this interface.
 */
using Unity.Netcode;
using UnityEngine;
using Zenject;

namespace XRTwin.Network {
using Network.NetworkObjects;

public interface INetworkController {
    NetworkDataModel    NetworkDataModel                        { get; set; }
}

}
