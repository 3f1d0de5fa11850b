/*
 * Persists an XdeAlias component's alias string through the shared ComponentSerializer interface,
 * as a two-element array of version tag and alias. Size must count the same header and fields that
 * Serialize writes. Deserialize returns the bytes it consumed, so the caller can move on to the
 * next component.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
public class XdeAliasSerializer : ComponentSerializer<XdeAlias> {
	static int version = 0;
	
	public override int Size( XdeAlias comp ) {
		int _size_ = 0;
		
		_size_ += xsm_headers.headerSize3(2);
		_size_ += xde_int.size(ref version);
		_size_ += xde_string.size(ref comp.alias);
		return _size_;
	}
	
	public override int Serialize( byte[] dest, XdeAlias comp, int offset ) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 2, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += xde_string.serialize( dest, comp.alias, offset );
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeAlias comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, ref size );
		
		int version = 0;
		offset += xde_int.deserialize( src, ref version, offset );
		// Only version 0 is understood. For any other version the alias is not read, and comp
		// keeps its current value.
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {comp.GetType()} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	
	private static int DeserializeV0( byte[] src, XdeAlias comp, int offset ) {
		int _begin_offset_ = offset;
		offset += xde_string.deserialize( src, out comp.alias, offset );
		return offset - _begin_offset_;
	}
}//~XdeAliasSerializer
}//~namespace
