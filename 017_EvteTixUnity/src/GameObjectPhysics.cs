using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Optional physics metadata attached to a GameObject during export.
    /// Look up per-GameObject via PhysicsProvider and convert into GeoMotion/GeoJoint.
    /// </summary>
    public sealed class GameObjectPhysics
    {
        /// <summary>
        /// Assigned to the node as-is; a null Motion clears any motion already on the node.
        /// </summary>
        public GeoMotion Motion;

        /// <summary>
        /// Null means no joint; a joint without a Definition is skipped with a warning.
        /// </summary>
        public GameObjectJointSpec Joint;
    }
}
