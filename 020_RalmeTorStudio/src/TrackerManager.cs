/*
 * Attaches tracker components to scene objects and manages the position-based manipulators under
 * them that make rigid bodies follow a tracker. Player, type, sensor id and role are stored on the
 * OpenVRTransform and copied to an XdeOpenVRDevice when one exists, while the getters read only
 * the OpenVRTransform. Manipulators are addressed by their index in GetComponentsInChildren order,
 * so creating or destroying one can shift the others. UpdateTrackersReferential ties trackers to
 * player frames, UnregisterTrackers hands them back to the injected OpenVRManager, and adding or
 * removing a tracker raises TrackerChanged.
 */
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using XdeNetwork;
using RalmeTor.Core;
using RalmeTor.Core.Device;
using cysario.unity.math;
using RalmeTor.Assembly;

namespace RalmeTor.Studio
{
    /// <summary>
    /// The TrackerManager handles Vive Trackers and related tools.
    /// Trackers are in charge of giving the position of an object in the VR, then one or more manipulators
    /// associated to this tracker will move a Rigid Body part of the robot.
    /// *Inspector Configuration :
    /// userId : User/player the tracker belongs to (in Player order)
    /// target : A PositionBasedManipulator must control a RigidBody so that it's position follows the Vive Tracker position.
    /// </summary>
    public class TrackerManager : MonoBehaviour
    {
        /// <summary>
        /// Filled in by Zenject injection; UnregisterTrackers is the only method here that uses it.
        /// </summary>
        [Inject]
        OpenVRManager openvrManager;

        public delegate void TrackerChangedHandler();
        /// <summary>
        /// Raised only after AddTrackerToTarget or RemoveTrackerFromTarget has changed components.
        /// An early return raises nothing, and neither the setters nor manipulator edits raise it.
        /// </summary>
        public event TrackerChangedHandler TrackerChanged;

        /// <summary>
        /// Player lookup is 1-based: with three players, userId 2 picks players[1] and userId 4
        /// picks no player. A tracker gets no base frame when it has no player, or when that player
        /// has a direct child named DesktopCamera. Otherwise its base frame is the player's
        /// transform.
        /// </summary>
        public void UpdateTrackersReferential(List<GameObject> players, GameObject rootObject)
        {
            // Called without includeInactive, so only trackers on active objects under rootObject
            // are visited.
            OpenVRTransform[] trackerDevices = rootObject.GetComponentsInChildren<OpenVRTransform>();
            for (int i = 0; i < trackerDevices.Length; ++i)
            {
                XdeTransform xdeTransform = trackerDevices[i].GetComponent<XdeTransform>();
                XdePositionBasedManipulator[] trackedTargetTools = trackerDevices[i].GetComponentsInChildren<XdePositionBasedManipulator>();
                GameObject player = null;
                // A userId of 0 or below leaves the tracker without a player.
                if (trackerDevices[i].userId >= 1 && trackerDevices[i].userId - 1 < players.Count)
                    player = players[trackerDevices[i].userId - 1];
                if (player == null)
                {
                    trackerDevices[i].baseFrame = null;
                    // Manipulators under the tracker take the same base frame only when the
                    // tracker object has no XdeTransform. Otherwise their base frames are left
                    // untouched.
                    if (xdeTransform == null)
                        foreach (var trackedTargetTool in trackedTargetTools)
                            trackedTargetTool.baseFrame = null;
                }
                else if (player.transform.Find("DesktopCamera") != null)
                {
                    trackerDevices[i].baseFrame = null;
                    if (xdeTransform == null)
                        foreach (var trackedTargetTool in trackedTargetTools)
                            trackedTargetTool.baseFrame = null;
                }
                else
                {
                    trackerDevices[i].baseFrame = player.transform;
                    if (xdeTransform == null)
                        foreach (var trackedTargetTool in trackedTargetTools)
                            trackedTargetTool.baseFrame = player.transform;

                }
            }
        }


        public static bool IsTrackerValid(Transform target)
        {
            return target != null && target.GetComponent<OpenVRTransform>() != null;
        }

