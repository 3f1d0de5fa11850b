/*
 * Stores an XdeWSToGraspManipulator as version 0: the web service getter and the gripper as
 * GameObject instance ids, the gripper pointer string, a counted list of gripper part ids, and the
 * gripper tolerance. Size and Serialize walk these fields identically and write -1 for any missing
 * reference. On load, part ids are mapped to new GameObjects through
 * SceneSerializer.oldUidToNewGO. The getter reference is finally taken from the scene rather than
 * from the stream.
 */
using UnityEngine;

using cysario.unity.math;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;

  public class XdeWSToGraspManipulatorSerializer : SerializerV8.ComponentSerializer<XdeWSToGraspManipulator>
  {
    static int version = 0;

    public override int Size(XdeWSToGraspManipulator comp)
    {
      int ms_size = 0;
      ms_size += xde_types.xde_int.size(ref version);
      int wsGetGoID = comp.webserviceGetter != null ? comp.webserviceGetter.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref wsGetGoID);
      ms_size += xde_types.xde_string.size(ref comp.gripperPointer);
      int gripperGoID = comp.gripper != null ? comp.gripper.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref gripperGoID);
      // The list count is stored before the ids so the reader knows how many ids to read. For
      // example, with two parts of which one is null, the record holds 2 followed by an instance
      // id and -1.
      int gripperPartsCount = comp.gripperParts.Count;
      ms_size += xde_types.xde_int.size(ref gripperPartsCount);
      for (int i = 0; i < gripperPartsCount; ++i)
      {
        int gripperPartsGoID = comp.gripperParts[i] != null ? comp.gripperParts[i].gameObject.GetInstanceID() : -1;
        ms_size += xde_types.xde_int.size(ref gripperPartsGoID);
      }
      ms_size += xde_types.xde_float.size(ref comp.gripperTolerance);

      return ms_size;
    }

    public override int Serialize(byte[] dest, XdeWSToGraspManipulator comp, int offset)
    {
      int tStart = offset;

      offset += xde_types.xde_int.serialize(dest, version, offset);
      int wsGetGoID = comp.webserviceGetter != null ? comp.webserviceGetter.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, wsGetGoID, offset);
      offset += xde_types.xde_string.serialize(dest, comp.gripperPointer, offset);
      int gripperGoID = comp.gripper != null ? comp.gripper.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, gripperGoID, offset);
      
      int gripperPartsCount = comp.gripperParts.Count;
      offset += xde_types.xde_int.serialize(dest, gripperPartsCount, offset);
      for (int i = 0; i < gripperPartsCount; ++i)
      {
        int gripperPartsGoID = comp.gripperParts[i] != null ? comp.gripperParts[i].gameObject.GetInstanceID() : -1;
        offset += xde_types.xde_int.serialize(dest, gripperPartsGoID, offset);
      }
      offset += xde_types.xde_float.serialize(dest, comp.gripperTolerance, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdeWSToGraspManipulator comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      if (version == 0)
        offset += DeserializeV0(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdeWSToGraspManipulator : version " + version + " not supported");

      return offset - tStart;
    }

    static int DeserializeV0(byte[] src, XdeWSToGraspManipulator comp, int offset)
    {
      int tStart = offset;

      offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset);
      offset += xde_types.xde_string.deserialize(src, ref comp.gripperPointer, offset);
      offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.gripper, offset);
      // Parts are appended to comp.gripperParts without clearing it first, so any entries already
      // in the list stay ahead of the loaded ones.
      int gripperPartsCount = 0;
      offset += xde_types.xde_int.deserialize(src, ref gripperPartsCount, offset);
      for(int i = 0; i < gripperPartsCount; ++i)
      {
        int gripperPartUID = -1;
        offset += xde_types.xde_int.deserialize(src, ref gripperPartUID, offset);
        // An id with no entry in oldUidToNewGO adds nothing and is only logged. The list can
        // therefore come back shorter than the stored count, while offset still advances past
        // every id.
        if(SceneSerializer.oldUidToNewGO.ContainsKey(gripperPartUID))
          comp.gripperParts.Add(SceneSerializer.oldUidToNewGO[gripperPartUID].GetComponent<XdeRigidBody>());
        else
          Debug.Log("There was a missing part reference when deserializing XdeWSToGraspManipulator " + comp.name); 
      }
      offset += xde_types.xde_float.deserialize(src, ref comp.gripperTolerance, offset);

      // This replaces the reference that ComponentIdSerializer read at the start with the
      // XdeWebServiceGet found by FindObjectOfType, which is null when the scene has none.
      comp.webserviceGetter = GameObject.FindObjectOfType<XdeWebServiceGet>();

      return offset - tStart;
    }
  }
}
