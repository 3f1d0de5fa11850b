using LicenseManager.Core;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// L8: the library API without Unity. On Linux the library's signature cannot be checked
    /// (no Authenticode), so the request stops there and reports no valid licence. The service it
    /// builds also needs the request's mandatory tokens (shown on the test's licence double).
    /// </summary>
    public class LibraryApiTests
    {
        [Fact]
        public void LicenseRequestReportsNotValid()
        {
            Assert.False(LicenseRequest.InitializeLicense("XRTwin", new[] { "CORE" }));

            Assert.False(LicenseRequest.IsLicenseValid);
            Assert.Equal(LicenseRequest.LicenseStatus.Error, LicenseRequest.LicenseState);
            Assert.False(LicenseRequest.CheckLicense());
            Assert.False(LicenseRequest.GetTimeValidityString(out string l_start, out string l_end, out string l_days));
            Assert.Equal("", l_start + l_end + l_days);
        }

        [Fact]
        public void LicenseRequestWithoutTokensOrWithAnUnknownName()
        {
            Assert.False(LicenseRequest.InitializeLicense("XRTwin"));
            Assert.False(LicenseRequest.InitializeLicense("NoSuchProduct"));
            Assert.False(LicenseRequest.IsLicenseValid);
        }

        [Theory]
        [InlineData("CORE,EXTRA", true)]
        [InlineData("EXTRA", false)]
        public void MandatoryTokensOfTheRequestDecideValidity(string p_tokens, bool p_valid)
        {
            var l_library = new LicenseDouble { Definition = LicenseDouble.Define(-10, 100, p_tokens.Split(',')) };
            var l_service = new LicenseService(l_library, LicenseTools.CreateRequirement(new[] { "CORE" }));

            l_service.CheckLicense();

            Assert.Equal(p_valid, l_service.IsLicenseValid);
            Assert.Equal(p_valid, l_service.CheckToken("EXTRA"));
        }
    }
}
