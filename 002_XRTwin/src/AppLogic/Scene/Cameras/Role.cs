/*
 * Three numbered roles; default(Role) is VIEWER because it is zero.
 */
namespace XRTwin.AppLogic.Scene.Cameras {
public enum Role {
    VIEWER          = 0,
    ACTOR           = 1,
    SYSTEM          = 2,
}
}
