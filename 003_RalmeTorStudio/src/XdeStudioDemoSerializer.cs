/*
 * Declares which demo components this legacy-capable plugin serializer handles. It supplies V8
 * serializers keyed by component type, a PlayerManager global recorder, a ZedRecorder frame
 * recorder, and legacy V7 and V6 serializers keyed by integer ids. Every getter builds a new
 * dictionary with new serializer instances on each read, so the tables share no state and no Add
 * call meets a duplicate key. The V5, V4 and frame-recorder V8x tables are empty, so this plugin
 * contributes nothing to them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Tools;

namespace RalmeTor.Studio
{
    public class XdeStudioDemoSerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// The getter returns a constant, so this plugin's priority cannot change at runtime.
        /// </summary>
        public override float Priority
        {
            get
            {
                return 2.9f;
            }
        }

        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                Dictionary<Type, IComponentSerializer> ret = new Dictionary<Type, IComponentSerializer>();
                //XdeStudioDemo-Mocap
                ret.Add(typeof(EnvironmentSingleton), new RalmeTor.Studio.SerializerV8.EnvironmentSingletonSerializer());
                // Each entry pairs a component type with the V8 serializer used for it, and each
                // listed type gets exactly one serializer.
                ret.Add(typeof(CameraOpenGLGenerator), new RalmeTor.Studio.SerializerV8.CameraOpenGLGeneratorSerializer());
                ret.Add(typeof(XdeManipulatorComplement), new RalmeTor.Studio.SerializerV8.XdeManipulatorComplementSerializer());
                ret.Add(typeof(XdeXRInputVelocityManipulator), new RalmeTor.Studio.SerializerV8.XdeSteamVrVelocityManipulatorSerializer());
                ret.Add(typeof(XdeAsbTrajectoryReader), new RalmeTor.Studio.SerializerV8.XdeAsbTrajectoryReaderSerializer());
                return ret;
            }
        }
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders
        {
            get
            {
                Dictionary<Type, IComponentSerializer> ret = new Dictionary<Type, IComponentSerializer>();


                ret.Add(typeof(PlayerManager), new PlayerManagerSerializer());
                return ret;
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                Dictionary<Type, IComponentSerializer> ret = new Dictionary<Type, IComponentSerializer>();
                // ZedRecorder is the only component registered for per-frame recording here.
                ret.Add(typeof(ZedRecorder), new ZedRecorderRecorder());
                return ret;
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV7
        {
            get
            {
                Dictionary<int, LegacyComponentSerializer> ret = new Dictionary<int, LegacyComponentSerializer>();
        
                // Each integer key maps to a V7 serializer bundled with the component type it
                // applies to. For example, key 80 pairs the V7 CameraPopupGenerationSerializer
                // with CameraOpenGLGenerator.
                ret.Add(80, new LegacyComponentSerializer(new RalmeTor.Studio.SerializerV7.CameraPopupGenerationSerializer(), typeof(CameraOpenGLGenerator)));
                ret.Add(83, new LegacyComponentSerializer(new RalmeTor.Studio.SerializerV7.XdeManipulatorComplementSerializer(), typeof(XdeManipulatorComplement)));
                ret.Add(89, new LegacyComponentSerializer(new RalmeTor.Studio.SerializerV7.XdeSteamVrVelocityManipulatorSerializer(), typeof(XdeXRInputVelocityManipulator)));
                ret.Add(96, new LegacyComponentSerializer(new RalmeTor.Studio.SerializerV7.EnvironmentSingletonSerializer(), typeof(EnvironmentSingleton)));

                return ret;
            }
        }
        public override Dictionary<int, LegacyComponentSerializer> SerializersV6
        {
            get
            {
                Dictionary<int, LegacyComponentSerializer> ret = new Dictionary<int, LegacyComponentSerializer>();
        
                // V6 defines only key 80, which is tied to CameraOpenGLGenerator as in V7 but uses
                // the V6 serializer.
                ret.Add(80, new LegacyComponentSerializer(new RalmeTor.Studio.SerializerV6.CameraPopupGenerationSerializer(), typeof(CameraOpenGLGenerator)));
            
                return ret;
            }
        }
        public override Dictionary<int, LegacyComponentSerializer> SerializersV5
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>();
            }
        }
        public override Dictionary<int, LegacyComponentSerializer> SerializersV4
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>();
            }
        }


        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>();
            }
        }
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>();
            }
        }
        public override Dictionary<Type, IComponentSerializer> FrameRecordersV81
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>();
            }
        }
    }
}
