/*
 * Registers the robot-control component types with the serializer plugin system. It supplies
 * current serializers, per-frame recorders, and v7 legacy readers keyed by ids 300 to 303, while
 * the v6 to v4 tables are empty. Serializers come from both the SerializerV8 and SerializerV7
 * namespaces, so some names are aliased or fully qualified to select one.
 */
using System;
using System.Collections.Generic;

using RalmeTor.Control;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Studio.SerializerV7; // 021 put the robot monitor serializers in SerializerV7
using XdeControlModelSerializer = RalmeTor.Studio.SerializerV8.XdeControlModelSerializer;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Priority is not overridden, so this plugin keeps the base class value, unlike
    /// XdeAssemblySerializer, which returns 3.
    /// </summary>
    public class XdeControlSerializer : LegacyPluginSerializer
    {
        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                // Rebuilt on every read. XdeControlRobotMonitorComplement is left unqualified and
                // resolves through the RalmeTor.Control using directive, like the qualified types
                // beside it.
                return new Dictionary<Type, IComponentSerializer>
                {
                    { typeof(RalmeTor.Control.XdeControlModel), new XdeControlModelSerializer() },
                    { typeof(RalmeTor.Control.XdeControlRobotMonitor), new XdeControlRobotMonitorSerializer() },
                    { typeof(RalmeTor.Control.XdeControlRobotMonitorExporter), new XdeControlRobotMonitorExporterSerializer() },
                    { typeof(RalmeTor.Control.XdeControlRobotMonitorDisplay), new XdeControlRobotMonitorDisplaySerializer() },
                    { typeof(XdeControlRobotMonitorComplement), new XdeControlRobotMonitorComplementSerializer() },
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>();

        /// <summary>
        /// The current table records the monitor, efforts and efforts-viewer types, while the V85
        /// table below keeps only the monitor.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>
        {
            { typeof(RalmeTor.Control.XdeControlRobotMonitor), new XdeControlRobotMonitorRecorder() },
            { typeof(RalmeTor.Control.XdeControlEfforts), new XdeControlEffortsRecorder() },
            { typeof(RalmeTor.Control.XdeControlEffortsViewer), new XdeControlEffortsViewerRecorder() },
        };

        /// <summary>
        /// Ids 300 to 303 lie outside the 12 to 39 range used by XdeAssemblySerializer. Each entry
        /// names its SerializerV7 class explicitly, bypassing the V8 alias.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV7 => new Dictionary<int, LegacyComponentSerializer>
        {
            { 300, new LegacyComponentSerializer(new SerializerV7.XdeControlModelSerializer(), typeof(XdeControlModel)) },
            { 301, new LegacyComponentSerializer(new SerializerV7.XdeControlRobotMonitorSerializer(), typeof(XdeControlRobotMonitor)) },
            { 302, new LegacyComponentSerializer(new SerializerV7.XdeControlRobotMonitorDisplaySerializer(), typeof(XdeControlRobotMonitorDisplay)) },
            { 303, new LegacyComponentSerializer(new SerializerV7.XdeControlRobotMonitorComplementSerializer(), typeof(XdeControlRobotMonitorComplement)) }
        };

        /// <summary>
        /// No control type has a v6, v5 or v4 reader, so these three return empty tables.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV6 => new Dictionary<int, LegacyComponentSerializer>();

        public override Dictionary<int, LegacyComponentSerializer> SerializersV5 => new Dictionary<int, LegacyComponentSerializer>();

        public override Dictionary<int, LegacyComponentSerializer> SerializersV4 => new Dictionary<int, LegacyComponentSerializer>();

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85 => new Dictionary<Type, IComponentSerializer>
        {
            { typeof(RalmeTor.Control.XdeControlRobotMonitor), new XdeControlRobotMonitorRecorder() }
        };

        /// <summary>
        /// Here the recorder is qualified with SerializerV7, whereas the V85 table above uses the
        /// unqualified name.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82 => new Dictionary<Type, IComponentSerializer>
        {
            { typeof(RalmeTor.Control.XdeControlRobotMonitor), new SerializerV7.XdeControlRobotMonitorRecorder() }
        };

        /// <summary>
        /// Empty, so the robot monitor has no recorder under V81.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81 => new Dictionary<Type, IComponentSerializer>
        {
            //none
        };
    }
}
