/*
 * Defines a yes-or-no test on a camera's data, plus text descriptions of the test with and without
 * that data.
 */
using UnityEngine;
using GARTATRO.RuntimeEditor;
using GARTATRO.Utility.Unity;

namespace XRTwin.AppLogic.Scene.Cameras {
#pragma warning disable 0414
public interface ICameraFilter {
    bool                        Evaluate                                        (CameraData     p_cameraData);
    /// <summary>
    /// Every class already has a public object.ToString, and that inherited method satisfies this
    /// member without extra code.
    /// </summary>
    string                      ToString                                        ();
    string                      ToString                                        (CameraData p_cameraData);
}
#pragma warning restore 0414
}
