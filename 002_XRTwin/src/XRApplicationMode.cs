using GARTATRO.RuntimeEditor;
using System;
using System.Threading.Tasks;

namespace XRTwin {

using AppLogic.Scene.Cameras;
/// <summary>
/// Flags, one bit per mode: 1, 2, 4, 8 and 16. A mask such as DESIGN | SIMULATION is 6, as
/// ExternalTool.modes uses.
/// </summary>
[Flags]
public enum XRApplicationMode {
    LAUNCHER            = 1 << 0x00,
    DESIGN              = 1 << 0x01, // Editor PoV / View
    SIMULATION          = 1 << 0x02, // Player PoV / View
    COLLABORATION       = 1 << 0x03, // Multiplayer Actor
    REPORTING           = 1 << 0x04  // Reporting PoV / View
}


/// <summary>
/// Returns a Task so a mode change can await its listeners; it gets both the old and the new mode.
/// </summary>
public delegate   Task            XRApplicationModeChangedHandler     (XRApplicationMode p_previousMode, XRApplicationMode p_newMode);
}
