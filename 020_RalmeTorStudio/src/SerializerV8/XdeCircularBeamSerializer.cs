/*
 * Converts an XdeCircularBeam to and from one MessagePack-style array. The array holds display
 * options, start and reference configurations, two transform links, simulation parameters, an
 * optional beam material and the attach points. Each variable-length array is written as a count
 * followed by its items, and the outer header grows by one element per item. The material is
 * nested through BeamMaterialSerializer, while transforms and attach points go through
 * ComponentIdSerializer as references. Size, Serialize and DeserializeV0 list the fields in one
 * shared order, and all three must change together.
 */
using System.Collections.Generic;
using UnityEngine;
using xmp;
using xsm.serialization.msgpack;
using cysario.unity.math;
using xde_types;
using xde_cs;

using RalmeTor.Core;
using XdeRendering;

namespace RalmeTor.Studio.SerializerV8 {
	public class XdeCircularBeamSerializer : ComponentSerializer<XdeCircularBeam> {

		private static int version = 0;
		public override int Size(XdeCircularBeam comp) {
			int offset = 0;

			int nbStartVelocities = comp.startVelocities.Length;
			int nbStartConfiguration = comp.startConfiguration.Length;
			int nbReferenceConfiguration = comp.referenceConfiguration.Length;
			int nbReferencePositions = comp.referencePositions.Length;
			int nbAttachPoints = comp.attachPoints.Length;
			// Total items across the five variable-length arrays. Each item adds one element to
			// the outer array header.
			int nb = nbStartVelocities + nbStartConfiguration + nbReferenceConfiguration + nbReferencePositions + nbAttachPoints;
			// 27 counts the fixed entries from the version through the attach-point count, with
			// each color, each array count and the material-or-nil slot as one. Example: 2
			// velocities, 2 start and 2 reference displacements, 3 positions and 1 attach point
			// give nb = 10 and a header of 37.
			offset += xsm.serialization.msgpack.xsm_headers.headerSize3(nb + 27);
			offset += xde_int.size(ref version);
			offset += xde_bool.size(ref comp.keep_rendering_updated);
			offset += xde_int.size(ref comp.maxSkip);
			offset += xde_bool.size(ref comp.useCompression);
			offset += xde_float.size(ref comp.displayScale);
			offset += xde_bool.size(ref comp.displayAttachPoints);
			offset += ColorSerializer.Size(comp.attachColor);
			offset += ColorSerializer.Size(comp.circlesColor);
			offset += ColorSerializer.Size(comp.axisColor);
			// The display mode is stored as its integer value, and DeserializeV0 casts it back to
			// XdeCircularBeam.DisplayMode.
			int mode = (int) comp.displayMode;
			offset += xde_int.size(ref mode);
			offset += xde_bool.size(ref comp.displayAxis);
			offset += xde_bool.size(ref comp.displayNodes);
			offset += xde_bool.size(ref comp.showGizmos);
			offset += xde_float.size(ref comp.angleTolerance);

			offset += xde_int.size(ref nbStartVelocities);
			for(int i = 0; i < nbStartVelocities; i++) {
				offset += xde_twistd.size(ref comp.startVelocities[i]);
			}
			offset += xde_int.size(ref nbStartConfiguration);
			for(int i = 0; i < nbStartConfiguration; i++) {
				offset += xde_displacementf.size(ref comp.startConfiguration[i]);
			}
			// customStartConfiguration sits between the start and reference configuration arrays,
			// and the reader expects it exactly there.
			offset += xde_bool.size(ref comp.customStartConfiguration);
			offset += xde_int.size(ref nbReferenceConfiguration);
			for(int i = 0; i < nbReferenceConfiguration; i++) {
				offset += xde_displacementf.size(ref comp.referenceConfiguration[i]);
			}
			offset += xde_int.size(ref nbReferencePositions);
			for(int i = 0; i < nbReferencePositions; i++) {
				offset += xde_vector3f.size(ref comp.referencePositions[i]);
			}
			// The end position comes before the start position here, in Serialize and in the
			// reader.
			offset += ComponentIdSerializer.Size<Transform>(comp.referenceEndPosition);
			offset += ComponentIdSerializer.Size<Transform>(comp.referenceStartPosition);
			offset += xde_double.size(ref comp.translationAmbientDamping);
			offset += xde_int.size(ref comp.straightBeamNbNodes);
			int configType = (int) comp.configurationType;
			offset += xde_int.size(ref configType);

			// We encode if the material is set
			bool hasMaterial = (comp.beamMaterial != null);
			offset += xde_bool.size(ref hasMaterial);

			// A missing material still takes one element, as a nil, so the header count does not
			// depend on whether a material is set.
			if(hasMaterial) {
				offset += BeamMaterialSerializer.Size(comp.beamMaterial);
			} else {
				offset += xmp_nil.size();
			}

			offset += xde_int.size(ref nbAttachPoints);
			for(int i = 0; i < nbAttachPoints; i++) {
				offset += ComponentIdSerializer.Size<XdeCircularBeamAttach>(comp.attachPoints[i]);
			}

			return offset;
		}
		public override int Serialize(byte[] dest, XdeCircularBeam comp, int offset) {
			int offsetRef = offset;

			int nbStartVelocities = comp.startVelocities.Length;
			int nbStartConfiguration = comp.startConfiguration.Length;
			int nbReferenceConfiguration = comp.referenceConfiguration.Length;
			int nbReferencePositions = comp.referencePositions.Length;
			int nbAttachPoints = comp.attachPoints.Length;
			int nb = nbStartVelocities + nbStartConfiguration + nbReferenceConfiguration + nbReferencePositions + nbAttachPoints;

			// Must equal the count computed in Size, since both describe the same array.
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 27 + nb, offset);
			offset += xde_int.serialize(dest, version, offset);
			offset += xde_bool.serialize(dest, comp.keep_rendering_updated, offset);
			offset += xde_int.serialize(dest, comp.maxSkip, offset);
			offset += xde_bool.serialize(dest, comp.useCompression, offset);
			offset += xde_float.serialize(dest, comp.displayScale, offset);
			offset += xde_bool.serialize(dest, comp.displayAttachPoints, offset);
			offset += ColorSerializer.Serialize(dest, comp.attachColor, offset);
			offset += ColorSerializer.Serialize(dest, comp.circlesColor, offset);
			offset += ColorSerializer.Serialize(dest, comp.axisColor, offset);
			int mode = (int) comp.displayMode;
			offset += xde_int.serialize(dest, mode, offset);
			offset += xde_bool.serialize(dest, comp.displayAxis, offset);
			offset += xde_bool.serialize(dest, comp.displayNodes, offset);
			offset += xde_bool.serialize(dest, comp.showGizmos, offset);
			offset += xde_float.serialize(dest, comp.angleTolerance, offset);
			offset += xde_int.serialize(dest, nbStartVelocities, offset);
			for(int i = 0; i < nbStartVelocities; i++) {
				offset += xde_twistd.serialize(dest, comp.startVelocities[i], offset);
			}
			offset += xde_int.serialize(dest, nbStartConfiguration, offset);
			for(int i = 0; i < nbStartConfiguration; i++) {
				offset += xde_displacementf.serialize(dest, comp.startConfiguration[i], offset);
			}
			offset += xde_bool.serialize(dest, comp.customStartConfiguration, offset);
			offset += xde_int.serialize(dest, nbReferenceConfiguration, offset);
			for(int i = 0; i < nbReferenceConfiguration; i++) {
				offset += xde_displacementf.serialize(dest, comp.referenceConfiguration[i], offset);
			}
			offset += xde_int.serialize(dest, nbReferencePositions, offset);
			for(int i = 0; i < nbReferencePositions; i++) {
				offset += xde_vector3f.serialize(dest, comp.referencePositions[i], offset);
			}
			offset += ComponentIdSerializer.Serialize<Transform>(dest, comp.referenceEndPosition, offset);
			offset += ComponentIdSerializer.Serialize<Transform>(dest, comp.referenceStartPosition, offset);
			offset += xde_double.serialize(dest, comp.translationAmbientDamping, offset);
			offset += xde_int.serialize(dest, comp.straightBeamNbNodes, offset);
			int configType = (int) comp.configurationType;
			offset += xde_int.serialize(dest, configType, offset);
			// The flag precedes the material so a reader knows whether a nested material array or
			// a nil placeholder follows.
			bool hasMaterial = (comp.beamMaterial != null);
			offset += xde_bool.serialize(dest, hasMaterial, offset);
			if(hasMaterial) {
				offset += BeamMaterialSerializer.Serialize(dest, comp.beamMaterial, offset);
			} else {
				offset += xmp_nil.serialize(dest, offset);
			}
			offset += xde_int.serialize(dest, nbAttachPoints, offset);
			for(int i = 0; i < nbAttachPoints; i++) {
				offset += ComponentIdSerializer.Serialize<XdeCircularBeamAttach>(dest, comp.attachPoints[i], offset);
			}
			return offset-offsetRef;
		}