        /// <summary>
        /// Loads the ViveTracker prefab from Resources, places the instance under parent, names it
        /// and passes it to AddTrackerToTarget. The new transform is returned whether or not that
        /// call adds components.
        /// </summary>
        public Transform CreateTracker(Transform parent)
        {
            GameObject go = GameObject.Instantiate(Resources.Load("ViveTracker")) as GameObject;
            go.transform.parent = parent;
            MetadataManager.SetName(go.transform, "ViveTracker");
            AddTrackerToTarget(go.transform);
            return go.transform;
        }


        /// <summary>
        /// Adds the tracker, device and assembly-part components and gives them default settings
        /// before raising TrackerChanged.
        /// </summary>
        public void AddTrackerToTarget(Transform target)
        {
            // problem with already physicalized AND already camera
            if (target == null || KinematicsManager.IsPartPhysicalized(target) || target.GetComponent<KinematicsCuller>() != null)
                return;

            OpenVRTransform trackerDevice = KinematicsManager.CreateComponent(target.gameObject, typeof(OpenVRTransform)) as OpenVRTransform;
            XdeOpenVRDevice openvrDevice = KinematicsManager.CreateComponent(target.gameObject, typeof(XdeOpenVRDevice)) as XdeOpenVRDevice;
            XdeAsbPart xdeAssemblyPart = KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbPart)) as XdeAsbPart;
            ConfigureTracker(trackerDevice, openvrDevice);

