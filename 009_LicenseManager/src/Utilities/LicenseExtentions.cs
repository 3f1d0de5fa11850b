/*
 * Adds checks on a LicenseDefinition: token presence against a Requirement, and date validity
 * through GetValidityTime. Tokens match by Name alone and Enabled is never consulted. The lookups
 * run over the whole fixed array rather than just the first TokensNumber entries.
 */
using LicenseManager.Core;

using System.Linq;
using System;

namespace LicenseManager.Utilities
{
    internal static class LicenseExtentions
    {
        #region Token

        /// <summary>
        /// Fails when the requirement lists no tokens at all. If it has tokens but none are
        /// mandatory, All over an empty sequence makes the result true.
        /// </summary>
        internal static bool HasMandatory(this LicenseBase.LicenseDefinition p_definition, Requirement p_requirement)
        {
            return
                p_requirement.Tokens.Any() &&
                p_requirement.Tokens
                .Where(p_token => p_token.Mandatory)
                .All(p_token => p_definition.Tokens
                    .Any(p_rawToken => p_rawToken.Name == p_token.Name));
        }

        internal static bool HasTokens(this LicenseBase.LicenseDefinition p_definition, Requirement p_requirement)
        {
            return
                p_requirement.Tokens.Any() &&
                p_requirement.Tokens
                    .All(p_token => p_definition.Tokens
                        .Any(p_rawToken => p_rawToken.Name == p_token.Name));
        }

        #endregion Token

        #region TimeValidity

        internal static bool IsStartDateValid(this LicenseBase.LicenseDefinition p_definition)
        {
            // Both sides are at midnight, so the start day itself already counts as valid.
            return p_definition.GetValidityTime().StartDate <= DateTime.Today;
        }

        internal static bool IsRemainingDateValid(this LicenseBase.LicenseDefinition p_definition)
        {
            return p_definition.GetValidityTime().RemainingDays >= 0;
        }

        #endregion TimeValidity

        #region Tokens

        internal static bool HasToken(this LicenseBase.LicenseDefinition p_definition, string p_name)
        {
            return p_definition.Tokens.Any(p_token => p_token.Name == p_name);
        }

        internal static LicenseBase.Token GetToken(this LicenseBase.LicenseDefinition p_definition, string p_name)
        {
            // List.Find returns default(Token) when nothing matches (a null Name and Enabled
            // false) instead of throwing.
            return p_definition.Tokens.ToList().Find(p_token => p_token.Name == p_name);
        }

        #endregion Tokens
    }
}
