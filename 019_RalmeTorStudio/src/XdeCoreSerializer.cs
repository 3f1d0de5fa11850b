/*
 * Registers the Xde component types with the studio's plugin serializer base as lookup tables,
 * each returned by an overridden property. The current tables are keyed by component Type.
 * SerializersV4 to SerializersV7 are keyed by integer ids, and each entry wraps a serializer from
 * the matching SerializerV4 to SerializerV7 namespace together with the Type it belongs to. Every
 * getter builds a fresh dictionary with new serializer instances on each access, so reads share no
 * state. A nested helper adjusts an XdeScene's solver settings in place.
 */
using System;
using System.Collections.Generic;

using RalmeTor.Core;
using RalmeTor.Core.Analytic;
using RalmeTor.Core.Monitoring;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Device;
using RalmeTor.Studio.SerializerV8;

using UnityEngine;

using XdeNetwork;
using XdeRendering;

namespace RalmeTor.Studio
{
	/// <summary>
	/// Holds no fields and only overrides table-producing properties, so instances carry nothing
	/// between calls.
	/// </summary>
	public class XdeCoreSerializer: LegacyPluginSerializer
	{
		/// <summary>
		/// Returns the constant 2 on every read; none of the tables below depend on it.
		/// </summary>
		public override float Priority { get { return 2; } }

		public override Dictionary<Type, IComponentSerializer> Serializers
		{
			get
			{
				// Dictionary.Add throws ArgumentException on a repeated key. Registering a type
				// twice would make this getter fail on every call instead of replacing the earlier
				// entry, so each type appears once.
				var serializers = new Dictionary<Type, IComponentSerializer>();

				serializers.Add (typeof(XdeScene),									new XdeSceneSerializer ());
				serializers.Add (typeof(XdeRigidBody),								new XdeRigidBodySerializer ());
				serializers.Add (typeof(XdeJoint),									new XdeJointSerializer ());
				serializers.Add (typeof(XdeMeshCollider),							new XdeMeshColliderSerializer ());
                serializers.Add(typeof(XdeAdditionalRules),                         new XdeAdditionalRulesSerializer());
                serializers.Add (typeof(XdeContactsMonitor),						new XdeContactMonitorSerializer ());
				serializers.Add (typeof(XdeInterferencesMonitor),					new XdeInterferenceMonitorSerializer ());
                serializers.Add(typeof(XdeColliderMonitor),                         new XdeColliderMonitorSerializer());
                serializers.Add(typeof(XdeCollisionGroupsMonitor),                  new XdeCollisionGroupsMonitorSerializer() );
                serializers.Add(typeof(XdeCartesianPDcoupling),                     new XdeCartesianPDcouplingSerializer());
                serializers.Add(typeof(XdeInternalPDcoupling),                      new XdeInternalPDcouplingSerializer());
                serializers.Add(typeof(XdeUnitJointPDController),                   new XdeUnitJointPDControllerSerializer());

                serializers.Add(typeof(XdeUnitJointMonitor),                        new XdeUnitJointMonitorSerializer());
				serializers.Add(typeof(XdeMappedJointMonitor),						new XdeMappedJointMonitorSerializer());
				serializers.Add(typeof(XdeRigidBodyVelocityMonitor),				new XdeRigidBodyVelocityMonitorSerializer());
				serializers.Add (typeof(XdeRigidBodySlidingVelocity),				new XdeRigidBodySlidingVelocitySerializer ());
				serializers.Add (typeof(XdeDistanceMonitor),						new XdeDistanceMonitorSerializer ());
                serializers.Add(typeof(XdeSweptVolume),                             new XdeSweptVolumeSerializer());
				serializers.Add(typeof(XdePositionBasedManipulator),				new XdePositionBasedManipulatorSerializer());

				serializers.Add(typeof(XdeTransform),								new XdeTransformSerializer());
				serializers.Add(typeof(XdeOpenVRDevice),							new XdeOpenVRDeviceSerializer());
				serializers.Add(typeof(OpenVRTransform),							new OpenVRTransformSerializer());
				serializers.Add(typeof(XdeVelocityBasedManipulator),				new XdeVelocityBasedManipulatorSerializer());
				serializers.Add(typeof(XdeSpaceMouse),								new XdeSpaceMouseSerializer());
				serializers.Add(typeof(XdeVelocityProvider),						new XdeVelocityProviderSerializer());

				serializers.Add(typeof(XdeWebService),                              new XdeWebServiceSerializer());
                serializers.Add(typeof(XdeWebServiceGet),                           new XdeWebServiceGetSerializer ());
                serializers.Add(typeof(XdeWebServicePost),                          new XdeWebServicePostSerializer());
                serializers.Add(typeof(XdeWSToUnitJointController),                 new XdeWSToUnitJointControllerSerializer());
                serializers.Add(typeof(XdeWSToRigidBodySlidingVelocity),    		new XdeWSToRigidBodySlidingVelocitySerializer());
				serializers.Add(typeof(XdeWSToGraspManipulator),                    new XdeWSToGraspManipulatorSerializer());
                serializers.Add(typeof(XdeWSToWeldableJoint),                       new XdeWSToWeldableJointSerializer());
                serializers.Add(typeof(XdeWSToSetPosition),                         new XdeWSToSetPositionSerializer());
                serializers.Add(typeof(XdeWSToSetColor),                            new XdeWSToSetColorSerializer());
                serializers.Add(typeof(XdeWSCuller),                                new XdeWSCullerSerializer());
                serializers.Add(typeof(XdeWSRaycastPublisher),                      new XdeWSRaycastPublisherSerializer());
                serializers.Add(typeof(XdeWSUnitJointPublisher),                    new XdeWSUnitJointPublisherSerializer());
                serializers.Add(typeof(XdeWSColliderPublisher),                     new XdeWSColliderPublisherSerializer());
				
				serializers.Add(typeof(XdeAlias),                                   new XdeAliasSerializer());
                serializers.Add(typeof(XdeMeshColliderUpdater),                     new XdeMeshColliderUpdaterSerializer());

                serializers.Add(typeof(XdeIdentity),                                new XdeIdentitySerializer());

                serializers.Add(typeof(XdeCircularBeamAttach),						new XdeCircularBeamAttachSerializer()); 
                serializers.Add(typeof(XdeCircularBeam),							new XdeCircularBeamSerializer()); 
                serializers.Add(typeof(XdeBeamMeshRenderer),						new XdeBeamMeshRendererSerializer()); 

                // A new dictionary and new serializer objects are built on each access; a caller
                // that needs one stable instance per type must keep the returned dictionary
                // itself.
                return serializers;
			}
		}

