/*
 * Declares the contract for one license that LicenseService implements and LicenseServiceManager
 * keeps by LicenseName: initialize it for a LicenseType, activate it by key, file or server,
 * deactivate it, check it and query its details. Operations report success as a bool and leave the
 * reason in Error and ErrorCode. Status changes reach callers through the three events. In
 * LicenseService, LicenseState and LicenseDefinition are read from the library only by
 * CheckLicense or CheckLicenseAsync, so a check has to run before the validity flags mean
 * anything.
 */
using System;
using System.Threading.Tasks;
using LicenseManager.View;

namespace LicenseManager.Core
{
    /// <summary>
    /// Get a function to be callback when component is initializing bad
    /// </summary>
    internal interface ILicenseService
    {
        event Action ProductActivated;
        event Action InitWithConfigFailed;
        event Action StatusChanged;

        /// <summary>
        /// In LicenseService, valid also needs the mandatory tokens, while activated also accepts
        /// the LicenseActivatedButInvalid state, so a license can be activated without being valid.
        /// </summary>
        bool IsLicenseValid { get; }
        bool IsLicenseActivated { get; }

        string LicenseName { get; }

        LicenseBase.LicenseReturn  LicenseState { get; }
        LicenseBase.LicenseDefinition LicenseDefinition { get; }
        LicenseBase.LicenseMode LicenseMode { get; }
        LicenseType LicenseType { get; }

        /// <summary>
        /// Set when an operation fails and reset at the start of most operations, so read it right
        /// after a false return.
        /// </summary>
        string Error { get; }
        int ErrorCode { get; }

        //----------------------
        // Basic
        //----------------------
        void Init(LicenseType p_licenseType, LicenseBase.LicenseExpiredCallback p_callback = null);
        bool ControlLibraryChecksum();

        //----------------------
        // License activation
        //----------------------
        bool             ActivateProduct(string p_productKey);
        bool             ActivateProduct(FileActivation p_fileActivation);
        /// <summary>
        /// In LicenseService this completes only after the license check that follows setting the
        /// server.
        /// </summary>
        Task<bool>       ActivateProductAsync(string p_server, string p_port);
        bool             SaveProductKey(string p_productKey);
        bool             GenerateActivationRequest(string p_path);

        //----------------------
        // License deactivation
        //----------------------
        bool DeactivateNodelockOnlineLicense();
        bool DeactivateNodelockOfflineLicense(string p_path);
        bool DeactivateFloatingLicense();

        //----------------------
        // License handling
        //----------------------
        bool                  DropLease();
        void                  DisposeLicense();
        bool                  CheckLicense();
        Task<bool>            CheckLicenseAsync();
        bool                  VerifyGenuineOnline();
        bool                  CheckGenuineOnline();
        LicenseBase.LicenseSettings GetXMLConfiguration();

        bool                  GetTOTP(string p_service, out string p_signature);
        bool                  GenerateModuleSignature(string p_modulePath, out string p_signature);
        bool                  CheckModuleSignature(string p_modulePath, string p_signature);
        
        License               ReadLicense();

        string                GetLicenseKey();
        LicenseBase.LicenseMode     GetLicenseMode();
        LicenseType           GetLicenseType();

        bool                  GetTimeValidityString(out string p_startDate, out string p_endDate, out string p_remainingDays);
        string                GetLicenseInfo();
        bool                  CheckToken(string p_token);
    }
}
