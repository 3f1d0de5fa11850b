using System;
using GARTATRO.RuntimeEditor;

namespace XRTwin
{
    /// <summary>
    ///     An action containing a list of interactions to be called on specific condition.
    ///     Because Unity Event cannot contain the default parameter that get changed within the editor,
    ///     we need our own implementation of event.
    /// </summary>
    public class InteractionAction
    {
        /// <summary>
        /// Raised without arguments. The two events below carry the closest hit or all hits.
        /// </summary>
        public event Action Action;
        public event Action<UniversalRaycastHit> ActionOnClosestHit;
        public event Action<UniversalRaycastHit[]> ActionOnAllHits;

        public RaycastOptions RaycastOptions;

        public InteractionAction()
        {
            RaycastOptions = new RaycastOptions();
        }

        public void OnAction()
        {
            Action?.Invoke();
        }

        public void OnActionOnClosestHit(UniversalRaycastHit p_hit)
        {
            ActionOnClosestHit?.Invoke(p_hit);
        }

        public void OnActionOnAllHits(UniversalRaycastHit[] p_hit)
        {
            ActionOnAllHits?.Invoke(p_hit);
        }

        /// <summary>
        /// True if any of the three events has a subscriber; callers can use it to skip raycasting
        /// when nobody listens.
        /// </summary>
        public bool CanDoAnyAction()
        {
            return Action != null || ActionOnClosestHit != null || ActionOnAllHits != null;
        }

        public bool CanDoAction()
        {
            return Action != null;
        }

        public bool CanDoActionOnClosestHit()
        {
            return ActionOnClosestHit != null;
        }

        public bool CanDoActionOnAllHits()
        {
            return ActionOnAllHits != null;
        }
    }

    /// <summary>
    ///     Mouse Interaction class, will hold all down/up/drag/hover action
    /// </summary>
    public class MouseInteractions
    {
        public InteractionAction Click;
        public InteractionAction Hover;
        public InteractionAction Release;
        public InteractionAction Drag;

        /// <summary>
        /// Declared but never raised by this class.
        /// </summary>
        public event Action Filtering;

        /// <summary>
        /// Every action is created here, so the fields are never null unless they are reassigned.
        /// </summary>
        public MouseInteractions()
        {
            Click = new InteractionAction();
            Hover = new InteractionAction();
            Release = new InteractionAction();
            Drag = new InteractionAction();
        }

    }
}
