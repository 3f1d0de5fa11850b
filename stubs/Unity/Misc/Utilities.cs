// Stands in for UnityEngine.ColorUtility (real HTML colour parsing and formatting), Physics2D (a point
// tested against the boxes' rectangles), AssetBundle (no bundle can be read), GlobalKeyword and GraphicsSettings (plain).
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        static readonly (string name, Color32 c)[] s_Names = { ("red", new Color32(255, 0, 0, 255)), ("cyan", new Color32(0, 255, 255, 255)), ("blue", new Color32(0, 0, 255, 255)), ("darkblue", new Color32(0, 0, 160, 255)), ("lightblue", new Color32(173, 216, 230, 255)), ("purple", new Color32(128, 0, 128, 255)), ("yellow", new Color32(255, 255, 0, 255)), ("lime", new Color32(0, 255, 0, 255)), ("fuchsia", new Color32(255, 0, 255, 255)), ("white", new Color32(255, 255, 255, 255)), ("silver", new Color32(192, 192, 192, 255)), ("grey", new Color32(128, 128, 128, 255)), ("gray", new Color32(128, 128, 128, 255)), ("black", new Color32(0, 0, 0, 255)), ("orange", new Color32(255, 165, 0, 255)), ("brown", new Color32(165, 42, 42, 255)), ("maroon", new Color32(128, 0, 0, 255)), ("green", new Color32(0, 128, 0, 255)), ("olive", new Color32(128, 128, 0, 255)), ("navy", new Color32(0, 0, 128, 255)), ("teal", new Color32(0, 128, 128, 255)), ("aqua", new Color32(0, 255, 255, 255)), ("magenta", new Color32(255, 0, 255, 255)) };

        // "#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" or a colour name.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1, 1, 1, 1);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                foreach (var (name, c) in s_Names) if (string.Equals(name, htmlString, StringComparison.OrdinalIgnoreCase)) { color = c; return true; }
                return false;
            }
            string h = htmlString.Substring(1);
            if (h.Length == 3 || h.Length == 4) { var x = ""; foreach (char ch in h) x += new string(ch, 2); h = x; }
            if (h.Length != 6 && h.Length != 8) return false;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xff;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; }
    }

    public partial class Collider2D : Behaviour { }
    public static partial class Physics2D
    {
        // The first enabled box whose rectangle (its transform's position, rotation and scale applied
        // to its offset and size) holds the point; null if none.
        public static Collider2D OverlapPoint(Vector2 point) => Object.FindObjectsOfType<BoxCollider2D>().FirstOrDefault(box =>
        {
            // Only BoxCollider2D components are tested, so circle, polygon and other Collider2D
            // shapes that Unity would hit are never returned, and no layer is filtered out.
            if (!box.isActiveAndEnabled) return false;
            Vector2 local = (Vector2)box.transform.InverseTransformPoint(new Vector3(point.x, point.y, box.transform.position.z)) - box.offset;
            return Mathf.Abs(local.x) <= box.size.x / 2f && Mathf.Abs(local.y) <= box.size.y / 2f;
        });
    }

    public sealed partial class AssetBundle : Object
    {
        /// <summary>
        /// Null for every path; Unity returns null only when the file cannot be loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => null;
        public string[] GetAllAssetNames() => new string[0];
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public partial struct GlobalKeyword
    {
        public readonly string name;
        GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }
    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
    }
    public abstract partial class RenderPipelineAsset : ScriptableObject { }
}

namespace UnityEngine
{
    public partial class Shader
    {
        public static void EnableKeyword(in UnityEngine.Rendering.GlobalKeyword keyword) => EnableKeyword(keyword.name);
        public static void DisableKeyword(in UnityEngine.Rendering.GlobalKeyword keyword) => DisableKeyword(keyword.name);
    }
}

namespace UnityEngine.Rendering
{
}
// Namespaces that files name in a using without calling anything from them.
namespace UnityEngine.Rendering.VirtualTexturing { public static partial class Debugging { } }
namespace UnityEngine.Analytics { public static partial class Analytics { } }
namespace UnityEngine.Animations { public enum Axis { } }
