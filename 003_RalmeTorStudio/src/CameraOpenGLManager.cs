/*
 * Holds the mono and stereo camera prefabs that camera generators look up.
 */
using UnityEngine;

namespace RalmeTor.Studio
{
    public class CameraOpenGLManager : MonoBehaviour
    {
        public GameObject prefabMono;
        public GameObject prefabStereo;
    }
}
