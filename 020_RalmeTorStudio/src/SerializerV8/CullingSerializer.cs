/*
 * Writes each of the two culler components as a one-element array holding only a version int, and
 * reads that same shape back; no field of either component is stored or restored. Size adds up the
 * same header and int that Serialize writes, and Deserialize moves past both.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
	public class AssemblyCullerSerializer : ComponentSerializer<AssemblyCuller>
	{
		/// <summary>
		/// Written as the only array element; it is a static field so that size can take it by ref.
		/// </summary>
		static int version = 0;

		public override int Size( AssemblyCuller culler )
		{
			int retval = 0;
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 1 );
			retval += xde_types.xde_int.size( ref version );
			return retval;
		}

		public override int Serialize( byte[] dest, AssemblyCuller culler, int offset )
		{
			int start = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 1, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			return offset - start;
		}

		public override int Deserialize( byte[] src, AssemblyCuller culler, int offset )
		{
			int start = offset;
			// Receives the element count from the header; it is never checked.
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			// This local hides the static field, and the value read is never compared, so any
			// stored version is accepted.
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			return offset - start;
		}
	}

	public class KinematicsCullerSerializer : ComponentSerializer<KinematicsCuller>
	{
		static int version = 0;

		public override int Size( KinematicsCuller culler )
		{
			int retval = 0;
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 1 );
			retval += xde_types.xde_int.size( ref version );
			return retval;
		}

		public override int Serialize( byte[] dest, KinematicsCuller culler, int offset )
		{
			int start = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 1, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			return offset - start;
		}

		public override int Deserialize( byte[] src, KinematicsCuller culler, int offset )
		{
			int start = offset;
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			return offset - start;
		}
	}
}
