/*
 * Static helpers that drive the XdeSweptVolume component of a part. Most methods look it up
 * through KinematicsManager.IsPartValid and return early, or return a default, when the lookup
 * fails. A swept volume is made in one of two ways: directly, through PreComputeSweptVolume, the
 * component's own computation and then PostComputeSweptVolume; or from a trajectory, by starting a
 * recording, stopping it and then generating. PreComputeSweptVolume gives the component a mesh
 * renderer and filter on a chosen GameObject, and PostComputeSweptVolume adds a MeshCollider built
 * from that filter's mesh. The remaining methods read and write the component's settings, or add
 * and remove it.
 */
using UnityEngine;
using RalmeTor.Core;
using System.Linq;
using System.Threading.Tasks;
using xsim_core_sdk_cs;
using mp_serialisation;
using RalmeTor.Robots;

namespace RalmeTor.Studio
{
    public class SweptVolumeManager : MonoBehaviour
    {

        /// <summary>
        /// Builds the holder for a result under the ScenarioManager's sceneObjects; a rigid body
        /// named "Arm" gives a GameObject called "Arm Swept Volume". If no ScenarioManager exists,
        /// or it has no sceneObjects, the method logs an error and returns null.
        /// </summary>
        private static GameObject CreateSweptVolumeGO(string goName)
        {
            GameObject sceneObjects = ScenarioManager.FindObjectOfType<ScenarioManager>()?.sceneObjects;
            if (sceneObjects == null)
            {
                Debug.LogError("Could not find a valid sceneObjects to build SweptVolume. Invalid ScenarioManager ?");
                return null;
            }
            // The nested object initializer sets transform.parent on the new GameObject's
            // transform, so the holder sits under sceneObjects.
            return new GameObject(goName + " Swept Volume") { transform = { parent = sceneObjects.transform }};
        }

