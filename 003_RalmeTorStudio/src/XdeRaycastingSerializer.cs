/*
 * Adds nothing to plugin serialization. Each of the three overridden properties returns a new,
 * empty dictionary on every read, so no component serializers, global recorders or frame recorders
 * come from this plugin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Tools;

namespace RalmeTor.Studio
{
    public class XdeRaycastingSerializer : PluginSerializer
    {
        public override Dictionary<Type, IComponentSerializer> Serializers
        {
            get
            {
                // Each read returns a fresh instance, so a caller that adds entries changes only
                // its own dictionary.
                return new Dictionary<Type, IComponentSerializer>() ;
            }
        }
        public override Dictionary<Type, IComponentSerializer> GlobalRecorders
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>();
            }
        }

        public override Dictionary<Type, IComponentSerializer> FrameRecorders
        {
            get
            {
                return new Dictionary<Type, IComponentSerializer>();
            }
        }
    }
}
