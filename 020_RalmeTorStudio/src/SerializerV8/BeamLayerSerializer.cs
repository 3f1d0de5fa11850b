/*
 * Writes a BeamLayer's four material and section values as one msgpack-style array and reads them
 * back. Size predicts how many bytes Serialize will write, so both must list the same fields in
 * the same order with the same header count. Serialize and Deserialize each return the bytes they
 * covered, so a caller can step through a buffer that holds many components. Deserialize reads a
 * version tag first and then hands the remaining fields to the reader for that version.
 */
using UnityEngine;
using RalmeTor;
using RalmeTor.Core;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8 {
public class BeamLayerSerializer {
	/// <summary>
	/// Written as the array's first element. Deserialize picks its reader from the stored value,
	/// not from this field.
	/// </summary>
	static int version = 0;
	
	public static int Size(BeamLayer comp) {
		int _size_ = 0;
		// Five elements: the version plus four values. If the field list changes, this count and
		// the one in Serialize must change together.
		_size_ += xsm_headers.headerSize3(5);
		_size_ += xde_int.size(ref version);
		_size_ += xde_double.size(ref comp.young);
		_size_ += xde_double.size(ref comp.poissonRatio);
		_size_ += xde_double.size(ref comp.radius);
		_size_ += xde_float.size(ref comp.density);
		return _size_;
	}
	
	public static int Serialize(byte[] dest, BeamLayer comp, int offset) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 5, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += xde_double.serialize( dest, comp.young, offset );
		offset += xde_double.serialize( dest, comp.poissonRatio, offset );
		offset += xde_double.serialize( dest, comp.radius, offset );
		offset += xde_float.serialize( dest, comp.density, offset );
		
		return offset - _begin_offset_;
	}
	
	public static int Deserialize( byte[] src, BeamLayer comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, ref size );
		
		int version = 0;
		offset += xde_int.deserialize( src, ref version, offset );
		// For any other version, only the header and the tag are consumed, and comp keeps the
		// values it already had.
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {comp.GetType()} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	private static int DeserializeV0( byte[] src, BeamLayer comp, int offset ) {
		int _begin_offset_ = offset;
		offset += xde_double.deserialize( src, ref comp.young, offset );
		offset += xde_double.deserialize( src, ref comp.poissonRatio, offset );
		offset += xde_double.deserialize( src, ref comp.radius, offset );
		offset += xde_float.deserialize( src, ref comp.density, offset );
		
		return offset - _begin_offset_;
	}
}//~BeamLayerSerializer
}//namespace
