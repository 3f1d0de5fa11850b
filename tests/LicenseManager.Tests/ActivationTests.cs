using LicenseManager.Core;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// The key format rule of activation: a malformed key is rejected before the licence
    /// library is called (that would answer 20), with the service's own code.
    /// </summary>
    public class ActivationTests
    {
        [Theory]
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
