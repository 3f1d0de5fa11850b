/*
 * Serializable plain data for one recognized shape: its type, centre, axis, sizes and boundary
 * vertices, with no logic of its own.
 */
using UnityEngine;

namespace EvteTix.Unity
{
    [System.Serializable]
    public class DetectedShape
    {
        public enum ShapeType { Unknown, Plane, Circle, Hexagon }
        
        public ShapeType Type;
        public Vector3 Center;
        public Vector3 Axis;
        public float Radius;                    // bounding radius for Circle/Hexagon
        public float AcrossFlats;               // flat-to-flat distance for Hexagon
        public string SizeName;                 // e.g. "M12"
        public Vector3[] BoundaryVertices;
    }
}
