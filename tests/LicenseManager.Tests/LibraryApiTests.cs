using LicenseManager.Core;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// The library API without Unity. On Linux the library's signature cannot be checked
    /// (no Authenticode), so the request stops there and reports no valid licence.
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
    }
}
