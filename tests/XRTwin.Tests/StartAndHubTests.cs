using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using GARTATRO.XRSuite.UI;
using LicenseManager;
using LicenseManager.View;
using LS.XRSuite.DesignSystem.Runtime;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using XRTwin.AppLogic;
using XRTwin.License;
using XRTwin.Example;

// The tests share the stand-in's static engine state (Host.Reset), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XRTwin.Tests
{
    /// <summary>XRTwin's start and hub jobs: the application's commands, licence gating and projects.</summary>
    public class StartAndHubTests
    {
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "xrtwin-start-" + Guid.NewGuid().ToString("N"));

        /// <summary>A player folder (with the refusing licence libraries) and an XRApplication holding p_license.</summary>
        private static XRApplication StartApplication(XRTwinLicenseValidator p_license)
        {
            Host.Reset();
            string l_plugins = Path.Combine(s_root, "Data", "Plugins", "x86_64");
            Directory.CreateDirectory(l_plugins);
            foreach (string l_lib in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "libLSLicense*.so"))
                File.Copy(l_lib, Path.Combine(l_plugins, Path.GetFileName(l_lib)), true);
            Host.SetPaths(Path.Combine(s_root, "Data"));
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var l_application = new GameObject("XRApplication").AddComponent<XRApplication>();
            Host.Set(l_application, "m_license", p_license);
            return l_application;
        }

        private static XRTwinLicenseValidator License()
        {
            var l_tokens = ScriptableObject.CreateInstance<TokenLibrary>();
            Host.Set(l_tokens, "m_data", Enum.GetNames(typeof(FeatureRegistry.Feature)).Select(p_name => new TokenDisplay { Name = p_name }).ToList());
            typeof(TokenLibrary).GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(l_tokens, null);
            return Host.Set(ScriptableObject.CreateInstance<XRTwinLicenseValidator>(), "m_tokens", l_tokens);
        }

        [Fact]
        public void CommandsReachTheirRegisteredHandlersUntilTheyUnregister()
        {
            Host.Reset();
            MainScene l_scene = MainScene.Build(Path.Combine(s_root, "Projects"));
            XRApplication l_application = l_scene.Application;
            ScreenshotController l_screenshots = l_scene.Application.transform.parent.GetComponentInChildren<ScreenshotController>();

            Assert.Contains(l_screenshots, l_application.CommandHandlers);
            Assert.True(l_application.ValidateCommand("screenshot"));
            Assert.False(l_application.ValidateCommand("nosuchcommand"));
            UnityEngine.Object.Destroy(l_screenshots.gameObject);
            Host.Step();
            Assert.DoesNotContain(l_screenshots, l_application.CommandHandlers);
            Assert.False(l_application.ValidateCommand("screenshot"));
        }

        [Fact]
        public async Task WithTheRefusingLicenceTheGatedFeaturesAreUnavailable()
        {
            XRTwinLicenseValidator l_license = License();
            XRApplication l_application = StartApplication(l_license);
            FeatureRegistry l_features = l_application.FeatureRegistry;
            var l_updated = new TaskCompletionSource<bool>();
            l_features.OnUpdated += _ => l_updated.TrySetResult(true);
            var l_checkerObject = new GameObject("License");
            l_checkerObject.SetActive(false);
            Host.Set(l_checkerObject.AddComponent<LicenseChecker>(), "m_licenses", new LicenseValidator[] { l_license });

            l_checkerObject.SetActive(true);

            Assert.Same(l_updated.Task, await Task.WhenAny(l_updated.Task, Task.Delay(5000)));
            Assert.Equal(LicenseState.ERROR, l_application.License.Status.state);
            foreach (FeatureRegistry.Feature l_feature in Enum.GetValues(typeof(FeatureRegistry.Feature)))
                Assert.False(l_features.IsFeatureAvailable(l_feature));
        }

        [Fact]
        public void LauncherLicenceButtonsStayDisabledWithoutAValidLicence()
        {
            Host.Reset();
            XRTwinLicenseValidator l_license = License();
            MainScene l_scene = MainScene.Build(Path.Combine(s_root, "Projects"), (p_root, p_scene) => Host.Set(p_scene.Application, "m_license", l_license));
            // The launcher's licence tab, closed until the user opens it.
            GameObject l_pageObject = l_scene.Application.transform.parent.GetComponentInChildren<LicensePage>(true).gameObject;
            LauncherController.LicenseButton l_button = l_pageObject.GetComponentInParent<LauncherController>().ButtonLicenses.Single();

            l_pageObject.SetActive(true);
            Assert.False(l_button.button.gameObject.activeSelf);
            l_pageObject.SetActive(false);

            Assert.True(l_button.button.gameObject.activeSelf);
            Assert.False(l_button.button.interactable);
        }

        [Fact]
        public void FloatingLicenceWatchdogStaysIdleWithoutItsRegistryValue()
        {
            Host.Reset();
            XRTwinLicenseValidator l_license = License();
            MainScene l_scene = MainScene.Build(Path.Combine(s_root, "Projects"), (p_root, p_scene) => Host.Set(p_scene.Application, "m_license", l_license));
            FloatingLicenseWatchdog l_watchdog = l_scene.Application.transform.parent.GetComponentInChildren<FloatingLicenseWatchdog>();
            Host.Step(3);

            Assert.DoesNotContain(Debug.Logs, p_log => p_log.Message.Contains("Watchdog started"));
            Assert.False((bool)typeof(FloatingLicenseWatchdog).GetField("m_initialized", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(l_watchdog));
        }

        [Fact]
        public void ScreenshotWritesAPngIntoTheProjectScreenshotsFolder()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(s_root, "Data"));
            Host.Start();
            Host.ScreenSize(64, 48);
            MainScene l_scene = MainScene.Build(Path.Combine(s_root, "Projects-" + Guid.NewGuid().ToString("N")));
            // The project opened in DESIGN: the default layout shows the Scene window, whose viewport the tools get.
            XRTwinProject l_project = SceneJobTests.OpenNewProject(l_scene);

            l_scene.Application.OnExecuteCommand("screenshot");
            Host.Step(2);

            string l_file = Directory.GetFiles(l_project.ScreenshotsPath).Single(p_file => p_file.EndsWith(".png") && !p_file.EndsWith("ProjectThumbnail.png"));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(l_file).Take(4));
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }
}