        /// <summary>
        /// Creates a fresh holder GameObject on every call, so computing twice leaves two holders
        /// in the scene.
        /// </summary>
        public static async Task ComputeSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) 
                || sweptVolume.target == null)
            {
                return;
            }
            await ComputeSweptVolumeAsync(target, CreateSweptVolumeGO(sweptVolume.target.name));
        }
        
        /// <summary>
        /// Same as the full overload, with no progress callback.
        /// </summary>
        public static async Task ComputeSweptVolumeAsync(Transform target, GameObject sceneObject)
        {
            await ComputeSweptVolumeAsync(target, sceneObject, null);
        }
        
        /// <summary>
        /// Like the target-only overload, but forwards a callback that the component's computation
        /// receives as a string and float pair.
        /// </summary>
        public static async Task ComputeSweptVolumeAsync(Transform target, System.Action<string, float> progressAction)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) 
                || sweptVolume.target == null)
            {
                return;
            }
            await ComputeSweptVolumeAsync(target, CreateSweptVolumeGO(sweptVolume.target.name), progressAction);
        }

        /// <summary>
        /// The order matters. PreComputeSweptVolume must run first, because it assigns
        /// sweptVolumeMeshFilter, and PostComputeSweptVolume then reads that same filter's
        /// GameObject to attach the collider once the mesh has been computed.
        /// </summary>
        public static async Task ComputeSweptVolumeAsync(Transform target, GameObject sweptVolumeGO, System.Action<string, float> progressAction)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) 
                || sweptVolume.target == null)
            {
                return;
            }

            PreComputeSweptVolume(target, sweptVolumeGO);
            await sweptVolume.ComputeSweptVolumeAsync(progressAction);
            PostComputeSweptVolume(sweptVolume.sweptVolumeMeshFilter.gameObject);
        }

        /// <summary>
        /// Returns false rather than the component's flag when the part has no valid swept volume
        /// or no target body.
        /// </summary>
        public static bool IsRecording(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) 
                || sweptVolume.target == null)
            {
                return false;
            }
            return sweptVolume.IsRecording;
        }
        
        /// <summary>
        /// Refuses to start while a recording is already running, so repeated calls do not create
        /// extra holder GameObjects.
        /// </summary>
        public static async Task StartRecordingForSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
            {
                return;
            }
            
            if (sweptVolume.target == null || sweptVolume.IsRecording)
            {
                return;
            }
            
            await StartRecordingForSweptVolumeAsync(target, CreateSweptVolumeGO(sweptVolume.target.name));
        }
        
        public static async Task StartRecordingForSweptVolumeAsync(Transform target, GameObject sceneObject)
        {            
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
            {
                return;
            }
            
            if (sweptVolume.target == null || sweptVolume.IsRecording)
            {
                return;
            }
            
            // Prepares the renderer and filter before recording begins;
            // CompleteRecordingForSweptVolumeAsync makes the same component call with true instead
            // of false.
            PreComputeSweptVolume(target, sceneObject);
            await sweptVolume.LaunchTrajectoryRecordingAsync(false);
        }
        
        /// <summary>
        /// Uses the same guard as Start, so it only acts while no recording is running. Unlike
        /// Start, it does not set up a mesh GameObject.
        /// </summary>
        public static async Task CompleteRecordingForSweptVolumeAsync(Transform target)
        {            
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
            {
                return;
            }
            
            if (sweptVolume.target == null || sweptVolume.IsRecording)
            {
                return;
            }

            await sweptVolume.LaunchTrajectoryRecordingAsync(true);
        }
        
        
        /// <summary>
        /// Acts only while a recording is running, which is the opposite condition to Start and
        /// Complete.
        /// </summary>
        public static async Task StopRecordingForSweptVolumeAsync(Transform target)
        {            
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
            {
                return;
            }

            if (sweptVolume.target == null || ! sweptVolume.IsRecording)
            {
                return;
            }

            await sweptVolume.StopTrajectoryRecordingAsync();
        }
        
        /// <summary>
        /// Stops the recording without first checking IsRecording, then computes the volume from
        /// the recorded trajectory and attaches the collider.
        /// </summary>
        public static async Task GenerateSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) 
                || sweptVolume.target == null)
            {
                return;
            }

            await sweptVolume.StopTrajectoryRecordingAsync();
            await sweptVolume.ComputeTrajectorySweptVolumeAsync();
            PostComputeSweptVolume(sweptVolume.sweptVolumeMeshFilter.gameObject);
        }

        /// <summary>
        /// Reuses any MeshRenderer or MeshFilter already on the GameObject. The material, however,
        /// is replaced on every call.
        /// </summary>
        private static void PreComputeSweptVolume(Transform target, GameObject sweptVolumeGO)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
            {
                return;
            }
            
            MeshRenderer meshRenderer = sweptVolumeGO.GetComponent<MeshRenderer>();
            if (meshRenderer == null)
            {
                meshRenderer = sweptVolumeGO.AddComponent<MeshRenderer>();
            }

            // A new Material is created on each call and tinted blue at half opacity (0, 0, 1,
            // 0.5).
            meshRenderer.material = new Material(Shader.Find("Transparent/Diffuse"));
            meshRenderer.material.color = new Color(0, 0, 1, 0.5f);

            MeshFilter meshFilter = sweptVolumeGO.GetComponent<MeshFilter>();
            if (meshFilter == null)
            {
                meshFilter = sweptVolumeGO.AddComponent<MeshFilter>();
                // A new empty Mesh is only created together with a new filter, so an existing
                // filter keeps its current mesh.
                meshFilter.mesh = new Mesh();
            }

            // Hands the renderer and filter to the component, which is how the computed mesh
            // reaches this GameObject.
            sweptVolume.sweptVolumeMeshRenderer = meshRenderer;
            sweptVolume.sweptVolumeMeshFilter = meshFilter;
        }

        /// <summary>
        /// Expects a MeshFilter on the GameObject, which PreComputeSweptVolume provides. An
        /// existing MeshCollider is reused instead of adding another.
        /// </summary>
        private static void PostComputeSweptVolume(GameObject sweptVolumeGO)
        {
            MeshCollider meshCollider = sweptVolumeGO.GetComponent<MeshCollider>();
            if (meshCollider == null)
            {
                meshCollider = sweptVolumeGO.AddComponent<MeshCollider>();
            }
            MeshFilter meshFilter = sweptVolumeGO.GetComponent<MeshFilter>();
            // Assigned after computation so the collider takes the finished geometry.
            meshCollider.sharedMesh = meshFilter.mesh;
        }

        /// <summary>
        /// Falls back to 0.01 when the part has no valid swept volume.
        /// </summary>
        public static float GetVoxelResolution(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                return 0.01f;
            }
            return xdeSweptVolume.voxelRes;
        }

        public static void SetVoxelResolution(Transform target, float value)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                // Enforces a floor of 0.001: a value of 0 or -5 becomes 0.001, while 0.02 is kept
                // as given.
                xdeSweptVolume.voxelRes = Mathf.Max(value, 0.001f);
            }
        }

        public static bool GetOnlyConsiderTopPart(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                return false;
            }
            return xdeSweptVolume.onlyConsiderTopPart;
        }
        
        public static void SetOnlyConsiderTopPart(Transform target, bool value)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                xdeSweptVolume.onlyConsiderTopPart = value;
            }
        }
        
        /// <summary>
        /// Returns the transform of the rigid body being swept, or null when either the component
        /// or its target is missing.
        /// </summary>
        public static Transform GetTarget(Transform target)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                return xdeSweptVolume.target == null ? null : xdeSweptVolume.target.transform;
            }
            return null;
        }
        
        /// <summary>
        /// Changes nothing unless both transforms pass validation. The mesh name follows the body,
        /// so a body named "Arm" gives "Arm_swept_volume".
        /// </summary>
        public static void SetTarget(Transform target, Transform rbTarget)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume) && 
                KinematicsManager.IsPartValid(rbTarget, out XdeRigidBody xdeRigidBody))
            {
                xdeSweptVolume.meshName = xdeRigidBody.name + "_swept_volume";
                xdeSweptVolume.target = xdeRigidBody;
            }
        }
        
        /// <summary>
        /// Returns the transform holding the assigned mesh renderer, or null when none is assigned.
        /// </summary>
        public static Transform GetMeshTransform(Transform target)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                return xdeSweptVolume.sweptVolumeMeshRenderer == null ? null : xdeSweptVolume.sweptVolumeMeshRenderer.transform;
            }
            return null;
        }
        
        /// <summary>
        /// Null clears the renderer, an existing MeshRenderer is reused, and otherwise one is
        /// added. The mesh filter is left untouched.
        /// </summary>
        public static void SetMeshTransform(Transform target, Transform meshTarget)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume xdeSweptVolume))
            {
                if (meshTarget == null)
                {
                    xdeSweptVolume.sweptVolumeMeshRenderer = null;
                }
                else if (meshTarget.GetComponent<MeshRenderer>() != null)
                {
                    xdeSweptVolume.sweptVolumeMeshRenderer = meshTarget.GetComponent<MeshRenderer>();
                }
                else
                {
                    xdeSweptVolume.sweptVolumeMeshRenderer = meshTarget.gameObject.AddComponent<MeshRenderer>();
                }
            }
        }
        
        /// <summary>
        /// Returns null for a part that is not physicalized, and returns the existing component
        /// rather than adding a second one. A new component targets the part's own rigid body and
        /// gets a name derived from that body.
        /// </summary>
        public static XdeSweptVolume AddSweptVolumeToTarget(Transform target)
        {
            if (!KinematicsManager.IsPartPhysicalized(target))
            {
                return null;
            }
            if (KinematicsManager.IsPartValid<XdeSweptVolume>(target))
            {
                return target.GetComponent<XdeSweptVolume>();
            }
            XdeRigidBody body = target.GetComponent<XdeRigidBody>();
            XdeSweptVolume sweptVolume = body.gameObject.AddComponent<XdeSweptVolume>();
            sweptVolume.target = body;
            sweptVolume.meshName = body.name + "_swept_volume";
            return sweptVolume;
        }
        
        public static void RemoveSweptVolumeFromTarget(Transform target)
        {
            if (!KinematicsManager.IsPartValid<XdeSweptVolume>(target))
            {
                return;
            }
            // DestroyImmediate removes the component at once instead of at the end of the frame.
            DestroyImmediate(target.GetComponent<XdeSweptVolume>());
        }
    }

}
