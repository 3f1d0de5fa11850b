using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using UnityEngine;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Haptic;
using XdeNetwork;
using cysario.unity.math;


namespace RalmeTor.Studio
{
	/// <summary>
	/// Interface between the user interface and the actual internal of the simulation for everything concerning manipulators.
	/// </summary>
	public class ManipulatorManager : MonoBehaviour
	{
		System.Globalization.NumberStyles numberStyle = System.Globalization.NumberStyles.Number;
		System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

		PlayerManager player;
		// ---------------------------------------------------
		// GENERAL
		// ---------------------------------------------------
		/// <summary>
		/// Root transform of all the objects of the scene. Useful to insert newly created manipulators into the scene.
		/// </summary>
		public GameObject sceneObjects;
		
		// ---------------------------------------------------
		// ATTRIBUTES for VIRTUAL COMPONENTS
		// ---------------------------------------------------
		/// <summary>
		/// Template for custom velocity-based manipulator.
		/// </summary>
		public GameObject velocityProviderTemplate;
		/// <summary>
		/// Template for keyboard manipulator.
		/// </summary>
		public GameObject keyboardTemplate;
		/// <summary>
		/// Template for spacemouse manipulator.
		/// </summary>
		public GameObject spacemouseTemplate;
		/// <summary>
		/// Template for virtuose manipulator.
		/// </summary>
		public GameObject virtuoseTemplate;
		/// <summary>
		/// Template for steam VR manipulator.
		/// </summary>
		public GameObject steamVRTemplate;

		// ---------------------------------------------------
		// ATTRIBUTES for MANIPULATOR
		// ---------------------------------------------------
		Transform manipulator;
		MANIPULATOR_TYPE manipulatorType = MANIPULATOR_TYPE.NONE;
		List<Transform> allManipulators = new List<Transform>();
		int manipulatorCount = 0;

		// ---------------------------------------------------
		// ATTRIBUTES for OBSERVING CAMERA
		// ---------------------------------------------------
		GameObject mainCamera;                              // up to one main camera with preview
		int additionalCameraCount = 0;                      // additional cameras are all managed by the RalmeTor
		CameraOpenGLGenerator[] additionalCamera;

		/// <summary>
		/// Configuration templates of virtuoses, indexed by their label.
		/// </summary>
		Dictionary<string, VirtuoseConfig> virtuosesTemplates = new Dictionary<string, VirtuoseConfig>();
		
		
		/// <summary>
		/// Each virtuose configuration is a preset of parameters that can be used to configure a virtuose on its startup.
		/// The content are parameters used to to configure a virtuose in the RalmeTor.
		/// The configuration is only used by the Studio while editing a virtual assembly.
		/// </summary>
		public class VirtuoseConfig
		{
			public int attachButton = -1;               ///< button to send the attach command (-1 if undefined)
			public int detachButton = -1;               ///< button to send the detach command (-1 if undefined)
			public int clawPlusButton = -1;             ///< button to send the clawPlus command (-1 if undefined)
			public int clawMinusButton = -1;            ///< button to send the clawMinus command (-1 if undefined)
			public int lockButton = -1;                 ///< button to send the lock command (-1 if undefined)
			public int triggerSource = 0;               ///< where is the impact controlled
			public int triggerIndex = 0;                ///< index of the controller
			public float clawMin = 0.0f;                ///< minumum angle of claw (closed) in rad
			public float clawMax = 0.0f;                ///< maximum angle of claw (open) in rad
			public string address = "";                 ///< address of the system to be managed by the virtuose
			public int buttonMode = -1;                 ///< button mode to use
			public Vector3 baseFrame = Vector3.zero;    ///< Euler angles of the base Frame of the device
			public bool controlTranslationActive = false;            ///< speed control of the device enabled
			public bool controlRotationActive = false;              ///< rotation control of the device enabled
			public double controlRadius = 0.0;          ///< Stop radius with no motion [m]
			public double controlAngle = 0.0;          ///< Stop angle with no motion [deg]
			public string description = "";             ///< description of the device
		}
		
		/// <summary>
		/// Types of manipulators.
		/// </summary>
		public enum MANIPULATOR_TYPE
		{
			NONE = 0,
			CUSTOM_VELOCITY_PROVIDER_VBM = 1,      ///< Custom velocity-based manipulator provided by python
			KEYBOARD_VBM = 2,                      ///< Keyboard velocity-based manipulator
			SPACEMOUSE_VBM = 3,                    ///< Spacemouse velocity-based manipulator
			VIRTUOSE_HBM = 4,                      ///< Virtuose haptic-based manipulator
			STEAM_VR_VBM = 5,                      ///< SteamVR velocity-based manipulator
		};

		/// <summary>
		/// Accessor to the currently manipulated transform.
		/// </summary>
		public Transform Manipulator { get { return manipulator; } }
		/// <summary>
		/// Accessor to the type of manipulation of the current manipulator.
		/// </summary>
		public MANIPULATOR_TYPE ManipulatorType { get { return manipulatorType; } }
		/// <summary>
		/// Accessor to the number of manipulators available in the scene.
		/// </summary>
		public int ManipulatorCount { get { return manipulatorCount; } }
		/// <summary>
		/// Accessor to the number of additional cameras available in the scene.
		/// </summary>
		public int AdditionalCameraCount { get { return additionalCameraCount; } }
		/// <summary>
		/// Accessor to the name of an additional camera.
		/// </summary>
		public string AdditionalCameraName(int index) { return additionalCamera[index]?.label ?? ""; }
		
		/// <summary>
		/// Awake
		/// </summary>
		private void Awake()
		{
			player = GameObject.FindObjectOfType<PlayerManager>();
		}

		/// <summary>
		/// Sets the target transform for a specified manipulator transform.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <param name="rbt">Transform of the target to set.</param>
		public void SetCurrentTargetManipulationTarget(Transform manipTransform, Transform rbt)
		{
			XdeManipulator m = manipTransform.GetComponent<XdeManipulator>();
			if (m == null)
				return;
			if (rbt != null)
			{
                XdeRigidBody rb = rbt.GetComponent<XdeRigidBody>();
                // The rigid body is only linked when the target is a known kinematic part type.
                // Any other transform clears the target.
                m.SetTargetRigidBody(KinematicsManager.GetPartType(rbt) != default(KinematicsManager.PartType) ? rb : null);
            }
			else
                m.SetTargetRigidBody(null);
		}
		/// <summary>
		/// Accessor to the number of cameras available in the scene.
		/// </summary>
		public int CameraCount
		{
			get
			{
				// Cameras are counted as the main camera first, then one per player, then the
				// additional cameras found under sceneObjects.
				int n = 1;				// main camera
				n += player.players.Count;          // players
				n += additionalCameraCount;         // additional camera
				return n;
			}
		}

        public void RefreshCameraCount()
		{ 
			mainCamera = Camera.main?.gameObject;
			// Only cameras under sceneObjects are picked up. Call this after cameras are added or
			// removed, or AdditionalCameraName and GetAdditionalCamera will use a stale array.
			additionalCamera = sceneObjects.GetComponentsInChildren<CameraOpenGLGenerator>();
			additionalCameraCount = additionalCamera?.Length ?? 0;
		}

