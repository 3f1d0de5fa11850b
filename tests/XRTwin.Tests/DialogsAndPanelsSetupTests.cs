using System;
using System.IO;
using System.Linq;
using System.Threading;
using Battlehub.RTEditor;
using GARTATRO.RuntimeEditor;
using RalmeTor.Haptic;
using RalmeTor.Studio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;
using XRTwin.Settings;
using XRTwin.UI;
using static XRTwin.Tests.SessionViewer;
using ScenarioItem = XRTwin.UI.ScenarioItem;

namespace XRTwin.Tests
{
    /// <summary>
    /// The dialogs' and inspector panels' set-up as the scene holds it, through their controls: the
    /// settings' ranges and Reset, the CAD import's up axis and options, the device panel and its
    /// advanced settings, the keypoint's "target of" buttons and rows, the point cloud's and the web
    /// service controller's rows, the scenario's wait row.
    /// </summary>
    public class DialogsAndPanelsSetupTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-setup-" + Guid.NewGuid().ToString("N"));
        private MainScene m_scene;

        /// <summary>The main scene with a new project opened in DESIGN, built in the test itself (as ImportTests build theirs for a CAD import).</summary>
        private void Start()
        {
            m_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(m_scene);
        }

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private Dialog ActiveDialog => m_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();

        private static bool Shown(object p_row) => ((Component)p_row).gameObject.activeInHierarchy;

        /// <summary>p_entity selected by a click on its hierarchy row; its inspector panel of type T.</summary>
        private T Inspect<T>(SceneEntity p_entity) where T : Component
        {
            m_scene.Application.DataModel.Selection.ClearSelection();
            SceneJobTests.Click(SceneJobTests.Row(m_scene, p_entity.ScenePart).gameObject);
            return UnityEngine.Object.FindObjectsOfType<T>(true).Single();
        }

        /// <summary>The VR page's ranges show the project's values; a teleportation range and a move speed typed are applied, saved and shown again; each page's Reset gives the default settings (ProjectSettings.CreateDefault), the level of detail 100.</summary>
        [Fact]
        public void TheSettingsRangesShowTheDefaultsTakeATypedValueAndResetGivesTheDefaults()
        {
            Start();
            VRSettingsTab OpenVR()
            {
                m_scene.Application.OnExecuteCommand("settings");
                Host.Step(2);
                SceneJobTests.Click(Field<Toggle>(ActiveDialog.Content.GetComponent<ProjectSettingsDialog>(), "m_vrToggle").gameObject);
                return ActiveDialog.Content.GetComponentInChildren<VRSettingsTab>();
            }
            TMP_InputField Range(MonoBehaviour p_tab, string p_field) => Field<RangeEditor>(p_tab, p_field).Input;
            VRSettingsTab l_vr = OpenVR();
            Assert.Equal("15", Range(l_vr, "m_teleportationRange").text);

            Type(Range(l_vr, "m_teleportationRange"), "10");
            Type(Range(l_vr, "m_moveSpeed"), "2.5");
            ClickButton(ActiveDialog, "m_okButton");
            Assert.Equal((10f, 2.5f), (m_scene.Projects.CurrentProject.Metadata.TeleportationRange, m_scene.Projects.CurrentProject.Metadata.MoveSpeed));
            l_vr = OpenVR();
            Assert.Equal("10", Range(l_vr, "m_teleportationRange").text);
            SceneJobTests.Click(Field<Button>(l_vr, "m_resetButton").gameObject);
            Assert.Equal(new[] { "15", "1", "3", "30" }, new[] { "m_teleportationRange", "m_moveSpeed", "m_accelerationFactor", "m_turnStep" }.Select(p_range => Range(l_vr, p_range).text));
            Assert.Equal((int)Interact.LocomotionMode.HYBRID, Field<TMP_Dropdown>(l_vr, "m_locomotionModeDropdown").value);
            SceneJobTests.Click(Field<Toggle>(ActiveDialog.Content.GetComponent<ProjectSettingsDialog>(), "m_graphicsToggle").gameObject);
            GraphicsSettingsTab l_graphics = ActiveDialog.Content.GetComponentInChildren<GraphicsSettingsTab>();
            SceneJobTests.Click(Field<Button>(l_graphics, "m_resetButton").gameObject);
            Assert.Equal("100", Range(l_graphics, "m_lod").text);
            Assert.False(Shown(l_vr));
        }

