/*
 * Plain data holders for detected geometry: each Shape carries a kind, center, axis, lines and
 * radius, and a Face groups Shapes under an id.
 */
using UnityEngine;

namespace XdeGeometry
{
    using UnityEngine;
    using RalmeTor.Core;
    using System;

    public class Shape
    {
        public int id;
        public enum Type { UNKNOWN, PLANE, CIRCLE, AXIS };
        public Type type;
        public Vector3 center;
        public Vector3 axis;
        public Vector3[] lines;
        public float radius;
    }

    public class Face
    {
        public int id;
        public Shape[] shapes;
    }
}
