using System;
using System.Threading.Tasks;
using UnityEngine;

namespace XRTwin
{
    /// <summary>
    /// Transition between BaseStates used by the BaseStateMachine.
    /// At the moment only uses boolean to decide if transition should be executed or not.
    /// </summary>
    public class BaseTransition<TState> where TState : BaseState
    {
        /// <summary>
        /// Callback that must return true for the state to reach its target.
        /// The order of the arguments is (OriginState, TargetState).
        /// </summary>
        public delegate bool IsTargetedHandler(TState p_origin, TState p_target);

        /// <summary>
        /// Function that returns if the transition should happen or not.
        /// </summary>
        protected IsTargetedHandler m_isTargetedFunc;

        /// <summary>
        /// Starting state.
        /// </summary>
        protected TState m_originState;

        /// <summary>
        /// The target state.
        /// </summary>
        protected TState m_targetState;

        /// <summary>
        /// Create a basic transition between two states.
        /// </summary>
        /// <param name="p_origin">The state used by the BaseStateMachine to choose between transitions.</param>
        /// <param name="p_target">Only set Target once when creating the transition.</param>
        /// <param name="p_isTargetedFunc">Function that will decide if transition will take place or not.</param>
        public BaseTransition(TState p_origin, TState p_target, IsTargetedHandler p_isTargetedFunc)
        {
            m_originState = p_origin;
            m_targetState = p_target;
            m_isTargetedFunc = p_isTargetedFunc;
        }

        /// <summary>
        /// The starting state of this transition.
        /// </summary>
        public TState OriginState { get { return m_originState; } }

        /// <summary>
        /// The target state of this transition.
        /// </summary>
        public TState TargetState { get { return m_targetState; } }

        /// <summary>
        /// Delegate for transition process finish
        /// </summary>
        public delegate void ProcessedHandler();

        /// <summary>
        /// Invoked when transition process finished
        /// </summary>
        public event ProcessedHandler Processed;

        /// <summary>
        /// Called by the BaseStateMachine when a transition is taken.
        /// </summary>
        public async Task OnProcessAsync()
        {
            // Processed is raised only after OnProcessInternal finishes, and it does not fire if
            // that method throws.
            await OnProcessInternal();
            Processed?.Invoke();
        }

        /// <summary>
        /// Method executed when a transition is taken
        /// </summary>
        protected virtual async Task OnProcessInternal() { }

        /// <summary>
        /// Callback to know wether transition should be taken or not.
        /// </summary>
        public virtual bool Evaluate()
        {
            // A transition built with a null callback is never taken.
            return m_isTargetedFunc?.Invoke(m_originState, m_targetState) ?? false;
        }
    }
}