        /// <summary>
        /// Allocates and returns an empty dictionary each time, so no global recorders are
        /// registered here; entries would be added by building them in this getter like the others.
        /// </summary>
        public override Dictionary<System.Type, IComponentSerializer> GlobalRecorders { get { return new Dictionary<System.Type, IComponentSerializer>(); } }

        public override Dictionary<System.Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                var r = new Dictionary<System.Type, IComponentSerializer>();
                // The five transform-carrying types each get their own TransformRecorder instance
                // rather than one shared object.
                r.Add(typeof(XdeRigidBody),									new TransformRecorder());
                r.Add(typeof(XdeTransform),									new TransformRecorder());
                r.Add(typeof(XdeNetworkTransform),                  new TransformRecorder());
                r.Add(typeof(OpenVRTransform),                      new TransformRecorder());
                r.Add(typeof(XsensTransform),                      new TransformRecorder());

                // These monitor types get dedicated recorders; the velocity and distance monitors
                // use the same recorder classes as FrameRecordersV85.
                r.Add(typeof(XdeRigidBodyVelocityMonitor),			new XdeRigidBodyVelocityMonitorRecorder ());
                r.Add(typeof(XdeDistanceMonitor),					new XdeDistanceMonitorRecorder ());
                r.Add(typeof(XdeColliderMonitor),                   new XdeColliderMonitorRecorder());


