/*
 * Converts a BeamMaterial to and from a MessagePack-style array. Size totals the bytes of the same
 * field sequence that Serialize writes. Deserialize reads a version number and passes the
 * remaining bytes to the matching reader. The shared order is version, name, linear mass, damping,
 * stiffness mode, layer count, each layer, radius, then the two diagonal stiffness blocks. Every
 * method returns the number of bytes it covered, so a caller can advance its own offset.
 */
using System.Collections.Generic;
using UnityEngine;
using xmp;
using xsm.serialization.msgpack;
using xde_cs;
using xde_types;
using xde_types.core;
using cysario.unity.math;

using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
	public class BeamMaterialSerializer {

		/// <summary>
		/// Format version written ahead of the fields. Deserialize only understands 0, so a layout
		/// change needs a new number and a new reader branch.
		/// </summary>
		private static int version = 0;


		public static int Size(BeamMaterial comp) {
			int offset = 0;
			int nb_segments = comp.composition.Length;
			// The array holds 9 fixed entries plus one per layer, so a material with 3 layers
			// announces 12 elements.
			offset += xsm.serialization.msgpack.xsm_headers.headerSize3(9 + nb_segments);
			offset += xde_int.size(ref version);
			offset += xde_string.size(ref comp.mat_name);
			offset += xde_float.size(ref comp.linearMass);
			offset += xde_float.size(ref comp.damping);
			// The enum is stored as its integer value, so reordering the
			// beam_stiffness_computation_mode members would change how stored data reads back.
			int stiffness = (int) comp.stiffnessComputationMode;
			offset += xde_int.size(ref stiffness);
			offset += xde_int.size(ref nb_segments);
			for(int i = 0; i < nb_segments; i++) {
				offset += BeamLayerSerializer.Size(comp.composition[i]);
			}
			offset += xde_double.size(ref comp.radius);
			offset += DiagonalStiffnessSerializer.Size(comp.diagonalStiffness);
			offset += DiagonalStiffnessSerializer.Size(comp.previewStiffness);
			return offset;
		}
		/// <summary>
		/// Writes into dest starting at offset and returns the bytes written. dest needs at least
		/// Size(comp) free bytes from offset.
		/// </summary>
		public static int Serialize(byte[] dest, BeamMaterial comp, int offset) {
			int offsetRef = offset;
			int nb_segments = comp.composition.Length;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 9 + nb_segments, offset);
			offset += xde_int.serialize(dest, version, offset);
			offset += xde_string.serialize(dest, comp.mat_name, offset);
			offset += xde_float.serialize(dest, comp.linearMass, offset);
			offset += xde_float.serialize(dest, comp.damping, offset);
			int stiffness = (int) comp.stiffnessComputationMode;
			offset += xde_int.serialize(dest, stiffness, offset);
			offset += xde_int.serialize(dest, nb_segments, offset);
			for(int i = 0; i < nb_segments; i++) {
				offset += BeamLayerSerializer.Serialize(dest, comp.composition[i], offset);
			}
			offset += xde_double.serialize(dest, comp.radius, offset);
			offset += DiagonalStiffnessSerializer.Serialize(dest, comp.diagonalStiffness, offset);
			offset += DiagonalStiffnessSerializer.Serialize(dest, comp.previewStiffness, offset);
			return offset-offsetRef;
		}
		public static int Deserialize(byte[] src, BeamMaterial comp, int offset) {
			int offsetRef = offset;
			int size = 0; 
			// The element count read here is not compared with anything; the stored layer count
			// drives the loop instead.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);
			int version = 0;
			offset += xde_int.deserialize(src, ref version, offset);
			// For any other version the error is logged and no further fields are read. The
			// returned length then covers only the header and the version.
			if(version == 0) {
				offset += DeserializeV0(src, comp, offset);
			} else {
				Debug.LogError("Cannot deserialize " + comp.GetType() + " : version " + version + " not supported");
			}
			return offset-offsetRef;
		}
		private static int DeserializeV0(byte[] src, BeamMaterial comp, int offset) {
			int offsetRef = offset;
			offset += xde_string.deserialize(src, ref comp.mat_name, offset);
			offset += xde_float.deserialize(src, ref comp.linearMass, offset);
			offset += xde_float.deserialize(src, ref comp.damping, offset);
			int mode = 0;
			offset += xde_int.deserialize(src, ref mode, offset);
			comp.stiffnessComputationMode = (beam_stiffness_computation_mode) mode;
			int nb_segments = 0;
			offset += xde_int.deserialize(src, ref nb_segments, offset);
			// Each layer is read into a fresh BeamLayer, and the whole composition array is
			// replaced rather than merged.
			List<BeamLayer> layers = new List<BeamLayer>();
			for(int i = 0; i < nb_segments; i++) {
				BeamLayer layer = new BeamLayer();
				offset += BeamLayerSerializer.Deserialize(src, layer, offset);
				layers.Add(layer);
			}
			comp.composition = layers.ToArray();
			offset += xde_double.deserialize(src, ref comp.radius, offset);
			// Both stiffness blocks are filled into the objects comp already holds, not into new
			// ones.
			offset += DiagonalStiffnessSerializer.Deserialize(src, comp.diagonalStiffness, offset);
			offset += DiagonalStiffnessSerializer.Deserialize(src, comp.previewStiffness, offset);
			return offset-offsetRef;
		}
    }
}
