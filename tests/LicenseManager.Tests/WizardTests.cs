/*
 * Drives the licence wizard and banner against a validator that the checker has already started,
 * with licence libraries that refuse every request. Started runs the checker's start-up and
 * returns once the validator has a status; WizardRig then builds and starts the views. The tests
 * reach private parts of the views through WizardRig.Get. Results are read in three ways: the
 * messages the views display, the validator's status and the service error code, and the settings
 * as the library reads them back.
 */
using System.Threading;
using System.Threading.Tasks;
using LicenseManager.Core;
using LicenseManager.View;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace LicenseManager.Tests
{
    /// <summary>
    /// The licence wizard on a validator the checker started (one product per test): mode switch,
    /// key activation, a floating licence from a server, all refused by the licence
    /// libraries, and the banner view showing the refusal.
    /// </summary>
    public class WizardTests
    {
        private static async Task<T> Started<T>() where T : LicenseValidator
        {
            Rig.StartPlayer();
            var l_validator = Rig.Validator<T>();
            var l_checker = new UnityEngine.GameObject("License");
            l_checker.SetActive(false);
            Rig.Set(l_checker.AddComponent<LicenseChecker>(), "m_licenses", new LicenseValidator[] { l_validator });
            // The checker is activated inside NextState so the awaited status is its start-up
            // result. The wizard is built only after that status exists.
            Assert.NotNull(await Rig.NextState(l_validator, () => l_checker.SetActive(true)));
            return l_validator;
        }

        // The settings as the licence library reads them back.
        private static LicenseBase.LicenseSettings Saved(LicenseValidator p_validator) => p_validator.Service.GetXMLConfiguration();

        /// <summary>
        /// Reads the error text of the activator's machine panel, where each refusal below is
        /// reported.
        /// </summary>
        private static string Message(WizardBase p_wizard) =>
            WizardRig.Get<LicenseActivator.ActivationPanel>(WizardRig.Get<LicenseActivator>(p_wizard, "m_licenseActivator"), "m_machine").errorMessage.text;

        [Fact]
        public async Task ModeSwitchReinitialisesAndSavesTheMode()
        {
            var l_validator = await Started<XRKittingLicenseValidator>();
            var l_wizard = WizardRig.Start(l_validator);
            // No mode was saved: the wizard starts in machine (online) mode and saves it; the
            // library then reports no licence mode, so the type is undefined.
            Assert.Equal((int)LicenseType.MachineOnline, Saved(l_validator).mode);
            Assert.Equal(LicenseType.Undefined, l_validator.Service.LicenseType);
            Toggle l_machine = WizardRig.Get<LicenseActivator.ActivationPanel>(WizardRig.Get<LicenseActivator>(l_wizard, "m_licenseActivator"), "m_machine").check;
            // The toggle is set on first, so the following off is a change from on whatever state
            // it started in. That off is what switches to server mode.
            l_machine.isOn = true;

            l_machine.isOn = false;

            // Leaving machine mode reinitialises the service as Floating and saves that mode. The
            // refusing library leaves the status in ERROR.
            Assert.Equal(LicenseType.Floating, l_validator.Service.LicenseType);
            Assert.True(l_validator.IsServerLicense);
            Assert.Equal((int)LicenseType.Floating, Saved(l_validator).mode);
            Assert.Equal(LicenseState.ERROR, l_validator.Status.state);
        }

        [Fact]
        public async Task KeyActivationIsRefused()
        {
            var l_validator = await Started<XRPaintLicenseValidator>();
            var l_wizard = WizardRig.Start(l_validator);
            var l_activator = WizardRig.Get<LicenseActivator>(l_wizard, "m_licenseActivator");
            TMP_InputField l_key = WizardRig.Get<TMP_InputField>(l_activator, "m_inputKey");
            Button l_activate = WizardRig.Get<Button>(l_activator, "m_activateNodelockButton");
            // Nothing is activated: the activator shows, the licence controller is hidden.
            Assert.True(WizardRig.Get<UnityEngine.GameObject>(l_activator, "m_activatorView").activeSelf);
            Assert.False(WizardRig.Get<LicenseController>(l_wizard, "m_licenceController").gameObject.activeSelf);

            l_key.text = "abcd-1234-efgh-5678-ijkl-9012-mnop";
            // The lower-case key leaves the activate button disabled. Calling the handler directly
            // still runs validation, which rejects the key's format before it reaches the library.
            Assert.False(l_activate.interactable);
            l_activator.OnClickActivateNodelockOnline();
            Assert.StartsWith("Activation key entered is in an invalid format", Message(l_wizard));

            // The same key, upper-cased and padded with spaces, enables the button, so activation
            // reaches the library. The library refuses it with LS_E_CHECK_SAVE_KEY, and the status
            // stays ERROR.
            l_key.text = " ABCD-1234-EFGH-5678-IJKL-9012-MNOP ";
            Assert.True(l_activate.interactable);
            l_activator.OnClickActivateNodelockOnline();
            Assert.StartsWith("Activation key is not recognized", Message(l_wizard));
            Assert.Equal(LicenseError.LS_E_CHECK_SAVE_KEY, l_validator.Service.ErrorCode);
            Assert.Equal(LicenseState.ERROR, l_validator.Status.state);
        }

        [Fact]
        public async Task FloatingLicenseFromAServerIsRefused()
        {
            var l_validator = await Started<MocapLicenseValidator>();
            var l_wizard = WizardRig.Start(l_validator);
            var l_activator = WizardRig.Get<LicenseActivator>(l_wizard, "m_licenseActivator");
            // Address and port are typed into the fields the connect handler reads.
            WizardRig.Get<TMP_InputField>(l_activator, "m_serverIPField_ipf").text = "127.0.0.1";
            WizardRig.Get<TMP_InputField>(l_activator, "m_serverPortField_ipf").text = "13000";

            l_activator.OnClickConnectToServer();

            // The connection attempt completes asynchronously, so the test polls for a message for
            // up to 5000 ms; SpinUntil returns false on timeout and fails the assertion. The
            // address and port are saved even though the server is unreachable.
            Assert.True(SpinWait.SpinUntil(() => Message(l_wizard) != "", 5000));
            Assert.StartsWith("Server entered is not accessible", Message(l_wizard));
            Assert.Equal(LicenseError.TF_E_INET, l_validator.Service.ErrorCode);
            Assert.Equal("127.0.0.1", Saved(l_validator).server);
            Assert.Equal(13000, Saved(l_validator).port);
            Assert.Equal(LicenseState.ERROR, l_validator.Status.state);
        }

        [Fact]
        public async Task BannerShowsTheRefusalAndRefreshes()
        {
            var l_validator = await Started<XRErgoLicenseValidator>();
            // The preset assigns the validator before Fill and activation, so the banner starts
            // already linked to it.
            var l_banner = WizardRig.Build<LicenseBanner>(p_banner => Rig.Set(p_banner, "m_licenseValidator", l_validator));
            TMP_Text l_message = WizardRig.Get<TextMeshProUGUI>(l_banner, "m_messageLabel");
            // One step lets the banner show the validator's current status text.
            UnityStandIn.Host.Step();
            Assert.Equal("Error 17: The license is not activated.", l_message.text);

            // After the refresh the label is polled until it is non-empty. It then shows the same
            // refusal, the product title, and the ERROR state on the view configurator.
            l_banner.RefreshLicense();

            Assert.True(SpinWait.SpinUntil(() => l_message.text != "", 5000));
            Assert.Equal("Error 17: The license is not activated.", l_message.text);
            Assert.Equal("XRErgo", WizardRig.Get<TextMeshProUGUI>(l_banner, "m_titleLabel").text);
            Assert.Equal(StatusConfigurator.State.ERROR,
                WizardRig.Get<StatusConfigurator.PrefabConfigurator>(WizardRig.Get<StatusConfigurator>(l_banner, "m_viewConfigurator"), "m_configurator").CurrentState);
        }
    }
}
