/*
 * Registers no component serializers or recorders, because every override returns a fresh, empty
 * dictionary, so this plugin adds nothing under any key scheme. Each property is
 * expression-bodied, so every read builds a new dictionary, and a caller that adds to the result
 * changes only its own copy.
 */
using System;
using System.Collections.Generic;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    /// <summary>
    /// To register a component, add a Type entry to Serializers or an integer-id entry to the
    /// matching SerializersVn table. Keys must be unique within one initializer, or the getter
    /// throws ArgumentException on every read.
    /// </summary>
    public class XdeErgoSerializer : LegacyPluginSerializer
    {
        public override Dictionary<Type, IComponentSerializer> Serializers => new Dictionary<Type, IComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>
            {
            };

        public override Dictionary<int, LegacyComponentSerializer> SerializersV7 => new Dictionary<int, LegacyComponentSerializer>
            {
            };

        public override Dictionary<int, LegacyComponentSerializer> SerializersV6 => new Dictionary<int, LegacyComponentSerializer>
            {
            };

        public override Dictionary<int, LegacyComponentSerializer> SerializersV5 => new Dictionary<int, LegacyComponentSerializer>
        {
        };

        public override Dictionary<int, LegacyComponentSerializer> SerializersV4 => new Dictionary<int, LegacyComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85 => new Dictionary<Type, IComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82 => new Dictionary<Type, IComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81 => new Dictionary<Type, IComponentSerializer>
            {
            };
    }
}
