/*
 * Kinds of steps, numbered implicitly from PLACING at zero to RESET at six.
 */
namespace XRTwin.Data {
public enum ActionType {
    PLACING                 ,
    ROBOTMOVE               ,
    WAIT                    ,
    MEDIA                   ,
    AUDIO                   ,
    TEXT                    ,
    RESET                   ,
}
}
