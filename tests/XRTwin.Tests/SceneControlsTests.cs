using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using LicenseManager;
using RalmeTor.Studio;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Example;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// The launcher's and the main scene's controls clicked from the program's start: the create
    /// button, the top bar and the default layout kept off the launcher, the licence tab's wizard
    /// behind the refusing licence, the physics panel's joint fields.
    /// </summary>
    public class SceneControlsTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-controls-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private static Transform Launcher => UnityEngine.Object.FindObjectOfType<GARTATRO.XRSuite.UI.LauncherController>().transform;

        /// <summary>The launcher's create button makes a project (its scene saved); the project, listed, is picked and opened with Open.</summary>
        [Fact]
        public void TheLaunchersCreateButtonMakesAProjectListedThatOpensWithOpen()
        {
            MainScene l_scene = Build(m_root);
            int l_saves = 0;
            l_scene.Serialization.SceneSaved += () => l_saves++;

            Click(Launcher.Find("CreateProject").gameObject);
            RunUntil(() => l_saves == 1);
            XRTwinProject l_project = Assert.Single(l_scene.Projects.XRTwinProjects);
            Assert.True(File.Exists(l_project.ScenePath));
            LauncherAndUnsavedTests.Pick(l_project);
            Click(LauncherAndUnsavedTests.Panel.transform.Find("m_openProjectButton").gameObject);

            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.DESIGN && !l_scene.Application.ApplicationModeMachine.Processing);
            Assert.Equal(l_project.Guid, l_scene.Projects.CurrentProjectID);
        }

        /// <summary>
        /// The top bar and the default layout (the Scene window) are hidden on the launcher at the
        /// start, shown in DESIGN and in SIMULATION (the top bar's Play), hidden again after Home.
        /// </summary>
        [Fact]
        public void TheTopBarAndTheDefaultLayoutAreShownInTheModesAndNotOnTheLauncher()
        {
            MainScene l_scene = Build(m_root);
            GameObject l_view = UnityEngine.Object.FindObjectsOfType<XRTwin.UI.Scene.XRSceneView>(true).Single().gameObject;
            (bool, bool) Shown() => (l_scene.TopBar.gameObject.activeInHierarchy, l_view.activeInHierarchy);
            Assert.Equal((false, false), Shown());

            OpenNewProject(l_scene);
            Assert.Equal((true, true), Shown());
            Click(l_scene.TopBar.PlayButton.gameObject);
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION && !l_scene.Application.ApplicationModeMachine.Processing);
            Assert.Equal((true, true), Shown());
            Click(l_scene.TopBar.PlayButton.gameObject);
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.DESIGN && !l_scene.Application.ApplicationModeMachine.Processing);
            Click(l_scene.TopBar.HomeButton.gameObject);
            Host.Step(2);
            Click(UnityEngine.Object.FindObjectOfType<WarningDialog>().GetComponentInParent<Dialog>().transform.Find("m_okButton").gameObject);
            RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.LAUNCHER && !l_scene.Application.ApplicationModeMachine.Processing);

            Assert.Equal((false, false), Shown());
        }

        /// <summary>
        /// The licence tab shows the wizard's key and server fields and buttons; a well-formed key
        /// typed and activated is refused with the licence server's answer, the licence still
        /// refused. Run in an application domain of its own (left loaded: Mono aborts on its unload):
        /// the licence manager registers a product once per domain, and the program's start in
        /// SceneJobTests registers it in this one.
        /// </summary>
        [Fact]
        public void TheLicenceTabsWizardTakesAKeyAndTheRefusingLicenceRefusesIt()
        {
            AppDomain l_domain = AppDomain.CreateDomain("licence", null, AppDomain.CurrentDomain.SetupInformation);
            l_domain.SetData("root", m_root);
            l_domain.DoCallBack(ActivateAKey);
            Assert.Equal("m_inputKey m_activateNodelockButton m_serverIPField_ipf m_serverPortField_ipf m_connectFloatingButton", l_domain.GetData("shown"));
            Assert.StartsWith("Activation key is not recognized.", (string)l_domain.GetData("message"));
            Assert.Equal(LicenseState.ERROR, l_domain.GetData("state"));
        }

        private static void ActivateAKey()
        {
            string l_root = (string)AppDomain.CurrentDomain.GetData("root");
            MainScene l_scene = StartAsTheExample(Path.Combine(l_root, "Projects"), Path.Combine(l_root, "player"));
            Click(Launcher.Find("LicenceTab").gameObject);
            Host.Step();
            Transform l_activator = UnityEngine.Object.FindObjectOfType<XRTwin.License.XRTWINLicenseActivator>().transform;
            AppDomain.CurrentDomain.SetData("shown", string.Join(" ", new[] { "m_inputKey", "m_activateNodelockButton", "m_serverIPField_ipf", "m_serverPortField_ipf", "m_connectFloatingButton" }
                .Where(p_name => l_activator.Find(p_name).gameObject.activeInHierarchy)));
            SessionViewer.Type(l_activator.Find("m_inputKey").GetComponent<TMP_InputField>(), "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ-2345");
            Click(l_activator.Find("m_activateNodelockButton").gameObject);
            AppDomain.CurrentDomain.SetData("message", l_activator.Find("errorMessage").GetComponent<TMP_Text>().text);
            AppDomain.CurrentDomain.SetData("state", l_scene.Application.License.Status.state);
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>
        /// A MOBILE part selected shows the physics panel's free joint fields alone; its type typed
        /// HINGE, then PRISMATIC, shows that joint's alone.
        /// </summary>
        [Fact]
        public void ThePhysicsPanelShowsTheSelectedPartTypesJointFieldsAlone()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            Transform l_part = Primitive(l_scene, Vector3.zero, "CUBE");
            Physicalise(l_scene, l_part.gameObject, KinematicsManager.PartType.MOBILE);
            Transform l_physics = UnityEngine.Object.FindObjectsOfType<PhysicsComponent>(true).Single().transform;
            string[] l_joints = { "m_freeJoint", "m_hingeJoint", "m_prismaticJoint", "m_ballJoint", "m_helicalJoint" };
            string[] Shown() => l_joints.Where(p_joint => l_physics.Find(p_joint).gameObject.activeInHierarchy).ToArray();
            EnterSceneWindow();
            PickerMeasureDragTests.ClickPart(l_scene, l_part);
            Assert.Equal(new[] { "m_freeJoint" }, Shown());

            foreach ((string Type, string Joint) l_change in new[] { ("HINGE", "m_hingeJoint"), ("PRISMATIC", "m_prismaticJoint") })
            {
                SessionViewer.Type(l_physics.Find("m_jointType").GetComponent<StringEditor>().Input, l_change.Type);
                Assert.Equal(new[] { l_change.Joint }, Shown());
            }
        }
    }
}
