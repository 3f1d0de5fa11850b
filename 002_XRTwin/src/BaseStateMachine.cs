using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using UnityEngine;


namespace XRTwin
{
    /// <summary>
    /// Base StateMachine manages changing between finite states connected by transitions.
    /// </summary>
    public class BaseStateMachine<TState, TTransition> where TState : BaseState where TTransition : BaseTransition<TState>
    {
        /// <summary>
        /// All transitions added to the own state machine.
        /// </summary>
        private readonly List<TTransition> m_transitions;

        /// <summary>
        /// It is to know if the baseStateMachine at least started with a start state.
        /// </summary>
        private bool m_started;

        /// <summary>
        /// True if the state machine is processing something.
        /// </summary>
        private bool m_processing;

        /// <summary>
        /// Construct a new BaseStateMachine.
        /// </summary>
        public BaseStateMachine()
        {
            m_started = false;
            m_processing = false;
            m_transitions = new List<TTransition>();
        }

        /// <summary>
        /// Current state of the machine.
        /// </summary>
        public TState CurrentState { get; private set; }

        /// <summary>
        /// All transitions added to this machine.
        /// </summary>
        public IReadOnlyCollection<TTransition> Transitions { get { return m_transitions; } }

        /// <summary>
        /// True if the stateMachine is busy processing a transition.
        /// </summary>
        public bool Processing { get { return m_processing; } }

        /// <summary>
        /// Start the own state machine with an initial state.
        /// </summary>
        /// <param name="p_initialState">The initial state of this machine.</param>
        public async Task StartWithInitialState(TState p_initialState)
        {
            // CurrentState is set before entering, so handlers on the initial state already see it
            // as current.
            CurrentState = p_initialState;
            await CurrentState.OnEnterAsync();
            m_started = true;
        }

        /// <summary>
        /// Add a possible transition for the state machine.
        /// </summary>
        /// <param name="p_transition">A transition inherited from BaseTransition.</param>
        public void AddTransition(TTransition p_transition)
        {
            m_transitions.Add(p_transition);
        }

        /// <summary>
        /// Try to finds states that we can reach with CurrentState and trigggers their behaviours
        /// </summary>
        public async Task EvaluateAsync()
        {
            if (m_processing)
            {
                Debug.LogWarning($"[{GetType().Name}] : Cannot run EvaluateAsync while processing.");
                return;
            }
            // Copies the matching transitions into a new list so the loop is not affected if
            // AddTransition runs while a transition is awaited.
            List<TTransition> l_possibleTransitions = new List<TTransition>(m_transitions.Where(p_transition => p_transition.OriginState == CurrentState));

            foreach (TTransition l_transition in l_possibleTransitions)
            {
                // Transitions are tried in the order they were added, and only the first one whose
                // Evaluate returns true is taken.
                if (l_transition.Evaluate())
                {
                    // Set before the first await so a reentrant EvaluateAsync call during the
                    // transition returns early with a warning.
                    m_processing = true;
                    try
                    {
                        // The order is exit origin, process, enter target, then set CurrentState.
                        // While the target's OnEnterAsync runs, CurrentState still reports the origin.
                        await l_transition.OriginState.OnExitAsync();
                        await l_transition.OnProcessAsync();
                        await l_transition.TargetState.OnEnterAsync();
                        CurrentState = l_transition.TargetState;
                    }
                    finally
                    {
                        // Cleared in finally, so an exception from any awaited step does not leave
                        // m_processing true.
                        m_processing = false;
                    }
                    return;
                }
            }
        }
    }
}
