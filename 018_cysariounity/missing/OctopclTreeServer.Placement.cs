// cysario's octopcl tree server, missing from the first commit: the members XRTwin's point-cloud
// controller and inspector use beside the loading (OctopclTreeServer.cs; the view camera and the
// smallest projected size are in OctopclPool.cs): the file's point count, and the placement of the
// cloud at the scene origin and on the floor.
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace cysario.unity
{
    public partial class OctopclTreeServer
    {
        private string m_countedFile;
        private uint m_filePointCount;

        /// <summary>How many points filePath holds (the lines LoadFile reads as points), whatever the budget.</summary>
        public uint FilePointCount
        {
            get
            {
                if (m_countedFile != filePath)
                {
                    m_countedFile = filePath;
                    m_filePointCount = string.IsNullOrEmpty(filePath) || !File.Exists(filePath) ? 0 : (uint)File.ReadLines(filePath).Count(IsPointLine);
                }
                return m_filePointCount;
            }
        }

        private static bool IsPointLine(string line)
        {
            string[] values = line.Split(new[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            return values.Length >= 3 && float.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>Moves the cloud so the centre of its loaded points is at the world origin.</summary>
        public void CenterOrigin()
        {
            if (points.Count == 0)
                return;
            transform.position -= WorldBounds().center;
        }

        /// <summary>Moves the cloud up or down so its lowest loaded point is at height 0.</summary>
        public void AlignFloor()
        {
            if (points.Count == 0)
                return;
            transform.position -= new Vector3(0f, WorldBounds().min.y, 0f);
        }

        private Bounds WorldBounds()
        {
            var bounds = new Bounds(transform.TransformPoint(points[0]), Vector3.zero);
            foreach (Vector3 point in points)
                bounds.Encapsulate(transform.TransformPoint(point));
            return bounds;
        }
    }
}
