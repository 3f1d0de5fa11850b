// GARTATRO.CadExchanger.Reader: the extension list XRTwin's CadImporterCadEx checks a file against.
using System.Linq;

namespace GARTATRO.CadExchanger.Reader
{
    public static partial class ReaderFactory
    {
        /// <summary>
        /// The extensions of GetSupportedFormats without the leading "*" (".stl").
        /// </summary>
        public static string[] GetSupportedExtensions() => GetSupportedFormats().Select(p_format => p_format.Substring(1)).ToArray();
    }
}
