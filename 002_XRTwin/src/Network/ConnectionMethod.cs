/*
 * Two connection methods, each with a second name as an alias: RelayServer equals RELAY (0) and
 * DirectIP equals IP_ADDRESS (1).
 */
using GARTATRO.Utility;
using GARTATRO.Utility.Unity;
using GARTATRO.RuntimeEditor.ModelView;

using Unity.Netcode;
using UnityEngine;
using Zenject;

namespace XRTwin.Network {
using Data;
using Settings;
using AppLogic.Scene.Cameras;
using AppLogic;

using Network.NetworkObjects;

/// <summary>
/// Because two names share each value, ToString may return either name for the same number.
/// </summary>
public enum ConnectionMethod {
    RELAY               = 0,
    IP_ADDRESS          = 1,
    // The names LobbySessionDialogContent uses for the same two methods.
    RelayServer         = RELAY,
    DirectIP            = IP_ADDRESS,
}
}
