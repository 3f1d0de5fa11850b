using System.Collections.Generic;
using System;
using UnityEngine;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Base class for a plugin's component serializers. The default priority is 10 and can be
    /// overridden.
    /// </summary>
    public abstract class PluginSerializer : MonoBehaviour, IPluginSerializer
    {
        public virtual float Priority { get => 10f; }
        public abstract Dictionary<Type, IComponentSerializer> Serializers { get; }

        /// <summary>
        /// This Dictionary is a part of the xbf file, as it is linked
        /// to the version of the file 
        /// </summary>
        public abstract Dictionary<Type, IComponentSerializer> GlobalRecorders { get; }

        /// <summary>
        /// This Dictionary is a part of the rbf file, and impacts only the replay.
        /// Thus, you are free to modify this sub library if you need to.
        /// However, if you modify the Xbf serie library, please ensure that your modification
        /// will have minimal change regarding the Record Serializer of your plugin.
        /// Otherwise, you will break previously recorded serialized in the users's system.
        /// This KeyValue Pair List must always use the latest version of corresponding serializers
        /// </summary>
        public abstract Dictionary<Type, IComponentSerializer> FrameRecorders { get; }
    }
}
