/*
 * Saves and restores an XdeIdentity's clientId as a two-element array holding a version tag and
 * the string. Size returns the exact number of bytes Serialize will write, so a buffer can be
 * sized first. Deserialize checks the tag and only then reads the string.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;
using XdeNetwork;

namespace RalmeTor.Studio.SerializerV8 {
public class XdeIdentitySerializer : ComponentSerializer<XdeIdentity> {
	static int version = 0;
	
	public override int Size( XdeIdentity comp ) {
		int _size_ = 0;
		
		_size_ += xsm_headers.headerSize3(2);
		_size_ += xde_int.size(ref version);
		_size_ += xde_string.size(ref comp.clientId);
		return _size_;
	}
	
	public override int Serialize( byte[] dest, XdeIdentity comp, int offset ) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 2, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += xde_string.serialize( dest, comp.clientId, offset );
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeIdentity comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		// Any version other than 0 logs an error, consumes just the header and the tag, and leaves
		// clientId unchanged.
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {comp.GetType()} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	
	private static int DeserializeV0( byte[] src, XdeIdentity comp, int offset ) {
		int _begin_offset_ = offset;
		// Because this is an out parameter, clientId is always replaced by the string that is
		// read.
		offset += xde_string.deserialize( src, out comp.clientId, offset );
		return offset - _begin_offset_;
	}
}//~XdeIdentitySerializer
}//~namespace
