/*
 * Registers this plugin's component serializers with a priority of 2.5, mapping each component
 * type, AsbImage among them, to the serializer that handles it; the global and frame recorder maps
 * are empty.
 */
using System;
using System.Collections.Generic;
using RalmeTor.IOController;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;
using xsm;

namespace XRTwin
{
	public class CustomSerializer : PluginSerializer 
	{
    	public override float Priority => 2.5f;

		/// <summary>
		/// Each read of this property builds a new dictionary and new serializer instances.
		/// </summary>
		public override Dictionary<Type, IComponentSerializer> Serializers => new Dictionary<Type, IComponentSerializer>
		{
			{typeof(AsbImage), new AsbImageSerializer()},
			{typeof(AsbAudio), new AsbAudioSerializer()},
			{typeof(AsbVideo), new AsbVideoSerializer()},
			{typeof(XRTwin.Settings.SettingsController), new SettingsSerializer()},
			{typeof(cysario.unity.combinedmesh.OptimizedCombinedMesh), new OptimizedCombinedMeshSerializer()},
		};

		public override Dictionary<Type, IComponentSerializer> GlobalRecorders => new Dictionary<Type, IComponentSerializer>
		{
		};

		public override Dictionary<Type, IComponentSerializer> FrameRecorders => new Dictionary<Type, IComponentSerializer>
		{
		};
	}
}
