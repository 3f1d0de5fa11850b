/*
 * Operation kinds numbered from zero, with CREATION as the default; BeginOperation takes one of
 * them.
 */
namespace XRTwin.Data {
public enum EntityOperation {
    CREATION                ,
    UPDATE                  ,
    UPDATE_GAME_OBJECT      ,
    DELETION                ,
    CLEANUP                 ,
    MULTI_CREATION          ,
    VISIBILITY_CHANGE       ,
}
}
