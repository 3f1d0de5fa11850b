// XRTwin's application hub, the part the group sessions add (missing from the first commit): the
// colours the session's players pick from.
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin
{
    public partial class XRApplication
    {
        [SerializeField] private List<ColorInfo> m_sessionColors = new List<ColorInfo>();

        public IReadOnlyList<ColorInfo> SessionColors => m_sessionColors;
    }
}
