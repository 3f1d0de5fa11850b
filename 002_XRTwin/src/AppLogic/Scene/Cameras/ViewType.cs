/*
 * Chooses between VR and desktop viewing; VR is zero, so an unset value means VR.
 */
using UnityEngine;
using GARTATRO.Utility.Unity;
using GARTATRO.RuntimeEditor;

namespace XRTwin.AppLogic.Scene.Cameras {
using Network;
using XRTwin.Network.NetworkObjects;
public enum ViewType {
    VR                  = 0,
    DESKTOP             = 1
}
}
