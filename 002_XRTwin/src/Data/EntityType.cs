/*
 * A bitmask of entity kinds in which each member owns one bit, so MODEL|ROBOT is 4|16 = 20.
 */
namespace XRTwin.Data {
[System.Serializable]
[System.Flags]
public enum EntityType {
    NONE                    = 0,
    NODE                    = 1 << 0x00,
    ENVIRONMENT             = 1 << 0x01,
    MODEL                   = 1 << 0x02,
    RIGIDBODY               = 1 << 0x03,
    ROBOT                   = 1 << 0x04,
    PLAYER                  = 1 << 0x05,
    VIRTUAL_CAMERA          = 1 << 0x06,
    IMAGE                   = 1 << 0x07,
    SOUND                   = 1 << 0x08,
    POINTCLOUD              = 1 << 0x09,
    KEYPOINT                = 1 << 0x0A,
    VIDEO                   = 1 << 0x0B,
    SCENARIO                = 1 << 0x0C,
    GROUP                   = 1 << 0x0D,
    DRAWING                 = 1 << 0x0E,
    /// <summary>
    /// Minus one has every bit set, so a test such as (ALL &amp; ROBOT) != 0 holds for every kind.
    /// </summary>
    ALL                     = -1,
}
}
