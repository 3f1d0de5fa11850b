/*
 * Stores a MeshRenderer as its enabled flag followed by the material block from
 * MaterialSerializer, and on load writes both back onto a renderer of the target GameObject.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xde_types;

namespace RalmeTor.Studio.SerializerV5 {
    public class MeshRendererSerializer : ComponentSerializer<MeshRenderer> {
        public override int Size(MeshRenderer rend)
        {
            int size = 0;
            bool enabled = rend.enabled;
            size += xde_bool.size(ref enabled);
            size += MaterialSerializer.Size(rend.sharedMaterial);
            return size;
        }

        public override int Serialize(byte[] dest, MeshRenderer rend, int offset)
        {            
            int initOffset = offset;            
            offset += xde_bool.serialize(dest, rend.enabled, offset);            
            offset += MaterialSerializer.Serialize(dest, rend.sharedMaterial, offset);
            return offset - initOffset;
        }

        public override int Deserialize(byte[] src, MeshRenderer value, int offset)
        {
            return 0;
        }

        /// <summary>
        /// Reuses a MeshRenderer already on the object and adds one only when none is present, so a
        /// load never leaves two renderers. The byte count reported by
        /// MaterialSerializer.Deserialize moves the offset past the material fields. The material
        /// is assigned to sharedMaterial, so Unity makes no extra per-renderer instance.
        /// </summary>
        public override int Create(byte[] src, GameObject value, int offset)
        {
            int initOffset = offset;
            MeshRenderer rend = value.GetComponent<MeshRenderer>();
            if (rend == null) {
                rend = value.AddComponent<MeshRenderer>();
            }            
            bool enabled = true;
            offset += xde_bool.deserialize(src, ref enabled, offset);
            rend.enabled = enabled;
            int deSize = 0;
            Material mat = MaterialSerializer.Deserialize(src, ref deSize, offset);            
            offset += deSize;            
            if (mat != null) {
                rend.sharedMaterial = mat;
            }            
            return offset - initOffset;
        }

        public MeshRendererSerializer() : base() {
            
        }
    }
}
