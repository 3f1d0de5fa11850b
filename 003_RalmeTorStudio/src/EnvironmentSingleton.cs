/*
 * Marks the current environment with the template id it came from, and notifies the
 * EnvironmentManager whenever the id is set or a marker wakes.
 */
using UnityEngine;

namespace RalmeTor.Studio
{
    /// <summary>
    /// ONLY ONE component instance should exist in a scene
    /// </summary>
    public class EnvironmentSingleton : MonoBehaviour
    {
        private ObjectManager objectManager;
        private EnvironmentManager envManager;

        private int templateId;
        public int TemplateId
        {
            get
            {
                return templateId;
            }
            set
            {
                templateId = value;
                // The manager is looked up on demand, so the setter works even when Awake found
                // none; with no manager the notification is skipped.
                if (envManager == null)
                {
                    envManager = FindObjectOfType<EnvironmentManager>();
                }

                envManager?.CallEnvironmentChanged();
            }
        }

        private void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            envManager = FindObjectOfType<EnvironmentManager>();

            if (objectManager == null || envManager == null)
                return;

            EnvironmentSingleton[] envSingleton = objectManager.sceneObjects.GetComponentsInChildren<EnvironmentSingleton>();
            // With two markers, the first one found is destroyed with its whole object, which lets
            // a newly added environment replace the old one.
            if (envSingleton.Length > 1)
            {
                DestroyImmediate(envSingleton[0].gameObject);
            }

            envManager.CallEnvironmentChanged();
        }
    }
}
