/*
 * Stores a velocity displayer as a three-element array: the version, a component id for its
 * velocity monitor written through ComponentIdSerializer, and the showVelocityAtStart flag. Size
 * and Serialize walk the same fields in the same order. Deserialize reads the version and
 * understands only version 0.
 */
using UnityEngine;
using RalmeTor.Core.Monitoring;

namespace RalmeTor.Studio.SerializerV8
{
	public class VelocityDisplayerSerializer : ComponentSerializer<VelocityDisplayer>
	{
		/// <summary>
		/// The only version written and the only one accepted on read.
		/// </summary>
		private static int version = 0;
		public override int Size( VelocityDisplayer displayer )
		{
			int retval = 0;
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 3 );
			retval += xde_types.xde_int.size( ref version );
			retval += ComponentIdSerializer.Size<XdeRigidBodyVelocityMonitor>( displayer.velocityMonitor );
			retval += xde_types.xde_bool.size( ref displayer.showVelocityAtStart );
			return retval;
		}

		public override int Serialize( byte[]                  dest, VelocityDisplayer displayer, int offset )
		{
			int start = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 3, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			offset += ComponentIdSerializer.Serialize<XdeRigidBodyVelocityMonitor>( dest, displayer.velocityMonitor, offset );
			offset += xde_types.xde_bool.serialize( dest, displayer.showVelocityAtStart, offset );
			return offset - start;
		}

		public override int Deserialize( byte[]                  src, VelocityDisplayer displayer, int offset )
		{
			int start = offset;
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			// Any other version is logged and its fields are left unread, so the returned length
			// covers just the header and the version.
			if( version == 0 )
			{
				offset += DeserializeV0( src, displayer, offset );
			}
			else
			{
				Debug.LogError( "Cannot deserialize VelocityDisplayer : version " + version + " not supported" );
			}

			return offset - start;
		}

		private static int DeserializeV0( byte[] src, VelocityDisplayer displayer, int offset )
		{
			int start = offset;
			offset += ComponentIdSerializer.Deserialize<XdeRigidBodyVelocityMonitor>( src, ref displayer.velocityMonitor, offset );
			offset += xde_types.xde_bool.deserialize( src, ref displayer.showVelocityAtStart, offset );
			// The component is switched on after every version 0 read, whatever its enabled state
			// was before.
			displayer.enabled = true;
			return offset - start;
		}
	}
}
