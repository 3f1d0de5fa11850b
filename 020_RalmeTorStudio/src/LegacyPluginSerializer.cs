using System.Collections.Generic;
using System;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    public
    abstract class LegacyPluginSerializer : PluginSerializer
    {
        /// <summary>
        /// <para>This property must contain a <see cref="Dictionary{TKey, TValue}"/> of <see cref="LegacyComponentSerializer"/> for each legacy species that needs care. The orderly list is:</para>
        /// <list type="bullet">
        /// <item>SerializersV4 containing the serializers from studio v1.4.</item>
        /// <item>SerializersV5 containing the serializers from studio v1.5.</item>
        /// <item>SerializersV6 containing the serializers from studio v1.6.</item>
        /// <item>SerializersV7 containing the serializers from studio v1.7.</item>
        /// </list>
        /// </summary>
        public abstract Dictionary<int, LegacyComponentSerializer> SerializersV4 { get; }
        /// <summary>
        /// Keys are integers here, while the current dictionaries are keyed by component type.
        /// </summary>
        public abstract Dictionary<int, LegacyComponentSerializer> SerializersV5 { get; }
        public abstract Dictionary<int, LegacyComponentSerializer> SerializersV6 { get; }
        public abstract Dictionary<int, LegacyComponentSerializer> SerializersV7 { get; }

        /// <summary>
        /// <para>These dictionaries must contain a mixture of <see cref="LegacyComponentSerializer"/> and/or 
        /// <see cref="ComponentSerializer{TComponent, TStoredData}"/>.</para>
        /// For v8.1.x the export and import is slightly changed so it may be necessary to modify your recorders.
        /// Therefor your must define the recorders dictionaries respectively for V8.1 and V8.2 and V8.5.
        /// </summary>
        public abstract Dictionary<Type, IComponentSerializer> FrameRecordersV81 { get; }
        /// <summary>
        /// Each version must provide its own recorders, since export and import differ between
        /// these versions.
        /// </summary>
        public abstract Dictionary<Type, IComponentSerializer> FrameRecordersV82 { get; }
        public abstract Dictionary<Type,IComponentSerializer> FrameRecordersV85 { get; }
    }
}
