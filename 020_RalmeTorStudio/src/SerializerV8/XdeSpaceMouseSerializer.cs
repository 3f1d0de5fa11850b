/*
 * Reads and writes a set of scene components to and from a MessagePack-style byte buffer, one
 * serializer class per component type, each built on the shared ComponentSerializer base. Every
 * serializer follows the same three-step contract. Size computes the exact byte count. Serialize
 * writes an array header, then a version int, then the fields in a fixed order. Deserialize reads
 * the header and version back and hands the remaining fields to a version-specific reader. Size
 * and Serialize must list the same fields in the same order, or the buffer sized from one will not
 * fit what the other writes. Component references are stored through ComponentIdSerializer. On
 * load, some readers re-resolve the web-service link from the live scene, append list entries, or
 * attach an XdeWSCuller to the owning GameObject.
 */
using System;
using RalmeTor.Core;
using xde_types;
using xsm.serialization.msgpack;
using UnityEngine;
using xsm_mp_serialisation;

namespace RalmeTor.Studio.SerializerV8 {
    /// <summary>
    /// Stores the space mouse's two speeds and three mode flags as a six-element array. The first
    /// element is the version int, followed by five fields.
    /// </summary>
    public class XdeSpaceMouseSerializer : ComponentSerializer<XdeSpaceMouse> {
        /// <summary>
        /// Format version written into every record right after the array header; Deserialize only
        /// understands 0 and logs an error for anything else. It is static and shared by all
        /// instances, and is passed by ref only because the size helpers take a ref argument.
        /// </summary>
        static int version = 0;

        /// <summary>
        /// Sums the encoded size of the header and every field that Serialize writes, in the same
        /// order. The caller can then allocate or check a buffer before serializing.
        /// </summary>
        override public int Size(XdeSpaceMouse comp) {
            int size = 0;
            // The header must declare six elements: the version plus angularSpeed, linearSpeed and
            // the three booleans. If a field is added here and in Serialize, this count must grow
            // with it.
            size += xsm_headers.headerSize3(6);
            size += xde_int.size(ref version);
            size += xde_double.size(ref comp.angularSpeed);
            size += xde_double.size(ref comp.linearSpeed);
            size += xde_bool.size(ref comp.rotationOn);
            size += xde_bool.size(ref comp.translationOn);
            size += xde_bool.size(ref comp.dominatingModeOn);
            return size;
        }
        /// <summary>
        /// Writes the record starting at offset and returns the number of bytes written, not the
        /// new offset. For example, a call starting at 100 that ends at 134 returns 34.
        /// </summary>
        override public int Serialize(byte[] dest, XdeSpaceMouse comp, int offset) {
            int start = offset;
            // Each helper returns the bytes it wrote, so adding that result to offset moves the
            // cursor to where the next field begins.
            offset += xsm_headers.serializeArrayHeader(dest, 6, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_double.serialize(dest, comp.angularSpeed, offset);
            offset += xde_double.serialize(dest, comp.linearSpeed, offset);
            offset += xde_bool.serialize(dest, comp.rotationOn, offset);
            offset += xde_bool.serialize(dest, comp.translationOn, offset);
            offset += xde_bool.serialize(dest, comp.dominatingModeOn, offset);
            return offset - start;
        }
        /// <summary>
        /// Reads the array header and the version int, then dispatches to the reader for that
        /// version. Returns the bytes consumed from offset.
        /// </summary>
        override public int Deserialize(byte[] src, XdeSpaceMouse comp, int offset) {
            int start = offset;
            int arraySize = 0;
            // The header's element count lands in arraySize, which the method does not use
            // afterwards. The branch below relies on the version int alone.
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            // Only version 0 is read. For any other version, the error is logged and the returned
            // length covers just the header and the version int, not the fields that follow them.
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeSpacemouse : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Reads the five version-0 fields straight into the component through out parameters, in
        /// exactly the order Serialize wrote them. Reordering either side would misread every field
        /// after the change.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeSpaceMouse comp, int offset) {
            int start = offset;
            offset += xde_double.deserialize(src, out comp.angularSpeed, offset);
            offset += xde_double.deserialize(src, out comp.linearSpeed, offset);
            offset += xde_bool.deserialize(src, out comp.rotationOn, offset);
            offset += xde_bool.deserialize(src, out comp.translationOn, offset);
            offset += xde_bool.deserialize(src, out comp.dominatingModeOn, offset);
            return offset - start;
        }
    }
    /// <summary>
    /// Writes only the array header and version, as a one-element array, because the component
    /// contributes no fields of its own to the record.
    /// </summary>
    public class XdeVelocityProviderSerializer : ComponentSerializer<XdeVelocityProvider> {
        static int version = 0;

