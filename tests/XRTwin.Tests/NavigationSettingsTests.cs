/*
 * Runs two scene-level jobs, each on a main scene built in its own temp root and each clearing the
 * thread's synchronization context as its last step. The settings test picks a navigation style
 * and toggles shadows in the settings dialog, applies them with OK, and checks where each is kept:
 * PlayerPrefs and the project's metadata file. The measure test first leaves the project for the
 * launcher and loads it again, then places a measure between two parts and removes it. Pointer is
 * shared with other test classes to move, and optionally click, the host pointer at a world point
 * seen through the displayed camera.
 */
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
            // The dropdown's options must be the NavigationSoftware names in declaration order, so
            // an option's index can be looked up by its text.
            Assert.Equal(Enum.GetNames(typeof(NavigationSoftware)), l_styles.options.Select(p_option => p_option.text));

            // The CATIA option is found by its text rather than a fixed index, so the test does
            // not depend on where it sits.
            SceneJobTests.Pick(l_styles, l_styles.options.FindIndex(p_option => p_option.text == "CATIA"));
            // The graphics tab clicked, then its shadows toggle.
            SceneJobTests.Click(l_dialog.Content.transform.Find("m_graphicsToggle").gameObject);
            SceneJobTests.Click(l_shadows.gameObject);
            SessionViewer.ClickButton(l_dialog, "m_okButton");

            Assert.True(l_dialog.IsClosed);
            // Navigation is kept in PlayerPrefs as the enum's int value. Shadows go to the
            // project's metadata file and are compared with the toggle's final state, so the check
            // holds whether the toggle started on or off.
            Assert.Equal((int)NavigationSoftware.CATIA, PlayerPrefs.GetInt(ApplicationSettings.NAVIGATION_KEY));
            Assert.Equal(l_shadows.isOn, ProjectMetadataSerializer.Read(l_project.MetadataPath).ShadowsEnabled);
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>The host's pointer moved over the Scene window to p_point's pixel, then clicked there if p_click.</summary>
        internal static void Pointer(MainScene p_scene, Vector3 p_point, bool p_click)
        {
            // The world point is projected to screen pixels with the displayed camera; the step
            // lets the hover register before any click.
            Host.MousePosition(p_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.WorldToScreenPoint(p_point));
            Host.Step();
            if (p_click)
                SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<XRTwin.UI.Scene.XRSceneView>().gameObject);
        }

        [Fact]
        public void TwoClicksInMeasureOnTwoPartsGiveAMeasureLabelledWithTheirDistanceWhichItsDeleteButtonRemoves()
        {
            MainScene l_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-tools-" + Guid.NewGuid().ToString("N")));
            SceneJobTests.OpenNewProject(l_scene);
            // The project left for the launcher (its warning accepted) and opened again.
            SceneJobTests.LeaveForTheLauncher(l_scene);
            bool l_loaded = false;
            l_scene.Serialization.SceneLoaded += () => l_loaded = true;
            l_scene.Application.OnExecuteCommand("loadscene");
            // The wait covers the load event, DESIGN mode and the mode machine no longer
            // processing, so parts are not added during a mode change.
            SceneJobTests.RunUntil(() => l_loaded && l_scene.Application.CurrentMode == XRApplicationMode.DESIGN && !l_scene.Application.ApplicationModeMachine.Processing);
            // Two parts (the primitives dialog's default) 6 m in front of the displayed camera, 1.5 m apart across and 0.4 m up.
            Transform l_camera = l_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            var l_faces = new List<Vector3>();
            foreach (Vector3 l_offset in new[] { -0.8f * l_camera.right, 0.7f * l_camera.right + 0.4f * l_camera.up })
            {
                Bounds l_bounds = SceneJobTests.Primitive(l_scene, l_offset).GetComponent<Collider>().bounds;
                // Subtracts the extents scaled component-wise by the camera's forward axis, which
                // gives the face nearest the camera; for forward (0, 0, 1) and extents (0.5, 1,
                // 0.5) the point is the centre minus (0, 0, 0.5).
                l_faces.Add(l_bounds.center - Vector3.Scale(l_camera.forward, l_bounds.extents));
            }
            l_scene.Application.OnExecuteCommand("measure");
            SceneJobTests.EnterSceneWindow();
            // Three decimals and a metre suffix, so a 1.5 m distance reads "1.500 m".
            string l_distance = Vector3.Distance(l_faces[0], l_faces[1]).ToString("F3") + " m";

            Pointer(l_scene, l_faces[0], true);
            // The measure being placed ends under the pointer.
            Pointer(l_scene, l_faces[1], false);
            MeasureLine l_measure = Assert.Single(UnityEngine.Object.FindObjectOfType<MeasureController>().GetComponentsInChildren<MeasureLine>());
            TMP_Text l_label = l_measure.GetComponentInChildren<TMP_Text>(true);
            Assert.Equal(l_distance, l_label.text);
            Pointer(l_scene, l_faces[1], true);

            // The second click keeps the same single measure and its label, rather than starting a
            // new one.
            Assert.Same(l_measure, Assert.Single(UnityEngine.Object.FindObjectOfType<MeasureController>().GetComponentsInChildren<MeasureLine>()));
            Assert.Equal(l_distance, l_label.text);
            // The pointer moved onto the label shows the delete button, which removes the measure.
            Pointer(l_scene, l_label.GetComponent<Collider>().bounds.center, false);
            Assert.True(l_measure.MeasureDeleter.gameObject.activeSelf);
            Pointer(l_scene, l_measure.MeasureDeleter.GetComponent<Collider>().bounds.center, true);
            // Unity's overloaded == reports a destroyed object as null, which Assert.Null would
            // not see, hence the comparison.
            Assert.True(l_measure == null);
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }
}
