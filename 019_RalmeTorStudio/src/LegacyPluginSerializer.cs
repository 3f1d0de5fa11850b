using System.Collections.Generic;
using UnityEngine;


namespace RalmeTor.Studio
{
    /// <summary>
    /// This Dictionnary now contains only Unity release 2021.3.12.f1 handled serializer
    /// To handle your plugin legacy serializer, create a new Plugin Serializer inheriting from the current one
    /// Please note that you may need to handle a special set of serializer to go from one Unity version to another
    /// please you xbf version number with ApplicationVersion to finc your legacy serializer
    /// </summary>
    public abstract class LegacyPluginSerializer : PluginSerializer
    {
        /// <summary>
        /// These dictionaries is only used by when converting older xbf V8 archive
        /// version. When encountering a serializer defined is this list, you must create
        /// a new serializer where you will implement the conversion method.
        /// </summary>
        public abstract Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV4 { get; }
        /// <summary>
        /// These dictionaries is only used by when converting older xbf V8 archive
        /// version. When encountering a serializer defined is this list, you must create
        /// a new serializer where you will implement the conversion method.
        /// </summary>
        public abstract Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV5 { get; }
        /// <summary>
        /// These dictionaries is only used by when converting older xbf V8 archive
        /// version. When encountering a serializer defined is this list, you must create
        /// a new serializer where you will implement the conversion method.
        /// </summary>
        public abstract Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV6 { get; }
        /// <summary>
        /// These dictionaries is only used by when converting older xbf V8 archive
        /// version. When encountering a serializer defined is this list, you must create
        /// a new serializer where you will implement the conversion method.
        /// </summary>
        public abstract Dictionary<int, SerializerV8.LegacyComponentSerializer> SerializersV7 { get; }



        /// <summary>
        /// This Dictionary is a part of the rbf archive.
        /// Each list here corresponds to a specific Unity Version
        /// </summary>
        public abstract Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameRecordersV81 { get; }

        /// <summary>
        /// This Dictionary is a part of the rbf archive.
        /// Each list here corresponds to a specific Unity Version
        /// </summary>
        public abstract Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameRecordersV82 { get; }

        /// <summary>
        /// This Dictionary is a part of the rbf archive.
        /// Each list here corresponds to a specific Unity Version
        /// </summary>
        public abstract Dictionary<System.Type, SerializerV8.IComponentSerializer> FrameRecordersV85 { get; }
    }
}
