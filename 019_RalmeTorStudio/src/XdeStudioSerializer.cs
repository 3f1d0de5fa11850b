/*
 * Registers this studio's component serializers with the LegacyPluginSerializer base. Serializers
 * maps each component Type to its SerializerV8 serializer. SerializersV7 maps integer ids from
 * ComponentTypesV7 to a SerializerV7 serializer paired with the component Type it restores. Every
 * other table (global and frame recorders, V4 to V6, and frame recorders V81, V82 and V85) is
 * returned empty. Each getter builds a new dictionary on every access, so changes made to a
 * returned dictionary are not kept.
 */
using System;
using System.Collections.Generic;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Studio.SerializerV7;

namespace RalmeTor.Studio
{
    public class XdeStudioSerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Seventeen component types each get one V8 serializer. Dictionary.Add throws on a
        /// duplicate key, so each type may appear only once.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                Dictionary<Type, IComponentSerializer> result = new Dictionary<Type, IComponentSerializer>();
                // Serializer names are qualified because both SerializerV8 and SerializerV7 are
                // imported and both declare classes such as MetadataSerializer.
                result.Add(typeof(Metadata), new SerializerV8.MetadataSerializer());
                result.Add(typeof(VelocityDisplayer), new SerializerV8.VelocityDisplayerSerializer());
                result.Add(typeof(AssemblyCuller), new SerializerV8.AssemblyCullerSerializer());
                result.Add(typeof(KinematicsCuller), new SerializerV8.KinematicsCullerSerializer());
                result.Add(typeof(TrajectoryData), new SerializerV8.TrajectoryDataSerializer());
                result.Add(typeof(TrajectoryRecorder), new SerializerV8.TrajectoryRecorderSerializer());
                result.Add(typeof(TrajectoryDisplayer), new SerializerV8.TrajectoryDisplayerSerializer());
                result.Add(typeof(DistanceDisplayer), new SerializerV8.DistanceDisplayerSerializer());
                result.Add(typeof(AngularRangeDisplayer), new SerializerV8.AngularRangeDisplayerSerializer());
                result.Add(typeof(SafetyZone), new SerializerV8.SafetyZoneSerializer());
                result.Add(typeof(XdeCustomVelocityProvider), new SerializerV8.XdeCustomVelocityProviderSerializer());
                result.Add(typeof(XdeCustomKeyboard), new SerializerV8.XdeCustomKeyboardSerializer());
                result.Add(typeof(TextManager), new SerializerV8.TextManagerSerializer());
                result.Add(typeof(XdeStudioButton), new SerializerV8.XdeStudioButtonSerializer());
                result.Add(typeof(CollisionMonitorDisplayer), new SerializerV8.CollisionMonitorDisplayerSerializer());
                result.Add(typeof(XdeWSTargetDuplicate), new SerializerV8.XdeWSTargetDuplicateSerializer());
                result.Add(typeof(WebserviceManager), new SerializerV8.WebserviceManagerSerializer());
                return result;
            }
        }

        /// <summary>
        /// No component registers a global recorder, so this table is empty.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders
        {
            get
            {
                Dictionary<Type, IComponentSerializer> result = new Dictionary<Type, IComponentSerializer>();
                return result;
            }
        }

        /// <summary>
        /// No component registers a per-frame recorder, so this table is empty.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                Dictionary<Type, IComponentSerializer> result = new Dictionary<Type, IComponentSerializer>();
                return result;
            }
        }

        /// <summary>
        /// Keys are the ComponentTypesV7 values cast to int. Twelve types are registered:
        /// AssemblyCuller, KinematicsCuller, CollisionMonitorDisplayer, XdeWSTargetDuplicate and
        /// WebserviceManager have V8 serializers but no V7 entry.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV7
        {
            get
            {
                Dictionary<int, LegacyComponentSerializer> result = new Dictionary<int, LegacyComponentSerializer>();
                // Each LegacyComponentSerializer pairs the V7 serializer with the Type of the
                // component it belongs to.
                result.Add((int)ComponentTypesV7.Metadata, new LegacyComponentSerializer(new SerializerV7.MetadataSerializer(), typeof(Metadata)));
                result.Add((int)ComponentTypesV7.VelocityDisplayer, new LegacyComponentSerializer(new SerializerV7.VelocityDisplayerSerializer(), typeof(VelocityDisplayer)));
                result.Add((int)ComponentTypesV7.XdeCustomKeyboard, new LegacyComponentSerializer(new SerializerV7.XdeCustomKeyboardSerializer(), typeof(XdeCustomKeyboard)));
                result.Add((int)ComponentTypesV7.XdeCustomVelocityProvider, new LegacyComponentSerializer(new SerializerV7.XdeCustomVelocityProviderSerializer(), typeof(XdeCustomVelocityProvider)));
                result.Add((int)ComponentTypesV7.TrajectoryRecorder, new LegacyComponentSerializer(new SerializerV7.TrajectoryRecorderSerializer(), typeof(TrajectoryRecorder)));
                result.Add((int)ComponentTypesV7.TrajectoryData, new LegacyComponentSerializer(new SerializerV7.TrajectoryDataSerializer(), typeof(TrajectoryData)));
                result.Add((int)ComponentTypesV7.TrajectoryDisplayer, new LegacyComponentSerializer(new SerializerV7.TrajectoryDisplayerSerializer(), typeof(TrajectoryDisplayer)));
                result.Add((int)ComponentTypesV7.TextManager, new LegacyComponentSerializer(new SerializerV7.TextManagerSerializer(), typeof(TextManager)));
                result.Add((int)ComponentTypesV7.XdeStudioButton, new LegacyComponentSerializer(new SerializerV7.XdeStudioButtonSerializer(), typeof(XdeStudioButton)));
                result.Add((int)ComponentTypesV7.DistanceDisplayer, new LegacyComponentSerializer(new SerializerV7.DistanceDisplayerSerializer(), typeof(DistanceDisplayer)));
                result.Add((int)ComponentTypesV7.AngularRangeDisplayer, new LegacyComponentSerializer(new SerializerV7.AngularRangeDisplayerSerializer(), typeof(AngularRangeDisplayer)));
                result.Add((int)ComponentTypesV7.SafetyZone, new LegacyComponentSerializer(new SerializerV7.SafetyZoneSerializer(), typeof(SafetyZone)));
                return result;
            }
        }
        /// <summary>
        /// No V6 serializers are registered.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV6
        {
            get
            {
                Dictionary<int, LegacyComponentSerializer> result = new Dictionary<int, LegacyComponentSerializer>();
                return result;
            }
        }

        /// <summary>
        /// No V5 serializers are registered.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV5
        {
            get
            {
                Dictionary<int, LegacyComponentSerializer> result = new Dictionary<int, LegacyComponentSerializer>();
                return result;
            }
        }
        /// <summary>
        /// No V4 serializers are registered.
        /// </summary>
        public override Dictionary<int, LegacyComponentSerializer> SerializersV4
        {
            get
            {
                Dictionary<int, LegacyComponentSerializer> result = new Dictionary<int, LegacyComponentSerializer>();
                return result;
            }
        }

        /// <summary>
        /// No V85 frame recorders are registered.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85
        {
            get
            {
                Dictionary<Type, IComponentSerializer> result = new Dictionary<Type, IComponentSerializer>();
                return result;
            }
        }

        /// <summary>
        /// No V82 frame recorders are registered.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82
        {
            get
            {
                Dictionary<Type, IComponentSerializer> result = new Dictionary<Type, IComponentSerializer>();
                return result;
            }
        }

        /// <summary>
        /// No V81 frame recorders are registered.
        /// </summary>
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81
        {
            get
            {
                Dictionary<Type, IComponentSerializer> result = new Dictionary<Type, IComponentSerializer>();
                return result;
            }
        }
    } 

}
