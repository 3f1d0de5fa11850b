/*
 * Builds the XRTwin main scene in temporary folders and checks four behaviours. Command handlers
 * register with the application and drop out once destroyed. Licence buttons stay unusable when
 * there is a token library but no valid licence. The floating-licence watchdog never starts. The
 * screenshot command writes a real PNG into an opened project. Every test starts with Host.Reset
 * and Host.SetPaths because the engine state is static and shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using GARTATRO.XRSuite.UI;
using LicenseManager;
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
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named root
        /// under the temp folder.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-start-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Builds a licence validator whose token library holds one TokenDisplay per
        /// FeatureRegistry.Feature name. Host.Set returns the object it was given, so the validator
        /// comes back with m_tokens already set.
        /// </summary>
        private static XRTwinLicenseValidator License()
        {
            var l_tokens = ScriptableObject.CreateInstance<TokenLibrary>();
            Host.Set(l_tokens, "m_data", Enum.GetNames(typeof(FeatureRegistry.Feature)).Select(p_name => new TokenDisplay { Name = p_name }).ToList());
            // OnEnable is called by reflection after m_data is set, so it runs with the
            // per-feature token list in place.
            typeof(TokenLibrary).GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(l_tokens, null);
            return Host.Set(ScriptableObject.CreateInstance<XRTwinLicenseValidator>(), "m_tokens", l_tokens);
        }

        [Fact]
        public void CommandsReachTheirRegisteredHandlersUntilTheyUnregister()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            MainScene l_scene = MainScene.Build(Path.Combine(m_root, "Projects"));
            XRApplication l_application = l_scene.Application;
            ScreenshotController l_screenshots = l_scene.Application.transform.parent.GetComponentInChildren<ScreenshotController>();

            Assert.Contains(l_screenshots, l_application.CommandHandlers);
            Assert.True(l_application.ValidateCommand("screenshot"));
            Assert.False(l_application.ValidateCommand("nosuchcommand"));
            UnityEngine.Object.Destroy(l_screenshots.gameObject);
            // Destroy takes effect at the end of the frame, so one step is needed before the
            // handler leaves CommandHandlers and "screenshot" stops validating.
            Host.Step();
            Assert.DoesNotContain(l_screenshots, l_application.CommandHandlers);
            Assert.False(l_application.ValidateCommand("screenshot"));
        }

        [Fact]
        public void LauncherLicenceButtonsStayDisabledWithoutAValidLicence()
        {
            Host.Reset();
            XRTwinLicenseValidator l_license = License();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            // Build calls this hook with the scene, and the hook puts the test validator into the
            // application's m_license.
            MainScene l_scene = MainScene.Build(Path.Combine(m_root, "Projects"), (p_root, p_scene) => Host.Set(p_scene.Application, "m_license", l_license));
            // The launcher's licence tab, closed until the user opens it.
            GameObject l_pageObject = l_scene.Application.transform.parent.GetComponentInChildren<LicensePage>(true).gameObject;
            LauncherController.LicenseButton l_button = l_pageObject.GetComponentInParent<LauncherController>().ButtonLicenses.Single();

            l_pageObject.SetActive(true);
            Assert.False(l_button.button.gameObject.activeSelf);
            // Closing the page brings the button back, but it is not interactable, because the
            // validator holds tokens and no valid licence.
            l_pageObject.SetActive(false);

            Assert.True(l_button.button.gameObject.activeSelf);
            Assert.False(l_button.button.interactable);
        }

        [Fact]
        public void FloatingLicenceWatchdogStaysIdleWithoutItsRegistryValue()
        {
            Host.Reset();
            XRTwinLicenseValidator l_license = License();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            MainScene l_scene = MainScene.Build(Path.Combine(m_root, "Projects"), (p_root, p_scene) => Host.Set(p_scene.Application, "m_license", l_license));
            FloatingLicenseWatchdog l_watchdog = l_scene.Application.transform.parent.GetComponentInChildren<FloatingLicenseWatchdog>();
            // Three frames give the watchdog time to start if it were going to; both the log and
            // its private m_initialized flag must show that it didn't.
            Host.Step(3);

            Assert.DoesNotContain(Debug.Logs, p_log => p_log.Message.Contains("Watchdog started"));
            Assert.False((bool)typeof(FloatingLicenseWatchdog).GetField("m_initialized", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(l_watchdog));
        }

        [Fact]
        public void ScreenshotWritesAPngIntoTheProjectScreenshotsFolder()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"));
            Host.Start();
            Host.ScreenSize(64, 48);
            MainScene l_scene = MainScene.Build(Path.Combine(m_root, "Projects-" + Guid.NewGuid().ToString("N")));
            // The project opened in DESIGN: the default layout shows the Scene window, whose viewport the tools get.
            XRTwinProject l_project = SceneJobTests.OpenNewProject(l_scene);

            l_scene.Application.OnExecuteCommand("screenshot");
            // The capture finishes over the next frames, so two steps come before the folder is
            // read.
            Host.Step(2);

            // The folder also holds ProjectThumbnail.png, so that file is excluded, and Single
            // requires exactly one other PNG.
            string l_file = Directory.GetFiles(l_project.ScreenshotsPath).Single(p_file => p_file.EndsWith(".png") && !p_file.EndsWith("ProjectThumbnail.png"));
            // Checks that the content starts with the PNG signature bytes, not just that a .png
            // name exists.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(l_file).Take(4));
            // Clears the synchronization context left on this thread so that it doesn't carry into
            // the next test.
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }
}
