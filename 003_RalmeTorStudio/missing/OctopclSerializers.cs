using cysario.unity;

// The point-cloud component serializers OctopclSerializer registers (V8 save/load, V7 readers). The
// points are not saved: the tree keeps its database path, which PclLoader.LoadPointcloudDatabases
// loads again after the scene.
namespace RalmeTor.Studio.SerializerV8
{
    public class OctopclTreeServerSerializer : FieldSerializer<OctopclTreeServer>
    {
        protected override void Visit(Fields f, OctopclTreeServer c)
        {
            f.String(ref c.filePath);
            int budget = (int)System.Math.Min(c.pointBudget, int.MaxValue);
            f.Int(ref budget);
            c.pointBudget = (ulong)budget;
            f.Float(ref c.minProjectedSize);
        }
    }

    public class OctopclAppearanceSerializer : FieldSerializer<OctopclAppearance>
    {
        protected override void Visit(Fields f, OctopclAppearance c)
        {
            int appearance = (int)c.appearance;
            f.Int(ref appearance);
            c.appearance = (Appearance)appearance;
            f.Float(ref c.splatSize);
            f.Bool(ref c.automaticSize);
            f.Bool(ref c.ellipticalWeighted);
        }
    }

    /// <summary>The collider has no settings: only its presence is saved.</summary>
    public class OctopclTreeColliderSerializer : FieldSerializer<OctopclTreeCollider>
    {
        protected override void Visit(Fields f, OctopclTreeCollider c) { }
    }
}

namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// Version 7 component ids: the Unity components count from UnityComponent (Mesh 0,
    /// MeshRenderer 1, ...); plugins add their offset to it.
    /// </summary>
    public enum ComponentId { UnityComponent = 0 }

    public class OctopclTreeServerSerializer : SerializerV8.OctopclTreeServerSerializer { protected override bool HasHeader => false; }
    public class OctopclAppearanceSerializer : SerializerV8.OctopclAppearanceSerializer { protected override bool HasHeader => false; }
    public class OctopclTreeColliderSerializer : SerializerV8.OctopclTreeColliderSerializer { protected override bool HasHeader => false; }
}
