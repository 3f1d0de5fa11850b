using UnityEngine;
using UnityEngine.EventSystems;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Orbits the rig around cameraPoint with the left mouse button, pans with the middle button
    /// and zooms with the scroll wheel.
    /// </summary>
    public class CameraManager : MonoBehaviour
    {
        /// <summary>
        /// Camera target is the object rotated by the camera
        /// </summary>
        public Transform cameraTarget;
        /// <summary>
        /// Camera rig is the object in which the camera is
        /// </summary>
        public Transform cameraRig;

        private Vector3 cameraPoint=Vector3.zero;
        private bool freezeCamera = false;
        private float distanceInit;
        private float xPan;
        private float yPan;
        private float xRotation;
        private float yRotation;

        /// <summary>
        /// Normal camera distance to target
        /// </summary>
        public float distance = 2.0f;

        /// <summary>
        /// X axis rotation speed
        /// </summary>
        public float xSpeed = 250.0f;
        /// <summary>
        /// Y axis rotation speed
        /// </summary>
        public float ySpeed = 120.0f;
        /// <summary>
        /// Zoom speed
        /// </summary>
        public float zoomSpeed = 0.1f;
        /// <summary>
        /// Panning speed
        /// </summary>
        public float panSpeed = 0.5f;

        /// <summary>
        /// Minimum amount of degrees for the x axis rotation
        /// </summary>
        public int xMinLimit = -360;
        /// <summary>
        /// Maximum number of degrees for the x axis rotation
        /// </summary>
        public int xMaxLimit = 360;

        /// <summary>
        /// Minimum amount of degrees for the y axis rotation
        /// </summary>
        public int yMinLimit = -45;
        /// <summary>
        /// Maximum amount of degrees for the y axis rotaion
        /// </summary>
        public int yMaxLimit = 85;

        /// <summary>
        /// Minimum distance permitted in zoom
        /// </summary>
        public float distanceMinLimit = 0.1f;
        /// <summary>
        /// Maximum distance permitted in zoom
        /// </summary>
        public float distanceMaxLimit = 100f;

        /// <summary>
        /// True when a UI object holds the selection or a 2D collider overlaps the raw mouse screen
        /// position.
        /// </summary>
        private bool OverlapMenuOrButton
        {
            get
            {
                return EventSystem.current.currentSelectedGameObject != null ||
                       Physics2D.OverlapPoint(Input.mousePosition) != null;
            }
        }

        private void Start()
        {
            InitCamera();
        }

        private void OnEnable()
        {
            InitCamera();
        }

        /// <summary>
        /// Freezing is decided only on the press frame, so a drag that starts over UI never moves
        /// the view until release. The release check runs after the refresh, so the release frame
        /// itself stays frozen.
        /// </summary>
        private void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                freezeCamera = OverlapMenuOrButton;
            }

            RefreshCameraPosition();

            if (Input.GetMouseButtonUp(0))
            {
                freezeCamera = false;
            }
        }

        private void RefreshCameraPosition()
        {
            if (freezeCamera)
                return;

            // Scrolling up moves closer. The clamp keeps distance within the limits, 0.1 to 100 by
            // default.
            distance -= Input.mouseScrollDelta.y * zoomSpeed;
            distance = Mathf.Clamp(distance, distanceMinLimit, distanceMaxLimit);

            if (Input.GetMouseButton(0))
            {
                // Horizontal speed grows with distance, so the orbit feels similar at any zoom.
                // The 0.02 factor scales raw axis input.
                xRotation += Input.GetAxis("Mouse X") * xSpeed * distance * 0.02f;
                yRotation -= Input.GetAxis("Mouse Y") * ySpeed * 0.02f;

                xRotation = ClampAngle(xRotation, xMinLimit, xMaxLimit);
                yRotation = ClampAngle(yRotation, yMinLimit, yMaxLimit);
            }

            if (Input.GetMouseButton(2))
            {
                xPan = Input.GetAxis("Mouse X") * panSpeed * 0.2f;
                yPan = Input.GetAxis("Mouse Y") * panSpeed * 0.2f;
                // Both terms are negated, so the view point moves against the mouse and the scene
                // follows the drag.
                cameraPoint += cameraRig.transform.right * -xPan + cameraRig.transform.up * -yPan;
            }

            // xRotation drives yaw about Y and yRotation drives pitch about X.
            Quaternion rotation = Quaternion.Euler(yRotation, xRotation, 0);
            Vector3 negDistance = new Vector3(0.0f, 0.0f, -distance);
            // The rig sits distance units behind the point along its own forward axis. With no
            // rotation, distance 2 and the point at the origin, the rig ends at (0, 0, -2).
            Vector3 position = rotation * negDistance + cameraPoint;

            cameraRig.transform.rotation = rotation;
            cameraRig.transform.position = position;
        }

        /// <summary>
        /// Wraps only once, then clamps. For example, 370 becomes 10, and -400 becomes -40 before
        /// clamping.
        /// </summary>
        private static float ClampAngle(float angle, float min, float max)
        {
            if (angle < -360)
                angle += 360;
            if (angle > 360)
                angle -= 360;
            return Mathf.Clamp(angle, min, max);
        }

        private void InitCamera()
        {
            // Saved so RecenterCamera can restore the zoom level.
            distanceInit = distance;

            xRotation = cameraRig.transform.eulerAngles.y;
            yRotation = cameraRig.transform.eulerAngles.x;

            Quaternion rotation = Quaternion.Euler(yRotation, xRotation, 0);
            Vector3 negDistance = new Vector3(0.0f, 0.0f, distance);
            // Without a target, the orbit point is placed distance units ahead of the rig along
            // its current facing.
            cameraPoint = rotation * negDistance + cameraRig.transform.position;

            if (cameraTarget)
            {
                cameraPoint = cameraTarget.position;
            }
        }

        /// <summary>
        /// Re set-upped camera on camera target position if it exists and exit camera rig 
        /// </summary>
        public void RecenterCamera()
        {
            if (cameraTarget)
            {
                cameraPoint = cameraTarget.position;
            }

            cameraRig.transform.position = new Vector3(0f, 0f, 0f);
            distance = distanceInit;

            xRotation = cameraRig.transform.rotation.eulerAngles.y;
            yRotation = cameraRig.transform.rotation.eulerAngles.x;

            RefreshCameraPosition();
        }
    }
}
