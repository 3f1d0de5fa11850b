using LicenseManager.Core;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// L2: key activation through LicenseService against the refusing licence library.
    /// </summary>
    public class ActivationTests
    {
        [Fact]
        public void WellFormedKeyIsRefusedByTheLibrary()
        {
            var l_service = new LicenseService(new LicenseXRTwin());
            bool l_activated = false;
            l_service.ProductActivated += () => l_activated = true;

            Assert.False(l_service.ActivateProduct("ABCD-1234-EFGH-5678-IJKL-9012-MNOP"));

            Assert.False(l_activated);
            Assert.Equal(LicenseError.LS_E_CHECK_SAVE_KEY, l_service.ErrorCode);
            Assert.StartsWith("Error 20: ", l_service.Error);
            Assert.False(l_service.IsLicenseValid);
        }

        [Theory]
        [InlineData("abcd-1234-efgh-5678-ijkl-9012-mnop")]
        [InlineData(" ABCD-1234-EFGH-5678-IJKL-9012-MNOP")]
        [InlineData("ABCD-1234-EFGH-5678-IJKL-9012")]
        [InlineData(null)]
        public void IllFormedKeyIsRejectedBeforeTheLibrary(string p_key)
        {
            var l_service = new LicenseService(new LicenseXRTwin());

            Assert.False(l_service.ActivateProduct(p_key));

            Assert.Equal(ServiceError.LS_E_BAD_KEY_FORMAT, l_service.ErrorCode);
            Assert.Equal("Error: Invalid product key format.", l_service.Error);
        }
    }
}
