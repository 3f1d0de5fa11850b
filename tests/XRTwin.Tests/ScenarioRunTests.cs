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
    /// in a second series an image shown 1 s and hidden once complete, and a sound), saved and
    /// reopened; each SIMULATION runs its series in order, the image hidden until its step shows it
    /// and the sound played by its step; in DESIGN no step runs and the media are as they were.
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
            Transform l_placing = Pick(l_scene, l_dialog, 0);
            SceneJobTests.Click(l_placing.Find("m_partToPlace/m_pickerToggle").gameObject);
            SceneJobTests.EnterSceneWindow();
            PickerMeasureDragTests.ClickPart(l_scene, l_bolt);
            SceneJobTests.Click(l_placing.Find("m_addTarget").gameObject);
            ActiveDialog(l_scene).Ok();
            Host.Step();
            // Series 2: the image (clicked with the media's picker) shown 1 s and hidden once complete; the sound (its row dropped).
            SceneJobTests.Click(Field<UnityEngine.UI.Button>(l_dialog, "m_addSeries").gameObject);
            Transform l_media = Pick(l_scene, l_dialog, 2);
            SceneJobTests.Click(l_media.Find("m_media/m_pickerToggle").gameObject);
            SceneJobTests.EnterSceneWindow();
            NavigationSettingsTests.Pointer(l_scene, l_image.position, true);
            Type(l_media.GetComponentInChildren<FloatEditor>().Input, "1");
            SceneJobTests.Click(Field<UnityEngine.UI.Toggle>(l_media.GetComponentInChildren<BoolEditor>(), "m_toggle").gameObject);
            ActiveDialog(l_scene).Ok();
            l_media = Pick(l_scene, l_dialog, 3);
            HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single().ScenePart), null, l_media.Find("m_media").gameObject);
            ActiveDialog(l_scene).Ok();
            ActiveDialog(l_scene).Close();
            SceneJobTests.SaveAndReopen(l_scene);

            XdeAsbStep[] l_steps = UnityEngine.Object.FindObjectsOfType<XdeAsbStep>().Where(p_step => !(p_step is XdeAsbScenario)).ToArray();
            AsbImage l_show = l_steps.OfType<AsbImage>().Single();
            AsbAudio l_sound = l_steps.OfType<AsbAudio>().Single();
            GameObject l_screen = l_scene.Application.DataModel.Entities.OfType<ImageEntity>().Single().ScenePart.GetComponent<MediaPlayer>().Screen;
            AudioSource l_source = l_scene.Application.DataModel.Entities.OfType<AudioEntity>().Single().ScenePart.GetComponent<AudioSource>();
            Assert.Equal(4, l_steps.Length);
            for (int l_run = 0; l_run < 2; l_run++)
            {
                SceneJobTests.GoToSimulation(l_scene);
                Assert.True(l_steps.OfType<XdeAsbTempo>().Single().IsActive);
                Assert.False(l_show.IsActive || l_screen.activeInHierarchy);
                SceneJobTests.RunUntil(() => l_show.IsActive);
                Assert.True(l_steps.OfType<XdeAsbTempo>().Single().IsCompleted && l_steps.OfType<XdeAsbPlacing>().Single().IsCompleted);
                Assert.True(l_screen.activeInHierarchy && l_source.isPlaying);
                SceneJobTests.RunUntil(() => l_show.IsCompleted);
                Assert.False(l_screen.activeInHierarchy);
                SceneJobTests.RunUntil(() => l_sound.IsCompleted);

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
