using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Data;

namespace XRTwin.Tests
{
    /// <summary>Physicalising models into rigid bodies, through the rigid-body manager and its handler.</summary>
    public class RigidBodyTests
    {
        private static (DataModel, KinematicsManager) Model()
        {
            var l_model = new DataModel(null);
            var l_kinematics = new GameObject("KinematicsManager").AddComponent<KinematicsManager>();
            Host.Step();
            l_model.Managers.RigidBodies.Init(l_kinematics);
            return (l_model, l_kinematics);
        }

        private static RigidBodyEntity Physicalise(DataModel p_model, KinematicsManager p_kinematics, SceneEntity p_entity, KinematicsManager.PartType p_type)
        {
            p_kinematics.PhysicalizeTarget(p_entity.ScenePart.transform, p_type, false);
            return (RigidBodyEntity)p_model.Managers.RigidBodies.ChangeEntityType(new[] { p_entity })[0];
        }

        [Fact]
        public void ModelIsPhysicalisedIntoARigidBody()
        {
            var (l_model, l_kinematics) = Model();
            var l_part = new GameObject("Part");
            var l_mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            l_part.AddComponent<MeshFilter>().sharedMesh = l_mesh;
            l_part.AddComponent<MeshRenderer>();
            SceneEntity l_entity = (SceneEntity)l_model.ParseObject(l_part);
            Assert.IsType<ModelEntity>(l_entity);

            RigidBodyEntity l_body = Physicalise(l_model, l_kinematics, l_entity, KinematicsManager.PartType.MOBILE);

            Assert.Equal(EntityType.RIGIDBODY, l_body.EntityType);
            Assert.Same(l_body, l_model.GetEntityFromObject(l_part));
            Assert.Equal(l_entity.Id, l_body.Id);
            Assert.NotNull(l_part.GetComponent<XdeRigidBody>());
            Assert.True(l_body.TryGetBehaviour(Feature.PHYSICS, out RigidbodyBehaviour _));
            Assert.Equal(KinematicsManager.PartType.MOBILE, l_body.RigidBodyHandler.PartType);
        }

        [Fact]
        public void HingeJointBetweenTwoRigidBodiesIsSetThroughItsHandler()
        {
            var (l_model, l_kinematics) = Model();
            var l_base = new GameObject("Base");
            var l_arm = new GameObject("Arm");
            l_arm.transform.SetParent(l_base.transform);
            l_model.ParseObject(l_base);
            RigidBodyEntity l_baseBody = Physicalise(l_model, l_kinematics, l_model.GetEntityFromObject(l_base), KinematicsManager.PartType.FIXED);
            RigidBodyEntity l_armBody = Physicalise(l_model, l_kinematics, l_model.GetEntityFromObject(l_arm), KinematicsManager.PartType.MOBILE);
            int l_jointChanges = 0;
            l_model.Managers.RigidBodies.JointTypeChanged += () => l_jointChanges++;

            l_armBody.RigidBodyHandler.PartType = KinematicsManager.PartType.HINGE;
            KinematicsManager.SetTargetParent(l_arm.transform, l_base.transform);
            l_armBody.RigidBodyHandler.Axis = Vector3.up;
            l_armBody.RigidBodyHandler.UseAxisMaxValue = true;
            l_armBody.RigidBodyHandler.MaxAxisValue = 90;

            Assert.Equal(1, l_jointChanges);
            Assert.NotNull(l_arm.GetComponent<XdeHingeJoint>());
            Assert.Same(l_base.transform, KinematicsManager.GetPartParent(l_arm.transform));
            Assert.Equal(Vector3.up, l_armBody.RigidBodyHandler.Axis);
            Assert.True(l_armBody.RigidBodyHandler.UseAxisMaxValue);
            Assert.Equal(90, l_armBody.RigidBodyHandler.MaxAxisValue);
            l_armBody.TryGetBehaviour(Feature.PHYSICS, out RigidbodyBehaviour l_data);
            Assert.Equal(KinematicsManager.PartType.HINGE, l_data.m_partType);
            Assert.Equal(Vector3.up, l_data.m_axis);
            Assert.Equal(EntityType.RIGIDBODY, l_baseBody.EntityType);
        }

        /// <summary>The joint inspector's mimic toggle makes a hinge a mapped joint copying a rotation, so its controlling joint can be set.</summary>
        [Fact]
        public void AMimicHingeBecomesAMappedJointThatTakesItsControllingJoint()
        {
            var (l_model, l_kinematics) = Model();
            var l_driver = new GameObject("Driver");
            var l_follower = new GameObject("Follower");
            l_model.ParseObject(l_driver);
            l_model.ParseObject(l_follower);
            Physicalise(l_model, l_kinematics, l_model.GetEntityFromObject(l_driver), KinematicsManager.PartType.HINGE);
            RigidBodyHandler l_handler = Physicalise(l_model, l_kinematics, l_model.GetEntityFromObject(l_follower), KinematicsManager.PartType.HINGE).RigidBodyHandler;

            l_handler.IsMimic = true;
            l_handler.MimicControllingJoint = l_driver.transform;

            Assert.True(l_handler.IsMimicHinge);
            Assert.Same(l_driver.transform, l_handler.MimicControllingJoint);
            l_handler.IsMimic = false;
            Assert.Equal(KinematicsManager.PartType.HINGE, l_handler.PartType);
        }

        /// <summary>Pasted physics data (RigidBodyEntityManager's paste) reaches the joint: the helical lead too.</summary>
        [Fact]
        public void PastedPhysicsDataSetsTheHelicalLead()
        {
            var (l_model, l_kinematics) = Model();
            var l_screw = new GameObject("Screw");
            l_model.ParseObject(l_screw);
            RigidBodyEntity l_body = Physicalise(l_model, l_kinematics, l_model.GetEntityFromObject(l_screw), KinematicsManager.PartType.HELICAL);

            l_body.RigidBodyHandler.CopyMetadataValues(new RigidbodyBehaviour(Feature.PHYSICS) { m_partType = KinematicsManager.PartType.HELICAL, m_screw = 5f });

            Assert.Equal(5f, l_body.RigidBodyHandler.ScrewValue);
        }
    }
}
