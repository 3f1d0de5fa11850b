#if V7
using UnityEngine;
using xde;
using cysario.unity;
using cysario.unity._internal;
using cysario.unity.utils;
using xdeio;
using xde_types ;

using RalmeTor.Core;
using RalmeTor.Core.Collision;

namespace RalmeTor.Studio.SerializerV7
{
	public class XdeRigidBodySerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Core.XdeRigidBody>
	{
		static private int version = 2;

		public override int Size(XdeRigidBody rb)
		{
			// Object size
			int size = 0;
			// Version
			size += xde_int.size(ref version);

			// Mass
			double tmpmass = rb.mass;
			size += xde_double.size(ref tmpmass);

			// Weight
			bool tmpweight = rb.weightEnabledOnStart;
			size += xde_bool.size(ref tmpweight);

			// Center of mass
			bool tmpovwriteCog = rb.overwriteCOG;
			size += xde_bool.size(ref tmpovwriteCog);
			if (tmpovwriteCog)
			{
				size += xde_vector3f.size(ref rb.centerOfGravity);
			}

			// Moments of inertia
			bool tmpcustomMoI = rb.customMomentsOfInertia;
			size += xde_bool.size(ref tmpcustomMoI);
			if (tmpcustomMoI)
			{
				size += xde_vector3f.size(ref rb.momentsOfInertia);
				bool tmpinertiaMatrix = rb.defineFullInertiaMatrix;
				size += xde_bool.size(ref tmpinertiaMatrix);
				if (!tmpinertiaMatrix)
				{
					xde_types.matrix_double axes = rb.inertiaAxes.getAsXsmMatrix();
					size += xde_matrix_double.size(ref axes);
				}
				else
				{
					xde_types.matrix_double axes = rb.inertiaMatrix.getAsXsmMatrix();
					size += xde_matrix_double.size(ref axes);
				}
			}

			// Mesh Collider persistence update
			size += xde_bool.size(ref rb.useMeshColliderPersistence);

			// Material
			string material = rb.contactMaterial != null ? rb.contactMaterial.name : "";
			size += xde_string.size(ref material);

			// Collision Channel(s)
			int nGroups = rb.collisionGroups.Count;
			for (int i = 0; i < rb.collisionGroups.Count; i++)
			{
				if (rb.collisionGroups[i] == null)
					nGroups--;
			}
			size += xde_int.size(ref nGroups);
			XdeCollisionRuleSet ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionRuleSet>();
			for(int i = 0; i < rb.collisionGroups.Count; i++)
			{
				if (rb.collisionGroups[i] == null)
					continue;
				int dummy = -1;		// XdeRigidBodySerializer.SerializationVersion2
				size += xde_int.size(ref dummy);
				int index = ruleSet.rules[0].GetGroupIndex(rb.collisionGroups[i]);
				size += xde_int.size(ref index);
			}
			size += xde_double.size(ref rb.compositeOffset);

			return size;
		}

		public override int Serialize(byte[] dest, XdeRigidBody rb, int offset)
		{
			int serialized = offset;
			// Version
			offset += xde_int.serialize(dest, version, offset);
			
			// Mass
			offset += xde_double.serialize(dest, rb.mass, offset);
			
			// Weight
			offset += xde_bool.serialize(dest, rb.weightEnabledOnStart, offset);
			
			// Center of mass
			bool tmpmass = rb.overwriteCOG;
			offset += xde_bool.serialize(dest, tmpmass, offset);
			if(tmpmass)
			{
				offset += xde_vector3f.serialize(dest, rb.centerOfGravity, offset);
			}
			
			// Moments of inertia
			bool tmpmomt = rb.customMomentsOfInertia;
			offset += xde_bool.serialize(dest, tmpmomt, offset);
			if (tmpmomt)
			{
				offset += xde_vector3f.serialize(dest, rb.momentsOfInertia, offset);
				bool tmpinertiaMatrix = rb.defineFullInertiaMatrix;
				offset += xde_bool.serialize(dest, tmpinertiaMatrix, offset);
				if (!tmpinertiaMatrix)
				{
					xde_types.matrix_double axes = rb.inertiaAxes.getAsXsmMatrix();
					offset += xde_matrix_double.serialize(dest, axes, offset);
				}
				else
				{
					xde_types.matrix_double axes = rb.inertiaMatrix.getAsXsmMatrix();

					offset += xde_matrix_double.serialize(dest, axes, offset);
				}
			}

			// Mesh Collider persistence update
			offset += xde_bool.serialize(dest, rb.useMeshColliderPersistence, offset);

			// Material
			offset += xde_string.serialize(dest, rb.contactMaterial != null ? rb.contactMaterial.name : "", offset);

			// Collision Channel(s), unused now apart from group index
			int nGroups = rb.collisionGroups.Count;
			for (int i = 0; i < rb.collisionGroups.Count; i++)
			{
				if (rb.collisionGroups[i] == null)
					nGroups--;
			}

			offset += xde_int.serialize(dest, nGroups, offset);
			XdeCollisionRuleSet ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>().GetComponent<XdeCollisionRuleSet>();
			for (int i = 0; i < rb.collisionGroups.Count; i++)
			{
				if (rb.collisionGroups[i] == null)
					continue;
				offset += xde_int.serialize(dest, -1, offset);		// XdeRigidBodySerializer.SerializationVersion2
				offset += xde_int.serialize(dest, ruleSet.rules[0].GetGroupIndex(rb.collisionGroups[i]), offset);
			}

			// Composite offset
			offset += xde_double.serialize(dest, rb.compositeOffset, offset);

			return offset - serialized; 
		}

