/*
 * Lets a tool report which InteractiveTool it is and receive calls when a viewport is spawned or
 * destroyed, when design starts or ends, and when simulation starts or ends.
 */
using UnityEngine;
using UnityEngine.UI;

using GARTATRO.Foundation.Extensions;
using GARTATRO.RuntimeEditor;

namespace XRTwin {
using AppLogic.Scene.Cameras;

/// <summary>
/// One bit per tool, from 0x0001 to 0x0200, so SELECTION|MEASURE is 3; no member names zero.
/// </summary>
[System.Flags]
public enum  InteractiveTool {
    SELECTION               = 0x0001,
    MEASURE                 = 0x0002,
    MANIPULATION            = 0x0004,
    PICKSHAPE               = 0x0008,
    OBJECTSNAPPING          = 0x0010,
    MOVEORIGIN              = 0x0020,
    SCREENSHOT              = 0x0040,
    PICKCOLOR               = 0x0080,
    CUTTINGPLANE            = 0x0100,
    OBJECTPICKER            = 0x0200,
}

public interface IInteractiveTool {
    InteractiveTool     Tool                        { get; }
    void                OnViewportSpawned           (IViewport p_viewport);
    void                OnViewportDestroyed         ();
    void                OnDesignEntered             ();
    void                OnDesignExited              ();
    void                OnSimulationEntered         ();
    void                OnSimulationExited          ();

}

}
