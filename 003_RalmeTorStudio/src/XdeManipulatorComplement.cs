using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Sets this object as the manipulator's observation frame, seen from the chosen camera, each
    /// time simulation starts.
    /// </summary>
    public class XdeManipulatorComplement : MonoBehaviour
    {
        private ManipulatorManager manipulatorManager;
        private XdeScene scene;

        //NOTES: Warning, I usually chose the enum incrementally for compatibily with binary code generated from the old version. Do not mix the values !
        public enum CAMERA_TYPE
        {
            MAIN_CAMERA = 0,
            PLAYER_CAMERA = 1,
            ADDITIONAL_CAMERA = 2,
        }
        public CAMERA_TYPE cameraType = CAMERA_TYPE.PLAYER_CAMERA;

        //NOTES: Warning, I usually chose the enum incrementally for compatibily with binary code generated from the old version. Do not mix the values !
        public enum CAMERA_FRAME
        {
            BASE_FRAME = 0,
            EYE_FRAME = 1,
            EYE_2D_FRAME = 2,
            ZERO_FRAME = BASE_FRAME
        }
        public CAMERA_FRAME cameraFrame = CAMERA_FRAME.EYE_FRAME;

        public Transform robotConfiguration;
        public ManipulatorManager.MANIPULATOR_TYPE type;
        public float openAngle = 1f;
        public int cameraIndex = 0;
        public string description;

        [Header("Virtuose elements")]
        public float closeAngle;
        public int triggerSource;
        public int triggerIndex;

        public int positiveRotationButton = -1;
        public int negativeRotationButton = -1;

        private void Awake()
        {
            manipulatorManager = FindObjectOfType<ManipulatorManager>();
            scene = FindObjectOfType<XdeScene>();
            // Awake assumes an XdeScene exists; FindObjectOfType returning null would throw here.
            scene.SimulationStateChangedEvent += OnSimulationStateChangedEvent;
        }

        private void OnDestroy()
        {
            // The scene can already be destroyed when the application quits, so unsubscribing is
            // guarded.
            if(scene != null)//Not null while we quit the app
            {
                scene.SimulationStateChangedEvent -= OnSimulationStateChangedEvent;
            }
        }

        private void OnSimulationStateChangedEvent(SIMULATION_STATE state)
        {
            // Only the switch into SIMULATION sets the frame; other state changes leave the
            // previous observation frame as it is.
            if(state == SIMULATION_STATE.SIMULATION && manipulatorManager!=null)
            {
                // cameraIndex is passed through as is; cameraType and cameraFrame pick the camera
                // source and the frame on it.
                Transform camera = manipulatorManager.GetCamera(cameraType, cameraIndex, cameraFrame);
                manipulatorManager.SetObservationFrame(transform,camera);
            }
        }
    }
}
