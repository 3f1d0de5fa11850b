using System.Collections.Generic;
using System;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Root object for your plugins components.
    /// This class provides an interface and a way of organization for the different
    /// serializer instances of in a plugin context.
    /// </summary>
    public
    abstract class PluginSerializer : MonoBehaviour, IPluginSerializer
    {
        public abstract Dictionary<Type, IComponentSerializer> Serializers { get; }
        public abstract Dictionary<Type, IComponentSerializer> GlobalRecorders { get; }
        public abstract Dictionary<Type, IComponentSerializer> FrameRecorders { get; }

        /// <summary>
        /// Default priority for all plugins unless overridden.
        /// </summary>
        public virtual float Priority => 10f;
    }

}
