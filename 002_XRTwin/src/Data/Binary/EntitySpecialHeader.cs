/*
 * Holds the 4-byte extra header of an entity chunk, storing only its EntityType as a 32-bit
 * integer. It follows the same layout and read/write rules as BehaviourSpecialHeader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Data.Binary
{
    public class EntitySpecialHeader : ISpecialHeader
    {
        public const int SIZE = 4;
        
        private const int TYPE_OFFSET = 0;
        
        private EntityType m_type;

        public int Offset => SIZE;

        public EntityType Type => m_type;

        public EntitySpecialHeader(EntityType p_type)
        {
            m_type = p_type;
        }
        
        public EntitySpecialHeader(ref byte[] p_rawData, int p_offset = 0)
        { 
            ReadRaw(ref p_rawData, p_offset);
        }

        public void GenerateRaw(ref byte[] p_rawData, int p_offset)
        {
            if (p_offset + SIZE > p_rawData.Length)
            {
                throw new Exception("Can't write in buffer given, too small.");
            }
            
            // Written in BitConverter's machine byte order, matching ReadRaw.
            var typeRaw = BitConverter.GetBytes(Convert.ToInt32(m_type));
            typeRaw.CopyTo(p_rawData, p_offset);
        }

        public void ReadRaw(ref byte[] p_rawData, int p_offset)
        {
            // If fewer than four bytes follow p_offset, BitConverter throws.
            m_type = (EntityType) BitConverter.ToInt32(p_rawData, p_offset);
        }
    }
}
