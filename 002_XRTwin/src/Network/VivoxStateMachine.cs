using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Vivox;
using UnityEngine;
using XRTwin;

namespace XRTwin.Network
{
    /// <summary>
    ///     Represents a specialized state machine for managing a PushToTalk workflow.
    ///     This state machine defines various states and transitions between states
    ///     to handle voice chat, login/logout, channel management, and error handling.
    /// </summary>
    public class VivoxStateMachine : BaseStateMachine<VivoxState, BaseTransition<VivoxState>>
    {
        #region Fields

        /// <summary>
        /// Every state is kept here so GetState can find it by type and name; a state not added
        /// here cannot be looked up even if transitions use it.
        /// </summary>
        private readonly List<VivoxState> m_states;
        /// <summary>
        /// Written only through the CommsData setter; StartVoiceSession pushes its username and
        /// channel into the login and join states directly.
        /// </summary>
        private CommsData m_commsData;

        /// <summary>
        /// Single source of truth for every transition rule; each change raises DataChanged, which
        /// re-evaluates the machine.
        /// </summary>
        private VivoxData m_vivoxData;

        #endregion

        #region Events

        /// <summary>
        /// Raised only when evaluation lands on a different state object, not on every evaluation.
        /// </summary>
        public event Action<VivoxStateName> StateChanged;

        #endregion

        #region Properties

        public CommsData CommsData
        {
            set { m_commsData = value; }
        }

        public VivoxData VivoxData => m_vivoxData;

        #endregion

        #region Constructor

