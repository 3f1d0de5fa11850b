using System;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace cysario.unity.combinedmesh {
    /// <summary>
    ///     Utility class for performing high performance raycast agains a CombinedMesh using the GPU. The GPU resources are
    ///     built once on initialization, therefore, if you make any runtime changes to the underlying mesh of a combined
    ///     class, you need to clean up and recreate this raycast utility class.
    /// </summary>
    public class CombinedMeshNodeRaycast {
        public CombinedMesh mesh;

        /// <summary>
        ///     The maximum distance a ray used to issue hit event. Defaults to 10000 (do not increase, may result in rendering
        ///     artefacts).
        /// </summary>
        public float maxDistance = 10000;

        /// <summary>
        ///     Stores the id of the node that was hit by the raycast after a call to Raycast returns. Will be -1 if no hit.
        /// </summary>
        public int hitNode = -1;


        private bool _init;
        private GameObject _raycamGo;
        private Camera _raycam;
        private ComputeBuffer _nodes;
        private RenderTexture _rt;
        private Texture2D _readback;
        private Material _material;

        private void CreateRenderTexture() {
            // dont waste space with mip maps
            // output 4 floats in 32 bit each
            _rt = new RenderTexture(1, 1, 24,
                RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear) {
                name = "CombinedMeshNodeRaycast RenderTexture",
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontSave
            };
        }

        private void CreateReadbackTexture() {
            _readback = new Texture2D(
                1, // width
                1, // height
                TextureFormat.RGBAFloat,
                false // no mip maps
            );
        }

        private void GetRayCam() {
            _raycamGo = GameObject.Find("CombinedMeshNodeRaycast Camera");
            if (!_raycamGo) {
                _raycamGo = new GameObject();
                _raycam = _raycamGo.AddComponent<Camera>();
            }
            else {
                _raycam = _raycamGo.GetComponent<Camera>();
            }

            _raycamGo.hideFlags = HideFlags.HideAndDontSave;
            _raycam.enabled = false;
            _raycam.fieldOfView = 0.01f;
            _raycam.nearClipPlane = 0.01f;
        }

        private bool CreateNodesBuffer() {
            // get our nodes
            var nodes = mesh.NodeMeshes(out var idxCount);

            // if we have no nodes, cant raycast
            if (nodes.Count == 0) {
                Debug.LogWarning("Cant raycast a CombinedMesh that contains no mesh", mesh);
                return false;
            }

            // allocate the data for the node buffer
            var data = new uint[4 * idxCount];

            // fill buffer with our data
            var idx = 0;
            for (var i = 0; i < nodes.Count; i++) {
                var node = nodes[i];
                foreach (var smid in node.subMeshIds) {
                    var subMesh = mesh.SubMeshes[smid];

                    data[4 * idx] = (uint) node.id;
                    data[4 * idx + 1] = (uint) subMesh.id;
                    data[4 * idx + 2] = (uint) subMesh.vertexStart;
                    data[4 * idx + 3] = (uint) subMesh.vertexCount;
                    idx++;
                }
            }

            // initialize the buffer
            _nodes = new ComputeBuffer(idxCount, 16, ComputeBufferType.Default);
            _nodes.SetData(data);

            return true;
        }

        private void CreateMaterial() {
            _material = new Material(Shader.Find("CYSARIO/CombinedMeshNodeRaycastShader"));
            _material.SetBuffer("_NodeBuffer", _nodes);
            _material.SetInt("_NodeBufferSize", _nodes.count);
        }

        /// <summary>
        ///     Initializes the raycast utility such that subsequent calls to Raycast become performant. Will return true if the
        ///     Raycast utility is ready for use, false if an error occurred.
        /// </summary>
        /// <returns>True if raycast is ready for use, false if an error occured.</returns>
        public bool Init() {
            // if mesh is null, just cleanup if necessary
            if (mesh == null) {
                Cleanup();
                return false;
            }

            // if already init, just return
            if (_init) {
                return true;
            }

            // create our nodes buffer
            if (!CreateNodesBuffer()) {
                return false;
            }

            // initialize the render texture
            GetRayCam();
            CreateRenderTexture();

            // initialize the readback texture (none rendertexture seems sufficient on windows, but not portable)
            CreateReadbackTexture();

            // initialize material (and feed it our buffer data)
            CreateMaterial();

            _init = true;
            return true;
        }

        private ProfilerMarker _profilerRaycast = new ProfilerMarker("CombinedMeshNodeRaycast.Raycast.IssueRaycast");
        private ProfilerMarker _profilerReadback = new ProfilerMarker("CombinedMeshNodeRaycast.Raycast.Readback");

        /// <summary>
        ///     Perform a raycast for this utilitys combined mesh, a direction and an origin point. Ray will be limited to
        ///     maxDistance of this class. If an instance of this classes hits the underlying mesh, true will be returned and the
        ///     first out parameter will be the instance id of the hit node.
        /// </summary>
        /// <param name="origin">World space origin point of the ray.</param>
        /// <param name="direction">World space direction vector of the ray.</param>
        /// <param name="hitNodeId">Node id of the hit node.</param>
        /// <param name="hitSubmeshId">submesh id of the hit node.</param>
        /// <param name="hitPrimitiveId">Index of the hit primitive on the nodes sub mesh.</param>
        /// <param name="layerMask">Culling mask for objects.</param>
        public bool Raycast(Vector3 origin, Vector3 direction,
            out uint hitNodeId, out uint hitSubmeshId, out uint hitPrimitiveId, 
            int layerMask = -1) {
            // dummy values
            hitNodeId = 0;
            hitSubmeshId = 0;
            hitPrimitiveId = 0;

            // if init fails, return false
            if (!Init()) {
                return false;
            }

            maxDistance = Mathf.Clamp(maxDistance, 0f, 10000f);

            // set up our camera
            _raycam.transform.position = origin;
            _raycam.transform.rotation = Quaternion.FromToRotation(Vector3.forward, direction);
            _raycam.cullingMask = layerMask;
            _raycam.farClipPlane = maxDistance;

            // execute our raycast (hide profiler since raycast will happen on different thread)
#if UNITY_EDITOR || CYSARIO_PROFILER
            using (_profilerRaycast.Auto())
#endif
            {
                using (var rayCmd = new CommandBuffer()) {
                    rayCmd.SetRenderTarget(_rt);
                    // just to be sure
                    rayCmd.SetViewProjectionMatrices(_raycam.worldToCameraMatrix, _raycam.projectionMatrix);
                    rayCmd.ClearRenderTarget(true, true, Color.clear);
                    for (var i = 0; i < mesh.mesh.subMeshCount; ++i) {
                        rayCmd.DrawMesh(mesh.mesh, mesh.transform.localToWorldMatrix, _material, i);
                    }

                    Graphics.ExecuteCommandBuffer(rayCmd);
                }
            }

            // read back our raycast result
            RenderTexture.active = _rt;
            _readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
            RenderTexture.active = null;
            Decode(_readback.GetPixel(0, 0), out hitPrimitiveId, out hitNodeId, out hitSubmeshId);

            // decode and return
            var isHit = hitNodeId != 0;
            hitNodeId -= 1;
            hitNode = isHit ? (int) hitNodeId : -1;
            hitSubmeshId -= 1;
            return isHit;
        }

        private static void Decode(Vector4 encode, out uint a, out uint b, out uint c) {
            var x = (uint) (BitConverter.SingleToInt32Bits(encode.x) & 0b_11111111111111111111111);
            var y = (uint) (BitConverter.SingleToInt32Bits(encode.y) & 0b_11111111111111111111111);
            var z = (uint) (BitConverter.SingleToInt32Bits(encode.z) & 0b_11111111111111111111111);
            var w = (uint) (BitConverter.SingleToInt32Bits(encode.w) & 0b_11111111111111111111111);


            var ax = x;
            var ay = w & 0b_111111111;
            a = ax | ay << 23;

            var bx = y;
            var by = (w >> 9) & 0b_1111111;
            b = bx | by << 23;

            var cx = z;
            var cy = (w >> 16) & 0b_1111111;
            c = cx | cy << 23;
        }

        /// <summary>
        ///     Clean up all memory resources and GPU rersources of this utility class. All subsequent calls to any method of this
        ///     utility class but Init will have unspecified behaviour. Be sure to clean up before hotswapping e.g. the underlying combined
        ///     mesh data structare.
        /// </summary>
        public void Cleanup() {
            if (!_init) {
                return;
            }

            _nodes.Release();
            _rt.Release();
            UnityEngine.Object.DestroyImmediate(_readback);
            UnityEngine.Object.DestroyImmediate(_material);
            _init = false;
        }
    }
}
