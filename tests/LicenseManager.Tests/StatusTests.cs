using LicenseManager.Core;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// LicenseValidator.ComputeStatus on licences only the test's LicenseDouble supplies: dates,
    /// trust and tokens, in the validator's order (CORE mandatory, EXTRA optional, 30-day warning).
    /// </summary>
    public class StatusTests
    {
        [Theory]
        [InlineData(-100, -2, (int)LicenseBase.LicenseReturn.LicenseActivated, "CORE,EXTRA", LicenseState.ERROR, LicenseReason.EXPIRED)]
        [InlineData(2, 100, (int)LicenseBase.LicenseReturn.LicenseActivated, "CORE,EXTRA", LicenseState.ERROR, LicenseReason.START_INVALID)]
        [InlineData(-10, 100, (int)LicenseBase.LicenseReturn.LicenseActivatedButInvalid, "CORE,EXTRA", LicenseState.ERROR, LicenseReason.UNTRUSTED)]
        [InlineData(-10, 100, (int)LicenseBase.LicenseReturn.LicenseActivated, "EXTRA", LicenseState.ERROR, LicenseReason.MISSING_MANDATORY)]
        [InlineData(-10, 100, (int)LicenseBase.LicenseReturn.LicenseActivatedButWarning, "CORE,EXTRA", LicenseState.VALID, LicenseReason.UNVERIFIED)]
        [InlineData(-10, 10, (int)LicenseBase.LicenseReturn.LicenseActivated, "CORE,EXTRA", LicenseState.VALID, LicenseReason.REMAINING_DAYS)]
        [InlineData(-10, 100, (int)LicenseBase.LicenseReturn.LicenseActivated, "CORE", LicenseState.VALID, LicenseReason.MISSING_TOKEN)]
        [InlineData(-10, 100, (int)LicenseBase.LicenseReturn.LicenseActivated, "CORE,EXTRA", LicenseState.VALID, LicenseReason.NONE)]
        [InlineData(-10, 100, (int)LicenseBase.LicenseReturn.LicenseNotActivated, "CORE,EXTRA", LicenseState.ERROR, LicenseReason.NONE)]
        public void ComputeStatus(int p_startDays, int p_endDays, int p_return, string p_tokens,
            LicenseState p_state, LicenseReason p_reason)
        {
            Rig.StartPlayer();
            var l_validator = Rig.Validator<DoubleValidator>();
            l_validator.Double.Return = (LicenseBase.LicenseReturn)p_return;
            l_validator.Double.Definition = LicenseDouble.Define(p_startDays, p_endDays, p_tokens.Split(','));
            ILicenseService l_service = l_validator.CreateService();

            l_service.CheckLicense();

            Assert.Equal(p_state, l_validator.Status.state);
            Assert.Equal(p_reason, l_validator.Status.reason);
        }
    }
}
