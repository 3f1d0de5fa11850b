/*
 * Holds the 4-byte extra header of a field chunk: a 16-bit FieldType at offset 0 and a 16-bit
 * field id at offset 2. It also gives the fixed byte size of each scalar field type and the byte
 * offsets inside a shape field's content.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Data.Binary
{
    public class FieldSpecialHeader : ISpecialHeader
    {
        /// <summary>
        /// Members count up from NONE = 0 and are stored as these integers, so inserting or
        /// reordering members changes how existing files are read.
        /// </summary>
        public enum FieldType
        {
            NONE = 0,
            STRING,
            FLOAT,
            SHORT,
            INT,
            USHORT,
            UINT,
            BOOLEAN,
            VECTOR3,
            COLOR,
            SHAPE,
            OBJECT,
            FIXED_ARRAY,
            DYNAMIC_ARRAY,
            FIXED_COLLECTION,
            DYNAMIC_COLLECTION,
            ENUM,
            ULONG,
            DATETIME
        }

        public const int SIZE = 4;

        private const int TYPE_OFFSET = 0x0;
        private const int ID_OFFSET = 0x2;

        /// <summary>
        /// Returns 0 for every type without a fixed size (NONE, STRING, SHAPE, OBJECT and the array
        /// and collection types), so this can't be used to size those fields.
        /// </summary>
        public static ushort GetTypeSize(FieldType p_type)
        {
            switch (p_type)
            {
                case FieldType.BOOLEAN:
                    return 1;
                case FieldType.SHORT:
                case FieldType.USHORT:
                    return 2;
                case FieldType.FLOAT:
                case FieldType.INT:
                case FieldType.UINT:
                case FieldType.ENUM:
                    return 4;
                case FieldType.VECTOR3:
                    // Twelve bytes, as three 4-byte floats; COLOR below uses four.
                    return 12;
                case FieldType.COLOR:
                    return 16;
                case FieldType.ULONG:
                case FieldType.DATETIME:
                    return 8;
                default:
                    return 0;
            }
        }

        private FieldType m_type;
        private int m_id;
        
        public int Offset => SIZE;
        
        public int Id => m_id;

        public FieldType Type => m_type;

        public FieldSpecialHeader(FieldType p_type, int p_id)
        {
            m_type = p_type;
            m_id = p_id;
        }

        public FieldSpecialHeader(ref byte[] p_rawData, int p_offset = 0)
        {
            ReadRaw(ref p_rawData, p_offset);
        }

        public void GenerateRaw(ref byte[] p_rawData, int p_offset)
        {
            if (p_offset + SIZE > p_rawData.Length)
            {
                throw new Exception("Can't write in buffer given, too small.");
            }

            var typeRaw = BitConverter.GetBytes(Convert.ToInt16(m_type));
            // The id is held as an int but written as 16 bits, so Convert.ToInt16 throws
            // OverflowException for ids outside -32768..32767.
            var idRaw = BitConverter.GetBytes(Convert.ToInt16(m_id));
            typeRaw.CopyTo(p_rawData, p_offset);
            idRaw.CopyTo(p_rawData, p_offset + ID_OFFSET);
        }

        public void ReadRaw(ref byte[] p_rawData, int p_offset)
        {
            m_type = (FieldType) BitConverter.ToInt16(p_rawData, p_offset + TYPE_OFFSET);
            // The id is read back sign-extended from 16 bits.
            m_id = BitConverter.ToInt16(p_rawData, p_offset + ID_OFFSET);
        }
        
        public class ShapeOffsets {
            public const int TYPE_OFFSET = 0x0;
            public const int SHAPE_ID_OFFSET = 0x4;
            public const int CENTER_OFFSET = 0x8;
            public const int AXIS_OFFSET = CENTER_OFFSET + 12;
            public const int RADIUS_OFFSET = AXIS_OFFSET + 12;
            public const int AMOUNT_OFFSET = RADIUS_OFFSET + 4;
            public const int LINES_OFFSET = AMOUNT_OFFSET + 4;
            public const int BASE_SIZE = AMOUNT_OFFSET + 4;
        }
    }
}
