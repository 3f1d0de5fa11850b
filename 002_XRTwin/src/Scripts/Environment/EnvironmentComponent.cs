/*
 * Unity component that exposes, read-only, a model-part GameObject assigned in the Inspector.
 */
using UnityEngine;

namespace XRTwin.Scripts.Environment
{
    public class EnvironmentComponent : MonoBehaviour
    {
        [SerializeField]
        private GameObject m_modelPart;

        public GameObject ModelPart
        {
            get
            {
                return m_modelPart;
            }
        }
    }
}
