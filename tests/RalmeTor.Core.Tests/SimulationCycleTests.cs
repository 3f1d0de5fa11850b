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
        public bool allow;
        public bool HasPermission() => allow;
    }

    [Collection("Unity host")]
    public class SimulationCycleTests : IDisposable
    {
        private readonly DiContainer m_container = new DiContainer();
        private readonly GameObject m_root;
        private readonly XdeScene m_scene;

        public SimulationCycleTests()
        {
            Host.Reset();
            var installer = new GameObject("Installers").AddComponent<XdeCoreInstaller>();
            m_container.Inject(installer);
            installer.InstallBindings();
            m_root = new GameObject("Scene");
            m_scene = m_root.AddComponent<XdeScene>();
        }

        public void Dispose() => Host.Reset();

        private T Add<T>(string name) where T : UnityEngine.Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_root.transform);
            return go.AddComponent<T>();
        }

        [Fact]
        public async Task RigidBodiesAndHingeRunThroughStartStepsAndStop()
        {
            var baseBody = Add<XdeRigidBody>("Base");
            var armBody = Add<XdeRigidBody>("Arm");
            armBody.mass = 2.5;
            armBody.transform.position = new Vector3(0, 1, 0);
            var hinge = armBody.gameObject.AddComponent<XdeHingeJoint>();
            hinge.parentBody = baseBody;
            hinge.childBody = armBody;
            hinge.axis = Vector3.up;
            hinge.initialAngle = 30;
            hinge.useMax = true;
            hinge.maxValue = 90;
            m_container.InjectGameObject(m_root);
            Host.Step();

            var events = new List<string>();
            m_scene.SimulationStateChangedEvent += s => events.Add("state " + (int)s);
            m_scene.Manager.OnPostConfiguration += () => { events.Add("configured"); return Task.CompletedTask; };
            m_scene.Manager.SimulationStarted += () => { events.Add("started"); return Task.CompletedTask; };
            m_scene.Manager.SimulationEnded += () => { events.Add("ended"); return Task.CompletedTask; };

            Assert.Equal(SIMULATION_STATE.STOP, m_scene.SimulationState);
            await m_scene.StartPhysicAsync();

            Assert.Equal(new[] { "configured", "state " + (int)SIMULATION_STATE.INITIALIZED, "state " + (int)SIMULATION_STATE.ACTIVE, "started" }, events);
            var arm = armBody.Component.ClientComponent;
            var joint = hinge.Component.ClientComponent;
            Assert.Equal(2.5, arm.p_mass);
            Assert.Equal(new Vector3(0, 1, 0), arm.position.position);
            Assert.Same(baseBody.Component.ClientComponent, joint.p_parent);
            Assert.Same(arm, joint.p_child);
            Assert.Equal("hinge", joint.p_type);
            Assert.Equal(Math.PI / 6, joint.position, 6);
            Assert.Equal(Math.PI / 2, joint.p_max, 6);
            Assert.Equal(double.NegativeInfinity, joint.p_min);

            // One step: the engine has moved the arm and turned the hinge; Unity moved the base.
            arm.position = new Displacement(new Vector3(1, 2, 3), Quaternion.identity);
            joint.position = Math.PI / 4;
            baseBody.transform.position = new Vector3(0, 0, 5);
            Host.Step();

            Assert.Equal(new Vector3(1, 2, 3), armBody.transform.position);
            Assert.Equal(45, hinge.Component.Position, 6);
            Assert.Equal(new Vector3(0, 0, 5), baseBody.Component.ClientComponent.position.position);

            events.Clear();
            await m_scene.StopPhysicAsync();

            Assert.Equal(new[] { "ended", "state " + (int)SIMULATION_STATE.INACTIVE }, events);
            Assert.Null(armBody.Component.ClientComponent);
            Assert.Null(hinge.Component.ClientComponent);
        }

        [Fact]
        public async Task DisabledBehaviourIsNotRegistered()
        {
            var on = Add<XdeRigidBody>("On");
            var off = Add<XdeRigidBody>("Off");
            off.enabled = false;
            var inactive = Add<XdeRigidBody>("Inactive");
            inactive.gameObject.SetActive(false);
            m_container.InjectGameObject(m_root);

            await m_scene.StartPhysicAsync();

            Assert.Contains(on.UnityComponent, m_scene.Manager.Components);
            Assert.DoesNotContain(off.UnityComponent, m_scene.Manager.Components);
            Assert.Null(off.Component.ClientComponent);
            Assert.Null(inactive.Component.ClientComponent);
        }

        [Fact]
        public async Task OnlyPermittedBehavioursWrite()
        {
            var body = Add<XdeRigidBody>("Shared");
            var permission = body.gameObject.AddComponent<TestPermission>();
            m_container.InjectGameObject(m_root);
            await m_scene.StartPhysicAsync();

            body.transform.position = new Vector3(5, 0, 0);
            Host.Step();
            // Not written: the engine's pose is read back over the move.
            Assert.Equal(Vector3.zero, body.Component.ClientComponent.position.position);
            Assert.Equal(Vector3.zero, body.transform.position);

            permission.allow = true;
            body.transform.position = new Vector3(5, 0, 0);
            Host.Step();
            Assert.Equal(new Vector3(5, 0, 0), body.Component.ClientComponent.position.position);
        }

        [Fact]
        public async Task ObjectBroughtInWhileRunningJoinsAndLeaves()
        {
            m_container.InjectGameObject(m_root);
            await m_scene.StartPhysicAsync();
            var late = Add<XdeRigidBody>("Late");
            late.transform.position = new Vector3(0, 3, 0);

            m_container.InjectGameObject(late.gameObject);
            m_scene.ActivateGameObject(late.gameObject);
            Assert.Equal(new Vector3(0, 3, 0), late.Component.ClientComponent.position.position);

            m_scene.DeactivateGameObject(late.gameObject, false);
            Assert.Null(late.Component.ClientComponent);
            Assert.True(late.gameObject.activeSelf);
        }
    }
}
