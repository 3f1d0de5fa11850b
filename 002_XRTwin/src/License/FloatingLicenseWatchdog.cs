/*
 * Shuts the application down after a configured number of hours of floating license use, unless
 * the user chooses to keep the session. Init reads the duration in hours from the current user's
 * registry. It then starts a one-shot System.Threading.Timer whenever the license is valid with
 * IsServerLicense set, and stops the timer when it leaves that state. When the timer fires, its
 * callback is posted to the captured main-thread context, which opens a warning dialog and a
 * realtime countdown coroutine. Keeping the session re-arms the timer, while quitting or letting
 * the countdown reach zero calls Application.Quit.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace XRTwin.License
{
    public class FloatingLicenseWatchdog : MonoBehaviour
    {
        #region Serialized fields

        [Header("References")]
        [SerializeField]
        private XRApplication m_application = null;

        /// <summary>
        /// Rounded to whole seconds in OnWatchdogFired; with zero or less the countdown loop is
        /// skipped and the application quits without waiting.
        /// </summary>
        [Tooltip("Seconds the user has to respond before the app shuts down")]
        [SerializeField]
        private float m_warningCountdownSeconds = 60f;

        #endregion

        #region Private fields

        /// <summary>
        /// Opened under HKEY_CURRENT_USER; the value is read as a number of hours, so "1.5" gives a
        /// 90 minute session.
        /// </summary>
        private const string REGISTRY_SUBKEY   = @"SOFTWARE\ZENRENIX\XRTwin";
        private const string REGISTRY_VALUE    = "SessionDuration";

        /// <summary>
        /// Overwritten with the registry value in Init before any timer can be created, so this
        /// initial value never drives the timer.
        /// </summary>
        private float m_sessionDuration = 0.02f;

        /// <summary>
        /// Set only after a successful registry read and subscription, so Reset and
        /// OnApplicationQuit skip cleanup when Init returned early.
        /// </summary>
        private bool m_initialized;
        private System.Threading.Timer m_watchdogTimer;
        /// <summary>
        /// Captured in Awake on Unity's main thread so the thread-pool timer callback can post its
        /// work back there.
        /// </summary>
        private SynchronizationContext m_mainThreadContext;
        private Coroutine m_countdownCoroutine;
        /// <summary>
        /// Guards the warning dialog: whichever of Keep Session, Quit Now or countdown expiry runs
        /// first sets it, and the other two then return without acting.
        /// </summary>
        private bool m_warningHandled;

        #endregion

        #region MonoBehaviour

        private void Awake()    => Init();
        private void OnDestroy() => Reset();

        private void OnApplicationQuit() {
            if (m_initialized)
                StopWatchdog();
        }

        #endregion

        #region Init / Reset

        private void Init()
        {
            // Read here, on the main thread, because the timer callback later needs it to get back
            // onto that thread.
            m_mainThreadContext = SynchronizationContext.Current;

            // A missing, unparsable or non-positive value leaves the watchdog disabled: no
            // subscription is made and m_initialized stays false.
            if (!TryReadSessionDuration(out float l_duration))
                return;

            m_sessionDuration = l_duration;

            // Check on start — floating license should always just be enabled
            OnLicenseStateChanged(m_application.License.Status);
            // The current status is applied directly, so a license that is already valid starts
            // the timer without waiting for a StateChanged event.
            m_application.License.StateChanged += OnLicenseStateChanged;
            m_initialized = true;
        }

        private bool TryReadSessionDuration(out float p_sessionDuration)
        {
            p_sessionDuration = 0f;

            try
            {
                // OpenSubKey returns null when the key is absent, which the null-conditional below
                // turns into a missing value and a false result.
                using (Microsoft.Win32.RegistryKey l_key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_SUBKEY))
                {
                    object l_rawValue = l_key?.GetValue(REGISTRY_VALUE);
                    if (l_rawValue == null) return false;

                    // Parsed with the invariant culture so a dot is the decimal separator whatever
                    // the machine's locale; "2" gives 2 hours, while "0" or "-1" fails the
                    // positive check.
                    if (float.TryParse(
                            l_rawValue.ToString(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out float l_parsed) && l_parsed > 0f)
                    {
                        p_sessionDuration = l_parsed;
                        return true;
                    }

                    Debug.LogWarning($"[{nameof(FloatingLicenseWatchdog)}] Registry value '{REGISTRY_VALUE}' ('{l_rawValue}') is not a valid positive number of hours. Watchdog disabled.");
                    return false;
                }
            }
            catch (Exception l_ex)
            {
                // Any exception from opening or reading the key disables the watchdog instead of
                // escaping Awake.
                Debug.LogWarning($"[FloatingLicenseWatchdog] Failed to read registry value '{REGISTRY_VALUE}': {l_ex.Message}. Watchdog disabled.");
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes before stopping, so a later state change cannot restart a timer on a
        /// destroyed component.
        /// </summary>
        private void Reset()
        {
            if (!m_initialized) return;
            m_application.License.StateChanged -= OnLicenseStateChanged;
            StopWatchdog();
        }

        #endregion

        #region Watchdog

        private void OnLicenseStateChanged(LicenseManager.LicenseStatus p_status)
        {
            // Any other state, or a valid license without IsServerLicense, stops the timer and any
            // countdown in progress.
            bool l_shouldRun = p_status.state == LicenseManager.LicenseState.Valid
                            && m_application.License.IsServerLicense;

            if (l_shouldRun)
                StartWatchdog();
            else
                StopWatchdog();
        }

        private void StartWatchdog()
        {
            // Disposes any earlier timer first, so a restart such as the one from Keep Session
            // leaves one pending expiry and begins the full duration again.
            StopWatchdog();

            // System.Threading.Timer fires on a ThreadPool thread.
            // We marshal back to Unity's main thread via SynchronizationContext.
            m_watchdogTimer = new System.Threading.Timer(
                _ => m_mainThreadContext.Post(_ => OnWatchdogFired(), null),
                null,
                TimeSpan.FromHours(m_sessionDuration),
                System.Threading.Timeout.InfiniteTimeSpan // fire once only
            );

            Debug.Log($"[{nameof(FloatingLicenseWatchdog)}] Watchdog started. " +
                      $"Session will expire in {m_sessionDuration}h.");
        }

        private void StopWatchdog()
        {
            // Also cancels a running countdown, so a license that stops qualifying while the
            // warning is open no longer quits on countdown expiry.
            m_watchdogTimer?.Dispose();
            m_watchdogTimer = null;

            if (m_countdownCoroutine != null)
            {
                StopCoroutine(m_countdownCoroutine);
                m_countdownCoroutine = null;
            }
        }

        /// <summary>
        /// Runs on the main thread through the posted timer callback, which lets it create UI and
        /// start coroutines.
        /// </summary>
        private void OnWatchdogFired()
        {
            // Reset for each new warning, because the choice made in a previous dialog left it
            // set.
            m_warningHandled = false;

            // With the default of 60, the dialog starts at 60 seconds and counts down by one each
            // second.
            int totalSeconds = Mathf.RoundToInt(m_warningCountdownSeconds);

            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow("warning");
            l_dialog.HeaderText = "Floating License — Session Timeout";

            WarningDialog l_dialogContent = l_dialog.GetDialogContent<WarningDialog>().FirstOrDefault();

            Sprite? l_icon = m_application.IconLibrary.FetchDialog("warning").icon;
            // The initial text shows the full countdown; the coroutine then replaces SecondText
            // every second.
            l_dialogContent.Init(l_icon,
                "Keep Session",
                "Quit Now",
                $"Your floating license session has been active for {m_sessionDuration} hour{(m_sessionDuration != 1 ? "s" : string.Empty)}.",
                BuildCountdownMessage(totalSeconds));

            // Wire buttons before starting countdown so interaction works immediately
            l_dialogContent.Accepted += (_) =>
            {
                if (m_warningHandled) return;
                m_warningHandled = true;

                if (m_countdownCoroutine != null)
                {
                    StopCoroutine(m_countdownCoroutine);
                    m_countdownCoroutine = null;
                }

                // Re-arms the timer for another full m_sessionDuration hours.
                StartWatchdog();
                Debug.Log($"[{nameof(FloatingLicenseWatchdog)}] User kept session. Watchdog restarted for another {m_sessionDuration}h.");
            };

            l_dialogContent.Rejected += (_) =>
            {
                if (m_warningHandled) return;
                m_warningHandled = true;

                if (m_countdownCoroutine != null)
                {
                    StopCoroutine(m_countdownCoroutine);
                    m_countdownCoroutine = null;
                }

                ShutdownApplication();
            };

            // Stored so the button handlers and StopWatchdog can stop it.
            m_countdownCoroutine = StartCoroutine(
                CountdownCoroutine(l_dialog, l_dialogContent, totalSeconds));
        }

        private IEnumerator CountdownCoroutine(
            Dialog p_dialog,
            WarningDialog p_warningDialog,
            int p_totalSeconds)
        {
            int l_remaining = p_totalSeconds;

            while (l_remaining > 0)
            {
                // A realtime wait, so the countdown still advances when Time.timeScale is 0 or
                // slowed.
                yield return new WaitForSecondsRealtime(1f);

                // Starting from 60, the text shows 59 after the first second and 0 after the
                // sixtieth, when the loop ends.
                l_remaining--;

                // Only update the text if the dialog is still open
                if (p_warningDialog != null)
                    p_warningDialog.SecondText = BuildCountdownMessage(l_remaining);
            }

            // Cleared before the handled check, so a later StopWatchdog does not try to stop a
            // finished coroutine.
            m_countdownCoroutine = null;

            // If a button has already handled the warning, the countdown does nothing further.
            if (m_warningHandled) yield break;
            m_warningHandled = true;

            // Close dialog
            if (p_dialog != null)
                p_dialog.Close();

            ShutdownApplication();
        }

        private void ShutdownApplication()
        {
            Debug.Log($"[{nameof(FloatingLicenseWatchdog)}] Session timeout reached. Shutting down.");
            Application.Quit();
        }
        /// <summary>
        /// Pluralises on the count: 1 gives "1 second", while 0 or 2 give "seconds".
        /// </summary>
        private static string BuildCountdownMessage(int p_seconds) =>
            $"The application will shut down in {p_seconds} second{(p_seconds != 1 ? "s" : string.Empty)} unless you click \"Keep Session\".";

        #endregion
    }
}
