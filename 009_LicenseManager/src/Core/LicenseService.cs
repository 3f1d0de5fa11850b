/*
 * Implements ILicenseService over one LicenseBase, turning its integer result codes into bool
 * returns plus the Error and ErrorCode pair. Most public calls clear the error first and call into
 * LicenseBase; on a nonzero code they pass it to SetErrorMessage, which fetches a message, logs it
 * and stores it. CheckLicense and CheckLicenseAsync are the only paths that read LicenseState and
 * LicenseDefinition from the library. Both refresh LicenseMode first and then derive LicenseType
 * from it through SetLicenseType. DisposeLicense resets everything to the constructor's starting
 * values, and the async paths post their events to the context captured at construction.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseManager.Core
{
    internal partial class LicenseService : ILicenseService
    {
        /// <summary>
        /// ActivateProductAsync and CheckLicenseAsync call Post on this without a null check, so
        /// the service must be constructed where SynchronizationContext.Current is set for those
        /// paths to raise their events.
        /// </summary>
        private           SynchronizationContext m_mainThreadContext;
        public event Action ProductActivated;
        public event Action InitWithConfigFailed;
        public event Action StatusChanged;

        private readonly LicenseBase m_licenseBase;

        public string LicenseName => m_licenseBase.License.ToString();
        public bool   IsInitialized { get; private set; }

        public LicenseBase.LicenseReturn LicenseState { get; private set; }
        public LicenseBase.LicenseMode   LicenseMode  { get; private set; }
        public LicenseBase.LicenseDefinition LicenseDefinition { get; private set; }
        public LicenseType               LicenseType  { get; private set; }

        /// <summary>
        /// Valid needs a non-negative native return code and a defined type, since Undefined is -1,
        /// and the mandatory tokens of the requirement, if one was given.
        /// </summary>
        public bool IsLicenseValid     => (int)LicenseState >= 0    && (int)LicenseType >= 0 && HasMandatoryTokens;
        /// <summary>
        /// Both this and IsLicenseValid stay false while LicenseType is Undefined (-1).
        /// </summary>
        public bool IsLicenseActivated => (int)LicenseType >= 0 && ((int)LicenseState >= 0 || LicenseState == LicenseBase.LicenseReturn.LicenseActivatedButInvalid); 

        public string Error     { get; private set; }
        public int    ErrorCode { get; private set; }

        internal LicenseService(LicenseBase p_licenseBase)
        {
            m_mainThreadContext = SynchronizationContext.Current;
            m_licenseBase = p_licenseBase;
            // Starting as Error and Undefined keeps both validity flags false until a check
            // succeeds. DisposeLicense restores the same values.
            LicenseState = LicenseBase.LicenseReturn.Error;
            LicenseType = LicenseType.Undefined;
            IsInitialized = false;
        }
        
        public void Init(LicenseType p_type, LicenseBase.LicenseExpiredCallback p_callback = null)
        {
            // Floating maps to Server mode, Undefined to UnknownLicense, and both machine types to
            // Nodelock. For example, MachineOffline starts the library in Nodelock mode, and
            // SetLicenseType later tells online from offline by the stored installation type.
            int l_errCode =  m_licenseBase.Init(
                p_type == LicenseType.Floating  ? LicenseBase.LicenseMode.Server : 
                p_type == LicenseType.Undefined ? LicenseBase.LicenseMode.UnknownLicense : LicenseBase.LicenseMode.Nodelock, p_callback);

            // Error isn't cleared beforehand. On failure, LicenseType and IsInitialized keep their
            // previous values.
            if (l_errCode == LicenseError.S_OK)
            {
                LicenseType = p_type;
                IsInitialized = true;
            }
            else
            {
                SetErrorMessage(l_errCode);
            }
        }

        public bool ControlLibraryChecksum()
        {
            bool l_result = m_licenseBase.ControlLibraryChecksum();
            // Only Error is set here; ErrorCode keeps whatever the last call left in it.
            if (!l_result) Error = "Something went wrong with license DLL. Please contact support.";
            return l_result;
        }
        
        //----------------------
        // License activation
        //----------------------
        public bool ActivateProduct(string p_productKey)
        {
            ClearErrorMessage();
            KeyActivation l_keyActivation = new KeyActivation(p_productKey);

            if (!l_keyActivation.IsValid)
            {
                Error = "Error: Invalid product key format.";
                ErrorCode = ServiceError.LS_E_BAD_KEY_FORMAT;
                return false;
            }
            
            // The key is stored in System storage before activation. When this fails,
            // SaveProductKey has already set Error and ErrorCode.
            if (!SaveProductKey(l_keyActivation.Key)) return false;

            int l_errCode = m_licenseBase.ActivateLicense();
            
            if (l_errCode == LicenseError.S_OK)
            {
                // Raised as soon as activation succeeds and before the check, so handlers run even
                // when the following CheckLicense returns false.
                ProductActivated?.Invoke();
                return CheckLicense();
            }

            SetErrorMessage(l_errCode);
            return false;
        }

        public bool ActivateProduct(FileActivation p_fileActivation)
        {
            ClearErrorMessage();
            if (p_fileActivation.IsValid)
            {
                int l_errCode = m_licenseBase.ActivateFromFile(p_fileActivation.Path);
                
                if (l_errCode == LicenseError.S_OK)
                {
                    ProductActivated?.Invoke();
                    return CheckLicense();
                }
                
                SetErrorMessage(l_errCode);
                return false;
            }
            
            // A bad path sets only Error, so ErrorCode stays 0 from the clear above.
            Error = $"Installation failed - Given path is not valid.\n{p_fileActivation.Path}";

            return false;
        }

        public async Task<bool> ActivateProductAsync(string p_server, string p_port)
        {
            ClearErrorMessage();
            ServerActivation l_serverActivation = new ServerActivation(p_server, p_port);

            // First set the license server to make sure the license is activated through network, then set the network on
            if (l_serverActivation.IsValid)
            {
                // The server goes to User storage, while SaveProductKey stores keys in System
                // storage.
                int l_result = m_licenseBase.SetLicenseServer(LicenseBase.LicenseStorage.User, 
                    l_serverActivation.Address, l_serverActivation.Port);

                if (l_result == LicenseError.S_OK)
                {
                    // Posted rather than invoked. If this runs on the captured context, the
                    // handlers run only after CheckLicenseAsync has been started.
                    m_mainThreadContext.Post(_ => { ProductActivated?.Invoke(); }, null);
                    return await CheckLicenseAsync();
                }
                
                SetErrorMessage(l_result);
            }
            else
            {
                // An address or port that fails ServerActivation's check is reported as 2067 (2048
                // + 19) without calling SetLicenseServer.
                SetErrorMessage(LicenseError.TF_E_BAD_HOST_ADDRESS);
            }

            return false;
        }

        public bool SaveProductKey(string p_productKey)
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.SaveProductKey(LicenseBase.LicenseStorage.System, p_productKey);
            if (l_errCode == LicenseError.S_OK) 
                return true;
            SetErrorMessage(l_errCode);
            return false;
        }

        public bool GenerateActivationRequest(string p_generatedFilePath)
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.ActivationRequestToFile(p_generatedFilePath);
            if (l_errCode == LicenseError.S_OK) 
                return true;
            SetErrorMessage(l_errCode);
            return false;
        }
        
        //----------------------
        // License deactivation
        //----------------------
        public bool DeactivateNodelockOnlineLicense()
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.DeactivateLicense(true);
            if (l_errCode == LicenseError.S_OK)
            {
                // Local state is reset only after a successful deactivation. On failure the
                // license stays as it was, and the call can be retried.
                DisposeLicense();
                return true;
            }
            SetErrorMessage(l_errCode);
            return false;
        }

        public bool DeactivateNodelockOfflineLicense(string p_generatedFilePath)
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.DeactivateLicenseRequestToFile(p_generatedFilePath, true);
            if (l_errCode == LicenseError.S_OK)
            {
                DisposeLicense();
                return true;
            }
            SetErrorMessage(l_errCode);
            return false;
        }

        public bool DeactivateFloatingLicense()
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.DropLeaseToServer();
            if (l_errCode == LicenseError.S_OK)
            {
                DisposeLicense();
                return true;
            }
            SetErrorMessage(l_errCode);
            return false;
        }

        //----------------------
        // License handling
        //----------------------
        public bool DropLease()
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.DropLeaseToServer();
            if (l_errCode == LicenseError.S_OK) return true;
            SetErrorMessage(l_errCode);
            return false;
        }

        public void DisposeLicense()
        {
            ClearErrorMessage();
            // The floating lease is dropped before Release. A failed drop only sets Error and does
            // not stop the reset.
            if (LicenseType == LicenseType.Floating) DropLease();
            m_licenseBase.Release();
            LicenseState = LicenseBase.LicenseReturn.Error;
            LicenseDefinition = default(LicenseBase.LicenseDefinition);
            LicenseType = LicenseType.Undefined;
            // Re-read from the library after Release rather than set to a fixed value.
            LicenseMode = GetLicenseMode();
            IsInitialized = false;
            // Raised synchronously on the calling thread, unlike the posted events of the async
            // paths.
            StatusChanged?.Invoke();
        }

        public LicenseBase.LicenseMode GetLicenseMode()
        {
            return m_licenseBase.GetLicenseMode();
        }

        /// <summary>
        /// Relies on LicenseMode having been refreshed by the caller, as both checks do first.
        /// Returns false only when the Nodelock extra data can't be read. Any mode other than
        /// Server or Nodelock gives Undefined but still returns true.
        /// </summary>
        private bool SetLicenseType()
        {
            // License.type available only when using license file
            if (LicenseMode == LicenseBase.LicenseMode.Server)
            {
                LicenseType = LicenseType.Floating;
            }
            else if (LicenseMode == LicenseBase.LicenseMode.Nodelock)
            {
                // Only the installation type is used: Activation gives MachineOnline, and any
                // other value gives MachineOffline.
                int l_errCode = m_licenseBase.GetExtraData(out var l_installationType,
                    out var _, out var _);
                if (l_errCode == 0)
                    LicenseType = l_installationType == LicenseBase.LicenseInstallationMode.Activation ?
                        LicenseType.MachineOnline : LicenseType.MachineOffline;
                else
                {
                    LicenseType = LicenseType.Undefined;
                    SetErrorMessage(l_errCode);
                    LogFile.WriteError(Error);
                    return false;
                }
            }
            else
            {
                LicenseType = LicenseType.Undefined;
            }

            return true;
        }

        public bool CheckLicense()
        {
            ClearErrorMessage();
            LicenseMode = GetLicenseMode();

            int l_errCode = m_licenseBase.CheckLicense(out var l_state ,out var l_def);
            // Stored even when the check fails, so IsLicenseValid always reflects the latest
            // library answer.
            LicenseState = l_state;
            LicenseDefinition = l_def;

            if (l_errCode == LicenseError.S_OK)
            {
                // A successful check can still return false when the type can't be resolved; the
                // error is then the one set by SetLicenseType.
                var l_result = SetLicenseType();
                StatusChanged?.Invoke();
                return l_result;
            }
            
            // The type is updated on failure too. SetErrorMessage runs after it, so the check's
            // own code overwrites any error SetLicenseType set.
            SetLicenseType();
            SetErrorMessage(l_errCode);
            StatusChanged?.Invoke();
            return false;
        }

        /// <summary>
        /// Check License Definition to make sure it is OK
        /// License mode must have been instantiated first
        /// If bad, will try to enhance license mode checking
        /// </summary>
        public Task<bool> CheckLicenseAsync()
        {
            ClearErrorMessage();
            LicenseMode = GetLicenseMode();

            TaskCompletionSource<bool> l_tcs = new TaskCompletionSource<bool>();

            // The callback sets the properties on whatever thread the library calls it from. Only
            // StatusChanged is moved to the captured context, and only after the task result is
            // set, so awaiting code may resume before the handlers run.
            int l_errCode = m_licenseBase.CheckLicenseAsync((p_errorCode, p_rc, p_licendeDefinition) =>
            {
                LicenseState = p_rc;
                LicenseDefinition = p_licendeDefinition;

                if (p_errorCode == LicenseError.S_OK)
                {
                    var l_result = SetLicenseType();
                    l_tcs.TrySetResult(l_result);
                    m_mainThreadContext.Post(_ => { StatusChanged?.Invoke(); }, null);
                }
                else
                {
                    SetLicenseType();
                    SetErrorMessage(p_errorCode);
                    l_tcs.TrySetResult(false);
                    m_mainThreadContext.Post(_ => { StatusChanged?.Invoke(); }, null);
                }
            });

            // If the call can't be started, the task completes with false at once and
            // StatusChanged isn't raised. TrySetResult keeps a late callback from throwing.
            if (l_errCode != LicenseError.S_OK)
            {
                SetErrorMessage(l_errCode);
                l_tcs.TrySetResult(false);
            }

            return l_tcs.Task;
        }

        public bool CheckGenuineOnline()
        {
            // The && short-circuits, so CheckLicense runs only after online verification succeeds.
            return VerifyGenuineOnline() && CheckLicense();
        }

        public bool VerifyGenuineOnline()
        {
            ClearErrorMessage();

            // Only MachineOnline licenses are verified. Other types get code 8 without a library
            // call, so LicenseType must already be set by Init or a check.
            if (LicenseType != LicenseType.MachineOnline)
            {
                SetErrorMessage(LicenseError.LS_E_LICENSE_MODE_NOT_NODELOCK);
                return false;
            }

            int l_errCode = m_licenseBase.VerifyGenuineOnline();

            if (l_errCode == LicenseError.S_OK) 
                return true;
            
            SetErrorMessage(l_errCode);
            return false;
        }

        public LicenseBase.LicenseSettings GetXMLConfiguration()
        {
            // There is no ClearErrorMessage here, and the returned settings don't show failure. An
            // Error left by an earlier call can't be told apart from one set by this load.
            var l_returnedValue = default(LicenseBase.LicenseSettings);
            var l_errCode = m_licenseBase.LoadConfiguration(out l_returnedValue);
            if (l_errCode != LicenseError.S_OK)
            {
                SetErrorMessage(l_errCode);
            }

            return l_returnedValue;
        }

        public bool GetTOTP(string p_service, out string p_signature)
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.GetTOTP(p_service, out p_signature);
            return HandleErrorCode(l_errCode);
        }

        public bool GenerateModuleSignature(string p_modulePath, out string p_signature)
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.GenerateModuleSignature(p_modulePath, out p_signature);
            return HandleErrorCode(l_errCode);
        }

        public bool CheckModuleSignature(string p_modulePath, string p_signature)
        {
            ClearErrorMessage();
            int l_errCode = m_licenseBase.CheckModuleSignature(p_modulePath, p_signature);
            return HandleErrorCode(l_errCode);
        }

        public License ReadLicense()
        {
            // Null means the license is invalid. CreateLicense can still return a License with
            // null parts if building it throws.
            return IsLicenseValid ? CreateLicense() : null;
        }

        private License CreateLicense()
        {
            try
            {
                Customer l_customer = new Customer(
                    LicenseDefinition.CustomerName, LicenseDefinition.CustomerEmail, LicenseDefinition.CustomerCompany,
                    LicenseDefinition.CustomerSite, LicenseDefinition.CustomerPhone);
                // Only the names of enabled tokens are passed on. The query is deferred, so the
                // filter runs when the result is enumerated.
                var l_tokens =
                    from t in LicenseDefinition.Tokens
                    where t.Enabled
                    select t.Name;
                // Dates keep only year, month and day. The expiry is moved 23.984 hours into its
                // end day, to 23:59:02.4, so the whole last day counts.
                DateTime l_issueDate = new DateTime(LicenseDefinition.StartDate.Year, LicenseDefinition.StartDate.Month,
                    LicenseDefinition.StartDate.Day);
                DateTime l_expiryDate = new DateTime(LicenseDefinition.EndDate.Year, LicenseDefinition.EndDate.Month,
                    LicenseDefinition.EndDate.Day).AddHours(23.984);
                ValidityTime l_validityTime = new ValidityTime(l_issueDate, l_expiryDate);
                return new License(l_customer, l_validityTime, l_tokens);
            }
            catch (Exception e)
            {
                // Any exception, such as a date component the DateTime constructor rejects, is
                // recorded as code -1 and logged.
                SetErrorMessage(-1);
                LogFile.WriteException("NewLicenseService", e, nameof(CreateLicense));
                return new License(null, null, null);
            }
        }
    
        public string GetLicenseKey()
        {
            int l_errCode = m_licenseBase.GetProductKey(out string l_productKey);
            if (l_errCode == LicenseError.S_OK) 
                return l_productKey;
            SetErrorMessage(l_errCode);
            // An empty string means the key couldn't be read. Because the error isn't cleared
            // first, ErrorCode is only meaningful after a failure.
            return String.Empty;
        }

        [Obsolete("You can directly get LicenseType property instead")]
        public LicenseType GetLicenseType()
        {
            return LicenseType;
        }

        /// <summary>
        /// Shared by GetTOTP and the two module signature calls: returns true for S_OK, otherwise
        /// records the error.
        /// </summary>
        private bool HandleErrorCode(int p_errorCode)
        {
            if (p_errorCode == LicenseError.S_OK)
                return true;

            SetErrorMessage(p_errorCode);
            return false;

        }

        private void SetErrorMessage(int p_errorCode)
        {
            // The text comes from the library's code-to-message mapping, and the log line adds the
            // current stack trace. Error then reads like "Error 1028: <message>".
            m_licenseBase.LicenseErrorCodeToUserMessage(p_errorCode, out string l_errorMessage);
            LogFile.WriteError($"{l_errorMessage} (errcode {p_errorCode})\n{Environment.StackTrace}");
            Error = $"Error {p_errorCode}: " + l_errorMessage;
            ErrorCode = p_errorCode;
        }

        private void ClearErrorMessage()
        {
            Error = string.Empty;
            ErrorCode = 0;
        }
    }
}
