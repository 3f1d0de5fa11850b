/*
 * Wraps a Transform with position, rotation and scale as Vector3 values, an IsGlobal switch,
 * bounds lookup per entity, a refresh call and an update event.
 */
using UnityEngine;

namespace XRTwin.Data {
public interface ITransformHandler {
    event TransformUpdatedHandler   Updated;

    Transform                       Transform                           { get; }
    Vector3                         Position                            { get; set; }
    Vector3                         Rotation                            { get; set; }
    Vector3                         Scale                               { get; set; }
    bool                            IsGlobal                            { get; set; }

    Bounds                          GetBounds                           (SceneEntity p_entity);
    void                            Refresh                             ();

    /// <summary>
    /// Nested in the interface, so outside code must write
    /// ITransformHandler.TransformUpdatedHandler.
    /// </summary>
    public delegate void            TransformUpdatedHandler             ();
}
}
