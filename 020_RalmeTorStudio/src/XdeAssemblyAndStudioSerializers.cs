/*
 * Registers serializers for the assembly components and for the studio components as two
 * LegacyPluginSerializer subclasses. Each subclass exposes maps keyed by component type for the
 * current format, and maps keyed by integer for the older V7, V6, V5 and V4 formats. In those,
 * each LegacyComponentSerializer pairs an older-format serializer with a component type. Recorder
 * maps are returned empty rather than null. Every getter builds a new dictionary and new
 * serializer instances on each access, so two reads never share serializer objects.
 */
using System;
using System.Collections.Generic;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Serialisation;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    /// <summary>
    /// 总装诊断与操作系统 序列化器
    /// <para>Create Date: 2022.04.12 16:26</para>
    /// </summary>
    public class XdeAssemblySerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Only the assembly serializer overrides Priority; the studio serializer keeps the value
        /// it inherits from LegacyPluginSerializer.
        /// </summary>
        public override float Priority => 3;

        /// <summary>
        /// Built fresh on each read, so changes made to a returned dictionary do not carry over to
        /// the next read.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                // Eleven component types map to current serializers; XdeAsbGuidingLine,
                // XdeAsbTarget, XdeAsbOutline and XdeAsbOutlineGrab appear only here and have no
                // entry in any older-format map.
                return new Dictionary<Type, IComponentSerializer>
                {
                    { typeof(XdeAsbScenario),                       new XdeAsbScenarioSerializer() },
                    { typeof(XdeAsbStep),                           new XdeAsbStepSerializer() },
                    { typeof(XdeAsbInterestPoint),                  new XdeAsbInterestPointSerializer() },
                    { typeof(XdeAsbKeypoint),                       new XdeAsbKeypointSerializer() },
                    { typeof(XdeAsbManipulatorTargetAccordingScenario), new XdeAsbManipulatorTargetAccordingScenarioSerializer() },
                    { typeof(XdeAsbTaskList),                       new XdeAsbTaskListSerializer() },
                    { typeof(XdeAsbFailAndRetry),                   new XdeAsbFailAndRetrySerializer() },
                    { typeof(XdeAsbGuidingLine),                    new XdeAsbGuidingLineSerializer() },
                    { typeof(XdeAsbTarget),                         new XdeAsbTargetSerializer() },
                    { typeof(XdeAsbOutline),                        new XdeAsbOutlineSerializer() },
                    { typeof(XdeAsbOutlineGrab),                    new XdeAsbOutlineGrabSerializer() },
                };
            }
        }

        /// <summary>
        /// No global recorders are registered for assembly components; the map has no entries but
        /// is never null.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        /// <summary>
        /// Per-frame recorders are likewise empty.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        /// <summary>
        /// Each entry pairs a SerializerV7 class with a component type; the integer key itself
        /// carries no type.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV7
        {
            get
            {
                // Keys are only consistent within one version's map: 12 pairs
                // SerializerV7.XdeAsbIntpointSerializer with XdeAsbInterestPoint here, but means
                // XdeAsbPart in V6, V5 and V4. Keys 34, 35 and 39 exist only in V7.
                return new Dictionary<int, LegacyComponentSerializer>
                {
                    { 12, new LegacyComponentSerializer(new SerializerV7.XdeAsbIntpointSerializer(), typeof(XdeAsbInterestPoint)) },
                    { 13, new LegacyComponentSerializer(new SerializerV7.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
                    { 14, new LegacyComponentSerializer(new SerializerV7.XdeAsbStepSerializer(), typeof(XdeAsbStep)) },
                    { 15, new LegacyComponentSerializer(new SerializerV7.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) },
                    { 34, new LegacyComponentSerializer(new SerializerV7.XdeAsbManipulatorTargetAccordingScenarioSerializer(), typeof(XdeAsbManipulatorTargetAccordingScenario)) },
                    { 35, new LegacyComponentSerializer(new SerializerV7.XdeAsbTaskListSerializer(), typeof(XdeAsbTaskList)) },
                    { 39, new LegacyComponentSerializer(new SerializerV7.XdeAsbFailAndRetrySerializer(), typeof(XdeAsbFailAndRetry)) },
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV6
        {
            get
            {
                // V6 differs from V7 at key 12 and has no entries for the manipulator target, task
                // list or fail-and-retry types; XdeAsbPart appears only in V6, V5 and V4 and has
                // no current-format entry.
                return new Dictionary<int, LegacyComponentSerializer>
                {
                    { 12, new LegacyComponentSerializer(new SerializerV6.XdeAsbPartSerializer(), typeof(XdeAsbPart)) },
                    { 13, new LegacyComponentSerializer(new SerializerV6.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
                    { 14, new LegacyComponentSerializer(new SerializerV6.XdeAsbStepSerializer(), typeof(XdeAsbStep)) },
                    { 15, new LegacyComponentSerializer(new SerializerV6.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) },
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV5
        {
            get
            {
                // V5 registers the same four keys and component types as V6, each with its
                // SerializerV5 counterpart.
                return new Dictionary<int, LegacyComponentSerializer>
                {
                    { 12, new LegacyComponentSerializer(new SerializerV5.XdeAsbPartSerializer(), typeof(XdeAsbPart)) },
                    { 13, new LegacyComponentSerializer(new SerializerV5.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
                    { 14, new LegacyComponentSerializer(new SerializerV5.XdeAsbStepSerializer(), typeof(XdeAsbStep)) },
                    { 15, new LegacyComponentSerializer(new SerializerV5.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) },
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV4
        {
            get
            {
                // V4 maps key 14 to XdeAsbPlacing instead of XdeAsbStep; XdeAsbPlacing appears in
                // no other map of either class.
                return new Dictionary<int, LegacyComponentSerializer>
                {
                    { 12, new LegacyComponentSerializer(new SerializerV4.XdeAsbPartSerializer(), typeof(XdeAsbPart)) },
                    { 13, new LegacyComponentSerializer(new SerializerV4.XdeAsbKeypointSerializer(), typeof(XdeAsbKeypoint)) },
                    { 14, new LegacyComponentSerializer(new SerializerV4.XdeAsbPlacingSerializer(), typeof(XdeAsbPlacing)) },
                    { 15, new LegacyComponentSerializer(new SerializerV4.XdeAsbScenarioSerializer(), typeof(XdeAsbScenario)) },
                };
            }
        }

        /// <summary>
        /// The version-specific frame recorder maps for V85, V82 and V81 are all empty as well.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }
    }

    /// <summary>
    /// 总装诊断操作系统Studio的序列化器
    /// <para>Create Date: 2022.09.01 14:23</para>
    /// </summary>
    public class XdeStudioSerializer : LegacyPluginSerializer
    {
        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                // Seventeen studio component types map to current serializers, including
                // AngularRangeDisplayer, DistanceDisplayer and AssemblyCuller, which declares no
                // members of its own.
                return new Dictionary<Type, IComponentSerializer>
                {
                    { typeof(Metadata),                     new MetadataSerializer() },
                    { typeof(VelocityDisplayer),            new VelocityDisplayerSerializer() },
                    { typeof(RalmeTor.Studio.AssemblyCuller),   new AssemblyCullerSerializer() },
                    { typeof(KinematicsCuller),  new KinematicsCullerSerializer() },
                    { typeof(TrajectoryData),              new TrajectoryDataSerializer() },
                    { typeof(TrajectoryRecorder),          new TrajectoryRecorderSerializer() },
                    { typeof(TrajectoryDisplayer),         new TrajectoryDisplayerSerializer() },
                    { typeof(DistanceDisplayer),           new DistanceDisplayerSerializer() },
                    { typeof(AngularRangeDisplayer),       new AngularRangeDisplayerSerializer() },
                    { typeof(SafetyZone),                  new SafetyZoneSerializer() },
                    { typeof(XdeCustomVelocityProvider),   new XdeCustomVelocityProviderSerializer()},
                    { typeof(XdeCustomKeyboard),           new XdeCustomKeyboardSerializer() },
                    { typeof(TextManager),                 new TextManagerSerializer() },
                    { typeof(XdeStudioButton),             new XdeStudioButtonSerializer() },
                    { typeof(CollisionMonitorDisplayer),     new CollisionMonitorDisplayerSerializer() },
                    { typeof(XdeWSTargetDuplicate),        new XdeWSTargetDuplicateSerializer() },
                    { typeof(WebserviceManager),               new WebserviceManagerSerializer() },
                };
            }
        }

        /// <summary>
        /// No global or per-frame recorders are registered for studio components; both maps are
        /// empty.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV7
        {
            get
            {
                // Twelve types have V7 entries; AssemblyCuller, KinematicsCuller,
                // CollisionMonitorDisplayer, XdeWSTargetDuplicate and WebserviceManager have none.
                // The keys, 31 and values between 84 and 97, repeat no key from
                // XdeAssemblySerializer's V7 map.
                return new Dictionary<int, LegacyComponentSerializer>
                {
                    { 97,  new LegacyComponentSerializer(new SerializerV7.MetadataSerializer(),               typeof(Metadata)) },
                    { 94,  new LegacyComponentSerializer(new SerializerV7.VelocityDisplayerSerializer(),      typeof(VelocityDisplayer)) },
                    { 31,  new LegacyComponentSerializer(new SerializerV7.XdeCustomKeyboardSerializer(),      typeof(XdeCustomKeyboard)) },
                    { 84,  new LegacyComponentSerializer(new SerializerV7.XdeCustomVelocityProviderSerializer(), typeof(XdeCustomVelocityProvider)) },
                    { 87,  new LegacyComponentSerializer(new SerializerV7.TrajectoryRecorderSerializer(),     typeof(TrajectoryRecorder)) },
                    { 92,  new LegacyComponentSerializer(new SerializerV7.TrajectoryDataSerializer(),         typeof(TrajectoryData)) },
                    { 93,  new LegacyComponentSerializer(new SerializerV7.TrajectoryDisplayerSerializer(),    typeof(TrajectoryDisplayer)) },
                    { 85,  new LegacyComponentSerializer(new SerializerV7.TextManagerSerializer(),            typeof(TextManager)) },
                    { 86,  new LegacyComponentSerializer(new SerializerV7.XdeStudioButtonSerializer(),        typeof(XdeStudioButton)) },
                    { 88,  new LegacyComponentSerializer(new SerializerV7.DistanceDisplayerSerializer(),         typeof(DistanceDisplayer)) },
                    { 90,  new LegacyComponentSerializer(new SerializerV7.AngularRangeDisplayerSerializer(),     typeof(AngularRangeDisplayer)) },
                    { 91,  new LegacyComponentSerializer(new SerializerV7.SafetyZoneSerializer(),                typeof(SafetyZone)) },
                };
            }
        }

        /// <summary>
        /// Studio components have no V6, V5 or V4 entries, so these three maps are empty.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV6
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV5
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV4
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>
                {
                };
            }
        }

        /// <summary>
        /// The versioned frame recorder maps are empty too.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }

        /// <summary>
        /// Each of these empty getters still allocates a new dictionary on every call.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>
                {
                };
            }
        }
    }
}
