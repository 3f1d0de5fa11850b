/*
 * Base for states of the state machine: OnEnterAsync and OnExitAsync raise the Entered and Exited
 * events, and subclasses override them to run their own work around those raises.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace XRTwin
{
    public class BaseState
    {
        public delegate void EnteredHandler();
        public event EnteredHandler Entered;

        public delegate void ExitedHandler();
        public event ExitedHandler Exited;

        protected void Enter()
        {
            try
            {
                // An exception from one subscriber is logged and not rethrown, so the transition
                // goes on, but subscribers after it in the invocation list are not called.
                Entered?.Invoke();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[XRTwin::BaseState] Entering {GetType().Name} and encounter error {e}");
            }
        }

        protected void Exit()
        {
            try
            {
                Exited?.Invoke();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[XRTwin::BaseState] Exiting {GetType().Name} and encounter error {e}");
            }
        }

        public virtual async Task OnEnterAsync()
        {
            Enter();
        }

        public virtual async Task OnExitAsync()
        {
            Exit();
        }
    }
}
