/*
 * Binary serializers for four scene component types, each plugging into ComponentSerializer<T>
 * through matching Size, Serialize and Deserialize overrides. Size and Serialize visit the same
 * fields in the same order, so Size reports exactly the byte count that Serialize then writes at
 * the given offset. Serialize and Deserialize both return how many bytes they advanced, which lets
 * a caller chain records back to back in one buffer. Every record starts with an int version that
 * Deserialize reads first and uses to pick a private per-version reader, logging an error for
 * versions it does not know. References to other objects are stored as GameObject instance IDs and
 * resolved on load through SceneSerializer.oldUidToNewGO or ComponentIdSerializer.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using xde_types;
using cysario.unity.math;
using cysario.unity.utils;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Template;
using RalmeTor.Studio.SerializerV8;
namespace RalmeTor.Studio.SerializerV7
{
    //Serializer version 7
    public class MetadataSerializer : ComponentSerializer<Metadata>
    {
        // Metadata : version     int
        //            data.values int
        // foreach value  :   
        //  string keyword
        //  string KeywordType
        //  unpacking keyword type
        static private int version = 0;
        /// <summary>
        /// Has to stay in step with Serialize case by case: a payload added to one switch and not
        /// the other makes the computed size differ from the bytes actually written.
        /// </summary>
        public override int Size(Metadata metadata)
        {
            int size = 0;
            size += xde_int.size(ref version);
            // The count is written before the values so that DeserializeV0 knows how many keyword
            // records to read; an empty list yields just the version and a count of 0.
            int n = metadata.data.values.Count;
            size += xde_int.size(ref n);
            for (int i = 0; i < n; i++)
            {
                Metadata.MetadataValue k = metadata.data.values[i];
                size += xde_string.size(ref k.keyword);
                // The type name goes into a local because a method result cannot be passed by ref
                // to xde_string.size.
                string k_type = k.type.ToString();
                size += xde_string.size(ref k_type);
                // A KeywordType without a case here contributes no payload bytes; Serialize and
                // DeserializeV0 skip it in the same way, so such an entry is stored as just its
                // keyword and type name.
                switch (k.type)
                {
                    case Metadata.KeywordType.String:
                        {
                            // k.value is boxed, so each unboxing cast must match the stored type
                            // exactly: an int stored under KeywordType.Float throws
                            // InvalidCastException here and again in Serialize.
                            string v = (string)k.value;
                            size += xde_string.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Bool:
                        {
                            bool v = (bool)k.value;
                            size += xde_bool.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Int:
                        {
                            int v = (int)k.value;
                            size += xde_int.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Float:
                        {
                            float v = (float)k.value;
                            size += xde_float.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Double:
                        {
                            double v = (double)k.value;
                            size += xde_double.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Vector3:
                        {
                            Vector3 v = (Vector3)k.value;
                            size += xde_vector3f.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Displacement:
                        {
                            Displacement v = (Displacement)k.value;
                            size += xde_displacementf.size(ref v);
                            break;
                        }
                    case Metadata.KeywordType.Matrix3:
                        {
                            // A full Matrix3 is stored as nine doubles in row order m11 through
                            // m33.
                            Matrix3 v = (Matrix3)k.value;
                            size += xde_double.size(ref v.m11);
                            size += xde_double.size(ref v.m12);
                            size += xde_double.size(ref v.m13);
                            size += xde_double.size(ref v.m21);
                            size += xde_double.size(ref v.m22);
                            size += xde_double.size(ref v.m23);
                            size += xde_double.size(ref v.m31);
                            size += xde_double.size(ref v.m32);
                            size += xde_double.size(ref v.m33);
                            break;
                        }
                    case Metadata.KeywordType.Matrix3s:
                        {
                            // Matrix3s stores only the six upper-triangle entries m11, m12, m13,
                            // m22, m23 and m33, so it costs six doubles against nine for Matrix3.
                            Matrix3s v = (Matrix3s)k.value;
                            size += xde_double.size(ref v.m11);
                            size += xde_double.size(ref v.m12);
                            size += xde_double.size(ref v.m13);
                            size += xde_double.size(ref v.m22);
                            size += xde_double.size(ref v.m23);
                            size += xde_double.size(ref v.m33);
                            break;
                        }
                }
            }
            return size;
        }
        /// <summary>
        /// Writes the same fields that Size measured, advancing offset by each writer's return
        /// value; dest must already be large enough for Size(metadata) bytes starting at offset.
        /// </summary>
        public override int Serialize(byte[] dest, Metadata metadata, int offset)
        {
            // Remembering the start lets the method return the total written: starting at 100 and
            // ending at 160 returns 60.
            int os = offset;
            offset += xde_int.serialize(dest, version, offset);
            int n = metadata.data.values.Count;
            offset += xde_int.serialize(dest, n, offset);
            for (int i = 0; i < n; i++)
            {
                Metadata.MetadataValue k = metadata.data.values[i];
                offset += xde_string.serialize(dest, k.keyword, offset);
                // Written as the enum name so DeserializeV0 can parse it back with Enum.Parse.
                offset += xde_string.serialize(dest, k.type.ToString(), offset);
                switch (k.type)
                {
                    case Metadata.KeywordType.String:
                        {
                            offset += xde_string.serialize(dest, (string)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Bool:
                        {
                            offset += xde_bool.serialize(dest, (bool)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Int:
                        {
                            offset += xde_int.serialize(dest, (int)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Float:
                        {
                            offset += xde_float.serialize(dest, (float)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Double:
                        {
                            offset += xde_double.serialize(dest, (double)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Vector3:
                        {
                            offset += xde_vector3f.serialize(dest, (Vector3)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Displacement:
                        {
                            offset += xde_displacementf.serialize(dest, (Displacement)k.value, offset);
                            break;
                        }
                    case Metadata.KeywordType.Matrix3:
                        {
                            Matrix3 m = (Matrix3)k.value;
                            offset += xde_double.serialize(dest, m.m11, offset);
                            offset += xde_double.serialize(dest, m.m12, offset);
                            offset += xde_double.serialize(dest, m.m13, offset);
                            offset += xde_double.serialize(dest, m.m21, offset);
                            offset += xde_double.serialize(dest, m.m22, offset);
                            offset += xde_double.serialize(dest, m.m23, offset);
                            offset += xde_double.serialize(dest, m.m31, offset);
                            offset += xde_double.serialize(dest, m.m32, offset);
                            offset += xde_double.serialize(dest, m.m33, offset);
                            break;
                        }
                    case Metadata.KeywordType.Matrix3s:
                        {
                            Matrix3s m = (Matrix3s)k.value;
                            offset += xde_double.serialize(dest, m.m11, offset);
                            offset += xde_double.serialize(dest, m.m12, offset);
                            offset += xde_double.serialize(dest, m.m13, offset);
                            offset += xde_double.serialize(dest, m.m22, offset);
                            offset += xde_double.serialize(dest, m.m23, offset);
                            offset += xde_double.serialize(dest, m.m33, offset);
                            break;
                        }
                }
            }
            return offset - os;
        }
        /// <summary>
        /// Only version 0 is understood; for any other value the error is logged and only the bytes
        /// of the version int are counted, so the returned length then covers none of the metadata
        /// values.
        /// </summary>
        public override int Deserialize(byte[] src, Metadata metadata, int offset)
        {
            int os = offset;
            int ver = 0;
            offset += xde_int.deserialize(src, ref ver, offset);
            if (ver == 0)
            {
                offset += DeserializeV0(src, metadata, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Metadata : version " + ver + " not supported");
            }
            return offset - os;
        }
        /// <summary>
        /// Appends to metadata.data.values without clearing it, so entries already present remain
        /// in front of the loaded ones, and a keyword repeated in the data becomes two separate
        /// entries.
        /// </summary>
        static private int DeserializeV0(byte[] src, Metadata metadata, int offset)
        {
            int os = offset;
            int n = 0;
            offset += xde_int.deserialize(src, ref n, offset);
            for (int i = 0; i < n; i++)
            {
                Metadata.MetadataValue k = new Metadata.MetadataValue();
                offset += xde_string.deserialize(src, ref k.keyword, offset);
                // Starts empty and is filled by the read; the parse below then sees whatever name
                // was stored.
                String k_type = "";
                offset += xde_string.deserialize(src, ref k_type, offset);
                // Parsing ignores case, so a stored name of "vector3" still maps to
                // KeywordType.Vector3; a name matching no member makes Enum.Parse throw
                // ArgumentException and aborts the load.
                k.type = (Metadata.KeywordType)Enum.Parse(typeof(Metadata.KeywordType), k_type, true);
                switch (k.type)
                {
                    case Metadata.KeywordType.String:
                        {
                            string v = "";
                            offset += xde_string.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Bool:
                        {
                            bool v = false;
                            offset += xde_bool.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Int:
                        {
                            int v = 0;
                            offset += xde_int.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Float:
                        {
                            float v = 0.0f;
                            offset += xde_float.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Double:
                        {
                            double v = 0.0d;
                            offset += xde_double.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Vector3:
                        {
                            Vector3 v = Vector3.zero;
                            offset += xde_vector3f.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Displacement:
                        {
                            Displacement v = Displacement.identity;
                            offset += xde_displacementf.deserialize(src, ref v, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Matrix3:
                        {
                            // Starting from identity is harmless because all nine components are
                            // overwritten by the reads below.
                            Matrix3 v = Matrix3.identity();
                            offset += xde_double.deserialize(src, ref v.m11, offset);
                            offset += xde_double.deserialize(src, ref v.m12, offset);
                            offset += xde_double.deserialize(src, ref v.m13, offset);
                            offset += xde_double.deserialize(src, ref v.m21, offset);
                            offset += xde_double.deserialize(src, ref v.m22, offset);
                            offset += xde_double.deserialize(src, ref v.m23, offset);
                            offset += xde_double.deserialize(src, ref v.m31, offset);
                            offset += xde_double.deserialize(src, ref v.m32, offset);
                            offset += xde_double.deserialize(src, ref v.m33, offset);
                            k.value = v;
                            break;
                        }
                    case Metadata.KeywordType.Matrix3s:
                        {
                            Matrix3s v = new Matrix3s();
                            offset += xde_double.deserialize(src, ref v.m11, offset);
                            offset += xde_double.deserialize(src, ref v.m12, offset);
                            offset += xde_double.deserialize(src, ref v.m13, offset);
                            offset += xde_double.deserialize(src, ref v.m22, offset);
                            offset += xde_double.deserialize(src, ref v.m23, offset);
                            offset += xde_double.deserialize(src, ref v.m33, offset);
                            k.value = v;
                            break;
                        }
                }
                // The value is added only after its payload has been read, so an entry is never
                // appended half-filled unless a read throws.
                metadata.data.values.Add(k);
            }
            return offset - os;
        }
    }

    /// <summary>
    /// Version 1 records hold the version, the instance ID of the velocity monitor's GameObject and
    /// a flag with the displayer's active-and-enabled state; version 0 records stop after the ID.
    /// </summary>
    public class VelocityDisplayerSerializer : ComponentSerializer<VelocityDisplayer>
    {
        /// <summary>
        /// Serialize always writes this current version 1, while Deserialize still accepts version
        /// 0 data that lacks the trailing flag.
        /// </summary>
        static private int version = 1;
        public override int Size(VelocityDisplayer displayer)
        {
            int size = 0;
            size += xde_int.size(ref VelocityDisplayerSerializer.version);
            // velocityMonitor is dereferenced without a null check, so it must be assigned before
            // saving or a NullReferenceException is raised here and again in Serialize.
            int id = displayer.velocityMonitor.gameObject.GetInstanceID();
            size += xde_int.size(ref id);
            // isActiveAndEnabled is false when either the component is disabled or its GameObject
            // is inactive; on load this value goes into showVelocityAtStart rather than into
            // enabled.
            bool isEanbled = displayer.isActiveAndEnabled;
            size += xde_bool.size(ref isEanbled);
            return size;
        }
        public override int Serialize(byte[] dest, VelocityDisplayer displayer, int offset)
        {
            int os = offset;

            offset += xde_int.serialize(dest, VelocityDisplayerSerializer.version, offset);  // version
            offset += xde_int.serialize(dest, displayer.velocityMonitor.gameObject.GetInstanceID(), offset);
            offset += xde_bool.serialize(dest, displayer.isActiveAndEnabled, offset);

            return offset - os;
        }
        /// <summary>
        /// Dispatches on the stored version: 0 reads the ID only, 1 reads the ID and the flag; any
        /// other version logs an error and counts only the version int.
        /// </summary>
        public override int Deserialize(byte[] src, VelocityDisplayer displayer, int offset)
        {
            int os = offset;

            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);  // version

            if (version == 0)
            {
                offset += DeserializeV0(src, displayer, offset);
            }
            else if (version == VelocityDisplayerSerializer.version)
            {
                offset += DeserializeV1(src, displayer, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize VelocityDisplayer : version " + version + " not supported");
            }
            return offset - os;
        }
        /// <summary>
        /// The saved instance ID is translated through SceneSerializer.oldUidToNewGO, so the lookup
        /// succeeds only if that ID was entered there before this runs; a missing key is logged and
        /// leaves velocityMonitor unchanged.
        /// </summary>
        static private int DeserializeV0(byte[] src, VelocityDisplayer displayer, int offset)
        {
            int os = offset;
            int id = 0;
            offset += xde_int.deserialize(src, ref id, offset);
            if (!SceneSerializer.oldUidToNewGO.ContainsKey(id))
            {
                Debug.Log("There was a missing target reference when deserializing VelocityDisplayer " + displayer.name);
            }
            else
            {
                // GetComponent returns null when the mapped object has no
                // XdeRigidBodyVelocityMonitor, in which case velocityMonitor ends up null.
                displayer.velocityMonitor = SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBodyVelocityMonitor>();
            }
            return offset - os;
        }

        /// <summary>
        /// Resolves the monitor the same way as DeserializeV0 and then reads the flag written from
        /// isActiveAndEnabled into showVelocityAtStart.
        /// </summary>
        static private int DeserializeV1(byte[] src, VelocityDisplayer displayer, int offset)
        {
            int os = offset;
            int id = 0;
            offset += xde_int.deserialize(src, ref id, offset);
            if (!SceneSerializer.oldUidToNewGO.ContainsKey(id))
            {
                Debug.Log("There was a missing target reference when deserializing VelocityDisplayer " + displayer.name);
            }
            else
            {
                displayer.velocityMonitor = SceneSerializer.oldUidToNewGO[id].GetComponent<XdeRigidBodyVelocityMonitor>();
            }
            offset += xde_bool.deserialize(src, ref displayer.showVelocityAtStart, offset);
            // The component is enabled whatever the flag held; the saved state only decides
            // showVelocityAtStart, so a displayer saved while disabled comes back enabled with
            // showVelocityAtStart false.
            displayer.enabled = true;
            return offset - os;
        }
    }

    /// <summary>
    /// Layout is the version, the velocity provider's GameObject instance ID, linear and angular
    /// speed as floats, seven KeyCodes as ints in the order up, down, left, right, back, front,
    /// switch, and finally a clientId string that is always empty.
    /// </summary>
    public class XdeCustomKeyboardSerializer : ComponentSerializer<XdeCustomKeyboard>
    {
        /// <summary>
        /// Serialize writes this value and Deserialize accepts only 0.
        /// </summary>
        static private int version = 0;
        public override int Size(XdeCustomKeyboard comp)
        {
            int size = 0;
            size += xde_int.size(ref XdeCustomKeyboardSerializer.version);

            // A missing velocity provider is encoded as -1 instead of an instance ID, so saving
            // works with no provider assigned.
            int velocityProviderId = comp.velocityProvider != null ? comp.velocityProvider.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref velocityProviderId);
            size += xde_float.size(ref comp.linearSpeed);
            size += xde_float.size(ref comp.angularSpeed);
            // KeyCodes are stored as their underlying enum numbers, so the data depends on Unity's
            // numeric KeyCode values rather than on key names.
            int upKey = (int)comp.upKey;
            int downKey = (int)comp.downKey;
            int leftKey = (int)comp.leftKey;
            int rightKey = (int)comp.rightKey;
            int backKey = (int)comp.backKey;
            int frontKey = (int)comp.frontKey;
            int switch_move_rotate = (int)comp.switchRotationTranslation;
            size += xde_int.size(ref upKey);
            size += xde_int.size(ref downKey);
            size += xde_int.size(ref leftKey);
            size += xde_int.size(ref rightKey);
            size += xde_int.size(ref backKey);
            size += xde_int.size(ref frontKey);
            size += xde_int.size(ref switch_move_rotate);
            
            string clientId = ""; // For retrocompatibility with old scenes, serialize the empty clientId 
            size += xde_string.size(ref clientId);
            return size;
        }
        /// <summary>
        /// Must write the fields in the exact order Size measured them and DeserializeV0 reads them
        /// back; moving any key changes which binding it is restored to.
        /// </summary>
        public override int Serialize(byte[] dest, XdeCustomKeyboard comp, int offset)
        {
            int os = offset;

            offset += xde_int.serialize(dest, version, offset);  // version
            int velocityProviderId = comp.velocityProvider != null ? comp.velocityProvider.gameObject.GetInstanceID() : -1;
            offset += xde_int.serialize(dest, velocityProviderId, offset);
            offset += xde_float.serialize(dest, comp.linearSpeed, offset);
            offset += xde_float.serialize(dest, comp.angularSpeed, offset);
            int upKey = (int)comp.upKey;
            int downKey = (int)comp.downKey;
            int leftKey = (int)comp.leftKey;
            int rightKey = (int)comp.rightKey;
            int backKey = (int)comp.backKey;
            int frontKey = (int)comp.frontKey;
            int switch_move_rotate = (int)comp.switchRotationTranslation;
            offset += xde_int.serialize(dest, upKey, offset);
            offset += xde_int.serialize(dest, downKey, offset);
            offset += xde_int.serialize(dest, leftKey, offset);
            offset += xde_int.serialize(dest, rightKey, offset);
            offset += xde_int.serialize(dest, backKey, offset);
            offset += xde_int.serialize(dest, frontKey, offset);
            offset += xde_int.serialize(dest, switch_move_rotate, offset);

            string clientId = ""; // For retrocompatibility with old scenes, serialize the empty clientId 
            offset += xde_string.serialize(dest, clientId, offset);
            return offset - os;
        }
        /// <summary>
        /// Only version 0 is understood; any other value logs an error and counts only the bytes of
        /// the version int.
        /// </summary>
        public override int Deserialize(byte[] src, XdeCustomKeyboard comp, int offset)
        {
            int os = offset;

            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);  // version

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeCustomKeyboard : version " + version + " not supported");
            }
            return offset - os;
        }
        /// <summary>
        /// Reads back in Serialize order; the provider ID slot is handed to ComponentIdSerializer,
        /// which assigns comp.velocityProvider from it.
        /// </summary>
        static private int DeserializeV0(byte[] src, XdeCustomKeyboard comp, int offset)
        {
            int os = offset;
            offset += ComponentIdSerializer.Deserialize<RalmeTor.Core.XdeVelocityProvider>(src, ref comp.velocityProvider, offset, null);
            offset += xde_float.deserialize(src, ref comp.linearSpeed, offset);
            offset += xde_float.deserialize(src, ref comp.angularSpeed, offset);

            // One variable is reused for all seven keys; each read overwrites it before the cast,
            // so the order of reads alone decides which field gets which key.
            int keyCode = 0;
            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.upKey = (KeyCode)keyCode;

            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.downKey = (KeyCode)keyCode;

            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.leftKey = (KeyCode)keyCode;

            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.rightKey = (KeyCode)keyCode;

            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.backKey = (KeyCode)keyCode;

            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.frontKey = (KeyCode)keyCode;

            offset += xde_int.deserialize(src, ref keyCode, offset);
            comp.switchRotationTranslation = (KeyCode)keyCode;

            // Data from Serialize always carries an empty string here, so the identity's clientId
            // is set to empty after loading such data.
            string clientId = "";   // added to retrocompatibility with old scenes in which no clientId was serialized
            offset += xde_string.deserialize(src, ref clientId, offset);

            // Loading guarantees the GameObject has an XdeIdentity, adding one if absent, so an
            // object saved without one gains it after a load.
            XdeNetwork.XdeIdentity serializedId = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
            if (serializedId == null)
            {
                serializedId = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
            }
            serializedId.clientId = clientId;

            return offset - os;
        }
    }

    /// <summary>
    /// Same pattern as the keyboard serializer with fewer fields: version, the provider's
    /// GameObject instance ID or -1 when none is set, then an always empty clientId string.
    /// </summary>
    public class XdeCustomVelocityProviderSerializer : ComponentSerializer<XdeCustomVelocityProvider>
    {
        static private int version = 0;
        public override int Size(XdeCustomVelocityProvider comp)
        {
            int size = 0;
            size += xde_int.size(ref XdeCustomVelocityProviderSerializer.version);

            // The -1 sentinel keeps Size and Serialize from dereferencing a null velocityProvider.
            int velocityProviderId = comp.velocityProvider != null ? comp.velocityProvider.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref velocityProviderId);
            
            string clientId = ""; // For retrocompatibility with old scenes, serialize the empty clientId 
            size += xde_string.size(ref clientId);
            return size;
        }
        public override int Serialize(byte[] dest, XdeCustomVelocityProvider comp, int offset)
        {
            int os = offset;

            offset += xde_int.serialize(dest, version, offset);  // version
            int velocityProviderId = comp.velocityProvider != null ? comp.velocityProvider.gameObject.GetInstanceID() : -1;
            offset += xde_int.serialize(dest, velocityProviderId, offset);

            string clientId = ""; // For retrocompatibility with old scenes, serialize the empty clientId 
            offset += xde_string.serialize(dest, clientId, offset);
            return offset - os;
        }

        /// <summary>
        /// Only version 0 is understood; for any other the error names the runtime type of comp and
        /// only the version int is counted.
        /// </summary>
        public override int Deserialize(byte[] src, XdeCustomVelocityProvider comp, int offset)
        {
            int os = offset;

            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);  // version

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + version + " not supported");
            }
            return offset - os;
        }
        /// <summary>
        /// Reads the provider ID slot through ComponentIdSerializer and then the clientId string,
        /// in the same order Serialize wrote them.
        /// </summary>
        static private int DeserializeV0(byte[] src, XdeCustomVelocityProvider comp, int offset)
        {
            int os = offset;
            offset += ComponentIdSerializer.Deserialize<RalmeTor.Core.XdeVelocityProvider>(src, ref comp.velocityProvider, offset, null);

            string clientId = "";   // added to retrocompatibility with old scenes in which no clientId was serialized
            offset += xde_string.deserialize(src, ref clientId, offset);

            // As in the keyboard reader, an XdeIdentity is added when missing, and its clientId is
            // overwritten with the value read, which is empty for data from Serialize.
            XdeNetwork.XdeIdentity serializedId = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
            if (serializedId == null)
            {
                serializedId = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
            }
            serializedId.clientId = clientId;

            return offset - os;
        }
    }
}
