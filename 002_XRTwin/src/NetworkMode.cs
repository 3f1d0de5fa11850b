/*
 * Network states numbered zero to four in order; OFFLINE is an alias of SOLO, so both are zero and
 * the default.
 */
using UnityEngine;
using Zenject;
using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.ModelView;
using UnityEngine.SceneManagement;
using GARTATRO.ModelView;

namespace XRTwin {
using Network.NetworkObjects;

public enum NetworkMode {
    SOLO                ,
    CONNECTING          ,
    HOST                ,
    CLIENT              ,
    DISCONNECTING       ,
    OFFLINE             = SOLO, // name SimulationState uses for solo
}

/// <summary>
/// Handlers receive both the previous mode and the new mode.
/// </summary>
public delegate void NetworkModeChangedHandler                  (NetworkMode p_previousMode, NetworkMode p_newMode);
}
