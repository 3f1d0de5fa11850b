/*
 * Writes an XdeWSUnitJointPublisher at format version 1: its XdeUnitJointMonitor reference, topic
 * name, wrapInData flag and trigger value, as a five-element array. Deserialize dispatches on the
 * stored tag. Data tagged 0 gets a second attempt with the version 1 reader if the version 0
 * reader throws.
 */
using System;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;

namespace RalmeTor.Studio.SerializerV8 {
public partial class XdeWSUnitJointPublisherSerializer : ComponentSerializer<XdeWSUnitJointPublisher> {
	static int version = 1;
	
	public override int Serialize( byte[] dest, XdeWSUnitJointPublisher comp, int offset ) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 5, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += ComponentIdSerializer.Serialize<XdeUnitJointMonitor>( dest, comp.monitor, offset );
		offset += xde_string.serialize( dest, comp.topicName, offset );
		offset += xde_bool.serialize( dest, comp.wrapInData, offset );
		offset += xde_double.serialize( dest, comp.triggerValue, offset );
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeWSUnitJointPublisher comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			// Records where the fields start, so a failed version 0 read can restart there rather
			// than wherever the exception stopped. For example, if DeserializeV0 throws partway
			// through, offset is reset to this value and DeserializeV1 reads from the first field.
			int _v0_offset_ = offset;
			try {
				offset += DeserializeV0( src, comp, offset );
			} catch( Exception ) {
				Debug.LogWarning( "There was a v0 error when deserializing "+nameof(XdeWSUnitJointPublisher)+". Trying v1 deserialization." );
				// And retry deserializing with V1.
				offset = _v0_offset_;
				offset += DeserializeV1( src, comp, offset );
			}
			
		} else if( version == 1 ) {
			offset += DeserializeV1( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {nameof(XdeWSUnitJointPublisher)} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
}//~XdeWSUnitJointPublisherSerializer
}//~namespace
