/*
 * Follows rigid bodies and joints through XdeScene's simulation cycle: registration at start,
 * values written to and read from the client components on each step, and release at stop. Further
 * tests cover behaviours left out of registration and a permission filter that decides whether
 * Unity may write to the engine. Others cover a start that fails in its configuration handler and
 * an object that joins and leaves while the simulation runs. Between steps, each test edits the
 * client components directly to act as the engine.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using RalmeTor.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>Refuses or grants its GameObject's behaviours the right to drive the simulation.</summary>
    public class TestPermission : MonoBehaviour, IXdePermissionFilter
    {
        /// <summary>
        /// Defaults to false, so behaviours on the same GameObject are refused until a test sets
        /// it.
        /// </summary>
        public bool allow;
        public bool HasPermission() => allow;
    }

    [Collection("Unity host")]
    public class SimulationCycleTests : SceneTest
    {
        [Fact]
        public async Task RigidBodiesAndHingeRunThroughStartStepsAndStop()
        {
            XdeRigidBody baseBody = null, armBody = null;
            XdeHingeJoint hinge = null;
            Load(() =>
            {
                baseBody = Add<XdeRigidBody>("Base");
                armBody = Add<XdeRigidBody>("Arm");
                armBody.mass = 2.5;
                armBody.transform.position = new Vector3(0, 1, 0);
                hinge = armBody.gameObject.AddComponent<XdeHingeJoint>();
                hinge.parentBody = baseBody;
                hinge.childBody = armBody;
                hinge.axis = Vector3.up;
                hinge.initialAngle = 30;
                hinge.useMax = true;
                hinge.maxValue = 90;
            });

            var events = new List<string>();
            // State changes and manager events are logged into one list, which shows their
            // relative order.
            m_scene.SimulationStateChangedEvent += s => events.Add("state " + (int)s);
            m_scene.Manager.OnPostConfiguration += () => { events.Add("configured"); return Task.CompletedTask; };
            m_scene.Manager.SimulationStarted += () => { events.Add("started"); return Task.CompletedTask; };
            m_scene.Manager.SimulationEnded += () => { events.Add("ended"); return Task.CompletedTask; };

            Assert.Equal(SIMULATION_STATE.STOP, m_scene.SimulationState);
            await m_scene.StartPhysicAsync();

            // Start runs configuration first, then INITIALIZED and ACTIVE, and only then the
            // started event.
            Assert.Equal(new[] { "configured", "state " + (int)SIMULATION_STATE.INITIALIZED, "state " + (int)SIMULATION_STATE.ACTIVE, "started" }, events);
            var arm = armBody.Component.ClientComponent;
            var joint = hinge.Component.ClientComponent;
            Assert.Equal(2.5, arm.p_mass);
            Assert.Equal(new Vector3(0, 1, 0), arm.position.position);
            Assert.Same(baseBody.Component.ClientComponent, joint.p_parent);
            Assert.Same(arm, joint.p_child);
            Assert.Equal("hinge", joint.p_type);
            // Angles are degrees in Unity and radians in the engine: 30 gives PI/6 and the 90
            // maximum gives PI/2. No minimum was enabled, so p_min is negative infinity.
            Assert.Equal(Math.PI / 6, joint.position, 6);
            Assert.Equal(Math.PI / 2, joint.p_max, 6);
            Assert.Equal(double.NegativeInfinity, joint.p_min);

            // One step: the engine has moved the arm and turned the hinge; Unity moved the base.
            arm.position = new Displacement(new Vector3(1, 2, 3), Quaternion.identity);
            joint.position = Math.PI / 4;
            baseBody.transform.position = new Vector3(0, 0, 5);
            // In one step, the arm's engine pose and the joint's PI/4 are read into Unity (45
            // degrees), while the base's Unity move is written to the engine.
            Host.Step();

            Assert.Equal(new Vector3(1, 2, 3), armBody.transform.position);
            Assert.Equal(45, hinge.Component.Position, 6);
            Assert.Equal(new Vector3(0, 0, 5), baseBody.Component.ClientComponent.position.position);

            events.Clear();
            await m_scene.StopPhysicAsync();

            // Stop fires ended, then INACTIVE, and drops every client component.
            Assert.Equal(new[] { "ended", "state " + (int)SIMULATION_STATE.INACTIVE }, events);
            Assert.Null(armBody.Component.ClientComponent);
            Assert.Null(hinge.Component.ClientComponent);
        }

        [Fact]
        public async Task DisabledBehaviourIsNotRegistered()
        {
            XdeRigidBody on = null, off = null, inactive = null;
            Load(() =>
            {
                on = Add<XdeRigidBody>("On");
                off = Add<XdeRigidBody>("Off");
                off.enabled = false;
                inactive = Add<XdeRigidBody>("Inactive");
                inactive.gameObject.SetActive(false);
            });

            await m_scene.StartPhysicAsync();

            // A disabled behaviour and one on an inactive GameObject are not registered and get no
            // client component.
            Assert.Contains(on.UnityComponent, m_scene.Manager.Components);
            Assert.DoesNotContain(off.UnityComponent, m_scene.Manager.Components);
            Assert.Null(off.Component.ClientComponent);
            Assert.Null(inactive.Component.ClientComponent);
        }

        [Fact]
        public async Task OnlyPermittedBehavioursWrite()
        {
            XdeRigidBody body = null;
            TestPermission permission = null;
            Load(() =>
            {
                body = Add<XdeRigidBody>("Shared");
                permission = body.gameObject.AddComponent<TestPermission>();
            });
            await m_scene.StartPhysicAsync();

            body.transform.position = new Vector3(5, 0, 0);
            Host.Step();
            // Not written: the engine's pose is read back over the move.
            Assert.Equal(Vector3.zero, body.Component.ClientComponent.position.position);
            Assert.Equal(Vector3.zero, body.transform.position);

            // Once allowed, the same move is written to the engine on the next step.
            permission.allow = true;
            body.transform.position = new Vector3(5, 0, 0);
            Host.Step();
            Assert.Equal(new Vector3(5, 0, 0), body.Component.ClientComponent.position.position);
        }

        [Fact]
        public async Task FailedStartIsUninitializedAndStopRecovers()
        {
            XdeRigidBody body = null;
            Load(() => body = Add<XdeRigidBody>("Body"));
            var log = new List<string>();
            // The handler's exception does not escape StartPhysicAsync. Its message goes to
            // LogReport, and loading ends in UNINITIALIZED.
            m_scene.Manager.OnPostConfiguration += () => throw new InvalidOperationException("no engine");
            m_scene.Manager.SimulationLoadingEnd += () => log.Add("loading end " + (int)m_scene.SimulationState);
            m_scene.Manager.LogReport += log.Add;

            await m_scene.StartPhysicAsync();

            Assert.Equal(new[] { "no engine", "loading end " + (int)SIMULATION_STATE.UNINITIALIZED }, log);
            // Stepping in that state does not throw, and StopPhysicAsync still reaches STOPPED
            // with no client component left.
            Host.Step();
            await m_scene.StopPhysicAsync();
            Assert.Equal(SIMULATION_STATE.STOPPED, m_scene.SimulationState);
            Assert.Null(body.Component.ClientComponent);
        }

        [Fact]
        public async Task ObjectBroughtInWhileRunningJoinsAndLeaves()
        {
            Load(() => { });
            await m_scene.StartPhysicAsync();
            var late = Add<XdeRigidBody>("Late");
            late.transform.position = new Vector3(0, 3, 0);

            // The late object is injected through the container before activation.
            // ActivateGameObject then registers it while running and sends its current pose.
            m_container.InjectGameObject(late.gameObject);
            m_scene.ActivateGameObject(late.gameObject);
            Assert.Equal(new Vector3(0, 3, 0), late.Component.ClientComponent.position.position);

            // Deactivating with false removes the client component but leaves the GameObject
            // active.
            m_scene.DeactivateGameObject(late.gameObject, false);
            Assert.Null(late.Component.ClientComponent);
            Assert.True(late.gameObject.activeSelf);
        }
    }
}
