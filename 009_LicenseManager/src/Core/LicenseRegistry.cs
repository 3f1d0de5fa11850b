/*
 * Keeps a fixed table from license name to a factory that builds a license object; the static
 * constructor fills it once before first use. CreateLicense calls the factory on each request, so
 * every call yields a new instance, and it returns null for a name that has no entry.
 */
using System;
using System.Collections.Generic;

namespace LicenseManager.Core
{
    /// <summary>
    /// Maps a <see cref="LicenseBase.LicenseName"/> to the factory that produces the
    /// corresponding <see cref="LicenseBase"/> subclass
    /// </summary>
    internal static class LicenseRegistry
    {
        /// <summary>
        /// Written only during static construction; afterwards the code only reads it.
        /// </summary>
        private static readonly Dictionary<LicenseBase.LicenseName, Func<LicenseBase>> s_factories;

        static LicenseRegistry()
        {
            s_factories = new Dictionary<LicenseBase.LicenseName, Func<LicenseBase>>();
            Register(LicenseBase.LicenseName.HDCC, () => new LicenseHDCC());
            Register(LicenseBase.LicenseName.Interact, () => new LicenseInteract());
            Register(LicenseBase.LicenseName.Mocap, () => new LicenseMocap());
            Register(LicenseBase.LicenseName.Overtools, () => new LicenseOvertools());
            Register(LicenseBase.LicenseName.Stipple, () => new LicenseStipple());
            Register(LicenseBase.LicenseName.XRErgo, () => new LicenseXRErgo());
            Register(LicenseBase.LicenseName.XRKitting, () => new LicenseXRKitting());
            Register(LicenseBase.LicenseName.XRPaint, () => new LicenseXRPaint());
            Register(LicenseBase.LicenseName.XRTwin, () => new LicenseXRTwin());
        }

        /// <summary>
        /// Registering the same name again replaces the earlier factory instead of throwing.
        /// </summary>
        private static void Register(LicenseBase.LicenseName licenseName, Func<LicenseBase> factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");

            s_factories[licenseName] = factory;
        }

        public static LicenseBase CreateLicense(LicenseBase.LicenseName licenseName)
        {
            Func<LicenseBase> factory;
            if (!s_factories.TryGetValue(licenseName, out factory))
                return null;

            return factory();
        }

        /// <summary>
        /// Returns the dictionary's own key collection, not a copy.
        /// </summary>
        public static IEnumerable<LicenseBase.LicenseName> GetRegisteredLicenses()
        {
            return s_factories.Keys;
        }
    }
}
