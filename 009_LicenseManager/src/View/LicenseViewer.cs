/*
 * Base for the child panels LicenseController fills: UpdateLicenseInfo receives the license and
 * tokens, then Init applies theme colors.
 */
using LicenseManager.Core;
using UnityEngine;

namespace LicenseManager.View
{
    public abstract class LicenseViewer : MonoBehaviour
    {

        internal abstract void UpdateLicenseInfo(LicenseBase.LicenseDefinition p_license, TokenLibrary p_tokens);
        public abstract void Init(ColorTheme p_colorTheme);
    }
}