                return r;
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV7
		{
			get
			{
				// Keys are integer ids rather than types, so one component type can sit under
				// several ids. XdeMeshCollider is reached by id 4 through
				// EmptyXdeMeshColliderSerializer and by id 20 through
				// SerializerV7.XdeMeshColliderSerializer. Entries are not inserted in id order,
				// which has no effect on Dictionary lookup.
				Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();

				serializers.Add(4,		new LegacyComponentSerializer(new SerializerV7.EmptyXdeMeshColliderSerializer(),	typeof(XdeMeshCollider)));
				serializers.Add(20,		new LegacyComponentSerializer(new SerializerV7.XdeMeshColliderSerializer(),			typeof(XdeMeshCollider)));
				serializers.Add(5,		new LegacyComponentSerializer(new SerializerV7.XdeRigidBodySerializer(),				typeof(XdeRigidBody)));
				serializers.Add(6,		new LegacyComponentSerializer(new SerializerV7.XdeJointSerializer(),					typeof(XdeJoint)));
				serializers.Add(7,		new LegacyComponentSerializer(new SerializerV7.XdeInternalPDCouplingSerializer(),	typeof(XdeInternalPDcoupling)));
				serializers.Add(8,		new LegacyComponentSerializer(new SerializerV7.XdeUnitJointPDControllerSerializer(),	typeof(XdeUnitJointPDController)));
				serializers.Add(9,		new LegacyComponentSerializer(new SerializerV7.XdeUnitJointMonitorSerializer(),		typeof(XdeUnitJointMonitor)));
				serializers.Add(10,		new LegacyComponentSerializer(new SerializerV7.XdeMappedJointMonitorSerializer(),	typeof(XdeMappedJointMonitor)));
				serializers.Add(11,		new LegacyComponentSerializer(new SerializerV7.XdeAdditionalRulesSerializer(),	typeof(XdeAdditionalRules)));
                // Ids need not be contiguous (16 to 23, then 28 onward with gaps), but each must
                // be unique within this table because Add throws on a repeat.
                serializers.Add(16, new LegacyComponentSerializer(new SerializerV7.XdeCartesianPDCouplingSerializer(), typeof(XdeCartesianPDcoupling)));
                serializers.Add(17, new LegacyComponentSerializer(new SerializerV7.XdeWebServiceGetSerializer(), typeof(XdeWebServiceGet)));
                serializers.Add(18, new LegacyComponentSerializer(new SerializerV7.XdeWSToUnitJointControllerSerializer(), typeof(XdeWSToUnitJointController)));
                serializers.Add(41, new LegacyComponentSerializer(new SerializerV7.XdeWSToGraspManipulatorSerializer(), typeof(XdeWSToGraspManipulator)));
				serializers.Add(37, new LegacyComponentSerializer(new SerializerV7.XdeWSToRigidBodySlidingVelocitySerializer(), typeof(XdeWSToRigidBodySlidingVelocity)));
                serializers.Add(82, new LegacyComponentSerializer(new SerializerV7.XdeWSUnitJointPublisherSerializer(), typeof(XdeWSUnitJointPublisher)));
                serializers.Add(81, new LegacyComponentSerializer(new SerializerV7.XdeWSRaycastPublisherSerializer(), typeof(XdeWSRaycastPublisher)));
				// XdeSphereCollider is registered here by id 19 but has no entry in the Type-keyed
				// Serializers table.
				serializers.Add(19, new LegacyComponentSerializer(new SerializerV7.XdeSphereColliderSerializer(), typeof(XdeSphereCollider)));
                serializers.Add(38, new LegacyComponentSerializer(new SerializerV7.XdeAliasSerializer(),                 typeof(XdeAlias)));
                serializers.Add(21, new LegacyComponentSerializer(new SerializerV7.XdeTransformSerializer(), typeof(XdeTransform)));
                serializers.Add(22, new LegacyComponentSerializer(new SerializerV7.XdePositionBasedManipulatorSerializer(), typeof(XdePositionBasedManipulator)));
				serializers.Add(40, new LegacyComponentSerializer(new SerializerV7.XdeOpenVRDeviceSerializer(), typeof(XdeOpenVRDevice)));
				serializers.Add(23, new LegacyComponentSerializer(new SerializerV7.OpenVRTransformSerializer(), typeof(OpenVRTransform)));
				serializers.Add(28, new LegacyComponentSerializer(new SerializerV7.XdeVelocityBasedManipulatorSerializer(), typeof(XdeVelocityBasedManipulator)));
				serializers.Add(29, new LegacyComponentSerializer(new SerializerV7.XdeSpacemouseSerializer(), typeof(XdeSpaceMouse)));
				serializers.Add(30, new LegacyComponentSerializer(new SerializerV7.XdeVelocityProviderSerializer(), typeof(XdeVelocityProvider)));

				serializers.Add(32, new LegacyComponentSerializer(new SerializerV7.XdeRBVelocityMonitorSerializer(),	typeof(XdeRigidBodyVelocityMonitor)));
				serializers.Add(33, new LegacyComponentSerializer(new SerializerV7.XdeDistanceMonitorSerializer(),		typeof(XdeDistanceMonitor)));
				serializers.Add(36, new LegacyComponentSerializer(new SerializerV7.XdeRigidBodySlidingVelocitySerializer(),		typeof(XdeRigidBodySlidingVelocity)));
                serializers.Add(95, new LegacyComponentSerializer(new SerializerV7.SweptVolumeSerializer(), typeof(XdeSweptVolume)));

                return serializers;
			}
		}

