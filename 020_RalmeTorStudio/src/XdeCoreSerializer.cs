using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core.Monitoring;
using RalmeTor.Studio.SerializerV8;
using System;
using System.Collections.Generic;
using SerV7 = RalmeTor.Studio.SerializerV7;
using SerV6 = RalmeTor.Studio.SerializerV6;
using SerV5 = RalmeTor.Studio.SerializerV5;
using SerV4 = RalmeTor.Studio.SerializerV4;
using RalmeTor.Core.Device;
using UnityEngine;

namespace RalmeTor.Studio {
    public class XdeCoreSerializer : LegacyPluginSerializer {
        public override float Priority => 2f;

        public override Dictionary<Type, IComponentSerializer> Serializers => new Dictionary<Type, IComponentSerializer> {
                {typeof(XdeScene),new XdeSceneSerializer()},
                {typeof(XdeRigidBody),new XdeRigidBodySerializer()},
                {typeof(XdeJoint),new XdeJointSerializer()},
                {typeof(XdeMeshCollider), new XdeMeshColliderSerializer()},
                {typeof(XdeAdditionalRules),new XdeAdditionalRulesSerializer()},
                {typeof(XdeContactsMonitor),new XdeContactMonitorSerializer()},
                {typeof(XdeInterferencesMonitor), new XdeInterferenceMonitorSerializer()},
                {typeof(XdeColliderMonitor),new XdeColliderMonitorSerializer()},
                {typeof(XdeCollisionGroupsMonitor),new XdeCollisionGroupsMonitorSerializer()},
                {typeof(XdeCartesianPDcoupling),new XdeCartesianPDcouplingSerializer()},
                {typeof(XdeInternalPDcoupling),new XdeInternalPDcouplingSerializer()},
                {typeof(XdeUnitJointPDController),new XdeUnitJointPDControllerSerializer()},
                {typeof(XdeUnitJointMonitor),new XdeUnitJointMonitorSerializer()},
                {typeof(XdeMappedJointMonitor),new XdeMappedJointMonitorSerializer()},
                {typeof(XdeRigidBodyVelocityMonitor), new XdeRigidBodyVelocityMonitorSerializer()},
                {typeof(XdeRigidBodySlidingVelocity),new XdeRigidBodySlidingVelocitySerializer()},
                {typeof(XdeDistanceMonitor),new XdeDistanceMonitorSerializer()},
                { typeof(XdeSweptVolume), new XdeSweptVolumeSerializer() },
                { typeof(XdePositionBasedManipulator), new XdePositionBasedManipulatorSerializer() },
                { typeof(XdeTransform), new XdeTransformSerializer() },
                { typeof(XdeOpenVRDevice), new XdeOpenVRDeviceSerializer() },
                { typeof(OpenVRTransform), new OpenVRTransformSerializer() },
                { typeof(XdeVelocityBasedManipulator), new XdeVelocityBasedManipulatorSerializer() },
                { typeof(XdeSpaceMouse), new XdeSpaceMouseSerializer() },
                { typeof(XdeVelocityProvider), new XdeVelocityProviderSerializer() },
                { typeof(XdeWebService), new XdeWebServiceSerializer() },
                { typeof(XdeWebServiceGet), new XdeWebServiceGetSerializer() },
                { typeof(XdeWebServicePost), new XdeWebServicePostSerializer() },
                { typeof(XdeWSToUnitJointController), new XdeWSToUnitJointControllerSerializer() },
                { typeof(XdeWSToRigidBodySlidingVelocity), new XdeWSToRigidBodySlidingVelocitySerializer() },
                { typeof(XdeWSToGraspManipulator), new XdeWSToGraspManipulatorSerializer() },
                {typeof(XdeWSToWeldableJoint) , new XdeWSToWeldableJointSerializer() },
                {typeof(XdeWSToSetPosition) , new XdeWSToSetPositionSerializer() },
                {typeof(XdeWSToSetColor) , new XdeWSToSetColorSerializer() },
                {typeof(XdeWSCuller) , new XdeWSCullerSerializer() },
                {typeof(XdeWSRaycastPublisher) , new XdeWSRaycastPublisherSerializer() },
                {typeof(XdeWSUnitJointPublisher) , new XdeWSUnitJointPublisherSerializer() },
                {typeof(XdeWSColliderPublisher) , new XdeWSColliderPublisherSerializer() },
                {typeof(XdeAlias) , new XdeAliasSerializer() },
#if !XdeLite && !UNITY_WEBGL
                { typeof(XdeMeshColliderUpdater), new XdeMeshColliderUpdaterSerializer() },
                { typeof(XdeNetwork.XdeIdentity),new XdeIdentitySerializer() },
                { typeof(XdeCircularBeamAttach), new XdeCircularBeamAttachSerializer() },
                { typeof(XdeCircularBeam), new XdeCircularBeamSerializer() },
                { typeof(XdeRendering.XdeBeamMeshRenderer), new XdeBeamMeshRendererSerializer() },
#endif
            };

        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer> ();
        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer> {
                { typeof(XdeRigidBody), new TransformRecorder() },
                { typeof(XdeTransform), new TransformRecorder() },
#if !XdeLite && !UNITY_WEBGL
                { typeof(XdeNetwork.XdeNetworkTransform), new TransformRecorder() },
#endif
                { typeof(OpenVRTransform), new TransformRecorder() },
                { typeof(XsensTransform), new TransformRecorder() },
                {typeof(XdeRigidBodyVelocityMonitor),new XdeRigidBodyVelocityMonitorRecorder() },
                {typeof(XdeDistanceMonitor), new XdeDistanceMonitorRecorder() },
                {typeof(XdeColliderMonitor),new XdeColliderMonitorRecorder()}
                };

