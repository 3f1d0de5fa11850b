using UnityEngine;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Marker left on a robot monitor display whose legacy (v7) objects were replaced on load; its
    /// serializer writes only a version.
    /// </summary>
    public class XdeControlRobotMonitorComplement : MonoBehaviour { }
}
