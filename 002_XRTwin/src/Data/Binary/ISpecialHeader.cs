/*
 * Writes or reads a header at a given position in a byte array; ref lets an implementation replace
 * the caller's array itself, not just its contents.
 */
using UnityEngine;

namespace XRTwin.Data.Binary {
public interface ISpecialHeader {
    int                     Offset                                  { get; }

    void                    GenerateRaw                             (ref byte[] p_rawData, int p_offset);
    void                    ReadRaw                                 (ref byte[] p_rawData, int p_offset);
}
}
