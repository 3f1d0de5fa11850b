/*
 * Carries a list of scene entities and a flag named AdditionMode for handlers to read.
 */
using System.Collections.Generic;

using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.ModelView;

namespace XRTwin.Data {
public interface IEntityEvent {
    List<SceneEntity>           Entities                            { get; }
    bool                        AdditionMode                        { get; }
}

}