        #region serializers V7
        public override Dictionary<int, LegacyComponentSerializer> SerializersV7 => new Dictionary<int, LegacyComponentSerializer>
        {
                {4,new LegacyComponentSerializer(new SerV7.EmptyXdeMeshColliderSerializer(),typeof(XdeMeshCollider))},
                {20,new LegacyComponentSerializer(new SerV7.XdeMeshColliderSerializer(),typeof(XdeMeshCollider))},
                {5,new LegacyComponentSerializer(new SerV7.XdeRigidBodySerializer(),typeof(XdeRigidBody))},
                {6,new LegacyComponentSerializer(new SerV7.XdeJointSerializer(),typeof(XdeJoint))},
                {7,new LegacyComponentSerializer(new SerV7.XdeInternalPDCouplingSerializer(),typeof(XdeInternalPDcoupling))},
                {8,new LegacyComponentSerializer(new SerV7.XdeUnitJointPDControllerSerializer(), typeof(XdeUnitJointPDController))},
                {9,new LegacyComponentSerializer(new SerV7.XdeUnitJointMonitorSerializer(),typeof(XdeUnitJointMonitor))},
                {10,new LegacyComponentSerializer(new SerV7.XdeMappedJointMonitorSerializer(),typeof(XdeMappedJointMonitor))},
                {11,new LegacyComponentSerializer(new SerV7.XdeAdditionalRulesSerializer(),typeof(XdeAdditionalRules))},
                {16,new LegacyComponentSerializer(new SerV7.XdeCartesianPDCouplingSerializer(), typeof(XdeCartesianPDcoupling))},
                {17,new LegacyComponentSerializer(new SerV7.XdeWebServiceGetSerializer(), typeof(XdeWebServiceGet))},
                {18,new LegacyComponentSerializer(new SerV7.XdeWSToUnitJointControllerSerializer(), typeof(XdeWSToUnitJointController)) },
                {41,new LegacyComponentSerializer(new SerV7.XdeWSToGraspManipulatorSerializer(),typeof(XdeWSToGraspManipulator)) },
                {37,new LegacyComponentSerializer(new SerV7.XdeWSToRigidBodySlidingVelocitySerializer(), typeof(XdeWSToRigidBodySlidingVelocity)) },
                {82,new LegacyComponentSerializer(new SerV7.XdeWSUnitJointPublisherSerializer(),typeof(XdeWSUnitJointPublisher)) },
                {81,new LegacyComponentSerializer(new SerV7.XdeWSRaycastPublisherSerializer(),typeof(XdeWSRaycastPublisher)) },
                {19,new LegacyComponentSerializer(new SerV7.XdeSphereColliderSerializer(),typeof(Core.Analytic.XdeSphereCollider)) },
                {38,new LegacyComponentSerializer(new SerV7.XdeAliasSerializer(),typeof (XdeAlias))},
                {21,new LegacyComponentSerializer(new SerV7.XdeTransformSerializer(),typeof(XdeTransform)) },
                {22,new LegacyComponentSerializer(new SerV7.XdePositionBasedManipulatorSerializer(),typeof(XdePositionBasedManipulator)) },
                {40,new LegacyComponentSerializer(new SerV7.XdeOpenVRDeviceSerializer(), typeof(XdeOpenVRDevice)) },
                {23,new LegacyComponentSerializer(new SerV7.OpenVRTransformSerializer(), typeof(OpenVRTransform)) },
                {28,new LegacyComponentSerializer(new SerV7.XdeVelocityBasedManipulatorSerializer(),typeof(XdeVelocityBasedManipulator))},
                {29,new LegacyComponentSerializer(new SerV7.XdeSpacemouseSerializer(),  typeof(XdeSpaceMouse))},
                {30,new LegacyComponentSerializer(new SerV7.XdeVelocityProviderSerializer(), typeof(XdeVelocityProvider)) },
                {32,new LegacyComponentSerializer(new SerV7.XdeRBVelocityMonitorSerializer(), typeof(XdeRigidBodyVelocityMonitor))},
                {33,new LegacyComponentSerializer(new SerV7.XdeDistanceMonitorSerializer(), typeof(XdeDistanceMonitor))},
                {36,new LegacyComponentSerializer(new SerV7.XdeRigidBodySlidingVelocitySerializer(),typeof(XdeRigidBodySlidingVelocity))},
                {95,new LegacyComponentSerializer(new SerV7.SweptVolumeSerializer(), typeof(XdeSweptVolume))},
        };
        #endregion

