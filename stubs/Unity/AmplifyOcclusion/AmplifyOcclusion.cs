// Stands in for the AmplifyOcclusion asset (screen-space ambient occlusion image effect): the
// effect component only, which the suite switches on and off with the project's shadow setting.
// Plain stand-in: nothing is rendered.
using UnityEngine;

namespace AmplifyOcclusion
{
    public class AmplifyOcclusionEffect : MonoBehaviour
    {
    }
}
