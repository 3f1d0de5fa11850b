using System;
using LicenseManager.Core;

namespace LicenseManager.Tests
{
    /// <summary>
    /// Test-only licence library: CheckLicense answers with the return code and definition a test
    /// sets, as an activated machine licence. Never shipped; everything else refuses.
    /// </summary>
    internal class LicenseDouble : LicenseBase
    {
        public LicenseReturn Return = LicenseReturn.LicenseActivated;
        public LicenseDefinition Definition;

        public override LicenseName License => LicenseName.XRTwin;

        /// <summary>
        /// A definition from today - p_startDays to today + p_endDays with the given enabled tokens.
        /// </summary>
        public static LicenseDefinition Define(int p_startDays, int p_endDays, params string[] p_tokens)
        {
            DateTime l_start = DateTime.Today.AddDays(p_startDays), l_end = DateTime.Today.AddDays(p_endDays);
            var l_tokens = new Token[MAX_TOKEN_NB];
            for (int i = 0; i < p_tokens.Length; i++) l_tokens[i] = new Token(p_tokens[i], true);
            return new LicenseDefinition
            {
                StartDate = new Date(l_start.Year, l_start.Month, l_start.Day),
                EndDate = new Date(l_end.Year, l_end.Month, l_end.Day),
                TokensNumber = p_tokens.Length,
                Tokens = l_tokens,
            };
        }

        public override LicenseMode GetLicenseMode() => LicenseMode.Nodelock;
        public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_definition)
        {
            p_rc = Return;
            p_definition = Definition;
            return LicenseError.S_OK;
        }
        public override int GetExtraData(out LicenseInstallationMode p_mode, out string p_computer, out string p_user)
        {
            p_mode = LicenseInstallationMode.Activation;
            p_computer = p_user = "";
            return LicenseError.S_OK;
        }

        public override int Init(LicenseMode p_mode, LicenseExpiredCallback p_callback) => LicenseError.S_OK;
        public override int LoadConfiguration(out LicenseSettings p_settings) { p_settings = new LicenseSettings { mode = -1 }; return LicenseError.S_OK; }
        public override void Release() { }
        public override void LicenseErrorCodeToUserMessage(int p_code, out string p_message) => p_message = "refused";
        public override bool ControlLibraryChecksum() => false;
        public override int CheckLicenseAsync(CheckLicenseCallback p_callback) => LicenseError.E_FAIL;
        public override int GetFeatureList(out string p_list) { p_list = ""; return LicenseError.E_FAIL; }
        public override int VerifyGenuineOnline() => LicenseError.E_FAIL;
        public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_days) { p_days = 0; return LicenseError.E_FAIL; }
        public override int SaveProductKey(LicenseStorage p_storage, string p_key) => LicenseError.E_FAIL;
        public override int GetProductKey(out string p_key) { p_key = ""; return LicenseError.E_FAIL; }
        public override int IsProductKeyValid() => LicenseError.E_FAIL;
        public override int ActivateLicense() => LicenseError.E_FAIL;
        public override int ActivationRequestToFile(string p_file) => LicenseError.E_FAIL;
        public override int ActivateFromFile(string p_file) => LicenseError.E_FAIL;
        public override int DeactivateLicense(bool p_erase) => LicenseError.E_FAIL;
        public override int DeactivateLicenseRequestToFile(string p_file, bool p_erase) => LicenseError.E_FAIL;
        public override int SetLicenseServer(LicenseStorage p_storage, string p_server, ushort p_port) => LicenseError.E_FAIL;
        public override int DropLeaseToServer() => LicenseError.E_FAIL;
        public override int GetTOTP(string p_service, out string p_signature) { p_signature = ""; return LicenseError.E_FAIL; }
        public override int GenerateModuleSignature(string p_module, out string p_signature) { p_signature = ""; return LicenseError.E_FAIL; }
        public override int CheckModuleSignature(string p_module, string p_signature) => LicenseError.E_FAIL;
    }

    /// <summary>
    /// A validator whose service runs on the test's LicenseDouble.
    /// </summary>
    internal class DoubleValidator : LicenseValidator
    {
        public LicenseDouble Double = new LicenseDouble();
        internal override LicenseBase InstantiateWrapper() => Double;
    }
}
