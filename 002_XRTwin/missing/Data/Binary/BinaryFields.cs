// XRTwin's own binary data code, missing from the first commit: how an object's fields become
// FIELD chunks (Data/Binary's DataChunk and FieldSpecialHeader) and back.
//
// Field ids: the [BinaryField(n)] index where the type's fields carry it (XRTwinProjectMetadata),
// otherwise the public and [SerializeField] instance fields (Unity's rule) in declaration order,
// base class first (the behaviours).
// Values are in BitConverter's byte order, like the chunk headers. The first commit fixes the size
// of the fixed types (FieldSpecialHeader.GetTypeSize); for the others this file chooses:
//   STRING              int32 byte count, then UTF-8 bytes (-1 for null)
//   DATETIME            DateTime.ToBinary as int64
//   ENUM                int32
//   VECTOR3 / COLOR     3 / 4 floats (x y z / r g b a)
//   FIXED_ARRAY         T[] of a fixed-size T: the values one after another
//   FIXED_COLLECTION    List<T> of a fixed-size T: the same
//   DYNAMIC_ARRAY       T[] of any other T: one nested FIELD chunk per element, id = index
//   DYNAMIC_COLLECTION  List<T> of any other T: the same
//   OBJECT              any other class or struct: its own fields as nested FIELD chunks
// A null string is written (-1); other null values are not written and keep their default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LS.XRTwin.NetworkData;
using UnityEngine;
using FieldType = XRTwin.Data.Binary.FieldSpecialHeader.FieldType;

namespace XRTwin.Data.Binary
{
    /// <summary>
    /// Turns objects into FIELD chunks and back by reflection. GetFields numbers the fields,
    /// GetFieldType picks the encoding from the declared type, ToChunk and WriteValue write, and
    /// FromChunk and ReadValue read. Writing and reading must agree on ids and field kinds, so
    /// reordering or retyping saved fields changes which stored values a type picks up.
    /// </summary>
    public static class BinaryFields
    {
        /// <summary>The saved fields of a type, by id.</summary>
        public static Dictionary<int, FieldInfo> GetFields(Type p_type)
        {
            // Fields are collected from the most derived type upward, and each level's fields are
            // inserted at the front, so base fields come first. For B : A, with A declaring a1 and
            // a2 and B declaring b1, the list ends as a1, a2, b1.
            var l_all = new List<FieldInfo>();
            for (Type l_type = p_type; l_type != null && l_type != typeof(object); l_type = l_type.BaseType)
            {
                // DeclaredOnly keeps a field from being listed again at every subclass level;
                // within one type, MetadataToken order serves as declaration order.
                l_all.InsertRange(0, l_type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .OrderBy(p_field => p_field.MetadataToken));
            }
            var l_result = new Dictionary<int, FieldInfo>();
            // Once any field carries BinaryFieldAttribute, only marked fields are saved and the
            // numbering below is not used, so an unmarked field is then never written or read.
            List<FieldInfo> l_marked = l_all.Where(p_field => p_field.IsDefined(typeof(BinaryFieldAttribute), false)).ToList();
            if (l_marked.Count != 0)
            {
                foreach (FieldInfo l_field in l_marked)
                    l_result[l_field.GetCustomAttribute<BinaryFieldAttribute>().Index] = l_field;
                return l_result;
            }
            // Public or [SerializeField] fields, minus those marked [NonSerialized], are numbered
            // 0, 1, 2 in list order. In the a1, a2, b1 example the ids are 0, 1, 2, so adding a
            // base-class field renumbers every field after it.
            foreach (FieldInfo l_field in l_all.Where(p_field => (p_field.IsPublic || p_field.IsDefined(typeof(SerializeField), false)) && !p_field.IsNotSerialized))
                l_result[l_result.Count] = l_field;
            return l_result;
        }

        /// <summary>The FIELD chunks of an object's saved fields.</summary>
        public static IEnumerable<DataChunk> ToChunks(object p_object)
        {
            // This runs lazily: field values are read only as the caller enumerates, so changes
            // made to the object before enumeration ends show up in the chunks.
            foreach (KeyValuePair<int, FieldInfo> l_pair in GetFields(p_object.GetType()))
            {
                // The declared field type, not the runtime type of the value, chooses the
                // encoding.
                DataChunk l_chunk = ToChunk(l_pair.Key, l_pair.Value.FieldType, l_pair.Value.GetValue(p_object));
                if (l_chunk != null)
                    yield return l_chunk;
            }
        }

