/*
 * Saves a camera generator component's mono flag, label, pixel rectangle, field of view, parent
 * id, local transform and active flag as a 13-element msgpack array, and restores it from any of
 * four layouts. Size walks exactly the fields Serialize writes, so a caller can size the
 * destination buffer first. Both return byte counts, and the caller advances its own offset by
 * them. Deserialize reads the array header and version, then hands the rest to the reader for that
 * version. Readers for older versions fill fields missing from their layout with fixed defaults
 * instead of reading them.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV8
{
    
    public class CameraOpenGLGeneratorSerializer: ComponentSerializer<CameraOpenGLGenerator>
    {
        /// <summary>
        /// Version written by Serialize. Deserialize declares a local with the same name that
        /// shadows this field and holds the version read from the stream.
        /// </summary>
        static int version = 3;
     
        /// <summary>
        /// Must add up the same values, in the same order and encodings, as Serialize. A field
        /// added there needs a matching term here, and the element count 13 must change in both
        /// places.
        /// </summary>
        public override int Size(CameraOpenGLGenerator cam)
        {

            int size = 0;
            // size of array of size 13
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(13);
            // version
            size += xde_int.size(ref version);
            // Properties such as Mono, FieldOfView and the local transform are copied to locals
            // because size takes its argument by ref, which a property cannot supply. Plain fields
            // like label are passed directly.
            bool mono = cam.Mono;
            size += xde_bool.size(ref mono);
            size += xde_string.size(ref cam.label);
            size += xde_int.size(ref cam.width);
            size += xde_int.size(ref cam.height);
            size += xde_int.size(ref cam.left);
            size += xde_int.size(ref cam.top);
           
            var fov = cam.FieldOfView;
            size += xde_float.size(ref fov);

            // The parent is stored as a component id through ComponentIdSerializer, not as the
            // object itself.
            size += ComponentIdSerializer.Size(cam.parent);
            var position= cam.LocalPosition;
            size += xde_vector3f.size(ref position);
            var rotation= cam.LocalRotation;
            size += xde_quaternionf.size(ref rotation);

            // v2 = v1 + localscale
            var scale= cam.LocalScale;
            size += xde_vector3f.size(ref scale);
            // v3 = v2 + active
            size += xde_bool.size(ref cam.active);

            return size;
        }

        public override int Serialize(byte[] dest, CameraOpenGLGenerator cam, int offset)
        {
            int start = offset;
            // Thirteen elements: the version plus the twelve camera values written below. For the
            // array to be well formed, this count must equal the number of values that follow.
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 13, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

           // mono
           var  mono= cam.Mono;
            offset += xde_bool.serialize(dest, mono, offset);
            // label

            offset += xde_string.serialize(dest, cam.label, offset);

            // width, height
            offset += xde_int.serialize(dest, cam.width, offset);

            offset += xde_int.serialize(dest, cam.height, offset);

            // left, top
            offset += xde_int.serialize(dest, cam.left, offset);

            offset += xde_int.serialize(dest, cam.top, offset);

            // fov
            var fov = cam.FieldOfView;
            offset += xde_float.serialize(dest, fov, offset);

            // parent
            offset += ComponentIdSerializer.Serialize(dest, cam.parent, offset);

            // localPosition
            offset += xde_vector3f.serialize(dest, cam.LocalPosition, offset);

            // localRotation
            offset += xde_quaternionf.serialize(dest, cam.LocalRotation, offset);

            // localScale
            offset += xde_vector3f.serialize(dest, cam.LocalScale, offset);

            // activate
            offset += xde_bool.serialize(dest, cam.active, offset);


            // Bytes written, computed from the advanced offset. It matches Size(cam) as long as
            // both walk the same fields with the same encodings.
            return offset - start;

        }

        /// <summary>
        /// Fills an existing component rather than creating one, and returns the number of bytes
        /// consumed from src starting at offset.
        /// </summary>
        public override int Deserialize(byte[] src, CameraOpenGLGenerator cam, int offset)
        {
            int start = offset;


            int size = 0;
            // The element count goes into size, but the reader chosen below depends only on the
            // version value.
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);


            // version
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);



            // Versions map to layouts: 0 has no fov, scale or active flag; 1 adds fov; 2 adds
            // local scale; 3 adds the active flag and is what Serialize writes now.
            if (version ==3)
            {
                offset += DeserializeV3(src, cam, offset);
            }
            else if (version == 2)
            {
                offset += DeserializeV2(src, cam, offset);
            }
            else if(version==1)
            {
                offset += DeserializeV1(src, cam, offset);
            }else if (version == 0)
            {
                offset += DeserializeV0(src, cam, offset);
            }
            else
            {
                // For an unknown version nothing past the version is read. The returned count then
                // covers only the header and version, and cam keeps its earlier values.
                Debug.LogError("Cannot deserialize CameraOpenGLGenerator : version " + version + " not supported");
            }

            return offset - start;

        }


        


        /// <summary>
        /// Reads mono, label, width, height, left, top, parent, position and rotation, in that
        /// order.
        /// </summary>
        static int DeserializeV0(byte[] src, CameraOpenGLGenerator cam, int offset)
        {
            int start = offset;
            // mono

            bool mono = true;
            offset += xde_bool.deserialize(src, ref mono, offset);
            cam.Mono = mono;

            // label

            offset += xde_string.deserialize(src, ref cam.label, offset);

            // width, height
            offset += xde_int.deserialize(src, ref cam.width, offset);

            offset += xde_int.deserialize(src, ref cam.height, offset);

            // left, top
            offset += xde_int.deserialize(src, ref cam.left, offset);

            offset += xde_int.deserialize(src, ref cam.top, offset);

            // fov

            cam.FieldOfView = 60;

            // parent
            offset += ComponentIdSerializer.Deserialize(src, ref cam.parent, offset);

            // localPosition 
            Vector3 position = Vector3.zero;
            // Reads into a local initialised to zero and then assigns it, because LocalPosition is
            // a property and cannot be passed by ref.
            offset += xde_vector3f.deserialize(src, ref position, offset);
            cam.LocalPosition = position;

            // localRotation
            Quaternion quat = Quaternion.identity;
            offset += xde_quaternionf.deserialize(src, ref quat, offset);
            cam.LocalRotation = quat;

            // localScale
            cam.LocalScale = Vector3.one;

            // active
            cam.active = true;


            // Scale and active are set to Vector3.one and true without any read, so the returned
            // count ends right after the rotation.
            return offset - start;
        }
        /// <summary>
        /// Same as DeserializeV0, except that a float fov is read between top and parent.
        /// </summary>
        static int DeserializeV1(byte[] src, CameraOpenGLGenerator cam, int offset)
        {
            int start = offset;
            // mono

            bool mono = true;
            offset += xde_bool.deserialize(src, ref mono, offset);
            cam.Mono = mono;

            // label

            offset += xde_string.deserialize(src, ref cam.label, offset);

            // width, height
            offset += xde_int.deserialize(src, ref cam.width, offset);

            offset += xde_int.deserialize(src, ref cam.height, offset);

            // left, top
            offset += xde_int.deserialize(src, ref cam.left, offset);

            offset += xde_int.deserialize(src, ref cam.top, offset);

            // fov
            float the_fov = 0;
            offset += xde_float.deserialize(src, ref the_fov, offset);
           cam.FieldOfView = the_fov;

            // parent
            offset += ComponentIdSerializer.Deserialize(src, ref cam.parent, offset);

            // localPosition 
            Vector3 position = Vector3.zero;
            offset += xde_vector3f.deserialize(src, ref position, offset);
            cam.LocalPosition = position;

            // localRotation
            Quaternion quat = Quaternion.identity;
            offset += xde_quaternionf.deserialize(src, ref quat, offset);
            cam.LocalRotation = quat;

            // localScale
            cam.LocalScale = Vector3.one;

            // active
            cam.active = true;

            return offset - start;
        }
        /// <summary>
        /// Same as DeserializeV1 plus a local scale vector read after the rotation. Active still
        /// defaults to true.
        /// </summary>
        static int DeserializeV2(byte[] src, CameraOpenGLGenerator cam, int offset)
        {
            int start = offset;
            // mono

            bool mono = true;
            offset += xde_bool.deserialize(src, ref mono, offset);
            cam.Mono = mono;

            // label

            offset += xde_string.deserialize(src, ref cam.label, offset);

            // width, height
            offset += xde_int.deserialize(src, ref cam.width, offset);

            offset += xde_int.deserialize(src, ref cam.height, offset);

            // left, top
            offset += xde_int.deserialize(src, ref cam.left, offset);

            offset += xde_int.deserialize(src, ref cam.top, offset);

            // fov
            float the_fov = 0;
            offset += xde_float.deserialize(src, ref the_fov, offset);
            cam.FieldOfView = the_fov;

            // parent
            offset += ComponentIdSerializer.Deserialize(src, ref cam.parent, offset);

            // localPosition 
            Vector3 position = Vector3.zero;
            offset += xde_vector3f.deserialize(src, ref position, offset);
            cam.LocalPosition = position;

            // localRotation
            Quaternion quat = Quaternion.identity;
            offset += xde_quaternionf.deserialize(src, ref quat, offset);
            cam.LocalRotation = quat;

            // localScale
            Vector3 scale = Vector3.one;
            offset += xde_vector3f.deserialize(src, ref scale, offset);
            cam.LocalScale =scale;

            // active
            cam.active = true;

            return offset - start;
        }
        /// <summary>
        /// Reads all twelve values in the order Serialize writes them, ending with the active flag.
        /// </summary>
        static int DeserializeV3(byte[] src, CameraOpenGLGenerator cam, int offset)
        {
            int start = offset;
            // mono

            bool mono = true;
            offset += xde_bool.deserialize(src, ref mono, offset);
            cam.Mono = mono;

            // label

            offset += xde_string.deserialize(src, ref cam.label, offset);

            // width, height
            offset += xde_int.deserialize(src, ref cam.width, offset);

            offset += xde_int.deserialize(src, ref cam.height, offset);

            // left, top
            offset += xde_int.deserialize(src, ref cam.left, offset);

            offset += xde_int.deserialize(src, ref cam.top, offset);

            // fov
            float the_fov = 0;
            offset += xde_float.deserialize(src, ref the_fov, offset);
            cam.FieldOfView = the_fov;

            // parent
            offset += ComponentIdSerializer.Deserialize(src, ref cam.parent, offset);

            // localPosition 
            Vector3 position = Vector3.zero;
            offset += xde_vector3f.deserialize(src, ref position, offset);
            cam.LocalPosition = position;

            // localRotation
            Quaternion quat = Quaternion.identity;
            offset += xde_quaternionf.deserialize(src, ref quat, offset);
            cam.LocalRotation = quat;

            // localScale
            Vector3 scale = Vector3.one;
            offset += xde_vector3f.deserialize(src, ref scale, offset);
            cam.LocalScale = scale;

            // active
            bool activate = true;
            // The local starts at true, but the value read from the stream always replaces it.
            offset += xde_bool.deserialize(src, ref activate, offset);
            cam.active = activate;

            return offset - start;
        }


    }
}
