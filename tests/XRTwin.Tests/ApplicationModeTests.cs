/*
 * Builds XRTwin's MainScene under a temporary root and moves its application between the launcher,
 * Design, Simulation and Reporting modes. Switch starts SwitchMode, steps the host until the task
 * ends, rethrows the task's first inner exception and returns the mode reached. A refused
 * transition therefore shows as an unchanged mode, not as an error. The tests check which
 * transitions are allowed, a simulation refused by an unreachable physics server or by a scenario
 * step that cannot run, and commands run by name through OnExecuteCommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using Interact.Simulation;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using XdeNetwork;
using Xunit;
using XRTwin.Example;
using XRTwin.AppLogic.Scene;
using XRTwin.Data;
using XRTwin.Network;
using XRTwin.Physics.UI;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{

    public class ApplicationModeTests : IDisposable
    {
        /// <summary>
        /// A fresh root for each test instance; the host's data and persistent paths are set under
        /// it.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-modes-" + Guid.NewGuid().ToString("N"));

        public ApplicationModeTests()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            // The main thread's context: the program's async work (saves, loads) continues in the frames.
            Host.Start();
        }

        /// <summary>
        /// Clears the current thread's synchronization context once the test ends, so the next test
        /// does not run on it.
        /// </summary>
        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private static XRApplicationMode Switch(MainScene p_scene, XRApplicationMode p_mode)
        {
            Task l_switch = p_scene.Application.SwitchMode(p_mode);
            // RunUntil gives up at its limit of 200, and the assert below then fails if the switch
            // has not finished.
            Host.RunUntil(() => l_switch.IsCompleted, 200);
            Assert.True(l_switch.IsCompleted);
            // A faulted switch rethrows its first inner exception, so the test fails with the
            // program's own exception rather than an AggregateException.
            if (l_switch.IsFaulted)
                throw l_switch.Exception.InnerException;
            return p_scene.Application.CurrentMode;
        }

        [Fact]
        public void ApplicationControllerStartsTheApplicationInTheLauncher()
        {
            MainScene l_scene = MainScene.Build(m_root);

            // SceneJobTests.Errors must stay empty after the build.
            Assert.Equal("", SceneJobTests.Errors);
            Assert.Equal(XRApplicationMode.LAUNCHER, l_scene.Application.CurrentMode);
            Assert.Equal(NetworkMode.SOLO, l_scene.Application.CurrentNetworkMode);
            Assert.Contains(l_scene.Controller, l_scene.Application.CommandHandlers);
            Assert.IsType<CreateXRTwinProjectTask>(l_scene.Projects.CreateTask);
        }

        [Fact]
        public void ModesGoFromTheLauncherToDesignSimulationAndBackOnlyAlongTheirTransitions()
        {
            MainScene l_scene = MainScene.Build(m_root);
            OpenNewProject(l_scene);

            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.DESIGN));
            // Reporting cannot be reached from Design, so the mode stays Design.
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.REPORTING));
            // The physics server does not answer (its port pointed where nobody listens): the simulation checker refuses and resets the play button.
            ConnectionDescription l_server = l_scene.XdeServer.ClientDescription.connection;
            int l_port = l_server.serverPort;
            // The original port is kept in l_port and restored after the refused start.
            l_server.serverPort = NetworkTests.FreePort();
            // The play button is turned on without raising its event, so the refusal itself must
            // turn it back off.
            l_scene.TopBar.PlayButton.SetIsOnWithoutNotify(true);
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.SIMULATION));
            Assert.False(l_scene.TopBar.PlayButton.isOn);
            l_server.serverPort = l_port;
            Assert.Equal(XRApplicationMode.SIMULATION, Switch(l_scene, XRApplicationMode.SIMULATION));
            Assert.Equal(XRApplicationMode.SIMULATION, Switch(l_scene, XRApplicationMode.REPORTING));
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.DESIGN));
            Assert.Equal(XRApplicationMode.LAUNCHER, Switch(l_scene, XRApplicationMode.LAUNCHER));
            Assert.Empty(l_scene.Application.DataModel.Managers.Players.Entities);
            // The player a scene or replay load creates, with its avatar from the scene's player library.
            l_scene.Application.DataModel.Managers.Players.CreateDefaultPlayer();
            // With a player present, the launcher switches to Reporting, but Design cannot be
            // reached from Reporting.
            Assert.Equal(XRApplicationMode.REPORTING, Switch(l_scene, XRApplicationMode.REPORTING));
            Assert.Equal(XRApplicationMode.REPORTING, Switch(l_scene, XRApplicationMode.DESIGN));
            Assert.Equal(XRApplicationMode.LAUNCHER, Switch(l_scene, XRApplicationMode.LAUNCHER));
            Assert.Throws<InvalidOperationException>(() => l_scene.Application.ApplicationModeMachine.AddToTransition(XRApplicationMode.DESIGN, XRApplicationMode.REPORTING, null));
            Assert.Equal("", SceneJobTests.Errors);
        }

        [Fact]
        public void AScenarioStepThatCannotRunBlocksTheSimulationUntilAutoFixRemovesIt()
        {
            MainScene l_scene = MainScene.Build(m_root);
            OpenNewProject(l_scene);
            Switch(l_scene, XRApplicationMode.DESIGN);
            XdeAsbScenario l_scenario = ScenarioManager.AddAssemblyScenario(l_scene.SceneObjects);
            // A placing step with no part and no keypoint to place it on.
            var l_step = new GameObject("Placing").AddComponent<XdeAsbPlacing>();
            l_step.transform.SetParent(l_scene.SceneObjects.transform);
            ScenarioManager.AddAssemblyStep(l_scenario, 0, l_step, true);

            // The check finds the step and refuses, so the mode stays Design and a warning dialog
            // opens.
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.SIMULATION));
            // Single picks the one warning dialog whose text mentions the scenario, and throws if
            // none or several match.
            WarningDialog l_warning = UnityEngine.Object.FindObjectsOfType<WarningDialog>().Single(p_dialog => p_dialog.SecondText.Contains("scenario"));
            // Pressing the ok button runs the auto-fix named in the test, which removes the step
            // and lets the simulation start.
            SessionViewer.ClickButton(l_warning.GetComponentInParent<Dialog>(), "m_okButton");

            Assert.True(Host.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION, 200));
            Assert.Empty(l_scenario.steps);
        }

        [Fact]
        public void CommandsRunOnTheHandlersRegisteredForThem()
        {
            MainScene l_scene = MainScene.Build(m_root);
            OpenNewProject(l_scene);
            Switch(l_scene, XRApplicationMode.DESIGN);

            // Commands are named by strings, and gotosimulation reaches Simulation over several
            // steps.
            l_scene.Application.OnExecuteCommand("gotosimulation");
            Assert.True(Host.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION, 200));
            // ApplicationController refuses the launcher during a simulation, so the command does not run.
            l_scene.Application.OnExecuteCommand("gotolauncher");
            // After five steps the mode is still Simulation.
            Host.Step(5);
            Assert.Equal(XRApplicationMode.SIMULATION, l_scene.Application.CurrentMode);
            l_scene.Application.OnExecuteCommand("stopsimulation");
            // stopsimulation returns to Design, not to the launcher.
            Assert.True(Host.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.DESIGN, 200));
        }
    }
}