        /// <summary>
        ///     Represents a specialized state machine for managing a PushToTalk workflow.
        ///     This state machine defines various states and transitions between states
        ///     to handle voice chat, login/logout, channel management, and error handling.
        /// </summary>
        public VivoxStateMachine()
        {
            m_states = new List<VivoxState>();
            m_vivoxData = new VivoxData();

            VivoxState idleState = new VivoxState(VivoxStateName.IDLE, false);
            var initState = new InitializingState(VivoxStateName.INITIALIZING, true);
            // m_commsData is still unset at this point, so the user name is passed again by
            // StartVoiceSession before a session starts.
            var loginState = new LoggingInState(VivoxStateName.LOGGING_IN, m_commsData.username, false);
            var logoutState = new LoggingOutState(VivoxStateName.LOGGING_OUT, false);
            var joinState = new JoiningChannelState(VivoxStateName.JOINING_CHANNEL, m_commsData.username, false);
            var leaveState = new LeavingChannelState(VivoxStateName.LEAVING_CHANNEL, false);
            var talkState = new ReadyToTalkState(VivoxStateName.READY_TO_TALK, false);
            var reconnectState = new TryingReconnectState(VivoxStateName.TRY_RECONNECTING, false);
            var errorState = new ErrorState(VivoxStateName.ERROR, true);
            var waitAfterState = new WaitState(VivoxStateName.WAIT_AFTER_LOGIN, 10, false);
            var waitAfterLogoutState = new WaitState(VivoxStateName.WAIT_AFTER_LOGOUT, 10, false);

            m_states.Add(idleState);
            m_states.Add(initState);
            m_states.Add(loginState);
            m_states.Add(logoutState);
            m_states.Add(joinState);
            m_states.Add(leaveState);
            m_states.Add(talkState);
            m_states.Add(reconnectState);
            m_states.Add(errorState);
            m_states.Add(waitAfterState);
            m_states.Add(waitAfterLogoutState);

            // Several transitions may leave one state; their rules are meant to be mutually
            // exclusive through the five flags checked by VivoxData.Equals.
            AddTransition(new BaseTransition<VivoxState>(idleState, initState, ToInitializeState)); // Init
            AddTransition(new BaseTransition<VivoxState>(initState, loginState, ToLoggingInState)); // Start voice request
            AddTransition(new BaseTransition<VivoxState>(initState, errorState, ToErrorState)); // Connection to vivox fail
            AddTransition(new BaseTransition<VivoxState>(idleState, loginState, ToLoggingInState));
            AddTransition(new BaseTransition<VivoxState>(idleState, loginState, ToLoggingInState));
            AddTransition(new BaseTransition<VivoxState>(idleState, logoutState, ToLoggingOutState)); // Stop voice request

            // The login state leaves only once the service reports a login, not when the login
            // call returns.
            AddTransition(new BaseTransition<VivoxState>(loginState, waitAfterState, (param1, param2) => m_vivoxData.IsLoggedIn)); // Login success, timer before joining channel
            AddTransition(new BaseTransition<VivoxState>(loginState, errorState, ToErrorState));// Login failed and max try reached

            AddTransition(new BaseTransition<VivoxState>(waitAfterState, joinState, ToJoiningChannelState)); // Join channel request (login success before)
            AddTransition(new BaseTransition<VivoxState>(waitAfterState, reconnectState, ToTryingReconnectState)); // If connection lost before any try, retry reconnecting
            AddTransition(new BaseTransition<VivoxState>(waitAfterState, logoutState, ToLoggingOutState)); //Stop voice request
            AddTransition(new BaseTransition<VivoxState>(waitAfterState, errorState, ToErrorState)); // If error occured outside of permitted connections

            AddTransition(new BaseTransition<VivoxState>(joinState, talkState, ToReadyToTalkState)); // Join success
            AddTransition(new BaseTransition<VivoxState>(joinState, reconnectState, ToTryingReconnectState));// Join failed. Vivox might not be able to reconnect to channel with switches and internet lost. Channel might not exist to try again. Retry login asap.
            AddTransition(new BaseTransition<VivoxState>(joinState, logoutState, ToLoggingOutState));// Join failed or manuel stop request and vivox was logged successfully
            AddTransition(new BaseTransition<VivoxState>(joinState, errorState, ToErrorState));// Connection failed to vivox or login failed

            AddTransition(new BaseTransition<VivoxState>(talkState, reconnectState, ToTryingReconnectState));// ConnectionLost
            AddTransition(new BaseTransition<VivoxState>(talkState, leaveState, ToLeavingChannelState));// Join failed or manuel stop request and vivox was logged successfully
            AddTransition(new BaseTransition<VivoxState>(talkState, logoutState, ReadyToTalkToLogoutState));// Stop voice request
            AddTransition(new BaseTransition<VivoxState>(talkState, errorState, ToErrorState));// If error occured outside of permitted connections

            AddTransition(new BaseTransition<VivoxState>(leaveState, talkState, ToReadyToTalkState));// Leave failed. Continue talking channel
            AddTransition(new BaseTransition<VivoxState>(leaveState, reconnectState, ToTryingReconnectState));// ConnectionLost
            AddTransition(new BaseTransition<VivoxState>(leaveState, logoutState, ToLoggingOutState));// Leave success, now vivox is managed to logout
            AddTransition(new BaseTransition<VivoxState>(leaveState, errorState, ToErrorState));// If error occured outside of permitted connections


            AddTransition(new BaseTransition<VivoxState>(logoutState, errorState, ToErrorState));// If error occured outside of permitted connections
            // Mirrors the login rule: leave only once the service reports the logout.
            AddTransition(new BaseTransition<VivoxState>(logoutState, waitAfterLogoutState, (param1, param2) => !m_vivoxData.IsLoggedIn)); // Vivox logged out successfully, wait
            AddTransition(new BaseTransition<VivoxState>(waitAfterLogoutState, idleState, ToIdleState)); // Wait timeout ended, unlogged
            AddTransition(new BaseTransition<VivoxState>(waitAfterLogoutState, loginState, ToLoggingInState)); // Wait timeout ended, still logged, stop request failed, retry stop request
            AddTransition(new BaseTransition<VivoxState>(waitAfterLogoutState, errorState, WaitLoggOutToErrorState)); // Vivox logged out successfully, but tentative to unlog or rejoin channel failed
            AddTransition(new BaseTransition<VivoxState>(reconnectState, idleState, ToIdleState));// Reconnect to channel failed, but vivox stopped requested previously and managed to logout
            AddTransition(new BaseTransition<VivoxState>(reconnectState, joinState, ToJoiningChannelState));// Reconnect to channel failed or start request on vivox asked again, but vivox still logged. Rejoin the channel.
            AddTransition(new BaseTransition<VivoxState>(reconnectState, talkState, TryingToReconnectToReadyToTalk));// Reconnect to channel success and state was ReadyToTalk
            AddTransition(new BaseTransition<VivoxState>(reconnectState, leaveState, ToLeavingChannelState));// Reconnect to channel success but stop voice session request asked before
            AddTransition(new BaseTransition<VivoxState>(reconnectState, logoutState, ToLoggingOutState));// Stop voice session requested while vivox still logged and out of channel.
            AddTransition(new BaseTransition<VivoxState>(reconnectState, errorState, ToErrorState));//  Reconnect to channel failed and vivox not log anymore (If error occured outside of permitted connections)
            // Error returns to idle only once every flag has been reset, which OnErrorEnter does
            // only when not logged in.
            AddTransition(new BaseTransition<VivoxState>(errorState, idleState, (p_to, p_from) => !m_vivoxData.AnyUnResetData()));
            // While still logged in the error state cannot reach idle, so it must log out first.
            AddTransition(new BaseTransition<VivoxState>(errorState, logoutState, ErrorToLogout)); // Error occured while vivox is logged in

            // Define the initial state
            StartWithInitialState(idleState);

            // Failure events from every state set the same ActionFailed flag, which ToErrorState
            // picks up from any state.
            initState.Initialized += m_vivoxData.OnInitialized;
            loginState.LoginFailed += m_vivoxData.FlagAFail;
            logoutState.LogoutFailed += m_vivoxData.FlagAFail;
            joinState.JoinChannelFailed += m_vivoxData.FlagAFail;
            leaveState.LeaveChannelFailed += m_vivoxData.FlagAFail;

            errorState.Entered += OnErrorEnter;
            waitAfterState.WaitEnded += OnWaitEnd;
            waitAfterLogoutState.WaitEnded += OnWaitEnd;
            m_vivoxData.DataChanged += OnDataChanged;

        }

