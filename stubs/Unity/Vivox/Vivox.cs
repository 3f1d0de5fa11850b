// Stands in for Unity Gaming Services used by XRTwin's voice chat: Unity.Services.Core
// (UnityServices.InitializeAsync), Unity.Services.Authentication (anonymous sign-in) and
// Unity.Services.Vivox (VivoxService.Instance). No audio and no server: login, logout and channel
// join/leave succeed locally and the service raises its events a moment later, as the real
// service does after its round trip. Unity.Services.Multiplayer is only imported.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync()
        {
            // Goes straight to Initialized with no Initializing state in between, unlike the real
            // startup, which runs asynchronously.
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        private class Service : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                IsSignedIn = true;
                // PlayerId is not on this stub's interface, so callers going through Instance
                // cannot read it, unlike the real IAuthenticationService, which exposes it.
                PlayerId = Guid.NewGuid().ToString("N");
                return Task.CompletedTask;
            }
        }

        public static IAuthenticationService Instance { get; } = new Service();
    }
}

namespace Unity.Services.Multiplayer
{
    internal static class NamespacePlaceholder { }
}

namespace Unity.Services.Vivox
{
    public enum ChatCapability { TextAndAudio, TextOnly, AudioOnly }

    public class LoginOptions
    {
        public string DisplayName;
    }

    public class VivoxParticipant
    {
        public string PlayerId { get; internal set; }
        public string DisplayName { get; internal set; }
        public string ChannelName { get; internal set; }
        public bool IsSelf { get; internal set; }
        /// <summary>No audio is captured, so nobody speaks and the energy stays 0.</summary>
        public bool SpeechDetected => false;
        public double AudioEnergy => 0;
        public bool IsMuted { get; private set; }
        public event Action ParticipantSpeechDetected { add { } remove { } }
        public event Action ParticipantAudioEnergyChanged { add { } remove { } }
        public void MutePlayerLocally() { IsMuted = true; }
        public void UnmutePlayerLocally() { IsMuted = false; }
    }

    public interface IVivoxService
    {
        event Action LoggedIn;
        event Action LoggedOut;
        event Action<VivoxParticipant> ParticipantAddedToChannel;
        event Action<VivoxParticipant> ParticipantRemovedFromChannel;
        event Action ConnectionRecovering;
        event Action ConnectionRecovered;
        event Action ConnectionFailedToRecover;

        void MuteInputDevice();
        void UnmuteInputDevice();
        Task InitializeAsync();
        Task LoginAsync(LoginOptions options = null);
        Task LogoutAsync();
        Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability);
        Task LeaveAllChannelsAsync();
    }

    public static class VivoxService
    {
        public static IVivoxService Instance { get; private set; } = new LocalVivoxService();

        // A new program start's service: the earlier one's subscribers and pending events stay with it (UnityStandIn.Host.Reset).
        internal static void Reset() => Instance = new LocalVivoxService();

        private class LocalVivoxService : IVivoxService
        {
            public event Action LoggedIn;
            public event Action LoggedOut;
            public event Action<VivoxParticipant> ParticipantAddedToChannel;
            public event Action<VivoxParticipant> ParticipantRemovedFromChannel;
            // Raised by the real service when its connection drops; nothing drops here.
            public event Action ConnectionRecovering { add { } remove { } }
            public event Action ConnectionRecovered { add { } remove { } }
            public event Action ConnectionFailedToRecover { add { } remove { } }

            private bool m_initialized;
            private string m_displayName;
            private string m_channel;
            public bool IsLoggedIn { get; private set; }
            public bool IsInputDeviceMuted { get; private set; }
            public void MuteInputDevice() { IsInputDeviceMuted = true; }
            public void UnmuteInputDevice() { IsInputDeviceMuted = false; }

            public Task InitializeAsync()
            {
                m_initialized = true;
                return Task.CompletedTask;
            }

            public Task LoginAsync(LoginOptions options = null)
            {
                if (!m_initialized) throw new InvalidOperationException("Vivox is not initialized.");
                m_displayName = options?.DisplayName;
                IsLoggedIn = true;
                Later(() => LoggedIn?.Invoke());
                return Task.CompletedTask;
            }

            public Task LogoutAsync()
            {
                IsLoggedIn = false;
                m_channel = null;
                Later(() => LoggedOut?.Invoke());
                return Task.CompletedTask;
            }

            public Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
            {
                if (!IsLoggedIn) throw new InvalidOperationException("Not logged in.");
                m_channel = channelName;
                // PlayerId is left null here, unlike the participants of the real service.
                var self = new VivoxParticipant { DisplayName = m_displayName, ChannelName = channelName, IsSelf = true };
                Later(() => ParticipantAddedToChannel?.Invoke(self));
                return Task.CompletedTask;
            }

            public Task LeaveAllChannelsAsync()
            {
                if (m_channel == null) return Task.CompletedTask;
                // This is a new object, not the one raised on joining, so comparing it by
                // reference with that participant fails.
                var self = new VivoxParticipant { DisplayName = m_displayName, ChannelName = m_channel, IsSelf = true };
                m_channel = null;
                Later(() => ParticipantRemovedFromChannel?.Invoke(self));
                return Task.CompletedTask;
            }

            private static void Later(Action p_raise)
            {
                // The event fires about 20 ms after the caller's task has already completed, on a
                // thread-pool thread rather than on Unity's main thread.
                Task.Run(async () => { await Task.Delay(20); p_raise(); });
            }
        }
    }
}