		public override int Deserialize(byte[] src, XdeRigidBody rb, int offset)
		{
			int deserialized = offset;

			// Version
			int version = 0; 
			offset += xde_int.deserialize(src, ref version, offset);
			switch(version)
			{
				case 2:
				case 1:	// Version 1 is identical
					offset += DeserializeV1(src, rb, offset);
					break;
				case 0:
					offset += DeserializeV0(src, rb, offset);
					break;
				default:
					Debug.LogError("Cannot deserialize XdeRigidBody : version " + version + " not supported");
					break;
			}
			
			return offset - deserialized;
		}

		private static int DeserializeV1(byte[] src, XdeRigidBody rb, int offset)
		{
			int deserialized = offset;

			// Mass
			offset += xde_double.deserialize(src, ref rb.mass, offset);
			
			// Weight
			offset += xde_bool.deserialize(src, ref rb.weightEnabledOnStart, offset);
			
			// Center of mass
			offset += xde_bool.deserialize(src, ref rb.overwriteCOG, offset);
			if(rb.overwriteCOG)
			{
				offset += xde_vector3f.deserialize(src, ref rb.centerOfGravity, offset);
			}
			
			// Moments of inertia
			offset += xde_bool.deserialize(src, ref rb.customMomentsOfInertia, offset);
			if (rb.customMomentsOfInertia)
			{
				offset += xde_vector3f.deserialize(src, ref rb.momentsOfInertia, offset);
				offset += xde_bool.deserialize(src, ref rb.defineFullInertiaMatrix, offset);
				if (!rb.defineFullInertiaMatrix)
				{
					xde_types.matrix_double axes = new xde_types.matrix_double();
					offset += xde_matrix_double.deserialize(src, ref axes, offset);
					rb.inertiaAxes.fillFromXsmMatrix(axes);
				}
				else
				{
					xde_types.matrix_double axes = new xde_types.matrix_double();
					offset += xde_matrix_double.deserialize(src, ref axes, offset);
					rb.inertiaMatrix = new Matrix3s();
					rb.inertiaMatrix.fillFromXsmMatrix(axes);
				}
			}

			// Mesh Collider persistence update
			offset += xde_bool.deserialize(src, ref rb.useMeshColliderPersistence, offset);

			// Material
			string materialName = "";
			offset += xde_string.deserialize(src, ref materialName, offset);
            XdeContactMaterial cm = Studio.SerializerV8.ScriptableObjectSerializer.FindOrCreate<XdeContactMaterial>(materialName);
			rb.contactMaterial = cm;
			
			// Collision Channel(s)
			int nGroups = 0;
			offset += xde_int.deserialize(src, ref nGroups, offset);
			for (int i = 0; i < nGroups; i++)
			{
				int version2 = 0, index = 0;
				offset += xde_int.deserialize(src, ref version2, offset);
				offset += xde_int.deserialize(src, ref index, offset);
				
				// Find in Scene
				XdeCollisionRuleSet ruleSet = null;
				XdeAdditionalRules additionalRules = null;
				if (version2 == -1)
				{
					// Looking for scene collisionruleset
					ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>()?.GetComponent<XdeCollisionRuleSet>();
				}
				else if (SceneSerializer.oldUidToNewGO.ContainsKey(version2))
				{
					// Looking for XdeAdditionalRules for composites
					additionalRules = SceneSerializer.oldUidToNewGO[version2].GetComponent<XdeAdditionalRules>();
				}
				else {
					Debug.Log("There was a missing XdeAdditionalRules reference when deserializing XdeRigidBody " + rb.name);
					continue;
				}
				if (ruleSet)
				{		
					// Create missing groups
					if (index >= ruleSet.rules[0].groups.Count)
					{
						for (int j = ruleSet.rules[0].groups.Count; j <= index; j++)
						{
							var newGroup = ScriptableObject.CreateInstance<XdeCollisionGroup>();
							ruleSet.rules[0].groups.Add(newGroup);
						}
					}
					rb.collisionGroups.Add(ruleSet.rules[0].groups[index]);
				}
				else if (additionalRules)
				{
					// Create missing groups
					if (index >= additionalRules.rules[0].groups.Count)
					{
						for (int j = additionalRules.rules[0].groups.Count; j <= index; j++)
						{
							var newGroup = ScriptableObject.CreateInstance<XdeCollisionGroup>();
							additionalRules.rules[0].groups.Add(newGroup);
						}
					}
					rb.collisionGroups.Add(additionalRules.rules[0].groups[index]);
				}
			}

			// Composite offset
			offset += xde_double.deserialize(src, ref rb.compositeOffset, offset);

			return offset - deserialized;
		}

