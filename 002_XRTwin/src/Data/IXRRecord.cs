/*
 * Extends IRecord from GARTATRO.Undo with a readable Name.
 */
using GARTATRO.Undo;
using UnityEngine;

namespace XRTwin.Data {
public interface IXRRecord : IRecord {
    string                  Name                                    { get; }
}
}
