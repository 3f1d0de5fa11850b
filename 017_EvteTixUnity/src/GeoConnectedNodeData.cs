using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Transform data read from a Unity connected GameObject on the main thread.
    /// </summary>
    public struct GeoConnectedNodeData
    {
        /// <summary>
        /// Copies of the local transform values, so they can be used later without touching the
        /// Unity API.
        /// </summary>
        public System.Numerics.Vector3 Translation;
        public System.Numerics.Quaternion Rotation;
        public System.Numerics.Vector3 Scale;

        /// <summary>
        /// Builds a connected-node description from a Unity source GameObject's local transform.
        /// </summary>
        /// <param name="p_gameObject">The source Unity GameObject. Must not be null.</param>
        /// <returns>The local transform data of the GameObject.</returns>
        /// <exception cref="ConversionException">Thrown if the GameObject is null.</exception>
        public static GeoConnectedNodeData FromGameObject(UnityEngine.GameObject p_gameObject)
        {
            if (p_gameObject == null)
            {
                // Null is rejected up front so a missing connected object is reported with a
                // diagnostic.
                throw new ConversionException("Connected GameObject is null", "Cannot build a joint frame reference from a null GameObject");
            }

            UnityEngine.Transform l_transform = p_gameObject.transform;
            UnityEngine.Vector3 l_p = l_transform.localPosition;
            UnityEngine.Quaternion l_r = l_transform.localRotation;
            UnityEngine.Vector3 l_s = l_transform.localScale;
            // Local values only, so the frame is relative to the connected object's parent.
            return new GeoConnectedNodeData
            {
                Translation = new System.Numerics.Vector3(l_p.x, l_p.y, l_p.z),
                Rotation = new System.Numerics.Quaternion(l_r.x, l_r.y, l_r.z, l_r.w),
                Scale = new System.Numerics.Vector3(l_s.x, l_s.y, l_s.z),
            };
        }
    }
}
