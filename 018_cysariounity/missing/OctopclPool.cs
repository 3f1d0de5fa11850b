// cysario's octopcl pieces the Studio's PclLoader uses, written for this build (missing from the
// first commit): the streamed tree's database loading into a pool of node objects, the camera that
// drives its level of detail and the smallest projected node size it draws.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace cysario.unity
{
    /// <summary>The node objects a tree server shows: each holds a part of the loaded points as a point mesh.</summary>
    public class OctopclPool
    {
        public class Object
        {
            public GameObject go;
        }

        public readonly List<Object> pooledObjects = new List<Object>();
    }

    public partial class OctopclTreeServer
    {
        /// <summary>The most points one pooled node holds.</summary>
        public const int NodeSize = 4096;

        /// <summary>The camera the level of detail is computed for.</summary>
        public Camera viewCamera;

        /// <summary>Nodes projected smaller than this (in pixels) are not drawn.</summary>
        public float minProjectedSize = 1f;

        /// <summary>The node objects of the loaded database.</summary>
        public OctopclPool pc_pool = new OctopclPool();

        /// <summary>
        /// Loads the database at filePath (this build reads the point list LoadFile reads) and puts
        /// its points in pooled node objects under the tree, which are not saved with the scene.
        /// </summary>
        public void LoadDB()
        {
            foreach (OctopclPool.Object node in pc_pool.pooledObjects)
                Destroy(node.go);
            pc_pool.pooledObjects.Clear();
            if (!File.Exists(filePath))
            {
                Debug.LogError("Octopcl database not found: " + filePath);
                return;
            }
            LoadFile();
            for (int start = 0; start < points.Count; start += NodeSize)
            {
                int count = Mathf.Min(NodeSize, points.Count - start);
                var mesh = new Mesh { name = "node" + pc_pool.pooledObjects.Count };
                mesh.vertices = points.GetRange(start, count).ToArray();
                mesh.colors = colors.GetRange(start, count).ToArray();
                var indices = new int[count];
                for (int i = 0; i < count; i++)
                    indices[i] = i;
                mesh.SetIndices(indices, MeshTopology.Points, 0);
                var go = new GameObject(mesh.name) { hideFlags = HideFlags.DontSave };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                pc_pool.pooledObjects.Add(new OctopclPool.Object { go = go });
            }
        }
    }
}
