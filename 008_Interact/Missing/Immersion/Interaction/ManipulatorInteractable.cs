// Interact's own code, missing from the first commit: the component that lets a VR hand grab a
// physical part during a simulation (XRTwin adds it to every rigid body while a VR camera is on).
using UnityEngine;

namespace Interact.Immersion.Interaction
{
    public class ManipulatorInteractable : MonoBehaviour
    {
        /// <summary>Whether the part can also be grabbed from a distance with the controller's ray.</summary>
        public bool AllowRayInteraction { get; set; }
    }
}
