/*
 * Maps four haptic component types to serializers under two schemes: by Type, and by integer id
 * for the SerializerV7 format, where each id is wrapped with its component type in a
 * LegacyComponentSerializer. All the other tables are empty, so these components get no recorders
 * and no V4 to V6 entries here. Each getter is expression-bodied and constructs new dictionary and
 * serializer instances on every read.
 */
using System;
using System.Collections.Generic;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Haptic;

namespace RalmeTor.Studio
{
    public class XdeHapticSerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// The unqualified serializer classes here are distinct from the SerializerV7-qualified
        /// ones below. Each component type may appear only once, because a repeated key makes the
        /// initializer throw ArgumentException on each read.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> Serializers => new Dictionary<Type, IComponentSerializer>
            {
                { typeof(XdeVirtuose), new XdeVirtuoseSerializer() },
                { typeof(XdeHapticManipulator), new XdeHapticManipulatorSerializer() },
                { typeof(XdeVirtuoseButtonListener), new XdeVirtuoseButtonListenerSerializer() },
                { typeof(XdeVirtuoseGripperController), new XdeVirtuoseGripperControllerSerializer() },
            };

        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>
            {
            };

        /// <summary>
        /// Each entry pairs an integer id with a SerializerV7 serializer and the component Type it
        /// stands for. The four ids, 150 to 153, cover the same four types as Serializers, in the
        /// same order.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV7 => new Dictionary<int, LegacyComponentSerializer>
            {
                { 150, new LegacyComponentSerializer(new SerializerV7.XdeVirtuoseSerializer(), typeof(XdeVirtuose)) },
                { 151, new LegacyComponentSerializer(new SerializerV7.XdeHapticManipulatorSerializer(), typeof(XdeHapticManipulator)) },
                { 152, new LegacyComponentSerializer(new SerializerV7.XdeVirtuoseButtonListenerSerializer(), typeof(XdeVirtuoseButtonListener)) },
                { 153, new LegacyComponentSerializer(new SerializerV7.XdeVirtuoseGripperControllerSerializer(), typeof(XdeVirtuoseGripperController)) },
            };

        /// <summary>
        /// The empty V6, V5 and V4 tables leave no older-id entries for these haptic components.
        /// </summary>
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
