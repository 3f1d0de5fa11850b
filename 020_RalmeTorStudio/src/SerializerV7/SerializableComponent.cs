/*
 * Assigns a fixed number to every component kind in this format. The entries from MESH to
 * XDE_WS_TO_GRIPPER take 0 to 41 in declaration order, so inserting or reordering one of them
 * shifts every later value. The remaining entries carry explicit numbers grouped in ranges
 * starting at 80, 100, 150, 200, 250, 300 and 500. MAX comes right after the last explicit value,
 * 521, so it is 522 and is not the number of kinds.
 */
namespace RalmeTor.Studio.SerializerV7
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
        /// <summary>
        /// This entry holds 12, the value that the SerializerV4 and SerializerV5 enums give to
        /// XDE_ASSEMBLY_PART.
        /// </summary>
        XDE_ASSEMBLY_INTPOINT,
        XDE_ASSEMBLY_KEYPOINT,
        XDE_ASSEMBLY_STEP,
        XDE_ASSEMBLY_SCENARIO,
        XDE_CARTESIAN_PDCOUPLING,
        XDE_WEBSERVICE_GET,
        XDE_WS_TO_UNIT_JOINTCONTROLLER,
        XDE_SPHERE_COLLIDER,
        XDE_MESH_COLLIDER,
        XDE_TRANSFORM,
        XDE_PBM,
        XDE_OPENVR_TRANSFORM,
        RECT_TRANSFORM,
        CANVAS,
        TEXT,
        RAW_IMAGE,
        XDE_VBM,
        XDE_SPACEMOUSE,
        XDE_VELOCITY_PROVIDER,
        XDE_CUSTOM_KEYBOARD,
        XDE_RB_VELOCITY_MONITOR,
        XDE_DISTANCE_MONITOR,
        XDE_ASSEMBLY_MANIPULATORSCENARIO,
        XDE_ASSEMBLY_TASKLIST,
        XDE_RB_SLIDING_VELOCITY,
        XDE_WS_TO_RB_SLIDING_VELOCITY,
        XDE_ALIAS,
        XDE_ASSEMBLY_FAILANDRETRY,
        XDE_OPENVR_DEVICE,
        /// <summary>
        /// This is the last implicit value, 41; the next entry jumps to 80, leaving 42 to 79
        /// without an entry.
        /// </summary>
        XDE_WS_TO_GRIPPER,

        /// <summary>
        /// This range covers 80 to 97; 98 and 99 have no entry before the 100 range starts.
        /// </summary>
        XDE_OPENGL_CAMERA = 80,
        XDE_WS_RAYCAST_PUBLISHER = 81,
        XDE_WS_TO_UNIT_JOINTPUBLISHER = 82,
        XDE_MANIPULATOR_COMPLEMENT = 83,
        XDE_CUSTOM_VELOCITY_PROVIDER = 84,
        TEXT_MANAGER = 85,
        STUDIO_BUTTON = 86,
        TRAJECTORY_RECORDER = 87,
        DISTANCE_DISPLAYER = 88,
        XDE_STEAM_VR_VELOCITY_MANIPULATOR = 89,
        ANGULAR_RANGE_DISPLAYER = 90,
        SAFETY_ZONE = 91,
        TRAJECTORY_DATA = 92,
        TRAJECTORY_DISPLAYER = 93,
        VELOCITY_DISPLAYER = 94,
        SWEPT_VOLUME = 95,
        ENVIRONMENT_SINGLETON = 96,
        STUDIO_METADATA = 97,

        /// <summary>
        /// Explicit values do not depend on position, so entries can be added inside a range
        /// without moving others, as long as no number is reused.
        /// </summary>
        XDE_ROBOT = 100,
        XDE_ROBOT_CONFIGURATION = 101,
        XDE_ROBOT_CONTROLLER = 102,
        XDE_ROBOT_PDCONTROLLER = 103,
        XDE_MANUAL_GRIPPER_CONTROLLER = 104,
        XDE_ROBOT_POSITION_MONITOR = 105,
        XDE_ROBOT_TRAJECTORY_TRACKER = 106,
        XDE_UNIT_JOINT_ADDITIONAL_PARAMETERS = 107,
        TORQUE_DISPLAYER = 108,
        XDE_ROBOT_VELOCITY_MONITOR = 109,

        /// <summary>
        /// 150 to 153 sit between the 100 and 200 ranges.
        /// </summary>
        XDE_VIRTUOSE = 150,
        XDE_HAPTIC_MANIPULATOR = 151,
        XDE_VIRTUOSE_BUTTON_LISTENER = 152,
        XDE_VIRTUOSE_GRIPPER_CONTROLLER = 153,

        //Custom controllers
        XDE_MT200_CONTROLLER = 200,
        XDE_STAUBLI_CONTROLLER = 201,
        XDE_TERMAN_CONTROLLER = 202,
        XDE_BACKHOE_CONTROLLER = 203,
        XDE_KUKA_CONTROLLER = 204,
        XDE_KUKA_MONITOR = 205,
        XDE_UR_CONTROLLER = 206,
        XDE_UR_MONITOR = 207,
        XDE_UR_TCP_MONITOR = 208,
        XDE_KUKA_TORQUE_MONITOR = 209,
        XDE_TAO_CONTROLLER = 210,
        XDE_TAO_MONITOR = 211,
        XDE_TAO_TORQUE_MONITOR = 212,

        OCTOPCL_TREESERVER = 250,
        OCTOPCL_TREECOLLIDER = 251,
        OCTOPCL_APPEARANCE = 252,

        XDE_CONTROL_MODEL = 300,
        XDE_CONTROL_ROBOTMONITOR = 301,
        XDE_CONTROL_ROBOTMONITOR_DISPLAY = 302,
        XDE_CONTROL_ROBOTMONITOR_COMPLEMENT = 303,

        /// <summary>
        /// 500 starts the highest range, and the entries up to 521 continue it one by one.
        /// </summary>
        RIGID_BODY = 500,

        BANC_ESSAI_XDE_COLLIDER_LEFT_GRIPPER = 501,
        BANC_ESSAI_XDE_COLLIDER_RIGHT_GRIPPER = 502,
        BANC_ESSAI_TIROIR = 503,
        BANC_ESSAI_BATI_LEFT_SUPPORT = 504,
        BANC_ESSAI_BATI_RIGHT_SUPPORT = 505,
        BANC_ESSAI_MOTEUR_EDGE_SMALL = 506,
        BANC_ESSAI_MOTEUR_EDGE_LARGE = 507,
        BANC_ESSAI_MOTEUR_HOLE = 508,
        BANC_ESSAI_SCENARIO = 509,
        BANC_ESSAI_GRIPPER_MANAGER = 510,

        BANC_ESSAI_COLLIDER_LEFT_GRIPPER = 511,
        COLLIDER_RIGHT_GRIPPER = 512,
        GRIPPER_VIRTUOSE_BUTTON_LISTENER = 513,

        RESET_SCENARIO = 514,
        CREATE_LINE_MESH = 515,
        CELLULE_SCENARIO = 516,
        TIG_GRIPPER_CONTROLLER = 517,
        XDE_CONTACT_FORCE_CHECKER = 518,
        XDE_CONTACT_MONITOR = 519,

        CHARIOT_CONTROLLER_SERIALIZER = 520,
        CHANGE_MANIPULATED_OBJECT = 521,

        MAX,
    }
}
