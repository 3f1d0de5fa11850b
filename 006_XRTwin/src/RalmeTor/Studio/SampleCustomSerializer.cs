using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Studio
{
  /// <summary>
  /// Registers one serializer for each of three roles: scene persistence, a global recorder, and a
  /// per-frame recorder. Each role writes a different field set of the same component.
  /// </summary>
  public class SampleCustomSerializer : PluginSerializer
  {
    public override Dictionary<Type, SerializerV8.IComponentSerializer> Serializers
    {
      get {
        Dictionary<Type, SerializerV8.IComponentSerializer> dico = new Dictionary<Type, SerializerV8.IComponentSerializer>();
        dico.Add(typeof(CustomComponent), new CustomComponentSerializer());
        dico.Add(typeof(CustomSingleton), new CustomSingletonSerializer());
        return dico;
      }
    }

    /// <summary>
    /// A recorder listed here sends recordId; the shown code does not say when it is called.
    /// </summary>
    public override Dictionary<Type, SerializerV8.IComponentSerializer> GlobalRecorders {
      get {
        Dictionary<Type, SerializerV8.IComponentSerializer> dico = new Dictionary<Type, SerializerV8.IComponentSerializer>();
        dico.Add(typeof(CustomSingleton), new CustomSingletonRecorder());
        return dico;
      }
    }

    /// <summary>
    /// The frame recorders send only state that changes: the CustomComponent color, and the
    /// singleton's frameId.
    /// </summary>
    public override Dictionary<Type, SerializerV8.IComponentSerializer> FrameRecorders {
      get {
        Dictionary<Type, SerializerV8.IComponentSerializer> dico = new Dictionary<Type, SerializerV8.IComponentSerializer>();
        dico.Add(typeof(CustomComponent), new CustomComponentRecorder());
        dico.Add(typeof(CustomSingleton), new CustomFrameSingletonRecorder());
        return dico;
      }
    }

  }


  /// <summary>
	/// Component serializers : for each type of custom component, you must create a serializer, to store its value to scenegraph persistence
	/// The replay for instance will require for the same serializer to recreate instances for each gameobject, and serializers are required to recreate instances
	/// of your components for instance.
	///
	/// Likewise, recorders used the same serializers to serialize your components which will be sent over network, and the deserialize process is used
	/// by remote clients to recreate your components remotely and synchronize their state locally.
	/// </summary>
				public class CustomComponentSerializer : SerializerV8.ComponentSerializer<CustomComponent>
	{
    /// <summary>
    /// Kept as a separate version from the recorders, since the scene format and the network format
    /// are independent of each other.
    /// </summary>
    private static int version = 0;

		/// <summary>
		/// Once you have defined your Message Pack and created your serializers, you have to check that you properly
		/// serialize all fields which are needed by your own solution.
		///
		/// These serializers are a template that defines all fields that our own application needs
		///
		/// </summary>
		public override int Size(CustomComponent value)
    {
      int size = 0;
      // The header counts 6 elements: version, int, float, string, bool and color. showMesh and
      // colorValue are not stored.
      size += xsm.serialization.msgpack.xsm_headers.headerSize3(6);       // store array of size 6
      size += xde_types.xde_int.size(ref version);                        // version
      size += xde_types.xde_int.size(ref value.intParam);
      size += xde_types.xde_float.size(ref value.floatParam);
      size += xde_types.xde_string.size(ref value.stringParam);
      size += xde_types.xde_bool.size(ref value.boolParam);
      size += SerializerV8.ColorSerializer.Size(value.colorParam);
      return size;
    }

    public override int Serialize(byte[] dest, CustomComponent value, int offset)
    {
      int origin = offset;

      // Save array of size 6
      offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 6, offset);

      // Save version
      offset += xde_types.xde_int.serialize(dest, version, offset);

      // Save content
      offset += xde_types.xde_int.serialize(dest, value.intParam, offset);
      offset += xde_types.xde_float.serialize(dest, value.floatParam, offset);
      offset += xde_types.xde_string.serialize(dest, value.stringParam, offset);
      offset += xde_types.xde_bool.serialize(dest, value.boolParam, offset);
      offset += SerializerV8.ColorSerializer.Serialize(dest, value.colorParam, offset);

      return offset - origin;
    }
    /// <summary>
    /// Returns 0, meaning no bytes are consumed after base.Create. Any deserialization code added
    /// here would have to return its byte count instead.
    /// </summary>
    public override int Create(byte[] src, GameObject value, int offset)
    {
      base.Create(src, value, offset);
      return 0; // your deserialization code here
    }

    public override int Deserialize(byte[] src, CustomComponent value, int offset)
    {
      int origin = offset;

      // Size
      int size = 0;
      offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

      // Version
      int version = 0;
      // If the version is unknown, only the header and version bytes count toward the returned
      // size. The component keeps its current values.
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Deserialize data
      if (version == 0) offset += DeserializeV0(src, value, offset);
      else Debug.LogError("Cannot deserialize CustomComponent : version " + version + " not supported");

      return offset - origin;
    }
    /// <summary>
    /// Reads the fields in the same order Serialize writes them. Changing the order in one requires
    /// changing it in the other.
    /// </summary>
    static int DeserializeV0(byte[] src, CustomComponent value, int offset)
    {
      int origin = offset;
      // Content
      offset += xde_types.xde_int.deserialize(src, ref value.intParam, offset);
      offset += xde_types.xde_float.deserialize(src, ref value.floatParam, offset);
      offset += xde_types.xde_string.deserialize(src, ref value.stringParam, offset);
      offset += xde_types.xde_bool.deserialize(src, ref value.boolParam, offset);
      offset += SerializerV8.ColorSerializer.Deserialize(src, ref value.colorParam, offset);
      return offset - origin;
    }
  }

	public class CustomSingletonSerializer : SerializerV8.ComponentSerializer<CustomSingleton>
	{
    private static int version = 0;

    /// <summary>
		/// This function is used to check if there exist a single instance of your custom component type.
		/// If the plugin customSingleton is denied, then the first instance in the scene is dropped and serialization would not
		/// proceed.
		/// </summary>
		public override bool IsSingleton()
    {
      return true;
    }

    public override int Size(CustomSingleton value)
    {
      int size = 0;
      // Only sceneName is stored here. frameId and recordId are carried by the recorders instead.
      size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);      // store array of size 2        version + sceneName
      size += xde_types.xde_int.size(ref version);                       // version
      size += xde_types.xde_string.size(ref value.sceneName);

      return size;
    }
    /// <summary>
    /// The serialize function is called upon serialization of the scenegraph on persistent memory for instance (both within studio an realtime applications)
    /// </summary>
    public override int Serialize(byte[] dest, CustomSingleton value, int offset)
    {
      int origin = offset;

      // Save array of size 2
      offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);

      // Save version
      offset += xde_types.xde_int.serialize(dest, version, offset);

      // Save content
      offset += xde_types.xde_string.serialize(dest, value.sceneName, offset);
      return offset - origin;
    }

    /// <summary>
    /// The Deserialize function is called by the loader for your serializer to fill in an existing game object (a prefab of a certain type).s
    /// For some deserialization processes, the Create function will be called before.
    /// </summary>
    public override int Deserialize(byte[] src, CustomSingleton value, int offset)
    {
      int origin = offset;

      // Size
      int size = 0;
      offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

      // Version
      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Deserialize data
      if (version == 0) offset += DeserializeV0(src, value, offset);
      else Debug.LogError("Cannot deserialize CustomSingleton : version " + version + " not supported");

      return offset - origin;
    }

    /// <summary>
    /// Child method : called by Deserialize for version 0
    /// </summary>
    static int DeserializeV0(byte[] src, CustomSingleton value, int offset)
    {
      int origin = offset;
      // Content
      offset += xde_types.xde_string.deserialize(src, ref value.sceneName, offset);
      return offset - origin;
    }
  }

	/// <summary>
	/// The client-side recorders are a set of syncrhonization tools that are used to push in ring buffers, and polled by consumer threads
	/// which send on network each component's update.
	///
	/// On the receiver side, a thread is used to deserialize packages directly on the unity main thread
	/// </summary>
	public class CustomComponentRecorder : SerializerV8.ComponentSerializer<CustomComponent>
  {
    /// <summary>
    /// This format is independent of CustomComponentSerializer. It carries only version +
    /// colorValue.
    /// </summary>
    private static int version = 0;

    /// <summary>
    /// 	Once you have defined your Message Pack and created your serializers, you have to check that you properly
    /// 	serialize all fields which are needed by your own solution.
    ///
    /// 	These serializers are a template that defines all fields that our own application needs
    /// </summary>
    public override int Size(CustomComponent value)
    {
      int size = 0;
      size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);       // store array of size 2           version + color
      size += xde_types.xde_int.size(ref version);                        // version
      size += SerializerV8.ColorSerializer.Size(value.colorValue);

      return size;
    }

    public override int Serialize(byte[] dest, CustomComponent value, int offset)
    {
      int origin = offset;

      // Save array of size 2
      offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);

      // Save version
      offset += xde_types.xde_int.serialize(dest, version, offset);

      // Save content
      offset += SerializerV8.ColorSerializer.Serialize(dest, value.colorValue, offset);

      return offset - origin;
    }

    public override int Deserialize(byte[] src, CustomComponent value, int offset)
    {
      int origin = offset;

      // Size
      int size = 0;
      offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

      // Version
      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Deserialize data
      if (version == 0) offset += DeserializeV0(src, value, offset);
      else Debug.LogError("Cannot deserialize CustomComponent : version " + version + " not supported");

      return offset - origin;
    }
    static int DeserializeV0(byte[] src, CustomComponent value, int offset)
    {
      int origin = offset;
      // Content
      offset += SerializerV8.ColorSerializer.Deserialize(src, ref value.colorValue, offset);
      return offset - origin;
    }
  }

  public class CustomFrameSingletonRecorder : SerializerV8.ComponentSerializer<CustomSingleton>
  {
    private static int version = 0;

    public override bool IsSingleton()
    {
      return true;
    }

    public override int Size(CustomSingleton value)
    {
      int size = 0;
      // The int is cast to uint32 for the wire, so a negative frameId is sent as a large unsigned
      // value.
      uint frameId = (uint) value.frameId;
      size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);       // store array of size 2        version + frameId
      size += xde_types.xde_int.size(ref version);                        // version
      size += xde_types.xde_uint32.size(ref frameId);

      return size;
    }
    /// <summary>
    /// The serialize function is called upon serialization of the scenegraph on persistent memory for instance (both within studio an realtime applications)
    /// </summary>
    public override int Serialize(byte[] dest, CustomSingleton value, int offset)
    {
      int origin = offset;

      // Save array of size 2
      offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);

      // Save version
      offset += xde_types.xde_int.serialize(dest, version, offset);

      // Save content
      offset += xde_types.xde_uint32.serialize(dest, (uint)value.frameId, offset);// uint32

      return offset - origin;
    }

    /// <summary>
    /// The Deserialize function is called by the loader for your serializer to fill in an existing game object (a prefab of a certain type).s
    /// For some deserialization processes, the Create function will be called before.
    /// </summary>
    public override int Deserialize(byte[] src, CustomSingleton value, int offset)
    {
      int origin = offset;

      // Size
      int size = 0;
      offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

      // Version
      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Deserialize data
      if (version == 0) offset += DeserializeV0(src, value, offset);
      else Debug.LogError("Cannot deserialize CustomSingleton : version " + version + " not supported");

      return offset - origin;
    }

    /// <summary>
    /// Child method : called by Deserialize for version 0
    /// </summary>
    static int DeserializeV0(byte[] src, CustomSingleton value, int offset)
    {
      int origin = offset;
      // Content
      uint frameId = 0;
      offset += xde_types.xde_uint32.deserialize(src, ref frameId, offset);
      // The value is cast back to int. Values above int.MaxValue become negative, which mirrors
      // the cast in Serialize.
      value.frameId = (int)frameId;
      return offset - origin;
    }
  }

  public class CustomSingletonRecorder : SerializerV8.ComponentSerializer<CustomSingleton>
  {
    private static int version = 0;

    public override bool IsSingleton()
    {
      return true;
    }

    /// <summary>
    /// recordId is sent only by this global recorder, not with every frame.
    /// </summary>
    public override int Size(CustomSingleton value)
    {
      int size = 0;
      size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);       // store array of size 2        version + recordId
      size += xde_types.xde_int.size(ref version);                        // version
      size += xde_types.xde_string.size(ref value.recordId);
      return size;
    }
    /// <summary>
    /// The serialize function is called upon serialization of the scenegraph on persistent memory for instance (both within studio an realtime applications)
    /// </summary>
    public override int Serialize(byte[] dest, CustomSingleton value, int offset)
    {
      int origin = offset;

      // Save array of size 2
      offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);

      // Save version
      offset += xde_types.xde_int.serialize(dest, version, offset);

      // Save content
      offset += xde_types.xde_string.serialize(dest, value.recordId, offset);
      return offset - origin;
    }

    /// <summary>
    /// The Deserialize function is called by the loader for your serializer to fill in an existing game object (a prefab of a certain type).s
    /// For some deserialization processes, the Create function will be called before.
    /// </summary>
    public override int Deserialize(byte[] src, CustomSingleton value, int offset)
    {
      int origin = offset;

      // Size
      int size = 0;
      offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

      // Version
      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Deserialize data
      if (version == 0) offset += DeserializeV0(src, value, offset);
      else Debug.LogError("Cannot deserialize CustomSingleton : version " + version + " not supported");

      return offset - origin;
    }

    /// <summary>
    /// Child method : called by Deserialize for version 0
    /// </summary>
    static int DeserializeV0(byte[] src, CustomSingleton value, int offset)
    {
      int origin = offset;
      // Content
      offset += xde_types.xde_string.deserialize(src, ref value.recordId, offset);
      return offset - origin;
    }
  }
}
