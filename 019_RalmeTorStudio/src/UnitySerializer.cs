/*
 * Supplies serializers for built-in Unity engine and UI components in each save-file format.
 * Current-format tables key serializers by component Type. Legacy tables for versions 4 to 7 key
 * them by integer ids from that version's own ComponentId enum, and each wraps the old serializer
 * with the Type it loads into. Every getter builds a new dictionary with new serializer objects on
 * each read. Version 7 adds the UI components, versions 4 to 6 cover only mesh, renderer, collider
 * and LOD group, and Button, Rigidbody and Transform have no legacy data serializer here.
 */
using System;
using System.Collections.Generic;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Holds no state. Priority returns a fixed 1.0 and is the only non-table override, which
    /// OctopclSerializer does not override at all.
    /// </summary>
    public class UnitySerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Get serializers priority when selecting file version.
        /// </summary>
        public override float Priority { get { return 1.0f; } }

        /// <summary>
        /// Plugin data serializers.
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> Serializers
        {
            // Built anew on every read; the eleven entries below each get their own serializer
            // object, and a repeated type key would make Add throw.
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                    // Unity components :
                    serializers.Add(typeof(UnityEngine.RectTransform), new SerializerV8.RectTransformSerializer());
                    // Unity's RectTransform derives from Transform, yet the two are separate keys
                    // with different serializers. A Dictionary<Type,…> lookup matches only the
                    // exact Type, so an exact-type lookup for a RectTransform never lands on the
                    // Transform entry.
                    serializers.Add(typeof(UnityEngine.Transform), new SerializerV8.TransformGlobalSerializer());
                    serializers.Add(typeof(UnityEngine.MeshFilter), new SerializerV8.MeshFilterSerializer());
                    serializers.Add(typeof(UnityEngine.MeshRenderer), new SerializerV8.MeshRendererSerializer());
                    serializers.Add(typeof(UnityEngine.LODGroup), new SerializerV8.LODGroupSerializer());
                    // Keyed by the Collider base class itself. An exact lookup with a concrete
                    // type such as BoxCollider would miss this entry, so whether derived colliders
                    // are matched depends on how the table is searched.
                    serializers.Add(typeof(UnityEngine.Collider), new SerializerV8.ColliderSerializer());
                    serializers.Add(typeof(UnityEngine.Rigidbody), new SerializerV8.RigidbodySerializer());
                    serializers.Add(typeof(UnityEngine.Canvas), new SerializerV8.CanvasSerializer());
                    serializers.Add(typeof(UnityEngine.UI.Text), new SerializerV8.TextSerializer());
                    serializers.Add(typeof(UnityEngine.UI.RawImage), new SerializerV8.RawImageSerializer());
                    // Button has no entry in any legacy table of this class, so only the
                    // current-format table can handle it.
                    serializers.Add(typeof(UnityEngine.UI.Button), new SerializerV8.ButtonSerializer());
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin global recorders (saved once).
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> GlobalRecorders
        {
            // Empty table: no Unity component is saved once as global data.
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin frame recorders.
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> FrameRecorders
        {
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                    // Only RectTransform is recorded per frame in the current format, using a
                    // recorder class separate from its data serializer. Plain Transforms get no
                    // current frame recorder here, unlike the 8.3–8.4 table.
                    serializers.Add(typeof(UnityEngine.RectTransform), new SerializerV8.RectTransformRecorder());
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin data serializers for file version &lt; 8
        /// </summary>
        public override Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV7
        {
            get
            {
                // Each entry pairs an id from SerializerV7.ComponentId with that version's
                // serializer and the current Type the data is restored into. The Mesh id, for
                // example, restores into MeshFilter rather than a type named Mesh.
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
                    // Unity Components :
                    serializers.Add((int)SerializerV7.ComponentId.Mesh, new SerializerV8.LegacyComponentSerializer(new SerializerV7.MeshSerializer(), typeof(UnityEngine.MeshFilter)));
                    serializers.Add((int)SerializerV7.ComponentId.MeshRenderer, new SerializerV8.LegacyComponentSerializer(new SerializerV7.MeshRendererSerializer(), typeof(UnityEngine.MeshRenderer)));
                    serializers.Add((int)SerializerV7.ComponentId.Collider, new SerializerV8.LegacyComponentSerializer(new SerializerV7.ColliderSerializer(), typeof(UnityEngine.Collider)));
                    serializers.Add((int)SerializerV7.ComponentId.LODGroup, new SerializerV8.LegacyComponentSerializer(new SerializerV7.LODGroupSerializer(), typeof(UnityEngine.LODGroup)));
                    // Application UI. :
                    serializers.Add((int)SerializerV7.ComponentId.RectTransform, new SerializerV8.LegacyComponentSerializer(new SerializerV7.RectTransformSerializer(), typeof(UnityEngine.RectTransform)));
                    // Canvas, Text and RawImage, like RectTransform, appear only from version 7
                    // onward; the version 4 to 6 tables have no ids for UI components.
                    serializers.Add((int)SerializerV7.ComponentId.Canvas, new SerializerV8.LegacyComponentSerializer(new SerializerV7.CanvasSerializer(), typeof(UnityEngine.Canvas)));
                    serializers.Add((int)SerializerV7.ComponentId.Text, new SerializerV8.LegacyComponentSerializer(new SerializerV7.TextSerializer(), typeof(UnityEngine.UI.Text)));
                    serializers.Add((int)SerializerV7.ComponentId.RawImage, new SerializerV8.LegacyComponentSerializer(new SerializerV7.RawImageSerializer(), typeof(UnityEngine.UI.RawImage)));
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin data serializers for file version &lt; 8
        /// </summary>
        public override Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV6
        {
            get
            {
                // Versions 6, 5 and 4 cover the same four component kinds, but each table takes
                // its ids and serializer classes from its own version's namespace, so entries must
                // not be copied between tables.
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
                    // Unity components :
                    serializers.Add((int)SerializerV6.ComponentId.Mesh, new SerializerV8.LegacyComponentSerializer(new SerializerV6.MeshSerializer(), typeof(UnityEngine.MeshFilter)));
                    serializers.Add((int)SerializerV6.ComponentId.MeshRenderer, new SerializerV8.LegacyComponentSerializer(new SerializerV6.MeshRendererSerializer(), typeof(UnityEngine.MeshRenderer)));
                    serializers.Add((int)SerializerV6.ComponentId.Collider, new SerializerV8.LegacyComponentSerializer(new SerializerV6.ColliderSerializer(), typeof(UnityEngine.Collider)));
                    serializers.Add((int)SerializerV6.ComponentId.LODGroup, new SerializerV8.LegacyComponentSerializer(new SerializerV6.LODGroupSerializer(), typeof(UnityEngine.LODGroup)));
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin data serializers for file version &lt; 8
        /// </summary>
        public override Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV5
        {
            get
            {
                // Same four kinds as the version 6 table, resolved through SerializerV5 ids and
                // serializers.
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
                    // Unity components :
                    serializers.Add((int)SerializerV5.ComponentId.Mesh, new SerializerV8.LegacyComponentSerializer(new SerializerV5.MeshSerializer(), typeof(UnityEngine.MeshFilter)));
                    serializers.Add((int)SerializerV5.ComponentId.MeshRenderer, new SerializerV8.LegacyComponentSerializer(new SerializerV5.MeshRendererSerializer(), typeof(UnityEngine.MeshRenderer)));
                    serializers.Add((int)SerializerV5.ComponentId.Collider, new SerializerV8.LegacyComponentSerializer(new SerializerV5.ColliderSerializer(), typeof(UnityEngine.Collider)));
                    serializers.Add((int)SerializerV5.ComponentId.LODGroup, new SerializerV8.LegacyComponentSerializer(new SerializerV5.LODGroupSerializer(), typeof(UnityEngine.LODGroup)));
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin data serializers for file version &lt; 8
        /// </summary>
        public override Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV4
        {
            get
            {
                // Oldest supported table; it still maps the Mesh id to MeshFilter, as the newer
                // tables do.
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
                    // Unity components :
                    serializers.Add((int)SerializerV4.ComponentId.Mesh, new SerializerV8.LegacyComponentSerializer(new SerializerV4.MeshSerializer(), typeof(UnityEngine.MeshFilter)));
                    serializers.Add((int)SerializerV4.ComponentId.MeshRenderer, new SerializerV8.LegacyComponentSerializer(new SerializerV4.MeshRendererSerializer(), typeof(UnityEngine.MeshRenderer)));
                    serializers.Add((int)SerializerV4.ComponentId.Collider, new SerializerV8.LegacyComponentSerializer(new SerializerV4.ColliderSerializer(), typeof(UnityEngine.Collider)));
                    serializers.Add((int)SerializerV4.ComponentId.LODGroup, new SerializerV8.LegacyComponentSerializer(new SerializerV4.LODGroupSerializer(), typeof(UnityEngine.LODGroup)));
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin frame recorders for file version &lt; 8.5 &gt;= 8.2 i.e. 8.3, 8.4
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> FrameRecordersV85
        {
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                    // Unity components :
                    serializers.Add(typeof(UnityEngine.Transform), new SerializerV8.TransformRecorder());
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin frame recorders for file version &lt; 8.2 &gt;= 8.1.3
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> FrameRecordersV82
        {
            get
            {
                // Nothing from this plugin is recorded per frame for this range.
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin frame recorders for file version &lt; 8.1.3 &gt;= 8.1
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> FrameRecordersV81
        {
            get
            {
                // Same empty result as the previous getter, built without the empty inner block.
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();

                return serializers;
            }
        }
    }
}
