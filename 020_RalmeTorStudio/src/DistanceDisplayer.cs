/*
 * Draws a line between the two points reported by a distance monitor and labels it with the gap in
 * millimetres. The line changes colour when the points come close, and the label turns to face a
 * viewpoint. Line widths and text size grow with distance from the viewpoint. The label lives on
 * its own unparented object, so OnDestroy removes it.
 */
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    [RequireComponent(typeof(LineRenderer))]
    public class DistanceDisplayer : MonoBehaviour
    {
        public XdeDistanceMonitor distanceMonitor;
        LineRenderer lineRenderer;
        TextMesh distanceText;

        public float lineWidth = 0.01f;
        public Color32 lineColor = Color.blue;
        public bool showDistance = true;
        float textSize = 0.02f;

        public float warningDistance = 0.1f;
        public Color32 warningColor = Color.red;

        XdeScene xdeScene;
        public Transform viewpoint;

        void Reset()
        {
            distanceMonitor = GetComponent<XdeDistanceMonitor>();
        }

        void Awake()
        {
            if (distanceMonitor == null)
            {
                distanceMonitor = GetComponent<XdeDistanceMonitor>();
            }

            xdeScene = FindObjectOfType<XdeScene>();
            if (viewpoint == null)
            {
                // Falls back to the main camera; if there is none, viewpoint stays null and all
                // sizing measures from the world origin.
                viewpoint = Camera.main?.transform;
            }
        }

        void Start()
        {
            InitLineRenderer();
        }

        void OnDestroy()
        {
            if (distanceText != null) { DestroyImmediate(distanceText.gameObject); }
        }

        void InitLineRenderer()
        {
            lineRenderer = GetComponent<LineRenderer>();
            lineRenderer.startWidth = lineWidth;
            lineRenderer.endWidth = lineWidth;
            lineRenderer.useWorldSpace = true;
            lineRenderer.sharedMaterial = new Material(Shader.Find("Diffuse")); //内置着色器
            lineRenderer.sharedMaterial.color = lineColor;
            lineRenderer.positionCount = 2;

            var renderer = new GameObject();
            renderer.name = "Distance Text";
            renderer.transform.LookAt(viewpoint);
            // LookAt points the forward axis at the viewer, and a TextMesh reads from its back
            // side, so a 180-degree turn makes the text face the viewer.
            renderer.transform.Rotate(new Vector3(0, 180, 0));
            distanceText = renderer.AddComponent<TextMesh>();
            distanceText.color = Color.black;
            distanceText.characterSize = GetSizeFromDistance(distanceText.transform.position) * textSize;
        }

        void Update()
        {
            lineRenderer.enabled = showDistance;
            distanceText.gameObject.SetActive(showDistance);

            lineRenderer.SetPositions(new Vector3[] {
            distanceMonitor.pos1,
            distanceMonitor.pos2,
        });
            lineRenderer.startWidth = GetSizeFromDistance(distanceMonitor.pos1) * lineWidth;
            lineRenderer.endWidth = GetSizeFromDistance(distanceMonitor.pos2) * lineWidth;

            // Switches to warningColor when the gap is at or below warningDistance; with the
            // defaults, that means a gap of 0.1 or less.
            lineRenderer.sharedMaterial.color = distanceMonitor.gap > warningDistance ? lineColor : warningColor;
            distanceText.transform.position = (distanceMonitor.pos1 + distanceMonitor.pos2) / 2;
            // A gap of 0.1234 becomes 123.4, which rounds to "123 mm"; a gap of exactly 0 shows no
            // text.
            distanceText.text = distanceMonitor.gap == 0 ? "" : Mathf.Round(distanceMonitor.gap * 1000).ToString() + " mm";
            distanceText.transform.LookAt(viewpoint);
            distanceText.transform.Rotate(new Vector3(0, 180, 0));
            distanceText.characterSize = GetSizeFromDistance(distanceText.transform.position) * textSize;

        }

        /// <summary>
        /// Returns the viewer distance clamped to the range 1 to 10 as a size multiplier. A point
        /// 25 away gives 10, so the text size is 10 * 0.02 = 0.2; a point 0.5 away gives 1.
        /// </summary>
        private float GetSizeFromDistance(Vector3 pos)
        {
            Vector3 viewpointPos = viewpoint != null ? viewpoint.position : Vector3.zero;
            return Mathf.Clamp(Vector3.Distance(viewpointPos, pos), 1, 10);
        }
    }
}
