/*
 * Drives combine and unmerge, the web-service features, replay loading and the environment dialog
 * through a full main scene. The SceneJobTests helpers, imported statically, build and open
 * projects, click, pick, step and wait. Each test builds in a root folder unique to its test-class
 * instance. The class's Dispose clears the synchronisation context after every test, so a context
 * set during one test does not carry into the next. The last test runs a local HTTP listener as
 * the web service: it records what the application posts and answers every request with one fixed
 * JSON body.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using RalmeTor.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using XRTwin.Data;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// Reopen and service jobs through the main scene: a top-level group combined then uncombined gives its parts
    /// back; web-service
    /// features: a reader kept on reopen, a sensor posting to the web service and a reader
    /// taking its value from it in SIMULATION; a missing replay refused from the
    /// launcher, the environment chosen replacing the current one.
    /// </summary>
    public class ReopenAndServicesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own Guid-named root.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-reopen-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        [Fact]
        public void TopLevelGroupCombinedThenUncombinedGivesThePartsBack()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            DataModel l_model = l_scene.Application.DataModel;
            var l_assembly = new GameObject("Assembly");
            l_assembly.transform.SetParent(l_scene.SceneObjects.transform);
            MeshObject("Plate", l_assembly.transform);
            // The bolt sits one unit above the plate; its position is checked after unmerging to
            // show it kept its world placement.
            MeshObject("Bolt", l_assembly.transform).transform.position = new Vector3(0, 1, 0);
            SceneEntity l_entity = (SceneEntity)l_model.ParseObject(l_assembly);
            l_model.Selection.UpdateSelectionIfNecessary(new[] { l_entity });
            l_scene.Application.OnExecuteCommand("combineselection");
            // The combine command leaves the new group at the head of the selection, which marks
            // the end of the job.
            RunUntil(() => l_model.Selection.Entities.FirstOrDefault() is GroupEntity);
            GroupEntity l_group = l_model.Managers.Groups.Entities.Single();

            // The group's row right-clicked, its context menu's Unmerge entry clicked.
            Click(Tree.Rows.Single(p_row => p_row.Item == l_group).gameObject, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            // The Unmerge entry is found by its label among the context menu's buttons.
            Click(UnityEngine.Object.FindObjectOfType<ContextMenuPanel>().GetComponentsInChildren<UnityEngine.UI.Button>().Single(p_entry => p_entry.GetComponentInChildren<TMPro.TMP_Text>().text == "Unmerge").gameObject);
            RunUntil(() => l_model.Managers.Groups.Entities.Count == 0);
            // One more host step lets work queued after the group's removal finish before the
            // hierarchy is checked.
            Host.Step();

            // The original entity must come back, not a copy. It must be last among the roots,
            // under the scene objects, with Plate then Bolt in their first order.
            Assert.Same(l_entity, l_model.RootEntities.Last());
            Assert.Same(l_scene.SceneObjects.transform, l_entity.ScenePart.transform.parent);
            Assert.Equal(new[] { "Plate", "Bolt" }, l_entity.Children.Select(p_child => ((SceneEntity)p_child).ScenePart.name));
            Assert.Equal(new Vector3(0, 1, 0), ((SceneEntity)l_entity.Children.Last()).ScenePart.transform.position);
            Assert.Equal(4, ((SceneEntity)l_entity.Children.First()).ScenePart.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }

        [Fact]
        public void WsFeatureAddedInDesignPutsItsReaderOnTheObjectKeptOnReopenAndRemoved()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            DataModel l_model = l_scene.Application.DataModel;
            SceneEntity l_lamp = (SceneEntity)l_model.ParseObject(MeshObject("Lamp", l_scene.SceneObjects.transform));
            l_model.Selection.UpdateSelectionIfNecessary(new[] { l_lamp });
            l_scene.Application.OnExecuteCommand("ws_setcolor");
            // What the set-colour inspector does with the topic typed.
            l_lamp.NetworkSubscriberHandler.ColorPointer = "/door";
            // Setting the pointer on the handler must reach the reader component on the part at
            // once, before any save.
            Assert.Equal("/door", l_lamp.ScenePart.GetComponent<XdeWSToSetColor>().intPointer);

            SaveAndReopen(l_scene);

            SceneEntity l_reopened = l_model.Entities.Single(p_entity => p_entity.Name == "Lamp");
            XdeWSToSetColor l_reader = l_reopened.ScenePart.GetComponent<XdeWSToSetColor>();
            Assert.Equal("/door", l_reader.intPointer);
            // The test never sets the reader's part colours, yet they must read back as red then
            // green after reopening.
            Assert.Equal(new[] { Color.red, Color.green }, l_reader.partColors);
            ((WebserviceController)l_scene.Application.CommandHandlers.Single(p_handler => p_handler is WebserviceController)).RemoveWSSetColor(new[] { l_reopened });
            // After removal through the WebserviceController found among the command handlers, the
            // feature, the reader and the culler component must all be gone.
            Assert.False(l_reopened.HasFeature(Feature.WS_SETCOLOR));
            Assert.Null(l_reopened.ScenePart.GetComponent<XdeWSToSetColor>());
            Assert.Null(l_reopened.ScenePart.GetComponent<XdeWSCuller>());
        }

        /// <summary>
        /// Two parts' assemblies holding the same targets in other orders, both selected: the target picked in the
        /// panel's list and removed goes from each, the other target stays on each.
        /// </summary>
        [Fact]
        public void AssemblyTargetPickedAndRemovedGoesFromEverySelectedPartAndOnlyIt()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            DataModel l_model = l_scene.Application.DataModel;
            SceneEntity[] l_parts = new[] { "Press", "Robot", "Bolt", "Nut" }.Select(p_name => (SceneEntity)l_model.ParseObject(MeshObject(p_name, l_scene.SceneObjects.transform))).ToArray();
            l_model.Selection.UpdateSelectionIfNecessary(l_parts.Take(2).ToArray());
            l_scene.Application.OnExecuteCommand("ws_assembly");
            // What the panel's target picker does with the parts picked: Bolt then Nut on the press, Nut then Bolt on the robot.
            l_parts[0].NetworkSubscriberHandler.AssemblyTarget = l_parts[2].ScenePart.transform;
            // Each assignment adds a target rather than replacing the last one, which is how each
            // part ends up holding two.
            l_parts[0].NetworkSubscriberHandler.AssemblyTarget = l_parts[3].ScenePart.transform;
            l_parts[1].NetworkSubscriberHandler.AssemblyTarget = l_parts[3].ScenePart.transform;
            l_parts[1].NetworkSubscriberHandler.AssemblyTarget = l_parts[2].ScenePart.transform;
            Transform l_panel = UnityEngine.Object.FindObjectsOfType<WSAssemblyComponent>().Single().transform;
            TMPro.TMP_Dropdown l_targets = l_panel.Find("m_assemblyTargetDropdown").GetComponent<TMPro.TMP_Dropdown>();

            // The dropdown index is looked up by option text, so the pick does not depend on where
            // Bolt sits in the list.
            Pick(l_targets, l_targets.options.FindIndex(p_option => p_option.text == "Bolt"));
            Click(l_panel.Find("m_assemblyRemoveTargetBtn").gameObject);

            // Bolt was first on the press and second on the robot, so both parts keep only Nut
            // only if removal goes by target and not by position.
            Assert.All(l_parts.Take(2), p_part => Assert.Equal(new[] { "Nut" }, p_part.NetworkSubscriberHandler.AssemblyTargets));
        }

        [Fact]
        public void LoadReplayOfAMissingFileWarnsAndLeavesTheLauncherAsItWas()
        {
            MainScene l_scene = Build(m_root);
            // CreateProject leaves the application in the launcher, which is where the replay item
            // is used and where the mode must stay.
            XRTwinProject l_project = CreateProject(l_scene);
            bool l_loaded = false;
            l_scene.Serialization.SceneLoaded += () => l_loaded = true;
            // The entity count before the command is kept to show the failed load added or removed
            // none.
            int l_entities = l_scene.Application.DataModel.Entities.Count();
            string l_missing = Path.Combine(l_project.ReplaysPath, "gone.xrreplay");

            // The launcher's replay item of a file deleted since: the replay chosen, then "loadreplay".
            l_scene.Projects.SelectedReplay = l_missing;
            l_scene.Application.OnExecuteCommand("loadreplay");
            // The warning dialog appearing is the sign that the command has finished checking the
            // file.
            RunUntil(() => UnityEngine.Object.FindObjectsOfType<WarningDialog>().Any());

            WarningDialog l_warning = UnityEngine.Object.FindObjectsOfType<WarningDialog>().Single();
            Assert.Equal("Load replay", l_warning.GetComponentInParent<Dialog>().HeaderText);
            Assert.Equal(l_missing, l_warning.SecondText);
            // Five more host steps give any load that was started by mistake time to raise
            // SceneLoaded or add objects before the checks.
            Host.Step(5);
            Assert.False(l_loaded);
            Assert.Equal(XRApplicationMode.LAUNCHER, l_scene.Application.CurrentMode);
            Assert.Equal(l_entities, l_scene.Application.DataModel.Entities.Count());
            Assert.Equal(0, l_scene.SceneObjects.transform.childCount);
        }

        [Fact]
        public void EnvironmentChosenTwiceReplacesTheCurrentOne()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            // Item 1 is chosen first and item 0 second; if the second choice were added beside the
            // first, two environments would remain.
            var l_environments = l_scene.Application.DataModel.Managers.Environments;

            // The environment dialog as a user uses it: an environment clicked, then OK.
            foreach (int l_choice in new[] { 1, 0 })
            {
                l_scene.Application.OnExecuteCommand("environment");
                // Two host steps let the dialog open and become the active window.
                Host.Step(2);
                Dialog l_dialog = l_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();
                Click(l_dialog.GetComponentsInChildren<LibraryItem>()[l_choice].gameObject);
                SessionViewer.ClickButton(l_dialog, "m_okButton");
                Host.Step();
            }

            EnvironmentEntity l_current = Assert.Single(l_environments.Entities);
            Assert.Same(l_current, l_environments.Current);
            Assert.True(l_current.TryGetBehaviour(Feature.ENVIRONMENT, out EnvironmentBehaviour l_environment));
            // Identifier 0 shows the current environment came from the second pass.
            Assert.Equal(0, l_environment.identifier);
        }

        /// <summary>In SIMULATION a sensor posts its topic to the web service and a set-colour reader's GET colours its part.</summary>
        [Fact]
        public void WsFeaturesPostToAndReadFromTheWebServiceInSimulation()
        {
            var l_posts = new BlockingCollection<string>();
            var l_server = new HttpListener();
            // The prefix built from the free port later becomes the application's web service URL.
            l_server.Prefixes.Add("http://127.0.0.1:" + NetworkTests.FreePort() + "/");
            l_server.Start();
            Task.Run(() =>
            {
                // Once Stop is called in the finally block, IsListening turns false and the
                // pending GetContext throws. The empty catch swallows the exception and the loop
                // ends.
                while (l_server.IsListening)
                {
                    try
                    {
                        HttpListenerContext l_request = l_server.GetContext();
                        // Each POST is recorded as its path, a space and its body, so one string
                        // holds both the route and the payload.
                        if (l_request.Request.HttpMethod == "POST")
                            l_posts.Add(l_request.Request.Url.AbsolutePath + " " + new StreamReader(l_request.Request.InputStream).ReadToEnd());
                        // Every request, GET or POST, gets the same body, which gives the door
                        // value as 1.
                        byte[] l_answer = System.Text.Encoding.UTF8.GetBytes("{ \"door\" : 1 }");
                        l_request.Response.OutputStream.Write(l_answer, 0, l_answer.Length);
                        l_request.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
            try
            {
                MainScene l_scene = Build(m_root);
                // The web service setting, pointed at this machine.
                UnityEngine.Object.FindObjectOfType<XdeWebService>().url = l_server.Prefixes.Single().TrimEnd('/');
                OpenNewProject(l_scene);
                DataModel l_model = l_scene.Application.DataModel;
                SceneEntity l_sensor = (SceneEntity)l_model.ParseObject(MeshObject("Sensor", l_scene.SceneObjects.transform));
                SceneEntity l_lamp = (SceneEntity)l_model.ParseObject(MeshObject("Lamp", l_scene.SceneObjects.transform));
                l_model.Selection.UpdateSelectionIfNecessary(new[] { l_sensor });
                l_scene.Application.OnExecuteCommand("ws_sensor");
                l_model.Selection.UpdateSelectionIfNecessary(new[] { l_lamp });
                l_scene.Application.OnExecuteCommand("ws_setcolor");
                // What the sensor and set-colour inspectors do with the topics typed.
                l_sensor.NetworkPublisherHandler.SensorPointer = "door";
                // The sensor's topic is a bare name, while the lamp's is a path; both name the
                // door value.
                l_lamp.NetworkSubscriberHandler.ColorPointer = "/door";

                GoToSimulation(l_scene);
                // Waits for both directions: at least one POST received, and the lamp's first
                // material turned green after its GET.
                RunUntil(() => l_posts.Count > 0 && l_lamp.ScenePart.GetComponent<MeshRenderer>().materials[0].color == Color.green);

                string l_post = l_posts.Take();
                Assert.StartsWith("/setTags ", l_post);
                // The body carries the tags as an escaped JSON string, with the sensor's door
                // value false at that point.
                Assert.Contains("\\\"door\\\" : false", l_post);
            }
            finally
            {
                // Stopping the listener in finally ends the background loop even when an assertion
                // above fails.
                l_server.Stop();
            }
        }
    }
}
