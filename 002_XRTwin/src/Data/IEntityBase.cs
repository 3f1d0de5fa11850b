/*
 * Common entity surface: an Id, an icon, a name, visibility, and settable hierarchy and inspector
 * configurations.
 */
using UnityEngine;

namespace XRTwin.Data {
public interface IEntityBase {
    /// <summary>
    /// Only Id lacks a setter, so callers can't reassign it through this interface.
    /// </summary>
    int         Id                                                  { get; }
    string      Icon                                                { get; set; }
    string      Name                                                { get; set; }
    bool        IsVisible                                           { get; set; }

    HierarchyConfiguration   HierarchyConfiguration                 { get; set; }
    InspectorConfiguration   InspectorConfiguration                 { get; set; }

}
}
