/*
 * Supplies the legacy plugin framework with serializer and recorder tables for built-in Unity
 * components. Type-keyed tables cover the current format and frame recording, and integer-keyed
 * tables cover the older format versions V4 to V7. Each entry pairs a Unity component type with
 * the object that handles it, and the V-numbered properties answer the framework's per-version
 * lookups. Every getter builds a new dictionary with new handler instances on each read, so a
 * caller that changes a returned dictionary does not affect later reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.Assets.Utils;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio
{
    public class UnitySerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Priority value reported to the framework, which decides how it ranks plugins.
        /// </summary>
        public override float Priority
        {
            get { return 1; }
        }

        //=========================================================================

        //          ASSETS

        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                // Transform uses the global variant, while RectTransform, a subclass of Transform,
                // has its own entry with its own serializer.
                return new Dictionary<Type, IComponentSerializer>()
                {
                            { typeof(RectTransform), new RectTransformSerializer() },
                            { typeof(Transform), new TransformGlobalSerializer() },
                            { typeof(MeshFilter), new MeshFilterSerializer() },
                            { typeof(MeshRenderer), new MeshRendererSerializer() },
                            { typeof(LODGroup), new LODGroupSerializer() },
                            { typeof(Collider), new ColliderSerializer() },
                            { typeof(Rigidbody), new RigidbodySerializer() },
                            { typeof(Canvas), new CanvasSerializer() },
                            { typeof(UnityEngine.UI.Text), new TextSerializer() },
                            { typeof(UnityEngine.UI.RawImage), new RawImageSerializer() },
                            { typeof(UnityEngine.UI.Button), new ButtonSerializer() },
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> GlobalRecorders
        {
            get
            {
                // No global recorders for these components; the framework receives an empty table.
                return new Dictionary<Type, IComponentSerializer>()
                {
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                // This table frame-records only RectTransform; recording of plain Transform is in
                // FrameRecordersV85.
                return new Dictionary<Type, IComponentSerializer>()
                {
                            { typeof(RectTransform), new RectTransformRecorder() },
                };
            }
        }

        //=========================================================================

        //          ASSETS V7

        public override Dictionary<int, LegacyComponentSerializer> SerializersV7
        {
            get
            {
                // Keys are this version's integer ids, and each LegacyComponentSerializer wraps a
                // V7 serializer together with the Unity type it handles. V7 adds the UI ids 24 to
                // 27 to the shared ids 0 to 3, and the V7 MeshSerializer handles MeshFilter.
                return new Dictionary<int, LegacyComponentSerializer>()
                {
                    { 0, new LegacyComponentSerializer(new SerializerV7.MeshSerializer(), typeof(MeshFilter)) },
                    { 1, new LegacyComponentSerializer(new SerializerV7.MeshRendererSerializer(), typeof(MeshRenderer)) },
                    { 2, new LegacyComponentSerializer(new SerializerV7.ColliderSerializer(), typeof(Collider)) },
                    { 3, new LegacyComponentSerializer(new SerializerV7.LODGroupSerializer(), typeof(LODGroup)) },
                    { 24, new LegacyComponentSerializer(new SerializerV7.RectTransformSerializer(), typeof(RectTransform)) },
                    { 25, new LegacyComponentSerializer(new SerializerV7.CanvasSerializer(), typeof(Canvas)) },
                    { 26, new LegacyComponentSerializer(new SerializerV7.TextSerializer(), typeof(UnityEngine.UI.Text)) },
                    { 27, new LegacyComponentSerializer(new SerializerV7.RawImageSerializer(), typeof(UnityEngine.UI.RawImage)) },
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV6
        {
            get
            {
                // V6 maps ids 0 to 3 to the same four component types as V7, with no UI entries;
                // V5 and V4 below repeat this shape, each with its own version's serializers.
                return new Dictionary<int, LegacyComponentSerializer>()
                {
                    { 0, new LegacyComponentSerializer(new SerializerV6.MeshSerializer(), typeof(MeshFilter)) },
                    { 1, new LegacyComponentSerializer(new SerializerV6.MeshRendererSerializer(), typeof(MeshRenderer)) },
                    { 2, new LegacyComponentSerializer(new SerializerV6.ColliderSerializer(), typeof(Collider)) },
                    { 3, new LegacyComponentSerializer(new SerializerV6.LODGroupSerializer(), typeof(LODGroup)) },
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV5
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>()
                {
                    { 0, new LegacyComponentSerializer(new SerializerV5.MeshSerializer(), typeof(MeshFilter)) },
                    { 1, new LegacyComponentSerializer(new SerializerV5.MeshRendererSerializer(), typeof(MeshRenderer)) },
                    { 2, new LegacyComponentSerializer(new SerializerV5.ColliderSerializer(), typeof(Collider)) },
                    { 3, new LegacyComponentSerializer(new SerializerV5.LODGroupSerializer(), typeof(LODGroup)) },
                };
            }
        }

        public override Dictionary<int, LegacyComponentSerializer> SerializersV4
        {
            get
            {
                return new Dictionary<int, LegacyComponentSerializer>()
                {
                    { 0, new LegacyComponentSerializer(new SerializerV4.MeshSerializer(), typeof(MeshFilter)) },
                    { 1, new LegacyComponentSerializer(new SerializerV4.MeshRendererSerializer(), typeof(MeshRenderer)) },
                    { 2, new LegacyComponentSerializer(new SerializerV4.ColliderSerializer(), typeof(Collider)) },
                    { 3, new LegacyComponentSerializer(new SerializerV4.LODGroupSerializer(), typeof(LODGroup)) },
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV85
        {
            get
            {
                // The V85 frame recorder table covers only Transform.
                return new Dictionary<Type, IComponentSerializer>()
                {
                    { typeof(Transform), new TransformRecorder() },
                };
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecordersV82
        {
            get
            {
                // No frame recorders for V82; an empty table, the same as V81 below.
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
