/*
 * Looks up hierarchy and inspector configuration for an entity type; EntityType is a flags enum,
 * so a combined value can also be passed.
 */
using GARTATRO.Utility;
using UnityEngine;

namespace XRTwin.Data {
using XRTwin.AppLogic;

public interface IModelConfiguration {
    HierarchyConfiguration          GetHierarchyConfiguration               (EntityType p_type);
    InspectorConfiguration          GetInspectorConfiguration               (EntityType p_type);

}
}
