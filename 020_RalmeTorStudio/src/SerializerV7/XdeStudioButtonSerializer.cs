/*
 * Saves an XdeStudioButton as a version header, a reference to its monitor, the trigger value, an
 * action-service id string and a description of the method the button calls: target object,
 * component type name, method name and one argument. The argument is written as an arg_type string
 * followed by one slot for each supported type, and only the matching slot holds the real value.
 * Deserialize reads versions 0 and 1, which differ only in how the Displacement argument is read.
 * It rebuilds a fresh MethodCaller and stores the service id on an XdeIdentity.
 */
using UnityEngine;
using XdeNetwork;
using RalmeTor.Core.UI;
using RalmeTor.Core.Monitoring;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeStudioButtonSerializer : SerializerV8.ComponentSerializer<XdeStudioButton>
    {
        public override int Size(XdeStudioButton button)
        {
            int size = 0;

            size += xde_int.size(ref version);
            string typeName = "";
            string typeMethodName = "";
            // A missing monitor is written as -1; otherwise the id is the instance ID of the
            // monitor's GameObject.
            int monitorUid = (button.monitor != null) ? button.monitor.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref monitorUid);
            size += xde_double.size(ref button.triggerValue);

            // Size counts an empty service-id string because Serialize always writes an empty one
            // here.
            string correspondingActionServiceId = "";
            size += xde_string.size(ref correspondingActionServiceId);

            int targetObjectUid = (button.methodCaller.targetObject != null) ? button.methodCaller.targetObject.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref targetObjectUid);
            // Everything after the target id exists only when there is a target object. A button
            // with no target is just the version, monitor id, trigger value, empty string and -1.
            if (button.methodCaller.targetObject != null)
            {
                if (button.methodCaller.targetComponent != null)
                {
                    // The component is recorded by its full type name via GetType().ToString(),
                    // which the readers later pass to GetComponent(string).
                    typeName = button.methodCaller.targetComponent.GetType().ToString();
                }

                if (button.methodCaller.targetMethod != null)
                {
                    typeMethodName = button.methodCaller.targetMethod;
                }

                size += xde_string.size(ref typeName);
                size += xde_string.size(ref typeMethodName);

                string arg_type = button.methodCaller.arg_type;
                // arg_type is counted whether or not it is empty, matching Serialize, which writes
                // it in both branches.
                size += xde_string.size(ref arg_type);

                if (button.methodCaller.arg_type != "")
                {
                    // Only the part of arg_type before the first comma is compared. For
                    // "System.Int32, mscorlib" that part is "System.Int32", so a_Int32 carries the
                    // real value while the other five slots hold placeholders: a zero vector,
                    // false, an empty string, 0 and a default Displacement. All six slots are
                    // counted whatever the type.
                    Vector3 a_Vector3 = (arg_type.Split(',')[0] == "UnityEngine.Vector3") ? button.methodCaller.a_Vector3 : new Vector3();
                    int a_Int32 = (arg_type.Split(',')[0] == "System.Int32") ? button.methodCaller.a_Int32 : -1;
                    bool a_Boolean = (arg_type.Split(',')[0] == "System.Boolean") ? button.methodCaller.a_Boolean : false;
                    string a_String = (arg_type.Split(',')[0] == "System.String") ? button.methodCaller.a_String : "";
                    float a_Single = (arg_type.Split(',')[0] == "System.Single") ? button.methodCaller.a_Single : 0.0f;
                    cysario.unity.math.Displacement a_Displacement = (arg_type.Split(',')[0] == "xde.unity.math.Displacement") ? button.methodCaller.a_Displacement : new cysario.unity.math.Displacement();

                    size += xde_vector3f.size(ref a_Vector3);
                    size += xde_int.size(ref a_Int32);
                    size += xde_bool.size(ref a_Boolean);
                    size += xde_string.size(ref a_String);
                    size += xde_float.size(ref a_Single);
                    size += xde_displacementf.size(ref a_Displacement);
                }
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeStudioButton button, int offset)
        {
            int offset_init = offset;

            offset += xde_int.serialize(dest, version, offset);

            string typeName = "";
            string typeMethodName = "";

            // These are the same values Size computed, written in the same order, so the buffer
            // Size reserved is filled exactly.
            int monitorUid = (button.monitor != null) ? button.monitor.gameObject.GetInstanceID() : -1;
            offset += xde_int.serialize(dest, monitorUid, offset);
            offset += xde_double.serialize(dest, button.triggerValue, offset);

            string correspondingActionServiceId = "";
            offset += xde_string.serialize(dest, correspondingActionServiceId, offset);

            int targetObjectUid = (button.methodCaller.targetObject != null) ? button.methodCaller.targetObject.gameObject.GetInstanceID() : -1;

            offset += xde_int.serialize(dest, targetObjectUid, offset);
            if (button.methodCaller.targetObject != null)
            {
                if (button.methodCaller.targetComponent != null)
                {
                    typeName = button.methodCaller.targetComponent.GetType().ToString();
                }

                if (button.methodCaller.targetMethod != null)
                {
                    typeMethodName = button.methodCaller.targetMethod;
                }

                offset += xde_string.serialize(dest, typeName, offset);
                offset += xde_string.serialize(dest, typeMethodName, offset);

                // When arg_type is empty, only the empty string is written and no argument slots
                // follow. This is why the readers check arg_type before reading the slots.
                if (button.methodCaller.arg_type != "")
                {
                    string arg_type = button.methodCaller.arg_type;
                    offset += xde_string.serialize(dest, arg_type, offset);

                    // Each slot's ternary mirrors the one in Size: the value comes from
                    // methodCaller only for the type named in arg_type.
                    offset += xde_vector3f.serialize(dest, (arg_type.Split(',')[0] == "UnityEngine.Vector3") ? button.methodCaller.a_Vector3 : new Vector3(), offset);
                    offset += xde_int.serialize(dest, (arg_type.Split(',')[0] == "System.Int32") ? button.methodCaller.a_Int32 : -1, offset);
                    offset += xde_bool.serialize(dest, (arg_type.Split(',')[0] == "System.Boolean") ? button.methodCaller.a_Boolean : false, offset);
                    offset += xde_string.serialize(dest, (arg_type.Split(',')[0] == "System.String") ? button.methodCaller.a_String : "", offset);
                    offset += xde_float.serialize(dest, (arg_type.Split(',')[0] == "System.Single") ? button.methodCaller.a_Single : 0.0f, offset);
                    offset += xde_displacementf.serialize(dest, (arg_type.Split(',')[0] == "xde.unity.math.Displacement") ? button.methodCaller.a_Displacement : new cysario.unity.math.Displacement(), offset);
                }
                else
                {
                    string arg_type = "";
                    offset += xde_string.serialize(dest, arg_type, offset);
                }
            }

            return offset - offset_init;
        }

        public override int Deserialize(byte[] src, XdeStudioButton button, int offset)
        {
            int offset_init = offset;

            int versionNumber = 0;
            offset += xde_int.deserialize(src, ref versionNumber, offset);

            // Version 1 is tried first; any value other than 0 or 1 is logged and only the header
            // is consumed.
            if (versionNumber == 1)
            {
                offset += DeserializeV1(src, button, offset);
            }
            else if(versionNumber == 0)
            {
                offset += DeserializeV0(src, button, offset);
            }
            else
                Debug.LogError("Cannot deserialize XdeCardboardButton : version " + versionNumber + " not supported");

            return offset - offset_init;
        }

        private static int DeserializeV0(byte[] src, XdeStudioButton button, int offset)
        {
            int offset_init = offset;

            string cs = "";
            string fcn = "";
            int oldTargetUid = -1;

            // The monitor was saved as an instance id and is resolved here through
            // ComponentIdSerializer with no missing-reference message.
            offset += ComponentIdSerializer.Deserialize(src, ref button.monitor, offset, null);
            offset += xde_double.deserialize(src, ref button.triggerValue, offset);

            string correspondingActionServiceId = "";
            offset += xde_string.deserialize(src, ref correspondingActionServiceId, offset);

            // The saved service id is stored on an XdeIdentity, which is added to the button's
            // GameObject only when none is there.
            XdeIdentity id = button.gameObject.GetComponent<XdeIdentity>();
            if (id == null)
            {
                id = button.gameObject.AddComponent<XdeIdentity>();
            }
            id.clientId = correspondingActionServiceId;

            // A new MethodCaller is built from scratch. If the saved target id is -1 it is never
            // assigned, so the button keeps its existing methodCaller.
            RalmeTor.Core.UI.MethodCaller mc = new RalmeTor.Core.UI.MethodCaller();
            offset += xde_int.deserialize(src, ref oldTargetUid, offset);

            if (oldTargetUid != -1)
            {
                // The saved target id is looked up in SceneSerializer.oldUidToNewGO to find the
                // loaded object the button should call.
                mc.targetObject = SceneSerializer.oldUidToNewGO[oldTargetUid];

                offset += xde_string.deserialize(src, ref cs, offset);
                offset += xde_string.deserialize(src, ref fcn, offset);

                // cs is the full type name written by Serialize, and GetComponent(string) looks
                // the component up by that name. A null result is only logged, and the method name
                // and argument are still read.
                mc.targetComponent = mc.targetObject.GetComponent(cs);

                if (mc.targetComponent == null)
                    Debug.Log("There was a missing ComponentRef reference when deserializing CardboardButton " + button.name);

                mc.targetMethod = fcn;

                string arg_type = "";
                offset += xde_string.deserialize(src, ref arg_type, offset);
                
                mc.arg_type = arg_type;
                // The argument slots are read only when arg_type is non-empty, in the order
                // Serialize wrote them: vector, int, bool, string, float, displacement.
                if (arg_type != "")
                {
                    Vector3 a_Vector3 = new Vector3(0.0f, 0.0f, 0.0f);
                    int a_Int32 = -1;
                    bool a_Boolean = false;
                    string a_String = "";
                    float a_Single = 0.0f;
                    // Version 0 reads the displacement as a Displacementd with xde_displacementd
                    // and converts it with CastAndNormalize into the type MethodCaller holds.
                    cysario.unity.math.Displacementd a_Displacement = new cysario.unity.math.Displacementd();

                    offset += xde_vector3f.deserialize(src, ref a_Vector3, offset);
                    offset += xde_int.deserialize(src, ref a_Int32, offset);
                    offset += xde_bool.deserialize(src, ref a_Boolean, offset);
                    offset += xde_string.deserialize(src, ref a_String, offset);
                    offset += xde_float.deserialize(src, ref a_Single, offset);
                    offset += xde_displacementd.deserialize(src, ref a_Displacement, offset);

                    // All six values are copied into the MethodCaller, so the placeholders land in
                    // the unused fields just as they were saved.
                    mc.a_Vector3 = a_Vector3;
                    mc.a_Int32 = a_Int32;
                    mc.a_Boolean = a_Boolean;
                    mc.a_String = a_String;
                    mc.a_Single = a_Single;
                    mc.a_Displacement = cysario.unity.math.Displacementd.CastAndNormalize(a_Displacement);
                }

                button.methodCaller = mc;
            }

            return offset - offset_init;
        }

        private static int DeserializeV1(byte[] src, XdeStudioButton button, int offset)
        {
            int offset_init = offset;

            string cs = "";
            string fcn = "";
            int oldTargetUid = -1;

            offset += ComponentIdSerializer.Deserialize(src, ref button.monitor, offset, null);
            offset += xde_double.deserialize(src, ref button.triggerValue, offset);

            string correspondingActionServiceId = "";
            offset += xde_string.deserialize(src, ref correspondingActionServiceId, offset);

            XdeIdentity id = button.gameObject.GetComponent<XdeIdentity>();
            if (id == null)
            {
                id = button.gameObject.AddComponent<XdeIdentity>();
            }
            id.clientId = correspondingActionServiceId;

            RalmeTor.Core.UI.MethodCaller mc = new RalmeTor.Core.UI.MethodCaller();
            offset += xde_int.deserialize(src, ref oldTargetUid, offset);

            if (oldTargetUid != -1)
            {
                mc.targetObject = SceneSerializer.oldUidToNewGO[oldTargetUid];

                offset += xde_string.deserialize(src, ref cs, offset);
                offset += xde_string.deserialize(src, ref fcn, offset);

                mc.targetComponent = mc.targetObject.GetComponent(cs);

                if (mc.targetComponent == null)
                    Debug.Log("There was a missing ComponentRef reference when deserializing CardboardButton " + button.name);

                mc.targetMethod = fcn;

                string arg_type = "";
                offset += xde_string.deserialize(src, ref arg_type, offset);

                mc.arg_type = arg_type;
                // Version 1 repeats version 0 except for the displacement, which is read as a
                // Displacement with xde_displacementf and assigned without conversion.
                if(arg_type != "")
                {
                    Vector3 a_Vector3 = new Vector3(0.0f, 0.0f, 0.0f);
                    int a_Int32 = -1;
                    bool a_Boolean = false;
                    string a_String = "";
                    float a_Single = 0.0f;
                    cysario.unity.math.Displacement a_Displacement = new cysario.unity.math.Displacement();

                    offset += xde_vector3f.deserialize(src, ref a_Vector3, offset);
                    offset += xde_int.deserialize(src, ref a_Int32, offset);
                    offset += xde_bool.deserialize(src, ref a_Boolean, offset);
                    offset += xde_string.deserialize(src, ref a_String, offset);
                    offset += xde_float.deserialize(src, ref a_Single, offset);
                    offset += xde_displacementf.deserialize(src, ref a_Displacement, offset);

                    mc.a_Vector3 = a_Vector3;
                    mc.a_Int32 = a_Int32;
                    mc.a_Boolean = a_Boolean;
                    mc.a_String = a_String;
                    mc.a_Single = a_Single;
                    mc.a_Displacement = a_Displacement;
                }

                // The rebuilt MethodCaller replaces the button's existing one only inside this
                // branch.
                button.methodCaller = mc;
            }

            return offset - offset_init;
        }

        /// <summary>
        /// Serialize writes version 1, whose displacement format DeserializeV1 reads.
        /// </summary>
        private static int version = 1;
    }

}
