using System.Collections.Generic;
using System.Numerics;

namespace EvteTix.GeoCore
{
    /// <summary>A scene node: local TRS, an optional mesh, children and raw glTF extensions.</summary>
    public sealed class GeoNode
    {
        public string? Name;
        public int Id;
        public Vector3 Translation = Vector3.Zero;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;
        public GeoMesh? Mesh;
        public List<GeoNode> Children = new List<GeoNode>();
        /// <summary>Raw JSON per glTF node extension name.</summary>
        public Dictionary<string, string>? Extensions;
        public GeoJoint? Joint;
        public GeoMotion? Motion;
    }

    /// <summary>A physics joint from this node to a frame node.</summary>
    public sealed class GeoJoint
    {
        public GeoNode? ConnectedNode;
        public GeoPhysicsJointDefinition? Definition;
        public bool EnableCollision;
    }

    /// <summary>Physics motion (rigid body) data attached to a node; callers use no members.</summary>
    public sealed class GeoMotion
    {
    }

    /// <summary>Physics joint definition attached to a GeoJoint; callers use no members.</summary>
    public sealed class GeoPhysicsJointDefinition
    {
    }

    /// <summary>Import options shared by the importers.</summary>
    public sealed class ImportOptions
    {
        /// <summary>Skip reading image bytes (textures keep their URI only).</summary>
        public bool SkipImageData;
    }

    /// <summary>Estimated GPU memory in bytes.</summary>
    public readonly struct VramEstimate
    {
        public long TextureBytes { get; }
        public long VertexBytes { get; }
        public long IndexBytes { get; }

        public VramEstimate(long textureBytes, long vertexBytes, long indexBytes)
        {
            TextureBytes = textureBytes;
            VertexBytes = vertexBytes;
            IndexBytes = indexBytes;
        }
    }
}