        /// <summary>Sets an object's fields from its FIELD chunks; unknown ids and other types are passed over.</summary>
        public static void FromChunks(object p_object, IEnumerable<FieldChunk> p_chunks)
        {
            Dictionary<int, FieldInfo> l_fields = GetFields(p_object.GetType());
            foreach (FieldChunk l_chunk in p_chunks)
            {
                // A chunk is applied only when its stored kind matches the kind the field's
                // current type would be written as. An id whose field changed kind keeps the value
                // the object already had, and fields with no chunk are left untouched.
                if (l_fields.TryGetValue(l_chunk.Header.Id, out FieldInfo l_field) && GetFieldType(l_field.FieldType) == l_chunk.Header.Type)
                    l_field.SetValue(p_object, FromChunk(l_chunk, l_field.FieldType));
            }
        }

        /// <summary>
        /// Exact type checks come first, so only the listed primitive and Unity types get their own
        /// encodings; long, double, byte and similar types fall through to OBJECT.
        /// </summary>
        public static FieldType GetFieldType(Type p_type)
        {
            if (p_type == typeof(string)) return FieldType.STRING;
            if (p_type == typeof(float)) return FieldType.FLOAT;
            if (p_type == typeof(short)) return FieldType.SHORT;
            if (p_type == typeof(int)) return FieldType.INT;
            if (p_type == typeof(ushort)) return FieldType.USHORT;
            if (p_type == typeof(uint)) return FieldType.UINT;
            if (p_type == typeof(bool)) return FieldType.BOOLEAN;
            if (p_type == typeof(Vector3)) return FieldType.VECTOR3;
            if (p_type == typeof(Color)) return FieldType.COLOR;
            if (p_type == typeof(ulong)) return FieldType.ULONG;
            if (p_type == typeof(DateTime)) return FieldType.DATETIME;
            // Any enum, whatever its underlying type, is stored as ENUM.
            if (p_type.IsEnum) return FieldType.ENUM;
            Type l_element = ElementType(p_type);
            if (l_element != null)
            {
                // This recurses, so the element's own kind decides. A nonzero size from
                // GetTypeSize means elements can be packed back to back; a size of 0 means each
                // element needs its own nested chunk, making for example a List<T> of such
                // elements a DYNAMIC_COLLECTION.
                bool l_fixed = FieldSpecialHeader.GetTypeSize(GetFieldType(l_element)) != 0;
                if (p_type.IsArray)
                    return l_fixed ? FieldType.FIXED_ARRAY : FieldType.DYNAMIC_ARRAY;
                return l_fixed ? FieldType.FIXED_COLLECTION : FieldType.DYNAMIC_COLLECTION;
            }
            // Everything else, including collections other than arrays and List<T>, is written
            // field by field as a nested object.
            return FieldType.OBJECT;
        }

        /// <summary>
        /// Only arrays and List&lt;T&gt; count as sequences; null is how GetFieldType learns a type
        /// is not one.
        /// </summary>
        private static Type ElementType(Type p_type)
        {
            if (p_type.IsArray)
                return p_type.GetElementType();
            if (p_type.IsGenericType && p_type.GetGenericTypeDefinition() == typeof(List<>))
                return p_type.GetGenericArguments()[0];
            return null;
        }

        private static DataChunk ToChunk(int p_id, Type p_type, object p_value)
        {
            FieldType l_type = GetFieldType(p_type);
            // Null non-string values produce no chunk, so on reading the field keeps whatever the
            // object already holds.
            if (p_value == null && l_type != FieldType.STRING)
                return null;
            DataChunk l_chunk;
            switch (l_type)
            {
                // Nested objects recurse through ToChunks, so their fields get ids by the same
                // rules as the top level.
                case FieldType.OBJECT:
                    l_chunk = new DataChunk(ChunkHeader.ChunkType.FIELD);
                    foreach (DataChunk l_nested in ToChunks(p_value))
                        l_chunk.AddNestedChunk(l_nested);
                    break;
                case FieldType.DYNAMIC_ARRAY:
                case FieldType.DYNAMIC_COLLECTION:
                    l_chunk = new DataChunk(ChunkHeader.ChunkType.FIELD);
                    // The index advances for every element, null ones included, so each nested id
                    // is the element's position in the source sequence.
                    int l_index = 0;
                    foreach (object l_element in (IEnumerable)p_value)
                    {
                        DataChunk l_nested = ToChunk(l_index++, ElementType(p_type), l_element);
                        if (l_nested != null)
                            l_chunk.AddNestedChunk(l_nested);
                    }
                    break;
                default:
                    // Fixed-size values and packed sequences become the chunk's raw content; a
                    // List<int> holding 1, 2, 3 gives 12 bytes, three 4-byte ints in order.
                    var l_stream = new MemoryStream();
                    var l_writer = new BinaryWriter(l_stream);
                    if (l_type == FieldType.FIXED_ARRAY || l_type == FieldType.FIXED_COLLECTION)
                    {
                        foreach (object l_element in (IEnumerable)p_value)
                            WriteValue(l_writer, GetFieldType(ElementType(p_type)), l_element);
                    }
                    else
                    {
                        WriteValue(l_writer, l_type, p_value);
                    }
                    l_chunk = new DataChunk(ChunkHeader.ChunkType.FIELD, l_stream.ToArray());
                    break;
            }
            // The kind and the id live in the special header; nested chunks carry their own.
            l_chunk.SpecialHeader = new FieldSpecialHeader(l_type, p_id);
            return l_chunk;
        }

