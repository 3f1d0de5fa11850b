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
        // Names the activator uses: the machine licence (activated online) and the floating one.
        NODELOCK        = MachineOnline,
        FLOATING        = Floating,
    }
}
