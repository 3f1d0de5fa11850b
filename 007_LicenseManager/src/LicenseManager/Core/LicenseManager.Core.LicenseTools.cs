using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LicenseManager.Core;
using LicenseManager.Core.Attributes;

namespace LicenseManager.Core
{

    /// <summary>
    /// This class is used to create license instance.
    /// </summary>
    internal static class LicenseTools
    {
        /// <summary>
        /// Built once, on first use, and thread-safe; a license type loaded after that first use is
        /// never found.
        /// </summary>
        private static readonly Lazy<Dictionary<LicenseBase.LicenseName, Type>> s_typesByName = new(BuildTypesMap, true);

        public static LicenseBase CreateLicense(string p_licenseName)
        {
            if (string.IsNullOrWhiteSpace(p_licenseName))
                return null;

            // Case-insensitive here, while the class-name fallback in BuildTypesMap matches case
            // exactly.
            if (!Enum.TryParse(p_licenseName, ignoreCase: true, out LicenseBase.LicenseName licenseName))
                return null;

            if (!s_typesByName.Value.TryGetValue(licenseName, out var licenseType))
                return null;

            // Needs a public parameterless constructor; otherwise Activator throws.
            return (LicenseBase)Activator.CreateInstance(licenseType);
        }

        private static Dictionary<LicenseBase.LicenseName, Type> BuildTypesMap()
        {
            var allTypes = AppDomain.CurrentDomain
                .GetAssemblies()
                .SelectMany(SafeGetTypes)
                .Where(t => typeof(LicenseBase).IsAssignableFrom(t) && !t.IsAbstract)
                .ToArray();

            var map = new Dictionary<LicenseBase.LicenseName, Type>();

            foreach (var t in allTypes)
            {
                var attr = t.GetCustomAttribute<LicenseNameAttribute>();
                LicenseBase.LicenseName? name = attr?.Name;

                if (name == null)
                {
                    // Without the attribute, a type named "LicenseX" maps to the enum member "X";
                    // for example LicenseHDCC maps to HDCC.
                    var typeName = t.Name.StartsWith("License", StringComparison.Ordinal)
                        ? t.Name.Substring("License".Length)
                        : t.Name;

                    if (Enum.TryParse(typeName, ignoreCase: false, out LicenseBase.LicenseName guessedLicenseName))
                        name = guessedLicenseName;
                }

                // The first type found for a name wins; duplicates are ignored silently and
                // assembly order decides.
                if (name.HasValue && !map.ContainsKey(name.Value))
                    map.Add(name.Value, t);
            }

            return map;
        }

        private static IEnumerable<Type> SafeGetTypes(Assembly a)
        {
            // Assemblies that fail partly still give their loadable types; any other failure gives
            // none.
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
            catch { return Type.EmptyTypes; }
        }
        
        /// <summary>
        /// Tries to convert a string value to its corresponding license configuration.
        /// </summary>
        /// <param name="p_licenseName">The string representation of the license name.</param>
        /// <param name="licenseName">When this method returns, contains the converted license name if the parsing succeeded; otherwise, the default value.</param>
        /// <returns>True if the license name was successfully converted; otherwise, false.</returns>
        public static bool TryGetLicenseName(string p_licenseName, out LicenseBase.LicenseName licenseName)
        {
            // Set because an out parameter needs a value; it is also the value left when the input
            // is blank.
            licenseName = LicenseBase.LicenseName.HDCC;
            
            if (string.IsNullOrWhiteSpace(p_licenseName))
            {
                return false;
            }

            return Enum.TryParse(p_licenseName, true, out licenseName) == true;
        }
        
        /// <summary>
        /// Creates a requirement list based on the mandatory tokens provided.
        /// </summary>
        /// <param name="p_mandatoryTokens">An array of strings representing the mandatory tokens to create the requirement list.</param>
        /// <returns>Returns a Requirement object that contains a list of token objects, each representing a mandatory token.</returns>
        public static Requirement CreateRequirement(string[] p_mandatoryTokens)
        {
            // A null token array gives an empty requirement.
            return new Requirement((p_mandatoryTokens ?? new string[0]).Select(name => new Token
            {
                Name = name,
                Mandatory = true,
            }).ToList());
        }
    }
}
