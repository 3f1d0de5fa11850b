/*
 * Writes a Metadata component as [version, set], where the set is an array of a count followed by
 * one entry per value, and each entry is [keyword, type name, payload]. Size walks the same tree
 * as Serialize, adding up header and field sizes, so the two follow one layout and must be changed
 * together. The type is stored as the enum name string, and both sides pick the payload encoder
 * from it. Deserialize dispatches on the stored version: version 0 holds the count and entries
 * with no set header and appends them, while versions 1 and 2 share one reader that clears the
 * list first.
 */
using System;
using Unity.Collections;
using UnityEngine;

namespace RalmeTor.Studio.SerializerV8
{
	public class MetadataSerializer : ComponentSerializer<Metadata>
	{
		/// <summary>
		/// Current layout number written by Serialize; Deserialize still reads 0 and 1 as well.
		/// </summary>
		static int version = 2;

		public override int Size( Metadata metadata )
		{
			int retval = 0;
			// Two elements: the version int and the set array.
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 2 );
			retval += xde_types.xde_int.size( ref version );
			retval += Size( metadata.data );
			return retval;
		}

		public static int Size( Metadata.MetadataSet value )
		{
			int retval = 0;
			// Copied to a local because size takes its argument by ref.
			int nbVals = value.values.Count;
			// The header counts the count field plus every entry. With 2 values it announces 3
			// elements, followed by the int 2 and then two 3-element entry arrays.
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 1 + nbVals );
			retval += xde_types.xde_int.size( ref nbVals );
			for( int i = 0; i < nbVals; i++ )
			{
				retval += Size( value.values[i] );
			}
			return retval;
		}

		/// <summary>
		/// Sizes one entry as the three-element array of keyword, type name and payload. The
		/// payload case must mirror the switch in Serialize, or the computed size drifts from the
		/// bytes written.
		/// </summary>
		private static int Size( Metadata.MetadataValue value )
		{
			int retval = 0;
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 3 );
			retval += xde_types.xde_string.size( ref value.keyword );
			// The name string, for example "Int", is what gets stored; it is built here because
			// size needs a variable to take by ref.
			string t = value.type.ToString();
			retval += xde_types.xde_string.size( ref t );

			switch (value.type)
			{
				// Any kind without a case below is stored as a nil payload.
				default:
				{
					retval += xsm.serialization.msgpack.xmp_nil.size();
					break;
				}
				case Metadata.KeywordType.String:
				{
					// Each cast unboxes value.value, so the stored object must be exactly the type
					// named by value.type, or an InvalidCastException is thrown.
					string s = (string)value.value;
					retval += xde_types.xde_string.size( ref s );
					break;
				}
				case Metadata.KeywordType.Bool:
				{
					Boolean b = (Boolean)value.value;
					retval += xde_types.xde_bool.size( ref b );
					break;
				}
				case Metadata.KeywordType.Int:
				{
					int i = (int)value.value;
					retval += xde_types.xde_int.size( ref i );
					break;
				}
				case Metadata.KeywordType.Float:
				{
					Single f = (Single)value.value;
					retval += xde_types.xde_float.size( ref f );
					break;
				}
				case Metadata.KeywordType.Double:
				{
					Double d = (Double)value.value;
					retval += xde_types.xde_double.size( ref d );
					break;
				}
				case Metadata.KeywordType.Vector3:
				{
					Vector3 p = (Vector3)value.value;
					retval += xde_types.xde_vector3f.size( ref p );
					break;
				}
				case Metadata.KeywordType.Displacement:
				{
					cysario.unity.math.Displacement d = (cysario.unity.math.Displacement)value.value;
					retval += xde_types.xde_displacementf.size( ref d );
					break;
				}

				case Metadata.KeywordType.Matrix3:
				{
					cysario.unity.utils.Matrix3 utils_matrix = (cysario.unity.utils.Matrix3)value.value;
					// Both matrix kinds are converted to the shared double matrix type before
					// sizing, matching what Serialize writes.
					xde_types.matrix_double m = utils_matrix.getAsXsmMatrix();
					retval += xde_types.xde_matrix_double.size( ref m );
					break;
				}
				case Metadata.KeywordType.Matrix3s:
				{
					cysario.unity.utils.Matrix3s utils_matrix = (cysario.unity.utils.Matrix3s)value.value;
					xde_types.matrix_double m = utils_matrix.getAsXsmMatrix();
					retval += xde_types.xde_matrix_double.size( ref m );
					break;
				}

				case Metadata.KeywordType.StringArray:
				{
					string[] s = (string[])value.value;
					retval += VectorStringSerializer.Size( s );
					break;
				}
				case Metadata.KeywordType.BoolArray:
				{
					bool[] s = (bool[])value.value;
					retval += VectorBoolSerializer.Size( s );
					break;
				}
				case Metadata.KeywordType.IntArray:
				{
					int[] s = (int[])value.value;
					retval += VectorFixedIntSerializer.Size( s );
					break;
				}
				case Metadata.KeywordType.DoubleArray:
				{
					double[] s = (double[])value.value;
					retval += VectorDoubleSerializer.Size( s );
					break;
				}
				case Metadata.KeywordType.ByteArray:
				{
					byte[] s = (byte[])value.value;
					retval += xde_types.xde_bin.size( ref s );
					break;
				}
			}

			return retval;
		}

		public override int Serialize( byte[]          dest, Metadata metadata, int offset )
		{
			int start = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 2, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			offset += Serialize( dest, metadata.data, offset );
			return offset - start;
		}

		public static int Serialize( byte[] dest, Metadata.MetadataSet value, int offset )
		{
			int start = offset;
			int nbVals = value.values.Count;
			// Same 1 + nbVals element count that Size adds for the set header.
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 1 + nbVals, offset );
			offset += xde_types.xde_int.serialize( dest, nbVals, offset );
			for( int i = 0; i < nbVals; i++ )
			{
				offset += Serialize( dest, value.values[i], offset );
			}
			return offset - start;
		}

		private static int Serialize( byte[] dest, Metadata.MetadataValue value, int offset )
		{
			int start = offset;
			// Keyword, type name, then payload: the order in which Deserialize reads them back.
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 3, offset );
			offset += xde_types.xde_string.serialize( dest, value.keyword, offset );
			// The payload that follows can only be decoded by parsing this name first.
			offset += xde_types.xde_string.serialize( dest, value.type.ToString(), offset );
			switch (value.type)
			{
				default:
				{
					// A nil keeps the three-element shape for kinds that have no payload encoder.
					offset += xsm.serialization.msgpack.xmp_nil.serialize( dest, offset );
					break;
				}
				case Metadata.KeywordType.String:
				{
					offset += xde_types.xde_string.serialize( dest, (string)value.value, offset );
					break;
				}
				case Metadata.KeywordType.Bool:
				{
					offset += xde_types.xde_bool.serialize( dest, (bool)value.value, offset );
					break;
				}
				case Metadata.KeywordType.Int:
				{
					offset += xde_types.xde_int.serialize( dest, (int)value.value, offset );
					break;
				}
				case Metadata.KeywordType.Float:
				{
					offset += xde_types.xde_float.serialize( dest, (float)value.value, offset );
					break;
				}
				case Metadata.KeywordType.Double:
				{
					offset += xde_types.xde_double.serialize( dest, (double)value.value, offset );
					break;
				}
				case Metadata.KeywordType.Vector3:
				{
					offset += xde_types.xde_vector3f.serialize( dest, (Vector3)value.value, offset );
					break;
				}
				case Metadata.KeywordType.Displacement:
				{
					offset += xde_types.xde_displacementf.serialize( dest, (cysario.unity.math.Displacement)value.value, offset );
					break;
				}

				case Metadata.KeywordType.Matrix3:
				{
					cysario.unity.utils.Matrix3 utils_matrix = (cysario.unity.utils.Matrix3)value.value;
					// Converted to the double matrix form; the reader rebuilds a Matrix3 from it
					// through fillFromXsmMatrix.
					var m = utils_matrix.getAsXsmMatrix();
					offset += xde_types.xde_matrix_double.serialize( dest, m, offset );
					break;
				}
				case Metadata.KeywordType.Matrix3s:
				{
					cysario.unity.utils.Matrix3s utils_matrix = (cysario.unity.utils.Matrix3s)value.value;
					var m = utils_matrix.getAsXsmMatrix();
					offset += xde_types.xde_matrix_double.serialize( dest, m, offset );
					break;
				}

				case Metadata.KeywordType.StringArray:
				{
					// Arrays are delegated to the matching vector serializer, and Size uses the
					// same one for each kind.
					offset += VectorStringSerializer.Serialize( dest, (string[])value.value, offset );
					break;
				}
				case Metadata.KeywordType.BoolArray:
				{
					offset += VectorBoolSerializer.Serialize( dest, (bool[])value.value, offset );
					break;
				}
				case Metadata.KeywordType.IntArray:
				{
					offset += VectorFixedIntSerializer.Serialize( dest, (int[])value.value, offset );
					break;
				}
				case Metadata.KeywordType.DoubleArray:
				{
					offset += VectorDoubleSerializer.Serialize( dest, (double[])value.value, offset );
					break;
				}
				case Metadata.KeywordType.ByteArray:
				{
					offset += xde_types.xde_bin.serialize( dest, (byte[])value.value, offset );
					break;
				}
			}

			return offset - start;
		}

		public override int Deserialize( byte[]                src, Metadata metadata, int offset )
		{
			int start = offset;
			int _dummy = 0;
			// The element count from the header is not checked against the layout of the version.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			// An unknown version is only logged. Nothing after the version int is consumed, so the
			// returned length covers just the header and the version.
			if( version != 0 && version != 1 && version != 2 )
			{
				Debug.LogError( "Cannot deserialize Metadata : version " + version + " not supported" );
			}
			else if( version == 0 )
			{
				// Version 0 stored the count and entries directly, with no array header around the
				// set.
				offset += DeserializeV0( src, metadata, offset );
			}
			else if( version == 1 )
			{
				offset += DeserializeV1( src, metadata, offset );
			}
			else if( version == 2 )
			{
				// The current writer's output goes through the version 1 reader, because both
				// layouts start the set with an array header.
				offset += DeserializeV1( src, metadata, offset );
			}

			return offset - start;
		}

		/// <summary>
		/// Reads entries straight into metadata.data.values without clearing the list first, so
		/// entries already present are kept and the new ones are appended.
		/// </summary>
		private static int DeserializeV0( byte[] src, Metadata metadata, int offset )
		{
			int start = offset;
			int nbVals = 0;
			offset += xde_types.xde_int.deserialize( src, ref nbVals, offset );
			for( int i = 0; i < nbVals; i++ )
			{
				Metadata.MetadataValue val = new Metadata.MetadataValue();
				offset += Deserialize( src, ref val, offset );
				metadata.data.values.Add( val );
			}

			return offset - start;
		}

		private static int DeserializeV1( byte[] src, Metadata metadata, int offset )
		{
			int start = offset;
			// The existing set is passed by ref, and the reader only clears and adds to its list,
			// so the list is refilled in place.
			offset += Deserialize( src, ref metadata.data, offset );

			return offset - start;
		}

		public static int Deserialize( byte[]                src, ref Metadata.MetadataSet value, int offset )
		{
			int start = offset;
			int _dummy = 0;
			// Skips the array header of the set; the count field that follows decides how many
			// entries are read.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );

			int nbVals = 0;
			offset += xde_types.xde_int.deserialize( src, ref nbVals, offset );
			// Clearing keeps repeated loads into the same component from duplicating entries.
			value.values.Clear();
			for( int i = 0; i < nbVals; i++ )
			{
				Metadata.MetadataValue val = new Metadata.MetadataValue();
				offset += Deserialize( src, ref val, offset );
				value.values.Add( val );
			}

			return offset - start;
		}

		/// <summary>
		/// Reads keyword, type name and payload in the order Serialize wrote them, storing each
		/// into the given entry.
		/// </summary>
		private static int Deserialize( byte[] src, ref Metadata.MetadataValue value, int offset )
		{
			int start = offset;
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			offset += xde_types.xde_string.deserialize( src, ref value.keyword, offset );
			string t = "";
			offset += xde_types.xde_string.deserialize( src, ref t, offset );
			// Parses the stored name without regard to case. An unknown name makes Enum.Parse
			// throw, which stops the read.
			value.type = (Metadata.KeywordType)Enum.Parse( typeof( Metadata.KeywordType ), t, true );
			switch (value.type)
			{
				default:
				{
					// Consumes the nil written for kinds without an encoder; value.value keeps
					// whatever the new entry held.
					offset += xsm.serialization.msgpack.xmp_nil.deserialize( src, offset );
					break;
				}
				case Metadata.KeywordType.String:
				{
					string s = "";
					offset += xde_types.xde_string.deserialize( src, ref s, offset );
					value.value = s;
					break;
				}
				case Metadata.KeywordType.Bool:
				{
					bool b = false;
					offset += xde_types.xde_bool.deserialize( src, ref b, offset );
					value.value = b;
					break;
				}
				case Metadata.KeywordType.Int:
				{
					int i = 0;
					offset += xde_types.xde_int.deserialize( src, ref i, offset );
					value.value = i;
					break;
				}
				case Metadata.KeywordType.Float:
				{
					Single f = 0f;
					offset += xde_types.xde_float.deserialize( src, ref f, offset );
					value.value = f;
					break;
				}
				case Metadata.KeywordType.Double:
				{
					Double d = 0f;
					offset += xde_types.xde_double.deserialize( src, ref d, offset );
					value.value = d;
					break;
				}
				case Metadata.KeywordType.Vector3:
				{
					Vector3 p = Vector3.zero;
					offset += xde_types.xde_vector3f.deserialize( src, ref p, offset );
					value.value = p;
					break;
				}
				case Metadata.KeywordType.Displacement:
				{
					// Identity is only the starting value; the decoder overwrites it.
					cysario.unity.math.Displacement d = cysario.unity.math.Displacement.identity;
					offset += xde_types.xde_displacementf.deserialize( src, ref d, offset );
					value.value = d;
					break;
				}

				case Metadata.KeywordType.Matrix3:
				{
					var m = new xde_types.matrix_double();
					offset += xde_types.xde_matrix_double.deserialize( src, ref m, offset );
					// Starts from identity, then fillFromXsmMatrix writes the decoded values into
					// it.
					cysario.unity.utils.Matrix3 utils_matrix = cysario.unity.utils.Matrix3.identity();
					utils_matrix.fillFromXsmMatrix( m );
					value.value = utils_matrix;
					break;
				}

				case Metadata.KeywordType.Matrix3s:
				{
					var m = new xde_types.matrix_double();
					offset += xde_types.xde_matrix_double.deserialize( src, ref m, offset );
					cysario.unity.utils.Matrix3s utils_matrix = new cysario.unity.utils.Matrix3s();
					utils_matrix.fillFromXsmMatrix( m );
					value.value = utils_matrix;
					break;
				}

				case Metadata.KeywordType.StringArray:
				{
					// An empty array is passed by ref, and whatever the vector serializer leaves
					// in it becomes the value.
					string[] s = new string[0];
					offset += VectorStringSerializer.Deserialize( src, ref s, offset );
					value.value = s;
					break;
				}
				case Metadata.KeywordType.BoolArray:
				{
					bool[] s = new bool[0];
					offset += VectorBoolSerializer.Deserialize( src, ref s, offset );
					value.value = s;
					break;
				}
				case Metadata.KeywordType.IntArray:
				{
					Int32[] s = new Int32[0];
					offset += VectorFixedIntSerializer.Deserialize( src, ref s, offset );
					value.value = s;
					break;
				}
				case Metadata.KeywordType.DoubleArray:
				{
					double[] s = new double[0];
					offset += VectorDoubleSerializer.Deserialize( src, ref s, offset );
					value.value = s;
					break;
				}
				case Metadata.KeywordType.ByteArray:
				{
					// Byte arrays use the binary type rather than a vector serializer, on both
					// sides.
					byte[] s = new byte[0];
					offset += xde_types.xde_bin.deserialize( src, ref s, offset );
					value.value = s;
					break;
				}
			}

			return offset - start;
		}
	}
}