        public override int Size(XdeVelocityProvider comp) {
            int size = 0;
            // One element: the version int is the whole payload.
            size += xsm_headers.headerSize3(1);
            size += xde_int.size(ref version);
            return size;
        }
        public override int Serialize(byte[] dest, XdeVelocityProvider comp, int offset) {
            int start = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 1, offset);
            offset += xde_int.serialize(dest, version, offset);
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeVelocityProvider comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                // Unlike the other serializers here, the message is built from comp.GetType(), so
                // it names the runtime type of the passed component.
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Version 0 has no fields after the version int, so it consumes nothing and returns 0
        /// bytes.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeVelocityProvider comp, int offset) {
            return 0;
        }
    }
    /// <summary>
    /// Stores the web service's url as a two-element array: version, then the string.
    /// </summary>
    public class XdeWebServiceSerializer : ComponentSerializer<XdeWebService> {
        static int version = 0;

        /// <summary>
        /// Returns true from the base class's IsSingleton hook. The Get and Post serializers below
        /// do the same; the other serializers in this file do not override it.
        /// </summary>
        public override bool IsSingleton() {
            return true;
        }

        public override int Size(XdeWebService comp) {
            int size = 0;
            // Two elements: the version int and url.
            size += xsm_headers.headerSize3(2);
            size += xde_int.size(ref version);
            size += xde_string.size(ref comp.url);
            return size;
        }
        public override int Serialize(byte[] dest, XdeWebService comp, int offset) {
            int start = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 2, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_string.serialize(dest, comp.url, offset);
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWebService comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWebService : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Reads url back in place; nothing else is restored for version 0.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWebService comp, int offset) {
            int start = offset;
            offset += xde_string.deserialize(src, out comp.url, offset);
            return offset - start;
        }
    }
    /// <summary>
    /// Stores the resource string of a GET endpoint as a two-element array of version and resource.
    /// The link to the web service is not written to the buffer but found again on load.
    /// </summary>
    public class XdeWebServiceGetSerializer : ComponentSerializer<XdeWebServiceGet> {
        static int version = 0;

        public override bool IsSingleton() {
            return true;
        }

        public override int Size(XdeWebServiceGet comp) {
            int size = 0;
            // Two elements: the version int and resource.
            size += xsm_headers.headerSize3(2);
            size += xde_int.size(ref version);
            size += xde_string.size(ref comp.resource);
            return size;
        }
        public override int Serialize(byte[] dest, XdeWebServiceGet comp, int offset) {
            int start = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 2, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_string.serialize(dest, comp.resource, offset);
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWebServiceGet comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWebServiceGet : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Restores resource, then sets webservice from the scene rather than from the buffer.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWebServiceGet comp, int offset) {
            int start = offset;
            offset += xde_string.deserialize(src, out comp.resource, offset);
            // FindObjectOfType returns one active XdeWebService in the loaded scene, or null if
            // there is none. It must run after the scene objects exist for the link to be found.
            comp.webservice = UnityEngine.Object.FindObjectOfType<XdeWebService>();
            return offset - start;
        }
    }

    /// <summary>
    /// Mirrors the GET serializer for a POST endpoint: a two-element array of version and resource,
    /// with the web service looked up in the scene on load.
    /// </summary>
    public class XdeWebServicePostSerializer : ComponentSerializer<XdeWebServicePost> {
        static int version = 0;

        public override bool IsSingleton() {
            return true;
        }

        public override int Size(XdeWebServicePost comp) {
            int size = 0;
            // Two elements: the version int and resource.
            size += xsm_headers.headerSize3(2);
            size += xde_int.size(ref version);
            size += xde_string.size(ref comp.resource);
            return size;
        }
        public override int Serialize(byte[] dest, XdeWebServicePost comp, int offset) {
            int start = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 2, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_string.serialize(dest, comp.resource, offset);
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWebServicePost comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWebServicePost : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Restores resource, then links webservice to whatever XdeWebService the scene search
        /// returns, exactly as the GET reader does.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWebServicePost comp, int offset) {
            int start = offset;
            offset += xde_string.deserialize(src, out comp.resource, offset);
            comp.webservice = UnityEngine.Object.FindObjectOfType<XdeWebService>();
            return offset - start;
        }
    }