        /// <summary>The CAD import of an STL (a mesh-only file) hides the quality and poly options; Y-up clicked turns Z-up off and the part is imported Y-up.</summary>
        [Fact]
        public void YUpChosenInTheCadImportTurnsZUpOffAndImportsTheStlYUpWithoutTheMeshlessOptions()
        {
            Start();
            string l_stl = Path.Combine(m_root, "tetra.stl");
            var l_corners = new[] { "0 0 0", "2 0 0", "0 3 0", "0 0 4" };
            File.WriteAllText(l_stl, "solid tetra\n" + string.Concat(new[] { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 0, 3, 2 }, new[] { 1, 2, 3 } }.Select(p_facet =>
                " facet normal 0 0 0\n  outer loop\n" + string.Concat(p_facet.Select(p_corner => "   vertex " + l_corners[p_corner] + "\n")) + "  endloop\n endfacet\n")) + "endsolid tetra\n");

            m_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_stl);
            CadImporterCadexDialog l_dialog = ActiveDialog.Content.GetComponent<CadImporterCadexDialog>();
            Assert.False(Shown(Field<TMP_Dropdown>(l_dialog, "m_qualityDropdown")) || Shown(Field<Toggle>(l_dialog, "m_usePolyRepresentation")));
            SceneJobTests.Click(Field<Toggle>(l_dialog, "m_yUpToggle").gameObject);
            Assert.False(Field<Toggle>(l_dialog, "m_zUpToggle").isOn);
            ClickButton(ActiveDialog, "m_okButton");
            SceneJobTests.RunUntil(() => m_scene.Application.DataModel.Entities.OfType<ModelEntity>().Any() && !UnityEngine.Object.FindObjectsOfType<ProgressDialog>().Any());

            Mesh l_mesh = m_scene.Application.DataModel.Entities.OfType<ModelEntity>().Single().ScenePart.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new Vector3(2, 3, 4), l_mesh.bounds.size);
        }

        /// <summary>A VIRTUOSE device's panel: its type field takes no typing, its 3D mouse rows are hidden; its advanced settings list the trigger sources and control modes, and a rotation-only speed control chosen on the Simulation tab is applied to the arm.</summary>
        [Fact]
        public void TheDevicePanelShowsItsTypeUntypedAndItsSettingsApplyARotationOnlySpeedControl()
        {
            Start();
            // The VIRTUOSE device made as "addvirtuose" makes it behind the licence check, its panel shown.
            (GameObject l_arm, DeviceComponent l_panel) = DialogsPanelsTests.AddVirtuose(m_scene);

            // The type field: clicked and typed in, it keeps the type.
            TMP_InputField l_type = Field<StringEditor>(l_panel, "m_controllerMode").Input;
            SceneJobTests.Click(l_type.gameObject);
            Host.KeyDown(KeyCode.A);
            Host.Step();
            Host.KeyUp(KeyCode.A);
            SceneJobTests.Click(l_panel.gameObject);
            Assert.Equal("VIRTUOSE", l_type.text);
            Assert.False(Shown(Field<FloatEditor>(l_panel, "m_linearSpeed")));

            SceneJobTests.Click(Field<Button>(l_panel, "m_openSettingDialog").gameObject);
            Host.Step(2);
            DeviceSettings l_settings = ActiveDialog.Content.GetComponent<DeviceSettings>();
            Assert.Equal(3, Field<TMP_Dropdown>(l_settings, "m_triggerSource").options.Count);
            SceneJobTests.Click(Field<Toggle>(l_settings, "m_simulationToggle").gameObject);
            SceneJobTests.Click(Field<Toggle>(l_settings, "m_speedControl").gameObject);
            TMP_Dropdown l_mode = Field<TMP_Dropdown>(l_settings, "m_controlMode");
            SceneJobTests.Pick(l_mode, l_mode.options.FindIndex(p_option => p_option.text == "Rotation"));
            Assert.False(Shown(Field<TMP_InputField>(l_settings, "m_sphereRadius")));
            ClickButton(ActiveDialog, "m_okButton");

            XdeVirtuose l_virtuose = l_arm.GetComponent<XdeVirtuose>();
            Assert.Equal((false, true), (l_virtuose.speedControlTranslationActive, l_virtuose.speedControlRotationActive));
            Assert.Equal("", SceneJobTests.Errors);
        }

        /// <summary>A keypoint a placing step targets shows a "target of" button named after the placed part, whose click focuses the view on it; the panel shows the placing's rows, not the trajectory's, and in the XZ plane no y angle.</summary>
        [Fact]
        public void AKeypointAPlacingTargetsShowsItsTargetOfButtonWhichFocusesThePartAndOnlyItsPlacingRows()
        {
            Start();
            Transform l_bolt = SceneJobTests.Primitive(m_scene, Vector3.zero, "CUBE");
            l_bolt.name = "Bolt";
            SceneJobTests.Physicalise(m_scene, l_bolt.gameObject, KinematicsManager.PartType.MOBILE);
            // A placing step made in its dialog: the part picked by a click, "add target", Done.
            m_scene.Application.OnExecuteCommand("scenario");
            Host.Step(2);
            SceneJobTests.Pick(Field<TMP_Dropdown>(ActiveDialog.Content.GetComponent<ScenarioDialog>(), "m_actionOption"), 0);
            Host.Step(2);
            Transform l_placing = ActiveDialog.Content.transform;
            SceneJobTests.Click(l_placing.Find("m_partToPlace/m_pickerToggle").gameObject);
            SceneJobTests.EnterSceneWindow();
            NavigationSettingsTests.Pointer(m_scene, l_bolt.GetComponent<Collider>().bounds.center, true);
            SceneJobTests.Click(l_placing.Find("m_addTarget").gameObject);
            ClickButton(ActiveDialog, "m_okButton");
            Host.Step();
            ClickButton(ActiveDialog, "m_closeButton");
            GameObject l_keypoint = l_bolt.parent.Find("Bolt_Keypoint").gameObject;
            m_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform.position += new Vector3(0, 5, -20);

            TargetComponent l_panel = Inspect<TargetComponent>(m_scene.Application.DataModel.GetEntityFromObject(l_keypoint));
            Button l_targetOf = Assert.Single(Field<Transform>(l_panel, "m_holder").GetComponentsInChildren<Button>());
            Assert.Equal("Bolt", l_targetOf.GetComponentInChildren<TextMeshProUGUI>().text);
            SceneJobTests.Click(l_targetOf.gameObject);
            SceneJobTests.RunUntil(() => Vector3.Distance(UnityEngine.Object.FindObjectOfType<DesktopNavigation>().Target.Position, l_bolt.GetComponent<Collider>().bounds.center) < 1e-3f, 5);
            // A placing's keypoint: its action rows, not the trajectory's; in the XZ plane, no y angle.
            Assert.Equal((false, true), (Shown(Field<FloatEditor>(l_panel, "m_linearSpeed")), Shown(Field<BoolEditor>(l_panel, "m_snapToTarget"))));
            SceneJobTests.Pick(Field<TMP_Dropdown>(Field<EnumEditor>(l_panel, "m_orientation"), "m_input"), (int)TargetPointHandler.Orientation.XZ);
            Assert.Equal((true, false, true), (Shown(Field<FloatEditor>(l_panel, "m_xAngle")), Shown(Field<FloatEditor>(l_panel, "m_yAngle")), Shown(Field<FloatEditor>(l_panel, "m_zAngle"))));
            Assert.Equal("", SceneJobTests.Errors);
        }

        /// <summary>A point cloud's appearance panel: the splat size row shows only without automatic size, the gradient button not with the acquisition colour.</summary>
        [Fact]
        public void APointCloudsSplatSizeRowHidesUnderAutomaticSizeAndItsGradientUnderTheAcquisitionColour()
        {
            Start();
            string l_cloud = Path.Combine(m_root, "cloud.xyz");
            File.WriteAllLines(l_cloud, Enumerable.Range(0, 25).Select(p_point => $"{p_point % 5 * 0.1f} {p_point / 5 * 0.1f} 0 255 0 0"));
            m_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_cloud);
            SceneJobTests.RunUntil(() => m_scene.Application.DataModel.Entities.OfType<PointCloudEntity>().Any() && !UnityEngine.Object.FindObjectsOfType<ProgressDialog>().Any());
            PointCloudAppearanceComponent l_panel = Inspect<PointCloudAppearanceComponent>(m_scene.Application.DataModel.Entities.OfType<PointCloudEntity>().Single());
            Toggle l_automatic = Field<Toggle>(Field<BoolEditor>(l_panel, "m_automaticSizeEditor"), "m_toggle");
            bool l_sized = l_automatic.isOn;
            Assert.NotEqual(l_sized, Shown(Field<FloatEditor>(l_panel, "m_splatSize")));

            SceneJobTests.Click(l_automatic.gameObject);
            Assert.Equal(l_sized, Shown(Field<FloatEditor>(l_panel, "m_splatSize")));
            TMP_Dropdown l_colours = Field<TMP_Dropdown>(Field<EnumEditor>(l_panel, "m_colorSourceEditor"), "m_input");
            SceneJobTests.Pick(l_colours, (int)PCAppearanceHandler.ColorType.AQUISITION_COLOR);
            Assert.False(Shown(Field<Button>(l_panel, "m_activateGradient")));
        }

        /// <summary>The main menu's web service controller entry is refused for a model and, for a physical part, adds the controller whose panel lists its position units.</summary>
        [Fact]
        public void TheWebServiceControllerIsOfferedForAPhysicalPartNotForAModel()
        {
            Start();
            Transform l_model = SceneJobTests.Primitive(m_scene, Vector3.left);
            Transform l_part = SceneJobTests.Primitive(m_scene, Vector3.right);
            SceneEntity l_physical = SceneJobTests.Physicalise(m_scene, l_part.gameObject, KinematicsManager.PartType.MOBILE);

            Button Entry() => MainMenuToolsModesTests.Entry("Webservice/Controller");
            Inspect<XRSubscriberControllerComponent>(m_scene.Application.DataModel.GetEntityFromObject(l_model.gameObject));
            Assert.False(Entry().interactable);
            XRSubscriberControllerComponent l_panel = Inspect<XRSubscriberControllerComponent>(l_physical);
            SceneJobTests.Click(Entry().gameObject);

            Assert.True(l_panel.gameObject.activeInHierarchy);
            Assert.Equal(new[] { "m", "mm", "custom" }, Field<TMP_Dropdown>(Field<OptionsEditorUnit>(l_panel, "m_controllerPositionUnit"), "m_input").options.Select(p_option => p_option.text));
        }

        /// <summary>The scenario dialog's wait step row shows no settings or highlight buttons.</summary>
        [Fact]
        public void AWaitRowShowsNoSettingsOrHighlightButtons()
        {
            Start();
            m_scene.Application.OnExecuteCommand("scenario");
            Host.Step(2);
            SceneJobTests.Pick(Field<TMP_Dropdown>(ActiveDialog.Content.GetComponent<ScenarioDialog>(), "m_actionOption"), 4);
            Host.Step();

            ScenarioItem l_row = Assert.Single(ActiveDialog.Content.GetComponentsInChildren<ScenarioItem>());
            Assert.Equal((false, false, false), (Shown(l_row.Settings), Shown(l_row.HighlightObject), Shown(l_row.HighlightTarget)));
        }
    }
}
