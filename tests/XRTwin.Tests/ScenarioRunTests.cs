using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using RalmeTor.Assembly;
using RalmeTor.Studio;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;
using XRTwin.UI;
using static XRTwin.Tests.SessionViewer;

namespace XRTwin.Tests
{
    /// <summary>
    /// A project's scenario run in SIMULATION: made in the scenario dialog (a wait and a placing, then
    /// in a second series an image shown 1 s and hidden once complete, and a sound, then in a third a
    /// robot move of the part to a target moved 0.5 m by its move handle), saved and reopened; each
    /// SIMULATION runs its series in order, the image hidden until its step shows it, the sound played
    /// by its step, the robot's frame moved from its initial pose to the target, the targets' ghosts
    /// neither engine bodies nor identities; in DESIGN no step runs and the media are as they were.
    /// </summary>
    public class ScenarioRunTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-scenariorun-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private static Dialog ActiveDialog(MainScene p_scene) => p_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();

        /// <summary>The dialog's action p_action picked, its dialog opened.</summary>
        private static Transform Pick(MainScene p_scene, ScenarioDialog p_dialog, int p_action)
        {
            SceneJobTests.Pick(Field<TMP_Dropdown>(p_dialog, "m_actionOption"), p_action);
            Host.Step(2);
            return ActiveDialog(p_scene).Content.transform;
        }

        /// <summary>The dialog's action p_action (a placing or a robot move) on p_part: its picker, a click on the part, add target (at the part's pose), Done.</summary>
        private static void PickPartAndAddTarget(MainScene p_scene, ScenarioDialog p_dialog, int p_action, Transform p_part)
        {
            Transform l_content = Pick(p_scene, p_dialog, p_action);
            SceneJobTests.Click(l_content.Find("m_partToPlace/m_pickerToggle").gameObject);
            SceneJobTests.EnterSceneWindow();
            PickerMeasureDragTests.ClickPart(p_scene, p_part);
            SceneJobTests.Click(l_content.Find("m_addTarget").gameObject);
            ClickButton(ActiveDialog(p_scene), "m_okButton");
            Host.Step();
        }

