/*
 * Registers serializers and recorders for robot components across format versions. Serializers
 * maps eleven component types to serializers, and FrameRecorders and FrameRecordersV85 add
 * per-frame recorders for the two monitor types. FrameRecordersV82 swaps in the SerializerV7
 * recorders, and FrameRecordersV81 has none. SerializersV7 and SerializersV6 map integer ids to
 * LegacyComponentSerializer entries, with V6 covering only three types. Every getter builds fresh
 * dictionaries and serializer objects on each read.
 */
using System;
using System.Collections.Generic;
using RalmeTor.Robots;
using RalmeTor.Robots.Monitoring;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    public class XdeRobotsSerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Keys are concrete component types. A lookup with a type not listed here finds no entry,
        /// whatever its base class, since Dictionary compares Type keys by equality.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> Serializers => new Dictionary<Type, IComponentSerializer>
            {
                { typeof(XdeRobot),                                    new XdeRobotSerializer() },
                { typeof(XdeRobotSimpleController),                    new XdeRobotSimpleControllerSerializer() },
                { typeof(XdeRobotPDController),                        new XdeRobotPDControllerSerializer() },
                { typeof(XdeManualGripperController),                  new XdeManualGripperControllerSerializer() },
                { typeof(XdeRobotPositionMonitor),                     new XdeRobotPositionMonitorSerializer() },
                { typeof(XdeRobotArticularTrajectoryPlayer),           new XdeTrajectoryPlayerSerializer() },
                { typeof(XdeRobotArticularTrajectoryRecorder),         new XdeTrajectoryRecorderSerializer() },
                { typeof(XdeUnitJointAdditionalParameters),            new XdeUnitJointAdditionalParametersSerializer() },
                { typeof(TorquesDisplayer),                            new TorquesDisplayerSerializer()},
                { typeof(XdeRobotVelocityMonitor),                     new XdeRobotVelocityMonitorSerializer()},
                { typeof(XdeRobotConfiguration),                       new XdeRobotConfigurationSerializer()}
            };

        /// <summary>
        /// No robot component has a global recorder.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>
            {
            };

        /// <summary>
        /// Only the two monitor types record per frame, and the same recorder classes appear again
        /// in FrameRecordersV85.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>
            {
                { typeof(XdeRobotPositionMonitor),                new XdeRobotPositionMonitorRecorder() },
                { typeof(XdeRobotVelocityMonitor),                new XdeRobotVelocityMonitorRecorder() },
            };

        /// <summary>
        /// Ids run from 100 to 109, with XdeRobotConfiguration at 101 listed last; lookups go by
        /// key, so the listing order does not matter. XdeRobotArticularTrajectoryRecorder has no V7
        /// id, so that component has no entry in this table.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV7 => new Dictionary<int, LegacyComponentSerializer>
            {
                { 100, new LegacyComponentSerializer(new SerializerV7.XdeRobotSerializer(),                    typeof(XdeRobot)) },
                { 102, new LegacyComponentSerializer(new SerializerV7.XdeRobotSimpleControllerSerializer(),    typeof(XdeRobotSimpleController)) },
                { 103, new LegacyComponentSerializer(new SerializerV7.XdeRobotPDControllerSerializer(),        typeof(XdeRobotPDController)) },
                { 104, new LegacyComponentSerializer(new SerializerV7.XdeManualGripperControllerSerializer(),  typeof(XdeManualGripperController)) },
                { 105, new LegacyComponentSerializer(new SerializerV7.XdeRobotPositionMonitorSerializer(),     typeof(XdeRobotPositionMonitor)) },
                { 106, new LegacyComponentSerializer(new SerializerV7.XdeTrajectoryPlayerSerializer(),         typeof(XdeRobotArticularTrajectoryPlayer)) },
                { 107, new LegacyComponentSerializer(new SerializerV7.XdeUnitJointAdditionalParametersSerializer(),           typeof(XdeUnitJointAdditionalParameters)) },
                { 108, new LegacyComponentSerializer(new SerializerV7.TorquesDisplayerSerializer(),              typeof(TorquesDisplayer)) },
                { 109, new LegacyComponentSerializer(new SerializerV7.XdeRobotVelocityMonitorSerializer(),     typeof(XdeRobotVelocityMonitor)) },
                { 101, new LegacyComponentSerializer(new SerializerV7.XdeRobotConfigurationSerializer(),                           typeof(XdeRobotConfiguration)) }
            };

        /// <summary>
        /// The V6 table uses ids 100, 101 and 102 for the same three types as V7, each with its
        /// SerializerV6 serializer. Ids 103 to 109 have no V6 entry.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV6 => new Dictionary<int, LegacyComponentSerializer>
            {
                { 100, new LegacyComponentSerializer(new SerializerV6.XdeRobotSerializer(),                    typeof(XdeRobot)) },
                { 102, new LegacyComponentSerializer(new SerializerV6.XdeRobotSimpleControllerSerializer(),    typeof(XdeRobotSimpleController)) },
                { 101, new LegacyComponentSerializer(new SerializerV6.XdeRobotConfigurationSerializer(),                           typeof(XdeRobotConfiguration)) }
            };

        /// <summary>
        /// No V5 or V4 ids are registered for robot components.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV5 => new Dictionary<int, LegacyComponentSerializer>
        {
        };

        public override Dictionary<int, LegacyComponentSerializer> SerializersV4 => new Dictionary<int, LegacyComponentSerializer>
            {
            };

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85 => new Dictionary<Type, IComponentSerializer>
            {
                { typeof(XdeRobotPositionMonitor),     new XdeRobotPositionMonitorRecorder() },
                { typeof(XdeRobotVelocityMonitor),     new XdeRobotVelocityMonitorRecorder() },
            };

        /// <summary>
        /// Uses the same keys as FrameRecordersV85, but with the SerializerV7 recorder classes,
        /// while V85 uses the unqualified ones also listed in FrameRecorders.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82 => new Dictionary<Type, IComponentSerializer>
            {
                { typeof(XdeRobotPositionMonitor),     new SerializerV7.XdeRobotPositionMonitorRecorder() },
                { typeof(XdeRobotVelocityMonitor),     new SerializerV7.XdeRobotVelocityMonitorRecorder() },
            };

        /// <summary>
        /// This table is empty, so under V81 neither monitor has a frame recorder here.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81 => new Dictionary<Type, IComponentSerializer>
            {
            };
    }
}
