/*
 * Writes an XdeWSColliderPublisher at format version 1: its XdeColliderMonitor reference, its
 * topic name and its wrapInData flag. Deserialize reads the stored version tag and dispatches to
 * the reader for that version. This keeps data saved under version 0 loadable alongside current
 * data.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Studio.SerializerV8 {
public partial class XdeWSColliderPublisherSerializer : ComponentSerializer<XdeWSColliderPublisher> {
	/// <summary>
	/// Changing this value changes the tag that new data carries. Deserialize needs a branch for
	/// every version still present in saved data.
	/// </summary>
	static int version = 1;
	
	public override int Serialize( byte[] dest, XdeWSColliderPublisher comp, int offset ) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 4, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += ComponentIdSerializer.Serialize<XdeColliderMonitor>( dest, comp.monitor, offset );
		offset += xde_string.serialize( dest, comp.topicName, offset );
		offset += xde_bool.serialize( dest, comp.wrapInData, offset );
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeWSColliderPublisher comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else if( version == 1 ) {
			offset += DeserializeV1( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {nameof(XdeWSColliderPublisher)} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
}//~XdeWSColliderPublisherSerializer
}//~namespace
