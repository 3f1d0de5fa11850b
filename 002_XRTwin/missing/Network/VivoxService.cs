// XRTwin's voice service (missing from the first commit), in the global Network namespace as
// LobbyChatDialogContent imports it (inside XRTwin.Network it would hide Unity's VivoxService
// from VivoxStateMachine): IVoiceService over the voice state machine, reporting its state.
using System;
using System.Collections.Generic;
using XRTwin.Network;

namespace Network
{
    public class VivoxService : IVoiceService
    {
        private readonly VivoxStateMachine m_machine = new VivoxStateMachine();

        public VivoxService()
        {
            m_machine.StateChanged += p_state => VivoxStateChanged?.Invoke(p_state);
        }

        public event Action<VivoxStateName> VivoxStateChanged;
        public VivoxStateName VivoxState => m_machine.CurrentState.StateName;

        // The stand-in service has no audio devices, so the lists stay empty and never change.
        public event IVoiceService.OnInputDevicesChangedHandler OnInputDevicesChanged { add { } remove { } }
        public event IVoiceService.OnOutputDevicesChangedHandler OnOutputDevicesChanged { add { } remove { } }
        public CommsInputDevice SelectedInputDevice { get; private set; }
        public List<CommsInputDevice> InputDevices { get; } = new List<CommsInputDevice>();
        public CommsOutputDevice SelectedOutputDevice { get; private set; }
        public List<CommsOutputDevice> OutputDevices { get; } = new List<CommsOutputDevice>();

        public void Init() => m_machine.Init();

        public void Reset()
        {
            m_machine.StopVoiceSession();
            m_machine.RemoveListeners();
        }

        public void StartVoiceSession(CommsData p_data) => m_machine.StartVoiceSession(p_data);
        public void StopVoiceSession() => m_machine.StopVoiceSession();

        public void SelectMicrophone(int p_index)
        {
            if (p_index >= 0 && p_index < InputDevices.Count) SelectedInputDevice = InputDevices[p_index];
        }

        public void SelectSpeaker(int p_index)
        {
            if (p_index >= 0 && p_index < OutputDevices.Count) SelectedOutputDevice = OutputDevices[p_index];
        }
    }
}

// Namespaces the network files import without taking a type from them.
namespace UI { internal static class NamespacePlaceholder { } }
namespace XRTwin.Comms { internal static class NamespacePlaceholder { } }
