/*
 * Pairs a script and a UI control with application modes, a flags value such as DESIGN|SIMULATION
 * = 2|4 = 6.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin {
[System.Serializable]
public struct ExternalTool {
    public MonoBehaviour                script;
    public Selectable                   selectable;
    public XRApplicationMode            modes;
}
}
