/*
 * Stores an XdePositionBasedManipulator as a versioned record: its four object references as
 * GameObject instance ids, five flags, three doubles, a displacement offset and a client id
 * string. Size sums the same fields that Serialize writes, so a caller can size the buffer before
 * writing. Deserialize reads the version int and passes the remaining bytes to DeserializeV1 or
 * DeserializeV0, which differ only in how the offset displacement is stored. Both readers also
 * make sure the GameObject carries an XdeIdentity, and they give it the client id read from the
 * stream.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
  using Core;
  using XdeNetwork;

  public class XdePositionBasedManipulatorSerializer : SerializerV8.ComponentSerializer<XdePositionBasedManipulator>
  {
    /// <summary>
    /// This is the format Serialize writes. Version 1 stores offset as xde_displacementf, while
    /// version 0 data holds it as xde_displacementd.
    /// </summary>
    static int version = 1;

    public override int Size(XdePositionBasedManipulator comp)
    {
      int ms_size = 0;
      ms_size += xde_types.xde_int.size(ref version);
      // A missing reference is measured, and written, as -1, so every reference slot is one int
      // whether or not the reference is set.
      int targetRigidBodyGoID = comp.targetRigidBody != null ? comp.targetRigidBody.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref targetRigidBodyGoID);
      int baseFrameGoID = comp.baseFrame != null ? comp.baseFrame.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref baseFrameGoID);
      int deviceGoID = comp.device != null ? comp.device.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref deviceGoID);
      int observationFrameGoID = comp.observationFrame != null ? comp.observationFrame.gameObject.GetInstanceID() : -1;
      ms_size += xde_types.xde_int.size(ref observationFrameGoID);
      ms_size += xde_types.xde_bool.size(ref comp.autoAttach);
      ms_size += xde_types.xde_bool.size(ref comp.computeOffsetOnAttach);
      ms_size += xde_types.xde_bool.size(ref comp.enableLeverArm);
      ms_size += xde_types.xde_bool.size(ref comp.enableSaturation);
      ms_size += xde_types.xde_bool.size(ref comp.useObservationFrame);
      ms_size += xde_types.xde_double.size(ref comp.tau);
      ms_size += xde_types.xde_double.size(ref comp.saturationTranslation);
      ms_size += xde_types.xde_double.size(ref comp.saturationRotation);
      ms_size += xde_types.xde_displacementf.size(ref comp.offset);
      // Size counts an empty client id string, which matches what Serialize writes, so the two
      // results stay equal.
      string _clientId = "";
      ms_size += xde_types.xde_string.size(ref _clientId);

      return ms_size;
    }

    public override int Serialize(byte[] dest, XdePositionBasedManipulator comp, int offset)
    {
      int tStart = offset;

      // The field order here must match DeserializeV1 exactly: version, then the target rigid
      // body, base frame, device and observation frame ids, the five flags, tau, the two
      // saturation limits, offset, and finally the client id.
      offset += xde_types.xde_int.serialize(dest, version, offset);
      int targetRigidBodyGoID = comp.targetRigidBody != null ? comp.targetRigidBody.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, targetRigidBodyGoID, offset);
      int baseFrameGoID = comp.baseFrame != null ? comp.baseFrame.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, baseFrameGoID, offset);
      int deviceGoID = comp.device != null ? comp.device.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, deviceGoID, offset);

      int observationFrameGoID = comp.observationFrame != null ? comp.observationFrame.gameObject.GetInstanceID() : -1;
      offset += xde_types.xde_int.serialize(dest, observationFrameGoID, offset);

      offset += xde_types.xde_bool.serialize(dest, comp.autoAttach, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.computeOffsetOnAttach, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.enableLeverArm, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.enableSaturation, offset);
      offset += xde_types.xde_bool.serialize(dest, comp.useObservationFrame, offset);
      offset += xde_types.xde_double.serialize(dest, comp.tau, offset);
      offset += xde_types.xde_double.serialize(dest, comp.saturationTranslation, offset);
      offset += xde_types.xde_double.serialize(dest, comp.saturationRotation, offset);
      offset += xde_types.xde_displacementf.serialize(dest, comp.offset, offset);

      // The client id slot is always written empty, so reading this record back sets
      // XdeIdentity.clientId to an empty string.
      string _clientId = "";
      offset += xde_types.xde_string.serialize(dest, _clientId, offset);

      return offset - tStart;
    }

    public override int Deserialize(byte[] src, XdePositionBasedManipulator comp, int offset)
    {
      int tStart = offset;

      int version = 0;
      offset += xde_types.xde_int.deserialize(src, ref version, offset);

      // Version 1 is tested first. An unknown version is only logged, and only the version int is
      // counted as consumed.
      if (version == 1)
        offset += DeserializeV1(src, comp, offset);
      else if(version == 0)
        offset += DeserializeV0(src, comp, offset);
      else
        Debug.LogError("Cannot deserialize XdePositionBasedManipulator : version " + version + " not supported");

      return offset - tStart;
    }

    static int DeserializeV0(byte[] src, XdePositionBasedManipulator comp, int offset)
    {
      int tStart = offset;

      // Each reference slot holds the int that Serialize wrote. ComponentIdSerializer.Deserialize
      // reads that slot into the field passed by ref, and the count it returns advances offset.
      offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.targetRigidBody, offset);
      offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.baseFrame, offset);
      offset += ComponentIdSerializer.Deserialize<XdePositionDevice>(src, ref comp.device, offset);
      offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.observationFrame, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.autoAttach, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.computeOffsetOnAttach, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.enableLeverArm, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.enableSaturation, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.useObservationFrame, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.tau, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.saturationTranslation, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.saturationRotation, offset);
      // Version 0 kept the offset in double precision. It is read into a Displacementd and
      // converted with CastAndNormalize into the type stored in comp.offset.
      cysario.unity.math.Displacementd offset_d = new cysario.unity.math.Displacementd();
      offset += xde_types.xde_displacementd.deserialize(src, ref offset_d, offset);
      comp.offset = cysario.unity.math.Displacementd.CastAndNormalize(offset_d);

      string _clientId = "";
      offset += xde_types.xde_string.deserialize(src, ref _clientId, offset);

      // GetComponent returns null when no XdeIdentity exists, so one is added before the client id
      // is assigned. A GameObject that already has one keeps it, and only its clientId changes.
      var id = comp.gameObject.GetComponent<XdeIdentity>();
      if (id == null)
        id = comp.gameObject.AddComponent<XdeIdentity>();
      id.clientId = _clientId;


      return offset - tStart;
    }

    static int DeserializeV1(byte[] src, XdePositionBasedManipulator comp, int offset)
    {
      int tStart = offset;

      offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.targetRigidBody, offset);
      offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.baseFrame, offset);
      offset += ComponentIdSerializer.Deserialize<XdePositionDevice>(src, ref comp.device, offset);
      offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.observationFrame, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.autoAttach, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.computeOffsetOnAttach, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.enableLeverArm, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.enableSaturation, offset);
      offset += xde_types.xde_bool.deserialize(src, ref comp.useObservationFrame, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.tau, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.saturationTranslation, offset);
      offset += xde_types.xde_double.deserialize(src, ref comp.saturationRotation, offset);
      // This is the only difference from DeserializeV0: the offset is read directly in the float
      // layout that Serialize writes.
      offset += xde_types.xde_displacementf.deserialize(src, ref comp.offset, offset);

      string _clientId = "";
      offset += xde_types.xde_string.deserialize(src, ref _clientId, offset);

      var id = comp.gameObject.GetComponent<XdeIdentity>();
      if (id == null)
        id = comp.gameObject.AddComponent<XdeIdentity>();
      id.clientId = _clientId;

      return offset - tStart;
    }
  }
}
