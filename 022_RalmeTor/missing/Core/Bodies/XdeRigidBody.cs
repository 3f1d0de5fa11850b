using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// A rigid body of the engine: the mass properties of the GameObject and its colliders below
    /// it. While the simulation runs, the engine moves the GameObject.
    /// </summary>
    [AddComponentMenu("XDE/Core/Xde Rigid Body")]
    public partial class XdeRigidBody : XdeBody
    {
        [Inject] private UCRigidBody m_component;

        public double mass = 1.0;
        public bool weightEnabledOnStart = true;
        /// <summary>Use centerOfGravity (local frame) instead of the one computed from the colliders.</summary>
        public bool overwriteCOG;
        public Vector3 centerOfGravity;
        /// <summary>Use momentsOfInertia instead of the ones computed from the colliders.</summary>
        public bool customMomentsOfInertia;
        public Vector3 momentsOfInertia = Vector3.one;
        public bool defineFullInertiaMatrix;
        public bool useMeshColliderPersistence;
        public double compositeOffset;
        public bool deprecatedPersistence;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public UCRigidBody Component => m_component;

        /// <summary>Name of the file the engine keeps the composite collision shape of this body in.</summary>
        public string PersistenceFilename => name + "_" + GetInstanceID() + ".xpc";

        /// <summary>
        /// Has the engine store the composite collision shape of this body (PersistenceFilename in
        /// the scene's persistence folder); only a body the engine simulates has one.
        /// </summary>
        public Task GenerateCompositePersistenceFileAsync()
        {
            var client = m_component?.ClientComponent;
            if (client == null)
                return Task.CompletedTask;
            deprecatedPersistence = false;
            return client.call_save_persistenceAsync(PersistenceFilename);
        }

        public void MarkPersistenceAsDeprecated(bool value)
        {
            deprecatedPersistence = value;
        }
    }
}
