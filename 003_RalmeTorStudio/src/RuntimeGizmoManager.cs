/*
 * Connects the studio's selection and manipulation state to a runtime TransformGizmo, and records
 * gizmo drags in the undo history. Awake finds the gizmo, ObjectManager and HistoryManager in the
 * scene and subscribes to the ObjectManager's target and manipulation-mode events, so an
 * ObjectManager must exist when Awake runs. A mode change sets the gizmo's transform type and then
 * re-runs the target logic. That logic attaches the current target only in preparation mode with
 * main selection. A drag starts with StartGizmoTransforming, which opens a history item for the
 * current target, and ends with StopGizmoTransforming, which saves that item with a flag for the
 * dragged type and axis.
 */
using UnityEngine;
using RuntimeGizmos;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Manages the runtime gyzmos (manipulation tools) and the interaction mode ('translate', 'rotate', 'scale' or 'measure')
    /// </summary>
    public class RuntimeGizmoManager : GizmoManager
    {
        /// <summary>
        /// The gizmos used to complement the manipulation at runtime
        /// </summary>
        private TransformGizmo transformGizmo;

        /// <summary>
        /// The ObjectManager of the XDE Studio
        /// </summary>
        private ObjectManager objectManager;

        /// <summary>
        /// The History manager is used to register the manipulations made in the scene
        /// </summary>
        private HistoryManager historyManager;

        private void Awake()
        {
            transformGizmo = FindObjectOfType<TransformGizmo>();
            objectManager = FindObjectOfType<ObjectManager>();
            historyManager = FindObjectOfType<HistoryManager>();
            // Both handlers read the fields assigned above, so the Find calls must run before the
            // subscriptions.
            objectManager.TargetChanged += TargetChanged;
            objectManager.ManipulationModeChanged += ManipulationModeChanged;
        }

        public override bool IsGizmoGlobal
        {
            // With no gizmo the space reads as global, and the setter is ignored.
            get { return transformGizmo == null || transformGizmo.space == TransformSpace.Global; }
            set { if (transformGizmo != null) transformGizmo.space = (value) ? TransformSpace.Global : TransformSpace.Local; }
        }

        public override bool IsGizmoTransforming
        {
            // With no gizmo no transform is reported as in progress.
            get { return transformGizmo != null && transformGizmo.IsTransforming; }
        }

        public override bool GizmoUseThresholds
        {
            // With no gizmo, thresholds read as disabled, each threshold below reads as 0, and
            // every setter does nothing.
            get { return transformGizmo != null && transformGizmo.useThresholds; }
            set { if (transformGizmo != null) transformGizmo.useThresholds = value; }
        }

        public override float GizmoTranslationThreshold
        {
            get { return (transformGizmo != null ? transformGizmo.moveThreshold : 0); }
            set { if (transformGizmo != null) transformGizmo.moveThreshold = value; }
        }

        public override float GizmoRotationThreshold
        {
            get { return (transformGizmo != null ? transformGizmo.rotateThreshold : 0); }
            set { if (transformGizmo != null) transformGizmo.rotateThreshold = value; }
        }

        public override float GizmoScaleThreshold
        {
            get { return (transformGizmo != null ? transformGizmo.scaleThreshold : 0); }
            set { if (transformGizmo != null) transformGizmo.scaleThreshold = value; }
        }

        public override void StartGizmoTransforming()
        {
            if (transformGizmo == null)
                return;

            // The axis is selected first so that TransformSelected and the later stop call work
            // with the handle just picked. With no target, only the axis selection happens.
            transformGizmo.SelectAxis();
            if (transformGizmo.Target != null)
            {
                transformGizmo.TransformSelected();
            }

            // The history item is opened only once the gizmo reports an active transform, so a
            // press that does not start a transform adds nothing to the history.
            if (transformGizmo.IsTransforming && historyManager != null)
            {
                historyManager.AddHistoryItem(objectManager.CurrentTarget);
            }
        }

        public override void StopGizmoTransforming()
        {
            if (transformGizmo == null)
                return;

            if (historyManager != null)
            {
                // Only Move and Rotate on X, Y or Z map to a flag. For example, a Rotate drag on Y
                // saves with ROTATE_Y, while any other type or axis saves nothing. In every case
                // the axis is unselected afterwards.
                switch (transformGizmo.type)
                {
                    case TransformType.Move:
                        switch (transformGizmo.SelectedAxis)
                        {
                            case Axis.X:
                                historyManager.SaveLastHistoryItem(HistoryManager.HistoryFlag.TRANSLATE_X);
                                break;
                            case Axis.Y:
                                historyManager.SaveLastHistoryItem(HistoryManager.HistoryFlag.TRANSLATE_Y);
                                break;
                            case Axis.Z:
                                historyManager.SaveLastHistoryItem(HistoryManager.HistoryFlag.TRANSLATE_Z);
                                break;
                        }
                        break;
                    case TransformType.Rotate:
                        switch (transformGizmo.SelectedAxis)
                        {
                            case Axis.X:
                                historyManager.SaveLastHistoryItem(HistoryManager.HistoryFlag.ROTATE_X);
                                break;
                            case Axis.Y:
                                historyManager.SaveLastHistoryItem(HistoryManager.HistoryFlag.ROTATE_Y);
                                break;
                            case Axis.Z:
                                historyManager.SaveLastHistoryItem(HistoryManager.HistoryFlag.ROTATE_Z);
                                break;
                        }
                        break;
                }
            }
            // This runs even without a HistoryManager, so the gizmo leaves its selected-axis state
            // at the end of every drag.
            transformGizmo.UnselectAxis();
        }

        /// <summary>
        /// Sets the CurrentTarget as the target for Runtime Gizmos
        /// </summary>
        private void TargetChanged()
        {
            if (transformGizmo == null)
                return;

            // The gizmo only gets a target in preparation mode with main selection; otherwise it is
            // detached.
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION &&
                objectManager.SelectMode == ObjectManager.SelectionMode.MAIN)
            {
                // For example, in preparation mode with main selection, TRANSLATION, ROTATION or
                // SCALE attach CurrentTarget, while MEASURE, TELEPORT or NONE detach the gizmo.
                switch (objectManager.ManipMode)
                {
                    case ObjectManager.ManipulationMode.MEASURE:
                    case ObjectManager.ManipulationMode.TELEPORT:
                    case ObjectManager.ManipulationMode.NONE:
                        transformGizmo.Target = null;
                        break;
                    default:
                        transformGizmo.Target = objectManager.CurrentTarget;
                        break;
                }
            }
            else
                transformGizmo.Target = null;
        }

        /// <summary>
        /// Sets the transform gizmo mode if the manipulation mode is changed
        /// </summary>
        private void ManipulationModeChanged()
        {
            switch (objectManager.ManipMode)
            {
                case ObjectManager.ManipulationMode.TRANSLATION:
                    // The implicit bool check on a Unity object is false for a missing or
                    // destroyed gizmo. Modes other than these three leave the gizmo type
                    // unchanged.
                    if (transformGizmo)
                        transformGizmo.type = TransformType.Move;
                    break;
                case ObjectManager.ManipulationMode.ROTATION:
                    if (transformGizmo)
                        transformGizmo.type = TransformType.Rotate;
                    break;
                case ObjectManager.ManipulationMode.SCALE:
                    if (transformGizmo)
                        transformGizmo.type = TransformType.Scale;
                    break;
            }
            // The target is re-evaluated after every mode change. Switching from TRANSLATION to
            // MEASURE, for example, clears the gizmo target even though the selection did not
            // change.
            TargetChanged();
        }
    }
}
