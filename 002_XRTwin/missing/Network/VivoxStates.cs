// XRTwin's voice states and their data (missing from the first commit), written from
// VivoxStateMachine: VivoxData holds the flags the transition rules read and is fed by the Vivox
// service's events; each state asks the service for its step and reports failures.
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Vivox;
using UnityEngine;

namespace XRTwin.Network
{
    /// <summary>The flags the voice machine's rules read; every change raises DataChanged.</summary>
    public class VivoxData
    {
        /// <summary>
        /// Raised after each change made through Change, carrying this instance so listeners reread
        /// every flag.
        /// </summary>
        public event Action<VivoxData> DataChanged;

        public bool IsInitialized { get; private set; }
        public bool RequestVoiceSession { get; private set; }
        public bool IsLoggedIn { get; private set; }
        public bool IsInChannel { get; private set; }
        public bool TryingToReconnect { get; private set; }
        /// <summary>
        /// Set by a recovery and cleared by a new recovery attempt or a failed one; Equals never
        /// compares it.
        /// </summary>
        public bool SuccessToReconnect { get; private set; }
        /// <summary>
        /// Only FlagAFail sets it and only Reset clears it, so a failure stays visible until the
        /// data is reset.
        /// </summary>
        public bool ActionFailed { get; private set; }

        /// <summary>Compares the five flags the rules combine, in this order.</summary>
        public bool Equals(bool p_isInitialized, bool p_requestVoiceSession, bool p_isLoggedIn, bool p_isInChannel, bool p_tryingToReconnect)
        {
            // An overload, not an override of object.Equals, so all five must match exactly: after
            // OnInitialized and OnStartVoiceSession alone, Equals(true, true, false, false, false)
            // is true and every other combination is false.
            return IsInitialized == p_isInitialized && RequestVoiceSession == p_requestVoiceSession && IsLoggedIn == p_isLoggedIn
                && IsInChannel == p_isInChannel && TryingToReconnect == p_tryingToReconnect;
        }

        public bool AnyUnResetData()
        {
            // Unlike Equals, this also reads SuccessToReconnect and ActionFailed, so it is false
            // only after Reset or before any change.
            return IsInitialized || RequestVoiceSession || IsLoggedIn || IsInChannel || TryingToReconnect || SuccessToReconnect || ActionFailed;
        }

        public void Reset()
        {
            // Assigns the flags directly, so unlike every other mutator it raises no DataChanged.
            IsInitialized = RequestVoiceSession = IsLoggedIn = IsInChannel = TryingToReconnect = SuccessToReconnect = ActionFailed = false;
        }

        public void OnInitialized() => Change(() => IsInitialized = true);
        public void FlagAFail() => Change(() => ActionFailed = true);
        public void OnStartVoiceSession() => Change(() => RequestVoiceSession = true);
        public void OnStopVoiceSession() => Change(() => RequestVoiceSession = false);
        public void OnLoggedIn() => Change(() => IsLoggedIn = true);
        /// <summary>
        /// Logging out clears IsInChannel as well, without waiting for a removal event for the
        /// local participant.
        /// </summary>
        public void OnLoggedOut() => Change(() => { IsLoggedIn = false; IsInChannel = false; });

        public void OnParticipantAddedToChannel(VivoxParticipant p_participant)
        {
            // Only the local participant moves the flag; other participants joining or leaving
            // raise no DataChanged.
            if (p_participant.IsSelf) Change(() => IsInChannel = true);
        }

        public void OnParticipantRemovedFromChannel(VivoxParticipant p_participant)
        {
            if (p_participant.IsSelf) Change(() => IsInChannel = false);
        }

        public void OnConnectionRecovering() => Change(() => { TryingToReconnect = true; SuccessToReconnect = false; });
        public void OnConnectionRecovered() => Change(() => { TryingToReconnect = false; SuccessToReconnect = true; });
        /// <summary>
        /// A failed recovery clears the channel flag but keeps IsLoggedIn, so the rules see a
        /// logged-in client outside any channel.
        /// </summary>
        public void OnConnectionFailedToRecover() => Change(() => { TryingToReconnect = false; SuccessToReconnect = false; IsInChannel = false; });

        private void Change(Action p_change)
        {
            // The flag is changed before the event fires, so listeners already see the new values.
            p_change();
            DataChanged?.Invoke(this);
        }

        public override string ToString()
        {
            return $"initialized:{IsInitialized} requested:{RequestVoiceSession} loggedIn:{IsLoggedIn} inChannel:{IsInChannel} " +
                   $"reconnecting:{TryingToReconnect} reconnected:{SuccessToReconnect} failed:{ActionFailed}";
        }
    }

    /// <summary>A step of the voice connection; a transitory state is left as soon as a rule allows.</summary>
    public class VivoxState : BaseState
    {
        public VivoxStateName StateName { get; }
        public bool IsTransitory { get; }

        public VivoxState(VivoxStateName p_stateName, bool p_isTransitory)
        {
            StateName = p_stateName;
            IsTransitory = p_isTransitory;
        }