		private Transform GetPlayerCamera(int index, XdeManipulatorComplement.CAMERA_FRAME cameraFrame)
		{
			int n = player.PlayerCount;
			// Negative indices pass this test and reach players[index], which throws. Only indices
			// at or above PlayerCount take the warning path.
			if (index < n)
			{
				GameObject p = player.players[index].player;
				// A player entry without a game object falls back to the main camera as the root
				// of the search.
				Transform trigger = (p != null ? p.transform : mainCamera?.transform);
				if (trigger != null)
				{
					switch (cameraFrame)
					{
						case XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME:
							{
								// HTCVive is searched before SteamVR, and inside the device node
								// the eye camera comes before head, then a plain "Camera" child.
								// Changing this order changes which frame a manipulator observes
								// through.
								Transform devices = trigger.Find("Devices")?.Find("HTCVive");
								if (devices == null)
								{
									devices = trigger.Find("Devices")?.Find("SteamVR");
								}
								Transform result = null;
								if (devices != null)
								{
									result = devices.Find("Camera (eye)");
									if (result == null)
									{
										result = devices.Find("Camera (head)");
									}
									if (result == null)
									{
										result = devices.Find("Camera");
									}
									// When a VR device node exists but none of the camera names
									// match, this returns null. It does not fall back to the
									// desktop or main camera.
									return result;
                                }
                                else
                                {
                                    Transform desktopCamera = trigger.Find("DesktopCamera");
                                    if (desktopCamera != null)
                                    {
										return desktopCamera.transform;
                                    }
                                    return mainCamera?.transform;
                                }
							}
						case XdeManipulatorComplement.CAMERA_FRAME.ZERO_FRAME:
							{
								Transform zero = trigger.Find("Zero");
								if (zero != null)
								{
									return zero.transform;
                                }
                                return null;
                            }
						case XdeManipulatorComplement.CAMERA_FRAME.EYE_2D_FRAME:
							{
								// The 2D frame is built on top of the eye frame, so it follows the
								// same VR-then-desktop search.
								Transform camera = GetPlayerCamera(index, XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME);
								if (camera)
								{
									// One projection under the player is reused. A new projected
									// object is created only on the first request, and later calls
									// return the same one.
									Transform2DProjection projection = trigger.GetComponentInChildren<Transform2DProjection>();
                                    if (projection == null)
                                    {
										GameObject projectedFrame = new GameObject(camera.name + "(Projected)");
										projection = projectedFrame.AddComponent<Transform2DProjection>();
										projection.projectedTransform = camera;
										if (camera.parent != null)
										{
										// The projected frame is placed as a sibling right after
										// the camera, so it shares the camera's parent space. The
										// camera itself is used as parent only when it has no
										// parent.
										projectedFrame.transform.SetParent(camera.parent);
										}
										else
                                    	{
											projectedFrame.transform.SetParent(camera);
										}
										projectedFrame.transform.SetSiblingIndex(camera.GetSiblingIndex() + 1);
									}
									return projection.transform;
								}
								return null;
							}
					}
				}
				else
				{
					return null;
				}
			}
			else
			{
				Debug.LogWarning("Invalid number of player " + index);
			}
			// This point is reached on an invalid player index, or when a camera frame value has
			// no case above. Both get the main camera.
			return mainCamera?.transform;
		}

        private Transform GetAdditionalCamera(int index)
        {
            // Without a prior RefreshCameraCount, additionalCamera is null and Length throws.
            if ((index >= 0) && (index < additionalCamera.Length))
            {
				return additionalCamera[index].Preview?.transform;
			}
			return mainCamera?.transform;
        }

        

        /// <summary>
        /// Retrieves the viewing transform of the specified camera.
        /// </summary>
        /// <param name="cameraType">Type of the camera.</param>
        /// <param name="cameraIndex">Index of the camera.</param>
        /// <param name="cameraFrame">Frame of the camera.</param>
        /// <returns>Transform of the viewing point. Main camera by default.</returns>
        public Transform GetCamera(XdeManipulatorComplement.CAMERA_TYPE cameraType, int cameraIndex, XdeManipulatorComplement.CAMERA_FRAME cameraFrame)
		{
			switch (cameraType)
			{				
				case XdeManipulatorComplement.CAMERA_TYPE.MAIN_CAMERA:
					// Unlike the other branches, this dereferences mainCamera without a null
					// check. It therefore throws if no main camera was found at refresh time.
					return mainCamera.transform;
				case XdeManipulatorComplement.CAMERA_TYPE.PLAYER_CAMERA:
					return GetPlayerCamera(cameraIndex, cameraFrame);
				case XdeManipulatorComplement.CAMERA_TYPE.ADDITIONAL_CAMERA:
					return GetAdditionalCamera(cameraIndex);
			}

			return mainCamera?.transform;
		}
		
		/// <summary>
		/// Sees if the part is valid, i.e. holds a component of the desired type.
		/// </summary>
		/// <param name="target">Part to check (can be null).</param>
		/// <param name="result">Reference to a component with the desired type.</param>
		/// <returns>True if the component was found, false otherwise.</returns>
		public static bool IsPartValid<T>(Transform target, out T result) where T : UnityEngine.Component
		{
			result = null;
			if (target != null)
			{
				result = target.GetComponent<T>();
			}
			return (result != null);
		}
		
		public static bool IsPartValid<T>(Transform target) where T : UnityEngine.Component
		{
			T result = null;
			return IsPartValid<T>(target, out result);
		}
		

		/// <summary>
		/// Creates a manipulator and inserts it into the scene.
		/// </summary>
		/// <param name="manipulatorType">Type of the manipulator.</param>
		public void CreateManipulator(MANIPULATOR_TYPE manipulatorType)
		{
			switch (manipulatorType)
			{
				case MANIPULATOR_TYPE.CUSTOM_VELOCITY_PROVIDER_VBM:
					GameObject.Instantiate(velocityProviderTemplate).transform.parent = sceneObjects.transform;
					break;
				case MANIPULATOR_TYPE.KEYBOARD_VBM:
					GameObject.Instantiate(keyboardTemplate).transform.parent = sceneObjects.transform;
					break;
				case MANIPULATOR_TYPE.SPACEMOUSE_VBM:
					GameObject.Instantiate(spacemouseTemplate).transform.parent = sceneObjects.transform;
					break;				
				case MANIPULATOR_TYPE.VIRTUOSE_HBM:
					GameObject.Instantiate(virtuoseTemplate).transform.parent = sceneObjects.transform;
					break;
				case MANIPULATOR_TYPE.STEAM_VR_VBM:
					GameObject.Instantiate(steamVRTemplate).transform.parent = sceneObjects.transform;
					break;				
			}
		}

		/// <summary>
		/// Destroys the current manipulator.
		/// Gets rid of the gripper controller of its associated robot configuration first.
		/// </summary>
		public void DestroyManipulator()
		{
			XdeManipulatorComplement manipComp;
			XdeRobotConfiguration cfg;
			// The gripper controller is torn down before the manipulator object is destroyed,
			// while the robot configuration is still reachable through the complement.
			if (IsPartValid(manipulator, out manipComp) && manipComp.robotConfiguration != null && IsPartValid(manipComp.robotConfiguration, out cfg))
			{
				RobotManager.DestroyGripperController(cfg.transform);
			}
			if (manipulator)
			{
				// DestroyImmediate removes the object at once. The cached manipulator becomes a
				// destroyed reference, and allManipulators keeps it until RefreshManipulatorCount
				// runs.
				DestroyImmediate(manipulator.gameObject);
			}
		}

		/// <summary>
		/// Counts the number of available manipulators.
		/// </summary>
		public void RefreshManipulatorCount()
		{
			// The list is rebuilt from the scene hierarchy each time. Indices handed out before
			// this call may point to a different manipulator afterwards.
			allManipulators = new List<Transform>();
			RalmeTor.Core.XdeManipulator[] xdeManipulators = sceneObjects.GetComponentsInChildren<RalmeTor.Core.XdeManipulator>();
			for (int i = 0; i < xdeManipulators.Length; i++)
			{
				// Position-based manipulators are left out, so they can never be selected through
				// SetCurrentManipulator or counted in ManipulatorCount.
				if (xdeManipulators[i] as RalmeTor.Core.XdePositionBasedManipulator == null)
					allManipulators.Add(xdeManipulators[i].transform);
			}
			manipulatorCount = allManipulators.Count;
		}

		/// <summary>
		/// Sets the currently manipulated transform and its associated manipulation type.
		/// Returns false if invalid index.
		/// </summary>
		/// <param name="index">Index of the manipulator to set.</param>
		/// <returns>True if manipulator is valid (@index>0 && @index<=ManipulatorCount).</returns>
		public bool SetCurrentManipulator(int index)
		{
			// Valid indices are 1-based, from 1 to ManipulatorCount, so index 1 selects
			// allManipulators[0]. An index of 0 or out of range clears the current manipulator,
			// and manipulatorType then becomes NONE.
			bool success = (index > 0) && (index <= ManipulatorCount);
			if (success)
			{
				manipulator = allManipulators[index - 1]?.gameObject?.transform;
			}
			else
			{
				manipulator = null;
			}
			// The type is recomputed on every call, including a failed one, so Manipulator and
			// ManipulatorType are never left out of step.
			manipulatorType = GetManipulationType(manipulator);
			return success;
		}