    /// <summary>
    /// Stores the mapping from a web-service value to a unit joint PD controller. That covers two
    /// component references, a pointer string, scale and offset for both position and velocity, a
    /// nearest-position flag and an amplitude.
    /// </summary>
    public class XdeWSToUnitJointControllerSerializer : ComponentSerializer<XdeWSToUnitJointController> {
        static int version = 0;

        public override int Size(XdeWSToUnitJointController comp) {
            int size = 0;
            // Eleven elements: the version int plus the ten fields listed below. References count
            // as one element each.
            size += xsm_headers.headerSize3(11);
            size += xde_int.size(ref version);
            // Component references are sized, written and read through ComponentIdSerializer,
            // typed by the referenced component, so the three methods stay symmetric for them too.
            size += ComponentIdSerializer.Size<XdeWebServiceGet>(comp.webserviceGetter);
            size += ComponentIdSerializer.Size<XdeUnitJointPDController>(comp.controller);
            size += xde_string.size(ref comp.positionPointer);
            size += xde_double.size(ref comp.positionScale);
            size += xde_double.size(ref comp.positionOffset);
            size += xde_string.size(ref comp.velocityPointer);
            size += xde_double.size(ref comp.velocityScale);
            size += xde_double.size(ref comp.velocityOffset);
            size += xde_bool.size(ref comp.useNearestPosition);
            size += xde_double.size(ref comp.positionAmplitude);
            return size;
        }
        public override int Serialize(byte[] dest, XdeWSToUnitJointController comp, int offset) {
            int start = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 11, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>(dest, comp.webserviceGetter, offset);
            offset += ComponentIdSerializer.Serialize<XdeUnitJointPDController>(dest, comp.controller, offset);
            offset += xde_string.serialize(dest, comp.positionPointer, offset);
            offset += xde_double.serialize(dest, comp.positionScale, offset);
            offset += xde_double.serialize(dest, comp.positionOffset, offset);
            offset += xde_string.serialize(dest, comp.velocityPointer, offset);
            offset += xde_double.serialize(dest, comp.velocityScale, offset);
            offset += xde_double.serialize(dest, comp.velocityOffset, offset);
            offset += xde_bool.serialize(dest, comp.useNearestPosition, offset);
            offset += xde_double.serialize(dest, comp.positionAmplitude, offset);
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWSToUnitJointController comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWSToUnitJointController : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Reads the fields in Serialize order. Passing null as the last argument of the reference
        /// reads gives no missing-reference message, unlike the weldable-joint and set-position
        /// readers.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWSToUnitJointController comp, int offset) {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize<XdeUnitJointPDController>(src, ref comp.controller, offset, null);
            offset += xde_string.deserialize(src, out comp.positionPointer, offset);
            offset += xde_double.deserialize(src, out comp.positionScale, offset);
            offset += xde_double.deserialize(src, out comp.positionOffset, offset);
            offset += xde_string.deserialize(src, out comp.velocityPointer, offset);
            offset += xde_double.deserialize(src, out comp.velocityScale, offset);
            offset += xde_double.deserialize(src, out comp.velocityOffset, offset);
            offset += xde_bool.deserialize(src, out comp.useNearestPosition, offset);
            offset += xde_double.deserialize(src, out comp.positionAmplitude, offset);
            // This overwrites the webserviceGetter read from the buffer two steps above with the
            // XdeWebServiceGet found in the scene. The stored reference still has to be read, to
            // advance offset past it.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
            return offset - start;
        }
    }

    /// <summary>
    /// Stores the link from a web-service value to a rigid body's sliding velocity: two references,
    /// a pointer string, and a scale and offset.
    /// </summary>
    public class XdeWSToRigidBodySlidingVelocitySerializer : ComponentSerializer<XdeWSToRigidBodySlidingVelocity> {
        static int version = 0;

