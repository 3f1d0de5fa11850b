/*
 * Stores an environment singleton's template id as a versioned record: a version int followed by
 * TemplateId. Serialize returns the bytes it wrote, and Deserialize reads the version and decodes
 * the id only for version 0.
 */
namespace RalmeTor.Studio.SerializerV7
{
	public class EnvironmentSingletonSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Studio.EnvironmentSingleton>
	{
		static int version = 0;

		public override int Size(RalmeTor.Studio.EnvironmentSingleton env)
		{
			int size = 0;

			size += xde_types.xde_int.size(ref version);
			int id = env.TemplateId;
			size += xde_types.xde_int.size(ref id);

			return size;
		}

		public override int Serialize(byte[] dest, RalmeTor.Studio.EnvironmentSingleton env, int offset)
		{
			int start = offset;

			offset += xde_types.xde_int.serialize(dest, version, offset);
			offset += xde_types.xde_int.serialize(dest, env.TemplateId, offset);

			return offset - start;
		}

		/// <summary>
		/// For any other version an error is logged, TemplateId is left untouched and only the
		/// version int's bytes are counted in the result.
		/// </summary>
		public override int Deserialize(byte[] src, EnvironmentSingleton env, int offset)
		{
			int offsetStart = offset;

			int envVersion = 0;
			offset += xde_types.xde_int.deserialize(src, ref envVersion, offset);

			if (envVersion == 0)
			{
				offset += DeserializeV0(src, env, offset);
			}
			else
			{
				UnityEngine.Debug.LogError("Cannot deserialize EnvironmentSingleton : version " + envVersion + " not supported");
			}

			return offset - offsetStart;
		}

		private static int DeserializeV0(byte[] src, EnvironmentSingleton env, int offset)
		{
			int offsetStart = offset;

			int id = 0;
			offset += xde_types.xde_int.deserialize(src, ref id, offset);
			// The id is read into a local and then assigned, because TemplateId is a property and
			// a property cannot be passed by ref.
			env.TemplateId = id;

			return offset - offsetStart;
		}

	}

}
