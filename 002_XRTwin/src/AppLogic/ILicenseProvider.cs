/*
 * Lets license sources announce validity changes and list their licensed features; handlers also
 * receive the provider, so one handler can serve several sources.
 */
using GARTATRO.Foundation.Extensions;
using UnityEngine;
using LicenseManager;
using GARTATRO.RuntimeEditor.SceneView;

namespace XRTwin.AppLogic {
public interface ILicenseProvider {
    public delegate void StatusChangedHandler(bool p_isValid, ILicenseProvider p_provider);
    event StatusChangedHandler      StatusChanged;
    FeatureRegistry.Feature[]       GetLicenseFeatures();
}
}
