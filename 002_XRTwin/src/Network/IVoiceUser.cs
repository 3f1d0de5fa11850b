using System;
using UI;
using Unity.Services.Authentication;
using UnityEngine;

namespace XRTwin.Network
{
    /// <summary>
    /// Exposes the functionality our Voice System needs to map participants to avatars, ignores and mute
    /// </summary>
    public interface IVoiceUser
    {
        /// <summary>
        /// Raised with the new speaking state, so listeners need not read IsSpeaking back.
        /// </summary>
        event Action<bool> IsSpeakingChanged;
        event Action AudioEnergyChanged;

        string Id { get; }
        string Name { get; }
        bool IsSpeaking { get; }
        bool IsMuted { get; }
        bool IsSelf { get; }
        double AudioEnergy { get; }

        /// <summary>
        /// Local mute affects only what this client hears, not what others hear.
        /// </summary>
        void MutePlayerLocally();
        void UnmutePlayerLocally();
    }
}
