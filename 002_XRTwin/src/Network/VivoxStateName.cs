/*
 * Declares the states a Vivox voice connection can be in, as a plain enum with no behaviour.
 */
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Vivox;
using UI;
using XRTwin;
using Unity.Netcode;
using XRTwin.Network;

namespace XRTwin.Network
{
    public enum VivoxStateName
    {
        IDLE,
        INITIALIZING,
        LOGGING_IN,
        LOGGING_OUT,
        JOINING_CHANNEL,
        LEAVING_CHANNEL,
        READY_TO_TALK,
        TRY_RECONNECTING,
        ERROR,
        /// <summary>
        /// These follow ERROR, so their implicit integer values are 9 and 10.
        /// </summary>
        WAIT_AFTER_LOGIN,
        WAIT_AFTER_LOGOUT,
    }
}
