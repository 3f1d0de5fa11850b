/*
 * Holds one drawing text as filled by DrawingLayerCreator: the string, its position, font size
 * scaled with the geometry, colour, rotation angle and one of the justification values.
 */
namespace GARTATRO.CadExchanger.Visitor
{
    using UnityEngine;

    public class DrawingTextData
    {
        public enum TextJustification
        {
            Left,
            Center,
            Right,
            TopLeft,
            TopCenter,
            TopRight,
            MiddleLeft,
            MiddleCenter,
            MiddleRight,
            BottomLeft,
            BottomCenter,
            BottomRight
        }

        public string Text { get; set; }
        public Vector3 Position { get; set; }
        public float FontSize { get; set; }
        public Color Color { get; set; }
        public float Rotation { get; set; }
        public TextJustification Justification { get; set; }
    }
}
