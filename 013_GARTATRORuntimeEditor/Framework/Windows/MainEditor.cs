using Battlehub.RTCommon;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>The application's editor core: the IRTE service (tools, selection, windows).</summary>
    public class MainEditor : RTEBase { }
}