        public override int Size(XdeWSToRigidBodySlidingVelocity comp) {
            int size = 0;
            // Six elements: the version int plus two references, the pointer string, scale and
            // offset.
            size += xsm_headers.headerSize3(6);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeWebServiceGet>(comp.webserviceGetter);
            size += ComponentIdSerializer.Size<XdeRigidBodySlidingVelocity>(comp.rbSlidingVelocity);
            size += xde_string.size(ref comp.velocityPointer);
            size += xde_double.size(ref comp.velocityScale);
            size += xde_double.size(ref comp.velocityOffset);
            return size;
        }
        public override int Serialize(byte[] dest, XdeWSToRigidBodySlidingVelocity comp, int offset) {
            int start = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 6, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>(dest, comp.webserviceGetter, offset);
            offset += ComponentIdSerializer.Serialize<XdeRigidBodySlidingVelocity>(dest, comp.rbSlidingVelocity, offset);
            offset += xde_string.serialize(dest, comp.velocityPointer, offset);
            offset += xde_double.serialize(dest, comp.velocityScale, offset);
            offset += xde_double.serialize(dest, comp.velocityOffset, offset);
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWSToRigidBodySlidingVelocity comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWSToRigidBodySlidingVelocity : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Same shape as the joint-controller reader: the fields come back in written order, then
        /// the getter is replaced by the scene lookup.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWSToRigidBodySlidingVelocity comp, int offset) {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize<XdeRigidBodySlidingVelocity>(src, ref comp.rbSlidingVelocity, offset, null);
            offset += xde_string.deserialize(src, out comp.velocityPointer, offset);
            offset += xde_double.deserialize(src, out comp.velocityScale, offset);
            offset += xde_double.deserialize(src, out comp.velocityOffset, offset);
            // This replaces the getter read from the buffer, as in the joint-controller reader.
            // The read above is still needed to keep offset aligned.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();

            return offset - start;
        }
    }

    /// <summary>
    /// Stores a grasp manipulator's web-service link, gripper body, pointer, scale, offset and
    /// tolerance, then a counted list of gripper part references. This makes the array length
    /// depend on the list.
    /// </summary>
    public class XdeWSToGraspManipulatorSerializer : ComponentSerializer<XdeWSToGraspManipulator> {
        static int version = 0;

        public override int Size(XdeWSToGraspManipulator comp) {
            int size = 0;
            // The count is taken once and reused for the header, the written count and the loop,
            // so all three agree on the same list size.
            int num = comp.gripperParts.Count;
            // Eight fixed elements (version, two references, pointer, scale, offset, tolerance,
            // count) plus one per part. For example, three parts give an eleven-element array.
            size += xsm_headers.headerSize3(8 + num);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeWebServiceGet>(comp.webserviceGetter);
            size += ComponentIdSerializer.Size<XdeRigidBody>(comp.gripper);
            size += xde_string.size(ref comp.gripperPointer);
            size += xde_double.size(ref comp.gripperScale);
            size += xde_double.size(ref comp.gripperOffset);
            // gripperTolerance is a float, so it goes through xde_float; the scale and offset
            // beside it are doubles.
            size += xde_float.size(ref comp.gripperTolerance);
            size += xde_int.size(ref num);
            for(int i = 0; i < num; i++) {
                size += ComponentIdSerializer.Size<XdeRigidBody>(comp.gripperParts[i]);
            }
            return size;
        }
        public override int Serialize(byte[] dest, XdeWSToGraspManipulator comp, int offset) {
            int start = offset;
            int num = comp.gripperParts.Count;
            // Must declare the same 8 + num elements as Size, so the header matches the entries
            // that follow.
            offset += xsm_headers.serializeArrayHeader(dest, 8 + num, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>(dest, comp.webserviceGetter, offset);
            offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, comp.gripper, offset);
            offset += xde_string.serialize(dest, comp.gripperPointer, offset);
            offset += xde_double.serialize(dest, comp.gripperScale, offset);
            offset += xde_double.serialize(dest, comp.gripperOffset, offset);
            offset += xde_float.serialize(dest, comp.gripperTolerance, offset);
            offset += xde_int.serialize(dest, num, offset);
            for (int i = 0; i < num; i++) {
                offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, comp.gripperParts[i], offset);
            }
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWSToGraspManipulator comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWSToGraspManipulator : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Reads the fixed fields in Serialize order, then the part count, then that many part ids.
        /// Each id is resolved through the scene-wide uid map.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWSToGraspManipulator comp, int offset) {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.gripper, offset, null);
            offset += xde_string.deserialize(src, out comp.gripperPointer, offset);
            offset += xde_double.deserialize(src, out comp.gripperScale, offset);
            offset += xde_double.deserialize(src, out comp.gripperOffset, offset);
            offset += xde_float.deserialize(src, out comp.gripperTolerance, offset);
            // num comes from the buffer, not from the list. The loop below runs once per stored
            // part, and runs zero times if the count is 0.
            int num = 0;
            offset += xde_int.deserialize(src, out num, offset);
            for (int i = 0; i < num; i++) {
                // Each part is read as a plain int uid rather than through
                // ComponentIdSerializer.Deserialize. It starts at -1 before the read fills it.
                int partsUid = -1;
                offset += xde_int.deserialize(src, out partsUid, offset);
                // SceneSerializer.oldUidToNewGO maps a uid from the stored scene to the GameObject
                // recreated for it. Only ids present in that map yield a part, and the
                // XdeRigidBody found on that object is appended to the existing list.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(partsUid)) {
                    comp.gripperParts.Add(SceneSerializer.oldUidToNewGO[partsUid].GetComponent<XdeRigidBody>());
                } else {
                    // An id with no mapped object is logged and skipped. The list then ends up
                    // shorter than num, while offset still advances past that id.
                    Debug.Log("There was a missing part reference when deserializing XdeWSToGraspManipulator " + comp.name);
                }
            }

