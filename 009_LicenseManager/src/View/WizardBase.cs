/*
 * Drives the license wizard by wiring a LicenseController, which shows an activated license, and a
 * LicenseActivator, which collects keys, files and server details, to one LicenseValidator and its
 * licensing service. InitService stores the validator, configures both panels and subscribes to
 * StateChanged, and every state change then runs RefreshLicenseView to choose the visible panel,
 * set status visuals and messages, and push license data. Button actions from both panels call the
 * private action methods, which call the service, persist settings through LicenseServiceManager,
 * and on failure go through HandleError to log the error and refresh the messages.
 */
using System;
using LicenseManager.Core;
using UnityEngine;

namespace LicenseManager.View
{
    public class WizardBase : MonoBehaviour
    {
        #region Delegate   
        /// <summary>
        /// Action&lt;T&gt; cannot take a ref parameter, so this delegate lets WriteSettings hand
        /// the settings to a lambda that edits them in place.
        /// </summary>
        private delegate void EditSettingsDelegate(ref LicenseBase.LicenseSettings p_settings);
        #endregion

        #region Component

        [SerializeField]
        private ColorTheme          m_colorTheme = default;
        [SerializeField]
        private LicenseController   m_licenceController = default;
        [SerializeField]
        private LicenseActivator    m_licenseActivator = default;
        #endregion

        #region Properties

        /// <summary>
        /// Set by InitService; every method except Reset assumes it is non-null.
        /// </summary>
        private LicenseValidator    m_validator;
        private bool                m_isInitialized;
        #endregion

        #region Interface

        public void InitService(LicenseValidator p_validator)
        {
            if(p_validator == null)
            {
                throw new ArgumentNullException("p_validator", "[" + GetType().Name + "::InitService] Validator is null");
            }
            m_validator = p_validator;

            // InitView runs before subscribing, so both panels have their theme and viewer list
            // before any StateChanged refresh reaches them.
            InitView();

            m_validator.StateChanged += OnValidatorStateChanged;
        }

        /// <summary>
        /// Only unsubscribes; the validator reference and both panels keep their state. Before
        /// InitService it does nothing.
        /// </summary>
        public void Reset()
        {
            if(m_validator == null)
            {
                return;
            }

            m_validator.StateChanged -= OnValidatorStateChanged;
        }

        #endregion

        #region Event
        private void OnValidatorStateChanged(LicenseStatus p_status)
        {
            RefreshLicenseView();
        }

        #endregion

        #region Internal

        /// <summary>
        /// Reads the current XML settings, applies the edit and saves the whole result, so fields
        /// the lambda leaves alone keep their saved values; returns whether the save succeeded.
        /// </summary>
        private bool WriteSettings(EditSettingsDelegate p_editorFunc)
        {
            LicenseBase.LicenseSettings settings = m_validator.Service.GetXMLConfiguration();
            p_editorFunc.Invoke(ref settings);
            return LicenseServiceManager.Instance.SaveXMLSettings(settings);
        }

        private void InitView()
        {
            // An empty title leaves whatever the panels already show.
            if (!string.IsNullOrEmpty(m_validator.Title))
            {
                m_licenceController.Title = m_validator.Title;
                m_licenseActivator.Title = m_validator.Title;
            }

            m_licenceController.ForceVerification               = ForceRefresh;
            m_licenceController.DesactivateFloatingLicense       = DesactivateFloatingLicense;
            m_licenceController.DesactivateNodelockOffline       = DesactivateNodelockOffline;
            m_licenceController.DesactivateNodelockOnline        = DesactivateNodelockOnline;


            m_licenseActivator.ActivationModeDelegate            = ChangeMode;
            m_licenseActivator.CheckKeyFormat                    = CheckKeyFormat;
            m_licenseActivator.KeyDelegate                       = ActivateKey;
            m_licenseActivator.FileDelegate                      = ActivateFile;
            m_licenseActivator.ConnectionDelegate                = ActivateFloatingLicense;
            m_licenseActivator.RequestDelegate                   = GenerateActivationRequestFile;

            LicenseBase.LicenseSettings settings = m_validator.Service.GetXMLConfiguration();
            // A stored mode of -1 selects MachineOnline and saves it through ChangeMode; this
            // local copy still holds -1, but only its server and port are used below.
            if (settings.mode == -1)
            {
                ChangeMode(LicenseType.MachineOnline);
            }


            // Read after the possible ChangeMode, so the activator shows the mode now in effect.
            m_licenseActivator.SetActivationMode(m_validator.Service.LicenseMode);
            m_licenseActivator.SetServer(settings.server, settings.port.ToString());
            // The theme is a serialized field; if it is unassigned, LicenseController.Init throws
            // here.
            m_licenceController.Init(m_colorTheme);
            m_licenseActivator.Init(m_colorTheme);


            //Refresh current license state
            RefreshLicenseView();

            // Refreshing error message on the first page
            if (!m_validator.Service.IsLicenseActivated)
            {
                // Clears the messages RefreshLicenseView just set, so a product that is not
                // activated opens with no error text.
                ResetErrorDisplay();
            }

            m_isInitialized = true;
        }


