/*
 * Three serializers for assembly assistance components. Each writes an array of a version int and
 * the component's settings, and reads it back with a version 0 reader. XdeAsbTarget holds five
 * elements (version, enabled, color, durationMin, speed), XdeAsbOutline holds three (version,
 * enabled, LineColor), and XdeAsbOutlineGrab holds five (version, enabled, LineColor,
 * LineThickness, blinkingPeriod). In each one, Size, Serialize and DeserializeV0 list the fields
 * in the same order, and the count in the array header must equal the number of fields written. A
 * version other than 0 is logged, and the settings are left as they were.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
	public class XdeAsbTargetSerializer : ComponentSerializer<RalmeTor.Assembly.XdeAsbTarget>
	{
		/// <summary>
		/// Written as the first element; Deserialize accepts only this value.
		/// </summary>
		private static int version = 0;
		public override int Size( RalmeTor.Assembly.XdeAsbTarget assistance )
		{
			int retval = 0;
			// Five elements: the version int plus the four settings below.
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 5 );
			retval += xde_types.xde_int.size( ref version );
			// enabled is copied to a local because size takes its argument by ref.
			bool b = assistance.enabled;
			retval += xde_types.xde_bool.size( ref  b );
			retval += ColorSerializer.Size( assistance.color );
			retval += xde_types.xde_float.size( ref assistance.durationMin );
			retval += xde_types.xde_float.size( ref assistance.speed );
			return retval;
		}

		public override int Serialize( byte[]                  dest, RalmeTor.Assembly.XdeAsbTarget assistance, int offset )
		{
			int start = offset;
			// The header count and field order match Size and DeserializeV0.
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 5, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			offset += xde_types.xde_bool.serialize( dest, assistance.enabled, offset );
			offset += ColorSerializer.Serialize( dest, assistance.color, offset );
			offset += xde_types.xde_float.serialize( dest, assistance.durationMin, offset );
			offset += xde_types.xde_float.serialize( dest, assistance.speed, offset );
			return offset - start;
		}

		public override int Deserialize( byte[]                  src, RalmeTor.Assembly.XdeAsbTarget assistance, int offset )
		{
			int start = offset;
			int _dummy = 0;
			// The element count read here is not used; the version decides the layout.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			// Only version 0 exists. Other versions return after the version int without consuming
			// the settings.
			if( version == 0 )
			{
				offset += DeserializeV0( src, assistance, offset );
			}
			else
			{
				Debug.LogError( "Cannot deserialize XdeAsbTarget : version " + version + " not supported" );
			}

			return offset - start;
		}

		private static int DeserializeV0( byte[] src, RalmeTor.Assembly.XdeAsbTarget assistance, int offset )
		{
			int start = offset;
			// Read through a local and then assigned to enabled, rather than being passed by ref
			// directly.
			bool b = false;
			offset += xde_types.xde_bool.deserialize( src, ref b, offset );
			assistance.enabled = b;

			// Color, durationMin and speed are decoded straight into the component's members by
			// ref.
			offset += ColorSerializer.Deserialize( src, ref assistance.color, offset );
			offset += xde_types.xde_float.deserialize( src, ref assistance.durationMin, offset );
			offset += xde_types.xde_float.deserialize( src, ref assistance.speed, offset );

			return offset - start;
		}
	}

	public class XdeAsbOutlineSerializer : ComponentSerializer<RalmeTor.Assembly.XdeAsbOutline>
	{
		private static int version = 0;
		public override int Size( RalmeTor.Assembly.XdeAsbOutline assistance )
		{
			int retval = 0;
			// Three elements: version, enabled and the line color.
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 3 );
			retval += xde_types.xde_int.size( ref version );
			bool b = assistance.enabled;
			retval += xde_types.xde_bool.size( ref  b );
			retval += ColorSerializer.Size( assistance.LineColor );
			return retval;
		}

		public override int Serialize( byte[]                  dest, RalmeTor.Assembly.XdeAsbOutline assistance, int offset )
		{
			int start = offset;
			// The enabled flag comes before LineColor, the order DeserializeV0 expects.
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 3, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			offset += xde_types.xde_bool.serialize( dest, assistance.enabled, offset );
			offset += ColorSerializer.Serialize( dest, assistance.LineColor, offset );
			return offset - start;
		}

		public override int Deserialize( byte[]                  src, RalmeTor.Assembly.XdeAsbOutline assistance, int offset )
		{
			int start = offset;
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			if( version == 0 )
			{
				offset += DeserializeV0( src, assistance, offset );
			}
			else
			{
				Debug.LogError( "Cannot deserialize XdeAsbOutline : version " + version + " not supported" );
			}

			return offset - start;
		}

		private static int DeserializeV0( byte[] src, RalmeTor.Assembly.XdeAsbOutline assistance, int offset )
		{
			int start = offset;
			bool b = false;
			offset += xde_types.xde_bool.deserialize( src, ref b, offset );
			assistance.enabled = b;
			// Red is only a starting value, replaced by the decoded color before LineColor is set.
			Color color = Color.red;
			offset += ColorSerializer.Deserialize( src, ref color, offset );
			assistance.LineColor = color;

			return offset - start;
		}
	}

	public class XdeAsbOutlineGrabSerializer : ComponentSerializer<RalmeTor.Assembly.XdeAsbOutlineGrab>
	{
		private static int version = 0;
		public override int Size( RalmeTor.Assembly.XdeAsbOutlineGrab assistance )
		{
			int retval = 0;
			// Five elements: version, enabled, line color, line thickness and blinking period.
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 5 );
			retval += xde_types.xde_int.size( ref version );
			bool b = assistance.enabled;
			retval += xde_types.xde_bool.size( ref  b );
			retval += ColorSerializer.Size( assistance.LineColor );
			// LineThickness is copied to a local so that size can take it by ref.
			float f = assistance.LineThickness;
			retval += xde_types.xde_float.size( ref  f );
			retval += xde_types.xde_float.size( ref  assistance.blinkingPeriod );
			return retval;
		}

		public override int Serialize( byte[]                  dest, RalmeTor.Assembly.XdeAsbOutlineGrab assistance, int offset )
		{
			int start = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 5, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			offset += xde_types.xde_bool.serialize( dest, assistance.enabled, offset );
			offset += ColorSerializer.Serialize( dest, assistance.LineColor, offset );
			// Thickness goes before blinkingPeriod, the order in which DeserializeV0 reads them.
			offset += xde_types.xde_float.serialize( dest, assistance.LineThickness, offset );
			offset += xde_types.xde_float.serialize( dest, assistance.blinkingPeriod, offset );
			return offset - start;
		}

		public override int Deserialize( byte[]                  src, RalmeTor.Assembly.XdeAsbOutlineGrab assistance, int offset )
		{
			int start = offset;
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			// Other versions are logged, and nothing past the version int is read.
			if( version == 0 )
			{
				offset += DeserializeV0( src, assistance, offset );
			}
			else
			{
				Debug.LogError( "Cannot deserialize XdeAsbOutlineGrab : version " + version + " not supported" );
			}

			return offset - start;
		}

		private static int DeserializeV0( byte[] src, RalmeTor.Assembly.XdeAsbOutlineGrab assistance, int offset )
		{
			int start = offset;
			bool b = false;
			offset += xde_types.xde_bool.deserialize( src, ref b, offset );
			assistance.enabled = b;
			Color color = Color.red;
			offset += ColorSerializer.Deserialize( src, ref  color, offset );
			assistance.LineColor = color;
			// Decoded into a local and then assigned to LineThickness; blinkingPeriod is read in
			// place by ref.
			float f = 0f;
			offset += xde_types.xde_float.deserialize( src, ref  f, offset );
			assistance.LineThickness = f;
			offset += xde_types.xde_float.deserialize( src, ref  assistance.blinkingPeriod, offset );

			return offset - start;
		}
	}
}