        [Fact]
        public void EachSimulationRunsTheScenarioItsMediaShownAndPlayedByTheirStepsAndNoStepRunsInDesign()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            Transform l_bolt = SceneJobTests.Primitive(l_scene, -1.5f * l_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform.right, "CUBE");
            SceneJobTests.Physicalise(l_scene, l_bolt.gameObject, KinematicsManager.PartType.MOBILE);
            string l_png = Path.Combine(m_root, "photo.png");
            File.WriteAllBytes(l_png, new Texture2D(8, 4).EncodeToPNG());
            string l_wav = Path.Combine(m_root, "beep.wav");
            File.WriteAllBytes(l_wav, new byte[44]);
            foreach (string l_file in new[] { l_png, l_wav })
                l_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_file);
            SceneJobTests.RunUntil(() => l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Any() && l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Any());
            Transform l_image = l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Single().ScenePart.transform;
            l_scene.Application.OnExecuteCommand("scenario");
            Host.Step(2);
            ScenarioDialog l_dialog = ActiveDialog(l_scene).Content.GetComponent<ScenarioDialog>();

            // Series 1: a wait, and the bolt placed on a target at its pose.
            Pick(l_scene, l_dialog, 4);
            PickPartAndAddTarget(l_scene, l_dialog, 0, l_bolt);
            // Series 2: the image (clicked with the media's picker) shown 1 s and hidden once complete; the sound (its row dropped).
            SceneJobTests.Click(Field<UnityEngine.UI.Button>(l_dialog, "m_addSeries").gameObject);
            Transform l_media = Pick(l_scene, l_dialog, 2);
            SceneJobTests.Click(l_media.Find("m_media/m_pickerToggle").gameObject);
            SceneJobTests.EnterSceneWindow();
            NavigationSettingsTests.Pointer(l_scene, l_image.position, true);
            Type(l_media.GetComponentInChildren<FloatEditor>().Input, "1");
            SceneJobTests.Click(Field<UnityEngine.UI.Toggle>(l_media.GetComponentInChildren<BoolEditor>(), "m_toggle").gameObject);
            ClickButton(ActiveDialog(l_scene), "m_okButton");
            l_media = Pick(l_scene, l_dialog, 3);
            HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single().ScenePart), null, l_media.Find("m_media").gameObject);
            ClickButton(ActiveDialog(l_scene), "m_okButton");
            // Series 3: the bolt moved by a robot to a target, the target then moved 0.5 m by its move handle.
            SceneJobTests.Click(Field<UnityEngine.UI.Button>(l_dialog, "m_addSeries").gameObject);
            PickPartAndAddTarget(l_scene, l_dialog, 1, l_bolt);
            ClickButton(ActiveDialog(l_scene), "m_closeButton");
            Transform l_target = UnityEngine.Object.FindObjectOfType<XdeAsbRobotKeypoint>().transform;
            SceneJobTests.Click(SceneJobTests.Row(l_scene, l_target.gameObject).gameObject);
            SceneJobTests.EnterSceneWindow();
            // The host's button pressed in the Scene window makes it the editor's active one.
            Host.KeyDown(KeyCode.Mouse0);
            Host.Step();
            Host.KeyUp(KeyCode.Mouse0);
            Vector3 Screen(Vector3 p_point) => l_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.WorldToScreenPoint(p_point);
            SelectionInspectorTests.DragInTheSceneWindow(Screen(l_target.position + new Vector3(0.5f, 0, 0)), Screen(l_target.position + new Vector3(1, 0, 0)));
            SceneJobTests.SaveAndReopen(l_scene);

            XdeAsbStep[] l_steps = UnityEngine.Object.FindObjectsOfType<XdeAsbStep>().Where(p_step => !(p_step is XdeAsbScenario)).ToArray();
            AsbImage l_show = l_steps.OfType<AsbImage>().Single();
            AsbAudio l_sound = l_steps.OfType<AsbAudio>().Single();
            GameObject l_screen = l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Single().ScenePart.GetComponent<MediaPlayer>().Screen;
            AudioSource l_source = l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single().ScenePart.GetComponent<AudioSource>();
            XdeAsbRobotMove l_move = l_steps.OfType<XdeAsbRobotMove>().Single();
            XdeAsbKeypoint[] l_ghosts = { l_steps.OfType<XdeAsbPlacing>().Single().keypoints.Single(), l_move.keypoints.Single() };
            Transform l_frame = l_move.robotCoupling.H_ref;
            Assert.NotNull(l_frame);
            (Vector3 Start, Vector3 End) l_path = (l_frame.position, l_move.keypoints.Single().transform.position);
            Assert.Equal(5, l_steps.Length);
            Assert.Equal(0.5f, Vector3.Distance(l_path.Start, l_path.End), 3);
            for (int l_run = 0; l_run < 2; l_run++)
            {
                SceneJobTests.GoToSimulation(l_scene);
                Assert.DoesNotContain(l_ghosts, p_ghost => p_ghost.GetComponent<RalmeTor.Core.XdeRigidBody>() != null || p_ghost.GetComponent<XdeNetwork.XdeIdentity>() != null);
                Assert.True(l_steps.OfType<XdeAsbTempo>().Single().IsActive);
                Assert.False(l_show.IsActive || l_screen.activeInHierarchy);
                SceneJobTests.RunUntil(() => l_show.IsActive);
                Assert.True(l_steps.OfType<XdeAsbTempo>().Single().IsCompleted && l_steps.OfType<XdeAsbPlacing>().Single().IsCompleted);
                Assert.True(l_screen.activeInHierarchy && l_source.isPlaying);
                SceneJobTests.RunUntil(() => l_show.IsCompleted);
                Assert.False(l_screen.activeInHierarchy);
                SceneJobTests.RunUntil(() => l_sound.IsCompleted);
                SceneJobTests.RunUntil(() => l_move.IsActive);
                Assert.Equal(0f, Vector3.Distance(l_path.Start, l_frame.position), 4);
                SceneJobTests.RunUntil(() => UnityEngine.Object.FindObjectOfType<XdeAsbScenario>().IsCompleted);
                Assert.True(l_move.IsCompleted);
                Assert.Equal(0f, Vector3.Distance(l_path.End, l_frame.position), 4);

                l_scene.Application.OnExecuteCommand("stopsimulation");
                SceneJobTests.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.DESIGN && !l_scene.Application.ApplicationModeMachine.Processing);
                Host.Step(5);
                Assert.DoesNotContain(l_steps, p_step => p_step.IsActive || p_step.IsCompleted);
                Assert.True(l_screen.activeInHierarchy && !l_source.isPlaying);
            }
            // The scene's web service has no address (the user's setting): its reader logs that in SIMULATION.
            Assert.Equal("", SceneJobTests.Errors.Replace("Error: Invalid URI: The URI is empty.", "").Replace("\n---\n", ""));
        }
    }
}
