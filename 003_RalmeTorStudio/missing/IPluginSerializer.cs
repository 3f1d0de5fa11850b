using System;
using System.Collections.Generic;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    /// <summary>
    /// What a plugin offers the scene serializer: its component serializers and recorders, and the
    /// priority by which SceneSerializer merges the plugins' dictionaries.
    /// </summary>
    public interface IPluginSerializer
    {
        float Priority { get; }
        Dictionary<Type, IComponentSerializer> Serializers { get; }
        Dictionary<Type, IComponentSerializer> GlobalRecorders { get; }
        Dictionary<Type, IComponentSerializer> FrameRecorders { get; }
    }
}
