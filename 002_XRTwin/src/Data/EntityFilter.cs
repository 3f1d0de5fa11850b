/*
 * Plain, non-flag categories numbered zero to seven; unlike EntityType, the values can't be
 * combined.
 */
namespace XRTwin.Data {
public enum EntityFilter {
    NODE                    ,
    MODEL                   ,
    ROBOT                   ,
    POINTCLOUD              ,
    CAMERA                  ,
    MEDIA                   ,
    USER                    ,
    RIGIDBODY               ,
}
}
