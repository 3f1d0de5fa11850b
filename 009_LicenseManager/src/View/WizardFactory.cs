/*
 * Builds one wizard per serialized LicenseValidator when the component starts. Each wizard is
 * instantiated from the prefab under m_content, its WizardBase receives the validator through
 * InitService, and Refreshed is raised once after all are built. m_wizards must exist before Init
 * runs, because rebuilding first destroys and clears the current wizards. When the component is
 * destroyed, each wizard's Reset is called.
 */
using LicenseManager.Core;

using System;
using System.Collections.Generic;
using UnityEngine;

namespace LicenseManager.View
{
    public class WizardFactory : MonoBehaviour
    {
        public event Action Refreshed;

        [SerializeField]
        Transform m_content;
        [SerializeField]
        GameObject m_wizardPrefab;
        [SerializeField]
        LicenseValidator[] m_validators;

        List<WizardBase> m_wizards;

        private void Start()
        {
            m_wizards = new List<WizardBase>();
            Init();
        }

        private void OnDestroy()
        {
            Reset();
        }

        private void Init()
        {
            if (m_content == null)
            {
                // Checked before any wizard is built, so a missing content parent stops startup
                // with an exception instead of wizards being parented to the scene root.
                throw new ArgumentNullException("m_content", $"[{GetType().Name}] Required field missing");
            }
            RefreshWizards();
            OnRefreshed();
        }

        void Reset()
        {
            foreach (var wizard in m_wizards)
            {
                wizard.Reset();
            }
        }

        private void OnRefreshed()
        {
            Refreshed?.Invoke();
        }

        private void RefreshWizards()
        {
            ClearAllWizards();
            foreach (var validator in m_validators)
            {
                WizardBase wizardInstance = InstantiateWizard(validator);
                m_wizards.Add(wizardInstance);
            }
        }

        private void ClearAllWizards()
        {
            foreach (var wizard in m_wizards)
            {
                Destroy(wizard.gameObject);
            }

            m_wizards.Clear();
        }

        private WizardBase InstantiateWizard(LicenseValidator p_validator)
        {
            GameObject wizardsObject = Instantiate(m_wizardPrefab, Vector3.zero, Quaternion.identity);
            WizardBase wizardScript = wizardsObject.GetComponent<WizardBase>();

            // When the prefab lacks a WizardBase the error is logged and null is returned to
            // RefreshWizards.
            if (wizardScript == null)
            {
                Debug.LogError("Prefab " + m_wizardPrefab.name + " isn't a valid ILicenseWizard");
                return null;
            }

            // Passing false for worldPositionStays makes the wizard take its placement from
            // m_content; the forced canvas update then settles the layout before InitService runs.
            wizardsObject.transform.SetParent(m_content, false);
            Canvas.ForceUpdateCanvases();
            wizardScript.InitService(p_validator);

            return wizardScript;
        }
    }
}
