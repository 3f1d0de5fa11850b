/*
 * Runs assembly scenarios on scenes built with SceneTest's Load and Add. The scenes hold a
 * scenario, placings of parts on keypoints chained by dependencies, a fail-and-retry watcher and a
 * task list. After Load, each test calls Initialise, then moves objects or injects contacts and
 * advances frames with Host.Step before checking which steps are active or completed. The tests
 * cover advancing, going back and restarting; resetting a part on a forbidden contact up to a
 * retry limit; and a task list that shows the next steps.
 */
using System;
using System.Threading.Tasks;
using cysario.unity.math;
using RalmeTor.Assembly;
using RalmeTor.Core.Collision.Monitoring;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>Assembly scenarios run by XdeAsbScenario, set up as the Studio's ScenarioManager sets them up.</summary>
    [Collection("Unity host")]
    public class AssemblyScenarioTests : SceneTest
    {
        /// <summary>A scenario (steps from its list, as ScenarioManager.AddAssemblyScenario makes it).</summary>
        private XdeAsbScenario Scenario()
        {
            var scenario = Add<XdeAsbScenario>("Scenario");
            // Turned off, so only what is added to scenario.steps counts as a step; Placing and
            // the task-list test rely on that list.
            scenario.setStepsFromHierarchy = false;
            return scenario;
        }

        /// <summary>A placing of part on keypoint, after the given steps (as ScenarioManager.AddTargetKeypoint and AddAssemblyStep do).</summary>
        private XdeAsbPlacing Placing(XdeAsbScenario scenario, XdeAsbPart part, XdeAsbKeypoint keypoint, params XdeAsbStep[] after)
        {
            // The part is the placing's interest point and the keypoint is its target. A placing
            // with dependencies becomes active only once those steps are completed.
            var placing = Add<XdeAsbPlacing>("Placing " + part.name);
            placing.interestPoints.Add(part);
            placing.keypoints.Add(keypoint);
            placing.dependencies.AddRange(after);
            scenario.steps.Add(placing);
            return placing;
        }

        [Fact]
        public void TwoPlacingsAdvanceGoBackAndRestart()
        {
            XdeAsbScenario scenario = null;
            XdeAsbPart a = null, b = null;
            XdeAsbPlacing first = null, second = null;
            Load(() =>
            {
                scenario = Scenario();
                a = Add<XdeAsbPart>("A");
                b = Add<XdeAsbPart>("B", new Vector3(0, 1, 0));
                var onA = Add<XdeAsbKeypoint>("A target", new Vector3(1, 0, 0));
                var onB = Add<XdeAsbKeypoint>("B target", new Vector3(2, 0, 0));
                // B's target uses Packed welding. At the end B is not welded, while A, on a
                // keypoint left at its default, is.
                onB.welding = XdeAsbKeypoint.Welding.Packed;
                first = Placing(scenario, a, onA);
                second = Placing(scenario, b, onB, first);
            });
            // As ScenarioManager.InitAssemblyScenario starts it.
            scenario.Initialise();
            // Only the first placing starts, because the second depends on it.
            Assert.True(first.IsActive);
            Assert.False(second.IsActive);

            // Within 1 cm of the keypoint: the first placing is done and A welded there; the second starts.
            a.transform.position = new Vector3(1.005f, 0, 0);
            Host.Step(2);
            Assert.True(first.IsCompleted);
            Assert.True(a.IsWelded);
            Assert.True(second.IsActive);

            // B 2 cm off, then turned 10 degrees (tolerance 5): not reached; then on it: the scenario is done.
            b.transform.position = new Vector3(2.02f, 0, 0);
            Host.Step(2);
            b.transform.position = new Vector3(2, 0, 0);
            b.transform.rotation = Quaternion.Euler(10, 0, 0);
            Host.Step(2);
            Assert.False(second.IsCompleted);
            b.transform.rotation = Quaternion.identity;
            Host.Step(2);
            Assert.True(second.IsCompleted);
            Assert.False(b.IsWelded);
            Assert.True(scenario.IsCompleted);

            // Back a step: B returns to where it was when its placing started, which runs again.
            scenario.GoToPreviousStep();
            // (0,1,0) is where Add put B, and it had not moved when the second placing started.
            Assert.Equal(new Vector3(0, 1, 0), b.transform.position);
            Assert.True(second.IsActive);
            Assert.False(second.IsCompleted);
            Assert.False(scenario.IsCompleted);

            // Restart: every part back at its start, only the first placing runs.
            scenario.Reinitialise();
            // A is back at zero and no longer welded, so restarting also undoes the welding done
            // by the first placing.
            Assert.Equal(Vector3.zero, a.transform.position);
            Assert.False(a.IsWelded);
            Assert.True(first.IsActive);
            Assert.False(first.IsCompleted);
            Assert.False(second.IsActive);
        }

        [Fact]
        public async Task FailAndRetryResetsItsPartUpToTheMaximalRetries()
        {
            XdeAsbScenario scenario = null;
            XdeAsbPart part = null;
            XdeRigidBody fixture = null;
            XdeAsbPlacing placing = null;
            XdeAsbFailAndRetry retry = null;
            XdeCollisionGroupsMonitor monitor = null;
            Load(() =>
            {
                scenario = Scenario();
                part = Add<XdeAsbPart>("Part");
                part.gameObject.AddComponent<XdeRigidBody>();
                // The fixture sits one unit below the part's start, and the retry lists it in
                // doNotTouchBodies.
                fixture = Add<XdeRigidBody>("Fixture", new Vector3(0, -1, 0));
                placing = Placing(scenario, part, Add<XdeAsbKeypoint>("Target", new Vector3(1, 0, 0)));
                monitor = Add<XdeCollisionGroupsMonitor>("Contacts");
                retry = Add<XdeAsbFailAndRetry>("Fail And Retry 1");
                retry.scenario = scenario;
                retry.retryStep = placing;
                retry.successStep = placing;
                retry.manipulatedParts = new[] { part };
                retry.doNotTouchBodies = new[] { fixture };
                // With nbMaxRetry at 1, one reset is allowed; the second failure below is past the
                // limit.
                retry.nbMaxRetry = 1;
            });
            // The simulation is started and awaited before the scenario is initialised and the
            // client bodies are read.
            await m_scene.StartPhysicAsync();
            scenario.Initialise();
            Host.Step();
            var body = part.GetComponent<XdeRigidBody>().Component.ClientComponent;
            var engine = monitor.Component.ClientComponent;

            // The part, carried halfway, touches the fixture: it is put back, the placing runs again.
            body.position = new Displacement(new Vector3(0.5f, -0.5f, 0), Quaternion.identity);
            // The contact goes straight into the monitor's client list, with the fixture as bodyA.
            // The body's moved position is what the reset has to undo.
            engine.contacts.Add(new xde.client.core.Contact { bodyA = fixture.Component.ClientComponent, bodyB = body, point = new Vector3(0.5f, -0.5f, 0) });
            Host.Step(2);
            // NbRetry counts resets. The part's transform and its simulated body are both back at
            // the origin, and the placing runs again.
            Assert.Equal(1, retry.NbRetry);
            Assert.Equal(Vector3.zero, part.transform.position);
            Assert.Equal(Vector3.zero, body.position.position);
            Assert.True(placing.IsActive);
            Assert.False(placing.IsCompleted);

            // Past nbMaxRetry a failure no longer resets the part.
            engine.contacts.Clear();
            Host.Step();
            body.position = new Displacement(new Vector3(0.5f, -0.5f, 0), Quaternion.identity);
            engine.contacts.Add(new xde.client.core.Contact { bodyA = body, bodyB = fixture.Component.ClientComponent, point = Vector3.zero });
            Host.Step(2);
            // NbRetry stays at 1 and the part keeps the carried position (0.5, -0.5, 0): past the
            // limit, nothing is reset.
            Assert.Equal(1, retry.NbRetry);
            Assert.Equal(new Vector3(0.5f, -0.5f, 0), part.transform.position);
        }

        [Fact]
        public void TaskListListsTheStepsLeft()
        {
            XdeAsbScenario scenario = null;
            XdeAsbTaskList taskList = null;
            Load(() =>
            {
                scenario = Scenario();
                XdeAsbStep previous = null;
                foreach (string name in new[] { "Wait 1", "Wait 2", "Wait 3" })
                {
                    var tempo = Add<XdeAsbTempo>(name);
                    // Each wait step depends on the one before it, so the steps run in list order.
                    tempo.tempo = 100;
                    if (previous != null)
                        tempo.dependencies.Add(previous);
                    scenario.steps.Add(tempo);
                    previous = tempo;
                }
                // As ScenarioManager.ShowTaskList adds it.
                taskList = scenario.gameObject.AddComponent<XdeAsbTaskList>();
                taskList.referential = new GameObject("Task List Origin").transform;
                // With three steps and a maximum of 2 displayed, the list never shows more than
                // two lines.
                taskList.maxNbStepsDisplayed = 2;
                taskList.InstantiateTaskListGenerator();
                // The generator and the visual helpers are set up inside Load, before Initialise.
                scenario.InitialiseVisualHelpers();
            });
            scenario.Initialise();
            Host.Step();
            XdeAsbTaskListGenerator generator = taskList.taskListGenerator;
            // Lines are keyed by step name, and the frame's Text children show the same names in
            // the same order.
            Assert.Equal(new[] { "Wait 1", "Wait 2" }, generator.Lines.ConvertAll(l => l.Key));
            Assert.Equal(new[] { "Wait 1", "Wait 2" }, Array.ConvertAll(generator.frame.GetComponentsInChildren<Text>(), t => t.text));

            // Going past Wait 1 moves the window on by one: the list shows Wait 2 and Wait 3,
            // still with two children in the frame.
            scenario.GoToNextStep();
            Host.Step(2);
            Assert.Equal(new[] { "Wait 2", "Wait 3" }, generator.Lines.ConvertAll(l => l.Key));
            Assert.Equal(2, generator.frame.childCount);
        }
    }
}