        #endregion

        #region Methods


        /// <summary>
        /// Start pending a connection to vivox service.
        /// </summary>
        public void Init()
        {
            // Must run after the Vivox service instance exists, since the handlers are attached to
            // VivoxService.Instance.
            AddListeners();
        }

        /// <summary>
        /// Initialize data for starting a push to talk in channel.
        /// </summary>
        /// <param name="p_data"> The record of communication informations.</param>
        public void StartVoiceSession(CommsData p_data)
        {
            // States read their own copies, so user name and channel must be set before
            // OnStartVoiceSession raises DataChanged and the machine moves on.
            CommsData = p_data;

            var login_state = GetState<LoggingInState>(VivoxStateName.LOGGING_IN);
            if (login_state != null)
            {
                login_state.UserName = p_data.username;
            }
            var joinState = GetState<JoiningChannelState>(VivoxStateName.JOINING_CHANNEL);
            if (joinState != null)
            {
                joinState.Channel = p_data.channel;
            }

            VivoxData.OnStartVoiceSession();
        }

        /// <summary>
        /// Stop push to talk in channel.
        /// </summary>
        public void StopVoiceSession()
        {
            VivoxData.OnStopVoiceSession();
        }

        /// <summary>
        /// Initializes and registers event listeners for the current vivox service instance.
        /// This method is used to track changes in the voice communication state.
        /// </summary>
        public void AddListeners()
        {
            // Service events only update VivoxData; the resulting DataChanged drives all state
            // changes.
            VivoxService.Instance.LoggedIn += VivoxData.OnLoggedIn;
            VivoxService.Instance.LoggedOut += VivoxData.OnLoggedOut;
            VivoxService.Instance.ParticipantAddedToChannel += VivoxData.OnParticipantAddedToChannel;
            VivoxService.Instance.ParticipantRemovedFromChannel += VivoxData.OnParticipantRemovedFromChannel;
            VivoxService.Instance.ConnectionFailedToRecover += VivoxData.OnConnectionFailedToRecover;
            VivoxService.Instance.ConnectionRecovered += VivoxData.OnConnectionRecovered;
            VivoxService.Instance.ConnectionRecovering += VivoxData.OnConnectionRecovering;
        }

