/*
 * Point-of-view choices; None is zero, so an unset value means None.
 */
using UnityEngine;

namespace XRTwin {
using AppLogic.Scene.Cameras;

public enum POVMode {
    None                ,
    FirstPerson         ,
    ThirdPerson
}
}
