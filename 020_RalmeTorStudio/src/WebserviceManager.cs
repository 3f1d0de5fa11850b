/*
 * Static helpers attach, configure, query and detach web-service components on scene objects, and
 * each family follows the same shape. An Add method requires a prerequisite component, refuses a
 * duplicate, and has a private Configure method write defaults. Getters fall back to those same
 * defaults when the component is absent, setters do nothing on a missing component, and a Remove
 * method detaches it. Assembly, set-position and set-color bridges share one culler per
 * GameObject, registered in its wsComponents list. The instance part loads a topic list from a
 * local file or URL, through a coroutine that reports back via fields the async caller polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core.Monitoring;
using XdeNetwork;

namespace RalmeTor.Studio
{
    /// <summary>
    /// A MonoBehaviour so that its instance methods can start the download coroutine; every
    /// component helper is static and needs no instance.
    /// </summary>
    public class WebserviceManager : MonoBehaviour
    {
        public List<string> wsCommands = new List<string>();

        /// <summary>
        /// Topic names, replaced as a whole and sorted by each successful LoadTopicsAsync; it
        /// starts as an empty array, so Length can be read before any load.
        /// </summary>
        public string[] topics = new string[] {};

        /// <summary>
        /// Body of the last successful GET, written by the coroutine and read by LoadTopicsAsync
        /// after its await; a failed request leaves the previous text in place.
        /// </summary>
        private string webContent = "";
        /// <summary>
        /// True from the coroutine's first line until it finishes; CheckWebRequestAsync polls it to
        /// know when the result is ready.
        /// </summary>
        private bool isCheckingWebRequest;
        /// <summary>
        /// Reset to false at the start of every request and then set from the result, so it reads
        /// false while a request is pending.
        /// </summary>
        private bool webRequestIsValid;

        #region Generic functions

        /// <summary>
        /// Relies on Unity's implicit conversion of a component to bool: false when target is null
        /// or has no T, true otherwise. It is the guard used by the Add methods below.
        /// </summary>
        public static bool IsPartValid<T>(Transform target) where T : Component
        {
            return target?.GetComponent<T>();
        }

        /// <summary>
        /// Same test, but it also hands back the component, so setters can fetch and check it with
        /// one lookup; result is null whenever the method returns false.
        /// </summary>
        public static bool IsPartValid<T>(Transform target, out T result) where T : Component
        {
            result = target?.GetComponent<T>();
            return result != null;
        }

        /// <summary>
        /// Get-or-add: an existing component of the type is returned instead of adding a second
        /// one, which is what lets several Add methods share a single culler per GameObject.
        /// </summary>
        public static Component CreateComponent(GameObject go, Type type)
        {
            var goc = go.GetComponent(type);
            if (!goc)
                goc = go.AddComponent(type);
            return goc;
        }

        /// <summary>
        /// Returns false when nothing of the type is on the object. DestroyImmediate removes the
        /// component at once rather than at frame end, so a GetComponent straight afterwards no
        /// longer finds it. Only the first component of the type is removed.
        /// </summary>
        public static bool RemoveComponent(GameObject go, Type type)
        {
            var goc = go.GetComponent(type);
            if (goc)
            {
                DestroyImmediate(goc);
                return true;
            }
            return false;
        }

        

        #endregion

        
        #region "WS to Unit Joint PD Controller"

        /// <summary>
        /// Needs a PD controller already on the target, since ConfigureController links the bridge
        /// to it. Returns false rather than reconfigure an existing bridge; on success the new
        /// bridge carries the defaults below plus the given getter.
        /// </summary>
        public static bool AddWSControllerToTarget(Transform target, XdeWebServiceGet webserviceGetter)
        {
            if (!IsPartValid<XdeUnitJointPDController>(target))
                return false;

            if (IsPartValid<XdeWSToUnitJointController>(target))
                return false;
            
            var temp = CreateComponent(target.gameObject, typeof(XdeWSToUnitJointController)) as XdeWSToUnitJointController;
            ConfigureController(temp);
            temp.webserviceGetter = webserviceGetter;
            return true;
        }

        /// <summary>
        /// These defaults match the fallbacks the getters below return, so an editor shows the same
        /// values before and after adding. They are empty pointers, scale 1, offset 0,
        /// nearest-position off, and an amplitude of 2π, about 6.2831855 once cast through float.
        /// </summary>
        private static void ConfigureController(XdeWSToUnitJointController controller)
        {
            controller.controller = controller.GetComponent<XdeUnitJointPDController>();
            controller.positionPointer = "";
            controller.positionScale = 1;
            controller.positionOffset = 0;
            controller.velocityPointer = "";
            controller.velocityScale = 1;
            controller.velocityOffset = 0;
            controller.useNearestPosition = false;
            controller.positionAmplitude = 2*(float)Math.PI;
        }

        /// <summary>
        /// False for a null target or when no bridge exists; the PD controller the bridge
        /// referenced is left in place.
        /// </summary>
        public static bool RemoveWSControllerFromTarget(Transform target)
        {
            if(!target)
                return false;
            
            return RemoveComponent(target.gameObject, typeof(XdeWSToUnitJointController));
        }

        /// <summary>
        /// Does nothing when the bridge is absent, as does every setter here that guards through
        /// IsPartValid.
        /// </summary>
        public static void SetTargetWSControllerWebserviceGetter(Transform target, XdeWebServiceGet webservice)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.webserviceGetter = webservice;
            }
        }

        /// <summary>
        /// The getter fallbacks ('' for pointers, 1 for scales, 0 for offsets) apply both to a null
        /// target and to a target without the bridge.
        /// </summary>
        public static string GetPartWSControllerPositionPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.positionPointer ?? "";
        }

        public static double GetPartWSControllerPositionScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.positionScale ?? 1;
        }

        public static double GetPartWSControllerPositionOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.positionOffset ?? 0;
        }

        /// <summary>
        /// This setter looks the bridge up directly on each branch, so target and the component
        /// must both exist. Null or whitespace-only input is stored as ''. A pointer without a
        /// leading slash gets one, with a warning: 'joint/angle' becomes '/joint/angle', while
        /// '/joint/angle' is kept as is.
        /// </summary>
        public static void SetTargetWSControllerPositionPointer(Transform target, string pointer)
        {
            if (string.IsNullOrWhiteSpace(pointer))
            {
                target.gameObject.GetComponent<XdeWSToUnitJointController>().positionPointer = "";
                return;
            }

            // pointer[0] always exists here, because the whitespace check above has already
            // returned for null and empty strings.
            if (pointer[0] != '/')
            {
                Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                target.gameObject.GetComponent<XdeWSToUnitJointController>().positionPointer = '/' + pointer;
            }
            else
            {
                target.gameObject.GetComponent<XdeWSToUnitJointController>().positionPointer = pointer;
            }
        }

        public static void SetTargetWSControllerPositionScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.positionScale = scale;
            }
        }

        public static void SetTargetWSControllerPositionOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.positionOffset = offset;
            }
        }

        public static string GetPartWSControllerVelocityPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.velocityPointer ?? "";
        }

        public static double GetPartWSControllerVelocityScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.velocityScale ?? 1;
        }

        public static double GetPartWSControllerVelocityOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.velocityOffset ?? 0;
        }

        /// <summary>
        /// Same normalization as the position pointer; a missing bridge makes the call do nothing.
        /// </summary>
        public static void SetTargetWSControllerVelocityPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.velocityPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.velocityPointer = '/' + pointer;
                }
                else
                {
                    temp.velocityPointer = pointer;
                }
            }
        }

        public static void SetTargetWSControllerVelocityScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.velocityScale = scale;
            }
        }

        public static void SetTargetWSControllerVelocityOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.velocityOffset = offset;
            }
        }

        /// <summary>
        /// The 2π fallback matches ConfigureController's default and is computed the same way,
        /// through a float cast.
        /// </summary>
        public static double GetPartWSControllerPositionAmplitude(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.positionAmplitude ?? 2 * (float)Math.PI;
        }

        public static bool GetPartWSControllerUseNearestPosition(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToUnitJointController>();
            return temp?.useNearestPosition ?? false;
        }

        public static void SetTargetWSControllerPositionAmplitude(Transform target, double amp)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.positionAmplitude = amp;
            }
        }

        public static void SetTargetWSControllerUseNearestPosition(Transform target, bool use)
        {
            if (IsPartValid<XdeWSToUnitJointController>(target, out var temp))
            {
                temp.useNearestPosition = use;
            }
        }

        #endregion
        
        #region "WS to Rigid Body Sliding Controller"

        /// <summary>
        /// Same pattern for rigid bodies: requires an XdeRigidBodySlidingVelocity, which the bridge
        /// references, and refuses a second bridge.
        /// </summary>
        public static bool AddWSSlidingControllerToTarget(Transform target, XdeWebServiceGet webserviceGetter)
        {
            if (!IsPartValid<XdeRigidBodySlidingVelocity>(target))
                return false;

            if (IsPartValid<XdeWSToRigidBodySlidingVelocity>(target))
                return false;
            
            var temp = CreateComponent(target.gameObject, typeof(XdeWSToRigidBodySlidingVelocity)) as XdeWSToRigidBodySlidingVelocity;
            ConfigureSlidingController(temp);
            temp.webserviceGetter = webserviceGetter;
            return true;
        }

        /// <summary>
        /// This bridge has only velocity fields; their defaults match the sliding getters'
        /// fallbacks.
        /// </summary>
        private static void ConfigureSlidingController(XdeWSToRigidBodySlidingVelocity controller)
        {
            controller.rbSlidingVelocity = controller.GetComponent<XdeRigidBodySlidingVelocity>();
            controller.velocityPointer = "";
            controller.velocityScale = 1;
            controller.velocityOffset = 0;
        }

        /// <summary>
        /// Leaves the sliding-velocity component itself in place.
        /// </summary>
        public static bool RemoveWSSlidingControllerFromTarget(Transform target)
        {
            if(!target)
                return false;
            
            return RemoveComponent(target.gameObject, typeof(XdeWSToRigidBodySlidingVelocity));
        }

        public static void SetTargetWSSlidingControllerWebserviceGetter(Transform target, XdeWebServiceGet webservice)
        {
            if (IsPartValid<XdeWSToRigidBodySlidingVelocity>(target, out var temp))
            {
                temp.webserviceGetter = webservice;
            }
        }

        public static string GetPartWSSlidingControllerVelocityPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToRigidBodySlidingVelocity>();
            return temp?.velocityPointer ?? "";
        }

        public static double GetPartWSSlidingControllerVelocityScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToRigidBodySlidingVelocity>();
            return temp?.velocityScale ?? 1;
        }

        public static double GetPartWSSlidingControllerVelocityOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToRigidBodySlidingVelocity>();
            return temp?.velocityOffset ?? 0;
        }

        /// <summary>
        /// Pointer rule shared across families: null or blank input stores '', otherwise a leading
        /// '/' is ensured, so 'speed' becomes '/speed'.
        /// </summary>
        public static void SetTargetWSSlidingControllerVelocityPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSToRigidBodySlidingVelocity>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.velocityPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.velocityPointer = '/' + pointer;
                }
                else
                {
                    temp.velocityPointer = pointer;
                }
            }
        }

        public static void SetTargetWSSlidingControllerVelocityScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToRigidBodySlidingVelocity>(target, out var temp))
            {
                temp.velocityScale = scale;
            }
        }

        public static void SetTargetWSSlidingControllerVelocityOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToRigidBodySlidingVelocity>(target, out var temp))
            {
                temp.velocityOffset = offset;
            }
        }

        #endregion

        #region "WS to Assembly"

        /// <summary>
        /// Adds the assembly bridge, then gets or adds the shared culler and registers the bridge
        /// in its wsComponents list once. ConfigureWsCuller runs every time, so adding this to an
        /// object that already has a culler resets that culler's filter id, scale, offset and
        /// pointer, and points it at this call's getter.
        /// </summary>
        public static bool AddWSAssemblyToTarget(Transform target, XdeWebServiceGet webserviceGetter)
        {
            if (!IsPartValid<XdeWeldableJoint>(target))
                return false;
            
            if (IsPartValid<XdeWSToWeldableJoint>(target))
                return false;
            
            var temp = CreateComponent(target.gameObject, typeof(XdeWSToWeldableJoint)) as XdeWSToWeldableJoint;
            ConfigureAssembly(temp);
            temp.webserviceGetter = webserviceGetter;

            var temp2 = CreateComponent(target.gameObject, typeof(XdeWSCuller)) as XdeWSCuller;
            ConfigureWsCuller(temp2);
            temp2.webserviceGetter = webserviceGetter;
            // The Contains check keeps each bridge in the culler's list at most once.
            if (!temp2.wsComponents.Contains(temp))
                temp2.wsComponents.Add(temp);
            
            return true;
        }

        /// <summary>
        /// Tolerance defaults to 0.1, the value GetPartWSAssemblyTolerance falls back to;
        /// assemblyParts is not touched and keeps whatever the component starts with.
        /// </summary>
        private static void ConfigureAssembly(XdeWSToWeldableJoint controller)
        {
            controller.part = controller.GetComponent<XdeWeldableJoint>();
            controller.partTolerance = 0.1f;
            controller.partScale = 1;
            controller.partOffset = 0;
            controller.partPointer = "";
        }

        public static bool RemoveWSAssemblyFromTarget(Transform target)
        {
            if(!target)
                return false;

            // Both lookups happen before anything is destroyed, so the bridge can be unregistered
            // from the culler first.
            var culler = target.GetComponent<XdeWSCuller>();
            var temp = target.GetComponent<XdeWSToWeldableJoint>();
            
            // remove assembly from the culler if it is there
            if(temp && culler && culler.wsComponents.Contains(temp))
                culler.wsComponents.Remove(temp);

            // then remove culler if there is no other cullable ws component
            if (culler && culler.wsComponents.Count == 0)
                RemoveComponent(target.gameObject, typeof(XdeWSCuller));
            
            // The result reflects only the bridge: true if it existed, whatever happened to the
            // culler. Example: with assembly and set-color bridges on one object the culler holds
            // two entries. Removing the assembly drops it to one and keeps the culler; removing
            // set-color afterwards empties it and deletes the culler.
            return RemoveComponent(target.gameObject, typeof(XdeWSToWeldableJoint));
        }

        public static void SetTargetWSAssemblyWebserviceGetter(Transform target, XdeWebServiceGet webservice)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp))
            {
                temp.webserviceGetter = webservice;
            }
        }

        public static string GetPartWSAssemblyPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToWeldableJoint>();
            return temp?.partPointer ?? "";
        }

        public static double GetPartWSAssemblyScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToWeldableJoint>();
            return temp?.partScale ?? 1;
        }

        public static double GetPartWSAssemblyOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToWeldableJoint>();
            return temp?.partOffset ?? 0;
        }
        
        public static float GetPartWSAssemblyTolerance(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToWeldableJoint>();
            return temp?.partTolerance ?? 0.1f;
        }

        /// <summary>
        /// Returns the component's own list, so editing it changes the bridge directly; the empty
        /// list returned when the bridge is missing is a fresh one, and edits to it go nowhere.
        /// </summary>
        public static List<XdeRigidBody> GetPartWSAssemblyParts(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToWeldableJoint>();
            return temp?.assemblyParts ?? new List<XdeRigidBody>();
        }

        /// <summary>
        /// Same pointer normalization as the other families, applied to partPointer.
        /// </summary>
        public static void SetTargetWSAssemblyPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.partPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.partPointer = '/' + pointer;
                }
                else
                {
                    temp.partPointer = pointer;
                }
            }
        }

        public static void SetTargetWSAssemblyScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp))
            {
                temp.partScale = scale;
            }
        }

        public static void SetTargetWSAssemblyOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp))
            {
                temp.partOffset = offset;
            }
        }

        public static void SetTargetWSAssemblyTolerance(Transform target, float tol)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp))
            {
                temp.partTolerance = tol;
            }
        }

        /// <summary>
        /// Both sides must check out: the target needs the assembly bridge and the part needs an
        /// XdeRigidBody. That component, not the Transform, is what goes in the list, and only
        /// once.
        /// </summary>
        public static void AddTargetWSAssemblyPart(Transform target, Transform part)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp) && IsPartValid<XdeRigidBody>(part, out var tempPart))
            {
                var list = temp.assemblyParts;
                if (!list.Contains(tempPart))
                    list.Add(tempPart);
            }
        }

        /// <summary>
        /// Does nothing when either component is missing or the body is not in the list.
        /// </summary>
        public static void RemoveTargetWSAssemblyPart(Transform target, Transform part)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp) && IsPartValid<XdeRigidBody>(part, out var tempPart))
            {
                var list = temp.assemblyParts;
                if (list.Contains(tempPart))
                    list.Remove(tempPart);
            }
        }

        /// <summary>
        /// Empties the list in place, so any reference obtained from GetPartWSAssemblyParts sees
        /// the change.
        /// </summary>
        public static void ClearTargetWSAssemblyParts(Transform target)
        {
            if (IsPartValid<XdeWSToWeldableJoint>(target, out var temp))
            {
                temp.assemblyParts.Clear();
            }
        }

        #endregion

        #region "WS to Gripper"

        /// <summary>
        /// The only prerequisite is an XdeRigidBody on the target, which becomes the bridge's
        /// gripper.
        /// </summary>
        public static bool AddWSGripperToTarget(Transform target, XdeWebServiceGet webserviceGetter)
        {
            if (!IsPartValid<XdeRigidBody>(target))
                return false;
            
            if (IsPartValid<XdeWSToGraspManipulator>(target))
                return false;
            
            var temp = CreateComponent(target.gameObject, typeof(XdeWSToGraspManipulator)) as XdeWSToGraspManipulator;
            ConfigureGripper(temp);
            temp.webserviceGetter = webserviceGetter;
            return true;
        }

        /// <summary>
        /// Tolerance 0.1, scale 1, offset 0 and an empty pointer, matching the getter fallbacks;
        /// gripperParts is left as the component creates it.
        /// </summary>
        private static void ConfigureGripper(XdeWSToGraspManipulator controller)
        {
            controller.gripper = controller.GetComponent<XdeRigidBody>();
            controller.gripperTolerance = 0.1f;
            controller.gripperScale = 1;
            controller.gripperOffset = 0;
            controller.gripperPointer = "";
        }

        public static bool RemoveWSGripperFromTarget(Transform target)
        {
            if(!target)
                return false;
            
            return RemoveComponent(target.gameObject, typeof(XdeWSToGraspManipulator));
        }

        public static void SetTargetWSGripperWebserviceGetter(Transform target, XdeWebServiceGet webservice)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp))
            {
                temp.webserviceGetter = webservice;
            }
        }

        public static string GetPartWSGripperPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToGraspManipulator>();
            return temp?.gripperPointer ?? "";
        }

        public static double GetPartWSGripperScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToGraspManipulator>();
            return temp?.gripperScale ?? 1;
        }

        public static double GetPartWSGripperOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToGraspManipulator>();
            return temp?.gripperOffset ?? 0;
        }
        
        public static float GetPartWSGripperTolerance(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToGraspManipulator>();
            return temp?.gripperTolerance ?? 0.1f;
        }

        /// <summary>
        /// Live list when the bridge exists, a detached empty list otherwise.
        /// </summary>
        public static List<XdeRigidBody> GetPartWSGripperParts(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToGraspManipulator>();
            return temp?.gripperParts ?? new List<XdeRigidBody>();
        }

        public static void SetTargetWSGripperPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.gripperPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.gripperPointer = '/' + pointer;
                }
                else
                {
                    temp.gripperPointer = pointer;
                }
            }
        }

        public static void SetTargetWSGripperScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp))
            {
                temp.gripperScale = scale;
            }
        }

        public static void SetTargetWSGripperOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp))
            {
                temp.gripperOffset = offset;
            }
        }

        public static void SetTargetWSGripperTolerance(Transform target, float tol)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp))
            {
                temp.gripperTolerance = tol;
            }
        }

        /// <summary>
        /// Stores the part's XdeRigidBody once; a part without one, or a target without the bridge,
        /// is ignored.
        /// </summary>
        public static void AddTargetWSGripperPart(Transform target, Transform part)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp) && IsPartValid<XdeRigidBody>(part, out var tempPart))
            {
                var list = temp.gripperParts;
                if (!list.Contains(tempPart))
                    list.Add(tempPart);
            }
        }

        public static void RemoveTargetWSGripperPart(Transform target, Transform part)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp) && IsPartValid<XdeRigidBody>(part, out var tempPart))
            {
                var list = temp.gripperParts;
                if (list.Contains(tempPart))
                    list.Remove(tempPart);
            }
        }

        public static void ClearTargetWSGripperParts(Transform target)
        {
            if (IsPartValid<XdeWSToGraspManipulator>(target, out var temp))
            {
                temp.gripperParts.Clear();
            }
        }

        #endregion

        #region "WS to SetPosition"

        /// <summary>
        /// Like the assembly bridge, it requires an XdeWeldableJoint and joins the shared culler,
        /// resetting that culler's filter settings and getter if the culler already existed.
        /// </summary>
        public static bool AddWSSPToTarget(Transform target, XdeWebServiceGet webserviceGetter)
        {
            if (!IsPartValid<XdeWeldableJoint>(target))
                return false;
            
            if (IsPartValid<XdeWSToSetPosition>(target))
                return false;
            
            var temp = CreateComponent(target.gameObject, typeof(XdeWSToSetPosition)) as XdeWSToSetPosition;
            ConfigureSetPosition(temp);
            temp.webserviceGetter = webserviceGetter;

            var temp2 = CreateComponent(target.gameObject, typeof(XdeWSCuller)) as XdeWSCuller;
            ConfigureWsCuller(temp2);
            temp2.webserviceGetter = webserviceGetter;
            if (!temp2.wsComponents.Contains(temp))
                temp2.wsComponents.Add(temp);

            return true;
        }

        /// <summary>
        /// Gives the bridge a new empty position list, so positions must be added through
        /// AddTargetWSSPPosition after creation.
        /// </summary>
        private static void ConfigureSetPosition(XdeWSToSetPosition controller)
        {
            controller.part = controller.GetComponent<XdeWeldableJoint>();
            controller.partPositions = new List<Transform>();
            controller.posScale = 1;
            controller.posOffset = 0;
            controller.posPointer = "";
        }

        /// <summary>
        /// Same teardown order as the assembly: unregister from the culler, drop the culler only if
        /// its list is now empty, then remove the bridge and report whether it was there.
        /// </summary>
        public static bool RemoveWSSPFromTarget(Transform target)
        {
            if(!target)
                return false;
            
            var culler = target.GetComponent<XdeWSCuller>();
            var temp = target.GetComponent<XdeWSToSetPosition>();

            // remove set position ws from the culler if it is there
            if(temp && culler && culler.wsComponents.Contains(temp))
                culler.wsComponents.Remove(temp);

            // then remove culler if there is nothing left
            if (culler && culler.wsComponents.Count == 0)
                RemoveComponent(target.gameObject, typeof(XdeWSCuller));
            
            return RemoveComponent(target.gameObject, typeof(XdeWSToSetPosition));
        }

        public static void SetTargetWSSPWebserviceGetter(Transform target, XdeWebServiceGet webservice)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                temp.webserviceGetter = webservice;
            }
        }

        public static string GetPartWSSPPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetPosition>();
            return temp?.posPointer ?? "";
        }

        public static double GetPartWSSPScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetPosition>();
            return temp?.posScale ?? 1;
        }

        public static double GetPartWSSPOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetPosition>();
            return temp?.posOffset ?? 0;
        }

        public static List<Transform> GetPartWSSPPositions(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetPosition>();
            return temp?.partPositions ?? new List<Transform>();
        }

        public static void SetTargetWSSPPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.posPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.posPointer = '/' + pointer;
                }
                else
                {
                    temp.posPointer = pointer;
                }
            }
        }

        public static void SetTargetWSSPScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                temp.posScale = scale;
            }
        }

        public static void SetTargetWSSPOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                temp.posOffset = offset;
            }
        }

        /// <summary>
        /// Positions are plain Transforms with no component check, unlike assembly and gripper
        /// parts; each Transform is listed at most once.
        /// </summary>
        public static void AddTargetWSSPPosition(Transform target, Transform pos)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                var list = temp.partPositions;
                if (!list.Contains(pos))
                    list.Add(pos);
            }
        }

        public static void RemoveTargetWSSPPosition(Transform target, Transform pos)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                var list = temp.partPositions;
                if (list.Contains(pos))
                    list.Remove(pos);
            }
        }

        public static void ClearTargetWSSPPositions(Transform target)
        {
            if (IsPartValid<XdeWSToSetPosition>(target, out var temp))
            {
                temp.partPositions.Clear();
            }
        }

        #endregion

        #region "WS to SetColor"

        /// <summary>
        /// Needs nothing but a non-null target, since the bridge's part is the target's own
        /// GameObject. It too joins and reconfigures the shared culler.
        /// </summary>
        public static bool AddWSSetColorToTarget(Transform target, XdeWebServiceGet webserviceGetter)
        {
            if(!target)
                return false;
            
            if (IsPartValid<XdeWSToSetColor>(target))
                return false;
            
            var temp = CreateComponent(target.gameObject, typeof(XdeWSToSetColor)) as XdeWSToSetColor;
            ConfigureSetColor(temp);
            temp.webserviceGetter = webserviceGetter;

            var temp2 = CreateComponent(target.gameObject, typeof(XdeWSCuller)) as XdeWSCuller;
            ConfigureWsCuller(temp2);
            temp2.webserviceGetter = webserviceGetter;
            if (!temp2.wsComponents.Contains(temp))
                temp2.wsComponents.Add(temp);
            
            return true;
        }

        /// <summary>
        /// Starts with two colors, green at index 0 and red at index 1; SetTargetWSSetColorColor
        /// can overwrite them but not extend the list.
        /// </summary>
        private static void ConfigureSetColor(XdeWSToSetColor controller)
        {
            controller.part = controller.gameObject;
            controller.partColors = new List<Color>(){ Color.green, Color.red };
            controller.intScale = 1;
            controller.intOffset = 0;
            controller.intPointer = "";
        }

        public static bool RemoveWSSetColorFromTarget(Transform target)
        {
            if(!target)
                return false;
            
            var culler = target.GetComponent<XdeWSCuller>();
            var temp = target.GetComponent<XdeWSToSetColor>();

            // remove color ws from the culler if it is there
            if(temp && culler && culler.wsComponents.Contains(temp))
                culler.wsComponents.Remove(temp);

            // then remove culler if there is nothing left
            if (culler && culler.wsComponents.Count == 0)
                RemoveComponent(target.gameObject, typeof(XdeWSCuller));
            
            return RemoveComponent(target.gameObject, typeof(XdeWSToSetColor));
        }

        public static void SetTargetWSSetColorWebserviceGetter(Transform target, XdeWebServiceGet webservice)
        {
            if (IsPartValid<XdeWSToSetColor>(target, out var temp))
            {
                temp.webserviceGetter = webservice;
            }
        }

        public static string GetPartWSSetColorPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetColor>();
            return temp?.intPointer ?? "";
        }

        public static double GetPartWSSetColorScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetColor>();
            return temp?.intScale ?? 1;
        }

        public static double GetPartWSSetColorOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetColor>();
            return temp?.intOffset ?? 0;
        }
        
        /// <summary>
        /// Live color list, or a detached empty list when the bridge is absent.
        /// </summary>
        public static List<Color> GetPartWSSetColorColors(Transform target)
        {
            var temp = target?.GetComponent<XdeWSToSetColor>();
            return temp?.partColors ?? new List<Color>();
        }

        public static void SetTargetWSSetColorPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSToSetColor>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.intPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.intPointer = '/' + pointer;
                }
                else
                {
                    temp.intPointer = pointer;
                }
            }
        }

        public static void SetTargetWSSetColorScale(Transform target, double scale)
        {
            if (IsPartValid<XdeWSToSetColor>(target, out var temp))
            {
                temp.intScale = scale;
            }
        }

        public static void SetTargetWSSetColorOffset(Transform target, double offset)
        {
            if (IsPartValid<XdeWSToSetColor>(target, out var temp))
            {
                temp.intOffset = offset;
            }
        }

        /// <summary>
        /// Out-of-range ids are ignored rather than growing the list. With the default two colors,
        /// id 1 replaces red, while id 2 or -1 does nothing.
        /// </summary>
        public static void SetTargetWSSetColorColor(Transform target, int colorId, Color color)
        {
            if (!IsPartValid<XdeWSToSetColor>(target, out var temp))
                return;
            
            if (colorId >= 0 && colorId < temp.partColors.Count)
            {
                temp.partColors[colorId] = color;
            }
        }

        #endregion

        #region "WS Culler"

        /// <summary>
        /// Deletes the culler outright even if bridges are still registered in it, and leaves those
        /// bridges on the object.
        /// </summary>
        public static bool RemoveWSCullerFromTarget(Transform target)
        {
            if(!target)
                return false;

            return RemoveComponent(target.gameObject, typeof(XdeWSCuller));
        }

        /// <summary>
        /// Filter defaults are id 0, scale 1, offset 0 and an empty pointer, which the culler
        /// getters also fall back to; these are ints, unlike the double scales of the bridges.
        /// </summary>
        private static void ConfigureWsCuller(XdeWSCuller wsCuller)
        {
            wsCuller.filterId = 0;
            wsCuller.filterScale = 1;
            wsCuller.filterOffset = 0;
            wsCuller.filterPointer = "";
        }
        
        public static int GetPartWSCullerFilterId(Transform target)
        {
            var temp = target?.GetComponent<XdeWSCuller>();
            return temp?.filterId ?? 0;
        }

        public static string GetPartWSCullerFilterPointer(Transform target)
        {
            var temp = target?.GetComponent<XdeWSCuller>();
            return temp?.filterPointer ?? "";
        }

        public static int GetPartWSCullerFilterScale(Transform target)
        {
            var temp = target?.GetComponent<XdeWSCuller>();
            return temp?.filterScale ?? 1;
        }

        public static int GetPartWSCullerFilterOffset(Transform target)
        {
            var temp = target?.GetComponent<XdeWSCuller>();
            return temp?.filterOffset ?? 0;
        }

        public static void SetTargetWSCullerFilterId(Transform target, int id)
        {
            if (IsPartValid<XdeWSCuller>(target, out var temp))
            {
                temp.filterId = id;
            }
        }

        /// <summary>
        /// Same pointer normalization as the bridges, applied to filterPointer.
        /// </summary>
        public static void SetTargetWSCullerFilterPointer(Transform target, string pointer)
        {
            if (IsPartValid<XdeWSCuller>(target, out var temp))
            {
                if (string.IsNullOrWhiteSpace(pointer))
                {
                    temp.filterPointer = "";
                    return;
                }

                if (pointer[0] != '/')
                {
                    Debug.LogWarning("Resource should start with a '/' (or be empty). Adding prefix '/'.");
                    temp.filterPointer = '/' + pointer;
                }
                else
                {
                    temp.filterPointer = pointer;
                }
            }
        }

        public static void SetTargetWSCullerFilterScale(Transform target, int scale)
        {
            if (IsPartValid<XdeWSCuller>(target, out var temp))
            {
                temp.filterScale = scale;
            }
        }

        public static void SetTargetWSCullerFilterOffset(Transform target, int offset)
        {
            if (IsPartValid<XdeWSCuller>(target, out var temp))
            {
                temp.filterOffset = offset;
            }
        }

        #endregion

        #region "WS to Joint Publisher"

        /// <summary>
        /// Needs an XdeUnitJoint and builds three components on the target. A joint monitor, reused
        /// if present, is aimed at that joint; the publisher is fed by the monitor and the given
        /// poster; an identity gets clientId set to the fixed string 'player_1'.
        /// </summary>
        public static bool AddWSJointPublisherToTarget(Transform target, XdeWebServicePost webservice)
        {
            if (!IsPartValid<XdeUnitJoint>(target))
                return false;
            
            if (IsPartValid<XdeWSUnitJointPublisher>(target))
                return false;

            // The monitor is made first because the publisher is wired to it just below.
            var monitor = CreateComponent(target.gameObject, typeof(XdeUnitJointMonitor)) as XdeUnitJointMonitor;
            monitor.targetJoint = target.GetComponent<XdeUnitJoint>();

            var wsJointPublisher = CreateComponent(target.gameObject, typeof(XdeWSUnitJointPublisher)) as XdeWSUnitJointPublisher;
            wsJointPublisher.webservicePoster = webservice;
            wsJointPublisher.monitor = monitor;

            var xdeId = CreateComponent(wsJointPublisher.gameObject, typeof(XdeIdentity)) as XdeIdentity;
            xdeId.clientId = "player_1";
            
            return true;
        }

        /// <summary>
        /// Removes only the publisher; the monitor and identity added with it stay on the object.
        /// </summary>
        public static bool RemoveWSJointPublisherFromTarget(Transform target)
        {
            if(!target)
                return false;

            return RemoveComponent(target.gameObject, typeof(XdeWSUnitJointPublisher));
        }

        public static string GetPartWSJointPublisherPositionTopic(Transform target)
        {
            var temp = target?.GetComponent<XdeWSUnitJointPublisher>();
            return temp?.topicName ?? "";
        }

        public static double GetPartWSJointPublisherPositionTriggerValue(Transform target)
        {
            var temp = target?.GetComponent<XdeWSUnitJointPublisher>();
            return temp?.triggerValue ?? 0;
        }

        public static bool GetPartWSJointPublisherPositionUseDataPrefix(Transform target)
        {
            var temp = target?.GetComponent<XdeWSUnitJointPublisher>();
            // Falls back to true for wrapInData, unlike the false or zero fallbacks elsewhere; the
            // raycast and collider publishers do the same.
            return temp?.wrapInData ?? true;
        }

        public static void SetTargetWSJointPublisherTopicName(Transform target, string value)
        {
            if (IsPartValid<XdeWSUnitJointPublisher>(target, out var temp))
            {
                temp.topicName = value;
            }
        }

        public static void SetTargetWSJointPublisherTriggerValue(Transform target, double trigger)
        {
            if (IsPartValid<XdeWSUnitJointPublisher>(target, out var temp))
            {
                temp.triggerValue = trigger;
            }
        }

        public static void SetTargetWSJointPublisherUseDataPrefix(Transform target, bool value)
        {
            if (IsPartValid<XdeWSUnitJointPublisher>(target, out var temp))
            {
                temp.wrapInData = value;
            }
        }

        #endregion

        #region "WS to Raycast Publisher"

        /// <summary>
        /// No prerequisite component is checked, so target must be non-null. Adds the publisher and
        /// the 'player_1' identity.
        /// </summary>
        public static bool AddWSRaycastPublisherToTarget(Transform target, XdeWebServicePost webservice)
        {
            if (IsPartValid<XdeWSRaycastPublisher>(target))
                return false;

            var wsRaycastPublisher = CreateComponent(target.gameObject, typeof(XdeWSRaycastPublisher)) as XdeWSRaycastPublisher;
            wsRaycastPublisher.webservicePoster = webservice;

            var xdeId = CreateComponent(wsRaycastPublisher.gameObject, typeof(XdeIdentity)) as XdeIdentity;
            xdeId.clientId = "player_1";
            
            return true;
        }
        
        /// <summary>
        /// Creates a child named after the target plus '_raycast', at the parent's origin with no
        /// local rotation, so its frame matches the target's. The publisher goes on the child and
        /// the child is returned; for example, target 'Gripper' gets child 'Gripper_raycast'.
        /// </summary>
        public static Transform AddWSRaycastPublisherToTargetChild(Transform target, XdeWebServicePost webservice)
        {
            var go = new GameObject(target.name + "_raycast")
            {
                transform =
                {
                    parent = target,
                    localPosition = Vector3.zero,
                    localRotation = Quaternion.identity,
                }
            };
            AddWSRaycastPublisherToTarget(go.transform, webservice);
            return go.transform;
        }

        /// <summary>
        /// Removes the publisher and any LineRenderer on the object. When destroyGO is set, it then
        /// destroys the whole GameObject if neither it nor its children hold a MeshRenderer. A
        /// child made by AddWSRaycastPublisherToTargetChild has none and is destroyed; an object
        /// with a MeshRenderer is kept.
        /// </summary>
        public static bool RemoveWSRaycastPublisherFromTarget(Transform target, bool destroyGO=true)
        {
            if(!target)
                return false;

            var result = RemoveComponent(target.gameObject, typeof(XdeWSRaycastPublisher));
            RemoveComponent(target.gameObject, typeof(LineRenderer));
            
            if (destroyGO && target.GetComponentsInChildren<MeshRenderer>().Length == 0)
            {
                DestroyImmediate(target.gameObject);
            }
        
            // Computed before any destruction; it tells whether the publisher was present.
            return result;
        }

        public static string GetPartWSRaycastPublisherTopicName(Transform target)
        {
            var temp = target?.GetComponent<XdeWSRaycastPublisher>();
            return temp?.topicName ?? "";
        }

        public static float GetPartWSRaycastPublisherRaycastLength(Transform target)
        {
            var temp = target?.GetComponent<XdeWSRaycastPublisher>();
            return temp?.raycastLength ?? 0;
        }

        public static Vector3 GetPartWSRaycastPublisherRaycastDirection(Transform target)
        {
            var temp = target?.GetComponent<XdeWSRaycastPublisher>();
            return temp?.raycastDirection ?? Vector3.forward;
        }

        /// <summary>
        /// The green and red fallbacks become Color32 through Unity's implicit conversion.
        /// </summary>
        public static Color32 GetPartWSRaycastPublisherRaycastColor(Transform target)
        {
            var temp = target?.GetComponent<XdeWSRaycastPublisher>();
            return temp?.raycastColor ?? Color.green;
        }
        
        public static Color32 GetPartWSRaycastPublisherRaycastColorHit(Transform target)
        {
            var temp = target?.GetComponent<XdeWSRaycastPublisher>();
            return temp?.raycastColorHit ?? Color.red;
        }

        public static bool GetTargetWSRaycastPublisherUseDataPrefix(Transform target)
        {
            var temp = target?.GetComponent<XdeWSRaycastPublisher>();
            return temp?.wrapInData ?? true;
        }

        public static void SetTargetWSRaycastPublisherTopicName(Transform target, string value)
        {
            if (IsPartValid<XdeWSRaycastPublisher>(target, out var temp))
            {
                temp.topicName = value;
            }
        }
        
        /// <summary>
        /// Each raycast setter calls UpdateLineRenderer after the change, so the line component is
        /// refreshed with the new value; the direction and color setters do the same.
        /// </summary>
        public static void SetTargetWSRaycastPublisherRaycastLength(Transform target, float length)
        {
            if (!IsPartValid<XdeWSRaycastPublisher>(target, out var temp))
                return;
            
            temp.raycastLength = length;
            temp.UpdateLineRenderer();
        }
        
        public static void SetTargetWSRaycastPublisherRaycastDirection(Transform target, Vector3 dir)
        {
            if (!IsPartValid<XdeWSRaycastPublisher>(target, out var temp))
                return;
            
            temp.raycastDirection = dir;
            temp.UpdateLineRenderer();
        }
        
        public static void SetTargetWSRaycastPublisherRaycastColor(Transform target, Color32 color)
        {
            if (!IsPartValid<XdeWSRaycastPublisher>(target, out var temp))
                return;
            
            temp.raycastColor = color;
            temp.UpdateLineRenderer();
        }
        
        public static void SetTargetWSRaycastPublisherRaycastColorHit(Transform target, Color32 color)
        {
            if (!IsPartValid<XdeWSRaycastPublisher>(target, out var temp))
                return;
            
            temp.raycastColorHit = color;
            temp.UpdateLineRenderer();
        }
        
        public static void SetTargetWSRaycastPublisherUseDataPrefix(Transform target, bool value)
        {
            if (IsPartValid<XdeWSRaycastPublisher>(target, out var temp))
            {
                temp.wrapInData = value;
            }
        }

        #endregion

        #region "WS to Collider Publisher"

        /// <summary>
        /// Convenience overload that uses the XdeColliderMonitor on the target itself and fails if
        /// there is none.
        /// </summary>
        public static bool AddWSColliderPublisherToTarget(Transform target, XdeWebServicePost webservice)
        {
            if (!IsPartValid<XdeColliderMonitor>(target, out var monitor))
                return false;

            return AddWSColliderPublisherToTarget(target, monitor, webservice);
        }
        
        /// <summary>
        /// The monitor may live on another object; only the publisher and identity are added to
        /// target. A null or destroyed monitor fails Unity's overloaded == check before anything is
        /// created.
        /// </summary>
        public static bool AddWSColliderPublisherToTarget(Transform target, XdeColliderMonitor monitor, XdeWebServicePost webservice)
        {
            if (monitor == null)
                return false;
            
            if (IsPartValid<XdeWSColliderPublisher>(target))
                return false;
            
            var wsColliderPublisher = CreateComponent(target.gameObject, typeof(XdeWSColliderPublisher)) as XdeWSColliderPublisher;
            wsColliderPublisher.webservicePoster = webservice;
            wsColliderPublisher.monitor = monitor;

            var xdeId = CreateComponent(wsColliderPublisher.gameObject, typeof(XdeIdentity)) as XdeIdentity;
            xdeId.clientId = "player_1";
            
            return true;
        }
        
        public static bool RemoveWSColliderPublisherFromTarget(Transform target)
        {
            if(!target)
                return false;

            return RemoveComponent(target.gameObject, typeof(XdeWSColliderPublisher));
        }

        public static string GetPartWSColliderPublisherTopicName(Transform target)
        {
            var temp = target?.GetComponent<XdeWSColliderPublisher>();
            return temp?.topicName ?? "";
        }
        
        public static bool GetPartWSColliderPublisherUseDataPrefix(Transform target)
        {
            var temp = target?.GetComponent<XdeWSColliderPublisher>();
            return temp?.wrapInData ?? true;
        }
        
        public static void SetTargetWSColliderPublisherTopicName(Transform target, string value)
        {
            if (IsPartValid<XdeWSColliderPublisher>(target, out var temp))
            {
                temp.topicName = value;
            }
        }
        
        public static void SetTargetWSColliderPublisherUseDataPrefix(Transform target, bool value)
        {
            if (IsPartValid<XdeWSColliderPublisher>(target, out var temp))
            {
                temp.wrapInData = value;
            }
        }
        
        #endregion

        #region WS to target duplicate

        /// <summary>
        /// Requires an XdeWeldableJoint, which becomes the duplicate's target, and sets numCopies
        /// to 10; the getter falls back to 0, not 10, when the component is missing.
        /// </summary>
        public static bool AddWSDuplicateToTarget(Transform target)
        {
            if(!IsPartValid<XdeWeldableJoint>(target, out var temp))
                return false;
            
            if (IsPartValid<XdeWSTargetDuplicate>(target))
                return false;
            
            var wsDup = CreateComponent(target.gameObject, typeof(XdeWSTargetDuplicate)) as XdeWSTargetDuplicate;
            wsDup.target = temp;
            wsDup.numCopies = 10;
            return true;
        }

        public static bool RemoveWSDuplicateFromTarget(Transform target)
        {
            if (!target)
                return false;
            
            return RemoveComponent(target.gameObject, typeof(XdeWSTargetDuplicate));
        }

        public static int GetPartWSDuplicateNumCopies(Transform target)
        {
            var temp = target?.GetComponent<XdeWSTargetDuplicate>();
            return temp?.numCopies ?? 0;
        }

        public static void SetTargetWSDuplicateNumCopies(Transform target, int numCopies)
        {
            if (IsPartValid<XdeWSTargetDuplicate>(target, out var temp))
            {
                temp.numCopies = numCopies;
            }
        }

        /// <summary>
        /// FindObjectsOfType returns only active loaded objects, so inactive duplicators are
        /// skipped here and in DeleteAllWsDuplicates.
        /// </summary>
        public static void CreateAllWsDuplicates()
        {
            var dups = FindObjectsOfType<XdeWSTargetDuplicate>();
            foreach (var dup in dups)
            {
                dup.CreateCopies();
            }
        }

        /// <summary>
        /// Calls DeleteCopies on every active duplicator found in the loaded scenes.
        /// </summary>
        public static void DeleteAllWsDuplicates()
        {
            var dups = FindObjectsOfType<XdeWSTargetDuplicate>();
            foreach (var dup in dups)
            {
                dup.DeleteCopies();
            }
        }

        #endregion

        #region Load Topics

        /// <summary>
        /// Reads topics from a local path when one exists; otherwise it treats the string as a URI
        /// and downloads it, one topic per line. A single-line source is read as a list of quoted
        /// names, and the quoted substrings become the topics. Returns false only for a null or
        /// empty name or a failed download, and then leaves topics unchanged.
        /// </summary>
        public async Task<bool> LoadTopicsAsync(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            if (!File.Exists(filename))
            {
                if (await CheckWebRequestAsync(filename))
                {
                    // webContent is read only after the await, when the coroutine has finished
                    // writing it.
                    StringReader strReader = new StringReader(webContent);
                    List<string> strList = new List<string>();
                    string line = strReader.ReadLine();
                    while (line != null)
                    {
                        strList.Add(line);
                        line = strReader.ReadLine();
                    }
                    topics = strList.ToArray();
                }
                else return false;
            }
            else
            {
                topics = File.ReadAllLines(filename);
            }

            // Example: the line ["b","a"] splits on '"' into '[', 'b', ',', 'a', ']'. Count is (5
            // - 1) / 2 = 2, and indices 1 and 3 give 'b' and 'a'. A line with no quotes gives
            // count 0 and an empty array.
            if (topics.Length == 1)
            {
                string[] lines = topics[0].Split('"');
                var count = (lines.Length - 1) / 2;
                topics = new string [count];
                for (var i = 0; i < count; i++)
                {
                    topics[i] = lines[i * 2 + 1];
                }
            }

            // String.Compare is culture-sensitive, so the order follows the current culture; the
            // example above ends as 'a', 'b'.
            Array.Sort(topics, (x, y) => String.Compare(x, y));
            return true;
        }

        #endregion

        #region Web Utilities

        /// <summary>
        /// Bridges the coroutine to async code. StartCoroutine runs the coroutine up to its first
        /// yield at once, which sets isCheckingWebRequest before the loop tests it; Task.Yield then
        /// hands control back until the flag clears. The result and body come through the shared
        /// fields, not from the coroutine itself.
        /// </summary>
        public async Task<bool> CheckWebRequestAsync(string uri)
        {
            StartCoroutine(CheckWebRequestCoroutine(uri));
            while (isCheckingWebRequest)
            {
                await Task.Yield();
            }
            return webRequestIsValid;
        }

        System.Collections.IEnumerator CheckWebRequestCoroutine(string uri)
        {
            isCheckingWebRequest = true;
            webRequestIsValid = false;
            // The using block disposes the request once its result and text have been copied out.
            using (var webRequest = UnityWebRequest.Get(uri))
            {
                yield return webRequest.SendWebRequest();
                // Any outcome other than Success, such as a connection or protocol error, counts
                // as invalid and leaves webContent as it was.
                webRequestIsValid = webRequest.result == UnityWebRequest.Result.Success;
                if (webRequestIsValid)
                {
                    webContent = webRequest.downloadHandler.text;
                }
            }
            // Cleared last, after webRequestIsValid and webContent are set, so the polling caller
            // reads a finished result.
            isCheckingWebRequest = false;
        }

        /// <summary>
        /// Returns false without sending anything when no XdeWebService exists in the scene.
        /// Otherwise it issues a plain GET and returns whether it succeeded, leaving the body in
        /// webContent.
        /// </summary>
        public async Task<bool> SendHttpGetAsync(string longUrl)
        {
            var temp = FindObjectOfType<XdeWebService>();
            if (temp == null)
                return false;

            return await CheckWebRequestAsync(longUrl);
        }

        #endregion
    }
}
