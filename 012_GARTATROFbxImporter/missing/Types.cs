// GARTATRO.FbxImporter: the managed copies of the native importer's metadata, scenes, nodes and
// materials that Sdk hands out (declared here so Material does not clash with Unity's).
using UnityEngine;

namespace GARTATRO.FbxImporter
{
    public struct Metadata
    {
        public string version;
    }

    public struct Scene
    {
        public int id;
        public string name;
        public int[] root_ids;
    }

    /// <summary>parent_id and mesh_id are -1 when there is none.</summary>
    public struct Node
    {
        public int id;
        public string name;
        public int parent_id;
        public int[] children_ids;
        public Vector3 local_position;
        public Quaternion local_rotation;
        public Vector3 local_scale;
        public int mesh_id;
    }

    /// <summary>Texture ids are -1 when there is none.</summary>
    public struct Material
    {
        public enum AlphaMode
        {
            Opaque = 0,
            Cutout,
            Transparent
        }

        public int id;
        public string name;
        public Color base_color;
        public int base_texture_id;
        public int normal_texture_id;
        public float normal_texture_scale;
        public float metallic_factor;
        public float smoothness_factor;
        public AlphaMode alpha_mode;
        public float alpha_cutoff;
    }
}

namespace GARTATRO.Common
{
    /// <summary>Marks the GARTATRO.Common namespace, which SDK.cs imports.</summary>
    internal static class CommonNamespace { }
}
