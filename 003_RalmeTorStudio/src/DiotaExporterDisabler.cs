/*
 * Turns off its own game object as soon as it starts.
 */
using UnityEngine;

namespace RalmeTor.Studio
{
    public class DiotaExporterDisabler : MonoBehaviour
    {
        private void Start()
        {
            gameObject.SetActive(false);
        }
    }
}
