using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
  /// <summary>
  /// PhysX's MeshCollider has only one inspector parameter : the mesh. But when this mesh is displayed in inspector the parameter cannot (logically) be set.
  /// 
  /// In Xde, the user may user this collider without mesh. The serializer that is effectively used is the one that does nothing but call the Create method.
  /// XdeMeshCollider is a MonoBehavior without the parameters that can be modified in the inspector. It's an empty component but must stay in the scene when playing 
  /// since the Create function has to be called. It cannot be destroyed too early because in this case the serializer won't be found and XdeMeshCollider won't be
  /// instanciated.
  /// </summary>

  public class EmptyXdeMeshColliderSerializer : SerializerV8.ComponentSerializer<Core.XdeMeshCollider>
  {
    /// <summary>
    /// Writes nothing, so the mesh collider takes no bytes in the stream.
    /// </summary>
    public override int Size(Core.XdeMeshCollider comp)
    {
      return 0;
    }

    public override int Serialize(byte[] dest, Core.XdeMeshCollider comp, int offset)
    {
      return 0;
    }

    /// <summary>
    /// The stream holds nothing to read, so this returns 0 bytes consumed; the component exists
    /// only so that Create runs and calls Reset.
    /// </summary>
    public override int Create(byte[] src, GameObject value, int offset)
    {
      base.Create(src, value, offset);
      value.GetComponent<Core.XdeMeshCollider>().Reset();
      return 0;
    }

    public override int Deserialize(byte[] src, Core.XdeMeshCollider value, int offset)
    {
      return 0;
    }
  }

  /// <summary>
  /// Full mesh-collider settings: body ID, dilation and six mesh-cleanup flags.
  /// </summary>
  public class XdeMeshColliderSerializer : SerializerV8.ComponentSerializer<Core.XdeMeshCollider>
  {
    static int version = 0;

    public override int Size(Core.XdeMeshCollider comp)
    {
      int ms_size = 0;
      ms_size += xde_types.xde_int.size(ref version);
      int goID = comp.Body != null ? comp.Body.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref goID);
      ms_size += xde_types.xde_double.size(ref comp.dilation);
      ms_size += xde_types.xde_bool.size(ref comp.removeDuplicatedTriangles);
      ms_size += xde_types.xde_bool.size(ref comp.removeDuplicatedVertices);
      ms_size += xde_types.xde_bool.size(ref comp.removeFlatTriangles);
      ms_size += xde_types.xde_bool.size(ref comp.removeIsolatedVertices);
      ms_size += xde_types.xde_bool.size(ref comp.removeZeroLengthEdges);
      ms_size += xde_types.xde_bool.size(ref comp.watertightOptimization);
      double _unityContactOffset = 0; // Unity contactOffset do not exist anymore
      ms_size += xde_types.xde_double.size(ref _unityContactOffset);

      return ms_size;
    }

    public override int Serialize(byte[] dest, Core.XdeMeshCollider comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      int goID = comp.Body != null ? comp.Body.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, goID, offset);
      offset += xde_types.xde_double.serialize(dest, comp.dilation, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.removeDuplicatedTriangles, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.removeDuplicatedVertices, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.removeFlatTriangles, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.removeIsolatedVertices, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.removeZeroLengthEdges, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.watertightOptimization, offset);
      // Version 0 ends with the former Unity contactOffset, written as 0 for DeserializeV0.
      offset += xde_types.xde_double.serialize(dest, 0.0, offset);

      return offset - tStart;
    }




    public override int Deserialize(byte[] src, Core.XdeMeshCollider comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdeMeshCollider : version " + version + " not supported");

      return offset - tStart;
    }

    /// <summary>
    /// Reset runs first so that any field not stored in the stream falls back to its defaults
    /// before the stored values are read.
    /// </summary>
    static int DeserializeV0(byte[] src, Core.XdeMeshCollider comp, int offset)
    {
      int tStart = offset;

      comp.Reset();

      // The body ID is consumed but not applied to the component.
      int goID = 0;
      offset += xde_types.xde_int.deserialize(src, ref goID, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.dilation, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedTriangles, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedVertices, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.removeFlatTriangles, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.removeIsolatedVertices, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.removeZeroLengthEdges, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.watertightOptimization, offset);
      // Version 0 ends with a trailing double, which Serialize writes as 0.
      double _unityContactOffset = 0; // Unity contactOffset do not exist anymore
      offset += xde_types.xde_double.deserialize(src, ref _unityContactOffset, offset);

      return offset - tStart;
    }
  }
}
