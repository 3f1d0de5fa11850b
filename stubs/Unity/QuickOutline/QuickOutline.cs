// Stands in for the QuickOutline Unity asset (Outline: draws an outline around a renderer).
// Plain: it keeps its settings; nothing is drawn.
using UnityEngine;

namespace QuickOutline
{
    public class Outline : MonoBehaviour
    {
        public Color OutlineColor { get; set; } = Color.white;
        public float OutlineWidth { get; set; } = 2f;
    }
}
