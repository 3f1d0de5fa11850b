namespace LicenseManager.Core
{
    /// <summary>
    /// Depile license type
    /// </summary>
    internal enum LicenseType
    {
        /// <summary>
        /// Defined types are non-negative; IsLicenseValid relies on Undefined being negative.
        /// </summary>
        MachineOnline   = 0,
        MachineOffline  = 1,
        Floating        = 2,
        Undefined       = -1,
    }
}
