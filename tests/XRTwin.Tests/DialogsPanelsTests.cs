/*
 * Drives the main scene end to end through its dialogs and panels. Each fact builds a scene under
 * its own temp folder and opens a new project. It then issues commands, clicks widgets, types,
 * drags hierarchy rows or aims the pointer, stepping the host between actions. Finally it asserts
 * on the data model, the scenario's steps, the saved metadata or the logs. The helpers below open
 * the scenario dialog, read the active window's dialog and make placing or robot-move steps, while
 * the internal AddVirtuose lets other test classes reuse the device setup. Host.Step calls after
 * each command or click let the dialog open before the next lookup reads the active window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using RalmeTor.Assembly;
using RalmeTor.Core;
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
    /// Dialog and panel jobs through the main scene, its dialogs' widgets and the pointer: the scenario
    /// dialog's actions, the placing and robot-move dialogs' pickers, the physics preset, the cutting
    /// plane's mask, the CAD properties rows, the device settings dialog and the collision groups.
    /// </summary>
    public class DialogsPanelsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per fact, so each fact gets its own root, named with a new
        /// GUID in "N" form, and no two facts share project files.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-dialogs-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs after every fact and clears the thread's synchronization context, so whatever
        /// context a fact left installed does not carry over into the next fact on that thread.
        /// </summary>
        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>
        /// Reads whichever window is active at the call, so after a command or click opens a window
        /// the host must be stepped before this is used, or the lookup sees the window underneath.
        /// </summary>
        private static Dialog ActiveDialog(MainScene p_scene) => p_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();

        /// <summary>"scenario": the scenario dialog opened.</summary>
        private static ScenarioDialog OpenScenario(MainScene p_scene)
        {
            p_scene.Application.OnExecuteCommand("scenario");
            // Two frames let the command's window open and become the active one before it is
            // read.
            Host.Step(2);
            return ActiveDialog(p_scene).Content.GetComponent<ScenarioDialog>();
        }

        /// <summary>The dialog's step rows shown.</summary>
        private static ScenarioItem[] Rows(ScenarioDialog p_dialog) =>
            p_dialog.GetComponentsInChildren<ScenarioItem>().ToArray();

        /// <summary>The scene's scenario's steps.</summary>
        private static XdeAsbStep[] Steps(MainScene p_scene) =>
            ScenarioManager.GetScenarioSeries(UnityEngine.Object.FindObjectOfType<ScenarioManager>().GetRelevantScenarios().First()).SelectMany(p_serie => p_serie).ToArray();

        /// <summary>
        /// Imports an image and a sound, then adds two waits and checks that they survive a save
        /// and reopen. It then adds an image step by the picker and an audio step by a drag, and
        /// after a second reopen checks the four numbered rows and the image step's binding.
        /// </summary>
        [Fact]
        public void EachActionOfTheScenarioDialogAddsItsStepAndTheProjectKeepsIt()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            // An image the project holds (imported as "import" does once its file dialog returns the file).
            string l_png = Path.Combine(m_root, "photo.png");
            // A new 6×3 texture encoded to PNG gives a decodable image file for the import; the
            // ImageEntity only appears later, hence RunUntil.
            File.WriteAllBytes(l_png, new Texture2D(6, 3).EncodeToPNG());
            l_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_png);
            SceneJobTests.RunUntil(() => l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Any());
            string l_wav = Path.Combine(m_root, "beep.wav");
            // The sound file is zero-filled; the test waits only until its AudioEntity appears in
            // the data model.
            File.WriteAllBytes(l_wav, new byte[44]);
            l_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_wav);
            SceneJobTests.RunUntil(() => l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Any());
            // Both media entities must exist before the dialog opens, since the later picks and
            // drags look each one up with Single.
            ScenarioDialog l_dialog = OpenScenario(l_scene);
            TMP_Dropdown l_actions = Field<TMP_Dropdown>(l_dialog, "m_actionOption");

            // Wait, then image / video (its media dialog opens) and wait again.
            SceneJobTests.Pick(l_actions, 4);
            // One frame lets the dropdown's choice add its row.
            Host.Step();
            ScenarioItem l_row = Assert.Single(Rows(l_dialog));
            Assert.NotNull(l_row.transform.Find("m_image").GetComponent<Image>().sprite);
            // Index 4 adds a wait row with an icon sprite and the default name "Wait 1 sec".
            Assert.Equal("Wait 1 sec", l_row.ActionName.Input.text);
            SceneJobTests.Pick(l_actions, 2);
            Host.Step(2);
            Assert.NotNull(ActiveDialog(l_scene).Content.GetComponent<MediaDialog>());
            // Index 2 opens the media dialog above the scenario dialog; closing it with no media
            // chosen adds no step, which is why one more wait gives exactly two rows and two
            // XdeAsbTempo steps.
            ClickButton(ActiveDialog(l_scene), "m_closeButton");
            SceneJobTests.Pick(l_actions, 4);
            Host.Step();
            Assert.Equal(2, Rows(l_dialog).Length);
            Assert.Equal(2, Steps(l_scene).OfType<XdeAsbTempo>().Count());
            // The media dialog is gone, so this closes the scenario dialog itself before the save.
            ClickButton(ActiveDialog(l_scene), "m_closeButton");

            SceneJobTests.SaveAndReopen(l_scene);
            // Steps reads the ScenarioManager afresh, so two tempo steps after the reload show
            // both waits were saved.
            Assert.Equal(2, Steps(l_scene).OfType<XdeAsbTempo>().Count());
            // The old dialog was closed, so a new one is opened and its rows' index labels are
            // read in order.
            l_dialog = OpenScenario(l_scene);
            Assert.Equal(new[] { "1.", "2." }, Rows(l_dialog).Select(p_row => p_row.transform.Find("m_index").GetComponent<TMP_Text>().text));
            // Image / video again, its media picked this time (the dialog's picker, a click on the image), then Done: its step added.
            SceneJobTests.Pick(Field<TMP_Dropdown>(l_dialog, "m_actionOption"), 2);
            Host.Step(2);
            // The picker toggle arms picking; entering the scene window and aiming at the image
            // part's position chooses the image as the media.
            SceneJobTests.Click(ActiveDialog(l_scene).Content.transform.Find("m_media/m_pickerToggle").gameObject);
            SceneJobTests.EnterSceneWindow();
            NavigationSettingsTests.Pointer(l_scene, l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Single().ScenePart.transform.position, true);
            ClickButton(ActiveDialog(l_scene), "m_okButton");
            // OK makes the image step the third row and the only AsbImage step.
            Assert.Equal(3, Rows(l_dialog).Length);
            Assert.Single(Steps(l_scene).OfType<AsbImage>());
            // Audio, its sound (no shape to click) dropped from its hierarchy row onto the media field, then Done.
            SceneJobTests.Pick(Field<TMP_Dropdown>(l_dialog, "m_actionOption"), 3);
            Host.Step(2);
            // The audio entity has no shape to aim at, so its hierarchy row is dragged onto the
            // dialog's media field instead.
            HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single().ScenePart), null, ActiveDialog(l_scene).Content.transform.Find("m_media").gameObject);
            ClickButton(ActiveDialog(l_scene), "m_okButton");
            Assert.Single(Steps(l_scene).OfType<AsbAudio>());
            Assert.Equal("", SceneJobTests.Errors);
            // Saved and reopened, the media steps are kept and their rows shown, the image's bound to the image.
            ClickButton(ActiveDialog(l_scene), "m_closeButton");
            SceneJobTests.SaveAndReopen(l_scene);
            Assert.Equal(new[] { "1.", "2.", "3.", "4." }, Rows(OpenScenario(l_scene)).Select(p_row => p_row.transform.Find("m_index").GetComponent<TMP_Text>().text));
            // Same, not Equal: after the reload the image step's SceneEntity must be the very
            // ImageEntity instance the data model holds.
            Assert.Same(l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Single(), Steps(l_scene).OfType<AsbImage>().Single().SceneEntity);
            Assert.Equal("", SceneJobTests.Errors);
        }

        /// <summary>
        /// A placing (or robot move) step made in its dialog: the part's picker, a click on the part,
        /// "add target" (a keypoint at the part's pose), then Done.
        /// </summary>
        private static T PickPartAddTargetAndDone<T>(MainScene p_scene, ScenarioDialog p_scenario, int p_action, Transform p_part) where T : DialogContent
        {
            // p_action is the dropdown index; the facts below pass 0 for a placing and 1 for a
            // robot move, and the pick opens that action's dialog.
            SceneJobTests.Pick(Field<TMP_Dropdown>(p_scenario, "m_actionOption"), p_action);
            Host.Step(2);
            Dialog l_dialog = ActiveDialog(p_scene);
            T l_content = l_dialog.Content.GetComponent<T>();
            Button l_addTarget = l_content.transform.Find("m_addTarget").GetComponent<Button>();
            // "Add target" starts disabled; the assertion after the pick shows that choosing the
            // part is what enables it.
            Assert.False(l_addTarget.interactable);

            SceneJobTests.Click(l_content.transform.Find("m_partToPlace/m_pickerToggle").gameObject);
            // The picker toggle switches the tools controller to OBJECTPICKER, so the pointer
            // press that follows in the scene window chooses the part.
            Assert.Equal(InteractiveTool.OBJECTPICKER, UnityEngine.Object.FindObjectOfType<ToolsController>().CurrentTool);
            SceneJobTests.EnterSceneWindow();
            // Aiming at the centre of the part's collider bounds makes the pointer land on this
            // part and not on a neighbour.
            NavigationSettingsTests.Pointer(p_scene, p_part.GetComponent<Collider>().bounds.center, true);
            Assert.Equal(p_part.name, l_content.transform.Find("m_partToPlace/m_label").GetComponent<TMP_Text>().text);
            Assert.True(l_addTarget.interactable);
            SceneJobTests.Click(l_addTarget.gameObject);
            // The keypoint is named after the part plus "_Keypoint", e.g. part "Bolt" gives
            // "Bolt_Keypoint", and that name fills the target label.
            Assert.Equal(p_part.name + "_Keypoint", l_content.transform.Find("m_targetKeyPoint/m_label").GetComponent<TMP_Text>().text);
            ClickButton(l_dialog, "m_okButton");
            Host.Step();
            // The content is returned after its dialog has closed; the shown callers ignore it.
            return l_content;
        }

        /// <summary>
        /// Two mobile cubes sit 1.5 units either side of the camera along its right axis, so each
        /// aim hits only one. The placing (index 0) and robot move (index 1) must each bind the
        /// picked part and the keypoint added for it.
        /// </summary>
        [Fact]
        public void ThePlacingAndRobotMoveDialogsPickAPartByAClickAddItsTargetAndMakeTheirStep()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            Transform l_camera = l_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            Transform l_bolt = SceneJobTests.Primitive(l_scene, -1.5f * l_camera.right, "CUBE");
            Transform l_robot = SceneJobTests.Primitive(l_scene, 1.5f * l_camera.right, "CUBE");
            (l_bolt.name, l_robot.name) = ("Bolt", "Robot");
            SceneJobTests.Physicalise(l_scene, l_bolt.gameObject, KinematicsManager.PartType.MOBILE);
            SceneJobTests.Physicalise(l_scene, l_robot.gameObject, KinematicsManager.PartType.MOBILE);
            ScenarioDialog l_dialog = OpenScenario(l_scene);

            PickPartAddTargetAndDone<PlacingDialog>(l_scene, l_dialog, 0, l_bolt);
            // "Add target" creates the keypoint as a sibling under the part's parent, at the
            // part's exact position and rotation.
            Transform l_keypoint = l_bolt.parent.Find("Bolt_Keypoint");
            Assert.Equal((l_bolt.position, l_bolt.rotation), (l_keypoint.position, l_keypoint.rotation));
            XdeAsbPlacing l_placing = Assert.Single(Steps(l_scene).OfType<XdeAsbPlacing>());
            // A placing keeps the part as its single interest point and the keypoint as its single
            // keypoint; a robot move keeps the part as its robot coupling.
            Assert.Same(l_bolt, l_placing.interestPoints.Single().transform);
            Assert.Same(l_keypoint, l_placing.keypoints.Single().transform);
            PickPartAddTargetAndDone<RobotMoveDialog>(l_scene, l_dialog, 1, l_robot);
            XdeAsbRobotMove l_move = Assert.Single(Steps(l_scene).OfType<XdeAsbRobotMove>());
            Assert.Same(l_robot, l_move.robotCoupling.transform);
            Assert.Same(l_robot.parent.Find("Robot_Keypoint"), l_move.keypoints.Single().transform);
            Assert.Equal(2, Rows(l_dialog).Length);
            // Placing again after another pick: its dialog opens again.
            SceneJobTests.Pick(Field<TMP_Dropdown>(l_dialog, "m_actionOption"), 0);
            // The dropdown's value went 0 then 1, so this pick changes it back to 0 and the
            // placing dialog must open once more.
            Host.Step(2);
            Assert.NotNull(ActiveDialog(l_scene).Content.GetComponent<PlacingDialog>());
            Assert.Equal("", SceneJobTests.Errors);
        }

        /// <summary>
        /// Two placing steps, then two robot move steps; the first of each edited in its dialog: the second's part
        /// (robot) picked by a click, its target dragged from the hierarchy, then Done: the step takes both.
        /// </summary>
        [Fact]
        public void APlacingOrRobotMoveStepEditedToAnotherPartAndTargetKeepsBoth()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            Transform l_camera = l_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            Transform[] l_parts = new[] { "Bolt", "Nut", "Robot", "Other" }.Select((p_name, p_i) =>
            {
                // Offsets 1.5·i − 2.25 place the four cubes at −2.25, −0.75, 0.75 and 2.25 along
                // the camera's right axis, 1.5 apart and centred on the origin.
                Transform l_part = SceneJobTests.Primitive(l_scene, (1.5f * p_i - 2.25f) * l_camera.right, "CUBE");
                l_part.name = p_name;
                SceneJobTests.Physicalise(l_scene, l_part.gameObject, KinematicsManager.PartType.MOBILE);
                return l_part;
            }).ToArray();
            ScenarioDialog l_scenario = OpenScenario(l_scene);
            // Makes one step for the first part and one for the second, reopens the first step's
            // dialog from its row's settings button and switches it to the second part and that
            // part's keypoint.
            void EditTheFirstToTheSecond<T>(int p_action, Transform p_first, Transform p_second) where T : DialogContent
            {
                PickPartAddTargetAndDone<T>(l_scene, l_scenario, p_action, p_first);
                PickPartAddTargetAndDone<T>(l_scene, l_scenario, p_action, p_second);
                // Placings take rows 0 and 1 and the robot moves follow at rows 2 and 3; p_action
                // 0 gives row 0 and p_action 1 gives row 2, the first step of each pair.
                SceneJobTests.Click(Rows(l_scenario)[2 * p_action].Settings.gameObject);
                Host.Step(2);
                Dialog l_dialog = ActiveDialog(l_scene);
                SceneJobTests.Click(l_dialog.Content.transform.Find("m_partToPlace/m_pickerToggle").gameObject);
                SceneJobTests.EnterSceneWindow();
                NavigationSettingsTests.Pointer(l_scene, p_second.GetComponent<Collider>().bounds.center, true);
                // The target is dragged from the hierarchy, reusing the keypoint the second step
                // already made rather than pressing "add target".
                HierarchyTests.Drag(SceneJobTests.Row(l_scene, p_second.parent.Find(p_second.name + "_Keypoint").gameObject), null, l_dialog.Content.transform.Find("m_targetKeyPoint").gameObject);
                ClickButton(l_dialog, "m_okButton");
                Host.Step();
            }

            EditTheFirstToTheSecond<PlacingDialog>(0, l_parts[0], l_parts[1]);
            EditTheFirstToTheSecond<RobotMoveDialog>(1, l_parts[2], l_parts[3]);

            // First() is the edited step, now pointing at the second part and its keypoint, e.g.
            // Nut and Nut_Keypoint.
            XdeAsbPlacing l_placing = Steps(l_scene).OfType<XdeAsbPlacing>().First();
            Assert.Same(l_parts[1], l_placing.interestPoints.Single().transform);
            Assert.Same(l_parts[1].parent.Find("Nut_Keypoint"), l_placing.keypoints.Single().transform);
            XdeAsbRobotMove l_move = Steps(l_scene).OfType<XdeAsbRobotMove>().First();
            Assert.Same(l_parts[3], l_move.robotCoupling.transform);
            Assert.Same(l_parts[3].parent.Find("Other_Keypoint"), l_move.keypoints.Single().transform);
        }

        /// <summary>
        /// The preset is chosen in the project settings dialog and applied with OK. It must then be
        /// found in the project's metadata file, and the reopened physics tab must show it again.
        /// </summary>
        [Fact]
        public void ThePhysicsPresetChosenIsAppliedToTheProjectAndShownWhenTheTabReopens()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            XRTwinProject l_project = SceneJobTests.OpenNewProject(l_scene);
            // Each call runs the settings command afresh and returns the physics tab's preset
            // dropdown from the new dialog.
            TMP_Dropdown Preset()
            {
                l_scene.Application.OnExecuteCommand("settings");
                Host.Step(2);
                // Passing true finds the physics tab even while it is inactive.
                return Field<TMP_Dropdown>(ActiveDialog(l_scene).Content.GetComponentInChildren<PhysicsSettingsTab>(true), "m_preset");
            }
            TMP_Dropdown l_preset = Preset();

            // The physics toggle is clicked first, then the preset at index 2 is picked, then OK
            // applies the dialog.
            SceneJobTests.Click(Field<Toggle>(ActiveDialog(l_scene).Content.GetComponent<ProjectSettingsDialog>(), "m_physicsToggle").gameObject);
            SceneJobTests.Pick(l_preset, 2);
            ClickButton(ActiveDialog(l_scene), "m_okButton");

            // Read back from the metadata file, so the choice reached disk and not only the
            // dialog's state.
            Assert.Equal(PhysicsEngineSettings.PhysicsEnginePreset.REALITY, ProjectMetadataSerializer.Read(l_project.MetadataPath).Preset);
            // A newly opened dialog shows index 2, so the tab reloads the applied preset.
            Assert.Equal(2, Preset().value);
        }

        [Fact]
        public void TheCuttingPlanesMaskCameraMakesItsMaskWithItsShader()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            SceneJobTests.Primitive(l_scene, Vector3.zero);
            // The MaskCamera is taken from the cutting plane controller's private field before the
            // plane is shown.
            MaskCamera l_mask = Field<MaskCamera>(UnityEngine.Object.FindObjectOfType<CuttingPlaneController>(), "m_maskCamera");

            l_scene.Application.OnExecuteCommand("cuttingplane");
            Host.Step(2);

            // Its camera, under the viewport's, renders the mask into the texture sized to the viewport.
            Camera l_maskCamera = Field<Camera>(l_mask, "m_maskCam");
            // The mask camera must be a child of the main camera, which keeps it following the
            // viewport's view.
            Assert.Same(l_mask.m_mainCamera.transform, l_maskCamera.transform.parent);
            Assert.Same(l_mask.m_maskRT, l_maskCamera.targetTexture);
            // The render texture's size is checked against the main camera's pixel size.
            Assert.Equal((l_mask.m_mainCamera.pixelWidth, l_mask.m_mainCamera.pixelHeight), (l_mask.m_maskRT.width, l_mask.m_maskRT.height));
            // No log message starting with "Mask camera" may be written while the mask is set up.
            Assert.DoesNotContain(Debug.Logs, p_log => p_log.Message.StartsWith("Mask camera"));
        }

        [Fact]
        public void TheCuttingPlaneHeldSnappedByA15DegreeTurnOfItsRotationHandleLeavesItAt30()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            SceneJobTests.Primitive(l_scene, Vector3.zero);
            l_scene.Application.OnExecuteCommand("cuttingplane");
            // Both commands are issued before the frames, so the plane is shown and the rotate
            // tool is active when the handle is looked up.
            l_scene.Application.OnExecuteCommand("rotate");
            Host.Step(2);
            Transform l_plane = GameObject.Find("CuttingPlane").transform;
            // The camera of the runtime window that holds the rotation handle, so screen points
            // match what the handle sees.
            Camera l_camera = UnityEngine.Object.FindObjectOfType<Battlehub.RTHandles.RotationHandle>().GetComponentInParent<Battlehub.RTCommon.RuntimeWindow>().Camera;
            // The handle's x axis on screen, a quarter of the camera's distance long; a drag along it of an axis' length turns the plane a radian.
            Vector3 l_start = l_camera.WorldToScreenPoint(l_plane.position);
            Vector3 l_axis = l_camera.WorldToScreenPoint(l_plane.position + Vector3.right * 0.25f * Vector3.Distance(l_camera.transform.position, l_plane.position)) - l_start;
            SceneJobTests.EnterSceneWindow();
            float Turn()
            {
                // The press lands half an axis length from the plane's centre to grab the handle;
                // the drag then moves a further 15·Deg2Rad ≈ 0.262 axis lengths, which by the note
                // above is a 15° turn.
                Host.MousePosition(l_start + l_axis * 0.5f);
                Host.KeyDown(KeyCode.Mouse0);
                Host.Step();
                Host.MousePosition(l_start + l_axis * (0.5f + 15f * Mathf.Deg2Rad));
                Host.Step();
                Host.KeyUp(KeyCode.Mouse0);
                Host.Step(2);
                // The plane's tilt in degrees, measured as the angle between world up and the
                // plane's up.
                return Vector3.Angle(Vector3.up, l_plane.up);
            }

            // The same drag runs twice: after the first the plane is within 0.01° of upright, and
            // after the second it is within 0.1° of 30°.
            Assert.InRange(Turn(), 0f, 0.01f);
            Assert.InRange(Turn(), 29.9f, 30.1f);
        }

        /// <summary>
        /// Seven CAD properties are set on a part. Aiming at it makes the panel show the first
        /// five; the show-all toggle shows all seven, and toggling it again goes back to five.
        /// </summary>
        [Fact]
        public void TheCadPropertiesPanelShowsOneRowPerPropertyFiveThenAllSeven()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            Transform l_part = SceneJobTests.Primitive(l_scene, Vector3.zero);
            SceneEntity l_entity = l_scene.Application.DataModel.GetEntityFromObject(l_part.gameObject);
            // The part's properties as a CAD import gives them (the part not selected meanwhile).
            l_scene.Application.DataModel.Selection.ClearSelection();
            l_scene.Application.DataModel.Managers.Models.AddFeature(new[] { l_entity }, Feature.CAD_PROPERTIES);
            Assert.True(l_entity.TryGetBehaviour(Feature.CAD_PROPERTIES, out CadPropertiesBehaviour l_properties));
            // Keys and values are parallel lists, prop1..prop7 with v1..v7, so each shown row
            // reads like "prop1=v1".
            l_properties.keys.AddRange(Enumerable.Range(1, 7).Select(p_i => "prop" + p_i));
            l_properties.values.AddRange(Enumerable.Range(1, 7).Select(p_i => "v" + p_i));
            // Passing true includes inactive objects, and Single checks that exactly one panel
            // exists.
            CadPropertiesComponent l_panel = UnityEngine.Object.FindObjectsOfType<CadPropertiesComponent>(true).Single();
            string[] Shown() => l_panel.GetComponentsInChildren<CadPropertiesEntry>().Select(p_row => p_row.Key + "=" + p_row.Value).ToArray();

            SceneJobTests.EnterSceneWindow();
            // Aiming at the part in the scene window is what brings its rows into the panel.
            NavigationSettingsTests.Pointer(l_scene, l_part.GetComponent<Collider>().bounds.center, true);
            Host.Step();
            // With show-all off, the panel lists the first five pairs in key order.
            Assert.Equal(Enumerable.Range(1, 5).Select(p_i => $"prop{p_i}=v{p_i}"), Shown());
            SceneJobTests.Click(Field<Toggle>(l_panel, "m_showAllToggle").gameObject);
            Host.Step();
            Assert.Equal(Enumerable.Range(1, 7).Select(p_i => $"prop{p_i}=v{p_i}"), Shown());
            SceneJobTests.Click(Field<Toggle>(l_panel, "m_showAllToggle").gameObject);
            Host.Step();
            Assert.Equal(5, Shown().Length);
            Assert.Equal("", SceneJobTests.Errors);
        }

        /// <summary>
        /// What "addvirtuose" does behind the licence check: the HAPTIC physics preset, the arm from the scene's template under
        /// the scene objects, the player's device with its observation frame and its DEVICE feature; then the player's row
        /// clicked: the arm and the device panel.
        /// </summary>
        internal static (GameObject Arm, DeviceComponent Panel) AddVirtuose(MainScene p_scene)
        {
            PlayerEntity l_player = p_scene.Application.DataModel.Managers.Players.CurrentPlayer;
            DeviceController l_devices = UnityEngine.Object.FindObjectOfType<DeviceController>();
            // The preset is stored as the int value of the HAPTIC enum member.
            UnityEngine.Object.FindObjectOfType<SettingsController>().PhysicPreset = (int)PhysicsEngineSettings.PhysicsEnginePreset.HAPTIC;
            // The arm is cloned from the device controller's private template and parented under
            // the scene objects.
            var l_arm = UnityEngine.Object.Instantiate(Field<GameObject>(l_devices, "m_virtuoseTemplate"), p_scene.SceneObjects.transform);
            var l_complement = new ManipulatorComplement(DeviceController.ManipulatorType.VIRTUOSE, UnityEngine.Object.FindObjectOfType<XdeScene>(), l_devices);
            l_player.AddController(l_devices, l_complement, l_arm);
            // The observation frame is set for device index 0 from the complement's camera type,
            // index and frame.
            l_devices.SetObservationFrameInfo(0, l_complement, l_complement.m_cameraType, l_complement.m_cameraIndex, l_complement.m_cameraFrame);
            // Index 0 matches the observation frame above and the index later passed to
            // GetTranslationFactor; scenePart holds the arm's instance ID.
            l_player.Device = new UserBehaviour.Device { index = 0, Type = DeviceController.ManipulatorType.VIRTUOSE, scenePart = l_arm.GetInstanceID() };
            p_scene.Application.DataModel.Managers.Players.AddFeature(new[] { l_player }, Feature.DEVICE);
            // The selection is cleared first, so the row click leaves only the player selected and
            // its device panel shown.
            p_scene.Application.DataModel.Selection.ClearSelection();
            SceneJobTests.Click(SceneJobTests.Row(p_scene, l_player.ScenePart).gameObject);
            // Passing true finds the panel whether or not it is active; the caller asserts that it
            // is.
            return (l_arm, UnityEngine.Object.FindObjectsOfType<DeviceComponent>(true).Single());
        }

        /// <summary>
        /// Opens the device settings dialog from the Virtuose panel, turns on simulation and types
        /// a translation factor. After OK, that factor must be set for device 0.
        /// </summary>
        [Fact]
        public void TheDeviceSettingsDialogOpensAndApplySetsTheTypedTranslationFactorOnTheArm()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            DeviceController l_devices = UnityEngine.Object.FindObjectOfType<DeviceController>();
            DeviceComponent l_panel = AddVirtuose(l_scene).Panel;
            Assert.True(l_panel.gameObject.activeInHierarchy);

            SceneJobTests.Click(Field<Button>(l_panel, "m_openSettingDialog").gameObject);
            Host.Step(2);
            Dialog l_dialog = ActiveDialog(l_scene);
            DeviceSettings l_settings = l_dialog.Content.GetComponent<DeviceSettings>();
            SceneJobTests.Click(Field<Toggle>(l_settings, "m_simulationToggle").gameObject);
            SessionViewer.Type(Field<TMP_InputField>(l_settings, "m_translationFactor"), "2.5");
            ClickButton(l_dialog, "m_okButton");

            // 2.5 is exact as a double, so plain equality holds once the typed text is parsed and
            // applied to device 0.
            Assert.Equal(2.5, l_devices.GetTranslationFactor(0));
            Assert.Equal("", SceneJobTests.Errors);
        }

        [Fact]
        public void TheKinematicsManagerHoldsAGroupPerPartTypeOfTheRuleSetAndAPhysicalPartGetsItsTypes()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            // The build alone must write no log mentioning "collision group", before any project
            // is opened.
            Assert.DoesNotContain(Debug.Logs, p_log => p_log.Message.Contains("collision group"));
            KinematicsManager l_kinematics = UnityEngine.Object.FindObjectOfType<KinematicsManager>();

            SceneJobTests.OpenNewProject(l_scene);
            Transform l_part = SceneJobTests.Primitive(l_scene, Vector3.zero);
            SceneJobTests.Physicalise(l_scene, l_part.gameObject, KinematicsManager.PartType.FIXED);
            // The manager's groups are indexed by the int value of PartType, so a FIXED part's
            // rigid body must hold the group at index (int)FIXED.
            Assert.Contains(l_kinematics.collisionGroups[(int)KinematicsManager.PartType.FIXED], l_part.GetComponent<XdeRigidBody>().collisionGroups);
        }
    }
}
