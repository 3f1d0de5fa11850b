// cysario's octopcl point-cloud components, written for this build (missing from the first
// commit): the tree base whose native manager the primitive detection reads, the local tree that
// exports its nodes to that manager, and the streamed (server) tree.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace cysario.unity
{
    /// <summary>A point cloud held in an octree, reachable from native code through Manager.</summary>
    public abstract class OctopclAbstractTree : MonoBehaviour
    {
        /// <summary>Native handle of the octree manager; zero while nothing has been exported.</summary>
        public IntPtr Manager { get; protected set; }

        protected virtual void OnDestroy()
        {
            if (Manager != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Manager);
                Manager = IntPtr.Zero;
            }
        }
    }

    /// <summary>A point cloud held locally: its nodes' points, in the tree's local frame.</summary>
    public class OctopclTree : OctopclAbstractTree
    {
        /// <summary>The points of the loaded nodes.</summary>
        public List<Vector3> points = new List<Vector3>();

        /// <summary>
        /// Publishes the nodes' points to the native manager, as a point count followed by x, y, z
        /// floats per point. Must run before a native call reads Manager.
        /// </summary>
        public void ExportNodes()
        {
            if (Manager != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Manager);
            }
            float[] coordinates = new float[points.Count * 3];
            for (int i = 0; i < points.Count; i++)
            {
                coordinates[i * 3] = points[i].x;
                coordinates[i * 3 + 1] = points[i].y;
                coordinates[i * 3 + 2] = points[i].z;
            }
            Manager = Marshal.AllocHGlobal(sizeof(int) + coordinates.Length * sizeof(float));
            Marshal.WriteInt32(Manager, points.Count);
            Marshal.Copy(coordinates, 0, Manager + sizeof(int), coordinates.Length);
        }
    }

    /// <summary>A point cloud streamed by the octree server; its manager belongs to the server.</summary>
    public partial class OctopclTreeServer : OctopclAbstractTree
    {
    }
}
