using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Control all mouse interactions on GUI
    /// </summary>
    public class MouseManager : MonoBehaviour
    {
        public bool moveObjects = true;
        public bool moveCamera = true;

        public float distance = 2f;
        public float xSpeed = 250f;
        public float ySpeed = 120f;
        public float zoomSpeed = 0.1f;
        public float panSpeed = 0.5f;
        public int xMinLimit = -360;
        public int xMaxLimit = 360;
        public int yMinLimit = -45;
        public int yMaxLimit = 85;
        public float distanceMinLimit = 0.1f;
        public float distanceMaxLimit = 100.0f;
        public float movementTolerance = 0.1f;

        private Vector3 lastMousePos = Vector3.zero;

        private ObjectManager objectManager;
        private GizmoManager gizmoManager;
        private Camera sceneCamera;

        private bool OverlapMenuOrButton
        {
            get
            {
                // This is true when the UI holds a selected object or a 2D collider lies at the
                // mouse coordinates.
                return EventSystem.current?.currentSelectedGameObject != null || Physics2D.OverlapPoint(Input.mousePosition) != null;
            }
        }

        public Transform cameraTarget;

        /// <summary>
        /// Show the sphere corresponding to the mouse cursor
        /// </summary>
        public bool showCursor;

        private GameObject cursorSphere;

        /// <summary>
        /// Prevent moving the object
        /// </summary>
        private bool freezeObjects;

        /// <summary>
        /// Prevent moving the camera
        /// </summary>
        private bool freezeCamera;

        /// <summary>
        /// Helper flag to help in detecting if the camera has moved when releasing the mousebutton
        /// </summary>
        private bool cameraIsMoving;

        private Vector3 cameraPoint;
        private float distanceInit;
        private float xPan, yPan, xRotation, yRotation;

        // Initialization of scene components when the script is first launched
        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            gizmoManager = FindObjectOfType<GizmoManager>();
        }

        // Start position
        private void Start()
        {
            // InitCamera reads sceneCamera, so FindMainCamera must run first.
            CreateCursorSphere();
            FindMainCamera();
            InitCamera();
        }

        public void FindMainCamera()
        {
            // Camera.main is cached here, so call this again if the main camera changes.
            sceneCamera = Camera.main;
        }

        public void FreezeObjects(bool freeze)
        {
            freezeObjects = freeze;
        }

        private void CreateCursorSphere()
        {
            cursorSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            cursorSphere.name = "Mouse Cursor";
            cursorSphere.transform.parent = this.transform;
            // The primitive sphere has a diameter of 1, so this makes the cursor 3 cm across.
            cursorSphere.transform.localScale = new Vector3(0.03f, 0.03f, 0.03f);
            Collider col = cursorSphere.GetComponent<Collider>();
            // DestroyImmediate removes the collider before any raycast can hit the cursor itself,
            // including raycasts later in the same frame.
            if (col) DestroyImmediate(col);
            Renderer rend = cursorSphere.GetComponent<Renderer>();
            if (rend)
            {
                Material sphereMaterial = new Material(Shader.Find("Diffuse"));
                sphereMaterial.color = new Color(1, 0, 0);
                rend.material = sphereMaterial;
            }
            cursorSphere.SetActive(false);
        }

        // Update is called once per frame
        private void Update()
        {
            // Display point in space when clicking with left or right click
            RefreshCursor();

            // The freeze is decided on the press, before RefreshCameraPosition runs, so a drag
            // that starts on a gizmo or on UI does not also orbit the camera.
            if (Input.GetMouseButtonDown(0))
            {
                // Start gizmo transform
                if (!OverlapMenuOrButton && moveObjects && !freezeObjects && gizmoManager)
                {
                    gizmoManager.StartGizmoTransforming();
                }
                // Freeze camera if :
                //      - Gizmo is transforming an object
                //      - 0verlapping menu or button
                freezeCamera = (gizmoManager != null && gizmoManager.IsGizmoTransforming) || OverlapMenuOrButton;
            }
            // Move camera to new postion (zoom, pan, rotate)
            RefreshCameraPosition();

            // If in measuring state, update the measure you are drawing
            RaycastHit measuringHit;
            // The preview end follows the hit every frame. With no hit, the end stays where it
            // was.
            if (objectManager != null && objectManager.IsMeasuring && Physics.Raycast(sceneCamera.ScreenPointToRay(Input.mousePosition), out measuringHit))
            {
                objectManager.UpdateCurrentMeasure(measuringHit.point);
            }

            // The order matters here. A release that ends a camera drag neither stops a gizmo nor
            // selects. Only a release without camera movement reaches selection.
            if (Input.GetMouseButtonUp(0))
            {
                // Unfreeze camera to move again
                freezeCamera = false;
                // Release if camera was moving with previous action
                if (cameraIsMoving)
                {
                    cameraIsMoving = false; // release the moving state
                }
                // Stop gizmo transform
                else if (gizmoManager != null && gizmoManager.IsGizmoTransforming)
                {
                    gizmoManager.StopGizmoTransforming();
                }
                // Else select an object if he isn't freezed
                else if (!OverlapMenuOrButton && moveObjects && !freezeObjects && objectManager)
                {
                    RaycastHit hit;
                    // When nothing is hit, hit holds default values and the false flag tells
                    // ProcessRaycast to ignore it.
                    objectManager.ProcessRaycast(Physics.Raycast(
                        sceneCamera.ScreenPointToRay(Input.mousePosition), out hit), hit);
                }
                // EventSystem.current.IsPointerOverGameObject() return True if an UI item is selected/hovered. On mouse release we reset this state to false because the next Raycasts order will check if UI is still hovered or not
                if (OverlapMenuOrButton)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        /// <summary>
        /// The cursor sphere only shows while the left button is held, and it hides on release.
        /// </summary>
        private void RefreshCursor()
        {
            if (!showCursor)
            {
                cursorSphere.SetActive(false);
                return;
            }

            if (Input.GetMouseButton(0))
            {
                cursorSphere.SetActive(!OverlapMenuOrButton); // Not display cursor when mouse clicking on UI
                Vector3 vec3 = Input.mousePosition;

                // A nonzero eye texture width means XR rendering is active, so the ray is built
                // from the camera pose instead of ScreenPointToRay.
                if (XRSettings.eyeTextureWidth != 0)
                {
                    float fovToRadToScreen = 1.84f;
                    float eye2Screen = 0.1f; // roughly distance from eyes to screen in meters
                    float halfWidthPix = Screen.width;
                    float halfHeightPix = Screen.height;

                    vec3.x = (vec3.x - (halfWidthPix * 0.5f)) * fovToRadToScreen / halfWidthPix - eye2Screen;
                    vec3.y = (vec3.y - (halfHeightPix * 0.5f)) * fovToRadToScreen / halfWidthPix;
                    vec3.z = 1;
                    RaycastHit hit;
                    if (sceneCamera != null && Physics.Raycast(sceneCamera.transform.position, sceneCamera.transform.TransformDirection(vec3), out hit))
                    {
                        cursorSphere.transform.position = hit.point;
                    }
                }
                else
                {
                    RaycastHit hit;
                    if (sceneCamera != null && Physics.Raycast(sceneCamera.ScreenPointToRay(vec3), out hit))
                    {
                        cursorSphere.transform.position = hit.point;
                    }
                }
            }
            else if (Input.GetMouseButtonUp(0))
            {
                cursorSphere.SetActive(false);
            }
        }

        /// <summary>
        /// This is an orbit model: the camera sits at cameraPoint + rotation * (0, 0, -distance).
        /// With distance 2 and no rotation, it is 2 m behind cameraPoint on z, looking along +z.
        /// </summary>
        private void RefreshCameraPosition()
        {
            // Mouse controller to move camera
            if (!moveCamera || freezeCamera)
            {
                return;
            }

            // Memorize axis position
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(2))
            {
                // Resetting on press keeps the first delta from jumping by the whole travel since
                // the last frame the camera was active.
                lastMousePos = Input.mousePosition;
            }

            // If mouse hoe UI componet don't move the camera           
            if (!OverlapMenuOrButton)
            {
                // Manage Zoom with mouse scroll
                distance -= Input.mouseScrollDelta.y * zoomSpeed * distance * 0.2f;

                // Limite maximum and minimum zoom
                distance = Mathf.Clamp(distance, distanceMinLimit, distanceMaxLimit);
            }

            // Get cursor axis
            Vector2 mouseAxis = GetMouseAxis();

            // Manage camera rotation on left mouse button
            if (Input.GetMouseButton(0))
            {
                // mouseAxis is pixels * 0.05, so 10 px with xSpeed 250 gives 0.5 * 250 * 0.02 =
                // 2.5°.
                xRotation += mouseAxis.x * xSpeed * 0.02f;
                yRotation -= mouseAxis.y * ySpeed * 0.02f;

                // Limite y rotation
                xRotation = ClampAngle(xRotation, xMinLimit, xMaxLimit);
                yRotation = ClampAngle(yRotation, yMinLimit, yMaxLimit);

                // Unclick mouse click detection
                if (Mathf.Abs(mouseAxis.x) >= movementTolerance || Mathf.Abs(mouseAxis.y) >= movementTolerance)
                {
                    // A delta of 0.1 (2 px) or more counts as a drag, which suppresses selection
                    // on release.
                    cameraIsMoving = true;
                }
            }

            // Manage camera Pan on mouse wheel
            if (Input.GetMouseButton(2))
            {
                // Pan scales with distance, so a far camera moves farther per pixel.
                xPan = mouseAxis.x * panSpeed * distance * 0.2f;
                yPan = mouseAxis.y * panSpeed * distance * 0.2f;

                // Update point position with right and up sense of camera * mouse x or y axis
                cameraPoint += sceneCamera.transform.right * -xPan + sceneCamera.transform.up * -yPan;
            }

            // Update camera with new parameter
            Quaternion rotation = Quaternion.Euler(yRotation, xRotation, 0);
            Vector3 vec3 = new Vector3(0.0f, 0.0f, -distance);
            Vector3 position = rotation * vec3 + cameraPoint;

            sceneCamera.transform.rotation = rotation;
            sceneCamera.transform.position = position;
        }

        // Return mouse axis position
        private Vector2 GetMouseAxis()
        {
            // This runs every frame the camera is not frozen, even without a button held, so
            // lastMousePos keeps tracking the mouse.
            Vector3 delta = (Input.mousePosition - lastMousePos) * 0.05f;

            lastMousePos = Input.mousePosition;
            return delta;
        }

        /// <summary>
        /// Convert angle to make calculation easier.
        /// </summary>
        /// <returns></returns>
        private static float ClampAngle(float angle, float min, float max)
        {
            // One turn is unwrapped before clamping, so 370 becomes 10.
            if (angle < -360f)
            {
                angle += 360f;
            }
            if (angle > 360f)
            {
                angle -= 360f;
            }
            return Mathf.Clamp(angle, min, max);
        }

        private void InitCamera()
        {
            distanceInit = distance;
            cameraPoint = cameraTarget ? cameraTarget.position : new Vector3();
            // Yaw goes into xRotation and pitch into yRotation, matching the order in
            // Quaternion.Euler(yRotation, xRotation, 0).
            xRotation = sceneCamera.transform.eulerAngles.y;
            yRotation = Mathf.DeltaAngle(0f, sceneCamera.transform.eulerAngles.x);
        }

        /// <summary>
        /// Re-center the camera around the object selected in Overview
        /// </summary>
        public void RecenterCamera()
        {
            // Mesh bounds are preferred and box colliders are the fallback. If there are neither,
            // cameraPoint and distance stay unchanged.
            if (cameraTarget)
            {
                Bounds targetBounds = new Bounds();
                bool foundCenter = false;
                MeshRenderer[] meshRenderers = cameraTarget.GetComponentsInChildren<MeshRenderer>();
                if (meshRenderers.Length > 0)
                {
                    // Starting from the first bounds avoids a default Bounds, which would pull the
                    // world origin into the box.
                    targetBounds = meshRenderers[0].bounds;
                    for (int i = 1; i < meshRenderers.Length; i++)
                    {
                        targetBounds.Encapsulate(meshRenderers[i].bounds);
                    }
                    cameraPoint = targetBounds.center;
                    foundCenter = true;
                }
                else
                {
                    BoxCollider[] boxColliders = cameraTarget.GetComponentsInChildren<BoxCollider>();
                    if (boxColliders.Length > 0)
                    {
                        targetBounds = boxColliders[0].bounds;
                        for (int i = 1; i < boxColliders.Length; i++)
                        {
                            targetBounds.Encapsulate(boxColliders[i].bounds);
                        }
                        cameraPoint = targetBounds.center;
                        foundCenter = true;
                    }
                }
                if (foundCenter)
                {
                    float maxTargetSize = Mathf.Max(targetBounds.size.x, Mathf.Max(targetBounds.size.y, targetBounds.size.z));
                    // This fits the largest side to the view. For example, FOV 60 and size 1 give
                    // 1 / tan 30° = 1.73.
                    distance = maxTargetSize / Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad);
                }
            }
            else
            {
                InitCamera();
            }
            // The new placement shows at once unless moveCamera is off or the camera is frozen.
            RefreshCameraPosition();
        }
    }
}
