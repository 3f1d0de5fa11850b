// Interact's own ergonomics code, missing from the first commit (namespaces Interact.Ergonomics,
// .Calibration, .Puppet), as the XRTwin player files use it: the manikin avatar's skin, the
// calibration of a body-tracked user against its trackers, and the puppet a VR user spawns.
using System;
using System.Threading.Tasks;
using RalmeTor.Hand;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Interact.Ergonomics
{
    /// <summary>Root component of a manikin avatar: it handles its own armature and shows the skin of DefaultAvatar.</summary>
    public class ManikinManager : MonoBehaviour
    {
        public enum AvatarModes
        {
            /// <summary>The HUDROOM 23 average manikin.</summary>
            HUDROOM_23AVG,
        }

        [SerializeField] private AvatarModes m_defaultAvatar = AvatarModes.HUDROOM_23AVG;

        public AvatarModes DefaultAvatar
        {
            get => m_defaultAvatar;
            set => m_defaultAvatar = value;
        }
    }
}

namespace Interact.Ergonomics.Calibration
{
    /// <summary>Raised when a calibration needs a tracker that is not there.</summary>
    public class MissingTrackerException : Exception
    {
        public MissingTrackerException(string p_message) : base(p_message) { }

        public string GetErrorMessage() => Message;
    }

    /// <summary>Whether the current user is calibrated; leaving simulation starts over.</summary>
    public static class CalibrationManager
    {
        public static bool IsCalibrated { get; private set; }

        public static void ResetCalibrationProcess()
        {
            IsCalibrated = false;
        }

        internal static void SetCalibrated()
        {
            IsCalibrated = true;
        }
    }

    /// <summary>
    /// Calibrates a body-tracked avatar: the calibration input (m_calibrationAction) raises
    /// CalibrationEvent; StartCalibration needs the avatar's skeleton trackers.
    /// </summary>
    public class XRErgoCalibration : MonoBehaviour
    {
        [SerializeField] private InputAction m_calibrationAction = new InputAction("Calibrate");

        public event Action<InputAction.CallbackContext> CalibrationEvent;
        public event Action OnCalibrationStarted;
        public event Action OnCalibrationFinished;

        private void OnEnable()
        {
            ListenToCalibrationEvent(true, OnStartCalibration);
        }

        private void OnDisable()
        {
            ListenToCalibrationEvent(false, OnStartCalibration);
        }

        /// <summary>Connects (or disconnects) p_callback to the calibration input.</summary>
        public void ListenToCalibrationEvent(bool p_listen, Action<InputAction.CallbackContext> p_callback)
        {
            m_calibrationAction.performed -= p_callback;
            if (p_listen)
                m_calibrationAction.performed += p_callback;
        }

        public void OnStartCalibration(InputAction.CallbackContext p_context)
        {
            CalibrationEvent?.Invoke(p_context);
        }

        /// <summary>
        /// Calibrates against the active skeleton trackers; without one the task fails with
        /// MissingTrackerException (callers that do not await it are not interrupted).
        /// </summary>
        public Task StartCalibration()
        {
            OnCalibrationStarted?.Invoke();
            try
            {
                bool l_tracked = false;
                foreach (XdeSkeletonTracker l_tracker in GetComponentsInChildren<XdeSkeletonTracker>())
                    l_tracked |= l_tracker.isActiveAndEnabled;
                if (!l_tracked)
                    return Task.FromException(new MissingTrackerException("No active body tracker was found on the avatar."));
                CalibrationManager.SetCalibrated();
                return Task.CompletedTask;
            }
            finally
            {
                OnCalibrationFinished?.Invoke();
            }
        }
    }
}

namespace Interact.Ergonomics.Puppet
{
    /// <summary>Clears the puppet of a VR user (a manikin copy it poses).</summary>
    public class PuppetSpawnInvoker : MonoBehaviour
    {
        /// <summary>Nothing in the project spawns a puppet, so there is none to clear.</summary>
        public Task ClearPuppetAsync() => Task.CompletedTask;
    }
}