            TrackerChanged?.Invoke();
        }

        /// <summary>
        /// Both components start on player 1, the tracker type and sensor id 0, so the pair agrees
        /// from the start. The sensor role is not set here.
        /// </summary>
        private void ConfigureTracker(OpenVRTransform trackerDevice, XdeOpenVRDevice openvrDevice)
        {
            trackerDevice.userId = 1;
            trackerDevice.type = xde_types.openvr_device.tracker;
            trackerDevice.trackerId = 0;

            openvrDevice.userId = 1;
            openvrDevice.type = xde_types.openvr_device.tracker;
            openvrDevice.trackerId = 0;
        }

        /// <summary>
        /// Manipulators are destroyed before the components are removed, and TrackerChanged fires
        /// afterwards. A target that is not a tracker is left untouched and raises no event.
        /// </summary>
        public void RemoveTrackerFromTarget(Transform target)
        {
            if (!IsTrackerValid(target))
                return;

            RemoveAllTrackerManips(target);

            KinematicsManager.RemoveComponent(target.gameObject, typeof(OpenVRTransform));
            KinematicsManager.RemoveComponent(target.gameObject, typeof(XdeTransform));
            KinematicsManager.RemoveComponent(target.gameObject, typeof(XdeOpenVRDevice));

            TrackerChanged?.Invoke();
        }

        /// <summary>
        /// The getters return defaults for non-trackers: player 0, tracker type, sensor 0 and role
        /// any.
        /// </summary>
        public static int GetTrackerPlayerId(Transform target)
        {
            if (!IsTrackerValid(target))
                return 0;
            return target.GetComponent<OpenVRTransform>().userId;
        }

        public static xde_types.openvr_device GetTrackerType(Transform target)
        {
            if (!IsTrackerValid(target))
                return xde_types.openvr_device.tracker;
            return target.GetComponent<OpenVRTransform>().type;
        }

        public static int GetTrackerSensorId(Transform target)
        {
            if (!IsTrackerValid(target))
                return 0;
            return target.GetComponent<OpenVRTransform>().trackerId;
        }

        public static xde_types.openvr_role GetTrackerSensorRole(Transform target)
        {
            if (!IsTrackerValid(target))
                return xde_types.openvr_role.any;
            return target.GetComponent<OpenVRTransform>().trackerRole;
        }

        /// <summary>
        /// This setter and the three after it return early when the value is unchanged. Otherwise
        /// each writes the OpenVRTransform and copies the value to the XdeOpenVRDevice when
        /// IsPartValid finds one, keeping the two in step.
        /// </summary>
        public void SetTargetTrackerPlayerId(Transform target, int playerId)
        {
            if (!IsTrackerValid(target))
                return;
            OpenVRTransform trackerDevice = target.GetComponent<OpenVRTransform>();
            if (playerId == trackerDevice.userId)
                return;
            trackerDevice.userId = playerId;
            if (KinematicsManager.IsPartValid(target, out XdeOpenVRDevice openvrDevice))
                openvrDevice.userId = playerId;
        }
        public void SetTargetTrackerType(Transform target, xde_types.openvr_device type)
        {
            if (!IsTrackerValid(target))
                return;
            OpenVRTransform trackerDevice = target.GetComponent<OpenVRTransform>();
            if (type == trackerDevice.type)
                return;
            trackerDevice.type = type;
            if (KinematicsManager.IsPartValid(target, out XdeOpenVRDevice openvrDevice))
                openvrDevice.type = type;
        }
        public void SetTargetTrackerSensorId(Transform target, int sensorId)
        {
            if (!IsTrackerValid(target))
                return;
            OpenVRTransform trackerDevice = target.GetComponent<OpenVRTransform>();
            if (sensorId == trackerDevice.trackerId)
                return;
            trackerDevice.trackerId = sensorId;
            if (KinematicsManager.IsPartValid(target, out XdeOpenVRDevice openvrDevice))
                openvrDevice.trackerId = sensorId;
        }
        public void SetTargetTrackerSensorRole(Transform target, xde_types.openvr_role sensorRole)
        {
            if (!IsTrackerValid(target))
                return;
            OpenVRTransform trackerDevice = target.GetComponent<OpenVRTransform>();
            if (sensorRole == trackerDevice.trackerRole)
                return;
            trackerDevice.trackerRole = sensorRole;
            if (KinematicsManager.IsPartValid(target, out XdeOpenVRDevice openvrDevice))
                openvrDevice.trackerRole = sensorRole;
        }


        /// <summary>
        /// Passes each active OpenVRTransform under rootObject to the manager's Unregister; no
        /// components are removed.
        /// </summary>
        public void UnregisterTrackers(GameObject rootObject)
        {
            OpenVRTransform[] trackerDevices = rootObject.GetComponentsInChildren<OpenVRTransform>();
            foreach (OpenVRTransform trackerDevice in trackerDevices)
            {
                openvrManager.Unregister(trackerDevice);
            }
        }

        /// <summary>
        /// The search covers the target itself and its active descendants. With two manipulators,
        /// ids 0 and 1 resolve, while 2 or -1 give null.
        /// </summary>
        public static Transform GetTrackerManip(Transform target, int manipId)
        {
            if (!IsTrackerValid(target))
                return null;
            XdePositionBasedManipulator[] manips = target.GetComponentsInChildren<XdePositionBasedManipulator>();
            if (manipId >= 0 && manipId < manips.Length)
                return manips[manipId].transform;
            return null;
        }
        /// <summary>
        /// Null when either the manipulator or its targetRigidBody is missing.
        /// </summary>
        public static Transform GetTrackerManipBody(Transform target, int manipId)
        {
            Transform manipTransform = GetTrackerManip(target, manipId);
            if (manipTransform != null)
            {
                XdeRigidBody manipBody = manipTransform.GetComponent<XdePositionBasedManipulator>().targetRigidBody;
                return manipBody != null ? manipBody.transform : null;
            }   
            return null;
        }
        public static int GetTrackerManipCount(Transform target)
        {
            if (!IsTrackerValid(target))
                return 0;
            XdePositionBasedManipulator[] manips = target.GetComponentsInChildren<XdePositionBasedManipulator>();
            return manips.Length;
        }
        public static bool IsTrackerManipValid(Transform target, int manipId)
        {
            return GetTrackerManip(target, manipId) != null;
        }
        public static bool IsTrackerManipBodyValid(Transform target, int manipId)
        {
            return GetTrackerManipBody(target, manipId) != null;
        }
        /// <summary>
        /// An in-range manipId reuses and renames that manipulator. Any other id creates a new
        /// child object, whose index afterwards follows its place among the children rather than
        /// manipId. A tracker named T driving Arm gives "PBM T controls Arm", or "PBM T controls
        /// NA" for a null body.
        /// </summary>
        public void SetTargetTrackerManipBody(Transform target, Transform body, int manipId)
        {
            if (!IsTrackerValid(target))
                return;
            XdePositionBasedManipulator[] manips = target.GetComponentsInChildren<XdePositionBasedManipulator>();
            GameObject manip = null;
            bool alreadyExists = false;
            if (manipId >= 0 && manipId < manips.Length)
            {
                manip = manips[manipId].gameObject;
                alreadyExists = true;
            }
                
            if(!alreadyExists)
            {
                manip = new GameObject();
                manip.name = "PBM " + target.name + " controls " + (body == null ? "NA" : body.name);
                manip.transform.SetParent(target);
            }
            else
                manip.name = "PBM " + target.name + " controls " + (body == null ? "NA" : body.name);

            XdePositionBasedManipulator manipComponent = KinematicsManager.CreateComponent(manip, typeof(XdePositionBasedManipulator)) as XdePositionBasedManipulator;
            ConfigureTrackerManip(manipComponent, target, body, alreadyExists);
        }
        /// <summary>
        /// The target body is always replaced; it becomes null when rigidBody is null or has no
        /// XdeRigidBody. Connection settings are written only for new manipulators, so a reused one
        /// keeps its device, offset and saturation.
        /// </summary>
        private void ConfigureTrackerManip(XdePositionBasedManipulator manip, Transform device, Transform rigidBody, bool alreadyExists)
        {
            manip.targetRigidBody = rigidBody != null ? rigidBody.GetComponent<XdeRigidBody>() : null;

            // only configure manip connection if new manip (relative transform)
            if(!alreadyExists)
            {
                manip.autoAttach = true;
                manip.computeOffsetOnAttach = false;
                // Prefers the XdeOpenVRDevice as the input device and falls back to the tracker's
                // XdeTransform when there is none.
                if (KinematicsManager.IsPartValid(device, out XdeOpenVRDevice openvrDevice))
                    manip.device = openvrDevice;
                else
                    manip.device = device.GetComponent<XdeTransform>();
                manip.enableLeverArm = true;
                manip.enableSaturation = true;
                manip.saturationTranslation = 0.03f;
                manip.saturationRotation = 0.3f;
                manip.offset = Displacement.identity;
                manip.useObservationFrame = false;
                // Each new manipulator also gets an XdeIdentity with a fixed client id.
                XdeIdentity xdeid = KinematicsManager.CreateComponent(manip.gameObject, typeof(XdeIdentity)) as XdeIdentity;
                xdeid.clientId = "player_1";
            }
        }

        /// <summary>
        /// Destroys the manipulator's whole object at once, children included, so manipulators
        /// after it in the search order move down one index.
        /// </summary>
        public void RemoveTargetTrackerManip(Transform target, int manipId)
        {
            Transform manipTransform = GetTrackerManip(target, manipId);
            if (manipTransform == null)
                return;
            DestroyImmediate(manipTransform.gameObject);
        }

        /// <summary>
        /// Destroys every manipulator object found under the target at once, children included.
        /// </summary>
        private void RemoveAllTrackerManips(Transform target)
        {
            XdePositionBasedManipulator[] manips = target.GetComponentsInChildren<XdePositionBasedManipulator>();
            foreach(var manip in manips)
                DestroyImmediate(manip.gameObject);
        }

        /// <summary>
        /// Falls back to the identity displacement when the manipulator does not exist.
        /// </summary>
        public static Displacement GetTrackerManipOffset(Transform target, int manipId)
        {
            Transform manipTransform = GetTrackerManip(target, manipId);
            if (manipTransform == null)
                return Displacement.identity;
            return manipTransform.GetComponent<XdePositionBasedManipulator>().offset;
        }

        public void SetTargetTrackerManipOffset(Transform target, int manipId, Displacement offset)
        {
            Transform manipTransform = GetTrackerManip(target, manipId);
            if (manipTransform == null)
                return;
            manipTransform.GetComponent<XdePositionBasedManipulator>().offset = offset;
        }

        /// <summary>
        /// Stores the body's current world pose expressed in the device's frame, so the device pose
        /// combined with the offset reproduces where the body is now. Nothing changes when the
        /// manipulator or its target body is missing.
        /// </summary>
        public void ComputeTargetTrackerManipOffset(Transform target, int manipId)
        {
            Transform manipTransform = GetTrackerManip(target, manipId);
            if (manipTransform == null)
                return;
            XdePositionBasedManipulator manip = manipTransform.GetComponent<XdePositionBasedManipulator>();
            if (manip.targetRigidBody == null)
                return;
            manip.offset = Displacement.FromTransformWorld(manip.device.transform).inverse * Displacement.FromTransformWorld(manip.targetRigidBody.transform); ;
        }
    }
}