        /// <summary>Runs a service call; a failure is logged and reported to p_failed.</summary>
        protected static async Task Try(Func<Task> p_call, Action p_failed, string p_what)
        {
            try
            {
                // Awaiting inside the try catches both exceptions thrown before p_call returns its
                // task and those of the awaited task.
                await p_call();
            }
            catch (Exception e)
            {
                Debug.LogError($"[XRTwin::Vivox] {p_what} failed: {e.Message}");
                // p_failed is the delegate value passed at call time; with no subscribers it is
                // null and only the log remains.
                p_failed?.Invoke();
            }
        }
    }

    /// <summary>Starts Unity services, signs in and initializes Vivox.</summary>
    public class InitializingState : VivoxState
    {
        public event Action Initialized;

        public InitializingState(VivoxStateName p_stateName, bool p_isTransitory) : base(p_stateName, p_isTransitory) { }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync();
            // Try swallows the exception, so this local is the only signal that a step failed.
            bool l_failed = false;
            // A failure leaves the flags as they are; the machine then goes to ERROR.
            await Try(async () =>
            {
                await UnityServices.InitializeAsync();
                // Sign-in is skipped when a session already exists, so entering this state again
                // does not sign in twice.
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                }
                await VivoxService.Instance.InitializeAsync();
            }, () => l_failed = true, "Initialization");
            // Raised only when all three steps completed.
            if (!l_failed) Initialized?.Invoke();
        }
    }

    public class LoggingInState : VivoxState
    {
        public event Action LoginFailed;
        /// <summary>
        /// Read at each entry, so changing it before the next login uses the new name.
        /// </summary>
        public string UserName { get; set; }

        public LoggingInState(VivoxStateName p_stateName, string p_userName, bool p_isTransitory) : base(p_stateName, p_isTransitory)
        {
            UserName = p_userName;
        }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync();
            // The display name set here is the key CommsController uses to find users; passing the
            // LoginFailed event captures its subscribers as they are at this moment.
            await Try(() => VivoxService.Instance.LoginAsync(new LoginOptions { DisplayName = UserName }), LoginFailed, "Login");
        }
    }

    public class LoggingOutState : VivoxState
    {
        public event Action LogoutFailed;

        public LoggingOutState(VivoxStateName p_stateName, bool p_isTransitory) : base(p_stateName, p_isTransitory) { }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync();
            await Try(() => VivoxService.Instance.LogoutAsync(), LogoutFailed, "Logout");
        }
    }

    public class JoiningChannelState : VivoxState
    {
        public event Action JoinChannelFailed;
        public string Channel { get; set; }

        public JoiningChannelState(VivoxStateName p_stateName, string p_channel, bool p_isTransitory) : base(p_stateName, p_isTransitory)
        {
            Channel = p_channel;
        }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync();
            // Joins an audio-only group channel named by Channel as read on entry.
            await Try(() => VivoxService.Instance.JoinGroupChannelAsync(Channel, ChatCapability.AudioOnly), JoinChannelFailed, "Joining channel " + Channel);
        }
    }

    public class LeavingChannelState : VivoxState
    {
        public event Action LeaveChannelFailed;

        public LeavingChannelState(VivoxStateName p_stateName, bool p_isTransitory) : base(p_stateName, p_isTransitory) { }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync();
            // Leaves every channel, not only the one JoiningChannelState joined.
            await Try(() => VivoxService.Instance.LeaveAllChannelsAsync(), LeaveChannelFailed, "Leaving channel");
        }
    }

    /// <summary>In the channel: the user can talk.</summary>
    public class ReadyToTalkState : VivoxState
    {
        public ReadyToTalkState(VivoxStateName p_stateName, bool p_isTransitory) : base(p_stateName, p_isTransitory) { }
    }

    /// <summary>Vivox lost its connection and recovers by itself; the service's events end this state.</summary>
    public class TryingReconnectState : VivoxState
    {
        public TryingReconnectState(VivoxStateName p_stateName, bool p_isTransitory) : base(p_stateName, p_isTransitory) { }
    }

    public class ErrorState : VivoxState
    {
        public ErrorState(VivoxStateName p_stateName, bool p_isTransitory) : base(p_stateName, p_isTransitory) { }
    }

    /// <summary>Waits p_seconds after entering, then raises WaitEnded unless it was left before.</summary>
    public class WaitState : VivoxState
    {
        private readonly int m_seconds;
        /// <summary>
        /// Counts entries and exits; each pending delay keeps the count it started with.
        /// </summary>
        private int m_visit;

        public event Action WaitEnded;

        public WaitState(VivoxStateName p_stateName, int p_seconds, bool p_isTransitory) : base(p_stateName, p_isTransitory)
        {
            m_seconds = p_seconds;
        }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync();
            // Example: enter (visit 1), leave (2), enter again (3); the first delay ends comparing
            // 1 with 3 and stays silent, and only the third visit's delay raises WaitEnded.
            int l_visit = ++m_visit;
            // The delay is not awaited, so the state is entered at once; WaitEnded is raised from
            // the continuation once m_seconds have passed.
            _ = Task.Delay(TimeSpan.FromSeconds(m_seconds)).ContinueWith(p_task =>
            {
                if (l_visit == m_visit) WaitEnded?.Invoke();
            });
        }

        public override async Task OnExitAsync()
        {
            // Incremented before the base exit so any delay still pending no longer matches.
            m_visit++;
            await base.OnExitAsync();
        }
    }
}
