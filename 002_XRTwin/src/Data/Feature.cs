/*
 * Feature kinds with fixed numbers, so stored integer values keep their meaning if members are
 * reordered. Numbers 21 and 22 are skipped, and the list jumps from 31 to 1024.
 */
namespace XRTwin.Data {
/// <summary>
/// Not a flags enum: OR-ing two features can land on an unrelated member, since
/// TRANSFORM|APPEARANCE = 1|2 = 3, which is POINTCLOUD.
/// </summary>
[System.Serializable]
public enum Feature {
    IDENTITY                = 0,
    TRANSFORM               = 1,
    APPEARANCE              = 2,
    POINTCLOUD              = 3,
    PHYSICS                 = 4,
    ACTUATOR                = 5,
    PROGRAM                 = 6,
    TEXT                    = 7,
    MEDIA                   = 8,
    USER                    = 9,
    DEVICE                  = 10,
    TARGET                  = 11,
    SCENARIO                = 12,
    SHAPE                   = 13,
    ENVIRONMENT             = 14,
    CAMERA                  = 15,
    ERGO                    = 16,
    SWEPT_VOLUME            = 17,
    ROBOT                   = 18,
    ROBOT_CONTROLLER        = 19,
    ROBOT_TRAJECTORY        = 20,
    PART_SOURCE             = 23,
    COMBINED                = 24,
    STATISTICS              = 25,
    CAD_PROPERTIES          = 26,
    WS_CONTROLLER           = 27,
    WS_GRIPPER              = 28,
    WS_SENSOR               = 29,
    WS_SETCOLOR             = 30,
    WS_TRIGGER              = 31,
    WS_CONVEYOR             = 1024,
    WS_ASSEMBLY             = 1025,
    WS_SETPOSITION          = 1026,
    WS_COLLIDER             = 1027,
}
}
