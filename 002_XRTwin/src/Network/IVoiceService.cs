/*
 * Manages voice chat devices and sessions: Init and Reset, starting a session from CommsData and
 * stopping it, and choosing a microphone and a speaker by index. Device-change events deliver the
 * full device list together with the selected device.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;
using GARTATRO.Utility;
using GARTATRO.RuntimeEditor.ModelView;

namespace XRTwin.Network {
using Network.NetworkObjects;

public interface IVoiceService {
    /// <summary>
    /// Nested in the interface, so outside code writes IVoiceService.OnInputDevicesChangedHandler.
    /// </summary>
    public delegate void                OnInputDevicesChangedHandler            (List<CommsInputDevice> p_devices, CommsInputDevice p_selectedDevice);
    event OnInputDevicesChangedHandler  OnInputDevicesChanged;

    public delegate void                OnOutputDevicesChangedHandler           (List<CommsOutputDevice> p_devices, CommsOutputDevice p_selectedDevice);
    event OnOutputDevicesChangedHandler OnOutputDevicesChanged;

    CommsInputDevice                    SelectedInputDevice                     { get; }
    List<CommsInputDevice>              InputDevices                            { get; }

    CommsOutputDevice                   SelectedOutputDevice                    { get; }
    List<CommsOutputDevice>             OutputDevices                           { get; }

    void                                Init                                    ();
    void                                Reset                                   ();

    void                                StartVoiceSession                       (CommsData p_data);
    void                                StopVoiceSession                        ();

    /// <summary>
    /// Selection is by integer index rather than by device object, with the device lists exposed
    /// alongside.
    /// </summary>
    void                                SelectMicrophone                        (int p_index);
    void                                SelectSpeaker                           (int p_index);
}

}
