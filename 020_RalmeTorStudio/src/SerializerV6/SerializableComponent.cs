/*
 * Numbers the component kinds. The first seventeen run from 0 to 16 in order, ending with
 * XDE_CARTESIAN_PDCOUPLING, and later kinds take fixed values in separate ranges starting at 80,
 * 100 and 200. MAX follows the last value, so it is 203 and is no longer a count of kinds.
 */
namespace RalmeTor.Studio.SerializerV6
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
        XDE_CARTESIAN_PDCOUPLING,

        XDE_OPENGL_CAMERA = 80,

        XDE_ROBOT = 100,
        XDE_ROBOT_CONFIGURATION = 101,
        XDE_ROBOT_CONTROLLER = 102,

        //Custom controllers
        XDE_MT200_CONTROLLER = 200,
        XDE_STAUBLI_CONTROLLER = 201,
        XDE_TERMAN_CONTROLLER = 202,

        MAX,
    }
}