        /// <summary>
        /// Kinds without a case here (OBJECT and the sequence kinds) write nothing; ToChunk deals
        /// with them before this is reached and passes only element kinds for packed sequences.
        /// </summary>
        private static void WriteValue(BinaryWriter p_writer, FieldType p_type, object p_value)
        {
            switch (p_type)
            {
                case FieldType.STRING:
                    if (p_value == null)
                    {
                        p_writer.Write(-1);
                        break;
                    }
                    // The prefix counts UTF-8 bytes, not characters: "héllo" writes 6 and then 6
                    // bytes, 10 bytes in all.
                    byte[] l_bytes = Encoding.UTF8.GetBytes((string)p_value);
                    p_writer.Write(l_bytes.Length);
                    p_writer.Write(l_bytes);
                    break;
                case FieldType.FLOAT: p_writer.Write((float)p_value); break;
                case FieldType.SHORT: p_writer.Write((short)p_value); break;
                case FieldType.INT: p_writer.Write((int)p_value); break;
                case FieldType.USHORT: p_writer.Write((ushort)p_value); break;
                case FieldType.UINT: p_writer.Write((uint)p_value); break;
                case FieldType.BOOLEAN: p_writer.Write((bool)p_value); break;
                // Convert.ToInt32 accepts any underlying enum type but throws OverflowException
                // for a value outside the int range.
                case FieldType.ENUM: p_writer.Write(Convert.ToInt32(p_value)); break;
                case FieldType.ULONG: p_writer.Write((ulong)p_value); break;
                // ToBinary keeps the DateTime's Kind along with its ticks, and FromBinary restores
                // both.
                case FieldType.DATETIME: p_writer.Write(((DateTime)p_value).ToBinary()); break;
                case FieldType.VECTOR3:
                    var l_vector = (Vector3)p_value;
                    p_writer.Write(l_vector.x); p_writer.Write(l_vector.y); p_writer.Write(l_vector.z);
                    break;
                case FieldType.COLOR:
                    var l_color = (Color)p_value;
                    p_writer.Write(l_color.r); p_writer.Write(l_color.g); p_writer.Write(l_color.b); p_writer.Write(l_color.a);
                    break;
            }
        }

