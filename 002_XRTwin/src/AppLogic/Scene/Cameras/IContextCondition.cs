/*
 * Has the same shape as a camera filter, but its test and its description work on a Context
 * instead of on camera data.
 */
using UnityEngine;
using GARTATRO.RuntimeEditor;
using GARTATRO.Utility.Unity;

namespace XRTwin.AppLogic.Scene.Cameras {
#pragma warning disable 0414
public interface IContextCondition {
    bool                                            Evaluate                                        (Context p_context);
    /// <summary>
    /// The inherited public object.ToString implicitly fulfils this member in any implementing
    /// class.
    /// </summary>
    string                                          ToString                                        ();
    string                                          ToString                                        (Context p_context);
}
#pragma warning restore 0414
}
