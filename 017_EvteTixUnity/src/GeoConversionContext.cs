using System;
using System.Collections.Generic;
using UnityEngine;
using EvteTix.GeoCore;

namespace EvteTix.Unity
{
    /// <summary>
    /// Optional context that lets callers hook per-GameObject metadata into GLB export.
    /// All providers are invoked synchronously on the main Unity thread during conversion.
    /// </summary>
    public sealed class GeoConversionContext
    {
        /// <summary>
        /// Returns extra JSON-serializable key/value pairs to store on the matching GeoNode.Extensions.
        /// Returning null is allowed.
        /// </summary>
        public Func<GameObject, Dictionary<string, string>> ExtensionsProvider;

        /// <summary>
        /// Returns optional physics metadata (motion + joint spec) for a GameObject.
        /// Returning null is allowed when the GameObject has no physics.
        /// When a joint exists, the exporter creates a child GeoNode named "&lt;node&gt;_jointFrame"
        /// holding the joint reference frame.
        /// </summary>
        public Func<GameObject, GameObjectPhysics> PhysicsProvider;

        /// <summary>
        /// Returns null when no provider is set, so callers must handle a null dictionary.
        /// </summary>
        internal Dictionary<string, string> InvokeExtensions(GameObject p_gameObject)
        {
            return ExtensionsProvider?.Invoke(p_gameObject);
        }

        /// <summary>
        /// Returns null when no provider is set, which ApplyPhysics treats as no physics.
        /// </summary>
        internal GameObjectPhysics InvokePhysics(GameObject p_gameObject)
        {
            return PhysicsProvider?.Invoke(p_gameObject);
        }

        private const string JOINT_FRAME_SUFFIX = "_jointFrame";

        internal void ApplyPhysics(GeoNode p_node, GameObjectPhysics p_physics)
        {
            // Null physics leaves the node untouched, including its existing Motion.
            if (p_physics == null) { return; }

            // Motion is applied before the joint checks, so it is kept even when the joint is
            // skipped.
            p_node.Motion = p_physics.Motion;

            if (p_physics.Joint == null) { return; }
            if (p_physics.Joint.Definition == null)
            {
                Debug.LogWarning("[EvteTix] Joint on node '" + p_node.Name + "' has no Definition and was skipped");
                return;
            }

            // ConnectedNode is read without a null check; a joint spec with a Definition but no
            // ConnectedNode throws here.
            GeoConnectedNodeData l_frameData = p_physics.Joint.ConnectedNode;
            // The frame node carries only the local transform; it has no mesh and no children.
            GeoNode l_frame = new GeoNode
            {
                Name = p_node.Name + JOINT_FRAME_SUFFIX,
                Translation = l_frameData.Translation,
                Rotation = l_frameData.Rotation,
                Scale = l_frameData.Scale
            };

            // The frame is added as a child of the jointed node itself, so its transform is
            // relative to that node.
            p_node.Children.Add(l_frame);
            p_node.Joint = new GeoJoint
            {
                ConnectedNode = l_frame,
                Definition = p_physics.Joint.Definition,
                EnableCollision = p_physics.Joint.EnableCollision
            };
        }
    }
}