        #region serializers V6

        public override Dictionary<int, LegacyComponentSerializer> SerializersV6 => new Dictionary<int, LegacyComponentSerializer>
        {
                {4,new LegacyComponentSerializer(
                    new SerV6.XdeMeshColliderSerializer(),
                    typeof(XdeMeshCollider))},
                {5,new LegacyComponentSerializer(
                    new SerV6.XdeRigidBodySerializer(),
                    typeof(XdeRigidBody))},
                {6,new LegacyComponentSerializer(
                    new SerV6.XdeJointSerializer(),
                    typeof(XdeJoint))},
                {7,new LegacyComponentSerializer(
                    new SerV6.XdeInternalPDCouplingSerializer(),
                    typeof(XdeInternalPDcoupling))},
                {8,new LegacyComponentSerializer(
                    new SerV6.XdeUnitJointPDControllerSerializer(),
                    typeof(XdeUnitJointPDController))},
                {9,new LegacyComponentSerializer(
                    new SerV6.XdeUnitJointMonitorSerializer(),
                    typeof(XdeUnitJointMonitor))},
                {10,new LegacyComponentSerializer(
                    new SerV6.XdeMappedJointMonitorSerializer(),
                    typeof(XdeMappedJointMonitor))},
                {0x000B,new LegacyComponentSerializer(
                    new SerV6.XdeAdditionalRulesSerializer(),
                    typeof(XdeAdditionalRules))},
                {0x0010,new LegacyComponentSerializer(
                    new SerV6.XdeCartesianPDCouplingSerializer(),
                    typeof(XdeCartesianPDcoupling))},
        }; 
        #endregion

        #region serializers V5
        public override Dictionary<int, LegacyComponentSerializer> SerializersV5 => new Dictionary<int, LegacyComponentSerializer>
        {
                {4,new LegacyComponentSerializer(new SerV5.XdeMeshColliderSerializer(),typeof(XdeMeshCollider))},
                {5,new LegacyComponentSerializer(new SerV5.XdeRigidBodySerializer(),typeof(XdeRigidBody))},
                {6,new LegacyComponentSerializer(new SerV5.XdeJointSerializer(),typeof(XdeJoint))},
                {7,new LegacyComponentSerializer(new SerV5.XdeInternalPDCouplingSerializer(),typeof(XdeInternalPDcoupling))},
                {8,new LegacyComponentSerializer(new SerV5.XdeUnitJointPDControllerSerializer(), typeof(XdeUnitJointPDController))},
                {9,new LegacyComponentSerializer(new SerV5.XdeUnitJointMonitorSerializer(),typeof(XdeUnitJointMonitor))},
                {10,new LegacyComponentSerializer(new SerV5.XdeMappedJointMonitorSerializer(),typeof(XdeMappedJointMonitor))},
                {11,new LegacyComponentSerializer(new SerV5.XdeAdditionalRulesSerializer(),typeof(XdeAdditionalRules))},
        }; 
        #endregion

