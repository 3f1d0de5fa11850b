/*
 * Registers the assembly-scenario component types with the studio's serializer plugin system by
 * overriding the table properties of LegacyPluginSerializer. The current table is keyed by
 * component Type, while the v7 to v4 tables are keyed by an integer id paired with the Type to
 * build, so one id can name a different component in each format: id 12 builds XdeAsbInterestPoint
 * in v7 but XdeAsbPart in v6, v5 and v4, and id 14 builds XdeAsbPlacing in v4 but XdeAsbStep in v5
 * to v7. Every recorder table returned here is empty, so these components contribute serializers
 * only.
 */
using System;
using System.Collections.Generic;

using RalmeTor.Assembly;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    public class XdeAssemblySerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Fixed value 3 handed to the base class; XdeControlSerializer does not override this
        /// member and keeps the base value.
        /// </summary>
        public override float Priority => 3;

        //
        // v8
        //
        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                // Each read of the property builds a fresh dictionary holding fresh serializer
                // instances, so a caller that edits the returned table does not change later
                // reads. The eleven entries map each component type to its current-format
                // serializer. XdeAsbGuidingLine, XdeAsbTarget, XdeAsbOutline and XdeAsbOutlineGrab
                // appear only here, with no entry in any of the v7 to v4 tables below.
                return new Dictionary<Type, IComponentSerializer>
                {
                    { typeof(RalmeTor.Assembly.XdeAsbScenario), new XdeAsbScenarioSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbStep), new XdeAsbStepSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbInterestPoint), new XdeAsbInterestPointSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbKeypoint), new XdeAsbKeypointSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbManipulatorTargetAccordingScenario), new XdeAsbManipulatorTargetAccordingScenarioSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbTaskList), new XdeAsbTaskListSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbFailAndRetry), new XdeAsbFailAndRetrySerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbGuidingLine), new XdeAsbGuidingLineSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbTarget), new XdeAsbTargetSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbOutline), new XdeAsbOutlineSerializer() },
                    { typeof(RalmeTor.Assembly.XdeAsbOutlineGrab), new XdeAsbOutlineGrabSerializer() },
                };
            }
        }

        /// <summary>
        /// Global and frame recorders are both empty tables, so no assembly type registers a
        /// recorder in the current format.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>();

        public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>();

        //
        // v7
        //

        public override Dictionary<int, LegacyComponentSerializer> SerializersV7 => new Dictionary<int, LegacyComponentSerializer>
        {
            { 12, new LegacyComponentSerializer(new SerializerV7.XdeAsbIntpointSerializer(), typeof(XdeAsbInterestPoint)) },
            { 13, new LegacyComponentSerializer(new SerializerV7.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
            { 14, new LegacyComponentSerializer(new SerializerV7.XdeAsbStepSerializer(), typeof(XdeAsbStep)) },
            { 15, new LegacyComponentSerializer(new SerializerV7.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) },
            { 34, new LegacyComponentSerializer(new SerializerV7.XdeAsbManipulatorTargetAccordingScenarioSerializer(), typeof(XdeAsbManipulatorTargetAccordingScenario)) },
            { 35, new LegacyComponentSerializer(new SerializerV7.XdeAsbTaskListSerializer(), typeof(XdeAsbTaskList)) },
            { 39, new LegacyComponentSerializer(new SerializerV7.XdeAsbFailAndRetrySerializer(), typeof(XdeAsbFailAndRetry)) },
        };

        //
        // v6
        //
        public override Dictionary<int, LegacyComponentSerializer> SerializersV6 => new Dictionary<int, LegacyComponentSerializer>
        {
            { 12, new LegacyComponentSerializer(new SerializerV6.XdeAsbPartSerializer(), typeof(XdeAsbPart)) },
            { 13, new LegacyComponentSerializer(new SerializerV6.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
            { 14, new LegacyComponentSerializer(new SerializerV6.XdeAsbStepSerializer(), typeof(XdeAsbStep)) },
            { 15, new LegacyComponentSerializer(new SerializerV6.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) }
        };

        //
        // v5
        //
        public override Dictionary<int, LegacyComponentSerializer> SerializersV5 => new Dictionary<int, LegacyComponentSerializer>
        {
            { 12, new LegacyComponentSerializer(new SerializerV5.XdeAsbPartSerializer(), typeof(XdeAsbPart)) },
            { 13, new LegacyComponentSerializer(new SerializerV5.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
            { 14, new LegacyComponentSerializer(new SerializerV5.XdeAsbStepSerializer(), typeof(XdeAsbStep)) },
            { 15, new LegacyComponentSerializer(new SerializerV5.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) }
        };

        //
        // v4
        // 
        public override Dictionary<int, LegacyComponentSerializer> SerializersV4 =>  new Dictionary<int, LegacyComponentSerializer>
        {
            { 12, new LegacyComponentSerializer(new SerializerV4.XdeAsbPartSerializer(), typeof(XdeAsbPart)) },
            { 13, new LegacyComponentSerializer(new SerializerV4.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
            { 14, new LegacyComponentSerializer(new SerializerV4.XdeAsbPlacingSerializer(), typeof(XdeAsbPlacing))},
            { 15, new LegacyComponentSerializer(new SerializerV4.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) }
        };

        /// <summary>
        /// Like FrameRecorders, the three versioned frame-recorder tables stay empty, so no
        /// assembly type has a recorder under V85, V82 or V81.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85 => new Dictionary<Type, IComponentSerializer>
        {
            //none
        };

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82 => new Dictionary<Type, IComponentSerializer>
        {
            //none
        };

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81 => new Dictionary<Type, IComponentSerializer>
        {
            //none
        };
    }
}
