/*
 * Holds the 4-byte extra header of a behaviour chunk, which stores only its Feature value as a
 * 32-bit integer. One constructor builds it from a value for writing, and the other parses it from
 * a buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Data.Binary
{
    public class BehaviourSpecialHeader : ISpecialHeader
    {
        public const int SIZE = 4;
        
        private const int TYPE_OFFSET = 0;
        
        private Feature m_type;
        
        public int Offset => SIZE;

        public Feature Type => m_type;

        public BehaviourSpecialHeader(Feature p_type)
        {
            m_type = p_type;
        }
        
        public BehaviourSpecialHeader(ref byte[] p_rawData, int p_offset = 0)
        {
            ReadRaw(ref p_rawData, p_offset);
        }

        public void GenerateRaw(ref byte[] p_rawData, int p_offset)
        {
            if (p_offset + SIZE > p_rawData.Length)
            {
                throw new Exception("Can't write in buffer given, too small.");
            }
            
            // Written in BitConverter's machine byte order, the same order ReadRaw uses to read it
            // back.
            var typeRaw = BitConverter.GetBytes(Convert.ToInt32(m_type));
            typeRaw.CopyTo(p_rawData, p_offset);
        }

        public void ReadRaw(ref byte[] p_rawData, int p_offset)
        {
            // There is no bounds check here: if fewer than four bytes follow p_offset,
            // BitConverter throws.
            m_type = (Feature) BitConverter.ToInt32(p_rawData, p_offset);
        }
    }
}
