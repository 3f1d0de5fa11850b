/*
 * Holds an Inspector-set caption string for an image; no behavior.
 */
using UnityEngine;

namespace RalmeTor.Studio.UI {
    public class ButtonLabel : MonoBehaviour {
        [Tooltip("Caption associated to the image")]
        public string label;
    }
}
