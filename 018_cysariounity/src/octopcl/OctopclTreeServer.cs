// cysario's octopcl point-cloud components, written for this build (missing from the first
// commit): the streamed tree's file loading, its collider and its appearance (how the points are
// coloured), as XRTwin's point-cloud entity uses them.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace cysario.unity
{
    /// <summary>How an appearance colours the points.</summary>
    public enum Appearance
    {
        /// <summary>The colours stored in the file.</summary>
        RGB,
        /// <summary>The appearance's gradient along the points' height.</summary>
        GRADIENT,
        /// <summary>Every point white.</summary>
        DEFAULT_WHITE,
        /// <summary>The file colours, each point drawn as a cube of the appearance's splat size.</summary>
        CUBE,
    }

    /// <summary>The screen-space pass applied after the points are drawn (kept; the stand-in renderer draws nothing).</summary>
    public enum PostProcess
    {
        NONE,
        /// <summary>Eye-dome lighting (a guess at the second mode PclPopup's dropdown lists).</summary>
        EDL,
    }

    public partial class OctopclTreeServer
    {
        /// <summary>The point file: one point a line, "x y z" optionally followed by "r g b" (0-255), in a .pts file by "intensity r g b".</summary>
        public string filePath;

        /// <summary>The most points LoadFile keeps.</summary>
        public ulong pointBudget = ulong.MaxValue;

        /// <summary>The loaded points, in the tree's local frame, and their file colours.</summary>
        public readonly List<Vector3> points = new List<Vector3>();
        public readonly List<Color> colors = new List<Color>();

        // Stands for the component's requirement: the appearance exists once the server is added.
        private void Awake()
        {
            if (GetComponent<OctopclAppearance>() == null)
                gameObject.AddComponent<OctopclAppearance>();
        }

        /// <summary>Forgets the loaded points, ready for LoadFile.</summary>
        public void Initialize()
        {
            points.Clear();
            colors.Clear();
        }

        /// <summary>Reads filePath, up to pointBudget points; a point without colour is white.</summary>
        public void LoadFile()
        {
            Initialize();
            // A PTS line is "x y z intensity r g b": its colours follow the intensity.
            int rgb = Path.GetExtension(filePath).Equals(".pts", System.StringComparison.OrdinalIgnoreCase) ? 4 : 3;
            foreach (string line in File.ReadLines(filePath))
            {
                if ((ulong)points.Count >= pointBudget)
                    break;
                string[] values = line.Split(new[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (values.Length < 3 || !float.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                    continue;
                points.Add(new Vector3(x, Parse(values[1]), Parse(values[2])));
                colors.Add(values.Length >= rgb + 3
                    ? new Color(Parse(values[rgb]) / 255f, Parse(values[rgb + 1]) / 255f, Parse(values[rgb + 2]) / 255f)
                    : Color.white);
            }
        }

        private static float Parse(string value) => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Makes the tree on the same object a raycast target.</summary>
    public class OctopclTreeCollider : MonoBehaviour
    {
    }

    /// <summary>How the tree on the same object is drawn.</summary>
    public abstract class OctopclAbstractAppearance : MonoBehaviour
    {
        public Appearance appearance = Appearance.RGB;
        public Gradient gradient = new Gradient();
        public float splatSize = 1f;
        public bool automaticSize = true;
        public bool ellipticalWeighted;

        /// <summary>The colour of each loaded point, as UpdateMaterial last computed it.</summary>
        public Color[] pointColors = new Color[0];

        /// <summary>Recolours the points of the tree server on this object from the appearance.</summary>
        public void UpdateMaterial()
        {
            OctopclTreeServer tree = GetComponent<OctopclTreeServer>();
            if (tree == null)
                return;
            if (appearance == Appearance.RGB || appearance == Appearance.CUBE)
            {
                pointColors = tree.colors.ToArray();
                return;
            }
            if (appearance == Appearance.DEFAULT_WHITE)
            {
                pointColors = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(Color.white, tree.points.Count));
                return;
            }
            float min = float.MaxValue, max = float.MinValue;
            foreach (Vector3 point in tree.points)
            {
                min = Mathf.Min(min, point.y);
                max = Mathf.Max(max, point.y);
            }
            pointColors = new Color[tree.points.Count];
            for (int i = 0; i < pointColors.Length; i++)
                pointColors[i] = gradient.Evaluate(max > min ? (tree.points[i].y - min) / (max - min) : 0f);
        }
    }

    public class OctopclAppearance : OctopclAbstractAppearance
    {
        public PostProcess postProcess = PostProcess.NONE;

        /// <summary>The appearances this cloud can take: every one, RGB and CUBE using the file colours.</summary>
        public Appearance[] supported_appearance => (Appearance[])System.Enum.GetValues(typeof(Appearance));

        /// <summary>PclPopup's name for the splat size.</summary>
        public float _splat_size { get => splatSize; set => splatSize = value; }
    }
}