		private static int DeserializeV0(byte[] src, XdeRigidBody rb, int offset)
		{
			int deserialized = offset;

			// Mass
			offset += xde_double.deserialize(src, ref rb.mass, offset);

			// Weight
			offset += xde_bool.deserialize(src, ref rb.weightEnabledOnStart, offset);

			// Center of mass
			offset += xde_bool.deserialize(src, ref rb.overwriteCOG, offset);
			if (rb.overwriteCOG)
			{
				offset += xde_vector3f.deserialize(src, ref rb.centerOfGravity, offset);
			}

			// Moments of inertia
			offset += xde_bool.deserialize(src, ref rb.customMomentsOfInertia, offset);
			if (rb.customMomentsOfInertia)
			{
				offset += xde_vector3f.deserialize(src, ref rb.momentsOfInertia, offset);
				offset += xde_bool.deserialize(src, ref rb.defineFullInertiaMatrix, offset);
				if (!rb.defineFullInertiaMatrix)
				{
					xde_types.matrix_double axes = new xde_types.matrix_double();
					offset += xde_matrix_double.deserialize(src, ref axes, offset);
					rb.inertiaAxes.fillFromXsmMatrix(axes);
				}
				else
				{
					xde_types.matrix_double axes = new xde_types.matrix_double();
					offset += xde_matrix_double.deserialize(src, ref axes, offset);
					rb.inertiaMatrix = new Matrix3s();
					rb.inertiaMatrix.fillFromXsmMatrix(axes);
				}
			}

			// Mesh Collider persistence 
			offset += xde_bool.deserialize(src, ref rb.useMeshColliderPersistence, offset);

			// Material
			string materialName = "";
			offset += xde_string.deserialize(src, ref materialName, offset);
            XdeContactMaterial cm = Studio.SerializerV8.ScriptableObjectSerializer.FindOrCreate<XdeContactMaterial>(materialName);
			rb.contactMaterial = cm;

			// Collision Channel(s)
			int nGroups = 0;
			offset += xde_int.deserialize(src, ref nGroups, offset);
			for (int i = 0; i < nGroups; i++)
			{
				int version = 0, index = 0;
				offset += xde_int.deserialize(src, ref version, offset);
				offset += xde_int.deserialize(src, ref index, offset);

				// Find in Scene
				XdeCollisionRuleSet ruleSet = null;
				XdeAdditionalRules additionalRules = null;
				if (version == -1)
				{
					// Looking for scene collisionruleset
					ruleSet = UnityEngine.Object.FindObjectOfType<XdeScene>()?.GetComponent<XdeCollisionRuleSet>();
				}
				else if (SceneSerializer.oldUidToNewGO.ContainsKey(version))
				{
					// Looking for XdeAdditionalRules for composites
					additionalRules = SceneSerializer.oldUidToNewGO[version].GetComponent<XdeAdditionalRules>();
				}
				else
				{
					Debug.Log("There was a missing XdeCollisionRuleSet reference when deserializing XdeRigidBody " + rb.name);
					continue;
				}
				if (ruleSet)
				{
					// Create missing groups
					if (index >= ruleSet.rules[0].groups.Count)
					{
						for (int j = ruleSet.rules[0].groups.Count; j <= index; j++)
						{
							var newGroup = ScriptableObject.CreateInstance<XdeCollisionGroup>();
							ruleSet.rules[0].groups.Add(newGroup);
						}
					}
					rb.collisionGroups.Add(ruleSet.rules[0].groups[index]);
				}
				else if (additionalRules)
				{
					// Create missing groups
					if (index >= additionalRules.rules[0].groups.Count)
					{
						for (int j = additionalRules.rules[0].groups.Count; j <= index; j++)
						{
							var newGroup = ScriptableObject.CreateInstance<XdeCollisionGroup>();
							additionalRules.rules[0].groups.Add(newGroup);
						}
					}
					rb.collisionGroups.Add(additionalRules.rules[0].groups[index]);
				}
			}

			// Composite offset, init to reasonable value
			rb.compositeOffset = 0.001;

			return offset - deserialized;
		}
	}		
} //namespace RalmeTor.Studio.SerializerV7

#endif
