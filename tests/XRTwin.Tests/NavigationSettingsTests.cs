using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using XRTwin.Settings;

namespace XRTwin.Tests
{
    /// <summary>The settings and tools jobs through the main scene: the settings dialog applied, the measure tool.</summary>
    public class NavigationSettingsTests
    {
        [Fact]
        public void ApplyInTheSettingsDialogKeepsTheChosenNavigationAndSavesTheProjectsSettings()
        {
            MainScene l_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-settings-" + Guid.NewGuid().ToString("N")));
            XRTwinProject l_project = SceneJobTests.OpenNewProject(l_scene);
            l_scene.Application.OnExecuteCommand("settings");
            Host.Step(2);
            Dialog l_dialog = l_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();
            TMP_Dropdown l_styles = l_dialog.Content.GetComponentInChildren<NavigationSettings>(true).GetComponentInChildren<TMP_Dropdown>(true);
            Toggle l_shadows = l_dialog.Content.GetComponentInChildren<GraphicsSettingsTab>(true).transform.Find("m_shadows").GetComponent<Toggle>();
            Assert.Equal(Enum.GetNames(typeof(NavigationSoftware)), l_styles.options.Select(p_option => p_option.text));

            l_styles.value = l_styles.options.FindIndex(p_option => p_option.text == "CATIA");
            l_shadows.isOn = !l_project.Metadata.ShadowsEnabled;
            l_dialog.Ok();

            Assert.True(l_dialog.IsClosed);
            Assert.Equal((int)NavigationSoftware.CATIA, PlayerPrefs.GetInt(ApplicationSettings.NAVIGATION_KEY));
            Assert.Equal(l_shadows.isOn, ProjectMetadataSerializer.Read(l_project.MetadataPath).ShadowsEnabled);
            SynchronizationContext.SetSynchronizationContext(null);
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