		public override int Deserialize(byte[] src, XdeCircularBeam comp, int offset) {
			int offsetRef = offset;

			int size = 0; 
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);
			int version = 0; 
			offset += xde_int.deserialize(src, ref version, offset);
			// Only version 0 is read. Other versions are logged and the component's fields are
			// left as they were.
			if(version == 0) {
				offset += DeserializeV0(src, comp, offset);
			} else {
				Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");
			}

			return offset-offsetRef;
		}

		/// <summary>
		/// Reads in exactly the order Serialize writes. Each array is rebuilt in a list from its
		/// stored count and then replaces the component's existing array. A stored count of 0
		/// therefore yields an empty array rather than null.
		/// </summary>
		private static int DeserializeV0(byte[] src, XdeCircularBeam comp, int offset) {
			int offsetRef = offset;
			
			offset += xde_bool.deserialize(src, ref comp.keep_rendering_updated, offset);
			offset += xde_int.deserialize(src, ref comp.maxSkip, offset);
			offset += xde_bool.deserialize(src, ref comp.useCompression, offset);
			offset += xde_float.deserialize(src, ref comp.displayScale, offset);
			offset += xde_bool.deserialize(src, ref comp.displayAttachPoints, offset);
			offset += ColorSerializer.Deserialize(src, ref comp.attachColor, offset);
			offset += ColorSerializer.Deserialize(src, ref comp.circlesColor, offset);
			offset += ColorSerializer.Deserialize(src, ref comp.axisColor, offset);
			int mode = 0;
			offset += xde_int.deserialize(src, ref mode, offset);
			// The integer is cast back without a range check, so it relies on the enum numbering
			// staying stable.
			comp.displayMode = (XdeCircularBeam.DisplayMode) mode;
			offset += xde_bool.deserialize(src, ref comp.displayAxis, offset);
			offset += xde_bool.deserialize(src, ref comp.displayNodes, offset);
			offset += xde_bool.deserialize(src, ref comp.showGizmos, offset);
			offset += xde_float.deserialize(src, ref comp.angleTolerance, offset);
			int nbStartVelocities = 0;
			offset += xde_int.deserialize(src, ref nbStartVelocities, offset);
			List<Twist> startVelocities = new List<Twist>();
			for(int i = 0; i < nbStartVelocities; i++) {
				Twist twist = new Twist();
				offset += xde_twistd.deserialize(src, ref twist, offset);
				startVelocities.Add(twist);
			}
			comp.startVelocities = startVelocities.ToArray();
			int nbStartConfiguration = 0;
			offset += xde_int.deserialize(src, ref nbStartConfiguration, offset);
			List<Displacement> startConfiguration = new List<Displacement>();
			for(int i = 0; i < nbStartConfiguration; i++) {
				Displacement displacement = new Displacement();
				offset += xde_displacementf.deserialize(src, ref displacement, offset);
				startConfiguration.Add(displacement);
			}
			comp.startConfiguration = startConfiguration.ToArray();
			offset += xde_bool.deserialize(src, ref comp.customStartConfiguration, offset);
			int nbReferenceConfiguration = 0;
			offset += xde_int.deserialize(src, ref nbReferenceConfiguration, offset);
			List<Displacement> referenceConfiguration = new List<Displacement>();
			for(int i = 0; i < nbReferenceConfiguration; i++) {
				Displacement displacement = new Displacement();
				offset += xde_displacementf.deserialize(src, ref displacement, offset);
				referenceConfiguration.Add(displacement);
			}
			comp.referenceConfiguration = referenceConfiguration.ToArray();
			int nbReferencePositions = 0;
			offset += xde_int.deserialize(src, ref nbReferencePositions, offset);
			List<Vector3> referencePositions = new List<Vector3>();
			for(int i = 0; i < nbReferencePositions; i++) {
				Vector3 position = new Vector3();
				offset += xde_vector3f.deserialize(src, ref position, offset);
				referencePositions.Add(position);
			}
			comp.referencePositions = referencePositions.ToArray();
			// Both transform links are resolved as component references straight into the
			// component's fields, end first.
			offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.referenceEndPosition, offset);
			offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.referenceStartPosition, offset);
			offset += xde_double.deserialize(src, ref comp.translationAmbientDamping, offset);
			offset += xde_int.deserialize(src, ref comp.straightBeamNbNodes, offset);
			int configType = 0;
			offset += xde_int.deserialize(src, ref configType, offset);
			// Cast back from its stored integer in the same way as the display mode.
			comp.configurationType = (beam_configuration) configType;
			// A new BeamMaterial is created before the flag is read. After loading, beamMaterial
			// is therefore never null, even when the data held no material.
			comp.beamMaterial = ScriptableObject.CreateInstance<BeamMaterial>();
			bool hasMaterial = false;
			offset += xde_bool.deserialize(src, ref hasMaterial, offset);
			if(hasMaterial) {
				offset += BeamMaterialSerializer.Deserialize(src, comp.beamMaterial, offset);
			} else {
				// Consumes the nil placeholder so that the next read starts at the attach-point
				// count.
				offset += xmp_nil.deserialize(src, offset);
			}
			int nbAttachPoints = 0;
			offset += xde_int.deserialize(src, ref nbAttachPoints, offset);
			List<XdeCircularBeamAttach> attachPoints = new List<XdeCircularBeamAttach>();
			for(int i = 0; i < nbAttachPoints; i++) {
				XdeCircularBeamAttach attach = null;
				// Each attach point starts as null and is added in the form the reference lookup
				// returns.
				offset += ComponentIdSerializer.Deserialize<XdeCircularBeamAttach>(src, ref attach, offset);
				attachPoints.Add(attach);
			}
			comp.attachPoints = attachPoints.ToArray();
			return offset-offsetRef;
		}
    }
}