        /// <summary>
        /// Reads by the chunk's stored kind; FromChunks has already checked that it equals the kind
        /// p_type would be written as, and the dynamic case below checks each element the same way.
        /// </summary>
        private static object FromChunk(FieldChunk p_chunk, Type p_type)
        {
            FieldType l_type = p_chunk.Header.Type;
            switch (l_type)
            {
                case FieldType.OBJECT:
                    // GetUninitializedObject runs no constructor or field initializer, so a class
                    // field with no chunk comes back as its type's default (0 or null), not as its
                    // initializer's value. Structs get Activator's zeroed value.
                    object l_object = p_type.IsValueType ? Activator.CreateInstance(p_type) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(p_type);
                    FromChunks(l_object, p_chunk.Nested);
                    return l_object;
                case FieldType.DYNAMIC_ARRAY:
                case FieldType.DYNAMIC_COLLECTION:
                {
                    Type l_element = ElementType(p_type);
                    // Elements are gathered in a List<T> first; ToFieldValue turns it into an
                    // array when the field is T[].
                    var l_list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(l_element));
                    // Nested chunks are taken in stored order and their ids are not consulted; a
                    // chunk whose kind differs from the element kind is passed over.
                    foreach (FieldChunk l_nested in p_chunk.Nested.Where(p_nested => p_nested.Header.Type == GetFieldType(l_element)))
                        l_list.Add(FromChunk(l_nested, l_element));
                    return ToFieldValue(p_type, l_element, l_list);
                }
                case FieldType.FIXED_ARRAY:
                case FieldType.FIXED_COLLECTION:
                {
                    Type l_element = ElementType(p_type);
                    FieldType l_elementType = GetFieldType(l_element);
                    int l_size = FieldSpecialHeader.GetTypeSize(l_elementType);
                    // The content must be a whole number of elements: with a 4-byte element size,
                    // 12 bytes give three values and 10 bytes are refused.
                    if (p_chunk.Content.Length % l_size != 0)
                        throw new InvalidDataException($"Array field {p_chunk.Header.Id} of {p_chunk.Content.Length} bytes does not hold {l_element.Name} values.");
                    var l_list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(l_element));
                    var l_reader = new BinaryReader(new MemoryStream(p_chunk.Content));
                    for (int i = 0; i < p_chunk.Content.Length / l_size; i++)
                        l_list.Add(ReadValue(l_reader, l_elementType, l_element));
                    return ToFieldValue(p_type, l_element, l_list);
                }
                default:
                {
                    var l_reader = new BinaryReader(new MemoryStream(p_chunk.Content));
                    object l_value = ReadValue(l_reader, l_type, p_type);
                    // The whole content must be consumed, so an INT field carrying 8 bytes is
                    // refused rather than half read.
                    if (l_reader.BaseStream.Position != p_chunk.Content.Length)
                        throw new InvalidDataException($"Field {p_chunk.Header.Id} ({l_type}) has {p_chunk.Content.Length} bytes.");
                    return l_value;
                }
            }
        }

        /// <summary>
        /// List&lt;T&gt; fields receive the list itself; array fields get a copy of the right
        /// length.
        /// </summary>
        private static object ToFieldValue(Type p_type, Type p_element, IList p_list)
        {
            if (!p_type.IsArray)
                return p_list;
            Array l_array = Array.CreateInstance(p_element, p_list.Count);
            p_list.CopyTo(l_array, 0);
            return l_array;
        }

        /// <summary>
        /// p_target is used only for ENUM, to rebuild the enum value of the right type from its
        /// int.
        /// </summary>
        private static object ReadValue(BinaryReader p_reader, FieldType p_type, Type p_target)
        {
            try
            {
                switch (p_type)
                {
                    case FieldType.STRING:
                        int l_length = p_reader.ReadInt32();
                        // -1 is the null marker WriteValue writes. Any other negative length, or
                        // one longer than the bytes left in this field's content, is refused
                        // before anything is read.
                        if (l_length == -1)
                            return null;
                        if (l_length < 0 || l_length > p_reader.BaseStream.Length - p_reader.BaseStream.Position)
                            throw new InvalidDataException($"String of {l_length} bytes past the field's end.");
                        return Encoding.UTF8.GetString(p_reader.ReadBytes(l_length));
                    case FieldType.FLOAT: return p_reader.ReadSingle();
                    case FieldType.SHORT: return p_reader.ReadInt16();
                    case FieldType.INT: return p_reader.ReadInt32();
                    case FieldType.USHORT: return p_reader.ReadUInt16();
                    case FieldType.UINT: return p_reader.ReadUInt32();
                    case FieldType.BOOLEAN: return p_reader.ReadBoolean();
                    case FieldType.ENUM: return Enum.ToObject(p_target, p_reader.ReadInt32());
                    case FieldType.ULONG: return p_reader.ReadUInt64();
                    case FieldType.DATETIME: return DateTime.FromBinary(p_reader.ReadInt64());
                    case FieldType.VECTOR3: return new Vector3(p_reader.ReadSingle(), p_reader.ReadSingle(), p_reader.ReadSingle());
                    case FieldType.COLOR: return new Color(p_reader.ReadSingle(), p_reader.ReadSingle(), p_reader.ReadSingle(), p_reader.ReadSingle());
                }
            }
            catch (EndOfStreamException l_exception)
            {
                // A value cut short inside the content surfaces as InvalidDataException, the
                // exception every other malformed case here uses.
                throw new InvalidDataException("Field value cut short.", l_exception);
            }
            // Reached only for kinds that hold no value of their own, such as OBJECT.
            throw new InvalidDataException($"Field type {p_type} holds no value.");
        }
    }

    /// <summary>A FIELD chunk as read: its header, its content and its nested FIELD chunks.</summary>
    public class FieldChunk
    {
        public FieldSpecialHeader Header { get; }
        public byte[] Content { get; }
        /// <summary>
        /// BinaryDeserializer.ToField fills this after construction, with FIELD chunks only.
        /// </summary>
        public List<FieldChunk> Nested { get; } = new List<FieldChunk>();

        public FieldChunk(FieldSpecialHeader p_header, byte[] p_content)
        {
            Header = p_header;
            Content = p_content;
        }
    }
}