        /// <summary>
        /// Removes previously registered event listeners from the current vivox service instance.
        /// This method is used to properly clean up and release resources when voice behaviors are no longer needed.
        /// </summary>
        public void RemoveListeners()
        {
            // Must be called with the same VivoxData instance as AddListeners, or the handlers
            // stay attached.
            VivoxService.Instance.LoggedIn -= VivoxData.OnLoggedIn;
            VivoxService.Instance.LoggedOut -= VivoxData.OnLoggedOut;
            VivoxService.Instance.ParticipantAddedToChannel -= VivoxData.OnParticipantAddedToChannel;
            VivoxService.Instance.ParticipantRemovedFromChannel -= VivoxData.OnParticipantRemovedFromChannel;
            VivoxService.Instance.ConnectionFailedToRecover -= VivoxData.OnConnectionFailedToRecover;
            VivoxService.Instance.ConnectionRecovered -= VivoxData.OnConnectionRecovered;
            VivoxService.Instance.ConnectionRecovering -= VivoxData.OnConnectionRecovering;
        }

        /// <summary>
        ///     Transition rule to enter in idle state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToIdleState(VivoxState p_from, VivoxState p_to)
        {
            // Idle accepts both the uninitialized and the initialized-but-stopped flag sets, so a
            // stopped session need not re-initialize.
            return m_vivoxData.Equals(false, false, false, false, false) ||
                   m_vivoxData.Equals(true, false, false, false, false);
        }
        /// <summary>
        ///     Transition rule to enter in initialize state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToInitializeState(VivoxState p_from, VivoxState p_to)
        {
            return m_vivoxData.Equals(false, true, false, false, false);
        }
        /// <summary>
        ///     Transition rule to enter in logging in state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToLoggingInState(VivoxState p_from, VivoxState p_to)
        {
            return m_vivoxData.Equals(true, true, false, false, false);
        }

        /// <summary>
        ///     Transition rule to enter in joining channel state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToJoiningChannelState(VivoxState p_from, VivoxState p_to)
        {
            return m_vivoxData.Equals(true, true, true, false, false);
        }
        /// <summary>
        ///     Transition rule to enter in ready to talk state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToReadyToTalkState(VivoxState p_from, VivoxState p_to)
        {
            return m_vivoxData.Equals(true, true, true, true, false);
        }
        /// <summary>
        ///     Transition rule to enter in leaving channel state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToLeavingChannelState(VivoxState p_from, VivoxState p_to)
        {
            // Same as ready-to-talk except the voice session is no longer requested: a stop
            // arrived while in the channel.
            return m_vivoxData.Equals(true, false, true, true, false);
        }
        /// <summary>
        ///     Transition rule to enter in logging out state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToLoggingOutState(VivoxState p_from, VivoxState p_to)
        {
            // Logged in, out of channel and no longer requested: the remaining step is logging
            // out.
            return m_vivoxData.Equals(true, false, true, false, false);
        }

        /// <summary>
        ///     Transition rule to enter in trying to reconnect state.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToTryingReconnectState(VivoxState p_from, VivoxState p_to)
        {
            // Any state that allows reconnecting leaves for it as soon as the flag is set,
            // whatever the other flags say.
            return m_vivoxData.TryingToReconnect;
        }

