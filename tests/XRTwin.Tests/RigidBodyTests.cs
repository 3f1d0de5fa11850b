/*
 * Checks joint rules of rigid bodies without a main scene. A model is paired with a
 * KinematicsManager on its own object. A part is physicalised by the kinematics manager and then
 * converted into a rigid-body entity. The entity's handler is then changed the way the joint
 * inspector and paste would change it.
 */
using RalmeTor.Studio;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Data;

namespace XRTwin.Tests
{
    /// <summary>Joint rules of rigid bodies, through the rigid-body manager and its handler (physicalising and the hinge: SceneJobTests).</summary>
    public class RigidBodyTests
    {
        private static (DataModel, KinematicsManager) Model()
        {
            var l_model = new DataModel(null);
            var l_kinematics = new GameObject("KinematicsManager").AddComponent<KinematicsManager>();
            // One host step lets the new KinematicsManager start before the rigid-body manager is
            // initialised with it.
            Host.Step();
            l_model.Managers.RigidBodies.Init(l_kinematics);
            return (l_model, l_kinematics);
        }

        private static RigidBodyEntity Physicalise(DataModel p_model, KinematicsManager p_kinematics, SceneEntity p_entity, KinematicsManager.PartType p_type)
        {
            // The kinematics manager gives the part its joint first; only then is the entity's
            // type changed, and the first entity of the result is the rigid body.
            p_kinematics.PhysicalizeTarget(p_entity.ScenePart.transform, p_type, false);
            return (RigidBodyEntity)p_model.Managers.RigidBodies.ChangeEntityType(new[] { p_entity })[0];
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
            // Clearing the mimic flag must give back a plain hinge, not leave a mapped joint.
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

            // The behaviour carries only the part type and a screw of 5; after copying, the
            // handler must report the same 5 as its screw value.
            l_body.RigidBodyHandler.CopyMetadataValues(new RigidbodyBehaviour(Feature.PHYSICS) { m_partType = KinematicsManager.PartType.HELICAL, m_screw = 5f });

            Assert.Equal(5f, l_body.RigidBodyHandler.ScrewValue);
        }
    }
}
