/*
 * Decides whether one camera rule applies: the condition holds exactly when all three fields of a
 * Context equal the values it was built with. CameraSelector builds one for each rule.
 */
using Unity.XR.CoreUtils.Collections;
using UnityEngine;
namespace XRTwin.AppLogic.Scene.Cameras
{
    public class ContextCondition : IContextCondition
    {
        private readonly XRApplicationMode m_applicationMode;
        private readonly ViewType m_requestedViewType;
        private readonly ViewType? m_currentViewType;

        public ContextCondition(XRApplicationMode p_applicationMode, ViewType p_requestedViewType, ViewType? p_currentViewType)
        {
            m_applicationMode = p_applicationMode;
            m_currentViewType = p_currentViewType;
            m_requestedViewType = p_requestedViewType;
        }

        /// <summary>
        /// Nullable comparison: an expected null current view matches only a context without a
        /// current view, and an expected view never matches null. Example: a condition built with
        /// (SIMULATION, DESKTOP, null) is false for the context (SIMULATION, DESKTOP, VR).
        /// </summary>
        public bool Evaluate(Context p_context)
        {
            if (p_context.ApplicationMode == m_applicationMode &&
                p_context.CurrentViewType == m_currentViewType &&
                p_context.RequestedViewType == m_requestedViewType)
            {
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return $"{GetType().Name} : is validated when " +
                   $"ApplicationMode == {m_applicationMode}, " +
                   $"RequestedViewType == {m_requestedViewType}, " +
                   $"CurrentViewType == {m_currentViewType}";
        }

        /// <summary>
        /// Shows each of the three comparisons with its result, so a log reveals which field made a
        /// context fail.
        /// </summary>
        public string ToString(Context p_context)
        {
            return $" " +
                   $"{GetType().Name} " +
                   $"TEST_CONTEXT " +
                   $"m_applicationMode({m_applicationMode}) == p_context.ApplicationMode({p_context.ApplicationMode}) : {p_context.ApplicationMode == m_applicationMode} / " +
                   $"m_currentViewType({m_currentViewType}) == p_context.CurrentViewType({p_context.CurrentViewType}) : {p_context.CurrentViewType == m_currentViewType} / " +
                   $"m_requestedViewType({m_requestedViewType}) == p_context.RequestedViewType({p_context.RequestedViewType}) : {m_requestedViewType == p_context.RequestedViewType}";
        }
    }
}