        /// <summary>
        ///     Transition rule to enter in error state mode.
        /// </summary>
        /// <param name="p_from">Previous state.</param>
        /// <param name="p_to">Current state.</param>
        /// <returns>True if conditions of transition are respected.</returns>
        private bool ToErrorState(VivoxState p_from, VivoxState p_to)
        {
            // Error fires on a request before initialization, channel presence without login,
            // reconnecting without login, or any flagged failure.
            if ((m_vivoxData.RequestVoiceSession && !m_vivoxData.IsInitialized) ||
               (!m_vivoxData.IsLoggedIn && m_vivoxData.IsInChannel) ||
               (!m_vivoxData.IsLoggedIn && m_vivoxData.TryingToReconnect) ||
               m_vivoxData.ActionFailed)
            {
                return true;
            }
            return false;
        }
        private bool WaitLoggOutToErrorState(VivoxState p_from, VivoxState p_to)
        {
            // Leaving the wait after logout for error is allowed unless the data is exactly the
            // clean initialized, logged-out set.
            if (m_vivoxData.IsInitialized && !m_vivoxData.IsLoggedIn && !m_vivoxData.IsInChannel &&
                !m_vivoxData.ActionFailed && !m_vivoxData.SuccessToReconnect && !m_vivoxData.TryingToReconnect)
            {
                return false;
            }
            return true;
        }

        public bool ErrorToLogout(VivoxState p_from, VivoxState p_to)
        {
            return m_vivoxData.IsLoggedIn;
        }

        private bool ReadyToTalkToLogoutState(VivoxState p_from, VivoxState p_to)
        {
            // The request flag is still set, but not being in the channel means it was dropped
            // while talking.
            return m_vivoxData.Equals(true, true, true, false, false);
        }

        private bool TryingToReconnectToReadyToTalk(VivoxState p_from, VivoxState p_to)
        {
            // Unlike the plain join route, this needs a confirmed recovery as well as the
            // ready-to-talk flags.
            return ToReadyToTalkState(p_from, p_to) && m_vivoxData.SuccessToReconnect;
        }


        /// <summary>
        /// Entered function for resetting data when entering error state.
        /// </summary>
        private void OnErrorEnter()
        {
            // A logged-in error keeps its data so ErrorToLogout can still see IsLoggedIn and log
            // out.
            if (!m_vivoxData.IsLoggedIn)
            {
                m_vivoxData.Reset();
            }
        }

        /// <summary>
        /// Evaluates the state machine asynchronously when wait time is over.
        /// </summary>
        private void OnWaitEnd()
        {
            // Fire and forget: wait timers end without a data change, so evaluation has to be
            // triggered here.
            _ = VFSMEvaluateAsync();
        }

        /// <summary>
        /// Evaluates VSFM evaluate method asynchronously when data has changed.
        /// </summary>
        /// <param name="p_data">data as vivox data</param>
        private void OnDataChanged(VivoxData p_data)
        {
            Debug.Log("DATA CHANGED : " + m_vivoxData.ToString());
            _ = VFSMEvaluateAsync();
        }

        /// <summary>
        /// Gets the state with VivoxStateName type
        /// </summary>
        /// <typeparam name="T">A VivoxState type specified by the user.</typeparam>
        /// <param name="p_stateName">The name of a specified state.</param>
        /// <returns>The state found.</returns>
        public T GetState<T>(VivoxStateName p_stateName) where T : VivoxState
        {
            // Returns null when no state of that type and name exists; callers check for it.
            return m_states.OfType<T>()
                .FirstOrDefault(s => s.StateName == p_stateName);
        }

        /// <summary>
        /// Evaluates the state machine asynchronously, checking for transitions
        /// and invoking delegate when there is a change of state.
        /// </summary>
        private async Task VFSMEvaluateAsync()
        {
            var fromState = CurrentState;
            await EvaluateAsync();
            var toState = CurrentState;

            // Compared by reference because several states share the VivoxState type.
            if (!ReferenceEquals(fromState, toState))
            {
                StateChanged?.Invoke(CurrentState.StateName);
            }
            // Transitory states such as initializing and error are re-evaluated at once instead of
            // waiting for the next data change.
            if (CurrentState.IsTransitory)
            {
                await VFSMEvaluateAsync();
            }
        }

        #endregion
    }
}
