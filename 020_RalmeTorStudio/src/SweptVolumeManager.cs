/*
 * Static helpers drive an XdeSweptVolume component on a target part through two flows: a direct
 * computation, and a recording flow where the part's trajectory is recorded and later turned into
 * a volume. Each entry point first asks KinematicsManager.IsPartValid for the XdeSweptVolume and
 * returns quietly when that check fails. PreComputeSweptVolume gives a GameObject a
 * semi-transparent renderer and a mesh filter and hands both to the component.
 * PostComputeSweptVolume then adds a MeshCollider on the filter's mesh. GenerateSweptVolumeAsync
 * skips the pre step, so it needs StartRecordingForSweptVolumeAsync to have assigned the mesh
 * filter first.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;


namespace RalmeTor.Studio
{
    public class SweptVolumeManager : MonoBehaviour
    {
        /// <summary>
        /// Puts the holder object under the sceneObjects root of the first ScenarioManager found.
        /// With no manager or no root it logs an error and returns null. Example: a target body
        /// named Arm gives an object called "Arm Swept Volume".
        /// </summary>
        private static GameObject CreateSweptVolumeGO(string goName)
        {
            GameObject sceneObjects = FindObjectOfType<ScenarioManager>()?.sceneObjects;
            if (sceneObjects == null)
            {
                Debug.LogError("Could not find a valid sceneObjects to build SweptVolume. Invalid ScenarioManager ?");
                return null;
            }
            return new GameObject(goName + " Swept Volume") { transform = { parent = sceneObjects.transform } };
        }

        /// <summary>
        /// Returns before any holder object is created when the component is missing or has no
        /// target body. Otherwise it computes into a fresh object named after that body, with no
        /// progress callback.
        /// </summary>
        public static async Task ComputeSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) || sweptVolume.target == null)
                return;
            await ComputeSweptVolumeAsync(target, CreateSweptVolumeGO(sweptVolume.target.name), null);
        }

        public static async Task ComputeSweptVolumeAsync(Transform target, GameObject sceneObject)
        {
            await ComputeSweptVolumeAsync(target, sceneObject, null);
        }

        public static async Task ComputeSweptVolumeAsync(Transform target, Action<string, float> progressAction)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) || sweptVolume.target == null)
                return;
            await ComputeSweptVolumeAsync(target, CreateSweptVolumeGO(sweptVolume.target.name), progressAction);
        }

        /// <summary>
        /// Prepares the renderer and filter on sweptVolumeGO, awaits the component's own
        /// computation, then adds the collider. The collider step reads sweptVolumeMeshFilter from
        /// the component, which PreComputeSweptVolume has just pointed at sweptVolumeGO.
        /// </summary>
        public static async Task ComputeSweptVolumeAsync(Transform target, GameObject sweptVolumeGO, Action<string, float> progressAction)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) || sweptVolume.target == null)
                return;
            PreComputeSweptVolume(target, sweptVolumeGO);
            await sweptVolume.ComputeSweptVolumeAsync(progressAction);
            PostComputeSweptVolume(sweptVolume.sweptVolumeMeshFilter.gameObject);
        }

        public static bool IsRecording(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) || sweptVolume.target == null)
                return false;
            return sweptVolume.IsRecording;
        }
        
        /// <summary>
        /// Does nothing while a recording is already running; otherwise it records into a new
        /// holder object named after the target body.
        /// </summary>
        public static async Task StartRecordingForSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;
            if (sweptVolume.target == null || sweptVolume.IsRecording)
                return;
            await StartRecordingForSweptVolumeAsync(target, CreateSweptVolumeGO(sweptVolume.target.name));
        }

        /// <summary>
        /// Preparing the renderer and filter before recording puts the mesh filter in place for the
        /// collider that GenerateSweptVolumeAsync adds afterwards.
        /// </summary>
        public static async Task StartRecordingForSweptVolumeAsync(Transform target, GameObject sceneObject)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;
            if (sweptVolume.target == null || sweptVolume.IsRecording)
                return;
            PreComputeSweptVolume(target, sceneObject);
            await sweptVolume.LaunchTrajectoryRecordingAsync(false);
        }

        /// <summary>
        /// Passes true where the start call passes false. Like the start call, it returns while a
        /// recording is running, and it prepares no renderer or filter.
        /// </summary>
        public static async Task CompleteRecordingForSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;
            if (sweptVolume.target == null || sweptVolume.IsRecording)
                return;
            await sweptVolume.LaunchTrajectoryRecordingAsync(true);
        }

        /// <summary>
        /// Acts only while a recording is running.
        /// </summary>
        public static async Task StopRecordingForSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;
            if (sweptVolume.target == null || !sweptVolume.IsRecording)
                return;
            await sweptVolume.StopTrajectoryRecordingAsync();
        }

        /// <summary>
        /// Stops the recording, builds the volume from the recorded trajectory, then adds the
        /// collider on the mesh filter already held by the component.
        /// </summary>
        public static async Task GenerateSweptVolumeAsync(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) || sweptVolume.target == null)
                return;
            await sweptVolume.StopTrajectoryRecordingAsync();
            await sweptVolume.ComputeTrajectorySweptVolumeAsync();
            PostComputeSweptVolume(sweptVolume.sweptVolumeMeshFilter.gameObject);
        }

        /// <summary>
        /// Existing MeshRenderer and MeshFilter components are reused. A newly added filter gets an
        /// empty Mesh, while an existing filter keeps its mesh. The material is replaced on every
        /// call.
        /// </summary>
        private static void PreComputeSweptVolume(Transform target, GameObject sweptVolumeGO)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;

            // init components that are necessary for swept volume computation
            MeshRenderer meshRenderer = sweptVolumeGO.GetComponent<MeshRenderer>();
            if (meshRenderer == null)
                meshRenderer = sweptVolumeGO.AddComponent<MeshRenderer>();
            meshRenderer.material = new Material(Shader.Find("Transparent/Diffuse")); // the shader called 'standard' mess transparency stuff
            // Blue at half alpha, so the volume is see-through with the transparent shader.
            meshRenderer.material.color = new Color(0f, 0f, 1f, 0.5f);
            MeshFilter meshFilter = sweptVolumeGO.GetComponent<MeshFilter>();
            if (meshFilter == null)
            {
                meshFilter = sweptVolumeGO.AddComponent<MeshFilter>();
                meshFilter.mesh = new Mesh();
            }
            sweptVolume.sweptVolumeMeshRenderer = meshRenderer;
            sweptVolume.sweptVolumeMeshFilter = meshFilter;
        }

        /// <summary>
        /// The MeshCollider is reused or added and set to the mesh of the object's MeshFilter. That
        /// filter must already exist, as PreComputeSweptVolume ensures.
        /// </summary>
        private static void PostComputeSweptVolume(GameObject sweptVolumeGO)
        {
            // set up some components and add to obj
            MeshCollider meshCollider = sweptVolumeGO.GetComponent<MeshCollider>();
            if (meshCollider == null)
                meshCollider = sweptVolumeGO.AddComponent<MeshCollider>();
            MeshFilter meshFilter = sweptVolumeGO.GetComponent<MeshFilter>();
            meshCollider.sharedMesh = meshFilter.mesh;
        }

        /// <summary>
        /// Falls back to 0.01 when the target has no valid swept volume.
        /// </summary>
        public static float GetVoxelResolution(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return 0.01f;
            return sweptVolume.voxelRes;
        }
        /// <summary>
        /// Stores at least 0.001: a value of 0 becomes 0.001, while 0.005 is kept as is.
        /// </summary>
        public static void SetVoxelResolution(Transform target, float value)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;
            sweptVolume.voxelRes = Mathf.Max(value, 0.001f);
        }
        public static bool GetOnlyConsiderTopPart(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return false;
            return sweptVolume.onlyConsiderTopPart;
        }
        public static void SetOnlyConsiderTopPart(Transform target, bool value)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return;
            sweptVolume.onlyConsiderTopPart = value;
        }
        public static Transform GetTarget(Transform target)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return sweptVolume.target != null ? sweptVolume.target.transform : null;
            return null;
        }
        /// <summary>
        /// Changes the target only when both transforms pass their checks. It renames the output
        /// mesh after the new body, so a body named Arm gives Arm_swept_volume.
        /// </summary>
        public static void SetTarget(Transform target, Transform rbTarget)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume) && KinematicsManager.IsPartValid(rbTarget, out XdeRigidBody rigidBody))
            {
                sweptVolume.meshName = rigidBody.name + "_swept_volume";
                sweptVolume.target = rigidBody;
            }
        }
        /// <summary>
        /// Returns null both when the part is invalid and when no renderer is assigned.
        /// </summary>
        public static Transform GetMeshTransform(Transform target)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
                return sweptVolume.sweptVolumeMeshRenderer != null ? sweptVolume.sweptVolumeMeshRenderer.transform : null;
            return null;
        }
        /// <summary>
        /// A null meshTarget clears the renderer reference; otherwise the MeshRenderer on
        /// meshTarget is reused or added. The mesh filter reference is left as it was.
        /// </summary>
        public static void SetMeshTransform(Transform target, Transform meshTarget)
        {
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume))
            {
                if (meshTarget == null)
                    sweptVolume.sweptVolumeMeshRenderer = null;
                else if (meshTarget.GetComponent<MeshRenderer>() != null)
                    sweptVolume.sweptVolumeMeshRenderer = meshTarget.GetComponent<MeshRenderer>();
                else
                    sweptVolume.sweptVolumeMeshRenderer = meshTarget.gameObject.AddComponent<MeshRenderer>();
            }
        }

        /// <summary>
        /// Returns null for parts that are not physicalized. When a valid component already exists
        /// it returns that one, so repeated calls do not stack components. A new component is added
        /// beside the target's XdeRigidBody and aimed at that body.
        /// </summary>
        public static XdeSweptVolume AddSweptVolumeToTarget(Transform target)
        {
            if (!KinematicsManager.IsPartPhysicalized(target))
                return null;

            // already a swept volume
            if (KinematicsManager.IsPartValid(target, out XdeSweptVolume sweptVolume2))
                return target.GetComponent<XdeSweptVolume>();

            XdeRigidBody rb = target.GetComponent<XdeRigidBody>();
            XdeSweptVolume sweptVolume = rb.gameObject.AddComponent<XdeSweptVolume>();
            sweptVolume.target = rb;
            sweptVolume.meshName = rb.name + "_swept_volume";
            return sweptVolume;
        }

        /// <summary>
        /// DestroyImmediate removes the component at once, not at the end of the frame, so a check
        /// right after this call already finds it gone.
        /// </summary>
        public static void RemoveSweptVolumeFromTarget(Transform target)
        {
            if (!KinematicsManager.IsPartValid(target, out XdeSweptVolume _))
                return;

            DestroyImmediate(target.GetComponent<XdeSweptVolume>());
        }
    }
}
