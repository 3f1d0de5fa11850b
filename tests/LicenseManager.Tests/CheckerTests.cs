/*
 * Runs LicenseChecker on a player prepared by Rig.StartPlayer, whose licence libraries refuse
 * every licence. Checker builds the component inactive and assigns the validators first; the test
 * then activates it to start the check. Rig.NextState performs the given action and waits for the
 * validator's next status. The assertions read the validator, its service and the shared
 * LicenseServiceManager.
 */
using System.Linq;
using System.Threading.Tasks;
using LicenseManager.Core;
using LicenseManager.View;
using UnityEngine;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// The licence checker the host starts (its start-up check and its release at quit), on a
    /// player's plugin folder holding the refusing licence libraries. Each test uses its own product:
    /// the service manager is one per process.
    /// </summary>
    public class CheckerTests
    {
        private static LicenseChecker Checker(params LicenseValidator[] p_validators)
        {
            // The object is created inactive because the checker's start-up would otherwise run
            // before m_licenses is filled.
            var l_object = new GameObject("License");
            l_object.SetActive(false);
            var l_checker = l_object.AddComponent<LicenseChecker>();
            Rig.Set(l_checker, "m_licenses", p_validators);
            return l_checker;
        }

        [Fact]
        public async Task StartUpCheckGivesAnErrorStatus()
        {
            Rig.StartPlayer();
            var l_validator = Rig.Validator<XRTwinLicenseValidator>();
            var l_checker = Checker(l_validator);

            // Activation happens inside NextState, so the status awaited is the one produced by
            // the start-up check itself.
            LicenseStatus? l_status = await Rig.NextState(l_validator, () => l_checker.gameObject.SetActive(true));

            Assert.NotNull(l_status);
            // The refusal is ERROR with reason NONE. The validator keeps that status along with
            // the product title and the not-activated error code, and its service stays registered
            // with the manager.
            Assert.Equal(LicenseState.ERROR, l_status.Value.state);
            Assert.Equal(LicenseReason.NONE, l_status.Value.reason);
            Assert.Equal(l_status, l_validator.Status);
            Assert.Equal("XRTwin", l_validator.Title);
            Assert.Equal(LicenseError.LS_E_TA_LICENSE_NOT_ACTIVATED, l_validator.Service.ErrorCode);
            Assert.False(l_validator.Service.IsLicenseValid);
            Assert.False(l_validator.IsInitialized);
            Assert.True(LicenseServiceManager.Instance.HasService("XRTwin"));
        }

        [Fact]
        public void StartUpStopsWithoutTheProductLibrary()
        {
            Rig.StartPlayer();
            var l_validator = Rig.Validator<StippleLicenseValidator>();
            // With the product's library deleted, the start-up fails while loading the plugin. The
            // manager records the error, registers no Stipple service, and the validator still
            // ends in ERROR.
            System.IO.File.Delete(System.IO.Path.Combine(Application.dataPath, "Plugins", "x86_64", "libLSLicenseStipple.so"));

            Checker(l_validator).gameObject.SetActive(true);

            Assert.Equal(LicenseError.LS_E_PLUGIN_LOADING_FAILED, LicenseServiceManager.Instance.ErrorCode);
            Assert.False(LicenseServiceManager.Instance.HasService("Stipple"));
            Assert.Equal(LicenseState.ERROR, l_validator.Status.state);
        }

        [Fact]
        public async Task QuitReleasesEveryLicence()
        {
            Rig.StartPlayer();
            var l_validator = Rig.Validator<InteractLicenseValidator>();
            var l_checker = Checker(l_validator);
            Assert.NotNull(await Rig.NextState(l_validator, () => l_checker.gameObject.SetActive(true)));

            // Quitting releases every licence: the manager ends with S_OK, and a release line for
            // Interact appears in the log.
            Application.Quit();

            Assert.Equal(LicenseError.S_OK, LicenseServiceManager.Instance.ErrorCode);
            // The log list is locked while searched because it is shared with whatever code writes
            // to it.
            lock (UnityEngine.Debug.Logs)
                Assert.Contains(UnityEngine.Debug.Logs, p_log => p_log.Message.Contains("\t- Release Interact"));
        }
    }
}
