using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager.Core;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// The other licence paths of LicenseService, as the wizard and controller call them, against
    /// the refusing licence library: file activation (whose paths come from file dialogs),
    /// deactivation and refresh (whose buttons show only with an activated licence), and the
    /// server input rule of a floating licence.
    /// </summary>
    public class ServiceTests
    {
        private static LicenseService NewService()
        {
            // The service posts its events to the context it was built on (Unity's main thread).
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return new LicenseService(new LicenseXRTwin());
        }

        [Fact]
        public void OfflineRequestAndLicenseFileAreRefused()
        {
            var l_service = NewService();
            string l_file = Path.GetTempFileName();
            try
            {
                Assert.False(l_service.GenerateActivationRequest(l_file));
                Assert.Equal(LicenseError.TA_E_PKEY, l_service.ErrorCode);

                Assert.False(l_service.ActivateProduct(new FileActivation(l_file)));
                Assert.Equal(LicenseError.TA_E_ACTIVATE, l_service.ErrorCode);

                // A path that does not exist never reaches the library and sets no code.
                Assert.False(l_service.ActivateProduct(new FileActivation(l_file + ".missing")));
                Assert.Equal(0, l_service.ErrorCode);
                Assert.StartsWith("Installation failed", l_service.Error);
            }
            finally
            {
                File.Delete(l_file);
            }
        }

        [Theory]
        [InlineData("", "13000")]
        [InlineData("127.0.0.1", "port")]
        public async Task ServerInputIsRejectedBeforeTheLibrary(string p_server, string p_port)
        {
            var l_service = NewService();

            Assert.False(await l_service.ActivateProductAsync(p_server, p_port));

            Assert.Equal(LicenseError.TF_E_BAD_HOST_ADDRESS, l_service.ErrorCode);
        }

        [Fact]
        public void DeactivateAndRefreshAreRefused()
        {
            var l_service = NewService();

            Assert.False(l_service.DeactivateNodelockOnlineLicense());
            Assert.Equal(LicenseError.LS_E_TA_LICENSE_NOT_ACTIVATED, l_service.ErrorCode);
            Assert.False(l_service.DeactivateFloatingLicense());
            Assert.Equal(LicenseError.TF_E_NO_LEASE, l_service.ErrorCode);

            // Refresh: online verification needs a machine licence activated online.
            Assert.False(l_service.CheckGenuineOnline());
            Assert.Equal(LicenseError.LS_E_LICENSE_MODE_NOT_NODELOCK, l_service.ErrorCode);

            Assert.False(l_service.CheckLicense());
            Assert.Equal(LicenseBase.LicenseReturn.LicenseNotActivated, l_service.LicenseState);
            Assert.False(l_service.IsLicenseActivated);
        }
    }
}
