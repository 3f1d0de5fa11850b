/*
 * Stores a DiagonalStiffness as a seven-element array: a version tag, then six doubles for the
 * torsional, two bending, axial and two transverse shear stiffnesses. Size adds up the header and
 * every field, so a caller can allocate an exact buffer before Serialize fills it. Values are read
 * back purely by position, so Size, Serialize and DeserializeV0 must keep the same field order.
 * Each method returns the bytes it covered, which lets a caller move its offset on to the next
 * component.
 */
using UnityEngine;
using RalmeTor;
using RalmeTor.Core;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8 {
public class DiagonalStiffnessSerializer {
	static int version = 0;
	
	public static int Size(DiagonalStiffness comp) {
		int _size_ = 0;
		// The count is 1 version + 6 stiffness values = 7, and it must equal the count written in
		// Serialize's header.
		_size_ += xsm_headers.headerSize3(7);
		_size_ += xde_int.size(ref version);
		_size_ += xde_double.size(ref comp.torsionalStiffness);
		_size_ += xde_double.size(ref comp.bendingStiffnessY);
		_size_ += xde_double.size(ref comp.bendingStiffnessZ);
		_size_ += xde_double.size(ref comp.axialStiffness);
		_size_ += xde_double.size(ref comp.transverseShearStiffnessY);
		_size_ += xde_double.size(ref comp.transverseShearStiffnessZ);
		return _size_;
	}
	
	public static int Serialize(byte[] dest, DiagonalStiffness comp, int offset) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 7, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += xde_double.serialize( dest, comp.torsionalStiffness, offset );
		offset += xde_double.serialize( dest, comp.bendingStiffnessY, offset );
		offset += xde_double.serialize( dest, comp.bendingStiffnessZ, offset );
		offset += xde_double.serialize( dest, comp.axialStiffness, offset );
		offset += xde_double.serialize( dest, comp.transverseShearStiffnessY, offset );
		offset += xde_double.serialize( dest, comp.transverseShearStiffnessZ, offset );

		return offset - _begin_offset_;
	}
	
	public static int Deserialize( byte[] src, DiagonalStiffness comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		// Other versions log an error. Only the header and the tag are consumed, and comp keeps
		// its current values.
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {comp.GetType()} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	/// <summary>
	/// Reads in write order. The stream holds no field names, so reordering the fields would swap
	/// values without any error.
	/// </summary>
	private static int DeserializeV0( byte[] src, DiagonalStiffness comp, int offset ) {
		int _begin_offset_ = offset;
		offset += xde_double.deserialize( src, out comp.torsionalStiffness, offset );
		offset += xde_double.deserialize( src, out comp.bendingStiffnessY, offset );
		offset += xde_double.deserialize( src, out comp.bendingStiffnessZ, offset );
		offset += xde_double.deserialize( src, out comp.axialStiffness, offset );
		offset += xde_double.deserialize( src, out comp.transverseShearStiffnessY, offset );
		offset += xde_double.deserialize( src, out comp.transverseShearStiffnessZ, offset );

		return offset - _begin_offset_;
	}
}//~DiagonalStiffnessSerializer
}//namespace