		public override Dictionary<int, LegacyComponentSerializer> SerializersV6
		{
			get
			{
				// Ids 4 to 11 and 16 map to the same component types as in SerializersV7, with
				// serializers taken from SerializerV6. At id 4 this table uses the regular mesh
				// collider serializer where SerializersV7 uses the empty one.
				Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();

				serializers.Add(4,	new LegacyComponentSerializer(new SerializerV6.XdeMeshColliderSerializer(),				typeof(XdeMeshCollider)));
				serializers.Add(5,	new LegacyComponentSerializer(new SerializerV6.XdeRigidBodySerializer(),					typeof(XdeRigidBody)));
				serializers.Add(6,	new LegacyComponentSerializer(new SerializerV6.XdeJointSerializer(),						typeof(XdeJoint)));
				serializers.Add(7,	new LegacyComponentSerializer(new SerializerV6.XdeInternalPDCouplingSerializer(),		typeof(XdeInternalPDcoupling)));
				serializers.Add(8,	new LegacyComponentSerializer(new SerializerV6.XdeUnitJointPDControllerSerializer(),		typeof(XdeUnitJointPDController)));
				serializers.Add(9,	new LegacyComponentSerializer(new SerializerV6.XdeUnitJointMonitorSerializer(),			typeof(XdeUnitJointMonitor)));
				serializers.Add(10,	new LegacyComponentSerializer(new SerializerV6.XdeMappedJointMonitorSerializer(),		typeof(XdeMappedJointMonitor)));
				serializers.Add(11,	new LegacyComponentSerializer(new SerializerV6.XdeAdditionalRulesSerializer(),		typeof(XdeAdditionalRules)));
				serializers.Add(16,	new LegacyComponentSerializer(new SerializerV6.XdeCartesianPDCouplingSerializer(),	typeof(XdeCartesianPDcoupling)));

				return serializers;
			}
		}

		public override Dictionary<int, LegacyComponentSerializer> SerializersV5
		{
			get
			{
				// Same ids and types as SerializersV6 minus id 16, with serializers taken from
				// SerializerV5.
				Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();

				serializers.Add(4,	new LegacyComponentSerializer(new SerializerV5.XdeMeshColliderSerializer(),			typeof(XdeMeshCollider)));
				serializers.Add(5,	new LegacyComponentSerializer(new SerializerV5.XdeRigidBodySerializer(),				typeof(XdeRigidBody)));
				serializers.Add(6,	new LegacyComponentSerializer(new SerializerV5.XdeJointSerializer(),					typeof(XdeJoint)));
				serializers.Add(7,	new LegacyComponentSerializer(new SerializerV5.XdeInternalPDCouplingSerializer(),	typeof(XdeInternalPDcoupling)));
				serializers.Add(8,	new LegacyComponentSerializer(new SerializerV5.XdeUnitJointPDControllerSerializer(),	typeof(XdeUnitJointPDController)));
				serializers.Add(9,	new LegacyComponentSerializer(new SerializerV5.XdeUnitJointMonitorSerializer(),		typeof(XdeUnitJointMonitor)));
				serializers.Add(10,	new LegacyComponentSerializer(new SerializerV5.XdeMappedJointMonitorSerializer(),	typeof(XdeMappedJointMonitor)));
				serializers.Add(11,	new LegacyComponentSerializer(new SerializerV5.XdeAdditionalRulesSerializer(),	typeof(XdeAdditionalRules)));

				return serializers;
			}
		}

		public override Dictionary<int, LegacyComponentSerializer> SerializersV4
		{
			get
			{
				// Same id-to-type layout as SerializersV5; only the serializer namespace differs.
				Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();
				
				serializers.Add(4,	new LegacyComponentSerializer(new SerializerV4.XdeMeshColliderSerializer(),			typeof(XdeMeshCollider)));
				serializers.Add(5,	new LegacyComponentSerializer(new SerializerV4.XdeRigidBodySerializer(),				typeof(XdeRigidBody)));
				serializers.Add(6,	new LegacyComponentSerializer(new SerializerV4.XdeJointSerializer(),					typeof(XdeJoint)));
				serializers.Add(7,	new LegacyComponentSerializer(new SerializerV4.XdeInternalPDCouplingSerializer(),	typeof(XdeInternalPDcoupling)));
				serializers.Add(8,	new LegacyComponentSerializer(new SerializerV4.XdeUnitJointPDControllerSerializer(),	typeof(XdeUnitJointPDController)));
				serializers.Add(9,	new LegacyComponentSerializer(new SerializerV4.XdeUnitJointMonitorSerializer(),		typeof(XdeUnitJointMonitor)));
				serializers.Add(10,	new LegacyComponentSerializer(new SerializerV4.XdeMappedJointMonitorSerializer(),	typeof(XdeMappedJointMonitor)));
				serializers.Add(11,	new LegacyComponentSerializer(new SerializerV4.XdeAdditionalRulesSerializer(),	typeof(XdeAdditionalRules)));
				
				return serializers;
			}
		}

