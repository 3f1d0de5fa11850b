using System;
using System.Collections.Generic;
using System.Linq;
using LicenseManager;

namespace XRTwin.AppLogic
{
    /// <summary>
    /// The features XRTwin's licences grant. A feature is available while a licence provider
    /// whose licence is valid lists it; OnUpdated tells the menus to revalidate.
    /// </summary>
    public class FeatureRegistry
    {
        public enum Feature
        {
            ADD_SPACEMOUSE,
            ADD_VIVETRACKER,
            ADD_VIRTUOSE,
            ADD_RIGIDBODY,
            ADD_ACTUATOR,
            ADD_ERGO_PLAYER,
            CREATE_GROUP_SESSION,
            SAVE_RECORD,
        }

        private readonly Dictionary<ILicenseProvider, Feature[]> m_granted = new Dictionary<ILicenseProvider, Feature[]>();

        public event Action<FeatureRegistry> OnUpdated;

        /// <summary>Grants what the provider's licence grants now, then follows its changes.</summary>
        public void AddProvider(ILicenseProvider p_provider)
        {
            m_granted[p_provider] = p_provider.GetLicenseFeatures();
            p_provider.StatusChanged += OnStatusChanged;
        }

        public bool IsFeatureAvailable(Feature p_feature) => m_granted.Values.Any(p_features => p_features.Contains(p_feature));

        private void OnStatusChanged(bool p_isValid, ILicenseProvider p_provider)
        {
            m_granted[p_provider] = p_isValid ? p_provider.GetLicenseFeatures() : new Feature[0];
            OnUpdated?.Invoke(this);
        }
    }

    /// <summary>
    /// Feeds the registry from LicenseManager's XRTwin validator: while the licence is VALID, a
    /// feature is granted when the licence holds the enabled token of the feature's name.
    /// </summary>
    public class XRTwinLicenseProvider : ILicenseProvider
    {
        private readonly LicenseValidator m_validator;

        public event ILicenseProvider.StatusChangedHandler StatusChanged;

        public XRTwinLicenseProvider(LicenseValidator p_validator)
        {
            m_validator = p_validator;
            m_validator.StateChanged += p_status => StatusChanged?.Invoke(p_status.state == LicenseState.VALID, this);
        }

        public FeatureRegistry.Feature[] GetLicenseFeatures()
        {
            if (m_validator.Status.state != LicenseState.VALID)
                return new FeatureRegistry.Feature[0];
            return ((FeatureRegistry.Feature[])Enum.GetValues(typeof(FeatureRegistry.Feature)))
                .Where(p_feature => m_validator.HasToken(p_feature.ToString())).ToArray();
        }
    }
}