		/// <summary>
		/// Returns the manipulator type for the specified manipulator.
		/// </summary>
		/// <param name="value">Transform of a manipulator.</param>
		/// <returns>Type of the manipulator.</returns>
		public MANIPULATOR_TYPE GetManipulationType(Transform value)
		{
			XdeManipulatorComplement manipComp = value?.GetComponent<XdeManipulatorComplement>();
			return (manipComp != null ? manipComp.type : MANIPULATOR_TYPE.NONE);
		}

		/// <summary>
		/// Retrieves the target transform of the specified manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <returns>Transform of the target of the manipulator, or null if the target is invalid.</returns>
		public Transform GetManipulationTarget(Transform manipTransform)
		{
			XdeManipulator manip = manipTransform.GetComponent<XdeManipulator>();
			if (manip?.TargetRigidBody != null)
			{
				return manip.TargetRigidBody.transform;
			}
			return null;
		}

		/// <summary>
		/// Retrieves the device associated with the manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <returns>Transform of the device associated with the manipulator, or null if the device is invalid.</returns>
		public Transform GetManipulationDevice(Transform manipTransform)
		{
			XdeVelocityBasedManipulator vbm = manipTransform.GetComponent<XdeVelocityBasedManipulator>();
			if (vbm?.device != null)
			{
				return vbm.device?.transform;
			}
			XdeHapticManipulator hbm = manipTransform.GetComponent<XdeHapticManipulator>();
			if (hbm?.device != null)
			{
				return hbm.device?.transform;
			}
			return null;
		}

		/// <summary>
		/// Retrieves the auto-attach flag of the specified manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <returns>Value of the auto-attach flag.</returns>
		public bool GetManipulationAutoAttach(Transform manipTransform)
		{
			XdeManipulator manip = manipTransform.GetComponent<XdeManipulator>();
			return (manip != null ? manip.AutoAttach : false);
		}

		/// <summary>
		/// Changes the auto-attach flag of the specified manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <param name="value">New value of the auto-attach flag.</param>
		public void SetManipulationAutoAttach(Transform manipTransform, bool value)
		{
			XdeManipulatorComplement manipComp = null;			
			if (IsPartValid<XdeManipulatorComplement>(manipTransform, out manipComp))
			{
				// Virtuose manipulators ignore every auto-attach change here, whether the new
				// value is true or false.
				if (manipComp.type == MANIPULATOR_TYPE.VIRTUOSE_HBM)
				{
					// to avoid endless toogling of the auto-attach state of a Virtuose object.
			        // Other types than Virtuose ignore a set to true statement when already set to true.
					return;
				}			
			}

			XdeManipulator manip = null;
			if (IsPartValid(manipTransform, out manip))
			{
				manip.AutoAttach = value;
			}
		}

		/// <summary>
		/// Attach manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		public void AttachManipulator(Transform manipTransform)
		{
			XdeManipulator manip = null;
			if (IsPartValid(manipTransform, out manip))
			{
				manip.AttachAsync();
			}
		}

		/// <summary>
		/// Detach manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		public void DetachManipulator(Transform manipTransform)
		{
			XdeManipulator manip = null;
			if (IsPartValid(manipTransform, out manip))
			{
				manip.DetachAsync();
			}
		}

		/// <summary>
		/// Retrieves the client id of a manipulator-based object.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <returns>Identifier of the client.</returns>
		public int GetManipulationClient(Transform manipTransform)
		{
			string clientId = "";
			XdeIdentity identity = null;
			if (IsPartValid(manipTransform, out identity))
			{
				// The client id is expected in the form written by SetManipulationClient,
				// "player_" followed by a number. Substring(7) drops those seven characters, so
				// "player_3" gives 3. Shorter ids fall back to client 1.
				if (identity.clientId.Length >= 8)
					clientId = identity.clientId.Substring(7);
			}
			if (clientId == "")
				return 1;
			// A suffix that is not an integer makes int.Parse throw. There is no fallback here.
			return int.Parse(clientId, CultureInfo.InvariantCulture.NumberFormat);
		}

		/// <summary>
		/// Associate a client id to a manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <param name="index">Id of the player.</param>
		public void SetManipulationClient(Transform manipTransform, int index)
		{
			XdeIdentity identity = null;
			if (IsPartValid(manipTransform, out identity))
			{
				// This writes the "player_" prefix that GetManipulationClient strips with
				// Substring(7). Both methods must change together.
				identity.clientId = "player_" + index;
			}
		}

		/// <summary>
		/// Retrieves the observation frames associated with a manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <param name="cameraType">Type of camera used as observation.</param>
		/// <param name="cameraIndex">Index of the camera within the type of camera.</param>
		/// <param name="cameraFrame">Frame of the camera.</param>
		public void GetObservationFrameInfo(Transform manipTransform, out XdeManipulatorComplement.CAMERA_TYPE cameraType, out int cameraIndex, out XdeManipulatorComplement.CAMERA_FRAME cameraFrame)
		{
			cameraType = XdeManipulatorComplement.CAMERA_TYPE.MAIN_CAMERA;
			cameraIndex = 0;
			cameraFrame = XdeManipulatorComplement.CAMERA_FRAME.EYE_FRAME;
			XdeManipulatorComplement manipComp = null;
			if (IsPartValid(manipTransform, out manipComp))
			{
				cameraType = manipComp.cameraType;
				cameraIndex = manipComp.cameraIndex;
				cameraFrame = manipComp.cameraFrame;
			}
		}

		/// <summary>
		/// Associates a camera as observation frame for a manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <param name="cameraType">Type of camera to use.</param>
		/// <param name="cameraIndex">Index of the camera within the type of camera.</param>
		/// <param name="cameraFrame">Frame of the camera.</param>
		public void SetObservationFrameInfo(Transform manipTransform, XdeManipulatorComplement.CAMERA_TYPE cameraType, int cameraIndex, XdeManipulatorComplement.CAMERA_FRAME cameraFrame)
		{
			XdeManipulatorComplement manipComp = null;
			if (IsPartValid(manipTransform, out manipComp))
			{
				manipComp.cameraType = cameraType;
				manipComp.cameraIndex = cameraIndex;
				manipComp.cameraFrame = cameraFrame;
			}
		}

		/// <summary>
		/// Associates a frame of reference as observation frame for a manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <param name="frame">Frame of the camera.</param>
		public void SetObservationFrame(Transform manipTransform, Transform frame)
		{
			XdeVelocityBasedManipulator vbm;
			if (IsPartValid(manipTransform, out vbm))
			{
				vbm.observationFrame= frame;
				return;
			}
			XdeVirtuose virtuose;
			if (IsPartValid(manipTransform, out virtuose))
			{
				virtuose.observationFrame = frame;
				return;
			}
		}

		/// <summary>
		/// Retrieves the description of a manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <returns>Description of the manipulator.</returns>
		public string GetManipulatorDescription(Transform manipTransform)
		{
			XdeManipulatorComplement manipComp = null;
			if (!IsPartValid<XdeManipulatorComplement>(manipTransform, out manipComp))
			{
				return "";
			}
			return manipComp.description;
		}

		/// <summary>
		/// Sets the description of a manipulator.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		public void SetManipulatorDescription(Transform manipTransform, string description)
		{
			XdeManipulatorComplement manipComp = null;
			if (IsPartValid<XdeManipulatorComplement>(manipTransform, out manipComp))
			{
				manipComp.description = description;
			}
		}

		/// <summary>
		/// Retrieves the desired velocity associated with a custom manipulator of velocity type.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>True if successful.</returns>
		public bool GetDesiredVelocity(Transform trans, out Twist velocity)
		{
			XdeCustomVelocityProvider manip;
			if (!IsPartValid<XdeCustomVelocityProvider>(trans, out manip))
			{
				velocity = new Twist();
				return false;
			}
			velocity = manip.velocity;
			return true;
		}


		/// <summary>
		/// Sets the desired velocity associated with a manipulator of velocity type.
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="velocity">Velocity to set.</param>
		/// </summary>
		public void SetDesiredVelocity(Transform trans, Twist velocity)
		{
			XdeCustomVelocityProvider manip;
			if (IsPartValid<XdeCustomVelocityProvider>(trans, out manip))
			{
				manip.velocity = velocity;
			}
		}
		