            // As in the other web-service readers, the getter read from the buffer is replaced by
            // the scene lookup.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
            return offset - start;
        }
    }

    /// <summary>
    /// Stores a weldable joint's web-service link, part, pointer, scale, offset and tolerance, then
    /// a counted list of assembly part references.
    /// </summary>
    public class XdeWSToWeldableJointSerializer : ComponentSerializer<XdeWSToWeldableJoint> {
        static int version = 0;

        public override int Size(XdeWSToWeldableJoint comp) {
            int size = 0;
            var num = comp.assemblyParts.Count;
            // Eight fixed elements (version, two references, pointer, scale, offset, tolerance,
            // count) plus one per assembly part, the same layout as the grasp manipulator.
            size += xsm_headers.headerSize3(8 + num);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeWebServiceGet>(comp.webserviceGetter);
            size += ComponentIdSerializer.Size<XdeWeldableJoint>(comp.part);
            size += xde_string.size(ref comp.partPointer);
            size += xde_double.size(ref comp.partScale);
            size += xde_double.size(ref comp.partOffset);
            size += xde_float.size(ref comp.partTolerance);
            size += xde_int.size(ref num);
            for(int i = 0; i < num; i++) {
                size += ComponentIdSerializer.Size<XdeRigidBody>(comp.assemblyParts[i]);
            }
            return size;
        }
        public override int Serialize(byte[] dest, XdeWSToWeldableJoint comp, int offset) {
            int start = offset;

            var num = comp.assemblyParts.Count;
            offset += xsm_headers.serializeArrayHeader(dest, 8 + num, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>(dest, comp.webserviceGetter, offset);
            offset += ComponentIdSerializer.Serialize<XdeWeldableJoint>(dest, comp.part, offset);
            offset += xde_string.serialize(dest, comp.partPointer, offset);
            offset += xde_double.serialize(dest, comp.partScale, offset);
            offset += xde_double.serialize(dest, comp.partOffset, offset);
            offset += xde_float.serialize(dest, comp.partTolerance, offset);
            offset += xde_int.serialize(dest, num, offset);
            for(int i = 0; i < num; i++) {
                offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, comp.assemblyParts[i], offset);
            }
            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWSToWeldableJoint comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWSToWeldableJoint : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        /// <summary>
        /// Reads fields in written order, then the assembly parts, then attaches a culler if the
        /// object has none. The getter is set from the scene last.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWSToWeldableJoint comp, int offset) {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize<XdeWeldableJoint>(src, ref comp.part, offset, null);
            offset += xde_string.deserialize(src, out comp.partPointer, offset);
            offset += xde_double.deserialize(src, out comp.partScale, offset);
            offset += xde_double.deserialize(src, out comp.partOffset, offset);
            offset += xde_float.deserialize(src, out comp.partTolerance, offset);
            System.Int32 num = 0;
            offset += xde_int.deserialize(src, out num, offset);
            // assemblyPart is declared once and passed by ref on every iteration, so each read
            // reuses it. The null check below decides what gets appended.
            XdeRigidBody assemblyPart = null;
            for (int i = 0; i < num; ++i) {
                // The message argument gives ComponentIdSerializer text naming this component for
                // a reference it cannot resolve.
                offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref assemblyPart, offset, "There was a missing part reference when deserializing XdeWSToWeldableJoint " + comp.name);
                // RigidBody can be missing when replaying only a few actions
                if(assemblyPart != null) {
                    comp.assemblyParts.Add(assemblyPart);
                }
            }
            // An XdeWSCuller is added only when the GameObject has none. The new culler gets the
            // scene's XdeWebServiceGet and lists this component. When a culler already exists,
            // this component is not added to its wsComponents.
            if (comp.GetComponent<XdeWSCuller>() == null) {
                var culLer = comp.gameObject.AddComponent<XdeWSCuller>();
                culLer.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
                culLer.wsComponents.Add(comp);
            }
            // Done after the culler step, and like the other readers it replaces the getter read
            // from the buffer with the scene lookup.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
            return offset - start;
        }
    }

    /// <summary>
    /// Stores a set-position mapping: web-service link, weldable joint part, pointer, scale, offset
    /// and a counted list of Transform references.
    /// </summary>
    public class XdeWSToSetPositionSerializer : ComponentSerializer<XdeWSToSetPosition> {
        static int version = 0;

        public override int Size(XdeWSToSetPosition comp) {
            int size = 0;
            var num = comp.partPositions.Count;
            // Seven fixed elements (version, two references, pointer, scale, offset, count) plus
            // one per Transform. There is no tolerance field here, unlike the weldable-joint
            // layout.
            size += xsm_headers.headerSize3(7 + num);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeWebServiceGet>(comp.webserviceGetter);
            size += ComponentIdSerializer.Size<XdeWeldableJoint>(comp.part);
            size += xde_string.size(ref comp.posPointer);
            size += xde_double.size(ref comp.posScale);
            size += xde_double.size(ref comp.posOffset);
            size += xde_int.size(ref num);
            for(int i = 0; i < num; i++) {
                size += ComponentIdSerializer.Size<Transform>(comp.partPositions[i]);
            }
            return size;
        }
        public override int Serialize(byte[] dest, XdeWSToSetPosition comp, int offset) {
            int start = offset;
            var num = comp.partPositions.Count;
            offset += xsm_headers.serializeArrayHeader(dest, 7+num, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>(dest, comp.webserviceGetter, offset);
            offset += ComponentIdSerializer.Serialize<XdeWeldableJoint>(dest, comp.part, offset);
            offset += xde_string.serialize(dest, comp.posPointer, offset);
            offset += xde_double.serialize(dest, comp.posScale, offset);
            offset += xde_double.serialize(dest, comp.posOffset, offset);
            offset += xde_int.serialize(dest, num, offset);
            for(int i = 0; i < num; i++) {
                offset += ComponentIdSerializer.Serialize<Transform>(dest, comp.partPositions[i], offset);
            }

            return offset - start;
        }
        public override int Deserialize(byte[] src, XdeWSToSetPosition comp, int offset) {
            int start = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out arraySize);
            int componentVersion = 0;
            offset += xde_int.deserialize(src, out componentVersion, offset);
            if (componentVersion == 0) {
                offset += DeserializeV0(src, comp, offset);
            } else {
                Debug.LogError("Cannot deserialize XdeWSToSetPosition : version " + componentVersion.ToString() + " not supported");
            }
            return offset - start;
        }
        static int DeserializeV0(byte[] src, XdeWSToSetPosition comp, int offset) {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>(src, ref comp.webserviceGetter, offset, null);
            offset += ComponentIdSerializer.Deserialize<XdeWeldableJoint>(src, ref comp.part, offset, null);
            offset += xde_string.deserialize(src, out comp.posPointer, offset);
            offset += xde_double.deserialize(src, out comp.posScale, offset);
            offset += xde_double.deserialize(src, out comp.posOffset, offset);
            System.Int32 num = 0;
            offset += xde_int.deserialize(src, out num, offset);
            // pos is reused for every read, so each loop step appends whatever value the last read
            // left in it.
            Transform pos = null;
            for(int i = 0; i < num; ++i) {
                offset += ComponentIdSerializer.Deserialize<Transform>(src, ref pos, offset, "There was a missing pos reference when deserializing XdeWSToSetPosition " + comp.name );
                // Unlike the assembly parts loop, there is no null check, so the list always gains
                // num entries. An unresolved entry adds whatever pos holds after that read.
                comp.partPositions.Add(pos);
            }
            // The same culler setup as the weldable-joint reader: a culler is created and linked
            // only if the GameObject lacks one.
            if (comp.GetComponent<XdeWSCuller>() == null) {
                var culLer = comp.gameObject.AddComponent<XdeWSCuller>();
                culLer.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
                culLer.wsComponents.Add(comp);
            }
            // Replaces the getter read from the buffer with the scene's XdeWebServiceGet, after
            // the culler has been given the same lookup.
            comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
            return offset - start;
        }
    }
}
