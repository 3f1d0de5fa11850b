/*
 * Declares a plugin serializer whose every table is empty, so it gives no component a Type-keyed
 * serializer, a recorder or a legacy id mapping. Each expression-bodied getter returns a newly
 * built empty dictionary on every read, never a shared instance.
 */
using System;
using System.Collections.Generic;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    public class XdeRobotControllersSerializer : LegacyPluginSerializer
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

        /// <summary>
        /// The legacy tables are keyed by integer id instead of Type. An entry here would pair an
        /// id with a LegacyComponentSerializer built from a versioned serializer and its component
        /// Type.
        /// </summary>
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