		/// <summary>
		/// Retrieves the inputs of a keyboard.
		/// </summary>
		/// <param name="trans">Transform of the keyboard.</param>
		/// <param name="upKey">Key to go up.</param>
		/// <param name="downKey">Key to go down.</param>
		/// <param name="leftKey">Key to go left.</param>
		/// <param name="rightKey">Key to go right.</param>
		/// <param name="backKey">Key to go backward.</param>
		/// <param name="frontKey">Key to go forward.</param>
		/// <returns>True if manipulator is valid.</returns>
		public bool GetKeyboardInputs(Transform trans,
			out KeyCode upKey, out KeyCode downKey,
			out KeyCode leftKey, out KeyCode rightKey,
			out KeyCode backKey, out KeyCode frontKey)
		{
			XdeCustomKeyboard t = trans?.GetComponent<XdeCustomKeyboard>();
			XdeCustomKeyboard result = t;
			if (!IsPartValid<XdeCustomKeyboard>(trans, out result))
			{
				upKey = downKey = leftKey = rightKey = backKey = frontKey = KeyCode.None;
				return false;
			}

			upKey = result.upKey;
			downKey = result.downKey;
			leftKey = result.leftKey;
			rightKey = result.rightKey;
			backKey = result.backKey;
			frontKey = result.frontKey;
			return true;
		}