        private void RefreshLicenseView()
        {
            LicenseStatus status = m_validator.Status;

            // The activator shows when the license is INCOMPLETE or in ERROR with no reason; every
            // other status shows the controller. For example, ERROR with EXPIRED keeps the
            // controller visible so the expiry can be shown.
            bool activatorDisplay = status.state == LicenseState.INCOMPLETE ||
                (status.state == LicenseState.ERROR && status.reason == LicenseReason.NONE);

            m_licenceController.Display(!activatorDisplay);
            m_licenseActivator.Display(activatorDisplay);

            // Only these state and reason pairs change the status visual; any other pair keeps the
            // previous one.
            if (status.state == LicenseState.VALID && (status.reason == LicenseReason.NONE || status.reason == LicenseReason.UNVERIFIED || status.reason == LicenseReason.MISSING_TOKEN))
            {
                m_licenceController.SetStatus(StatusConfigurator.State.NORMAL);
            }
            else if (status.state == LicenseState.ERROR && (status.reason == LicenseReason.EXPIRED || status.reason == LicenseReason.UNTRUSTED || status.reason == LicenseReason.START_INVALID || status.reason == LicenseReason.MISSING_MANDATORY))
            {
                m_licenceController.SetStatus(StatusConfigurator.State.ERROR);
            }
            else if (status.state == LicenseState.VALID && status.reason == LicenseReason.REMAINING_DAYS)
            {
                m_licenceController.SetStatus(StatusConfigurator.State.WARNING);
            }

            RefreshErrorDisplay();

            if (m_validator.Service.IsLicenseActivated)
            {
                // License data is pushed only once the license is activated.
                m_licenceController.SetLicense(m_validator.Service.LicenseDefinition, m_validator.Tokens);
            }


            // Machine types show the nodelock layout and Floating the server layout; other types
            // leave the layout unchanged.
            switch (m_validator.Service.LicenseType)
            {
                case LicenseType.MachineOnline:
                case LicenseType.MachineOffline:
                {
                    m_licenceController.DisplayMachine();
                }break;

                case LicenseType.Floating:
                {
                    m_licenceController.DisplayFloating();
                }break;
            }
        }

        private void RefreshErrorDisplay()
        {
            LicenseStatus status = m_validator.Status;

            // Evaluated for every reason so the activator below always gets the error-code text.
            bool errorMessageAvailable = TryGetErrorMessage(m_validator.Service.ErrorCode, out string message);

            switch (status.reason)
            {
                case LicenseReason.MISSING_MANDATORY:
                    m_licenceController.SetMessage("Your license is not valid", StatusConfigurator.State.ERROR);
                    

                    break;

                case LicenseReason.START_INVALID:
                    m_licenceController.SetMessage("Your license start date is after the current date", StatusConfigurator.State.ERROR);
                    break;

                case LicenseReason.EXPIRED:
                    m_licenceController.SetMessage("Your license is expired. Please update your plan", StatusConfigurator.State.ERROR);
                    break;

                case LicenseReason.UNTRUSTED:
                    m_licenceController.SetMessage("Your license required an internet connection", StatusConfigurator.State.ERROR);
                    break;

                default:
                    
                    // For reasons without fixed text, the error-code message is shown as WARNING,
                    // or as empty text with NORMAL when the code is 0.
                    m_licenceController.SetMessage(message, errorMessageAvailable ? StatusConfigurator.State.WARNING : StatusConfigurator.State.NORMAL);
                    break;
            }
            
            // The activator ignores the reason and always mirrors the error-code message.
            m_licenseActivator.SetMessage(message, errorMessageAvailable ? StatusConfigurator.State.WARNING : StatusConfigurator.State.NORMAL);
        }

        private void ResetErrorDisplay()
        {
            m_licenceController.SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
            m_licenseActivator.SetMessage(string.Empty, StatusConfigurator.State.NORMAL);
        }
        #endregion

        #region Action
        
        /// <summary>
        /// Change the licensing mode
        /// </summary>
        /// <param name="p_type">The licensing type</param>
        private void ChangeMode(LicenseType p_type)
        {

            // The old license is disposed before the service is re-initialised for the new type.
            m_validator.Service.DisposeLicense();
            m_validator.Service.Init(p_type, null);

            // Only machine types are checked synchronously here, and a failed check clears both
            // messages rather than showing an error. The chosen type is then saved as its int
            // value whether or not the check passed.
            if (p_type == LicenseType.MachineOnline || p_type == LicenseType.MachineOffline)
            {
                bool result = m_validator.Service.CheckLicense();

                if (!result)
                {
                    ResetErrorDisplay();
                }
            }

            //Write preference
            WriteSettings((ref LicenseBase.LicenseSettings p_settings) => p_settings.mode = (int)p_type);
        }

