/*
 * Immutable snapshot of what a camera rule is tested against: application mode, requested view,
 * and the view of the displayed camera, which CameraSelector leaves null when no valid camera is
 * shown.
 */
using Unity.XR.CoreUtils.Collections;

namespace XRTwin.AppLogic.Scene.Cameras
{
    public struct Context
    {
        public XRApplicationMode ApplicationMode { get; }
        public ViewType RequestedViewType { get; }
        public ViewType? CurrentViewType { get; }

        public Context(XRApplicationMode p_applicationMode, ViewType p_requestedViewType, ViewType? p_currentViewType)
        {
            ApplicationMode = p_applicationMode;
            RequestedViewType = p_requestedViewType;
            CurrentViewType = p_currentViewType;
        }

        public override string ToString() =>
            $"{GetType().Name} :  " +
            $"ApplicationMode == {ApplicationMode}, " +
            $"RequestedViewType == {RequestedViewType}, " +
            $"DisplayedCamera viewType == {CurrentViewType}";
    }
}
