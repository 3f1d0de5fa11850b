/*
 * Four hierarchy change kinds, numbered zero to three in declared order.
 */
namespace XRTwin.Data {
public enum HierarchyOperator {
    CHILD_ENTERING_PARENT   ,
    CHILD_LEAVING_PARENT    ,
    PARENT_ADDING_CHILD     ,
    PARENT_RELEASING_CHILD  ,
}
}