        #region serializers V4
        public override Dictionary<int, LegacyComponentSerializer> SerializersV4 => new Dictionary<int, LegacyComponentSerializer>
        {
                {4,new LegacyComponentSerializer(new SerV4.XdeMeshColliderSerializer(),typeof(XdeMeshCollider))},
                {5,new LegacyComponentSerializer(new SerV4.XdeRigidBodySerializer(),typeof(XdeRigidBody))},
                {6,new LegacyComponentSerializer(new SerV4.XdeJointSerializer(),typeof(XdeJoint))},
                {7,new LegacyComponentSerializer(new SerV4.XdeInternalPDCouplingSerializer(),typeof(XdeInternalPDcoupling))},
                {8,new LegacyComponentSerializer(new SerV4.XdeUnitJointPDControllerSerializer(), typeof(XdeUnitJointPDController))},
                {9,new LegacyComponentSerializer(new SerV4.XdeUnitJointMonitorSerializer(),typeof(XdeUnitJointMonitor))},
                {10,new LegacyComponentSerializer(new SerV4.XdeMappedJointMonitorSerializer(),typeof(XdeMappedJointMonitor))},
                {11,new LegacyComponentSerializer(new SerV4.XdeAdditionalRulesSerializer(),typeof(XdeAdditionalRules))}
        }; 
        #endregion
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85 => new Dictionary<Type, IComponentSerializer> {
                {typeof(XdeRigidBodyVelocityMonitor),new XdeRigidBodyVelocityMonitorRecorder() },
                {typeof(XdeDistanceMonitor), new XdeDistanceMonitorRecorder() },
        };
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82 => new Dictionary<Type, IComponentSerializer> {
                {typeof(XdeDistanceMonitor), new SerV7.XdeDistanceMonitorRecorder() },
                {typeof(XdeRigidBodyVelocityMonitor),new SerV7.XdeRBVelocityMonitorRecorder() },
        };
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81 => new Dictionary<Type, IComponentSerializer> ();

        internal class Utils {
            public static void CheckSolverParameters(XdeScene scene) {
                if (scene.gaussSeidelAngularPositionTolerance <= 0.0) {
                    scene.gaussSeidelAngularPositionTolerance = 0.0001;
                }
                if (scene.gaussSeidelLinearPositionTolerance <= 0.0) {
                    scene.gaussSeidelLinearPositionTolerance = 0.0001;
                }
                if (scene.gaussSeidelAngularVelocityTolerance <= 0.0) {
                    scene.gaussSeidelAngularVelocityTolerance = 0.01;
                }
                if (scene.gaussSeidelLinearVelocityTolerance <= 0.0) {
                    scene.gaussSeidelLinearVelocityTolerance = 0.0001;
                }
                double maxK = (scene.gaussSeidelAngularVelocityTolerance > scene.gaussSeidelLinearVelocityTolerance ?
                    scene.gaussSeidelAngularVelocityTolerance : scene.gaussSeidelLinearVelocityTolerance);
                if (scene.enableAutoSleep && (scene.autoSleepThreshold < 1.5 * maxK)) {
                    Debug.LogWarning("changing scene auto sleep threshold");
                    scene.autoSleepThreshold = 2.0 * maxK;
                }
                if (scene.gaussSeidelMinIter >= scene.gaussSeidelMaxIter) {
                    if (scene.gaussSeidelMaxIter > 10) {
                        scene.gaussSeidelMinIter = 10;
                    } else {
                        scene.gaussSeidelMinIter = scene.gaussSeidelMaxIter / 2;
                    }
                }
                if (scene.gaussSeidelMinIter > 50) {
                    scene.gaussSeidelMinIter = 10;
                }
            }
        }
    }
}
