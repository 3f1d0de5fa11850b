/*
 * Describes a view that shows a Unity Camera, returns a texture of a requested size, and reports
 * pointer activity through events. It also exposes the gizmo, handles, selection, widget and
 * add-object parts attached to the view, and SetCamera sets both the camera and the VR or desktop
 * view type.
 */
using GARTATRO.RuntimeEditor;
using GARTATRO.Utility.Unity;
using System;

using UnityEngine;
using UnityEngine.EventSystems;


namespace XRTwin.AppLogic.Scene.Cameras {
public interface IViewport {
    /// <summary>
    /// This is a settable delegate property rather than an event, so assigning it replaces any
    /// earlier handler, and outside code can invoke it directly.
    /// </summary>
    System.Action<PointerEventData> OnDoubleClick {
        get; set;
    }

    bool                        IsPointerHover                      { get;  }
    Camera                      Camera                              { get;  }

    ViewType                    CurrentViewType                     { get;  }

    event Action                CameraResized;

    void                        SetCamera                           (Camera p_camera, ViewType p_type);
    Texture2D                   GetTexture                          (int p_width, int p_height);

    NavigationGizmo             NavigationGizmo                     { get; }
    ObjectHandlesController     HandlesController                   { get;  }
    SelectionController         SelectionController                 { get; }
    WidgetToggle                POVWidget                           { get; }
    WidgetToggle                TransformWidget                     { get; }
    AddObjectMenu               AddObject                           { get; }

    /// <summary>
    /// Nested in the interface, so outside code names it IViewport.PointerEvent; the extra bool in
    /// PointerStateChanged carries the new state.
    /// </summary>
    public delegate void        PointerEvent                        (PointerEventData p_pointerEventData);
    public delegate void        PointerStateChanged                 (PointerEventData p_pointerEventData, bool p_value);
    event PointerStateChanged   PointerInView;
    event PointerEvent          PointerHover;
    event PointerEvent          PointerRelease;
    event PointerEvent          PointerClick;
    event PointerEvent          PointerDrag;
    event Action<bool>          ActiveStateChanged;

    void                        EnableOutineRecord          (bool p_enabled);
}
}
