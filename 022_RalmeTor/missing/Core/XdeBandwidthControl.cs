using UnityEngine;

namespace RalmeTor.Core
{
    /// <summary>How this client publishes its scene state: the compression level of the messages and
    /// the period between publications (set from the Studio's NetworkBandwidth settings).</summary>
    [AddComponentMenu("XDE/Network/Xde Bandwidth Control")]
    public class XdeBandwidthControl : MonoBehaviour
    {
        public int compressionLevel;
        public double publishPeriod;
    }
}
