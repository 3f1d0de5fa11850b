/*
 * Serializable holder for the connection and lobby controller references.
 */
using System;
using UnityEngine;

namespace XRTwin {
[Serializable]
public struct NetworkControllerCache {
    public Network.NetworkConnectionController connectionController;
    public Network.NetworkLobbyController       lobbyController;
}
}
