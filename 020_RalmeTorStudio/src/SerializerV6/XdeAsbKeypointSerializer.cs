/*
 * Serializes assembly keypoints, either basic or robot. Create reads a type id, which
 * SerializeType writes and SizeType measures, and adds the matching component if the object lacks
 * it. Serialize writes version 2, the parent's instance ID or -1, the main axis, a zero alignment
 * int, three float tolerances and two symmetry flags. Robot keypoints also get two speeds.
 * Deserialize dispatches on versions 0, 1 and 2, of which only version 1 carries an extra bool.
 * Parent IDs are resolved through SceneSerializer.oldUidToNewGO, so the parent object must already
 * be registered there.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;

using RalmeTor.Assembly;
using xde_types;

namespace RalmeTor.Studio.SerializerV6
{ /* XDE DOXYGEN IS UNAWARE OF C# NAMESPACES...*/

  public class XdeAsbKeypointSerializer : SerializerV8.ComponentSerializer<XdeAsbKeypoint>
  {
      /// <summary>
      /// Serialize always writes this value, so data it produces is read back by DeserializeV62.
      /// </summary>
      static int version = 2;
      /// <summary>
      /// Values are stored as plain ints (BASIC = 0, ROBOT = 1). MAX has no type mapping.
      /// </summary>
      private enum XdeAsbKeypointComponent
      {
          BASIC = 0,
          ROBOT,
          MAX
      };

      /// <summary>
      /// Maps a stored id back to a component type. Any id other than BASIC or ROBOT yields null.
      /// </summary>
      private static Type GetType(XdeAsbKeypointComponent comp)
      {
          switch (comp)
          {
              case XdeAsbKeypointComponent.BASIC: return typeof(XdeAsbKeypoint);
              case XdeAsbKeypointComponent.ROBOT: return typeof(XdeAsbRobotKeypoint);
          }
          return null;
      }
      /// <summary>
      /// Uses Unity's object-to-bool test on the "as" result, so only an XdeAsbRobotKeypoint gives
      /// ROBOT and everything else gives BASIC.
      /// </summary>
      static XdeAsbKeypointComponent GetId(XdeAsbKeypoint keypoint)
      {
          if (keypoint as XdeAsbRobotKeypoint)
          {
              return XdeAsbKeypointComponent.ROBOT;
          }
          else
          {
              return XdeAsbKeypointComponent.BASIC;
          }
      }

      /// <summary>
      /// Measures the type id alone, which is kept apart from the component data so that Create can
      /// read it before any component exists.
      /// </summary>
      public static int SizeType(XdeAsbKeypoint keypoint)
      {
          int size = 0;
          int id = (int)GetId(keypoint);
          size += xde_int.size(ref id);
          return size;
      }

      public static int SerializeType(byte[] dest, XdeAsbKeypoint keypoint, int offset)
      {
          int first_offset = offset;
          int id = (int)(GetId(keypoint));
          offset += xde_int.serialize(dest, id, offset);
          return offset - first_offset;
      }

      /// <summary>
      /// Reads the type id written by SerializeType and adds that component type only if
      /// GetComponent finds none. It returns the bytes consumed, which is the single int.
      /// </summary>
      public override int Create(byte[] src, GameObject go, int offset)
      {
          int first_offset = offset;
          int id = -1;
          offset += xde_int.deserialize(src, ref id, offset);

          var type = GetType((XdeAsbKeypointComponent)id);
          if (go.GetComponent(type) == null)
          {
              go.AddComponent(type);
          }

          return offset - first_offset;
      }

      /// <summary>
      /// Mirrors Serialize. A robot keypoint counts four ints, five floats and two bools, while a
      /// basic one lacks the two trailing speed floats.
      /// </summary>
      public override int Size(XdeAsbKeypoint keypoint)
      {
          int size = 0;
          size += xde_int.size(ref version);

          int parentId = -1;
          // The Unity null test also treats a destroyed parent as absent, which stores -1.
          if (keypoint.parent)
              parentId = keypoint.parent.gameObject.GetInstanceID();
          size += xde_int.size(ref parentId);

          int caxis = (int)keypoint.mainAxis;
          // The alignment slot is always sized as an int with value 0, the same as the constant
          // Serialize writes.
          int calign = 0;
          size += xde_int.size(ref caxis);
          size += xde_int.size(ref calign);
          size += xde_float.size(ref keypoint.distanceTolerance);
          size += xde_float.size(ref keypoint.angleToleranceAxis1);
          size += xde_float.size(ref keypoint.angleToleranceAxis2);
          size += xde_bool.size(ref keypoint.symmetryToleranceAxis1);
          size += xde_bool.size(ref keypoint.symmetryToleranceAxis2);

          // The robot check is made again on the keypoint, so the trailing speeds depend on the
          // component type and not on any stored flag.
          if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
          {
              var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
              size += xde_float.size(ref robotKeypoint.linearSpeed);
              size += xde_float.size(ref robotKeypoint.angularSpeed);
          }

          return size;
      }

      public override int Serialize(byte[] dest, XdeAsbKeypoint keypoint, int offset) /* xsm::mp::serialize() function like */
      {
          int first_offset = offset;
          offset += xde_int.serialize(dest, version, offset);

          if (keypoint.parent)
              offset += xde_int.serialize(dest, keypoint.parent.gameObject.GetInstanceID(), offset);
          else
              offset += xde_int.serialize(dest, -1, offset);

          offset += xde_int.serialize(dest, (int)keypoint.mainAxis, offset);

          // Alignment is always written as 0. On reading, every version passes the stored value to
          // ScenarioManager.ConvertAlignment.
          offset += xde_int.serialize(dest, 0, offset);
          offset += xde_float.serialize(dest, keypoint.distanceTolerance, offset);
          offset += xde_float.serialize(dest, keypoint.angleToleranceAxis1, offset);
          offset += xde_float.serialize(dest, keypoint.angleToleranceAxis2, offset);
          offset += xde_bool.serialize(dest, keypoint.symmetryToleranceAxis1, offset);
          offset += xde_bool.serialize(dest, keypoint.symmetryToleranceAxis2, offset);

          if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
          {
              var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
              offset += xde_float.serialize(dest, robotKeypoint.linearSpeed, offset);
              offset += xde_float.serialize(dest, robotKeypoint.angularSpeed, offset);
          }

          return offset - first_offset;
      }

      /// <summary>
      /// Unknown versions are logged, and only the version int is counted, so the remaining fields
      /// are not consumed.
      /// </summary>
      public override int Deserialize(byte[] src, XdeAsbKeypoint keypoint, int offset)
      {
          int first_offset = offset;
          int version = -1;
          offset += xde_int.deserialize(src, ref version, offset);

          if (version == 0)
          {
              offset += DeserializeV60(src, keypoint, offset);
          }
          else if (version == 1)
          {
              offset += DeserializeV61(src, keypoint, offset);
          }
          else if (version == 2)
          {
              offset += DeserializeV62(src, keypoint, offset);
          }
          else
          {
              Debug.LogError("Deserialize XdeAsbKeypoint : version " + version + " not supported");
          }

          return offset - first_offset;
      }

      /// <summary>
      /// Turns off setParentFromHierarchy before assigning the parent from the stream. A stored -1
      /// leaves the parent untouched, and an ID absent from oldUidToNewGO is only logged.
      /// </summary>
      private static int DeserializeV60(byte[] src, XdeAsbKeypoint keypoint, int offset)
      {
          int first_offset = offset;

          keypoint.setParentFromHierarchy = false;
          int parentId = -1;
          offset += xde_int.deserialize(src, ref parentId, offset);
          if (parentId != -1)
          {
              if (SceneSerializer.oldUidToNewGO.ContainsKey(parentId))
              {
                  keypoint.parent = SceneSerializer.oldUidToNewGO[parentId].transform;
              }
              else
              {
                  Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
              }
          }

          int caxis = 0;
          offset += xde_int.deserialize(src, ref caxis, offset);
          keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)caxis;

          int calign = 0;
          offset += xde_int.deserialize(src, ref calign, offset);
          // The stored alignment int is handed to ScenarioManager.ConvertAlignment rather than
          // assigned to a field.
          ScenarioManager.ConvertAlignment(keypoint,calign);  

          offset += xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
          offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
          offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
          offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
          offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);
          // The preview is switched off after every read, whatever its previous state.
          keypoint.showPreview = false;

          // The speed floats are read only if the existing component is a robot keypoint. The
          // layout therefore relies on Create having added the same type that was serialized.
          if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
          {
              var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
              offset += xde_float.deserialize(src, ref robotKeypoint.linearSpeed, offset);
              offset += xde_float.deserialize(src, ref robotKeypoint.angularSpeed, offset);
          }

          return offset - first_offset;
      }

      /// <summary>
      /// Same layout as DeserializeV62 except for one extra bool read right after the two symmetry
      /// flags.
      /// </summary>
      private static int DeserializeV61(byte[] src, XdeAsbKeypoint keypoint, int offset)
      {
          int first_offset = offset;

          keypoint.setParentFromHierarchy = false;
          int parentId = -1;
          offset += xde_int.deserialize(src, ref parentId, offset);
          if (parentId != -1)
          {
              if (SceneSerializer.oldUidToNewGO.ContainsKey(parentId))
              {
                  keypoint.parent = SceneSerializer.oldUidToNewGO[parentId].transform;
              }
              else
              {
                  Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
              }
          }

          int caxis = 0;
          offset += xde_int.deserialize(src, ref caxis, offset);
          keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)caxis;

          int calign = 0;
          offset += xde_int.deserialize(src, ref calign, offset);
          ScenarioManager.ConvertAlignment(keypoint, calign);

          offset += xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
          offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
          offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
          offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
          offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);

          // When this bool is true, ConvertAlignment is applied a second time with 8, after the
          // stored alignment has been applied.
          bool symmetricalAlignment8 = false;
          offset += xde_bool.deserialize(src, ref symmetricalAlignment8, offset);
          if (symmetricalAlignment8)
              ScenarioManager.ConvertAlignment(keypoint, 8);

          keypoint.showPreview = false;

          if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
          {
              var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
              offset += xde_float.deserialize(src, ref robotKeypoint.linearSpeed, offset);
              offset += xde_float.deserialize(src, ref robotKeypoint.angularSpeed, offset);
          }

          return offset - first_offset;
      }

      /// <summary>
      /// Reads exactly the field order that Serialize writes with version 2.
      /// </summary>
      private static int DeserializeV62(byte[] src, XdeAsbKeypoint keypoint, int offset)
      {
          int first_offset = offset;

          keypoint.setParentFromHierarchy = false;
          int parentId = -1;
          offset += xde_int.deserialize(src, ref parentId, offset);
          if (parentId != -1)
          {
              if (SceneSerializer.oldUidToNewGO.ContainsKey(parentId))
              {
                  keypoint.parent = SceneSerializer.oldUidToNewGO[parentId].transform;
              }
              else
              {
                  Debug.Log("There was a missing parent reference when deserializing XdeAsbKeypoint " + keypoint.name);
              }
          }

          int caxis = 0;
          offset += xde_int.deserialize(src, ref caxis, offset);
          keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)caxis;

          int calign = 0;
          offset += xde_int.deserialize(src, ref calign, offset);
          ScenarioManager.ConvertAlignment(keypoint, calign);

          offset += xde_float.deserialize(src, ref keypoint.distanceTolerance, offset);
          offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis1, offset);
          offset += xde_float.deserialize(src, ref keypoint.angleToleranceAxis2, offset);
          offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis1, offset);
          offset += xde_bool.deserialize(src, ref keypoint.symmetryToleranceAxis2, offset);

          keypoint.showPreview = false;

          if (GetId(keypoint) == XdeAsbKeypointComponent.ROBOT)
          {
              var robotKeypoint = keypoint as XdeAsbRobotKeypoint;
              offset += xde_float.deserialize(src, ref robotKeypoint.linearSpeed, offset);
              offset += xde_float.deserialize(src, ref robotKeypoint.angularSpeed, offset);
          }

          return offset - first_offset;
      }
  } /* End of class XdeAsbKeypointSerializer*/

} /* End of namespace */
