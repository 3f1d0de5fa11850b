/*
 * Flags for editor and play; EDITOR|PLAY is 3, and no member names zero.
 */
namespace XRTwin.AppLogic.Scene.Cameras {
[System.Flags]
public enum Mode {
    EDITOR          = 0x0001,
    PLAY            = 0x0002,
}
}