		public override Dictionary<Type, IComponentSerializer> FrameRecordersV85
		{
			get
			{
				// Holds only the two monitors' recorders and no TransformRecorder entries, unlike
				// FrameRecorders.
				Dictionary<Type, IComponentSerializer> r = new Dictionary<Type, IComponentSerializer>();

				r.Add(typeof(XdeRigidBodyVelocityMonitor),			new XdeRigidBodyVelocityMonitorRecorder ());
				r.Add(typeof(XdeDistanceMonitor),					new XdeDistanceMonitorRecorder ());

				return r;
			}
		}

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82
		{
			get
			{
				// Same two monitor types as FrameRecordersV85, but the recorder objects come from
				// the SerializerV7 namespace instead.
				Dictionary<Type, IComponentSerializer> r = new Dictionary<Type, IComponentSerializer>();
				
			    r.Add(typeof(XdeDistanceMonitor),					new SerializerV7.XdeDistanceMonitorRecorder ());
				r.Add(typeof(XdeRigidBodyVelocityMonitor),			new SerializerV7.XdeRBVelocityMonitorRecorder ());
				
				return r;
			}
		}
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81
        {
            get
            {
                // Returns an empty table, so no component type has a frame recorder under this
                // property.
                return new Dictionary<Type, IComponentSerializer>();
            }
        }


        #region Utils

        /// <summary>
        /// Static helper container with no state; its one method changes its argument in place.
        /// </summary>
        internal class Utils
		{
			/// <summary>
			/// Adjusts solver settings on the given scene in place and returns nothing; a null
			/// scene throws NullReferenceException at the first field read. The order matters:
			/// tolerances are defaulted first so the auto-sleep check compares against corrected
			/// values, and the iteration bounds are adjusted last.
			/// </summary>
			public static void CheckSolverParameters(XdeScene scene)
			{
				//Tolerances
				if(scene.gaussSeidelAngularPositionTolerance <= 0) {
					// Only a zero or negative tolerance is replaced; any positive value, however
					// small or large, is kept. Angular and linear position tolerances both default
					// to 1e-4.
					scene.gaussSeidelAngularPositionTolerance = 1e-4;
				}
				if(scene.gaussSeidelLinearPositionTolerance <= 0) {
					scene.gaussSeidelLinearPositionTolerance = 1e-4;
				}

				if(scene.gaussSeidelAngularVelocityTolerance <= 0) {
					// The angular velocity default is 1e-2, a hundred times the linear velocity
					// default of 1e-4 set next.
					scene.gaussSeidelAngularVelocityTolerance = 1e-2;
				}
				if(scene.gaussSeidelLinearVelocityTolerance <= 0) {
					scene.gaussSeidelLinearVelocityTolerance = 1e-4;

				}

				//Auto Sleep scene
				double maxTol = scene.gaussSeidelAngularVelocityTolerance > scene.gaussSeidelLinearVelocityTolerance ? scene.gaussSeidelAngularVelocityTolerance : scene.gaussSeidelLinearVelocityTolerance;
				// maxTol is the larger of the two velocity tolerances. If auto sleep is on and the
				// threshold is below 1.5 times maxTol, the threshold is raised to twice maxTol.
				// For example, with both velocity tolerances defaulted, maxTol is 0.01, so a
				// threshold of 0.01 (under 0.015) becomes 0.02 with a warning, while 0.015 or more
				// is kept. With auto sleep off, the threshold is left alone.
				if(scene.enableAutoSleep && scene.autoSleepThreshold < 1.5 * maxTol) {
					Debug.LogWarning("changing scene auto sleep threshold");
					scene.autoSleepThreshold = maxTol * 2.0;
				}

				//Control number of iteration
				if(scene.gaussSeidelMinIter >= scene.gaussSeidelMaxIter) {
					// Runs only when the minimum is not below the maximum. A maximum above 10 sets
					// the minimum to 10 (min 30, max 20 gives min 10); otherwise the minimum
					// becomes half the maximum (min 8, max 8 gives min 4).
					if(scene.gaussSeidelMaxIter > 10) {
						scene.gaussSeidelMinIter = 10;
					} else {
						scene.gaussSeidelMinIter = scene.gaussSeidelMaxIter / 2;
					}
				}

				// Runs after the previous step and regardless of the maximum: any minimum above 50
				// drops to 10 even if it was already below the maximum, so min 60 with max 100
				// gives min 10.
				if(scene.gaussSeidelMinIter > 50) {
					scene.gaussSeidelMinIter = 10;
				}
			}
		}
		#endregion
	}
}
