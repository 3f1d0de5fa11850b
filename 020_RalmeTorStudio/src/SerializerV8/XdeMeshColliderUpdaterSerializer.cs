/*
 * Persists an XdeMeshColliderUpdater as a version tag, a reference to its XdeMeshCollider and its
 * async flag. The collider is not written inline field by field. Instead it goes through
 * ComponentIdSerializer, which also turns it back into comp.meshCollider on load, so the
 * collider's own data is stored elsewhere.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
public class XdeMeshColliderUpdaterSerializer : ComponentSerializer<XdeMeshColliderUpdater> {
	static int version = 0;
	
	public override int Size( XdeMeshColliderUpdater comp ) {
		int _size_ = 0;
		// Three elements: version, collider reference, asyncMode.
		_size_ += xsm_headers.headerSize3(3);
		_size_ += xde_int.size(ref version);
		_size_ += ComponentIdSerializer.Size<XdeMeshCollider>( comp.meshCollider );
		_size_ += xde_bool.size(ref comp.asyncMode);
		return _size_;
	}
	
	public override int Serialize( byte[] dest, XdeMeshColliderUpdater comp, int offset ) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 3, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += ComponentIdSerializer.Serialize<XdeMeshCollider>( dest, comp.meshCollider, offset );
		offset += xde_bool.serialize( dest, comp.asyncMode, offset );
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeMeshColliderUpdater comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {comp.GetType()} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	
	private static int DeserializeV0( byte[] src, XdeMeshColliderUpdater comp, int offset ) {
		int _begin_offset_ = offset;
		// Passed by ref so the helper can assign the resolved collider straight into the field. It
		// must run before asyncMode because fields are read in write order.
		offset += ComponentIdSerializer.Deserialize<XdeMeshCollider>( src, ref comp.meshCollider, offset );
		offset += xde_bool.deserialize( src, out comp.asyncMode, offset );
		return offset - _begin_offset_;
	}
}//~XdeMeshColliderUpdaterSerializer
}//~namespace
