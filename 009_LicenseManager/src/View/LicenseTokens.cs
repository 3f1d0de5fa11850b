/*
 * License viewer that lists add-on tokens. For each token the TokenLibrary marks as shown, it
 * instantiates a TokenHolder prefab under a parent, fills in its text, icon and description, and
 * picks a Theme from whether the license enables the token and whether the token is mandatory.
 * Init then colors each holder from the ColorTheme by that Theme, so it has to follow
 * UpdateLicenseInfo, which creates the list.
 */
using System.Collections.Generic;
using LicenseManager.Core;
using LicenseManager.Utilities;
using LS.DataStructure;
using UnityEngine;

namespace LicenseManager.View
{
    public class LicenseTokens : LicenseViewer
    {
        #region Component
        [HeaderAttribute("ADD_ONS")]
        [SerializeField]
        private Transform       m_addonParent    = default;

        [SerializeField]
        private TokenHolder     m_tokenPref      = default;
        #endregion


        #region Fields

        private List<TokenHolder> m_toggles;

        #endregion

        internal override void UpdateLicenseInfo(LicenseBase.LicenseDefinition p_license, TokenLibrary p_tokens)
        {
            InstantiateTokens(p_license, p_tokens);
        }

        public override void Init(ColorTheme p_colorTheme)
        {
            // m_toggles is null until the first UpdateLicenseInfo, and GetColor throws if the
            // theme has no entry for a holder's state.
            foreach (var toggle in m_toggles)
            {
                Color color = p_colorTheme.GetColor(toggle.State);
                toggle.Color = color;

            }
        }


        private void InstantiateTokens(LicenseBase.LicenseDefinition p_license, TokenLibrary p_tokens)
        {
            if (m_toggles == null)
            {
                m_toggles = new List<TokenHolder>();
            }
            else
            {
                // The list is rebuilt from scratch on every update: it is emptied and every child
                // of the parent is destroyed.
                Clear();
            }

            foreach (TokenDisplay tokenDisplay in p_tokens.Tokens)
            {
                if (tokenDisplay.Show == false)
                {
                    continue;
                }

                TokenHolder tokenHolder = Instantiate(m_tokenPref, Vector3.zero, Quaternion.identity);
                // Passing false keeps the prefab's local layout values instead of preserving its
                // world position.
                tokenHolder.transform.SetParent(m_addonParent, false);

                tokenHolder.Description = tokenDisplay.Description;
                tokenHolder.Text = tokenDisplay.DisplayedName;
                tokenHolder.Icon = tokenDisplay.Icon;
                
                bool enabled;
                // Any exception from the token lookup, such as for a token the license lacks,
                // counts as disabled.
                try
                {
                    enabled = p_license.GetToken(tokenDisplay.Name).Enabled;
                }
                catch
                {
                    enabled = false;
                }

                // Enabled tokens get Usual; disabled mandatory tokens get Error and disabled
                // optional ones get Disabled.
                if (tokenDisplay.Mandatory)
                {
                    tokenHolder.State = enabled ? Theme.Usual : Theme.Error;
                }
                else
                {
                    tokenHolder.State = enabled ? Theme.Usual : Theme.Disabled;
                }
                

                m_toggles.Add(tokenHolder);
            }
        }

        private void Clear()
        {
            m_toggles.Clear();
            foreach (Transform child in m_addonParent)
            {
                // Destroy is deferred to the end of the frame, so old children still exist while
                // the new holders are added in the same frame.
                Destroy(child.gameObject);
            }
        }

    }
}
