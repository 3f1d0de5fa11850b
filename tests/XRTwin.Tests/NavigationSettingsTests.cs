using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GARTATRO.RuntimeEditor;
using GARTATRO.XRSuite.UI;
using LS.XRSuite.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using XRTwin.Settings;

namespace XRTwin.Tests
{
    /// <summary>The navigation, tools and settings jobs: application settings kept in PlayerPrefs, tool commands.</summary>
    public class NavigationSettingsTests
    {
        /// <summary>A component on a new inactive object, so its fields can be set before Awake/OnEnable run.</summary>
        private static T Inactive<T>(string p_name, Transform p_parent = null) where T : Component
        {
            var l_object = new GameObject(p_name);
            l_object.SetActive(false);
            if (p_parent != null)
                l_object.transform.SetParent(p_parent);
            return l_object.AddComponent<T>();
        }

        private static T Child<T>(Transform p_parent, string p_name) where T : Component
        {
            var l_object = new GameObject(p_name);
            l_object.transform.SetParent(p_parent);
            return l_object.AddComponent<T>();
        }

        /// <summary>A settings controller as the scene holds it: its Awake loads the application settings.</summary>
        private static SettingsController Settings(XRApplication p_application)
        {
            var l_settings = Inactive<SettingsController>("Settings");
            Host.Set(l_settings, "m_application", p_application);
            Host.Set(l_settings, "m_project", new GameObject("Projects").AddComponent<XRTwinProjectManager>());
            l_settings.gameObject.SetActive(true);
            return l_settings;
        }

        [Fact]
        public void TheNavigationStyleChosenInTheSettingsPagePersistsThroughPlayerPrefs()
        {
            Host.Reset();
            var l_application = new GameObject("XRApplication").AddComponent<XRApplication>();
            SettingsController l_settings = Settings(l_application);
            Host.Set(l_application, "m_controllers", new ControllerCache { settingsController = l_settings });

            // The application settings page under the launcher, with the navigation style dropdown.
            var l_launcher = new GameObject("Launcher").AddComponent<LauncherController>();
            ApplicationSettingsPage l_page = Inactive<ApplicationSettingsPage>("ApplicationSettings", l_launcher.transform);
            Transform l_root = l_page.transform;
            var l_navigation = Child<NavigationSettings>(l_root, "Navigation");
            TMP_Dropdown l_dropdown = Child<TMP_Dropdown>(l_root, "Styles");
            Host.Set(l_navigation, "m_application", l_application);
            Host.Set(l_navigation, "m_infoButton", Child<Button>(l_root, "Info"));
            Host.Set(l_navigation, "m_navigationsDropdown", l_dropdown);
            Host.Set(l_navigation, "m_navigationDatas", new List<NavigationDatas>
            {
                new NavigationDatas { Name = "Unity", NavigationSoftware = NavigationSoftware.UNITY, ControlsDetails = new GameObject("UnityControls") },
                new NavigationDatas { Name = "Catia", NavigationSoftware = NavigationSoftware.CATIA, ControlsDetails = new GameObject("CatiaControls") },
            });
            Host.Set(l_page, "m_application", l_application);
            Host.Set(l_page, "m_navigationSettings", l_navigation);
            Host.Set(l_page, "m_openFolderBrowserDialog", Child<XRButton>(l_root, "Folder"));
            Host.Set(l_page, "m_rootProjectPath", Child<TextMeshProUGUI>(l_root, "Root"));
            Host.Set(l_page, "m_computeShapeToggle", Child<Toggle>(Child<RectTransform>(l_root, "ComputeRow"), "Compute"));
            Host.Set(l_page, "m_showConsoleToggle", Child<Toggle>(Child<RectTransform>(l_root, "ConsoleRow"), "Console"));
            Host.Set(l_page, "m_importLogoButton", Child<XRButton>(l_root, "ImportLogo"));
            Host.Set(l_page, "m_resetLogoButton", Child<Button>(l_root, "ResetLogo"));
            Host.Set(l_page, "m_outfitColorEditor", Child<ColorEditor>(l_root, "Outfit"));
            Host.Set(l_page, "m_resetOutfitColorButton", Child<Button>(l_root, "ResetOutfit"));
            l_page.gameObject.SetActive(true);
            Assert.Equal(NavigationSoftware.UNITY, l_settings.ApplicationSettings.Navigation);

            l_dropdown.value = 1;

            Assert.Equal((int)NavigationSoftware.CATIA, PlayerPrefs.GetInt(ApplicationSettings.NAVIGATION_KEY));
            Assert.Equal(NavigationSoftware.CATIA, Settings(l_application).ApplicationSettings.Navigation);
        }

        [Fact]
        public void TheMeasureCommandSwitchesTheToolsControllerToMeasuringAndBack()
        {
            MainScene l_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-tools-" + Guid.NewGuid().ToString("N")));
            SceneJobTests.OpenNewProject(l_scene);
            ToolsController l_tools = l_scene.Application.transform.parent.GetComponentInChildren<ToolsController>();
            var l_changes = new List<InteractiveTool>();
            l_tools.ToolChanged += l_changes.Add;

            l_scene.Application.OnExecuteCommand("measure");
            Assert.Equal(InteractiveTool.MEASURE, l_tools.CurrentTool);
            l_scene.Application.OnExecuteCommand("measure");

            Assert.Equal(InteractiveTool.SELECTION, l_tools.CurrentTool);
            Assert.Equal(new[] { InteractiveTool.MEASURE, InteractiveTool.SELECTION }, l_changes.ToArray());
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }
}