		/// <summary>
		/// Sets the gain on the linear part of a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <param name="value">Value of the gain.</param>
		public void SetSpacemouseLinearSpeedGain(Transform smt, double value)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return;
			}
			smm.SetLinearSpeed(value);
		}

		/// <summary>
		/// Sets the gain on the angular part of a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <param name="value">Value of the gain.</param>
		public void SetSpacemouseAngularSpeedGain(Transform smt, double value)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return;
			}
			smm.SetAngularSpeed(value);
		}

		/// <summary>
		/// Sets dominating mode on a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <param name="value">Value of the flag.</param>
		public void SetSpacemouseDominatingMode(Transform smt, bool value)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return;
			}
			smm.dominatingModeOn = value;
		}

		/// <summary>
		/// Retrieves the number of spacemouse seen by the system.
		/// </summary>
		/// <returns>Number of spacemouse available.</returns>
		public int GetSpacemouseCount()
		{
			return XdeSpaceMouseBridge.SpacemouseCount();
		}

		/// <summary>
		/// Retrieves the specific type of a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <returns>Type of the device.</returns>
		public async Task<string>  GetSpacemouseType(Transform smt)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return null;
			}
			if (XdeScene.FindObjectOfType<XdeScene>().SimulationState == SIMULATION_STATE.STARTED)		// cannot retrieve data for the device when not connected... (either NOT_STARTED before started or STANBY after)
			{
				return await smm.GetSpacemouseTypeAsync();
			}
			return "Simulation not started yet";
		}

		/// <summary>
		/// Retrieves the gain on the linear part of a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <returns>Value of the gain.</returns>
		public double GetSpacemouseLinearSpeedGain(Transform smt)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return 0.0;
			}
			return smm.LinearSpeed;
		}

		/// <summary>
		/// Retrieves the gain on the angular part of a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <returns>Value of the gain.</returns>
		public double GetSpacemouseAngularSpeedGain(Transform smt)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return 0.0;
			}
			return smm.AngularSpeed;
		}

		/// <summary>
		/// Retrieves the dominating mode of a spacemouse.
		/// </summary>
		/// <param name="smt">Transform of the spacemouse.</param>
		/// <returns>Value of the flag.</returns>
		public bool GetSpacemouseDominatingMode(Transform smt)
		{
			XdeSpaceMouse smm;
			if (!IsPartValid<XdeSpaceMouse>(smt, out smm))
			{
				return false;
			}
			return smm.dominatingModeOn;
		}

		/// <summary>
		/// Retrieves the target of the specified robot configuration.
		/// </summary>
		/// <param name="robotTransform">Transform of the robot configuration.</param>
		/// <returns>Target of the controller, or null if anything fails.</returns>
		public Transform GetRobotTarget(Transform robotTransform)
		{
			XdeRobotConfiguration robotCfg = null;
			if (IsPartValid<XdeRobotConfiguration>(robotTransform, out robotCfg))
			{
				// This assumes a valid configuration always has a target. A null target throws.
				return robotCfg.target.transform;
			}

			return null;
		}

		/// <summary>
		/// Retrieves the name of the robot configuration.
		/// </summary>
		/// <returns>Name of the robot.</returns>
		public string GetRobotName()
		{
			XdeManipulatorComplement manipComp = null;
			if (IsPartValid<XdeManipulatorComplement>(manipulator, out manipComp) && manipComp.robotConfiguration != null)
			{
				return manipComp.robotConfiguration.name;
			}
			return null;
		}

		/// <summary>
		/// Retrieves the robot configuration associated with manipulators.
		/// </summary>
		/// <returns>Transform of the configuration of the robot.</returns>
		public Transform GetRobotConfiguration()
		{
			XdeManipulatorComplement manipComp = null;
			if (IsPartValid<XdeManipulatorComplement>(manipulator, out manipComp) && manipComp.robotConfiguration != null)
			{
				return manipComp.robotConfiguration.transform;
			}

			return null;
		}
				
		/// <summary>
		/// Sets the configuration of the robot associated with a manipulator, including the end-effector tip (TC) and associated gripper.
		/// </summary>
		/// <param name="trans">Transform of the robot to set.</param>
		public void SetRobotConfiguration(Transform trans)
		{
			XdeManipulatorComplement manipComp = null;
			// The old gripper controller is removed before the new configuration replaces it, so a
			// robot never keeps a controller from a previous manipulator.
			if (IsPartValid<XdeManipulatorComplement>(manipulator, out manipComp))
			{
				XdeRobotConfiguration cfg = null;
				if (manipComp.robotConfiguration != null && IsPartValid<XdeRobotConfiguration>(manipComp.robotConfiguration, out cfg))
				{
					RobotManager.DestroyGripperController(cfg.transform);
				}
				manipComp.robotConfiguration = trans;
			}
			// Passing null clears the association and creates no new gripper controller.
			if (trans != null)
			{
				XdeRobotConfiguration cfg = null;
				if (!IsPartValid<XdeRobotConfiguration>(trans, out cfg))
				{
					return;
				}
				// manipComp is null here if the current manipulator has no complement. The switch
				// then throws even though trans is a valid configuration.
				switch (manipComp.type)
				{
					case MANIPULATOR_TYPE.NONE:
						break;
					case MANIPULATOR_TYPE.VIRTUOSE_HBM:
						RobotManager.AssociateVirtuoseGripperController(cfg.transform, manipulator);
						break;
					default:
						RobotManager.AssociateSimpleGripperController(cfg.transform);
						break;
				}
			}
		}

		/// <summary>
		/// Creates a manipulator target according to scenario.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		public void CreateTargetManipulatorAccordingScenario(Transform trans)
		{
			XdeVelocityBasedManipulator manipulator = null;
			XdeAsbManipulatorTargetAccordingScenario manipAccordingScenario = null;
			// The component is only added once. A manipulator that already has one keeps its
			// current scenario.
			if (IsPartValid<XdeVelocityBasedManipulator>(trans, out manipulator) && !IsPartValid<XdeAsbManipulatorTargetAccordingScenario>(trans, out manipAccordingScenario))
			{
				manipAccordingScenario = trans.gameObject.AddComponent<XdeAsbManipulatorTargetAccordingScenario>();
				manipAccordingScenario.manipulator = manipulator;
			}
		}

		public void RemoveTargetManipulatorAccordingScenario(Transform trans)
		{
			XdeAsbManipulatorTargetAccordingScenario manipAccordingScenario = null;
			if (IsPartValid<XdeAsbManipulatorTargetAccordingScenario>(trans, out manipAccordingScenario))
			{
				GameObject.Destroy(manipAccordingScenario);
			}
		}

		/// <summary>
		/// Sets the scenario of the targetManipulatorAccordingScenario.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="scenario">Scenario of the target manipulator.</param>
		public void SetManipulatorScenario(Transform trans, XdeAsbScenario scenario )
		{
			XdeAsbManipulatorTargetAccordingScenario manipAccordingScenario = null;
			if (IsPartValid<XdeAsbManipulatorTargetAccordingScenario>(trans, out manipAccordingScenario))
			{
				manipAccordingScenario.Scenario = scenario;
			}
		}

		public bool GetTargetManipulatorAccordingScenario(Transform manipTransform)
		{
			if (!manipTransform.GetComponent<XdeAsbManipulatorTargetAccordingScenario>())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Retrieves the scenario of the TargetmanipulatorAccordingScenario.
		/// </summary>
		/// <param name="manipTransform">Transform of the manipulator.</param>
		/// <returns>Scenario of the Target manipulator.</returns>
		public XdeAsbScenario GetTargetManipulatorScenario(Transform manipTransform)
		{
			XdeAsbManipulatorTargetAccordingScenario manip = manipTransform.GetComponent<XdeAsbManipulatorTargetAccordingScenario>();
			if (!manip)
			{
                return null;
			}
            return manip.Scenario;
        }
        
        /// <summary>
        /// Retrieves the IP address of a manipulated virtuose.
        /// </summary>
        /// <param name="manipulator">Transform of the manipulator</param>
        /// <returns>IP address.</returns>
        public string GetVirtuoseAddress(Transform manipulator)
        {
            XdeVirtuose virtuose = null;
            if (!IsPartValid<XdeVirtuose>(manipulator, out virtuose))
            {
                return "";
            }
            return virtuose.address;
        }

		/// <summary>
		/// Sets the IP address of a manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of the manipulator.</param>
		/// <param name="address">IP address to set.</param>
		public void SetVirtuoseAddress(Transform manipulator, string address)
		{
			XdeVirtuose virtuose = null;
			if (IsPartValid<XdeVirtuose>(manipulator, out virtuose))
			{
				virtuose.address = address;
			}
		}

		/// <summary>
		/// Retrieves the button mode of a manipulated haptic device.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <returns>Button mode, 0 if the manipulator is invalid.</returns>
		public int GetVirtuoseButtonMode(Transform manipulator)
		{
			XdeVirtuose virtuose;
			if (IsPartValid<XdeVirtuose>(manipulator, out virtuose))
			{
				return (int)virtuose.buttonMode;
			}
			return 0;
		}
		/// <summary>
		/// Sets the button mode of a manipulated haptic device.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="value">Value to set.</param>
		public void SetVirtuoseButtonMode(Transform manipulator, int value)
		{
			XdeVirtuose virtuose;
			if (!IsPartValid<XdeVirtuose>(manipulator, out virtuose))
			{
				return;
			}
			virtuose.buttonMode = (xde_types.haptic.button_mode)value;
		}

		/// <summary>
		/// Retrieves the offset associated with a manipulated haptic device.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <returns>Offset frame.</returns>
		public Vector3 GetVirtuoseBaseFrame(Transform manipulator)
		{
			XdeVirtuose trans;
			if (IsPartValid<XdeVirtuose>(manipulator, out trans))
			{
				return trans.baseFrame;
			}
			// By default, base frame is the following: (X,Y,Z) == (1,0,0) <=> (-90°,0,0)
			const float BASE_X = 270.0f; // -90 in Euler X angle is translated to 270
			const float BASE_Y = 0.0f;
			const float BASE_Z = 0.0f;
			return new Vector3(BASE_X, BASE_Y, BASE_Z);
		}
		/// <summary>
		/// Associates an offset to a manipulated haptic device.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="baseFrame">Base frame.</param>
		public void SetVirtuoseBaseFrame(Transform manipulator, Vector3 baseFrame)
		{
			XdeVirtuose  virtuose;
			if (IsPartValid<XdeVirtuose>(manipulator, out virtuose))
			{
				virtuose.baseFrame = baseFrame;
			}
		}

        /// <summary>
        /// Retrieves all the buttons of a manipulator.
        /// </summary>
        /// <param name="manipulator">Transform of the manipulator.</param>
        /// <param name="attachButton">Button to wait for attach.</param>
        /// <param name="detachButton">Button to wait for detach.</param>
        /// <param name="lockButton">Button to wait for lock.</param>
		public void GetVirtuoseButtons(Transform manipulator, out int attachButton, out int detachButton, out int lockButton)
		{
			attachButton = -1;
			detachButton = -1;
			lockButton = -1;
			XdeVirtuoseButtonListener manipList;
			if (IsPartValid<XdeVirtuoseButtonListener>(manipulator, out manipList))
			{
				attachButton = manipList.attachButtonIndex;
				detachButton = manipList.detachButtonIndex;
				lockButton = manipList.lockButtonIndex;
			}
		}

		/// <summary>
		/// Sets all the buttons available on a virtuose manipulated haptic device.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="attachButton">Value to set for attach button. Use -1 to undefine it.</param>
		/// <param name="detachButton">Value to set for detach button. Use -1 to undefine it.</param>
		/// <param name="lockButton">Value to set for lock button. Use -1 to undefine it.</param>
		public void SetVirtuoseButtons(Transform manipulator, int attachButton, int detachButton, int lockButton = -1)
		{
			XdeVirtuose virtuose;
			if (!IsPartValid<XdeVirtuose>(manipulator, out virtuose))
			{
				return;
			}
			// The button listener is created on demand and rewired on every call, so it always
			// points at this virtuose and its haptic manipulator.
			XdeVirtuoseButtonListener manipList = virtuose.GetComponent<XdeVirtuoseButtonListener>();
			if (manipList == null)
            {
				manipList = virtuose.gameObject.AddComponent<XdeVirtuoseButtonListener>();
			}
			manipList.attachButtonIndex = attachButton;
			manipList.detachButtonIndex = detachButton;
			manipList.lockButtonIndex = lockButton;
			manipList.virtuose = virtuose;
			manipList.manipulator = virtuose.GetComponent<XdeHapticManipulator>();
		}

		/// <summary>
		/// Sets the claw configuration on a robot manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="closeAngle">Angle of closure (minimum).</param>
		/// <param name="openAngle">Angle of opening (maximum).</param>
        /// <param name="positiveRotationButton">Button for positive rotation.</param>
        /// <param name="negativeRotationButton">Button for negative rotation.</param>
        /// <param name="triggerSource">Trigger source (0: Hand, 1: UI, 2: Python).</param>
        /// <param name="triggerIndex">Trigger index.</param>
        public void SetVirtuoseClawConfiguration(Transform trans, double closeAngle, double openAngle, int positiveRotationButton, int negativeRotationButton, int triggerSource, int triggerIndex)
        {
			XdeManipulatorComplement manipComp = null;
			if (!IsPartValid<XdeManipulatorComplement>(trans, out manipComp))
			{
				return;
			}
			manipComp.closeAngle = (float)closeAngle;
			manipComp.openAngle = (float)openAngle;
            manipComp.positiveRotationButton = positiveRotationButton;
            manipComp.negativeRotationButton = negativeRotationButton;
            manipComp.triggerSource = triggerSource;
            manipComp.triggerIndex = triggerIndex;
            XdeRobotConfiguration robotCfg = null;
			// The values are stored on the complement first, so they survive even without a robot.
			// They are also pushed to the robot when one is linked.
			if (IsPartValid<XdeRobotConfiguration>(manipComp.robotConfiguration, out robotCfg))
			{
				RobotManager.ApplyConfiguration(robotCfg.transform, closeAngle, openAngle, positiveRotationButton, negativeRotationButton, triggerSource, triggerIndex);
            }
			
		}

		/// <summary>
		/// Retrieves the claw configuration on a robot manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="closeAngle">Angle of closure (minimum).</param>
		/// <param name="openAngle">Angle of opening (maximum).</param>
        /// <param name="positiveRotationButton">Button for positive rotation.</param>
        /// <param name="negativeRotationButton">Button for negative rotation.</param>
        /// <param name="triggerSource">Trigger source (0: Hand, 1: UI, 2: Python).</param>
        /// <param name="triggerIndex">Trigger index.</param>
        /// <returns>True if successful.</returns>
        public bool GetVirtuoseClawConfiguration(Transform trans,
			out double closeAngle, out double openAngle,
			out int positiveRotationButton, out int negativeRotationButton,
			out int triggerSource, out int triggerIndex)
		{
			closeAngle = 0.0;
			// The default open angle of 1 is returned alongside false when the part is invalid, so
			// callers should check the return value.
			openAngle = 1.0;
            positiveRotationButton = -1;
            negativeRotationButton = -1;
            triggerSource = 0;
            triggerIndex = 0;

            XdeManipulatorComplement manipComp = null;
			if (!IsPartValid<XdeManipulatorComplement>(trans, out manipComp))
			{
				return false;
			}
            XdeRobotConfiguration robotCfg = null;
            // When a robot is linked, its live configuration wins over the values cached on the
            // complement.
            if ((manipComp.robotConfiguration != null) && IsPartValid<XdeRobotConfiguration>(manipComp.robotConfiguration.transform, out robotCfg))
			{
                RobotManager.ReadConfiguration(robotCfg.transform, ref closeAngle, ref openAngle, ref positiveRotationButton, ref negativeRotationButton, ref triggerSource, ref triggerIndex);
                return true;
            }
			closeAngle = manipComp.closeAngle;
			openAngle = manipComp.openAngle;

            positiveRotationButton = manipComp.positiveRotationButton;
            negativeRotationButton = manipComp.negativeRotationButton;

            triggerSource = manipComp.triggerSource;
            triggerIndex = manipComp.triggerIndex;
            return true;
		}

		/// <summary>
		/// Retrieves the gains of a haptc manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="kt">Gain associated with translational stiffness (N/m).</param>
		/// <param name="bt">Gain associated with translational damping (Ns/m).</param>
		/// <param name="kr">Gain associated with rotational stiffness (Nm/rad).</param>
		/// <param name="br">Gain associated with rotational damping (Nms/rad).</param>
		/// <returns>True if operation successfull.</returns>
		public bool GetVirtuoseGains(Transform manipulator, out double kt, out double bt, out double kr, out double br)
		{
			kt = kr = bt = br = 0.0;
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return false;
			}
			kt = manip.kt;
			kr = manip.kr;
			bt = manip.bt;
			br = manip.br;
			return true;
		}

		/// <summary>
		/// Sets the gains of a haptc manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="kt">Gain associated with translational stiffness (N/m).</param>
		/// <param name="bt">Gain associated with translational damping (Ns/m).</param>
		/// <param name="kr">Gain associated with rotational stiffness (Nm/rad).</param>
		/// <param name="br">Gain associated with rotational damping (Nms/rad).</param>
		public void SetVirtuoseGains(Transform manipulator, double kt, double bt, double kr, double br)
		{
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return;
			}
			manip.kt = kt;
			manip.kr = kr;
			manip.bt = bt;
			manip.br = br;
		}

		/// <summary>
		/// Retrieves the force factor of a haptc manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="forceFactor">Force factor: factor applied between the motion of the TC of the robot and the force sent to the user.</param>
		/// <returns>True if operation successfull.</returns>
		public bool GetVirtuoseForceFactor(Transform manipulator, out double forceFactor)
		{
			forceFactor = 0.0;
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return false;
			}
			forceFactor = manip.forceFactor;
			return true;
		}

		/// <summary>
		/// Retrieves the speed control properties of a haptc manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="controlFactor"></param>
		/// <param name="controlTranslationActive"></param>
		/// <param name="controlRadius"></param>
		/// <param name="controlRotationActive"></param>
		/// <param name="controlAngle"></param>
		/// <returns>True if operation successfull.</returns>
		public bool GetVirtuoseSpeedControl(Transform manipulator, out double controlFactor,
			out bool controlTranslationActive, out double controlRadius,
			out bool controlRotationActive, out double controlAngle)
		{
			controlFactor = 0.0;
			controlTranslationActive = false;
			controlRadius = 0.0;
			controlRotationActive = false;
			controlAngle = 0.0;
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return false;
			}
			controlFactor = manip.speedControlFactor;
			controlTranslationActive = manip.speedControlTranslationActive;
			controlRadius = manip.speedControlRadius;
			controlRotationActive = manip.speedControlRotationActive;
			controlAngle = manip.speedControlAngle;
			return true;
		}

		/// <summary>
		/// Sets the force factor of a haptc manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="forceFactor">Force factor: factor applied between the motion of the TC of the robot and the force sent to the user.</param>
		public void SetVirtuoseForceFactor(Transform manipulator, double forceFactor)
		{
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return;
			}
			manip.forceFactor = forceFactor;
		}

		/// <summary>
		/// Sets the speed control properties of a haptc manipulator.
		/// </summary>
		/// <param name="manipulator">Transform of a haptic manipulator.</param>
		/// <param name="controlFactor"></param>
		/// <param name="controlTranslationActive"></param>
		/// <param name="controlRadius"></param>
		/// <param name="controlRotationActive"></param>
		/// <param name="controlAngle"></param>
		public void SetVirtuoseSpeedControl(Transform manipulator, double controlFactor,
			bool controlTranslationActive, double controlRadius,
			bool controlRotationActive, double controlAngle)
		{
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return;
			}
			manip.speedControlFactor = controlFactor;
			manip.speedControlTranslationActive = controlTranslationActive;
			manip.speedControlRadius = controlRadius;
			manip.speedControlRotationActive = controlRotationActive;
			manip.speedControlAngle = controlAngle;
			// Speed control is reconfigured only after all five values are assigned, so the device
			// never runs with a half-updated set.
			manip.ConfigureSpeedControl();
		}

		/// <summary>
		/// Opens a connection to a haptic device.
		/// </summary>
		/// <param name="address">IP address of the device.</param>
		/// <returns>Context of the connection, or zero if it failed.</returns>
		[DllImport("virtuoseAPI", EntryPoint = "virtOpen")]
		private static extern System.IntPtr VirtOpen([In][MarshalAs(UnmanagedType.LPStr)] string address);
		/// <summary>
		/// Close a connection to a haptic device.
		/// </summary>
		/// <param name="ctx">Context of the connection.</param>
		/// <returns>Status of the closing.</returns>
		[DllImport("virtuoseAPI", EntryPoint = "virtClose")]
		private static extern int VirtClose(System.IntPtr ctx);
		/// <summary>
		/// Tests if a haptic device is connected.
		/// </summary>
		/// <param name="address">IP address to test.</param>
		/// <returns>True if the address can connect to a haptic manipulator.</returns>
		public bool OnTestVirtuoseConnection(string address)
		{
			if (string.IsNullOrEmpty(address))
			{
				return false;
			}
			// A connection is opened and closed again just to probe the address. A zero context
			// means the device is unreachable.
			System.IntPtr ctx = VirtOpen(address);
			if (ctx != System.IntPtr.Zero)
			{
				VirtClose(ctx);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes a configuration template.
		/// </summary>
		/// <param name="label"></param>
		public void RemoveConfigurationTemplate(string label)
		{
			if (virtuosesTemplates.ContainsKey(label))
			{
				virtuosesTemplates.Remove(label);
			}
		}
		/// <summary>
		/// Saves a configuration template from a manipulator.
		/// </summary>
		/// <param name="manipulator">Manipulator to use as a source.</param>
		/// <param name="label">Label of the configuration.</param>
		public void OverwriteConfigurationTemplate(Transform manipulator, string label)
		{
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return;
			}
			string address = GetVirtuoseAddress(manipulator);
			Vector3 baseFrame = GetVirtuoseBaseFrame(manipulator);
			int buttonMode = GetVirtuoseButtonMode(manipulator);
			// These zeros are overwritten by GetVirtuoseButtons, which yields -1 for each button
			// when no listener exists.
			int attachButton = 0;
			int detachButton = 0;
            int lockButton = 0;
            GetVirtuoseButtons(manipulator, out attachButton, out detachButton, out lockButton);
			double factor = 0.0;

			bool speedCtrlTranslationEn = false;
			double speedCtrlRadius = 0.0;

			bool speedCtrlRotationEn = false;
			double speedCtrlAngle = 0.0;
			GetVirtuoseSpeedControl(manipulator, out factor, out speedCtrlTranslationEn, out speedCtrlRadius, out speedCtrlRotationEn, out speedCtrlAngle);
			string description = GetManipulatorDescription(manipulator);

			double clawMin = 0.0;
			double clawMax = 1.0;
            int positiveRotationButton = -1;
            int negativeRotationButton = -1;
            int triggerSource = 0;
            int triggerIndex = 0;
            GetVirtuoseClawConfiguration(manipulator, out clawMin, out clawMax, out positiveRotationButton, out negativeRotationButton, out triggerSource, out triggerIndex);
            // The force factor read above is not stored in the template. LoadVirtuoseModel always
            // applies a factor of 1.
            virtuosesTemplates[label] = new VirtuoseConfig()
			{
				attachButton = attachButton,
				detachButton = detachButton,
				clawPlusButton = positiveRotationButton,
				clawMinusButton = negativeRotationButton,
				lockButton = lockButton,
				triggerSource = triggerSource,
				triggerIndex = triggerIndex,
				clawMax = (float)clawMax,
				clawMin = (float)clawMin,
				address = address,
				buttonMode = buttonMode,
				baseFrame = baseFrame,
				controlTranslationActive = speedCtrlTranslationEn,
				controlRadius = speedCtrlRadius,
				controlRotationActive = speedCtrlRotationEn,
				controlAngle = speedCtrlAngle, 
				description = GetManipulatorDescription(manipulator)
			};
		}

		/// <summary>
		/// Applies a configuration template to a manipulator.
		/// </summary>
		/// <param name="manipulator">Manipulator to apply configuration to.</param>
		/// <param name="label">Label of the configuration.</param>
		public void LoadVirtuoseModel(Transform manipulator, string label)
		{
			XdeVirtuose manip;
			if (!IsPartValid<XdeVirtuose>(manipulator, out manip))
			{
				return;
			}
			// invalid model
			if (!virtuosesTemplates.ContainsKey(label))
			{
				Debug.Log("The desired virtuose " + label + " is unknown");
				return;
			}

			VirtuoseConfig model = virtuosesTemplates[label];
			SetVirtuoseAddress(manipulator, model.address);
			SetVirtuoseBaseFrame(manipulator, model.baseFrame);			
			SetVirtuoseButtonMode(manipulator, model.buttonMode);
			SetVirtuoseButtons(manipulator, model.attachButton, model.detachButton, model.lockButton);
			// Templates carry no speed-control factor, so loading one always sets the factor to
			// 1.0.
			SetVirtuoseSpeedControl(manipulator, 1.0, model.controlTranslationActive, model.controlRadius, model.controlRotationActive, model.controlAngle);

			// The template label becomes the description.
			SetManipulatorDescription(manipulator, label);
			SetVirtuoseClawConfiguration(manipulator, model.clawMin, model.clawMax, model.clawPlusButton, model.clawMinusButton, model.triggerSource, model.triggerIndex);
        }

		private bool ParseBool(string value, bool defaultValue = false)
		{
			if (!string.IsNullOrEmpty(value))
			{
				// bool.Parse accepts "True" and "False" in any case, which matches what the save
				// path writes. Other text throws.
				return bool.Parse(value);
			}
			return defaultValue;
		}
		private int ParseInt(string value, int defaultValue = 0)
		{
			if (!string.IsNullOrEmpty(value))
			{
				// Unlike ParseFloat, this uses the current culture and throws on bad input instead
				// of falling back to the default.
				return int.Parse(value);
			}
			return defaultValue;
		}
		private float ParseFloat(string value, float defaultValue = 0.0f)
		{
			if (!string.IsNullOrEmpty(value))
			{
				float result;
				if (float.TryParse(value, numberStyle, cultureInfo, out result))
				{
					return result;
                }
                double doubleResult;
                // The double fallback handles values that parse as double but not as float, such
                // as out-of-range magnitudes that are then cast down. Invariant culture keeps
                // "0.5" from reading differently on comma-decimal systems.
                if (double.TryParse(value, numberStyle, cultureInfo, out doubleResult))
                {
                    return (float)doubleResult;
                }
                Debug.LogError("Field does not have the proper format" + value);
			}
			return defaultValue;
		}

		/// <summary>
		/// Sorts a list of virtuose templates
		/// </summary>     
		public List<string> GetVirtuoseTemplateList()
		{
			List<string> sortedList = new List<string>();
			foreach (KeyValuePair<string, ManipulatorManager.VirtuoseConfig> model in virtuosesTemplates)
			{
				sortedList.Add(model.Key);
			}

			sortedList.Sort(delegate (string x, string y)
			{
				// string.Compare is culture-sensitive, so the order shown in the UI can differ
				// between locales.
				return string.Compare(x, y);
			});				

			return sortedList;
		}
		/// <summary>
		/// Loads the virtuose configuration file.
		/// </summary>
		/// <param name="scenePath">Path of the file.</param>
		public void LoadVirtuoseConfigurationFile(string scenePath)
		{
			if (string.IsNullOrEmpty(scenePath) || !File.Exists(scenePath))
			{
				return;
			}
			if (virtuosesTemplates == null)
			{
				virtuosesTemplates = new Dictionary<string, VirtuoseConfig>();
			}


			XmlDocument doc = new XmlDocument();
			// Setting the resolver to null stops the document from fetching external DTDs or
			// entities while loading.
			doc.XmlResolver = null;
			doc.Load(scenePath);

			// Attributes
			foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("/Manipulators").ChildNodes)
			{
				string label = node.Attributes["name"]?.Value;

				// <Ip>
				XmlNode ip = node["Ip"];
				// Ip, SpeedControl and ClawAngle are required. A missing one throws here.
				// BaseFrame and Buttons are optional and fall back to defaults.
				string address = ip.Attributes["address"]?.Value;

				// <SpeedControl>
				XmlNode speedControl = node["SpeedControl"];
				bool controlTranslationActive = ParseBool(speedControl.Attributes["translation"]?.Value, false);
				float controlRadius = ParseFloat(speedControl.Attributes["radius"]?.Value, 0.1f);
				bool controlRotationActive = ParseBool(speedControl.Attributes["rotation"]?.Value, false);
				float controlAngle = ParseFloat(speedControl.Attributes["angle"]?.Value, 30);

				// <BaseFrame>
				XmlNode baseFrame = node["BaseFrame"];
				float x = ParseFloat(baseFrame?.Attributes["X"]?.Value, 0.0f);
				float y = ParseFloat(baseFrame?.Attributes["Y"]?.Value, 0.0f);
				float z = ParseFloat(baseFrame?.Attributes["Z"]?.Value, 0.0f);

				// <Buttons>
				XmlNode buttons = node["Buttons"];
                string buttonModeStr = buttons?.Attributes["mode"]?.Value;
                int buttonMode = 1;                     // default
                // Only "none"/"NONE" and "advanced"/"ADVANCED" are recognised. Any other value,
                // including "default" or a missing attribute, gives mode 1.
                if ((buttonModeStr == "NONE") || (buttonModeStr == "none"))
                {
                    buttonMode = 0;                     // none
                }
                else if ((buttonModeStr == "ADVANCED") || (buttonModeStr == "advanced"))
                {
                    buttonMode = 2;                     // advanced
                }
                else
                {
                    buttonMode = 1;                     // default
                }

				int lockButton = ParseInt(buttons?.Attributes["lock"]?.Value, -1);
				int clawPlus = ParseInt(buttons?.Attributes["claw_plus"]?.Value, -1);
				int clawMinus = ParseInt(buttons?.Attributes["claw_minus"]?.Value, -1);
				int attachButton = ParseInt(buttons?.Attributes["attach"]?.Value, -1);
				int detachButton = ParseInt(buttons?.Attributes["detach"]?.Value, -1);
				int triggerSource = ParseInt(buttons?.Attributes["trigger_source"]?.Value, 0);
				int triggerIndex = ParseInt(buttons?.Attributes["trigger_index"]?.Value, 0);

				// <ClawAngle>
				XmlNode clawAngle = node["ClawAngle"];
				float clawMin = ParseFloat(clawAngle.Attributes["min"]?.Value, 0.0f);
				float clawMax = ParseFloat(clawAngle.Attributes["max"]?.Value, 0.0f);

				VirtuoseConfig model = new VirtuoseConfig()
				{
					attachButton = attachButton,
					detachButton = detachButton,
					clawPlusButton = clawPlus,
					clawMinusButton = clawMinus,
					lockButton = lockButton,
					triggerSource = triggerSource,
					triggerIndex = triggerIndex,
					clawMax = clawMax,
					clawMin = clawMin,
					address = address,
					buttonMode = buttonMode,
					baseFrame = new Vector3(x, y, z),
					controlTranslationActive = controlTranslationActive,
					controlRadius = controlRadius,
					controlRotationActive = controlRotationActive,
					controlAngle = controlAngle, 
					description = label
				};

				// finally set the template
				virtuosesTemplates[label] = model;
			}
		}


		/// <summary>
		/// Saves the virtuose configuration file.
		/// </summary>
		/// <param name="filePath">Path of the file.</param>
		public void SaveVirtuoseConfigurationFile(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return;
			}

			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, VirtuoseConfig> model in virtuosesTemplates)
			{
				VirtuoseConfig modelConfig = model.Value;
				// Names and addresses are written without XML escaping, so quotes or angle
				// brackets in them produce a file that cannot be loaded back.
				sb.Append("  <Virtuose name=\"").Append(model.Key).Append("\">" + "\n");
				sb.Append("    <Ip address=\"").Append(modelConfig.address).Append("\"/>" + "\n");
				
				// Booleans are written as "True" or "False", which ParseBool reads back. Numbers
				// use invariant culture to match ParseFloat.
				sb.Append("    <SpeedControl").Append(" translation=\"").Append(modelConfig.controlTranslationActive).Append("\"")
				  .Append(" radius=\"").Append(modelConfig.controlRadius.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append(" rotation=\"").Append(modelConfig.controlRotationActive).Append("\"")
				  .Append(" angle=\"").Append(modelConfig.controlAngle.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append("/>\n");

				sb.Append("    <BaseFrame").Append(" X=\"").Append(modelConfig.baseFrame.x.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append(" Y=\"").Append(modelConfig.baseFrame.y.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append(" Z=\"").Append(modelConfig.baseFrame.z.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append("/>\n");

				sb.Append("    <Buttons").Append(" mode=");
				// Modes other than 0, 1 or 2 write "mode=" with no value, which makes the file
				// malformed.
				if (modelConfig.buttonMode == 0)
				{
					sb.Append("\"none\"");
				}
				else if (modelConfig.buttonMode == 1)
				{
					sb.Append("\"default\"");
				}
				else if (modelConfig.buttonMode == 2)
				{
					sb.Append("\"advanced\"");
				}
				// Undefined buttons (-1) are omitted, and the loader restores -1 as the default
				// for them.
				if (modelConfig.lockButton != -1)
				{
					sb.Append(" lock=\"").Append(modelConfig.lockButton.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				if (modelConfig.clawPlusButton != -1)
				{
					sb.Append(" claw_plus=\"").Append(modelConfig.clawPlusButton.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				if (modelConfig.clawMinusButton != -1)
				{
					sb.Append(" claw_minus=\"").Append(modelConfig.clawMinusButton.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				if (modelConfig.attachButton != -1)
				{
					sb.Append(" attach=\"").Append(modelConfig.attachButton.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				if (modelConfig.detachButton != -1)
				{
					sb.Append(" detach=\"").Append(modelConfig.detachButton.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				if (modelConfig.triggerSource != -1)
				{
					sb.Append(" trigger_source=\"").Append(modelConfig.triggerSource.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				if (modelConfig.triggerIndex != -1)
				{
					sb.Append(" trigger_index=\"").Append(modelConfig.triggerIndex.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"");
				}
				sb.Append("/>\n");

				sb.Append("    <ClawAngle").Append(" min=\"").Append(modelConfig.clawMin.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append(" max=\"").Append(modelConfig.clawMax.ToString(CultureInfo.InvariantCulture.NumberFormat)).Append("\"")
				  .Append("/>\n");
				sb.Append("  </Virtuose>" + "\n");
			}

			// The file is written in one go and replaces any existing content at the path.
			using (StreamWriter outputFile = new StreamWriter(filePath))
			{
				outputFile.WriteLine("<Manipulators>");
				outputFile.Write(sb.ToString());
				outputFile.WriteLine("</Manipulators>");
			}
		}

		// -------------------------------------------
		//  STEAM VR MANIPULATOR
		// -------------------------------------------
		#region STEAM_VR
		/// <summary>
		/// Sets the linear gain on a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="value">Value to set.</param>
		public void SetSteamVrLinearScale(Transform trans, float value)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return;
			}
			manip.linearScale = value;
		}

		/// <summary>
		/// Sets the angular gain on a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="value">Value to set.</param>
		public void SetSteamVrAngularScale(Transform trans, float value)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return;
			}
			manip.angularScale = value;
		}

		/// <summary>
		/// Retrieves the linear gain on a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>Value of the gain.</returns>
		public float GetSteamVrLinearScale(Transform trans)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return 1.0f;
			}
			return manip.linearScale;
		}

		/// <summary>
		/// Retrieves the angular gain of a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>Value of the gain.</returns>
		public float GetSteamVrAngularScale(Transform trans)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return 1.0f;
			}
			return manip.angularScale;
		}

		/// <summary>
		/// Sets the axis associated with the X axis of the left controller of a SteamVR manipulator. Use -1 to map nothing. Use 0 to map vx, 1 to map vy, 2 to map vz, 3 to map wx, 4 to map wy, 5 to map wz.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="value">Value of the channel.</param>
		public void SetSteamVrControllerLeftAxisX(Transform trans, float value)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return;
			}
			// Slots 0 to 3 hold left X, left Y, right X and right Y. The float is truncated to
			// int, so 2.7 maps to channel 2.
			manip.VelocityDoFs[0] = (XdeSteamVrVelocityManipulator.VelocityDoF)((int)value);
		}

		/// <summary>
		/// Retrieves the axis associated with the X axis of the left controller of a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>Value of the channel, -1 if failed.</returns>
		public int GetSteamVrControllerLeftAxisX(Transform trans)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return -1;
			}
			return (int)manip.VelocityDoFs[0];
		}

		/// <summary>
		/// Sets the axis associated with the Y axis of the left controller of a SteamVR manipulator. Use -1 to map nothing. Use 0 to map vx, 1 to map vy, 2 to map vz, 3 to map wx, 4 to map wy, 5 to map wz.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="value">Value of the channel.</param>
		public void SetSteamVrControllerLeftAxisY(Transform trans, float value)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return;
			}
			manip.VelocityDoFs[1] = (XdeSteamVrVelocityManipulator.VelocityDoF)((int)value);
		}

		/// <summary>
		/// Retrieves the axis associated with the Y axis of the left controller of a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>Value of the channel, -1 if failed.</returns>
		public int GetSteamVrControllerLeftAxisY(Transform trans)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return -1;
			}
			return (int)manip.VelocityDoFs[1];
		}

		/// <summary>
		/// Sets the axis associated with the X axis of the Right controller of a SteamVR manipulator. Use -1 to map nothing. Use 0 to map vx, 1 to map vy, 2 to map vz, 3 to map wx, 4 to map wy, 5 to map wz.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="value">Value of the channel.</param>
		public void SetSteamVrControllerRightAxisX(Transform trans, float value)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return;
			}
			manip.VelocityDoFs[2] = (XdeSteamVrVelocityManipulator.VelocityDoF)((int)value);
		}

		/// <summary>
		/// Retrieves the axis associated with the X axis of the right controller of a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>Value of the channel, -1 if failed.</returns>
		public int GetSteamVrControllerRightAxisX(Transform trans)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return -1;
			}
			return (int)manip.VelocityDoFs[2];
		}

		/// <summary>
		/// Sets the axis associated with the Y axis of the Right controller of a SteamVR manipulator. Use -1 to map nothing. Use 0 to map vx, 1 to map vy, 2 to map vz, 3 to map wx, 4 to map wy, 5 to map wz.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <param name="value">Value of the channel.</param>
		public void SetSteamVrControllerRightAxisY(Transform trans, float value)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return;
			}
			manip.VelocityDoFs[3] = (XdeSteamVrVelocityManipulator.VelocityDoF)((int)value);
		}

		/// <summary>
		/// Retrieves the axis associated with the Y axis of the Right controller of a SteamVR manipulator.
		/// </summary>
		/// <param name="trans">Transform of the manipulator.</param>
		/// <returns>Value of the channel, -1 if failed.</returns>
		public int GetSteamVrControllerRightAxisY(Transform trans)
		{
			XdeSteamVrVelocityManipulator manip;
			if (!IsPartValid<XdeSteamVrVelocityManipulator>(trans, out manip))
			{
				return -1;
			}
			return (int)manip.VelocityDoFs[3];
		}
		#endregion


	}
}
