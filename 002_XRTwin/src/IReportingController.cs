/*
 * Drives a timeline through add, select, apply, move and remove calls for activities, tasks, keys
 * and intervals, plus a sample-change hook that takes a frame number. It also exposes the timeline
 * control itself.
 */
using GARTATRO.Foundation.Extensions;
using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.RecordActions;
using GARTATRO.Undo;
using UnityEngine;



namespace XRTwin {
using AppLogic.Behaviours.Reporting;
using AppLogic.Scene.Reporting;
using Core.Actions;
using Core.Scripting.Tasks;

public interface IReportingController {
    LSTimelineControl   TimelineControl                     { get; }

    void                OnSampleChanged                     (int p_frame);
    void                AddKeyActivity                      (XrTwinActivity p_activity);
    void                SelectKeyActivity                   (XrTwinActivity p_activity);
    void                ApplyKeyActivity                    (XrTwinActivity p_activity);
    void                RemoveKeyActivity                   (XrTwinActivity p_activity);


    /// <summary>
    /// AddKey takes a raw LSKey while the other task calls take an XrTwinTask; MoveKeyTask is the
    /// one task call that takes a key instead.
    /// </summary>
    void                AddKey                              (LSKey p_key);
    void                AddKeyTask                          (XrTwinTask p_task);
    void                ApplyKeyTask                        (XrTwinTask p_task);
    void                MoveKeyTask                         (LSKey p_key);
    void                RemoveKeyTask                       (XrTwinTask p_task);

    void                AddInterval                         (LSInterval p_interval);
    void                MoveInterval                        (LSInterval p_interval);
    void                RemoveInterval                      (LSInterval p_interval);
}

}
