/*
 * Numbers the component kinds from 0 in declaration order: XDE_ASSEMBLY_STEP is 14,
 * XDE_ASSEMBLY_SCENARIO is 15 and MAX is 16, the number of kinds.
 */
namespace RalmeTor.Studio.SerializerV5
{
    public enum SerializableComponent
    {
        MESH,
        MESH_RENDERER,
        COLLIDER,
        LOD,
        XDE_COLLIDER,
        XDE_RIGIDBODY,
        XDE_JOINT,
        XDE_INTERNAL_PDCOUPLING,
        XDE_UNITJOINT_PDCOUPLING,
        XDE_UNITJOINT_MONITOR,
        XDE_MAPPEDJOINT_MONITOR,
        XDE_LAYERS,
        XDE_ASSEMBLY_PART,
        XDE_ASSEMBLY_KEYPOINT,
        XDE_ASSEMBLY_STEP,
        XDE_ASSEMBLY_SCENARIO,
        MAX
    }
}
