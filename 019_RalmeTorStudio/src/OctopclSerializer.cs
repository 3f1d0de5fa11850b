/*
 * Registers the serializers for three Octopcl component types with the plugin serialization
 * system. Current-format serializers are keyed by component Type. A single legacy table, for files
 * older than version 8, is keyed by integer component ids. Every getter builds and returns a new
 * dictionary on each read, so a caller that edits one cannot affect a later read. The other tables
 * are left empty, so this plugin adds nothing to them, and it supplies no global or frame
 * recorders in any version.
 */
using System;
using System.Collections.Generic;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Keeps no fields and only overrides table properties of LegacyPluginSerializer, so every
    /// instance returns equal tables.
    /// </summary>
    public class OctopclSerializer : LegacyPluginSerializer
    {
        /// <summary>
        /// Plugin data serializers.
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> Serializers
        {
            // A new dictionary and three new serializer objects are created on every read, so
            // repeated reads never share serializer instances.
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                    // Octopcl Components :
                    serializers.Add(typeof(cysario.unity.OctopclTreeServer), new SerializerV8.OctopclTreeServerSerializer());
                    // Keys are exact Type objects, and Dictionary.Add throws ArgumentException
                    // when the same key is added twice, so each component type may be registered
                    // only once per table.
                    serializers.Add(typeof(cysario.unity.OctopclAppearance), new SerializerV8.OctopclAppearanceSerializer());
                    serializers.Add(typeof(cysario.unity.OctopclTreeCollider), new SerializerV8.OctopclTreeColliderSerializer());
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin global recorders (saved once).
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> GlobalRecorders
        {
            // Empty table: no Octopcl component is saved once as global data.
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
            // Empty table: no Octopcl component is recorded per frame in the current format.
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin data serializers for file version &lt; 8
        /// </summary>
        public override Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV7
        {
            // Old files name components by integer id, so each entry maps an id to an old-format
            // serializer wrapped together with the current component Type it loads into. These ids
            // are offsets from SerializerV7.ComponentId.UnityComponent, not enum members of their
            // own.
            get
            {
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
                    // Octopcl Components :
                    serializers.Add((int)SerializerV7.ComponentId.UnityComponent + 250, new SerializerV8.LegacyComponentSerializer(new SerializerV7.OctopclTreeServerSerializer(), typeof(cysario.unity.OctopclTreeServer)));
                    // The offsets are added out of numeric order (250, 252, 251). Dictionary
                    // lookup does not depend on insertion order, but every id must stay unique or
                    // Add throws.
                    serializers.Add((int)SerializerV7.ComponentId.UnityComponent + 252, new SerializerV8.LegacyComponentSerializer(new SerializerV7.OctopclAppearanceSerializer(), typeof(cysario.unity.OctopclAppearance)));
                    serializers.Add((int)SerializerV7.ComponentId.UnityComponent + 251, new SerializerV8.LegacyComponentSerializer(new SerializerV7.OctopclTreeColliderSerializer(), typeof(cysario.unity.OctopclTreeCollider)));
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin data serializers for file version &lt; 8
        /// </summary>
        public override Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV6
        {
            // Octopcl components have no ids in version 6 and older tables, so this plugin maps
            // none of those files' ids.
            get
            {
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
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
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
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
                Dictionary<int, SerializerV8.LegacyComponentSerializer> serializers = new Dictionary<int, SerializerV8.LegacyComponentSerializer>();
                {
                }

                return serializers;
            }
        }

        /// <summary>
        /// Plugin frame recorders for file version &lt; 8.5 &gt;= 8.2 i.e. 8.3, 8.4
        /// </summary>
        public override Dictionary<Type, SerializerV8.IComponentSerializer> FrameRecordersV85
        {
            // No Octopcl frame recorders exist for this older frame format either.
            get
            {
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();
                {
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
                // Unlike the other getters, this one has no empty inner block, but it likewise
                // returns an empty table.
                Dictionary<Type, SerializerV8.IComponentSerializer> serializers = new Dictionary<Type, SerializerV8.IComponentSerializer>();

                return serializers;
            }
        }
    }
}
