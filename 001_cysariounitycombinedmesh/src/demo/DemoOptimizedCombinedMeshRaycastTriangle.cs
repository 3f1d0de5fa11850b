using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using cysario.unity.combinedmesh.utilities;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace cysario.unity.combinedmesh.demo
{
    public class DemoOptimizedCombinedMeshRaycastTriangle : MonoBehaviour
    {
        
        public GameObject Target;
        public Camera Cam;
        private SerializedData _serialized;
        private CombinedMeshNodeRaycast _raycast;
        private OptimizedCombinedMeshTriangleConverter _converter;
        private Material _triangleMaterial;
        private Mesh _triangleMesh;
        private bool _init;

        private ProfilerMarker _profilerRaycast = new("Raycast");
        private ProfilerMarker _profilerDraw = new("Draw");
        private ProfilerMarker _profilerConvert = new("Convert");

        private async void Start()
        {
            if (Target == null)
            {
                Debug.LogError("Target must not be null");
                return;
            }
            
            _serialized = new SerializedData(Target);
            _raycast = new CombinedMeshNodeRaycast();
            _raycast.mesh = _serialized.Combined;
            _raycast.Init();

            await Task.Run(() =>
            {
                Thread.Sleep(5000);
                _converter = new OptimizedCombinedMeshTriangleConverter(_serialized.Combined);
            });
            
            
            _triangleMaterial = new Material(Shader.Find("Custom/Highlight"));
            _triangleMaterial.color = Color.red;

            _init = true;
        }
        
        private void Update()
        {
            if (!_init)
            {
                return;
            }
            if(Cam == null)
            {
                return;
            }


            var ray = Cam.ScreenPointToRay(Input.mousePosition);
            if (_raycast.Raycast(ray.origin, ray.direction, out var node_id, out var submesh_id, out var triangle_id))
            {
                var primitive_id = _converter.ConvertTriangleToOriginal((int)node_id, (int)submesh_id, (int)triangle_id);
                DrawTriangle(node_id, primitive_id);
            }
        }

        private void DrawTriangle(uint node_id, int triangle_id)
        {
            if (_triangleMaterial == null)
            {
                return;
            }
            var node = _serialized.Combined.Nodes[(int)node_id];
            var mesh = _serialized.OriginalMesh(node.uid);
            var mtx = Matrix4x4.identity;
            var it = node;
            while (it.parentId != 0)
            {
                mtx = it.transform.matrix * mtx;
                it = _serialized.Combined.Nodes[it.parentId];
            }
            
            if (_triangleMesh == null)
            {
                _triangleMesh = new Mesh();
            }
            var temp_mesh = _triangleMesh;
            temp_mesh.Clear();
            temp_mesh.vertices = GetTriangleVertices(mesh, triangle_id);
            temp_mesh.triangles = new[] { 0, 1, 2 };

            Graphics.DrawMesh(temp_mesh, mtx, _triangleMaterial, 0);
        }

        private static Vector3[] GetTriangleVertices(Mesh.MeshData mesh, int triangle_id)
        {
            var triangle = new Vector3[3];
            var vertices = new NativeArray<Vector3>(mesh.vertexCount, Allocator.TempJob);
            mesh.GetVertices(vertices);
            if (mesh.indexFormat == IndexFormat.UInt16)
            {
                NativeArray<ushort> indices = mesh.GetIndexData<ushort>();
                triangle[0] = vertices[indices[3*triangle_id]];
                triangle[1] = vertices[indices[3*triangle_id+1]];
                triangle[2] = vertices[indices[3*triangle_id+2]];
            }
            else if (mesh.indexFormat == IndexFormat.UInt32)
            {
                NativeArray<uint> indices = mesh.GetIndexData<uint>();
                triangle[0] = vertices[(int)indices[3*triangle_id]];
                triangle[1] = vertices[(int)indices[3*triangle_id+1]];
                triangle[2] = vertices[(int)indices[3*triangle_id+2]];
            }
            vertices.Dispose();
            return triangle;
        }

        private void OnDestroy()
        {
            DestroyImmediate(_triangleMaterial);
            if (_triangleMesh != null)
            {
                DestroyImmediate(_triangleMesh);
            }
            _raycast?.Cleanup();
            _serialized?.Dispose();
        }
    }
}
