/*
 * Username and channel for a voice session; the default leaves both strings null.
 */
using UnityEngine;

namespace XRTwin.Network {
public struct CommsData {
    public string               username;
    public string               channel;
}
}
