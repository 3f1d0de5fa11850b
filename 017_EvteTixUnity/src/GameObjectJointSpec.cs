using UnityEngine;

using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Unity-side joint serialization descriptor.
    /// <para>
    /// This is plain data: it has no side effects and does not require Unity API access.
    /// </para>
    /// </summary>
    public sealed class GameObjectJointSpec
    {
        /// <summary>
        /// The pure data joint definition.
        /// </summary>
        public EvteTix.GeoCore.GeoPhysicsJointDefinition Definition = null!;

        /// <summary>Transform of the declared connected node.</summary>
        public GeoConnectedNodeData ConnectedNode;

        /// <summary>
        /// Whether collision between the connected bodies is enabled.
        /// </summary>
        public bool EnableCollision;
    }
}
