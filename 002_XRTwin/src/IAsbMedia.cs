/*
 * Describes a media item tied to a scene entity, with a display duration, a hide-when-complete
 * flag, a read-only State and an XdeAsbStep. Init receives the application and the entity; Disable
 * and SetAtInitialState act on the item afterwards.
 */
using GARTATRO.Utility;
using UnityEngine;
using UnityEngine.Video;

namespace XRTwin {
using AppLogic;
using AppLogic.Scene.Cameras;
using Controllers.Output;
using Controllers.Output.UIElements;
using Data;

public interface IAsbMedia {
    float               DisplayDuration             { get; set; }
    bool                HideWhenCompete             { get; set; }
    SceneEntity         SceneEntity                 { get; }
    int                 ScenePart                   { get; set; }
    bool                State                       { get; }
    RalmeTor.Assembly.XdeAsbStep XdeAsb {
        get;
    }

    void                Init                        (XRApplication      p_application,
                                                     SceneEntity        p_gameObject);
    void                Disable                     ();
    void                SetAtInitialState           ();
}
}