        private void DesactivateNodelockOnline()
        {
            // A successful deactivation re-initialises the service as MachineOnline, ready for a
            // new activation; on failure HandleError shows the error and the mode is left as it
            // is.
            var result = m_validator.Service.DeactivateNodelockOnlineLicense();

            HandleError(result);

            if (result)
            {
                m_validator.Service.Init(LicenseType.MachineOnline, null);
            }
        }

        private void DesactivateNodelockOffline(string p_path)
        {
            // Same flow as online deactivation, with the request written to the path chosen in the
            // controller; success also returns to MachineOnline.
            var result = m_validator.Service.DeactivateNodelockOfflineLicense(p_path);

            HandleError(result);

            if (result)
            {
                m_validator.Service.Init(LicenseType.MachineOnline, null);
            }
        }

        private void DesactivateFloatingLicense()
        {
            // Success re-initialises the service as Floating, keeping the server mode.
            var result = m_validator.Service.DeactivateFloatingLicense();

            HandleError(result);

            if (result)
            {
                m_validator.Service.Init(LicenseType.Floating, null);
            }
        }

        private void ForceRefresh()
        {
            // Only the failure path is handled here.
            var result = m_validator.Service.CheckGenuineOnline();

            HandleError(result);
        }

        private void ActivateKey(string p_key)
        {
            bool result = m_validator.Service.ActivateProduct(p_key);

            HandleError(result);
        }

        private bool CheckKeyFormat(string p_key)
        {
            // Format check only, delegated to KeyActivation; the service is not called.
            return KeyActivation.IsKeyFormatValid(p_key);
        }

        private void GenerateActivationRequestFile(string p_path, KeyActivation p_key)
        {
            // The key is saved first and the request file is generated only if that worked; either
            // failure reaches HandleError.
            var saved = m_validator.Service.SaveProductKey(p_key.Key);

            if (saved)
            {
                saved = (m_validator.Service.GenerateActivationRequest(p_path));
            }
            
            HandleError(saved);
        }

        private void ActivateFile(FileActivation p_fileActivation, KeyActivation p_key)
        {
            // Switches to MachineOffline first, which disposes the current license and saves the
            // mode, before the key is stored and the file is activated.
            ChangeMode(LicenseType.MachineOffline);

                
            bool saved = m_validator.Service.SaveProductKey(p_key.Key);

            if (saved)
            {
                saved = m_validator.Service.ActivateProduct(p_fileActivation);
            }

            HandleError(saved);
        }

        /// <summary>
        /// As async void it cannot be awaited by callers; HandleError runs once the connection
        /// attempt completes.
        /// </summary>
        private async void ActivateFloatingLicense(ServerActivation p_server)
        {
            //Check parameters validity
            if (!p_server.IsValid)
            {
                // An invalid server returns without saving, connecting or showing a message.
                return;
            }

            //Save settings
            WriteSettings((ref LicenseBase.LicenseSettings p_settings) =>
            {
                // Server and port are saved before connecting, so they persist even when
                // activation fails; the port is stored as a short.
                p_settings.server = p_server.Address;
                p_settings.port = (short)p_server.Port;
            });

            //Start connection
            var result = await m_validator.Service.ActivateProductAsync(p_server.Address, p_server.Port.ToString());

            HandleError(result);
        }

        private void HandleError(bool p_result)
        {
            // Success does nothing here; on failure the service's error text is logged and both
            // panels' messages are refreshed.
            if (!p_result)
            {
                Debug.LogError("[LicenseWizard] " + m_validator.Service.Error);

                RefreshErrorDisplay();
            }
        }

        private bool TryGetErrorMessage(int p_errorCode, out string p_errorMessage)
        {
            // Code 0 returns false with an empty message, and every other code returns true.
            // Listed codes get fixed text, some naming the support address or the title; any other
            // code, such as 7, yields "An error occured (errcode 7). Please contact" followed by
            // the support mail.
            switch (p_errorCode)
            {
                case 0:
                    p_errorMessage = string.Empty;
                    return false;

                case 2053:
                {
                    p_errorMessage = "No more license tokens available from the server, please contact your IT.";
                } break;

                case 2063:
                {
                    p_errorMessage = "Server entered does not provide license for this product, please contact your IT.";
                } break;


                case 2052:
                {
                    p_errorMessage = "Server entered is not accessible, please check network access or contact your IT.";
                } break;



                case 4097:
                {
                    p_errorMessage = "Activation key entered is in an invalid format. Please check and try again.";
                } break;

                case 20:
                {
                    p_errorMessage = $"Activation key is not recognized. Please check the key or contact " + m_validator.SupportMail + " for assistance.";
                }
                break;

                case 1052:
                {
                    p_errorMessage = $"Can't read MAC address. There are network adapters on the system that are disabled.";
                }
                break;

                case 1041:
                {
                    p_errorMessage = $"It seems that you are running " + m_validator.Title + " on a virtual machine, please contact "+m_validator.SupportMail+".";
                }
                break;

                default:
                    p_errorMessage = $"An error occured (errcode {p_errorCode}). Please contact {m_validator.SupportMail}.";
                break;
            }

            return true;
        }
        #endregion
    }
}
